// Stand-in for the EWS Managed API and the Exchange server behind it (see README): the results of the
// folder and item syncs.
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
    public sealed class ItemChange
    {
        internal ItemChange(ItemId itemId)
        {
            ItemId = itemId;
        }

        public ItemId ItemId { get; }
    }

    public sealed class FolderChange
    {
        internal FolderChange(FolderId folderId)
        {
            FolderId = folderId;
        }

        public FolderId FolderId { get; }
    }

    /// <summary>One page of changes, the state to ask for the next page with, and whether more remain.</summary>
    public class ChangeCollection<TChange> : IEnumerable<TChange>
    {
        private readonly List<TChange> m_listChanges;

        internal ChangeCollection(List<TChange> listChanges, string strSyncState, bool bMoreChangesAvailable)
        {
            m_listChanges = listChanges;
            SyncState = strSyncState;
            MoreChangesAvailable = bMoreChangesAvailable;
        }

        public int Count
        {
            get { return m_listChanges.Count; }
        }

        public string SyncState { get; }

        public bool MoreChangesAvailable { get; }

        public IEnumerator<TChange> GetEnumerator()
        {
            return m_listChanges.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class FolderChangeCollection : ChangeCollection<FolderChange>
    {
        internal FolderChangeCollection(List<FolderChange> listChanges, string strSyncState)
            : base(listChanges, strSyncState, false)
        {
        }
    }
}
