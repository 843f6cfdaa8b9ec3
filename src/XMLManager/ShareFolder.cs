namespace XMLManager
{
    /// <summary>
    /// Plain holder for one share folder and its server.
    /// </summary>
    public class ShareFolder
    {
        public string Server { get; set; }
    }
}
