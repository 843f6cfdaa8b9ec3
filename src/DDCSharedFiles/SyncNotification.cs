using System.Collections.Generic;
using DDEngine;
using Microsoft.Exchange.WebServices.Data;
using XMLManager;

namespace DDCSharedFiles
{
    /// <summary>
    /// Plain holder for everything a sync is handed: the service, the mailboxes, the profile, the
    /// scanner and the folders the records and the log go to.
    /// </summary>
    public class SyncNotification
    {
        public ExchangeService Service { get; set; }
        public List<ExchangeMailboxes> listExchangeMailboxes { get; set; }
        public EwsEditorAppSettings oAppSettings { get; set; }
        public Profile Objprofile { get; set; }
        public DataDiscovery objDataDiscovery { get; set; }
        public string ExchSuccessFilePath { get; set; }
        public string ExchFailedFilePath { get; set; }
        public string LogFolderpath { get; set; }
        public string FilePathWriteInDrive { get; set; }
    }
}
