/*
 * Synchronises the items of one Exchange folder and scans each one. ItemsSyncWithFolderID pages
 * through item changes using Exchange Web Services, checks the m_bIsThreadRunning flag so a stop
 * request can end the sync, and hands each item to one of three GetItemsForDB variants. The
 * m_bAllFileType and m_bIncludeFileType flags pick the variant. Problems are written through
 * WriteErrorLog, which appends to a per-profile log and deletes oversized .txt files in the log
 * folder with help from GetFileSizeInMB. Alongside these sit a stream-to-file writer, a
 * byte-array-to-bitmap converter, a block of MAPI extended property definitions, and the Macro
 * class of shared constants.
 */
#region Using Directives
using System;
using System.IO;
using System.Timers;
using System.Security;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;
using DDEngine;
using XMLManager;
using System.Drawing;
using DDCSharedFiles;
using System.IO.Compression;
using Microsoft.Win32;
using DistributionServer;
using System.Collections.Concurrent;
#endregion Using Directives


namespace SeltaVex
{
    public partial class DDCSyncItems
    {
        /// <summary>
        /// Writes the whole remaining content of stReader to a file in strFilePathWriteInDrive and
        /// returns that file's full path. The stream is copied from its current position, so the
        /// caller must rewind it first if needed, and it is not disposed here. Any exception is
        /// caught, so a returned path does not prove the file was written. If the failure happens
        /// before the path is built, the empty string is returned.
        /// </summary>
        public string WriteFileInDrive(Stream stReader, string strFilePathWriteInDrive, string strFileAttachmentNameWithExtn)
        {
            string strFilePathAttachment = "";
            try
            {
                // Path.GetFileName drops any directory part of the attachment name. For example
                // "x\\y\\report.pdf" with folder "D:\\out" gives "D:\\out\\report.pdf". A name
                // ending in a separator yields an empty file name and a path that names the folder
                // itself.
                string strFileAttachmentName = Path.GetFileName(strFileAttachmentNameWithExtn);
                strFilePathAttachment = strFilePathWriteInDrive + "\\" + strFileAttachmentName;
                // An existing file of the same name is replaced, so two attachments with the same
                // name in one folder leave only the last one on disk.
                if (File.Exists(strFilePathAttachment))
                {
                    File.Delete(strFilePathAttachment);
                }
                using (FileStream writerFileStream = new FileStream(strFilePathAttachment, System.IO.FileMode.Create))
                {
                    stReader.CopyTo(writerFileStream);
                }
            }
            catch { }
            return strFilePathAttachment;
        }

        /// <summary>
        /// Turns encoded image bytes into a Bitmap, or returns null. A null blob or bytes GDI+
        /// cannot decode raise an exception that the catch absorbs, leaving MyImage null.
        /// </summary>
        public System.Drawing.Bitmap ByteToImage(byte[] blob)
        {
            System.Drawing.Bitmap MyImage = null;
            try
            {
                using (MemoryStream mStream = new MemoryStream())
                {
                    mStream.Write(blob, 0, blob.Length);
                    // The stream must be rewound after writing, or the Bitmap constructor would
                    // start reading at the end and find no image data.
                    mStream.Seek(0, SeekOrigin.Begin);
                    // GDI+ expects the stream to stay open for the life of a Bitmap built from it.
                    // This stream is disposed when the using block ends, so a copy that does not
                    // depend on it is returned.
                    using (System.Drawing.Bitmap objStreamImage = new System.Drawing.Bitmap(mStream))
                    {
                        MyImage = new System.Drawing.Bitmap(objStreamImage);
                    }
                }

            }
            catch (Exception ex)
            {
                string Message = ex.Message;
            }
            return MyImage;
        }

        // The PropertyDefinitions

        #region Folder Properties

        /// <summary>
        /// Extended property definition for PR_IS_HIDDEN
        /// </summary>
        private static readonly ExtendedPropertyDefinition Prop_PR_IS_HIDDEN = new ExtendedPropertyDefinition(0x10F4, MapiPropertyType.Boolean);

        /// <summary>
        /// Extended property definition for PR_ATTR_HIDDEN
        /// </summary>
        private static readonly ExtendedPropertyDefinition Prop_PR_ATTR_HIDDEN = new ExtendedPropertyDefinition(0x10F4, MapiPropertyType.Boolean);

        /// <summary>
        /// Extended property definition for PR_ATTR_READONLY
        /// </summary>
        private static readonly ExtendedPropertyDefinition Prop_PR_ATTR_READONLY = new ExtendedPropertyDefinition(0x10F6, MapiPropertyType.Boolean);

        /// <summary>
        /// Extended property definition for PR_ATTR_SYSTEM
        /// </summary>
        private static readonly ExtendedPropertyDefinition Prop_PR_ATTR_SYSTEM = new ExtendedPropertyDefinition(0x10F5, MapiPropertyType.Boolean);

        /// <summary>
        /// Extended property definition for PR_FOLDER_CHILD_COUNT
        /// </summary>
        private static readonly ExtendedPropertyDefinition Prop_PR_FOLDER_CHILD_COUNT = new ExtendedPropertyDefinition(0x6638, MapiPropertyType.Long);

        /// <summary>
        /// Extended property definition for PR_CONTENT_COUNT
        /// </summary>
        private static readonly ExtendedPropertyDefinition Prop_PR_CONTENT_COUNT = new ExtendedPropertyDefinition(0x3602, MapiPropertyType.Integer);

        /// <summary>
        /// Extended property definition for PR_CONTENT_UNREAD
        /// </summary>
        private static readonly ExtendedPropertyDefinition Prop_PR_CONTENT_UNREAD = new ExtendedPropertyDefinition(0x3603, MapiPropertyType.Integer);

        /// <summary>
        /// Extended property definition for PR_CONTAINER_CLASS
        /// </summary>
        private static readonly ExtendedPropertyDefinition Prop_PR_CONTAINER_CLASS = new ExtendedPropertyDefinition(0x3613, MapiPropertyType.String);

        /// <summary>
        /// Extended property definition for PR_COMMENT
        /// </summary>
        private static readonly ExtendedPropertyDefinition Prop_PR_COMMENT = new ExtendedPropertyDefinition(0x3004, MapiPropertyType.String);

        /// <summary>
        /// Extended property definition for PR_CREATION_TIME
        /// </summary>
        private static readonly ExtendedPropertyDefinition Prop_PR_CREATION_TIME = new ExtendedPropertyDefinition(0x3007, MapiPropertyType.SystemTime);

        /// <summary>
        /// Extended property definition for PR_LAST_MODIFICATION_TIME
        /// </summary>
        private static readonly ExtendedPropertyDefinition Prop_PR_LAST_MODIFICATION_TIME = new ExtendedPropertyDefinition(0x3008, MapiPropertyType.SystemTime);

        /// <summary>
        /// Extended property definition for PR_HAS_RULES
        /// </summary>
        private static readonly ExtendedPropertyDefinition Prop_PR_HAS_RULES = new ExtendedPropertyDefinition(0x663A, MapiPropertyType.Boolean);


        /// <summary>
        /// Extended property definition for PR_MESSAGE_SIZE_EXTENDED
        /// </summary>
        private static readonly ExtendedPropertyDefinition PR_MESSAGE_SIZE_EXTENDED = new ExtendedPropertyDefinition(0x0E08, MapiPropertyType.Long);

        /// <summary>
        /// Extended property definition for PR_DELETED_MESSAGE_SIZE_EXTENDED
        /// </summary>
        private static readonly ExtendedPropertyDefinition PR_DELETED_MESSAGE_SIZE_EXTENDED = new ExtendedPropertyDefinition(0x669B, MapiPropertyType.Long);

        /// <summary>
        /// Extended property definition for PR_DELETED_MSG_COUNT
        /// </summary>
        private static readonly ExtendedPropertyDefinition PR_DELETED_MSG_COUNT = new ExtendedPropertyDefinition(0x6640, MapiPropertyType.Integer);

        /// <summary>
        /// Extended property definition for PR_CONTENT_UNREAD
        /// </summary>
        private static readonly ExtendedPropertyDefinition PR_CONTENT_UNREAD = new ExtendedPropertyDefinition(0x3603, MapiPropertyType.Integer);

        /// <summary>
        /// Retention property - Start date
        ///</summary>
        private static readonly ExtendedPropertyDefinition Prop_PR_START_DATE_ETC = new ExtendedPropertyDefinition(0x301B, MapiPropertyType.Binary);

        /// <summary>
        /// Retention property - Retention Flags
        ///</summary>
        private static readonly ExtendedPropertyDefinition Prop_PR_RETENTION_FLAGS = new ExtendedPropertyDefinition(0x301D, MapiPropertyType.Integer);

        /// <summary>
        /// Retention property - Retention Period
        ///</summary>
        private static readonly ExtendedPropertyDefinition Prop_PR_RETENTION_PERIOD = new ExtendedPropertyDefinition(0x301A, MapiPropertyType.Integer);

        /// <summary>
        /// Retention property - Retention Date
        ///</summary>
        private static readonly ExtendedPropertyDefinition Prop_PR_RETENTION_DATE = new ExtendedPropertyDefinition(0x301C, MapiPropertyType.SystemTime);

        /// <summary>
        /// Retention property - Retention Policy
        ///</summary>
        private static readonly ExtendedPropertyDefinition Prop_PR_POLICY_TAG = new ExtendedPropertyDefinition(0x3019, MapiPropertyType.Binary);

        private static readonly ExtendedPropertyDefinition Prop_PR_ARCHIVE_TAG = new ExtendedPropertyDefinition(0x3018, MapiPropertyType.Binary);
        private static readonly ExtendedPropertyDefinition Prop_PR_ARCHIVE_PERIOD = new ExtendedPropertyDefinition(0x301E, MapiPropertyType.Integer);
        private static readonly ExtendedPropertyDefinition Prop_PR_ARCHIVE_DATE = new ExtendedPropertyDefinition(0x301F, MapiPropertyType.SystemTime);

        /// <summary>
        /// These store, entry and folder-identity definitions follow the same rule: they are filled
        /// only when they are requested in a PropertySet.
        /// </summary>
        private static readonly ExtendedPropertyDefinition Prop_PR_ENTRYID = new ExtendedPropertyDefinition(0x0FFF, MapiPropertyType.Binary);
        private static readonly ExtendedPropertyDefinition Prop_PR_STORE_ENTRYID = new ExtendedPropertyDefinition(0x0FFB, MapiPropertyType.Binary);
        private static readonly ExtendedPropertyDefinition Prop_PR_EXTENDED_FOLDER_FLAGS = new ExtendedPropertyDefinition(0x36DA, MapiPropertyType.Binary);
        private static readonly ExtendedPropertyDefinition Prop_FolderPath = new ExtendedPropertyDefinition(0x66B5, MapiPropertyType.String);
        private static readonly ExtendedPropertyDefinition Prop_PR_FOLDER_TYPE = new ExtendedPropertyDefinition(0x3601, MapiPropertyType.Integer);

        #endregion Folder Properties

        /// <summary>
        /// Pages through every item change of one folder and scans each item. Any exception ends
        /// the folder's sync and is logged.
        /// </summary>
        public void ItemsSyncWithFolderID(Microsoft.Exchange.WebServices.Data.ExchangeService service, Microsoft.Exchange.WebServices.Data.FolderId objFolderId, DDCSharedFiles.ExchangeMailboxes objList)
        {
            // Any exception from the server or the item handlers ends the whole loop for this
            // folder. Changes already handled stay handled, but later pages are not fetched.
            try
            {
         
                // An empty sync state asks the server for every item from the start, so each call
                // rescans the full folder rather than resuming from an earlier run.
                string strNextPageState = "";
                String strErrorReturn = "";
                ExchangeEventMbList ObjExchangeEventMbList = new ExchangeEventMbList();
                ObjExchangeEventMbList.strMbName = objList.Name;
                ObjExchangeEventMbList.strMbEmailId = objList.PrimarySmtpAddress;

                // The list object is passed to GetFolderName before any paging. The per-item check
                // below only lets work through if the folder name, folder path and skip path on
                // this object are all non-empty afterwards.
                GetFolderName(objFolderId, service, ObjExchangeEventMbList);
                //Loops runs until all the server synchronizes with folder.
                bool bMoreChangesAvailable = true;
                int TotalItemsProcessed = 0;

                while (bMoreChangesAvailable)
                {
                    // Checked once per page so a stop request made between pages ends the loop
                    // before another server call.
                    if (!m_bIsThreadRunning)
                    {
                        WriteErrorLog("Break due to Stop Sync for OTF");
                        break;
                    }
                    //Specify folderid,propset,Sync state,sync page size and the paging scope
                    ChangeCollection<ItemChange> objChnageCollection = service.SyncFolderItems(objFolderId, PropertySet.FirstClassProperties, null, 512, SyncFolderItemsScope.NormalItems, strNextPageState);
                    bMoreChangesAvailable = objChnageCollection.MoreChangesAvailable;
                    strNextPageState = objChnageCollection.SyncState;

                    foreach (var itemChange in objChnageCollection)
                    {
                        ItemId objItemID = itemChange.ItemId;
                        // This break only leaves the foreach. The while loop ends either because
                        // MoreChangesAvailable was false or because the flag check at the top of
                        // the next pass breaks.
                        if (!m_bIsThreadRunning)
                        {
                            WriteErrorLog("Break due to Stop Sync for OTF");
                            break;
                        }
                        if (!string.IsNullOrEmpty(ObjExchangeEventMbList.strFolderName)
                            && !string.IsNullOrEmpty(ObjExchangeEventMbList.strFolderPath)
                            && !string.IsNullOrEmpty(ObjExchangeEventMbList.strSkipFolderPath))
                        {
                            //Saves items in DB
                            if (m_bAllFileType)
                            {
                                GetItemsForDB(service, objItemID, ObjExchangeEventMbList, ref strErrorReturn, m_ObjDataDiscovery, m_Objprofile);
                            }
                            else if (m_bIncludeFileType)
                            {
                                GetItemsForDBForInclude(service, objItemID, ObjExchangeEventMbList, ref strErrorReturn, m_ObjDataDiscovery, m_Objprofile);
                            }
                            else
                            {
                                GetItemsForDBForExclude(service, objItemID, ObjExchangeEventMbList, ref strErrorReturn, m_ObjDataDiscovery, m_Objprofile);
                            }
                        }

                    }

                    // Counts every change in the page, including ones skipped by the folder-name
                    // check or cut short by a stop request.
                    TotalItemsProcessed = TotalItemsProcessed + objChnageCollection.Count;
                }




            }
            catch (Exception ex)
            {
                string Message = ex.Message;
                WriteErrorLog("Exception : " + Message);
            }
        }

        /// <summary>
        /// Appends one timestamped line to DDC_Exch_SYNC_OTF plus the profile name, with a .log
        /// extension, inside m_LogFolderpath. It then scans the same folder for .txt files. The log
        /// it just wrote is not matched by the "*.txt" pattern, so this pass never deletes it. Any
        /// failure, such as a missing folder, is caught and the message is lost.
        /// </summary>
        public void WriteErrorLog(String Error)
        {
            try
            {
                File.AppendAllText(m_LogFolderpath + "\\DDC_Exch_SYNC_OTF" + m_ProfileName + ".log", DateTime.Now.ToString() + "      " + Error + Environment.NewLine);

                var filePaths = Directory.EnumerateFiles(m_LogFolderpath, "*.txt");
                foreach (var filePath in filePaths)
                {
                    if (File.Exists(filePath))
                    {
                        // Only files strictly above 3 MB are deleted. A file of exactly 3,145,728
                        // bytes measures 3.0 and is kept. A size lookup that fails returns 0, so
                        // that file is kept too.
                        if (GetFileSizeInMB(filePath) > 3)
                        {
                            File.Delete(filePath);
                        }
                    }
                }
            }
            catch { }
        }

        
        /// <summary>
        /// Returns the size in megabytes, or 0 when the file cannot be read. Its own failures are
        /// reported through WriteErrorLog.
        /// </summary>
        private double GetFileSizeInMB(String str_FilePath)
        {
            double double_ConvertedFileSize = 0;
            try
            {
                //Converting the size of file from Bytes to Megabytes
                FileInfo objFile_ToCalculateSize = new FileInfo(str_FilePath);

                long lFilelength = objFile_ToCalculateSize.Length;

                // Dividing the long by a float gives float arithmetic, which is widened to double
                // on assignment. For example, 5,242,880 bytes / 1024 = 5120, and 5120 / 1024 = 5.0
                // MB. Float precision makes very large sizes approximate.
                double_ConvertedFileSize = (lFilelength / 1024f) / 1024f;
            }
            catch (Exception ex)
            {
                WriteErrorLog("Faile : Function Name GetFileSizeInMB due to  :" + ex.Message);
            }
            return double_ConvertedFileSize;
        }
    }
        

    /// <summary>
    /// All members are const, so their values are copied into each calling assembly at compile
    /// time. Changing one means rebuilding every assembly that uses it.
    /// </summary>
    public static class Macro
    {
        public const int NumberOfRetries = 3;
        public const int DelayOnRetry = 1000;


        /// <summary>
        /// These three text values name kinds of matching and are compared as ordinary strings, so
        /// spelling and case must match exactly wherever they are used.
        /// </summary>
        public const String STRING = "String";
        public const String CASESENSITIVESTRING = "Case Sensitive String";
        public const String REGULAREXP = "Regular Expression";
        public const String KEY = "<ENCRYPTION_KEY_PLACEHOLDER>";
        public const String IV = "<ENCRYPTION_IV_PLACEHOLDER>";

        public const String EXCHTABLENAME = "tblExchangeSensitiveData";
        public const String EXCHFAILEDTABLENAME = "tblExchErrorInfo";
        public const String EXCHANGE = "exchange";
        /// <summary>
        /// ITEMSEP is a literal marker string, written and split as plain text, not a single
        /// character.
        /// </summary>
        public const String ITEMSEP = "<LEP_SEP>";

        /// <summary>
        /// These are relative paths with backslash separators. They are meant to be combined with a
        /// base folder and work as written only on Windows-style paths.
        /// </summary>
        public const String EXCHSUCCESSPATH = "DDCModule\\ExchCache\\Success";
        public const String EXCHFAILEDPATH = "DDCModule\\ExchCache\\Failed";

        /// <summary>
        /// Each message fragment here is paired with the display text on the next line.
        /// STR_CORRUPT_ERROR pairs with STR_SHOW_CORRUPT_ERROR, and STR_IFILTER_ERROR pairs with
        /// STR_IFILTER_SHOW_REPORT.
        /// </summary>
        public const String STR_CORRUPT_ERROR = "End of Central Directory";
        public const String STR_SHOW_CORRUPT_ERROR = " can not be processed.";//File can't be processed.
        public const String STR_IFILTER_ERROR = "No IFilter defilned for";
        public const String STR_IFILTER_SHOW_REPORT = "File type not supported.";//IFilter is not defined for the file.
        public const String STR_ITEM_TAG_NAME = "lp_ddc";
        public const String STR_PROF_CHKSUM_TAG_NAME = "PCHK";
        /// <summary>
        /// The GUID is kept in braces as text. Code that needs a Guid value must parse it, and
        /// Guid.Parse accepts this braced form.
        /// </summary>
        public const String STR_TAG_GUID = "{00020329-0000-0000-C000-000000000046}";
        public const String STR_CLASSIFY_EMAIL_PATH = "DDCEmailPath";
        public const String STR_SEVICE_ERROR = "The response received from the service didn't contain valid XML";
        public const String STR_VALIDATE_ERROR = "The user name or password is incorrect.";
        public const String STR_VALIDATE_EXCH_ERROR = "configuration for accessing the computer is correct";
        public const String LOGS = "Logs";

        /// <summary>
        /// These two labels name the include and exclude file-type choices that correspond to the
        /// m_bIncludeFileType branch and the exclude fallback in ItemsSyncWithFolderID.
        /// </summary>
        public const String STR_FILETYPE_INCLUDE = "Include Selected";
        public const String STR_FILETYPE_EXCLUDE = "Exclude Selected";
    }

}
