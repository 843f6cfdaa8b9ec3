using DDCSharedFiles;
using Microsoft.Exchange.WebServices.Data;
using Xunit;

namespace SeltaVex.Tests
{
    public class FolderListTests
    {
        [Fact]
        public void GetAllFolders_ListsNestedVisibleFoldersWithTheirPaths_AndLeavesHiddenOnesOut()
        {
            using (TestStore store = new TestStore())
            {
                store.AddFolder("Inbox/Projects/2026");
                store.AddFolder("Sent Items");
                store.Hide("Archive");
                SyncNotification notification = store.Settings();
                notification.Service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, TestStore.Alice);
                string strErrorReturn = "";

                var folders = new DDCSyncItems(notification).GetAllFolders(notification.Service, TestStore.Alice, "alice", ref strErrorReturn);

                Assert.Equal(new[] { @"alice@example.com\Inbox", @"alice@example.com\Inbox\Projects", @"alice@example.com\Inbox\Projects\2026", @"alice@example.com\Sent Items" },
                    folders.ConvertAll(f => f.FolderPath));
                Assert.Equal("", strErrorReturn);
            }
        }
    }
}
