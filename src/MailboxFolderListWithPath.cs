/*
 * Plain data holder that groups an Exchange Web Services folder with three caller-set strings; it
 * has no logic.
 */
using Microsoft.Exchange.WebServices.Data;

namespace SeltaVex
{
    public class MailboxFolderListWithPath
    {
        public Microsoft.Exchange.WebServices.Data.Folder folder { get; set; }
        public string FolderPath { get; set; }
        public string strMailboxName { get; set; }
        public string strMbEmailAddress { get; set; }
    }
}
