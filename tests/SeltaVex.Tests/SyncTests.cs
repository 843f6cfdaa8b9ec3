/*
 * Runs whole syncs over a TestStore and checks their two outputs: the Success records, one line
 * for each item with findings, and the properties stamped into item files. The tests cover hidden
 * and Outbox folders, attachments under each file-mask mode, markup in subjects, a stop before the
 * run, and a mailbox with no store. Each run builds a new DDCSyncItems from freshly written
 * settings.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace SeltaVex.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// Gives the value of the named Property element in an item file, or null if the item has
        /// none; more than one of the same name throws.
        /// </summary>
        private static string Tag(string strItemFile, string strName)
        {
            return XDocument.Load(strItemFile).Root.Elements("Property").Where(p => (string)p.Attribute("Name") == strName).Select(p => p.Value).SingleOrDefault();
        }

        /// <summary>
        /// Builds an attachment tuple as TestStore.AddItem takes it, with the text as UTF-8 bytes.
        /// </summary>
        private static (string, byte[]) TextFile(string strName, string strText)
        {
            return (strName, Encoding.UTF8.GetBytes(strText));
        }

        [Fact]
        public void Sync_RecordsAndStampsMatchingItemsOfVisibleFolders_AndASecondRunAddsNone()
        {
            using (TestStore store = new TestStore())
            {
                string strPayroll = store.AddItem("Inbox", "Payroll", "My SSN is 123-45-6789.");
                string strLunch = store.AddItem("Inbox", "Lunch", "Lunch at noon?");
                // A nested folder named Outbox is scanned, while the top-level Outbox below yields
                // no record, as the count of two shows.
                store.AddItem("Inbox/Outbox", "Nested", "Project FALCON");
                store.Hide("Archive");
                store.AddItem("Archive", "Old", "SSN 111-22-3333");
                store.AddItem("Outbox", "Unsent", "SSN 987-65-4321");

                store.NewSync().StartSyncFolderItems();

                Assert.Equal(2, store.Records.Length);
                string strRecord = Assert.Single(store.Records, r => r.Contains("<sub>Payroll</sub>"));
                Assert.StartsWith(@"<ps><mp>alice@example.com\Inbox</mp>", strRecord);
                Assert.Contains("<lat>2026_11_02_09_30_00", strRecord);
                // The share server and profile id come from the settings, and the subject from the
                // item; the <lat> above is the item's DeliveryTime in underscore form.
                Assert.Contains("<srv>FILESRV01</srv><pr>7</pr><sub>Payroll</sub><mbn>alice</mbn><guid>", strRecord);
                Assert.EndsWith("</guid><p>SSN:123-45-6789</p></ps>", strRecord);
                Assert.Contains(store.Records, r => r.Contains(@"<mp>alice@example.com\Inbox\Outbox</mp>") && r.EndsWith("<p>Codename:FALCON</p></ps>"));

                // The item file is stamped with its findings, its folder path and the profile
                // checksum; an item with no findings gets only the checksum.
                Assert.Equal("<ps><p>SSN:123-45-6789</p></ps>", Tag(strPayroll, "lp_ddc"));
                Assert.Equal(@"alice@example.com\Inbox", Tag(strPayroll, "DDCEmailPath"));
                Assert.Equal("C0FFEE", Tag(strPayroll, "PCHK"));
                Assert.Null(Tag(strLunch, "lp_ddc"));
                Assert.Equal("C0FFEE", Tag(strLunch, "PCHK"));

                // A fresh sync over items already stamped adds no record.
                store.NewSync().StartSyncFolderItems();

                Assert.Equal(2, store.Records.Length);
            }
        }

        [Fact]
        public void Sync_AnItemWhoseAttachmentsHoldNoFindings_IsStampedAndTheFolderGoesOn()
        {
            using (TestStore store = new TestStore())
            {
                // Both attachments are read and found clean; the item is still stamped, and the
                // other item in the folder is still recorded.
                string strPlain = store.AddItem("Inbox", "A-Plain", "Nothing here.", TextFile("a.txt", "menu"), TextFile("b.txt", "agenda"));
                store.AddItem("Inbox", "B-Payroll", "My SSN is 123-45-6789.");

                store.NewSync().StartSyncFolderItems();

                Assert.Contains("<sub>B-Payroll</sub>", Assert.Single(store.Records));
                Assert.Null(Tag(strPlain, "lp_ddc"));
                Assert.Equal("C0FFEE", Tag(strPlain, "PCHK"));
            }
        }

        [Theory]
        [InlineData("All", null)]
        [InlineData("Include Selected", new[] { "*.txt" })]
        [InlineData("Exclude Selected", new[] { "*.csv" })]
        public void Sync_KeepsFindingsBeforeAnAttachedItem_AndScansTheBodyBesideAnAttachmentItDoesNotRead(string strMode, string[] arrFileTypes)
        {
            using (TestStore store = new TestStore())
            {
                // Forward has its finding in a.txt followed by an attached item, Readme's README
                // has no extension, and Masked's b.csv is unread in both selected modes.
                store.AddItem("Inbox", "Forward", "See both.", TextFile("a.txt", "SSN 123-45-6789"), ("Fwd: notes", null));
                store.AddItem("Inbox", "Readme", "SSN 987-65-4321", TextFile("README", "notes"));
                store.AddItem("Inbox", "Masked", "SSN 111-22-3333", TextFile("b.csv", "menu"));

                store.NewSync(strMode, arrFileTypes).StartSyncFolderItems();

                // In every mode, each finding lands in exactly one record, the one of its own
                // item.
                Assert.Contains("<sub>Forward</sub>", Assert.Single(store.Records, r => r.Contains("<p>SSN:123-45-6789</p>")));
                Assert.Contains("<sub>Readme</sub>", Assert.Single(store.Records, r => r.Contains("<p>SSN:987-65-4321</p>")));
                Assert.Contains("<sub>Masked</sub>", Assert.Single(store.Records, r => r.Contains("<p>SSN:111-22-3333</p>")));
            }
        }

        [Theory]
        [InlineData("All")]
        [InlineData("Include Selected")]
        [InlineData("Exclude Selected")]
        public void Sync_EscapesMarkupInTheSubjectOfTheRecord(string strMode)
        {
            using (TestStore store = new TestStore())
            {
                store.AddItem("Inbox", "Pay <b> & tax", "My SSN is 123-45-6789.");

                store.NewSync(strMode, new[] { "*.txt" }).StartSyncFolderItems();

                // &, < and > in the subject are written as entities, whatever the mode.
                Assert.Contains("<sub>Pay &lt;b&gt; &amp; tax</sub>", Assert.Single(store.Records));
            }
        }

        [Fact]
        public void Stop_RequestedBeforeTheRun_LeavesNoRecordAndIsLogged()
        {
            using (TestStore store = new TestStore())
            {
                string strPayroll = store.AddItem("Inbox", "Payroll", "My SSN is 123-45-6789.");
                DDCSyncItems sync = store.NewSync();

                // With Stop called before Start, the run records and stamps nothing and logs the
                // stop.
                sync.StopSyncFolderItems();
                sync.StartSyncFolderItems();

                Assert.Empty(store.Records);
                Assert.Null(Tag(strPayroll, "PCHK"));
                Assert.Contains("Stop Sync for OTF", store.Log);
            }
        }

        [Fact]
        public void Sync_MailboxWithoutStore_IsLoggedAndTheOthersAreScanned()
        {
            using (TestStore store = new TestStore())
            {
                store.AddItem("Inbox", "Payroll", "My SSN is 123-45-6789.");

                // The first mailbox has no folder in the store; its error is logged and the next
                // mailbox is still scanned.
                store.NewSync(arrMailboxes: new[] { "ghost@example.com", TestStore.Alice }).StartSyncFolderItems();

                Assert.Contains("Error in SyncFolderHierarchy is : The SMTP address ghost@example.com has no mailbox", store.Log);
                Assert.Contains("<sub>Payroll</sub>", Assert.Single(store.Records));
            }
        }

        [Fact]
        public void IncludeSelected_ReadsListedTypesOnly()
        {
            using (TestStore store = new TestStore())
            {
                store.AddItem("Inbox", "Listed", "See attached.", TextFile("a.txt", "SSN 123-45-6789"));
                store.AddItem("Inbox", "Unlisted", "See attached.", TextFile("b.csv", "SSN 123-45-6789"));

                // Only *.txt is read, so b.csv and its SSN are skipped, and Unlisted has no body
                // finding.
                store.NewSync("Include Selected", new[] { "*.txt" }).StartSyncFolderItems();

                Assert.Contains("<sub>Listed</sub>", Assert.Single(store.Records));
            }
        }

        [Fact]
        public void ExcludeSelected_SkipsExcludedTypes_AndSendsOtherUnknownTypesToTheFilterHost()
        {
            using (TestStore store = new TestStore())
            {
                store.AddItem("Inbox", "Excluded", "See attached.", TextFile("a.txt", "SSN 123-45-6789"));
                store.AddItem("Inbox", "Other", "See attached.", TextFile("notes.md", "SSN 123-45-6789"));

                // a.txt is skipped, while notes.md, whose type is not listed, is read and its SSN
                // recorded.
                store.NewSync("Exclude Selected", new[] { "*.txt" }).StartSyncFolderItems();

                Assert.Contains("<sub>Other</sub>", Assert.Single(store.Records));
            }
        }
    }
}
