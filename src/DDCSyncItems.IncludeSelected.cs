/*
 * Scans one Exchange mail item for sensitive information and records what it finds. Folders that
 * are hidden, unnamed, or the outbox or drafts folder at the skip path are left alone. The item is
 * bound with a property set that also reads the tags stamped on it by earlier runs.
 * CheckItemIsIncrement can then end the work early using those tags, and so can an unchanged
 * keyword result. Text from the body, the subject and each file attachment goes to
 * ObjDataDiscovery.GetSensitiveInfo; attachments are read by format-specific parsers, OCR, a PDF
 * reader, or an IFilter over a temporary file in m_FilePathWriteInDrive. When the scan reports
 * success, the item is stamped with the keyword tag, folder path and profile checksum and saved. A
 * non-empty result is also written as one record line to a new .exch file under
 * m_ExchSuccessFilePath. The field m_strProfilechecksum is set here on every call, and
 * m_bIsThreadRunning is polled so the attachment loop stops when syncing is halted.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using XMLManager;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using DDEngine;
using DDCSharedFiles;
using Microsoft.Exchange.WebServices.Data;
using System.Text.RegularExpressions;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using DistributionServer;

namespace SeltaVex
{
    public partial class DDCSyncItems
    {
        /// <summary>
        /// Handles one item of one mailbox folder and returns nothing. Its results are side
        /// effects: extended properties written back to the item and a record file on disk.
        /// strErrorReturn is cleared only after the folder checks, so an early return for a skipped
        /// folder leaves the caller's value in place. Past that point each failing step overwrites
        /// it, so on return it holds the last error message seen, not the first. Any exception not
        /// caught below, such as from the Guid constructor or the unguarded email-path fallback,
        /// reaches the caller.
        /// </summary>
        private void GetItemsForDBForInclude(ExchangeService service, ItemId itemId, ExchangeEventMbList objExchangeEventMbList, ref string strErrorReturn, DataDiscovery ObjDataDiscovery, Profile Objprofile)
        {
            // A hidden folder ends the call at once: nothing is read, scanned, stamped or written,
            // and strErrorReturn is not touched.
            if (objExchangeEventMbList.bIsFolderHidden == true)
            {
                return;
            }
            // All three strings must be non-empty for any folder, not just outbox or drafts. Any
            // folder whose skip path is empty is therefore never scanned.
            if (string.IsNullOrEmpty(objExchangeEventMbList.strFolderName) || string.IsNullOrEmpty(objExchangeEventMbList.strFolderPath) || string.IsNullOrEmpty(objExchangeEventMbList.strSkipFolderPath))
            {
                return;
            }
            // The name test ignores case, so "Outbox" and "DRAFTS" match. Such a folder is skipped
            // only when its own path equals the skip path, again ignoring case. An outbox or
            // drafts folder at any other path is scanned like every other folder.
            if (objExchangeEventMbList.strFolderName.Equals("outbox", StringComparison.InvariantCultureIgnoreCase) || objExchangeEventMbList.strFolderName.Equals("drafts", StringComparison.InvariantCultureIgnoreCase))
            {
                if (objExchangeEventMbList.strSkipFolderPath.Equals(objExchangeEventMbList.strFolderPath, StringComparison.InvariantCultureIgnoreCase))
                {
                    return;
                }
            }
            int ExchSucessCount = 0;
            string strExchSuccessAssign = string.Empty;
            string strIndexKeyWords = "";
            string strTagValue = "";
            // From here on strErrorReturn collects failure messages. Steps that fail only record
            // the message and let the scan go on, so a later failure replaces an earlier one.
            strErrorReturn = "";
            string strTagFolderPath = "";
            string strMailID = string.Empty;
            string strLastModificationTime = string.Empty;
            string strDeliveryTime = string.Empty;
            string strSubject = "";
            string strProfileChecksumFound = "";
            string strErrorMessage = string.Empty;
            // The Guid constructor throws a FormatException if m_strTagGuid is not in a GUID
            // format. That happens outside any try block, so it leaves this method.
            Guid g = new Guid(m_strTagGuid);
            // The checksum is refreshed on every call. It is the value compared by
            // CheckItemIsIncrement below, and the value stamped onto the item at the end.
            m_strProfilechecksum = Convert.ToString(Objprofile.ProfileChecksum);
            Item item = null;
            // The three tag properties share one property-set GUID and are typed as strings. The
            // same definitions are used both to read the tags and to write them back. A value
            // stamped by this method is therefore the value it finds on that item during the next
            // run.
            ExtendedPropertyDefinition exPropDefItemTag = new ExtendedPropertyDefinition(g, m_strItemTagName, MapiPropertyType.String);
            ExtendedPropertyDefinition exPropDefDDCEmailPath = new ExtendedPropertyDefinition(g, m_strEmailPath, MapiPropertyType.String);
            ExtendedPropertyDefinition exPropDefProfileChecksum = new ExtendedPropertyDefinition(g, m_strProfCheckSumTagName, MapiPropertyType.String);
            // Besides the subject and the three tags, the set requests the message id, entry id,
            // last modification time and delivery time. Asking for them here means they can be
            // read from the bound item without another server call.
            PropertySet psPropertyset = new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject, exPropDefItemTag, exPropDefProfileChecksum, exPropDefDDCEmailPath, PidTagInternetMessageId, PidTagEntryId, PidTagLastModificationTime, PidTagMessageDeliveryTime);
            psPropertyset.RequestedBodyType = BodyType.Text;
            // Replacing the base set after construction widens it from ids only to all first-class
            // properties. With that, the text body, HasAttachments and the attachment list used
            // below arrive in the same bind.
            psPropertyset.BasePropertySet = BasePropertySet.FirstClassProperties;
            try
            {
                // If binding with the custom set fails, the message is kept only in a local. A
                // second, plain bind is then tried before the item is given up.
                item = Item.Bind(service, itemId, psPropertyset);
            }
            catch (Exception e)
            {
                string strErrorlog = e.Message;
                try
                {
                    item = Item.Bind(service, itemId);
                }
                catch (Exception ex)
                {
                    // When both binds fail, the method logs and returns with the bind error in
                    // strErrorReturn. The item is neither scanned nor stamped, and no record is
                    // written for it.
                    strErrorReturn = ex.Message;
                    WriteErrorLog("Exception in Item.Bind with : " + strErrorReturn);
                    return;
                }
            }

            strMailID = "";
            strExchSuccessAssign = "";
            // This single ErrorDetail is passed by ref to every GetSensitiveInfo call below. Its
            // bIsSuccess flag alone decides, at the end, whether the item is stamped and a record
            // is written.
            DDEngine.ErrorDetail objErrorDetail = new DDEngine.ErrorDetail();
            try
            {
                // Angle brackets are stripped from the message id here. The same is done again
                // before the id goes into the record.
                item.TryGetProperty(PidTagInternetMessageId, out strMailID);
                strMailID = strMailID.TrimStart('<').TrimEnd('>');
            }
            catch (Exception e)
            {
                strErrorReturn = e.Message;
            }

            try
            {
                // The message id just read is dropped. From here strMailID holds the entry id as
                // GetExtendedProp_Byte_AsString renders it. That string is what appears in error
                // dumps and in the record's <guid> field.
                strMailID = "";
                strMailID = GetExtendedProp_Byte_AsString(item, PidTagEntryId);
            }
            catch (Exception e)
            {
                strErrorReturn = e.Message;
            }

            // An item with no entry id cannot be named in the record. It is left unscanned and
            // unstamped, and strErrorReturn may still hold the reason the lookup failed.
            if (string.IsNullOrEmpty(strMailID))
            {
                strMailID = "";
                return;
            }

            try
            {
                // strProfileChecksumFound receives the profile checksum stamped on
                // the item by an earlier run. This is the value the incremental check compares
                // with m_strProfilechecksum.
                item.TryGetProperty(exPropDefProfileChecksum, out strProfileChecksumFound);
            }
            catch (Exception e)
            {
                strErrorReturn = e.Message;
                WriteErrorLog("Failed: TryGetProperty for Profile checksum due to: " + strErrorReturn);
            }

            // If the typed lookup found nothing, the loaded extended properties are searched by
            // the name "PCHK". This covers the fallback bind above, which did not request the
            // property explicitly. Only the first match is used.
            if (string.IsNullOrEmpty(strProfileChecksumFound))
            {
                try
                {
                    if (item.ExtendedProperties.Count > 0)
                    {
                        foreach (ExtendedProperty extendedProperty in item.ExtendedProperties)
                        {
                            string strExtendedPropertyNm = "";
                            strExtendedPropertyNm = extendedProperty.PropertyDefinition.Name;
                            // The name match is exact and case-sensitive. The first property
                            // called "PCHK" wins and its value is turned into text with ToString.
                            if (strExtendedPropertyNm == "PCHK")
                            {
                                strProfileChecksumFound = "";
                                strProfileChecksumFound = extendedProperty.Value.ToString();
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure in this fallback search is swallowed. strProfileChecksumFound
                    // keeps whatever it held, usually empty, and processing continues.
                    string strErrorLog = e.Message;
                }
            }
            try
            {
                // strTagFolderPath receives the folder path stamped on the item
                // by an earlier run.
                item.TryGetProperty(exPropDefDDCEmailPath, out strTagFolderPath);
            }
            catch (Exception e)
            {
                strErrorReturn = e.Message;
                WriteErrorLog("Failed: TryGetProperty for Profile checksum due to: " + strErrorReturn);
            }
            // Same name-based fallback as for the checksum, this time for "DDCEmailPath". This
            // search is not wrapped in a try block, so an exception thrown here propagates out of
            // the method.
            if (string.IsNullOrEmpty(strTagFolderPath))
            {
                if (item.ExtendedProperties.Count > 0)
                {
                    foreach (ExtendedProperty extendedProperty in item.ExtendedProperties)
                    {
                        string strExtendedPropertyNm = "";
                        strExtendedPropertyNm = extendedProperty.PropertyDefinition.Name;
                        if (strExtendedPropertyNm == "DDCEmailPath")
                        {
                            strTagFolderPath = "";
                            strTagFolderPath = extendedProperty.Value.ToString();
                            break;
                        }
                    }
                }
            }

            try
            {
                // strTagValue is the keyword tag written by the previous scan. It is compared with
                // the new result further down to decide whether anything needs updating.
                item.TryGetProperty(exPropDefItemTag, out strTagValue);
                // If the typed lookup gave nothing, the property named "lp_ddc" is looked up by
                // name, case-sensitively. The first match is used, inside the same try block as
                // the typed lookup.
                if (string.IsNullOrEmpty(strTagValue))
                {
                    if (item.ExtendedProperties.Count > 0)
                    {
                        foreach (ExtendedProperty extendedProperty in item.ExtendedProperties)
                        {
                            string strExtendedPropertyNm = "";
                            strExtendedPropertyNm = extendedProperty.PropertyDefinition.Name;
                            if (strExtendedPropertyNm == "lp_ddc")
                            {
                                strTagValue = "";
                                strTagValue = extendedProperty.Value.ToString();
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                strErrorReturn = e.Message;
                WriteErrorLog("Failed: TryGetProperty for TagValue due to: " + strErrorReturn);
            }
            try
            {
                item.TryGetProperty(PidTagLastModificationTime, out DateTime dtLastModificationTime);
                // Times are rendered as year_month_day_hour_minute_second_designator. The hour
                // uses 24-hour form and the designator comes from the current culture's AM/PM
                // string. If the property is absent, the out value is DateTime.MinValue and that
                // value is formatted.
                strLastModificationTime = (string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", dtLastModificationTime.ToString("yyyy"), dtLastModificationTime.ToString("MM"), dtLastModificationTime.ToString("dd"), dtLastModificationTime.ToString("HH"), dtLastModificationTime.ToString("mm"), dtLastModificationTime.ToString("ss"), dtLastModificationTime.ToString("tt")));
            }
            catch (Exception e)
            {
                strErrorReturn = e.Message;
                WriteErrorLog("Failed: TryGetProperty for datatime due to: " + strErrorReturn);
            }
            // The out parameter is always assigned by the callee. The UtcNow starting value
            // therefore survives only if TryGetProperty itself throws, and in that case the
            // conversion below is skipped as well.
            DateTime dtDelivery = DateTime.UtcNow;
            try
            {
                item.TryGetProperty(PidTagMessageDeliveryTime, out dtDelivery);
                // The delivery time is taken as UTC and shown in the service's time zone. If the
                // zone id is unknown on this machine, FindSystemTimeZoneById throws.
                // ConvertTimeFromUtc also throws on a value of local kind. In either case
                // strDeliveryTime stays empty and the record's <lat> field is blank.
                TimeZoneInfo timeZone = TimeZoneInfo.FindSystemTimeZoneById(service.TimeZone.Id);
                dtDelivery = TimeZoneInfo.ConvertTimeFromUtc(dtDelivery, timeZone);
                strDeliveryTime = (string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", dtDelivery.ToString("yyyy"), dtDelivery.ToString("MM"), dtDelivery.ToString("dd"), dtDelivery.ToString("HH"), dtDelivery.ToString("mm"), dtDelivery.ToString("ss"), dtDelivery.ToString("tt")));
            }
            catch (Exception e)
            {
                strErrorReturn = e.Message;
                WriteErrorLog("Failed: TryGetProperty for datatime due to: " + strErrorReturn);
            }
            // The stamped checksum and folder path read above are passed with the current profile
            // checksum and folder path. A true result ends the call before any content is read:
            // the item keeps its existing stamps and produces no record.
            if (CheckItemIsIncrement(strProfileChecksumFound, m_strProfilechecksum, strTagFolderPath, objExchangeEventMbList.strFolderPath) == true) 
            {
                return;
            }
            strSubject = "";
            try
            {
                strSubject = item.Subject;
                // Angle brackets are trimmed from the ends of the subject only. The subject is
                // then appended to every text that gets scanned, and later escaped into the
                // record.
                strSubject = strSubject.TrimStart('<').TrimEnd('>');
            }
            catch (Exception e)
            {
                strErrorReturn = e.Message;
            }
            bool bHasAttachment = false;
            try
            {
                // HasAttachments decides between a single scan of body and subject and the
                // per-attachment loop. If reading it fails, the item is treated as having no
                // attachments.
                bHasAttachment = item.HasAttachments;
            }
            catch (Exception e)
            {
                strErrorReturn = e.Message;
            }
            string strItemContent = "";
            try
            {
                // Because the property set asked for a text body, this is plain text. On failure
                // the content stays empty, the error is logged and dumped at "low" level, and the
                // subject and any attachments are still scanned.
                strItemContent = item.Body.ToString();
            }
            catch (Exception ex)
            {
                strErrorReturn = ex.Message;
                string strOutError = "";
                strOutError = "Failed: Reading Item Content with error:" + strErrorReturn;
                WriteErrorLog(strOutError);
                // Every DumpExchError call indexes Sharefolders[0]. The profile's dataset must
                // therefore have at least one share folder, or the indexer throws from inside this
                // handler.
                DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strOutError, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strMailID, strSubject, objExchangeEventMbList.strMbName, strDeliveryTime);
            }

            if (!string.IsNullOrEmpty(strItemContent))
            {
                // A space goes in before every closing div, so words from neighbouring blocks are
                // not joined into one token before scanning.
                strItemContent = strItemContent.Replace("</div>", " </div>");
            }



            // An item without attachments is scanned once, on body plus subject. That result is
            // the whole keyword string.
            if (bHasAttachment == false)
            {
                strItemContent = strItemContent + " " + strSubject;
                strIndexKeyWords = ObjDataDiscovery.GetSensitiveInfo(strItemContent, ref objErrorDetail);
            }
            else
            {
                // Each attachment adds its own scan result to strIndexKeyWords, and every result
                // already includes the body and subject. With two file attachments the body's
                // findings appear twice; the duplicate removal before the record is built takes
                // care of that.
                FileAttachment fileAttachment = null;
                foreach (Attachment attachment in item.Attachments)
                {
                    // code for time being because during indexing we have to stop process and for OTF also
                    if (m_bIsThreadRunning == false)
                    {
                        // Stopping here skips the remaining attachments only. The method still
                        // goes on to compare, stamp and write using what was collected so far.
                        WriteErrorLog("Break due to Stop Sync for OTF");
                        break;
                    }

                    // Non-file attachments, such as attached items, contribute no text of their
                    // own. The body and subject are rescanned, and the result extends
                    // strIndexKeyWords.
                    if (!(attachment is FileAttachment))
                    {
                        strIndexKeyWords = strIndexKeyWords + ObjDataDiscovery.GetSensitiveInfo(strItemContent + " " + strSubject, ref objErrorDetail);
                        continue;
                    }


                    // code for time being because during indexing we have to stop process and for OTF also
                    if (m_bIsThreadRunning == false)
                    {
                        WriteErrorLog("Break due to Stop Sync for OTF");
                        break;
                    }



                    // The earlier "is" test guarantees this cast succeeds, so fileAttachment is
                    // never null at this point.
                    fileAttachment = attachment as FileAttachment;



                    // A fresh stream is used for each attachment. It is disposed either by the
                    // StreamReader using block below or by the explicit Close at the end of the
                    // listed-extension branch.
                    MemoryStream memStream = new MemoryStream();
                    // Let's now load the attachment into the stream
                    try
                    {
                        // Load pulls the attachment content from the server into the stream. A
                        // failure is dumped and logged, and a scan of body and subject takes the
                        // attachment's place.
                        fileAttachment.Load(memStream);
                    }
                    catch (Exception e)
                    {
                        strErrorReturn = e.Message;
                        strErrorMessage = "Failed: File Attachment load due to :" + strErrorReturn;
                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErrorMessage, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strMailID, strSubject, objExchangeEventMbList.strMbName, strDeliveryTime);
                        WriteErrorLog(strErrorMessage);
                        strIndexKeyWords = strIndexKeyWords + ObjDataDiscovery.GetSensitiveInfo(strItemContent + " " + strSubject, ref objErrorDetail);
                        continue;
                    }
                    // An attachment that is not read, here or for the file mask below, still has
                    // the body and subject scanned in its place.
                    if (fileAttachment.Name.LastIndexOf('.') == -1)
                    {
                        strIndexKeyWords = strIndexKeyWords + ObjDataDiscovery.GetSensitiveInfo(strItemContent + " " + strSubject, ref objErrorDetail);
                        GC.Collect();
                        continue;
                    }
                    //Attachment file name
                    string strFileName = "";
                    strFileName = fileAttachment.Name;

                    //check for extension exist or not
                    string strExtension2 = fileAttachment.Name.Substring(fileAttachment.Name.LastIndexOf('.')).ToLowerInvariant();
                    if (string.IsNullOrEmpty(strExtension2))
                    {
                        continue;
                    }

                    // Attachments rejected by IsFileTypeExecute are never loaded into a reader.
                    // Their place in the result is taken by another scan of body and subject.
                    if (IsFileTypeExecute(strExtension2) == false)
                    {
                        strIndexKeyWords = strIndexKeyWords + ObjDataDiscovery.GetSensitiveInfo(strItemContent + " " + strSubject, ref objErrorDetail);
                        continue;
                    }

                    // The extension was lower-cased above, so ".DOCX" passes this test and reaches
                    // the ".docx" branch below.
                    if ((string.Compare(strExtension2, ".rtf", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".docx", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".xlsm", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".ods", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".log", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".pptx", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".doc", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".pptm", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".mht", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".xlsx", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".csv", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".xml", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".dat", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".odt", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".txt", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".xls", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".odp", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".docm", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".css", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".ini", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".inf", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".cxx", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".sln", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".udt", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".user", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".vbproj", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".vspscc", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".vsscc", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".vssscc", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".xsl", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".ascx", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".asm", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".asp", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".aspx", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".bas", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".bat", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".c", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".cls", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".cmd", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".cpp", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".cs", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".csproj", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".def", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".dic", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".dot", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".h", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".hhc", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".hpp", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".hta", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".htm", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".htt", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".htw", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".htx", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".hxx", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".ics", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".idl", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".inc", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".inl", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".jav", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".java", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".js", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".lst", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".mhtml", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".one", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".pl", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".pot", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".pps", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".reg", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".resx", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".viw", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".vsx", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".vtx", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".wri", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".wtx", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".xlb", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".xlc", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".xslt", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".dif", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".ots", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".ott", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".pages", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".sdc", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".sdw", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".slk", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".stc", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".stw", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".sxc", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".sxw", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".vor", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".wpd", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".wps", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".tex", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".wks", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".rgs", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".scc", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".shtm", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".shtml", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".vdx", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".rc", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".udl", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".vbs", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".xlsb", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".usr", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".png", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".jpg", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".tif", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".ico", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".pcx", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".wmf", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".jpc", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".pnm", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".mng", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".raw", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".bmp", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".gif", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".wbmp", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".jp2", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".ggx", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".ras", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".ska", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".psd", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".tga", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".pdf", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".jpeg", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".tiff", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".pgx", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".ppt", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(strExtension2, ".html", StringComparison.OrdinalIgnoreCase) == 0))
                    {
                        byte[] data = null;
                        // The reader is never read from. Its using block serves to dispose
                        // memStream, because disposing a StreamReader disposes its stream. A
                        // continue inside the block disposes it too.
                        using (StreamReader reader = new StreamReader(memStream))
                        {
                            memStream.Seek(0, SeekOrigin.Begin);
                            // ToArray copies just the loaded bytes, without the unused tail of the
                            // stream's buffer.
                            data = memStream.ToArray();
                            if (data == null)
                            {
                                continue;
                            }

                            string sContent = "";

                            // These comparisons use ==, which is safe because the extension was
                            // lower-cased. Word documents are read through ParseDataForMsDocx from
                            // the word/document.xml part. strErrorReturn is cleared first, so only
                            // this parser's own error triggers the log below.
                            if (strExtension2 == ".docx" || strExtension2 == ".docm")
                            {
                                using (MemoryStream tempdata = new MemoryStream(data))
                                {
                                    strErrorReturn = "";
                                    sContent = ParseDataForMsDocx(tempdata, "", "word/document.xml", ref strErrorReturn);
                                    tempdata.Dispose();
                                    if (!string.IsNullOrEmpty(strErrorReturn))
                                    {
                                        string strFileDetails = "";
                                        strFileDetails = "Attachment Name : " + strFileName;
                                        string strErrorWriteStatus = "";
                                        // This phrase appears in the zip reader's message for data
                                        // that is not a valid zip archive. Such files get a
                                        // shorter "can not be processed" entry instead of the full
                                        // error text.
                                        if (strErrorReturn.Contains("End of Central Directory"))
                                        {
                                            strErrorWriteStatus = strFileDetails + " can not be processed.";
                                        }
                                        else
                                        {
                                            strErrorWriteStatus = "Failed : " + strFileDetails + " due to error : " + strErrorReturn;
                                        }
                                        WriteErrorLog(strErrorWriteStatus);
                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErrorWriteStatus, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strMailID, strSubject, objExchangeEventMbList.strMbName, strDeliveryTime);
                                    }
                                }
                            }
                            else if (strExtension2 == ".bmp" ||
                           strExtension2 == ".png" ||
                           strExtension2 == ".jpg" ||
                           strExtension2 == ".tif" ||
                           strExtension2 == ".ico" ||
                           strExtension2 == ".pcx" ||
                           strExtension2 == ".wmf" ||
                           strExtension2 == ".jpc" ||
                           strExtension2 == ".pnm" ||
                           strExtension2 == ".mng" ||
                           strExtension2 == ".raw" ||
                           strExtension2 == ".bmp" ||
                           strExtension2 == ".gif" ||
                           strExtension2 == ".wbmp" ||
                           strExtension2 == ".jp2" ||
                           strExtension2 == ".ggx" ||
                           strExtension2 == ".ras" ||
                           strExtension2 == ".ska" ||
                           strExtension2 == ".jpeg" ||
                           strExtension2 == ".tiff" ||
                           strExtension2 == ".pgx" ||
                           strExtension2 == ".psd" ||
                           strExtension2 == ".tga")
                            {
                                // OCR reports failure through its own ErrorDetail type from
                                // DistributionServer, not through strErrorReturn. So
                                // strErrorReturn keeps whatever it held before this branch.
                                DistributionServer.ErrorDetail objEDOCR = new DistributionServer.ErrorDetail();
                                // The attachment bytes are turned into a Bitmap and read with
                                // Tesseract OCR. The null-conditional Dispose means a null bitmap
                                // does not throw at that step.
                                Bitmap bmpSource = ByteToImage(data);

                                sContent = ObjOCR.OCRTesseract(bmpSource, ref objEDOCR);
                                bmpSource?.Dispose();
                                if (!string.IsNullOrEmpty(objEDOCR.strErrorMessage))
                                {
                                    string strFileDetails = "";
                                    strFileDetails = "Attachment Name : " + strFileName;
                                    string strErrorWriteStatus = "";
                                    if (objEDOCR.strErrorMessage.Contains("End of Central Directory"))
                                    {
                                        strErrorWriteStatus = strFileDetails + " can not be processed.";
                                    }
                                    else
                                    {
                                        strErrorWriteStatus = "Failed : " + strFileDetails + " due to error : " + objEDOCR.strErrorMessage;
                                    }
                                    WriteErrorLog(strErrorWriteStatus);
                                    DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErrorWriteStatus, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strMailID, strSubject, objExchangeEventMbList.strMbName, strDeliveryTime);
                                }
                            }
                            else if (strExtension2 == ".pdf")
                            {
                                using (MemoryStream tempdata = new MemoryStream(data))
                                {
                                    string strError = "";
                                    ObjOCR.getNumberOfPdfPages(tempdata);
                                    // GetTextFromPDF works on the raw byte array and writes the
                                    // text into sContent. m_bIsThreadRunning goes in as a value,
                                    // so the reader sees the flag as it was when the call started.
                                    ObjDDCRead.GetTextFromPDF(data, ref sContent, ref strError, m_bIsThreadRunning);
                                    if (!string.IsNullOrEmpty(strError))
                                    {
                                        string strFileDetails = "";
                                        strFileDetails = "Attachment Name : " + strFileName;
                                        string strErrorWriteStatus = "";
                                        if (strError.Contains("End of Central Directory"))
                                        {
                                            strErrorWriteStatus = strFileDetails + " can not be processed.";
                                        }
                                        else
                                        {
                                            strErrorWriteStatus = "Failed : " + strFileDetails + " due to error : " + strError;
                                        }
                                        WriteErrorLog(strError);
                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErrorWriteStatus, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strMailID, strSubject, objExchangeEventMbList.strMbName, strDeliveryTime);
                                    }
                                }
                            }
                            else if (strExtension2 == ".xlsx" || strExtension2 == ".xlsb" || strExtension2 == ".xls" || strExtension2 == ".xlsm")
                            {
                                using (MemoryStream tempdata = new MemoryStream(data))
                                {
                                    strErrorReturn = "";
                                    // Spreadsheets are read from the xl/sharedStrings.xml part.
                                    // For an .xls file, where this gives nothing, the error is
                                    // cleared and the raw bytes are decoded as ASCII instead, so
                                    // no failure is logged for it.
                                    sContent = ParseDataForExcel(tempdata, "", "xl/sharedStrings.xml", ref strErrorReturn);

                                    if (string.IsNullOrEmpty(sContent) && strExtension2 == ".xls")
                                    {
                                        strErrorReturn = "";

                                        sContent = Encoding.ASCII.GetString(data);
                                    }

                                    tempdata.Dispose();
                                    if (!string.IsNullOrEmpty(strErrorReturn))
                                    {
                                        string strFileDetails = "";
                                        strFileDetails = "Attachment Name : " + strFileName;
                                        string strErrorWriteStatus = "";
                                        if (strErrorReturn.Contains("End of Central Directory"))
                                        {
                                            strErrorWriteStatus = strFileDetails + " can not be processed.";
                                        }
                                        else
                                        {
                                            strErrorWriteStatus = "Failed : " + strFileDetails + " due to error : " + strErrorReturn;
                                        }
                                        WriteErrorLog(strErrorWriteStatus);
                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErrorWriteStatus, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strMailID, strSubject, objExchangeEventMbList.strMbName, strDeliveryTime);
                                    }
                                }
                            }
                            else if (strExtension2 == ".pptx" || strExtension2 == ".pptm")
                            {
                                using (MemoryStream tempdata = new MemoryStream(data))
                                {
                                    strErrorReturn = "";
                                    // Every slide under ppt/slides is read, though
                                    // ppt/slides/slide1.xml is passed.
                                    sContent = ParseDataForPptx(tempdata, "", "ppt/slides/slide1.xml", ref strErrorReturn);
                                    tempdata.Dispose();
                                    if (!string.IsNullOrEmpty(strErrorReturn))
                                    {
                                        string strFileDetails = "";
                                        strFileDetails = "Attachment Name : " + strFileName;
                                        string strErrorWriteStatus = "";
                                        if (strErrorReturn.Contains("End of Central Directory"))
                                        {
                                            strErrorWriteStatus = strFileDetails + " can not be processed.";
                                        }
                                        else
                                        {
                                            strErrorWriteStatus = "Failed : " + strFileDetails + " due to error : " + strErrorReturn;
                                        }
                                        WriteErrorLog(strErrorWriteStatus);
                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErrorWriteStatus, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strMailID, strSubject, objExchangeEventMbList.strMbName, strDeliveryTime);
                                    }
                                }
                            }
                            else if (strExtension2 == ".odt" || strExtension2 == ".ott" || strExtension2 == ".ods" || strExtension2 == ".ots" || strExtension2 == ".odp")
                            {
                                using (MemoryStream tempdata = new MemoryStream(data))
                                {
                                    strErrorReturn = "";
                                    // OpenDocument text, spreadsheet and presentation files and
                                    // their templates are all read from their content.xml part.
                                    sContent = ParseDataForODTAndODS(tempdata, "", "content.xml", ref strErrorReturn);
                                    tempdata.Dispose();
                                    if (!string.IsNullOrEmpty(strErrorReturn))
                                    {
                                        string strFileDetails = "";
                                        strFileDetails = "Attachment Name : " + strFileName;
                                        string strErrorWriteStatus = "";
                                        if (strErrorReturn.Contains("End of Central Directory"))
                                        {
                                            strErrorWriteStatus = strFileDetails + " can not be processed.";
                                        }
                                        else
                                        {
                                            strErrorWriteStatus = "Failed : " + strFileDetails + " due to error : " + strErrorReturn;
                                        }
                                        WriteErrorLog(strErrorWriteStatus);
                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErrorWriteStatus, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strMailID, strSubject, objExchangeEventMbList.strMbName, strDeliveryTime);
                                    }
                                }

                            }
                            else if (strExtension2 == ".vor")
                            {
                                using (MemoryStream tempdata = new MemoryStream(data))
                                {
                                    strErrorReturn = "";
                                    sContent = ParseDataForVorAndWps(tempdata, "", "content.xml", ref strErrorReturn);
                                    tempdata.Dispose();
                                    if (!string.IsNullOrEmpty(strErrorReturn))
                                    {
                                        string strFileDetails = "";
                                        strFileDetails = "Attachment Name : " + strFileName;
                                        string strErrorWriteStatus = "";
                                        if (strErrorReturn.Contains("End of Central Directory"))
                                        {
                                            strErrorWriteStatus = strFileDetails + " can not be processed.";
                                        }
                                        else
                                        {
                                            strErrorWriteStatus = "Failed : " + strFileDetails + " due to error : " + strErrorReturn;
                                        }
                                        WriteErrorLog(strErrorWriteStatus);
                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErrorWriteStatus, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strMailID, strSubject, objExchangeEventMbList.strMbName, strDeliveryTime);
                                    }
                                }
                            }
                            else if (strExtension2 == ".sdc" || strExtension2 == ".sdw" || strExtension2 == ".stc" || strExtension2 == ".stw" || strExtension2 == ".slk" || strExtension2 == ".sxc" || strExtension2 == ".sxw")
                            {
                                using (MemoryStream tempdata = new MemoryStream(data))
                                {
                                    strErrorReturn = "";
                                    // The older office formats in this list share one parser,
                                    // which is also given the content.xml part name.
                                    sContent = ParseDataForSdcAll(tempdata, "", "content.xml", ref strErrorReturn);
                                    tempdata.Dispose();
                                    if (!string.IsNullOrEmpty(strErrorReturn))
                                    {
                                        string strFileDetails = "";
                                        strFileDetails = "Attachment Name : " + strFileName;
                                        string strErrorWriteStatus = "";
                                        if (strErrorReturn.Contains("End of Central Directory"))
                                        {
                                            strErrorWriteStatus = strFileDetails + " can not be processed.";
                                        }
                                        else
                                        {
                                            strErrorWriteStatus = "Failed : " + strFileDetails + " due to error : " + strErrorReturn;
                                        }
                                        WriteErrorLog(strErrorWriteStatus);
                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErrorWriteStatus, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strMailID, strSubject, objExchangeEventMbList.strMbName, strDeliveryTime);
                                    }
                                }

                            }
                            else if (strExtension2 == ".txt" || strExtension2 == ".pot")
                            {
                                if(data != null)
                                {
                                    // TakeWhile stops at the first zero byte. This cuts the text at
                                    // any zero byte inside it, as in UTF-16 text, where every ASCII
                                    // character is followed by a zero.
                                    var result = data.TakeWhile(b => b != 0).ToArray();

                                    // The bytes up to the first zero are decoded as UTF-8. An
                                    // empty array, such as a file starting with a zero byte, gives
                                    // an empty string.
                                    sContent = System.Text.UTF8Encoding.UTF8.GetString(result);
                                }
                            }
                            else if (strExtension2 == ".rtf" || strExtension2 == ".log" || strExtension2 == ".doc" || strExtension2 == ".mht" || strExtension2 == ".csv"
                                || strExtension2 == ".xml" || strExtension2 == ".dat" || strExtension2 == ".css" || strExtension2 == ".ini" || strExtension2 == ".cxx"
                                || strExtension2 == ".sln" || strExtension2 == ".udt" || strExtension2 == ".user" || strExtension2 == ".vbproj" || strExtension2 == ".vspscc"
                                || strExtension2 == ".vsscc" || strExtension2 == ".vssscc" || strExtension2 == ".xsl" || strExtension2 == ".ascx" || strExtension2 == ".asm"
                                || strExtension2 == ".asp" || strExtension2 == ".aspx" || strExtension2 == ".bas" || strExtension2 == ".bat" || strExtension2 == ".c"
                                || strExtension2 == ".cls" || strExtension2 == ".cmd" || strExtension2 == ".cpp" || strExtension2 == ".cs" || strExtension2 == ".csproj"
                                || strExtension2 == ".def" || strExtension2 == ".dic" || strExtension2 == ".dot" || strExtension2 == ".h" || strExtension2 == ".hhc"
                                || strExtension2 == ".hpp" || strExtension2 == ".hta" || strExtension2 == ".htm" || strExtension2 == ".htt" || strExtension2 == ".htw"
                                || strExtension2 == ".htx" || strExtension2 == ".hxx" || strExtension2 == ".ics" || strExtension2 == ".idl" || strExtension2 == ".inc"
                                || strExtension2 == ".inl" || strExtension2 == ".jav" || strExtension2 == ".java" || strExtension2 == ".js" || strExtension2 == ".lst"
                                || strExtension2 == ".mhtml" || strExtension2 == ".one" || strExtension2 == ".pl" || strExtension2 == ".pps" || strExtension2 == ".reg"
                                || strExtension2 == ".resx" || strExtension2 == ".viw" || strExtension2 == ".vsx" || strExtension2 == ".vtx" || strExtension2 == ".wri"
                                || strExtension2 == ".wtx" || strExtension2 == ".xlb" || strExtension2 == ".xlc" || strExtension2 == ".xslt" || strExtension2 == ".dif"
                                || strExtension2 == ".pages" || strExtension2 == ".wpd" || strExtension2 == ".wps" || strExtension2 == ".tex" || strExtension2 == ".wks" || strExtension2 == ".rgs"
                                || strExtension2 == ".scc" || strExtension2 == ".shtm" || strExtension2 == ".shtml" || strExtension2 == ".vdx" || strExtension2 == ".rc"
                                || strExtension2 == ".udl" || strExtension2 == ".vbs" || strExtension2 == ".usr" || strExtension2 == ".html")
                            {
                                // ASCII decoding turns each byte above 127 into '?'. Non-ASCII
                                // characters in these text-like files therefore never reach the
                                // scanner as written.
                                sContent = Encoding.ASCII.GetString(data);
                            }
                            else
                            {
                                // This branch catches listed extensions that no branch above
                                // names, for example ".inf" and ".ppt". The stream is written to a
                                // temporary file in m_FilePathWriteInDrive and read through an
                                // IFilter.
                                string strOutputFile = WriteFileInDrive(memStream, m_FilePathWriteInDrive, GetAttachmentFileName(strFileName));
                                sContent = ObjDDCRead.ReadFileByIFilter(strOutputFile, ref strErrorReturn);
                                if (!string.IsNullOrEmpty(strErrorReturn))
                                {
                                    string strFileDetails = "";
                                    strFileDetails = "Attachment Name : " + strFileName;
                                    string strErrorWriteStatus = "";
                                    if (strErrorReturn.Contains("End of Central Directory"))
                                    {
                                        strErrorWriteStatus = strFileDetails + " can not be processed.";
                                    }
                                    else if (strErrorReturn.Contains("No IFilter defilned for"))
                                    {
                                        strErrorWriteStatus = strFileDetails + "File type not supported.";
                                    }
                                    else
                                    {
                                        strErrorWriteStatus = "Failed : " + strFileDetails + " due to error : " + strErrorReturn;
                                    }
                                    WriteErrorLog(strErrorWriteStatus);
                                    DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErrorWriteStatus, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strMailID, strSubject, objExchangeEventMbList.strMbName, strDeliveryTime);
                                }
                                // The temporary file is removed whether or not the IFilter read
                                // failed, so no attachment copies are left in the folder.
                                if (File.Exists(strOutputFile))
                                {
                                    File.Delete(strOutputFile);
                                }
                            }
                            // add the item content and subject to the attachment text.
                            sContent = sContent + " " + strItemContent + " " + strSubject;
                            // The attachment's result is appended to the running keyword string;
                            // earlier results are never replaced.
                            strIndexKeyWords = strIndexKeyWords + ObjDataDiscovery.GetSensitiveInfo(sContent, ref objErrorDetail);

                            //Clearing memory
                            if (data != null)
                            {
                                data = null;
                            }
                            if (fileAttachment != null)
                            {
                                fileAttachment = null;
                            }
                            if (memStream != null)
                            {
                                // The stream is closed here, ahead of the using block. The
                                // reader's disposal at the end of that block has no further effect
                                // on a MemoryStream that is already closed.
                                memStream.Close();
                                memStream = null;
                            }
                            continue;
                        }
                    }
                    else
                    {
                        // Extensions accepted by IsFileTypeExecute but absent from the long list
                        // always take this path. They are written to a temporary file, read by
                        // IFilter, and then deleted.
                        byte[] data = null;
                        using (StreamReader reader = new StreamReader(memStream))
                        {
                            memStream.Seek(0, SeekOrigin.Begin);
                            data = memStream.ToArray();
                            if (data == null)
                            {
                                continue;
                            }

                            string strOutputFile = WriteFileInDrive(memStream, m_FilePathWriteInDrive, GetAttachmentFileName(strFileName));
                            string sContent = ObjDDCRead.ReadFileByIFilter(strOutputFile, ref strErrorReturn);
                            if (!string.IsNullOrEmpty(strErrorReturn))
                            {
                                string strFileDetails = "";
                                strFileDetails = "Attachment Name : " + strFileName;
                                string strErrorWriteStatus = "";
                                if (strErrorReturn.Contains("End of Central Directory"))
                                {
                                    strErrorWriteStatus = strFileDetails + " can not be processed.";
                                }
                                else if (strErrorReturn.Contains("No IFilter defilned for"))
                                {
                                    strErrorWriteStatus = strFileDetails + "File type not supported.";
                                }
                                else
                                {
                                    strErrorWriteStatus = "Failed : " + strFileDetails + " due to error : " + strErrorReturn;
                                }
                                WriteErrorLog(strErrorWriteStatus);
                                DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErrorWriteStatus, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strMailID, strSubject, objExchangeEventMbList.strMbName, strDeliveryTime);
                            }
                            if (File.Exists(strOutputFile))
                            {
                                File.Delete(strOutputFile);
                            }

                            // add the item content and subject to the attachment text.
                            sContent = sContent + " " + strItemContent + " " + strSubject;
                            strIndexKeyWords = strIndexKeyWords + ObjDataDiscovery.GetSensitiveInfo(sContent, ref objErrorDetail);

                        }
                    }
                } // for each attachment
            }

            // A missing tag becomes an empty string, so the Equals call below cannot fail on null.
            if (string.IsNullOrEmpty(strTagValue))
            {
                strTagValue = "";
            }

            // Both strings must be non-empty and equal, ignoring case, for this return. The item
            // then keeps its current stamps and no record is written. The stored tag is the
            // deduplicated, wrapped form built further down, while strIndexKeyWords is still the
            // raw concatenation here. The two are equal only when the raw result already has that
            // exact form.
            if (strTagValue.Equals(strIndexKeyWords, StringComparison.InvariantCultureIgnoreCase) && strTagValue != "" && strIndexKeyWords != "")
            {
                return;
            }

            // Nothing is stamped or written unless the shared ErrorDetail reports success.
            // Otherwise the item is left exactly as it was bound.
            if (objErrorDetail.bIsSuccess == true)
            {
                if (string.IsNullOrEmpty(strIndexKeyWords))
                {
                    strIndexKeyWords = "";
                }
                else
                {
                    // A result shorter than 10 characters, not counting empty "<ps></ps>" scan
                    // results, is dropped, and the item is then stamped with path and checksum only.
                    if (strIndexKeyWords.Replace("<ps></ps>", "").Length < 10)
                    {
                        strIndexKeyWords = "";
                    }
                    else
                    {
                        DateTime dtCurrentTime = DateTime.Now;
                        // The scan time uses the same underscore format as the delivery time,
                        // taken from local time.
                        string strCurrentTime = (string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", dtCurrentTime.ToString("yyyy"), dtCurrentTime.ToString("MM"), dtCurrentTime.ToString("dd"), dtCurrentTime.ToString("HH"), dtCurrentTime.ToString("mm"), dtCurrentTime.ToString("ss"), dtCurrentTime.ToString("tt")));
                        // Every scan result arrives wrapped in <ps> tags. Removing all of them
                        // leaves one run of paragraph pieces that can be split and deduplicated
                        // together.
                        strIndexKeyWords = strIndexKeyWords.Replace("<ps>", "").Replace("</ps>", "");
                        string[] strSplitArray = System.Text.RegularExpressions.Regex.Split(strIndexKeyWords, "</p>");
                        string allText = "";

                        // Each piece is kept only if it is not already a substring of the text
                        // built so far. "<p>a</p><p>b</p><p>a</p>" splits into "<p>a", "<p>b",
                        // "<p>a" and "". allText grows to "</p><p>a", then "</p><p>a</p><p>b". The
                        // repeated "<p>a" is skipped, and so is the empty piece, since every
                        // string contains the empty string. A piece that appears inside an
                        // earlier, longer piece is dropped in the same way.
                        foreach (string sText in strSplitArray)
                        {
                            if (allText.Contains(sText) == false)
                            {
                                allText = allText + "</p>" + sText;
                            }
                        }

                        // Substring(4) removes the leading "</p>", and one "</p>" is added back at
                        // the end. The example above becomes "<p>a</p><p>b</p>". allText is never
                        // empty here, because results made only of empty scans were dropped above.
                        strIndexKeyWords = allText.Substring(4) + "</p>";
                        strIndexKeyWords = "<ps>" + strIndexKeyWords + "</ps>";
                        // Trimming removes any angle brackets at the ends of the id before it goes
                        // into the <guid> field.
                        strMailID = strMailID.TrimStart('<').TrimEnd('>');
                        // Fields in order: folder path, scan time, delivery time, server of the
                        // first share folder, profile id, subject, mailbox name and entry id. The
                        // subject, which the sender sets, is XML-escaped, so markup characters in
                        // it cannot add or break fields of the record.
                        string strMailEntry = "<ps><mp>{0}</mp><lmdt>{1}</lmdt><lat>{2}</lat><srv>{3}</srv><pr>{4}</pr><sub>{5}</sub><mbn>{6}</mbn><guid>{7}</guid>";
                        strMailEntry = string.Format(strMailEntry, objExchangeEventMbList.strFolderPath, strCurrentTime, strDeliveryTime, Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, System.Security.SecurityElement.Escape(strSubject), objExchangeEventMbList.strMbName, strMailID);

                        // The header itself starts with "<ps>", so replacing the single remaining
                        // "<ps>" puts the header in front of the paragraphs. The line reads
                        // "<ps><mp>…</guid><p>a</p><p>b</p></ps>" and ends with a newline.
                        strExchSuccessAssign = strExchSuccessAssign + strIndexKeyWords.Replace("<ps>", strMailEntry) + Environment.NewLine;

                        ExchSucessCount++;
                    }
                }

                // The tag is written only for a result that was kept. When a result is empty or
                // dropped as too short, any older tag stays on the item.
                if (!string.IsNullOrEmpty(strIndexKeyWords))
                {
                    try
                    {
                        // The new keyword tag is what the unchanged-result check compares
                        // on the next run.
                        item.SetExtendedProperty(exPropDefItemTag, strIndexKeyWords);
                    }
                    catch (Exception e)
                    {
                        string strErrlog = e.Message;
                    }
                }
                if (!string.IsNullOrEmpty(objExchangeEventMbList.strFolderPath))
                {
                    try
                    {
                        // The current folder path is stamped so that CheckItemIsIncrement can
                        // compare it on the next run.
                        item.SetExtendedProperty(exPropDefDDCEmailPath, objExchangeEventMbList.strFolderPath);
                    }
                    catch (Exception e) { string strErrlog = e.Message; }
                }

                if (!string.IsNullOrEmpty(m_strProfilechecksum))
                {
                    try
                    {
                        // Stamping the current profile checksum, together with the path, is what
                        // lets a later run skip this item before reading its content.
                        item.SetExtendedProperty(exPropDefProfileChecksum, m_strProfilechecksum);
                    }
                    catch (Exception e)
                    {
                        string strErrlog = e.Message;
                    }
                }
                try
                {
                    // AlwaysOverwrite saves the stamped properties even if the item changed on the
                    // server since the bind. A failed update is swallowed: the record below is
                    // still written, but the item may be scanned again next time.
                    item.Update(ConflictResolutionMode.AlwaysOverwrite);
                }
                catch (Exception e)
                {
                    string strUpdatelog = e.Message;
                }
                if (item != null)
                {
                    item = null;
                }
                if (strExchSuccessAssign != "")
                {
                    // Writing is retried only on IOException, with Macro.DelayOnRetry between
                    // attempts, up to Macro.NumberOfRetries attempts. Any other exception
                    // propagates, and once the retries run out the record is lost.
                    for (int iFileRetry = 1; iFileRetry <= Macro.NumberOfRetries; iFileRetry++)
                    {
                        try
                        {
                            ExchSucessCount = 0;
                            // A trailing backslash on the folder is trimmed so that exactly one
                            // separates folder and file name. The tick count is read again on each
                            // attempt, so a retry writes to a new file name.
                            string strSuccessFilePath = m_ExchSuccessFilePath.TrimEnd('\\') + "\\" + DateTime.Now.Ticks.ToString() + ".exch";
                            System.IO.File.AppendAllText(strSuccessFilePath, strExchSuccessAssign);
                            strExchSuccessAssign = string.Empty;
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                        }
                        catch (IOException ex)
                        {
                            Thread.Sleep(Macro.DelayOnRetry);
                            string errMsg = ex.Message;
                            continue;
                        }
                        // Reached only after a successful write; it ends the retry loop.
                        break;
                    }
                }
            }
        }


    }
}
