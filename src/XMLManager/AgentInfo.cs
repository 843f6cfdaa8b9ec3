namespace XMLManager
{
    /// <summary>
    /// Plain holder for the agent server that runs the profile.
    /// </summary>
    public class AgentInfo
    {
        public string Server { get; set; }
    }
}
