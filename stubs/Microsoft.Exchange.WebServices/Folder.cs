// Stand-in for the EWS Managed API and the Exchange server behind it (see README): a mail folder is a
// directory below the mailbox's directory; a file ".hidden" in it marks it hidden.
using System.IO;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public class Folder : ServiceObject
    {
        private static readonly string s_strHiddenKey = new ExtendedPropertyDefinition(0x10F4, MapiPropertyType.Boolean).Key;
        private static readonly string s_strFolderPathKey = new ExtendedPropertyDefinition(0x66B5, MapiPropertyType.String).Key;

        private readonly ExchangeService m_objService;

        internal Folder(ExchangeService service, string strMailboxRoot, string strRelativePath)
        {
            m_objService = service;
            MailboxRoot = strMailboxRoot;
            DirectoryPath = Path.Combine(strMailboxRoot, strRelativePath);
            Id = new FolderId(strRelativePath);
        }

        internal string MailboxRoot { get; }

        internal string DirectoryPath { get; }

        public FolderId Id { get; }

        public string DisplayName
        {
            get { return Id.RelativePath == "" ? "Top of Information Store" : Path.GetFileName(DirectoryPath); }
        }

        public int ChildFolderCount
        {
            get { return Directory.GetDirectories(DirectoryPath).Length; }
        }

        public static Folder Bind(ExchangeService service, FolderId id, PropertySet propertySet)
        {
            Folder folder = new Folder(service, service.GetMailboxRoot(), id.RelativePath);
            folder.Load();
            return folder;
        }

        public static Folder Bind(ExchangeService service, WellKnownFolderName name)
        {
            return Bind(service, name, PropertySet.FirstClassProperties);
        }

        public void Load()
        {
            if (!Directory.Exists(DirectoryPath))
            {
                throw new DirectoryNotFoundException("The specified folder could not be found in the store.");
            }
        }

        public FindFoldersResults FindFolders(SearchFilter searchFilter, FolderView view)
        {
            return m_objService.FindFolders(Id, searchFilter, view);
        }

        /// <summary>
        /// PR_ATTR_HIDDEN (0x10F4) and the folder path (0x66B5): each folder name from the root, each
        /// preceded by U+FFFE, as Exchange gives it.
        /// </summary>
        internal override bool TryGetExtendedProperty(ExtendedPropertyDefinition definition, out object value)
        {
            value = null;
            if (definition.Key == s_strHiddenKey)
            {
                value = File.Exists(Path.Combine(DirectoryPath, ".hidden"));
            }
            else if (definition.Key == s_strFolderPathKey)
            {
                value = string.Concat(Id.RelativePath.Split(Path.DirectorySeparatorChar).Where(s => s != "").Select(s => "\uFFFE" + s));
            }
            return value != null;
        }
    }
}
