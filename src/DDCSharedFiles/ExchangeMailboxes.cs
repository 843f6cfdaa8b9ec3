namespace DDCSharedFiles
{
    /// <summary>
    /// Plain holder for one mailbox of the profile.
    /// </summary>
    public class ExchangeMailboxes
    {
        public string Name { get; set; }
        public string PrimarySmtpAddress { get; set; }
        public string SamAccountName { get; set; }
        public string DisplayName { get; set; }
    }
}
