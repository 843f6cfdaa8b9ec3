// Stand-in for the EWS Managed API and the Exchange server behind it (see README): ids of mailboxes,
// folders and items in the store on disk.
namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>The mailbox the service acts for; its address names the mailbox's directory in the store.</summary>
    public sealed class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id)
        {
            Id = id;
        }

        internal string Id { get; }
    }

    /// <summary>A folder: its directory below the mailbox's message-folder root ("" for the root).</summary>
    public sealed class FolderId
    {
        internal FolderId(string relativePath)
        {
            RelativePath = relativePath;
        }

        internal string RelativePath { get; }

        public static implicit operator FolderId(WellKnownFolderName folderName)
        {
            return new FolderId(folderName == WellKnownFolderName.MsgFolderRoot ? "" : folderName.ToString());
        }

        public override string ToString()
        {
            return RelativePath;
        }
    }

    /// <summary>An item: its file below the mailbox's message-folder root.</summary>
    public sealed class ItemId
    {
        internal ItemId(string relativePath)
        {
            RelativePath = relativePath;
        }

        internal string RelativePath { get; }
    }
}
