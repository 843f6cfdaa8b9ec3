/*
 * Runs the command line by checking the two arguments, turning the settings XML into one
 * SyncNotification and handing it to one DDCSyncItems. With "sync" it starts the scan and routes
 * Ctrl+C to the stop call. With "folders" it switches the shared service to each mailbox in turn
 * and prints that mailbox's folder paths and any error text. ReadSettings creates the output
 * folders before the sync object is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DDCSharedFiles;
using DDEngine;
using Microsoft.Exchange.WebServices.Data;
using XMLManager;

namespace SeltaVex
{
    /// <summary>
    /// The start: "SeltaVex.exe sync settings.xml" scans every mailbox of the settings (Ctrl+C
    /// stops it), "SeltaVex.exe folders settings.xml" lists their visible folders.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Returns 1 for wrong usage and 0 otherwise; exceptions from reading the settings or from
        /// the sync are not caught here.
        /// </summary>
        public static int Main(string[] args)
        {
            // Exactly two arguments are needed, and the first must be one of the two verbs,
            // matched case-sensitively; "Sync settings.xml" or a lone "sync" both print the usage.
            if (args.Length != 2 || (args[0] != "sync" && args[0] != "folders"))
            {
                Console.Error.WriteLine("usage: SeltaVex.exe sync|folders <settings.xml>");
                return 1;
            }

            SyncNotification notification = ReadSettings(args[1]);
            DDCSyncItems objSyncItems = new DDCSyncItems(notification);
            if (args[0] == "sync")
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    // Setting Cancel keeps the process alive after Ctrl+C, so stopping goes
                    // through StopSyncFolderItems and Main returns 0 once StartSyncFolderItems
                    // returns.
                    e.Cancel = true;
                    objSyncItems.StopSyncFolderItems();
                };
                objSyncItems.StartSyncFolderItems();
                return 0;
            }

            foreach (ExchangeMailboxes mailbox in notification.listExchangeMailboxes)
            {
                // The one shared service is switched to this mailbox's address before
                // GetAllFolders is handed it, because the mailboxes are listed one after another
                // through the same service.
                notification.Service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, mailbox.PrimarySmtpAddress);
                // Reset for each mailbox, so an error printed below belongs to that mailbox only.
                string strErrorReturn = "";
                foreach (MailboxFolderListWithPath folder in objSyncItems.GetAllFolders(notification.Service, mailbox.PrimarySmtpAddress, mailbox.Name, ref strErrorReturn))
                {
                    Console.WriteLine(folder.FolderPath);
                }
                if (!string.IsNullOrEmpty(strErrorReturn))
                {
                    Console.WriteLine(strErrorReturn);
                }
            }
            return 0;
        }

        /// <summary>
        /// Reads the settings file and builds what a sync is handed, and creates the Success,
        /// Failed, Logs and WriteInDrive folders.
        /// </summary>
        public static SyncNotification ReadSettings(string strSettingsPath)
        {
            // The root needs Folders and Profile children, and Profile needs a FileMask child; a
            // missing one gives null here and a NullReferenceException at the first attribute
            // read.
            XElement settings = XDocument.Load(strSettingsPath).Root;
            XElement folders = settings.Element("Folders");
            XElement profile = settings.Element("Profile");
            XElement fileMask = profile.Element("FileMask");
            // Full paths, because Mono maps the backslashes of File.Exists and File.Delete only in them,
            // and the code removes its copies of attachments through those.
            string strBase = Path.GetFullPath((string)folders.Attribute("Base"));

            // Casting a missing ID attribute to int throws, while the string casts give null for
            // missing attributes. Each Mailbox element becomes one entry, in document order. The
            // Url attribute is made a full path so that Uri accepts it as an absolute file URI.
            SyncNotification notification = new SyncNotification
            {
                Service = new ExchangeService { Url = new Uri(Path.GetFullPath((string)settings.Element("Exchange").Attribute("Url"))) },
                listExchangeMailboxes = settings.Elements("Mailbox").Select(m => new ExchangeMailboxes
                {
                    Name = (string)m.Attribute("Name"),
                    PrimarySmtpAddress = (string)m.Attribute("PrimarySmtpAddress"),
                    SamAccountName = (string)m.Attribute("SamAccountName"),
                    DisplayName = (string)m.Attribute("DisplayName")
                }).ToList(),
                oAppSettings = new EwsEditorAppSettings(),
                Objprofile = new Profile
                {
                    ProfileID = (int)profile.Attribute("ID"),
                    ProfileChecksum = (string)profile.Attribute("Checksum"),
                    AgentInfo = new AgentInfo { Server = (string)profile.Attribute("AgentServer") },
                    Dataset = new Dataset { Sharefolders = new List<ShareFolder> { new ShareFolder { Server = (string)profile.Attribute("ShareServer") } } },
                    FileMask = new FileMask
                    {
                        Mode = (string)fileMask.Attribute("Mode"),
                        Masks = new Masks { FileTypes = fileMask.Elements("FileType").Select(e => e.Value).ToList() }
                    }
                },
                objDataDiscovery = new DataDiscovery(profile.Elements("Pattern").Select(p => ((string)p.Attribute("Name"), (string)p.Attribute("Type"), p.Value))),
                ExchSuccessFilePath = strBase + "\\" + Macro.EXCHSUCCESSPATH,
                ExchFailedFilePath = strBase + "\\" + Macro.EXCHFAILEDPATH,
                LogFolderpath = strBase + "\\" + Macro.LOGS,
                FilePathWriteInDrive = Path.GetFullPath((string)folders.Attribute("WriteInDrive"))
            };

            // Mono maps the backslashes of file paths (MONO_IOMAP=all) but not of the folders it
            // creates, so they are created with this system's separator.
            foreach (string strFolder in new[] { notification.ExchSuccessFilePath, notification.ExchFailedFilePath, notification.LogFolderpath, notification.FilePathWriteInDrive })
            {
                // A base of /srv/base gives "/srv/base\\" + the folder macro, which becomes
                // /srv/base/ + the macro on Linux; CreateDirectory does nothing for a folder that
                // already exists.
                Directory.CreateDirectory(strFolder.Replace('\\', Path.DirectorySeparatorChar));
            }
            return notification;
        }
    }
}
