namespace XMLManager
{
    /// <summary>
    /// Plain holder for the scan profile: its id and checksum, the agent and share servers the
    /// records name, and the file mask that picks the attachments to read.
    /// </summary>
    public class Profile
    {
        public int ProfileID { get; set; }
        public string ProfileChecksum { get; set; }
        public AgentInfo AgentInfo { get; set; }
        public Dataset Dataset { get; set; }
        public FileMask FileMask { get; set; }
    }
}
