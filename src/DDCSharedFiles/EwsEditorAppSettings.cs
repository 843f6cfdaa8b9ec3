using Microsoft.Exchange.WebServices.Data;

namespace DDCSharedFiles
{
    /// <summary>
    /// Plain holder for the mailbox being impersonated.
    /// </summary>
    public class EwsEditorAppSettings
    {
        public string ImpersonatedId { get; set; }
        public string MailboxBeingAccessed { get; set; }
        public ImpersonatedUserId UserToImpersonate { get; set; }
    }
}
