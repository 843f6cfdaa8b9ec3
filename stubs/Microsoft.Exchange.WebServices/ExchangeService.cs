// Stand-in for the EWS Managed API and the Exchange server behind it (see README). Url names a mailbox
// store on disk: <store>/<smtp address>/ is that mailbox's message-folder root, each directory below it
// a folder, each *.xml file in a folder an item. The impersonated address picks the mailbox.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public class ExchangeService
    {
        public Uri Url { get; set; }

        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        public TimeZoneInfo TimeZone
        {
            get { return TimeZoneInfo.Utc; }
        }

        /// <summary>Every folder below the given one, as created; the stand-in keeps no hierarchy state.</summary>
        public FolderChangeCollection SyncFolderHierarchy(FolderId syncFolderId, PropertySet propertySet, string syncState)
        {
            List<FolderChange> listChanges = ListFolders(syncFolderId, FolderTraversal.Deep).Select(f => new FolderChange(f.Id)).ToList();
            return new FolderChangeCollection(listChanges, listChanges.Count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// At most maxChangesReturned items of the folder in file-name order, from the position that
        /// syncState carries ("" for the start); the returned state carries the position after them.
        /// </summary>
        public ChangeCollection<ItemChange> SyncFolderItems(FolderId syncFolderId, PropertySet propertySet, IEnumerable<ItemId> ignoredItemIds, int maxChangesReturned, SyncFolderItemsScope syncScope, string syncState)
        {
            Folder folder = Folder.Bind(this, syncFolderId, propertySet);
            string[] arrFiles = Directory.GetFiles(folder.DirectoryPath, "*.xml").OrderBy(f => f, StringComparer.Ordinal).ToArray();
            int iStart = string.IsNullOrEmpty(syncState) ? 0 : int.Parse(syncState, CultureInfo.InvariantCulture);
            List<ItemChange> listChanges = arrFiles.Skip(iStart).Take(maxChangesReturned)
                .Select(f => new ItemChange(new ItemId(f.Substring(folder.MailboxRoot.Length + 1))))
                .ToList();
            int iNext = iStart + listChanges.Count;
            return new ChangeCollection<ItemChange>(listChanges, iNext.ToString(CultureInfo.InvariantCulture), iNext < arrFiles.Length);
        }

        public FindFoldersResults FindFolders(FolderId parentFolderId, SearchFilter searchFilter, FolderView view)
        {
            List<Folder> listMatches = ListFolders(parentFolderId, view.Traversal).Where(f => searchFilter == null || searchFilter.Matches(f)).ToList();
            List<Folder> listPage = listMatches.Skip(view.Offset).Take(view.PageSize).ToList();
            return new FindFoldersResults(listPage, view.Offset + listPage.Count < listMatches.Count);
        }

        public FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view)
        {
            return FindFolders(parentFolderId, null, view);
        }

        internal string GetMailboxRoot()
        {
            string strAddress = ImpersonatedUserId == null ? null : ImpersonatedUserId.Id;
            if (string.IsNullOrEmpty(strAddress) || !Directory.Exists(Path.Combine(Url.LocalPath, strAddress)))
            {
                throw new InvalidOperationException("The SMTP address " + strAddress + " has no mailbox associated with it.");
            }
            return Path.Combine(Url.LocalPath, strAddress);
        }

        /// <summary>The folders below the given one: its children, or with Deep all of them, in path order.</summary>
        private List<Folder> ListFolders(FolderId parentFolderId, FolderTraversal traversal)
        {
            Folder parent = Folder.Bind(this, parentFolderId, null);
            SearchOption option = traversal == FolderTraversal.Deep ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            return Directory.GetDirectories(parent.DirectoryPath, "*", option)
                .OrderBy(d => d, StringComparer.Ordinal)
                .Select(d => new Folder(this, parent.MailboxRoot, d.Substring(parent.MailboxRoot.Length + 1)))
                .ToList();
        }
    }
}
