/*
 * Walks a list of Exchange mailboxes through EWS, impersonating each one in turn, syncing its
 * folder hierarchy from the message folder root, and passing every changed folder that is not
 * flagged hidden to ItemsSyncWithFolderID. The constructor copies the service, mailbox list,
 * settings, profile and log paths from a SyncNotification and turns the profile's file mask mode
 * into three filter flags. StartSyncFolderItems runs the mailbox loop. StopSyncFolderItems clears
 * a running flag that the loop checks before each mailbox and before each folder. Mailboxes are
 * dispatched with Parallel.ForEach, but one lock wraps each mailbox's work because every mailbox
 * reconfigures the same ExchangeService and settings objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using System.IO.Compression;
using System.Threading.Tasks;

using XMLManager;
using DDEngine;
using DDCSharedFiles;
using DistributionServer;

using Microsoft.Exchange.WebServices.Data;



namespace SeltaVex
{
    public partial class DDCSyncItems
    {

        /// <summary>
        /// MAPI named properties in the Common property set, addressed by numeric id; adding one to
        /// a PropertySet makes EWS return its value with the bound item or folder.
        /// </summary>
        public readonly ExtendedPropertyDefinition PidLidClassification = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Common, 34230, MapiPropertyType.String);
        public readonly ExtendedPropertyDefinition PidLidClassificationDescription = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Common, 34231, MapiPropertyType.String);
        public readonly ExtendedPropertyDefinition PidLidClassificationGuid = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Common, 34232, MapiPropertyType.String);
        public readonly ExtendedPropertyDefinition PidLidClassificationKeep = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Common, 34234, MapiPropertyType.Boolean);
        public readonly ExtendedPropertyDefinition PidLidClassified = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Common, 34229, MapiPropertyType.Boolean);
        public readonly ExtendedPropertyDefinition PidLidHtml = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 32811, MapiPropertyType.String);
        /// <summary>
        /// Named properties addressed by string name instead of numeric id, in the PublicStrings
        /// and InternetHeaders property sets.
        /// </summary>
        public readonly ExtendedPropertyDefinition PidNameSubject = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "Subject", MapiPropertyType.String);
        public readonly ExtendedPropertyDefinition PidNameSummary = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.InternetHeaders, "Summary", MapiPropertyType.String);
        /// <summary>
        /// Untagged MAPI properties addressed only by property tag; the MapiPropertyType given must
        /// match the stored type or the value is not returned.
        /// </summary>
        public readonly ExtendedPropertyDefinition PidTagAttributeHidden = new ExtendedPropertyDefinition(4340, MapiPropertyType.Boolean);
        public readonly ExtendedPropertyDefinition PidTagAttributeReadOnly = new ExtendedPropertyDefinition(4342, MapiPropertyType.Boolean);
        public readonly ExtendedPropertyDefinition PidTagBody = new ExtendedPropertyDefinition(4096, MapiPropertyType.String);
        public readonly ExtendedPropertyDefinition PidTagEmailAddress = new ExtendedPropertyDefinition(12291, MapiPropertyType.String);
        public readonly ExtendedPropertyDefinition PidTagEndDate = new ExtendedPropertyDefinition(97, MapiPropertyType.SystemTime);
        public readonly ExtendedPropertyDefinition PidTagEntryId = new ExtendedPropertyDefinition(4095, MapiPropertyType.Binary);
        public readonly ExtendedPropertyDefinition PidTagExchangeNTSecurityDescriptor = new ExtendedPropertyDefinition(3716, MapiPropertyType.Binary);
        public readonly ExtendedPropertyDefinition PidTagExtendedFolderFlags = new ExtendedPropertyDefinition(14042, MapiPropertyType.Binary);
        public readonly ExtendedPropertyDefinition PidTagExtendedRuleMessageActions = new ExtendedPropertyDefinition(3737, MapiPropertyType.Binary);
        public readonly ExtendedPropertyDefinition PidTagExtendedRuleMessageCondition = new ExtendedPropertyDefinition(3738, MapiPropertyType.Binary);
        public readonly ExtendedPropertyDefinition PidTagExtendedRuleSizeLimit = new ExtendedPropertyDefinition(3739, MapiPropertyType.Integer);
        public readonly ExtendedPropertyDefinition PidTagFolderId = new ExtendedPropertyDefinition(26440, MapiPropertyType.Integer);
        public readonly ExtendedPropertyDefinition PidTagFolderType = new ExtendedPropertyDefinition(13825, MapiPropertyType.Integer);
        public readonly ExtendedPropertyDefinition PidTagInternetMessageId = new ExtendedPropertyDefinition(4149, MapiPropertyType.String);
        public readonly ExtendedPropertyDefinition PidTagLastModificationTime = new ExtendedPropertyDefinition(12296, MapiPropertyType.SystemTime);
        public readonly ExtendedPropertyDefinition PidTagLastModifierEntryId = new ExtendedPropertyDefinition(16379, MapiPropertyType.Binary);
        public readonly ExtendedPropertyDefinition PidTagLastModifierName = new ExtendedPropertyDefinition(16378, MapiPropertyType.String);
        public readonly ExtendedPropertyDefinition PidTagMessageCcMe = new ExtendedPropertyDefinition(88, MapiPropertyType.Boolean);
        public readonly ExtendedPropertyDefinition PidTagMessageClass = new ExtendedPropertyDefinition(26, MapiPropertyType.String);
        public readonly ExtendedPropertyDefinition PidTagMessageCodepage = new ExtendedPropertyDefinition(16381, MapiPropertyType.Integer);
        public readonly ExtendedPropertyDefinition PidTagMessageDeliveryTime = new ExtendedPropertyDefinition(3590, MapiPropertyType.SystemTime);
        public readonly ExtendedPropertyDefinition PidTagMessageEditorFormat = new ExtendedPropertyDefinition(22793, MapiPropertyType.Integer);
        public readonly ExtendedPropertyDefinition PidTagMessageFlags = new ExtendedPropertyDefinition(3591, MapiPropertyType.Integer);
        public readonly ExtendedPropertyDefinition PidTagMessageHandlingSystemCommonName = new ExtendedPropertyDefinition(14863, MapiPropertyType.String);
        public readonly ExtendedPropertyDefinition PidTagMessageLocaleId = new ExtendedPropertyDefinition(16369, MapiPropertyType.Integer);
        public readonly ExtendedPropertyDefinition PidTagMessageRecipientMe = new ExtendedPropertyDefinition(89, MapiPropertyType.Boolean);
        public readonly ExtendedPropertyDefinition PidTagMessageSize = new ExtendedPropertyDefinition(3592, MapiPropertyType.Integer);
        /// <summary>
        /// Same tag as PidTagMessageSize but read as Long, so sizes beyond the Integer range can be
        /// requested.
        /// </summary>
        public readonly ExtendedPropertyDefinition PidTagMessageSizeExtended = new ExtendedPropertyDefinition(3592, MapiPropertyType.Long);
        public readonly ExtendedPropertyDefinition PidTagMessageStatus = new ExtendedPropertyDefinition(3607, MapiPropertyType.Integer);
        public readonly ExtendedPropertyDefinition PidTagStoreEntryId = new ExtendedPropertyDefinition(4091, MapiPropertyType.Binary);
        public readonly ExtendedPropertyDefinition PidTagSubfolder = new ExtendedPropertyDefinition(26376, MapiPropertyType.Boolean);
        public readonly ExtendedPropertyDefinition PidTagSubfolders = new ExtendedPropertyDefinition(13834, MapiPropertyType.Boolean);
        public readonly ExtendedPropertyDefinition PidTagSubject = new ExtendedPropertyDefinition(55, MapiPropertyType.String);
        public readonly ExtendedPropertyDefinition PidTagUserCertificate = new ExtendedPropertyDefinition(14882, MapiPropertyType.Binary);
        public readonly ExtendedPropertyDefinition PidTagUserEntryId = new ExtendedPropertyDefinition(26137, MapiPropertyType.Binary);
        public readonly ExtendedPropertyDefinition PidTagUserX509Certificate = new ExtendedPropertyDefinition(14960, MapiPropertyType.BinaryArray);

        Profile m_Objprofile;
        DataDiscovery m_ObjDataDiscovery;
        string m_strProfilechecksum = "";
        string m_ExchFailedFilePath = "";
        string m_LogFolderpath = "";
        string m_ExchSuccessFilePath = "";
        string m_ProfileName = "";
        string m_FilePathWriteInDrive = "";
        /// <summary>
        /// Shared by all Parallel.ForEach iterations, so only one mailbox at a time impersonates on
        /// the shared service.
        /// </summary>
        private object Locker_MailBox = new object();
        /// <summary>
        /// Set to false only by StopSyncFolderItems; the mailbox loop and the per-folder loop both
        /// read it to stop early.
        /// </summary>
        bool m_bIsThreadRunning = true;
        /// <summary>
        /// Counts iterations that saw the stop flag; after more than 10 of them it is reset to 0
        /// and the loop is stopped outright instead of only broken.
        /// </summary>
        int iLoopCount = 0;
        string m_strItemTagName = "";
        string m_strEmailPath = "";
        string m_strProfCheckSumTagName = "";
        string m_strTagGuid = "";
        /// <summary>
        /// Stays null when the parameterless constructor is used, so StartSyncFolderItems needs the
        /// SyncNotification constructor.
        /// </summary>
        List<ExchangeMailboxes> m_pExchangeMailboxes = new List<ExchangeMailboxes>();

        public OCR ObjOCR = new OCR();
        public DDCRead ObjDDCRead = new DDCRead();

        /// <summary>
        /// Extensions from the profile's file mask, used only when the include or exclude flag is
        /// set; in all-types mode it stays the initial empty list.
        /// </summary>
        public List<string> m_listFileTypes = new List<string>();
        public bool m_bAllFileType = false;
        public bool m_bIncludeFileType = false;
        public bool m_bExcludeFileType = false;

        ExchangeService m_objService;
        EwsEditorAppSettings m_oAppSettings;

        /// <summary>
        /// Leaves the service and mailbox list null and reads no profile, so no filter mode is set.
        /// </summary>
        public DDCSyncItems()
        {
            m_objService = null;
            m_pExchangeMailboxes = null;
        }

        /// <summary>
        /// Takes every dependency from the notification. The profile must be non-null, since its
        /// FileMask.Mode is read immediately.
        /// </summary>
        public DDCSyncItems(SyncNotification nSyncNotification)
        {
            m_objService = nSyncNotification.Service;
            m_pExchangeMailboxes = nSyncNotification.listExchangeMailboxes;
            m_oAppSettings = nSyncNotification.oAppSettings;

            m_Objprofile = nSyncNotification.Objprofile;
            m_ObjDataDiscovery = nSyncNotification.objDataDiscovery;
            m_ExchSuccessFilePath = nSyncNotification.ExchSuccessFilePath;
            m_ExchFailedFilePath = nSyncNotification.ExchFailedFilePath;
            m_LogFolderpath = nSyncNotification.LogFolderpath;
            // Fixed tag names and a property set GUID string held for the item sync code.
            m_strItemTagName = "lp_ddc";
            m_strProfCheckSumTagName = "PCHK";
            m_strTagGuid = "{00020329-0000-0000-C000-000000000046}";
            m_strEmailPath = "DDCEmailPath";
            m_FilePathWriteInDrive = nSyncNotification.FilePathWriteInDrive;

            // The mode is compared with exact, case-sensitive strings, so any other value,
            // including a differently cased one, falls into all-types mode.
            string strSelectedMode = m_Objprofile.FileMask.Mode;

            if (strSelectedMode == "Include Selected")
            {
                m_bIncludeFileType = true;
                m_bExcludeFileType = false;
                m_bAllFileType = false;
                // The list object is taken from the profile, not copied, so later changes to the
                // profile's mask list are seen here.
                m_listFileTypes = m_Objprofile.FileMask.Masks.FileTypes; // Get Selected Extensions

            }
            else if (strSelectedMode == "Exclude Selected")
            {
                m_bExcludeFileType = true;
                m_bIncludeFileType = false;
                m_bAllFileType = false;
                m_listFileTypes = m_Objprofile.FileMask.Masks.FileTypes;

            }
            else
            {
                // Default branch: no extension filtering, and exactly one of the three flags ends
                // up true.
                m_bAllFileType = true;
                m_bExcludeFileType = false;
                m_bIncludeFileType = false;

            }
                
        }
   


        /// <summary>
        /// Only signals a stop. Work already running finishes its current folder, because the flag
        /// is checked between folders and not inside ItemsSyncWithFolderID.
        /// </summary>
        public void StopSyncFolderItems()
        {
            try
            {
                m_bIsThreadRunning = false;
                WriteErrorLog("Stop Sync for OTF");
            }
            catch (Exception ex)
            {
                // The exception is caught and its message held locally; nothing is logged or
                // rethrown.
                string strExceptionMesage = ex.Message;
            }
        }

        /// <summary>
        /// Blocks until every mailbox has been handled or the loop is stopped, then writes the
        /// finish line to the log.
        /// </summary>
        public void StartSyncFolderItems()
        {
            WriteErrorLog("Start Sync FolderItems....");
            ClassifyStartWithParallelTasking(m_pExchangeMailboxes,m_oAppSettings, m_objService);
            WriteErrorLog("Finish Sync FolderItems....");
        }


        /// <summary>
        /// Each iteration handles one mailbox: it impersonates the mailbox, takes a full hierarchy
        /// sync, and hands each visible changed folder to the item sync. A failed or empty
        /// hierarchy sync ends only that mailbox's iteration, because return in the lambda leaves
        /// just the current delegate.
        /// </summary>
        private void ClassifyStartWithParallelTasking(List<ExchangeMailboxes> pSelectedMbList, EwsEditorAppSettings oAppSettings, ExchangeService Service)
        {

            List<ExchangeMailboxes> listMailBox = pSelectedMbList;          
            ParallelOptions parallelOptions = new ParallelOptions();
            // Up to 10 mailbox iterations may be scheduled at once, but the lock below runs their
            // bodies one after another.
            parallelOptions.MaxDegreeOfParallelism = 10;
            Parallel.ForEach(listMailBox, parallelOptions, (objExchangeMailboxes, state) =>
            {
                if (m_bIsThreadRunning == false)
                {
                    WriteErrorLog("Stop Sync for OTF");
                    iLoopCount++;
                    // Break stops Parallel.ForEach from starting iterations after this one. This
                    // iteration is not exited, so execution goes on to the lock and the folder
                    // loop, where the flag is checked again before each folder.
                    state.Break();

                    // Example: the 11th iteration that sees the flag makes the count 11, which is
                    // greater than 10. The count is reset and Stop is called. Stop can throw if
                    // Break was already called on the same loop state, so the call is wrapped.
                    if (iLoopCount > 10)
                    {
                        iLoopCount = 0;
                        try
                        {
                            state.Stop();
                        }
                        catch (Exception ex)
                        {
                            string strErrorMessage = ex.Message;
                        }
                    }
                }

                    //Lock...
                    lock (Locker_MailBox)
                    {
                        // Everything inside the lock changes the shared oAppSettings and Service.
                        // Running outside it would let one mailbox's impersonation replace
                        // another's in the middle of a sync.
                        string strPrimarySmtpAddress = objExchangeMailboxes.PrimarySmtpAddress;
                        string strAlias = objExchangeMailboxes.SamAccountName;
                        string strDisplayName = objExchangeMailboxes.DisplayName;
                        string strCN = objExchangeMailboxes.Name;

                        // Three settings fields and the service's own ImpersonatedUserId are all
                        // pointed at the primary SMTP address, so the following EWS calls act as
                        // that mailbox.
                        oAppSettings.ImpersonatedId = strPrimarySmtpAddress;
                        oAppSettings.MailboxBeingAccessed = strPrimarySmtpAddress;
                        oAppSettings.UserToImpersonate = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, strPrimarySmtpAddress);

                        Service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, strPrimarySmtpAddress);

                        // An empty sync state asks EWS for the whole hierarchy as changes, so
                        // every folder under the root shows up as a change on each run. The state
                        // that comes back is not kept.
                        FolderChangeCollection pFolderChanges = null;
                        try
                        {
                            // Sync the folder hierarchy below the message folder root
                            pFolderChanges = Service.SyncFolderHierarchy(WellKnownFolderName.MsgFolderRoot, PropertySet.FirstClassProperties, "");
                        }
                        catch (Exception ex)
                        {
                            string strExceptionMesage = ex.Message;
                            WriteErrorLog("Error in SyncFolderHierarchy is : " + strExceptionMesage);
                            // On failure pFolderChanges stays null, so returning here also keeps
                            // the Count check below from dereferencing it.
                            return;
                        }

                        // Example: a mailbox with no folders below the message root returns zero
                        // changes, is logged, and its iteration ends.
                        if (pFolderChanges.Count == 0)
                        {
                            WriteErrorLog("There are no folder changes to synchronize.");
                            return;
                        }



               
                        // Each change is handled whatever its change type, because only its
                        // FolderId is used.
                        foreach (FolderChange pFolderChange in pFolderChanges)
                        {
                            // Allow to break from child tasks
                            if (m_bIsThreadRunning == false)
                            {
                                WriteErrorLog("Break due to Stop Sync for OTF");
                                break;
                            }

                            // The folder is bound with the hidden attribute and the folder path
                            // property, so visibility can be tested before any items are read.
                            PropertySet propPropertySet = new PropertySet(BasePropertySet.FirstClassProperties);
                            propPropertySet.Add(Prop_FolderPath);
                            propPropertySet.Add(PidTagAttributeHidden);


                            try
                            {
                                // A folder that can no longer be bound throws here. The catch
                                // below logs it and moves to the next folder.
                                Folder PfolderProperties = Folder.Bind(Service, pFolderChange.FolderId, propPropertySet);

                                bool isFolderHidden = false;
                                // If the folder lacks the property, TryGetProperty returns false
                                // and isFolderHidden keeps false, so such folders are treated as
                                // visible.
                                PfolderProperties.TryGetProperty<bool>(PidTagAttributeHidden, out isFolderHidden);
                                if (!isFolderHidden)
                                {
                                    ItemsSyncWithFolderID(Service, pFolderChange.FolderId, objExchangeMailboxes);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Errors from binding or from the item sync of one folder are
                                // logged and skipped, so the rest of the mailbox still syncs.
                                string strErrorMsg = ex.Message;
                                WriteErrorLog("Exception : " + strErrorMsg);
                                
                            }
                        }
                    }
            });
        }
        /// <summary>
        /// Returns the display names of folders below parentFolder whose hidden attribute is true.
        /// On any exception it returns the names gathered so far, which can be an empty list.
        /// </summary>
        private List<string> FindHiddenFolders(ExchangeService service, Folder parentFolder)
        {

            List<string> ListFolderNames = new List<string>();
            try
            {

                // Create a view with a page size of 100
                FolderView view = new FolderView(100);
                // Only the hidden flag and display name are requested, which is all the filter and
                // the result need.
                view.PropertySet = new PropertySet(PidTagAttributeHidden, FolderSchema.DisplayName);

                // Deep traversal searches every level below the parent, not just its direct
                // children.
                view.Traversal = Microsoft.Exchange.WebServices.Data.FolderTraversal.Deep;

                // Search for all folders that are marked as hidden.
               FindFoldersResults findResults = service.FindFolders(parentFolder.Id, new SearchFilter.IsEqualTo(PidTagAttributeHidden, true), view);

                // Only the first page of up to 100 matches is read, since FindFolders is called
                // once with no paging offset.
                foreach (Folder folder in findResults)
                {
                    Console.WriteLine("FolderId: {0}", folder.Id);
                    Console.WriteLine("DisplayName: {0}", folder.DisplayName);
                    // Names are stored without their ids, so two hidden folders with the same name
                    // give two equal entries.
                    ListFolderNames.Add(folder.DisplayName);
                    Console.WriteLine("\r\n");

                }
                return ListFolderNames;


            }
            catch (Exception ex)
            {
                string strMessage = ex.Message;
            }
            // Reached only after an exception, with whatever names were added before it.
            return ListFolderNames;
        }

        /// <summary>
        /// Case-insensitive membership test of a display name against a list of names. An empty
        /// list gives false, and a null name or list entry throws on ToLower.
        /// </summary>
        private bool IsFolderHidden(List<string> pListString, string strDisplayName)
        {

            bool bHidden = false;
            foreach (string strValue in pListString)
            {
                // Example: "Sync Issues" against an entry "sync issues" gives true and the loop
                // ends.
                if (strDisplayName.ToLower() == strValue.ToLower())
                {
                    bHidden = true;
                    break;
                }
                // Resetting to false on each mismatch does not change the result, because a match
                // exits the loop at once.
                bHidden = false;
            }

            return bHidden;

        }


    }
}
