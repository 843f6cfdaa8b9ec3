namespace DDCSharedFiles
{
    /// <summary>
    /// Plain holder for the mailbox and folder an item is synced from.
    /// </summary>
    public class ExchangeEventMbList
    {
        public string strMbName { get; set; }
        public string strMbEmailId { get; set; }
        public string strFolderName { get; set; }
        public string strFolderPath { get; set; }
        public string strSkipFolderPath { get; set; }
        public bool bIsFolderHidden { get; set; }
    }
}
