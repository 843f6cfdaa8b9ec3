/*
 * Builds a throwaway mailbox store, settings file and output folder under a unique temporary
 * directory, and reads back what a sync leaves there. Folders are directories under store/<Alice>,
 * items are XML files, and a .hidden file marks a folder hidden. Settings writes the settings file
 * and parses it with Program.ReadSettings, and NewSync wraps that in a DDCSyncItems. Records,
 * Failures and Log read the output, and Dispose deletes it all.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DDCSharedFiles;

namespace SeltaVex.Tests
{
    /// <summary>
    /// A mailbox store, settings file and output folders in a temporary folder, run through the
    /// objects the start builds.
    /// </summary>
    internal sealed class TestStore : IDisposable
    {
        /// <summary>
        /// The one mailbox that items are written to, and the default mailbox list of the settings.
        /// </summary>
        public const string Alice = "alice@example.com";

        /// <summary>
        /// A new GUID for each instance keeps tests from sharing files.
        /// </summary>
        private readonly string m_strRoot = Path.Combine(Path.GetTempPath(), "seltavex-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The settings' Base folder; records, failures and the log are read from below it.
        /// </summary>
        private string Out
        {
            get { return Path.Combine(m_strRoot, "out"); }
        }

        /// <summary>
        /// Writes an item into a folder ("Inbox/Sub") of alice's mailbox and returns its file. An
        /// attachment with null content is an attached item.
        /// </summary>
        public string AddItem(string strFolder, string strSubject, string strBody, params (string Name, byte[] Content)[] attachments)
        {
            AddFolder(strFolder);
            // The file is named by subject, so a second item with the same subject in that folder
            // replaces the first.
            string strFile = Path.Combine(Folder(strFolder), strSubject + ".xml");
            // Attachments keep the order given: a null content gives an ItemAttachment with just
            // its name, and any other content gives an Attachment holding base64 bytes.
            new XElement("Item",
                new XAttribute("Subject", strSubject),
                new XAttribute("DeliveryTime", "2026-11-02T09:30:00Z"),
                new XElement("Body", strBody),
                attachments.Select(a => a.Content == null ? new XElement("ItemAttachment", new XAttribute("Name", a.Name))
                    : new XElement("Attachment", new XAttribute("Name", a.Name), Convert.ToBase64String(a.Content)))).Save(strFile);
            return strFile;
        }

        public void AddFolder(string strFolder)
        {
            // Creates every missing level and leaves existing ones alone, so the same folder can
            // be added repeatedly.
            Directory.CreateDirectory(Folder(strFolder));
        }

        public void Hide(string strFolder)
        {
            AddFolder(strFolder);
            // An empty marker file; the tests expect folders holding it to be left out.
            File.WriteAllText(Path.Combine(Folder(strFolder), ".hidden"), "");
        }

        /// <summary>Writes the settings file in the start's format and builds the sync from it.</summary>
        public DDCSyncItems NewSync(string strMode = "All", string[] arrFileTypes = null, string[] arrMailboxes = null)
        {
            return new DDCSyncItems(Settings(strMode, arrFileTypes, arrMailboxes));
        }

        /// <summary>Writes the settings file in the start's format and reads it as the start does.</summary>
        public SyncNotification Settings(string strMode = "All", string[] arrFileTypes = null, string[] arrMailboxes = null)
        {
            // Rewritten on each call, so every sync reads the latest settings.
            string strSettings = Path.Combine(m_strRoot, "settings.xml");
            // Profile id 7, the checksum and the share server are the values SyncTests look for in
            // records and stamps. No FileType is written when arrFileTypes is null, and each
            // mailbox's Name and SamAccountName are the part of its address before '@'.
            new XElement("Settings",
                new XElement("Exchange", new XAttribute("Url", Path.Combine(m_strRoot, "store"))),
                new XElement("Folders", new XAttribute("Base", Out), new XAttribute("WriteInDrive", Path.Combine(Out, "Temp"))),
                new XElement("Profile", new XAttribute("ID", 7), new XAttribute("Checksum", "C0FFEE"), new XAttribute("AgentServer", "AGENT01"), new XAttribute("ShareServer", "FILESRV01"),
                    new XElement("FileMask", new XAttribute("Mode", strMode), (arrFileTypes ?? new string[0]).Select(t => new XElement("FileType", t))),
                    new XElement("Pattern", new XAttribute("Name", "SSN"), new XAttribute("Type", Macro.REGULAREXP), @"\b\d{3}-\d{2}-\d{4}\b"),
                    new XElement("Pattern", new XAttribute("Name", "Codename"), new XAttribute("Type", Macro.CASESENSITIVESTRING), "FALCON"),
                    new XElement("Pattern", new XAttribute("Name", "Confidential"), new XAttribute("Type", Macro.STRING), "confidential")),
                (arrMailboxes ?? new[] { Alice }).Select(m => new XElement("Mailbox", new XAttribute("Name", m.Split('@')[0]), new XAttribute("PrimarySmtpAddress", m),
                    new XAttribute("SamAccountName", m.Split('@')[0]), new XAttribute("DisplayName", m)))).Save(strSettings);
            return Program.ReadSettings(strSettings);
        }

        /// <summary>The Success records, one a line.</summary>
        public string[] Records
        {
            get { return ReadLines(Path.Combine(Out, "DDCModule", "ExchCache", "Success"), "*.exch"); }
        }

        /// <summary>The Failed records, one a line.</summary>
        public string[] Failures
        {
            get { return ReadLines(Path.Combine(Out, "DDCModule", "ExchCache", "Failed"), "*.txt"); }
        }

        public string Log
        {
            get { return File.ReadAllText(Path.Combine(Out, "Logs", "DDC_Exch_SYNC_OTF.log")); }
        }

        public void Dispose()
        {
            // Removes the store, settings and output together.
            Directory.Delete(m_strRoot, true);
        }

        private string Folder(string strFolder)
        {
            return Path.Combine(m_strRoot, "store", Alice, strFolder);
        }

        private static string[] ReadLines(string strDirectory, string strPattern)
        {
            // Joins the lines of every matching file, with blank lines dropped.
            return Directory.GetFiles(strDirectory, strPattern).SelectMany(File.ReadAllLines).Where(l => l != "").ToArray();
        }
    }
}
