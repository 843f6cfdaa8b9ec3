/*
 * Lists a mailbox's folders with GetAllFolders over a store of nested, hidden and many top-level
 * folders. Each visible folder must appear once under its full path, and the hidden one not at
 * all.
 */
using System.Linq;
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
                // 32 visible top-level folders, so that a second page of 30 is read.
                string[] extra = Enumerable.Range(1, 30).Select(i => "F" + i.ToString("00")).ToArray();
                foreach (string strFolder in extra)
                {
                    store.AddFolder(strFolder);
                }
                SyncNotification notification = store.Settings();
                // The service acts as the mailbox being listed.
                notification.Service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, TestStore.Alice);
                string strErrorReturn = "";

                var folders = new DDCSyncItems(notification).GetAllFolders(notification.Service, TestStore.Alice, "alice", ref strErrorReturn);

                // Paths start with the SMTP address and join levels with backslashes. Both sides
                // are sorted because listing order is not under test, and Archive must be absent.
                Assert.Equal(new[] { @"alice@example.com\Inbox", @"alice@example.com\Inbox\Projects", @"alice@example.com\Inbox\Projects\2026", @"alice@example.com\Sent Items" }
                    .Concat(extra.Select(f => @"alice@example.com\" + f)).OrderBy(f => f),
                    folders.ConvertAll(f => f.FolderPath).OrderBy(f => f));
                Assert.Equal("", strErrorReturn);
            }
        }
    }
}
