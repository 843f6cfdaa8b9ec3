/*
 * Scans one mailbox item for sensitive data and records the findings on the item and in a log
 * file. The method binds the item with a property set that includes its stored findings tag,
 * folder path and profile checksum, and reads those back, searching by property name when the
 * typed lookup finds nothing. It returns early when CheckItemIsIncrement reports the item as
 * already handled. Otherwise it scans the body and subject, and for each file attachment extracts
 * text by an extension-driven route (document parsers given a part name, OCR, a PDF reader, raw
 * decoding or IFilter via a temporary file) before calling GetSensitiveInfo. Merged findings are
 * written back as extended properties with Update and, when long enough, appended as a record to a
 * new .exch file, while m_bIsThreadRunning is polled between attachments.
 */
using DDCSharedFiles;
using DDEngine;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using XMLManager;

namespace SeltaVex
{
    public partial class DDCSyncItems
    {
        /// <summary>
        /// Returns the part of the name after its last backslash, slash or colon, so
        /// "dir/sub\a.txt" gives "a.txt" and "a.txt" comes back unchanged. The IFilter paths pass
        /// the result to WriteFileInDrive, so any path or drive pieces inside an attachment name do
        /// not become part of the file name written there.
        /// </summary>
        private static string GetAttachmentLeafName(string strName)
        {
            int index = strName.LastIndexOfAny(new[] { '\\', '/', ':' });
            // index + 1 is at most the length of the name, so a name ending in a separator, such
            // as "dir/", yields an empty string rather than an exception.
            return index >= 0 ? strName.Substring(index + 1) : strName;
        }

        /// <summary>
        /// Returns nothing. Most failures after the bind are caught and swallowed so the item is
        /// still processed with whatever could be read. strErrorReturn ends up holding whatever was
        /// last stored in it; the parser branches clear it before each parse, so it can be empty
        /// even after earlier steps failed.
        /// </summary>
        private void GetItemsForDBForExclude(ExchangeService service, ItemId itemId, ExchangeEventMbList objExchangeEventMbList, ref string strErrorReturn, DataDiscovery ObjDataDiscovery, Profile Objprofile)
        {
            // Hidden folders are skipped before any call to the server.
            if (objExchangeEventMbList.bIsFolderHidden)
            {
                return;
            }

            // All three folder fields must be non-empty. The skip path is compared with the folder
            // path in the next check, and the folder path is also written to the item and the log
            // record.
            if (string.IsNullOrEmpty(objExchangeEventMbList.strFolderName) || string.IsNullOrEmpty(objExchangeEventMbList.strFolderPath) || string.IsNullOrEmpty(objExchangeEventMbList.strSkipFolderPath))
            {
                return;
            }

            // Outbox and Drafts are skipped only when the folder being scanned is the skip path
            // itself, compared ignoring case. A folder named Outbox at any other path is scanned
            // like the rest.
            if ((objExchangeEventMbList.strFolderName.Equals("outbox", StringComparison.InvariantCultureIgnoreCase) || objExchangeEventMbList.strFolderName.Equals("drafts", StringComparison.InvariantCultureIgnoreCase)) && objExchangeEventMbList.strSkipFolderPath.Equals(objExchangeEventMbList.strFolderPath, StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            int noOfItems = 0;
            string strExchLogContent = string.Empty;
            string strSensitiveInfo = string.Empty;
            strErrorReturn = string.Empty;
            string strTagFolderPath = string.Empty;
            // m_strTagGuid must parse as a GUID. The FormatException raised otherwise is not
            // caught, so it leaves the method before the item is bound.
            Guid appGuid = new Guid(m_strTagGuid);
            string strSubject = string.Empty;
            string strProfileChecksumFound = string.Empty;
            string strActivityDateTime = string.Empty;
            // Stores the current profile's checksum in a field. It is passed to
            // CheckItemIsIncrement below and written back onto the item at the end, so that later
            // runs can compare against it.
            m_strProfilechecksum = Objprofile.ProfileChecksum.ToString();
            Item item = null;

            // The three named properties live in the property set given by appGuid, with names
            // taken from fields. The same definitions are used both to read the stored values and
            // to write the new ones, so reads and writes address the same properties.
            ExtendedPropertyDefinition exPropDefItemTag = new ExtendedPropertyDefinition(appGuid, m_strItemTagName, MapiPropertyType.String);
            ExtendedPropertyDefinition exPropDefDDCEmailPath = new ExtendedPropertyDefinition(appGuid, m_strEmailPath, MapiPropertyType.String);
            ExtendedPropertyDefinition exPropDefProfileChecksum = new ExtendedPropertyDefinition(appGuid, m_strProfCheckSumTagName, MapiPropertyType.String);
            // Requests the subject, the three named properties and the PidTag definitions declared
            // elsewhere in the class.
            PropertySet objPropSet = new PropertySet(BasePropertySet.IdOnly, new PropertyDefinitionBase[]{ItemSchema.Subject,
            exPropDefItemTag,
            exPropDefProfileChecksum,
            exPropDefDDCEmailPath,
            PidTagInternetMessageId,
            PidTagEntryId,
            PidTagLastModificationTime,
            PidTagMessageDeliveryTime
        });

            // The body is requested as plain text, and that text is what goes to the scanner
            // together with the subject.
            objPropSet.RequestedBodyType = BodyType.Text;
            // Replacing the base set after construction makes the request first-class properties
            // plus the additional definitions above, instead of the id alone.
            objPropSet.BasePropertySet = BasePropertySet.FirstClassProperties;
            try
            {
                // A failing bind with the full set is retried once with the default set. Only when
                // that second bind also fails does the method log and return.
                item = Item.Bind(service, itemId, objPropSet);
            }
            catch (Exception ex)
            {
                string error = ex.Message;
                try
                {
                    // This bind does not request the named properties or the PidTag definitions,
                    // so the lookups below can come back empty for an item bound this way.
                    item = Item.Bind(service, itemId);
                }
                catch (Exception ex1)
                {
                    // Only the failure of both binds is reported through strErrorReturn and the
                    // error log before returning.
                    strErrorReturn = ex1.Message;
                    WriteErrorLog("Exception in Item.Bind with : " + strErrorReturn);
                    return;
                }
            }

            string strTagValue = string.Empty;
            string strinternetMsgIdValue = string.Empty;
            string lmdt = string.Empty;
            // One ErrorDetail is passed by ref to every GetSensitiveInfo call for this item. Its
            // success flag, checked near the end, therefore reflects whatever the last scan left
            // in it.
            ErrorDetail objErrorDetail = new ErrorDetail();
            try
            {
                // The message id is read and stripped of angle brackets, but the next block
                // replaces the value. When the out value is null, the trim throws and the catch
                // records the message.
                item.TryGetProperty(PidTagInternetMessageId, out strinternetMsgIdValue);
                strinternetMsgIdValue = strinternetMsgIdValue.TrimStart('<').TrimEnd('>');
            }
            catch (Exception ex)
            {
                strErrorReturn = ex.Message;
            }

            try
            {
                strinternetMsgIdValue = string.Empty;
                // The entry id, turned into a string by GetExtendedProp_Byte_AsString, becomes the
                // identifier used in error dumps and in the <guid> element of the log record.
                strinternetMsgIdValue = GetExtendedProp_Byte_AsString(item, PidTagEntryId);
            }
            catch (Exception ex)
            {
                strErrorReturn = ex.Message;
            }

            // An item with no usable identifier is left untouched: it is not scanned and no tags
            // are written.
            if (string.IsNullOrEmpty(strinternetMsgIdValue))
            {
                strinternetMsgIdValue = string.Empty;
                return;
            }

            try
            {
                // The stored checksum is the one written onto the item at the end of an earlier
                // run of this method.
                item.TryGetProperty(exPropDefProfileChecksum, out strProfileChecksumFound);
            }
            catch (Exception ex)
            {
                strErrorReturn = ex.Message;
                WriteErrorLog("Failed: TryGetProperty for Profile checksum due to: " + strErrorReturn);
            }

            // Fallback when the typed lookup found nothing. It walks the loaded extended
            // properties and takes the first one named "PCHK". A property with a null value throws
            // in ToString; the inner catch swallows that and the walk goes on to the next
            // property.
            if (string.IsNullOrEmpty(strProfileChecksumFound) && item.ExtendedProperties.Count > 0)
            {
                foreach (ExtendedProperty objProp in item.ExtendedProperties)
                {
                    try
                    {
                        string strpropName = string.Empty;
                        strpropName = objProp.PropertyDefinition.Name;
                        if (strpropName == "PCHK")
                        {
                            strProfileChecksumFound = string.Empty;
                            strProfileChecksumFound = objProp.Value.ToString();
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        string strError = ex.Message;
                    }
                }
            }

            try
            {
                // The stored folder path is read from the same property that is written near the
                // end from the folder being scanned.
                item.TryGetProperty(exPropDefDDCEmailPath, out strTagFolderPath);
            }
            catch (Exception ex)
            {
                strErrorReturn = ex.Message;
                WriteErrorLog("Failed: TryGetProperty for Profile checksum due to: " + strErrorReturn);
            }

            // The same name-based fallback as for the checksum, matching the name "DDCEmailPath"
            // and stopping at the first match.
            if (string.IsNullOrEmpty(strTagFolderPath) && item.ExtendedProperties.Count > 0)
            {
                foreach (ExtendedProperty objProp in item.ExtendedProperties)
                {
                    try
                    {
                        string strpropName = string.Empty;
                        strpropName = objProp.PropertyDefinition.Name;
                        if (strpropName == "DDCEmailPath")
                        {
                            strTagFolderPath = string.Empty;
                            strTagFolderPath = objProp.Value.ToString();
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        string strError = ex.Message;
                    }
                }
            }

            try
            {
                // If this typed lookup throws, the name-based fallback below is skipped as well,
                // because both share the outer catch.
                item.TryGetProperty(exPropDefItemTag, out strTagValue);
                // strTagValue holds the findings tag stored on an earlier run. Further down it is
                // compared with the new findings so that an item is not rewritten with identical
                // content.
                if (string.IsNullOrEmpty(strTagValue) && item.ExtendedProperties.Count > 0)
                {
                    foreach (ExtendedProperty objProp in item.ExtendedProperties)
                    {
                        try
                        {
                            string strpropName = string.Empty;
                            strpropName = objProp.PropertyDefinition.Name;
                            // Matches the literal name "lp_ddc", and the first match wins.
                            if (strpropName == "lp_ddc")
                            {
                                strTagValue = string.Empty;
                                strTagValue = objProp.Value.ToString();
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            string strError = ex.Message;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                strErrorReturn = ex.Message;
                WriteErrorLog("Failed: TryGetProperty for TagValue due to: " + strErrorReturn);
            }

            try
            {
                DateTime dtLastModificationTime;
                // The return value is not checked, so whatever value comes back is formatted even
                // when the property is missing.
                item.TryGetProperty(PidTagLastModificationTime, out dtLastModificationTime);
                // Formats as year_month_day_hour_minute_second_designator, with a 24-hour hour and
                // the culture's AM/PM designator as well. A time of 14:05:09 therefore ends in
                // "_14_05_09_PM" under an English culture. This value fills a format argument that
                // the record template below does not place.
                lmdt = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", dtLastModificationTime.ToString("yyyy"),
                    dtLastModificationTime.ToString("MM"),
                    dtLastModificationTime.ToString("dd"),
                    dtLastModificationTime.ToString("HH"),
                    dtLastModificationTime.ToString("mm"),
                    dtLastModificationTime.ToString("ss"),
                dtLastModificationTime.ToString("tt"));
            }
            catch (Exception ex)
            {
                strErrorReturn = ex.Message;
                WriteErrorLog("Failed: TryGetProperty for datatime due to: " + strErrorReturn);
            }

            // The UtcNow start value is kept only if TryGetProperty throws. The out parameter is
            // assigned on every normal return, even when the property is missing, and in the
            // throwing case the catch skips the formatting.
            var dtDelivery = DateTime.UtcNow;
            try
            {
                item.TryGetProperty(PidTagMessageDeliveryTime, out dtDelivery);

                // Shifts the delivery time from UTC into the service's time zone. An unknown zone
                // id throws TimeZoneNotFoundException, and ConvertTimeFromUtc throws when the
                // value's Kind is Local. Either failure leaves strActivityDateTime empty.
                var timeZone = TimeZoneInfo.FindSystemTimeZoneById(service.TimeZone.Id);
                dtDelivery = TimeZoneInfo.ConvertTimeFromUtc(dtDelivery, timeZone);

                // Uses the same underscore format as the modification time. The value goes into
                // every error dump and into the <lat> element of the log record.
                strActivityDateTime = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", dtDelivery.ToString("yyyy"),
                    dtDelivery.ToString("MM"),
                    dtDelivery.ToString("dd"),
                    dtDelivery.ToString("HH"),
                    dtDelivery.ToString("mm"),
                    dtDelivery.ToString("ss"),
                    dtDelivery.ToString("tt"));

            }
            catch (Exception ex)
            {
                strErrorReturn = ex.Message;
                WriteErrorLog("Failed: TryGetProperty for datatime due to: " + strErrorReturn);
            }


            // Compares the stored checksum and folder path with the current profile checksum and
            // the folder being scanned. A true result ends the method before the body or
            // attachments are read, so the item is neither rescanned nor rewritten.
            var bIsIncrement = CheckItemIsIncrement(strProfileChecksumFound, m_strProfilechecksum, strTagFolderPath, objExchangeEventMbList.strFolderPath);
            if (bIsIncrement)
            {
                return;
            }

            strSubject = string.Empty;

            try
            {
                // Removes only a leading run of '<' and a trailing run of '>'. A null subject
                // throws here, and strSubject then stays empty for the scans and the record.
                strSubject = item.Subject.TrimStart('<').TrimEnd('>');
            }
            catch (Exception ex)
            {
                strErrorReturn = ex.Message;
            }

            bool bHasAttachment = false;
            try
            {
                // If HasAttachments cannot be read, the item is treated as having none, and only
                // the body and subject are scanned.
                bHasAttachment = item.HasAttachments;
            }
            catch (Exception ex)
            {
                strErrorReturn = ex.Message;
            }

            string strEmailbody = string.Empty;
            try
            {
                // A failing body read is logged and dumped with severity "low". The scan still
                // runs on the empty body plus the subject.
                strEmailbody = item.Body.ToString();
            }
            catch (Exception ex)
            {
                strErrorReturn = ex.Message;
                string strBodyError = string.Empty;
                strBodyError = "Failed: Reading Item Content with error:" + strErrorReturn;
                WriteErrorLog(strBodyError);
                // The dump reads the first share folder of the profile's dataset, so that list
                // must not be empty; the same holds for every dump below.
                DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strBodyError,
                    DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strinternetMsgIdValue, strSubject, objExchangeEventMbList.strMbName, strActivityDateTime);
            }

            // Puts a space before each closing div tag, so "1234</div>" becomes "1234 </div>" and
            // the text that ends a block is no longer directly followed by the tag.
            if (!string.IsNullOrEmpty(strEmailbody))
                strEmailbody = strEmailbody.Replace("</div>", " </div>");

            // Without attachments, the findings are assigned from one scan of the body followed by
            // the subject. The attachment path instead adds up one scan for each attachment it
            // handles.
            if (!bHasAttachment)
            {
                strEmailbody = strEmailbody + " " + strSubject;
                // GetSensitiveInfo fills objErrorDetail by ref, and its flag decides below whether
                // anything is written.
                strSensitiveInfo = ObjDataDiscovery.GetSensitiveInfo(strEmailbody, ref objErrorDetail);
            }
            else
            {
                FileAttachment fileAttachment = null;

                // Each attachment adds its own scan result, and every one of those scans includes
                // the body and subject again. The same body finding can therefore appear once per
                // attachment until the merge near the end removes repeats.
                foreach (Attachment attachment in item.Attachments)
                {
                    // The stop flag is polled before each attachment. On a stop the loop ends, but
                    // the method still goes on to tag the item and log whatever findings were
                    // gathered so far.
                    if (!m_bIsThreadRunning)
                    {
                        WriteErrorLog("Break due to Stop Sync for OTF");
                        break;
                    }

                    // Only file attachments are read. Other attachment kinds fall to the final
                    // else, which scans just the body and subject.
                    if (attachment is FileAttachment)
                    {
                        // Handle file type item.
                        if (!m_bIsThreadRunning)
                        {
                            WriteErrorLog("Break due to Stop Sync for OTF");
                            break;
                        }
                        fileAttachment = attachment as FileAttachment;

                        // The attachment content exists only in this stream and the byte array
                        // made from it, and neither is kept past this iteration.
                        using (MemoryStream ms = new MemoryStream())
                        {
                            try
                            {
                                // Load writes the content into ms and leaves the position at its
                                // end, which is why the branches below seek back to the start.
                                fileAttachment.Load(ms);
                            }
                            catch (Exception ex)
                            {
                                strErrorReturn = ex.Message;
                                string strError = string.Empty;
                                strError = "Failed: File Attachment load due to :" + strErrorReturn;
                                // A failed load is reported, and the body plus subject are scanned
                                // in place of the content so the item's own findings still count.
                                DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strError,
                                    DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strinternetMsgIdValue, strSubject, objExchangeEventMbList.strMbName, strActivityDateTime);

                                WriteErrorLog(strError);
                                strSensitiveInfo += ObjDataDiscovery.GetSensitiveInfo(strEmailbody + " " + strSubject, ref objErrorDetail);
                                continue;
                            }

                            // An attachment whose name has no '.' has no extension to route on, so
                            // it is skipped without being read; the body and subject are scanned in
                            // its place.
                            if (fileAttachment.Name.LastIndexOf('.') == -1)
                            {
                                strSensitiveInfo += ObjDataDiscovery.GetSensitiveInfo(strEmailbody + " " + strSubject, ref objErrorDetail);
                                // A full garbage collection is forced before the next attachment,
                                // only on this skip path.
                                GC.Collect();
                                continue;
                            }
                            string strFileName = string.Empty;
                            // strFileName keeps the full name as sent and is used in messages.
                            // Only the IFilter paths cut it down to a leaf name.
                            strFileName = fileAttachment.Name;
                            // The extension includes the dot, is taken from the last dot and is
                            // lower-cased, so "report.v2.DOCX" gives ".docx".
                            string strExtension = fileAttachment.Name.Substring(fileAttachment.Name.LastIndexOf('.')).ToLowerInvariant();
                            // IsFileTypeExecute receives the lower-cased extension including its
                            // dot, for example ".docx".
                            if (!string.IsNullOrEmpty(strExtension) && IsFileTypeExecute(strExtension))
                            {

                                // This list is compared ignoring case, and the branches inside use
                                // == on the lower-cased extension. Extensions not in this list go
                                // to the IFilter path at the else paired with this list; types the
                                // mask rules out are not read, and only the body and subject are
                                // scanned for them.
                                if (string.Compare(strExtension, ".rtf", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".docx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".xlsm", StringComparison.OrdinalIgnoreCase) == 0
                                   || string.Compare(strExtension, ".ods", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".log", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".pptx", StringComparison.OrdinalIgnoreCase) == 0
                                   || string.Compare(strExtension, ".doc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".pptm", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".mht", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".xlsx", StringComparison.OrdinalIgnoreCase) == 0
                                   || string.Compare(strExtension, ".csv", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".xml", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".dat", StringComparison.OrdinalIgnoreCase) == 0 ||
                                   string.Compare(strExtension, ".odt", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".txt", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".xls", StringComparison.OrdinalIgnoreCase) == 0 ||
                                   string.Compare(strExtension, ".odp", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".docm", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".css", StringComparison.OrdinalIgnoreCase) == 0 ||
                                   string.Compare(strExtension, ".ini", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".inf", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".cxx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".sln", StringComparison.OrdinalIgnoreCase) == 0 ||
                                   string.Compare(strExtension, ".udt", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".user", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".vbproj", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".vspscc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".vsscc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".vssscc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".xsl", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".ascx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".asm", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".asp", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".aspx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".bas", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".bat", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".c", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".cls", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".cmd", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".cpp", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".cs", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".csproj", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".def", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".dic", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".dot", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".h", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".hhc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".hpp", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".hta", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".htm", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".htt", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".htw", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".htx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".hxx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".ics", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".idl", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".inc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".inl", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".jav", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".java", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".js", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".lst", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".mhtml", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".one", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".pl", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".pot", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".pps", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".reg", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".resx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".viw", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".vsx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".vtx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".wri", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".wtx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".xlb", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".xlc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".xslt", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".dif", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".ots", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".ott", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".pages", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".sdc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".sdw", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".slk", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".stc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".stw", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".sxc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".sxw", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".vor", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".wpd", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".wps", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".tex", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".wks", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".rgs", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".scc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".shtm", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".shtml", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".vdx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".rc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".udl", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".vbs", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".xlsb", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".usr", StringComparison.OrdinalIgnoreCase) == 0 ||

                              string.Compare(strExtension, ".png", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".jpg", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".tif", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".ico", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".pcx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".wmf", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".jpc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".pnm", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".mng", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".raw", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".bmp", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".gif", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".wbmp", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".jp2", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".ggx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".ras", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".ska", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".psd", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".tga", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".pdf", StringComparison.OrdinalIgnoreCase) == 0
                              || string.Compare(strExtension, ".jpeg", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".tiff", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".pgx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".ppt", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtension, ".html", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    // Within this list, the branches below route by exact
                                    // lower-case match. Three listed extensions, .inf, .dot and
                                    // .ppt, match no branch and go to the IFilter else at the end
                                    // of the chain.
                                    byte[] bytes = null;
                                    // Disposing the StreamReader also disposes ms, so the stream
                                    // is closed when this using ends, even though the outer using
                                    // still holds it.
                                    using (var sr = new StreamReader(ms))
                                    {
                                        // ToArray copies just the data written, whatever the
                                        // stream position, without the unused tail of the buffer.
                                        ms.Seek(0, SeekOrigin.Begin);
                                        bytes = ms.ToArray();
                                        if (bytes == null)
                                        {
                                            continue;
                                        }

                                        string strReadContent = string.Empty;

                                        if (strExtension == ".docx" || strExtension == ".docm")
                                        {
                                            using (var fileData = new MemoryStream(bytes))
                                            {
                                                strErrorReturn = string.Empty;
                                                // ParseDataForMsDocx is handed the part name
                                                // "word/document.xml" and reports failure through
                                                // strErrorReturn. That is cleared just before the
                                                // call so that an older message is not taken for a
                                                // parse failure.
                                                strReadContent = ParseDataForMsDocx(fileData, string.Empty, "word/document.xml", ref strErrorReturn);
                                                fileData.Dispose();
                                                if (!string.IsNullOrEmpty(strErrorReturn))
                                                {
                                                    string strerr = string.Empty;
                                                    strerr = "Attachment Name : " + strFileName;
                                                    string strError = string.Empty;
                                                    // A message containing "End of Central Directory"
                                                    // gets a short text naming only the attachment,
                                                    // while any other message is logged in full. Every
                                                    // parser branch below uses the same split, and the
                                                    // IFilter paths add one more case.
                                                    if (strErrorReturn.Contains("End of Central Directory"))
                                                    {
                                                        strError = strerr + " can not be processed.";
                                                    }
                                                    else
                                                    {
                                                        strError = "Failed : " + strerr + " due to error : " + strErrorReturn;
                                                    }
                                                    WriteErrorLog(strError);
                                                    DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strError,
                                                        DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strinternetMsgIdValue, strSubject, objExchangeEventMbList.strMbName, strActivityDateTime);
                                                }
                                            }
                                        }
                                        else
                                        if (strExtension == ".bmp" || strExtension == ".png" || strExtension == ".jpg" || strExtension == ".tif" || strExtension == ".ico" || strExtension == ".pcx" || strExtension == ".wmf" || strExtension == ".jpc" || strExtension == ".pnm" || strExtension == ".mng" || strExtension == ".raw" || strExtension == ".bmp" || strExtension == ".gif" || strExtension == ".wbmp" || strExtension == ".jp2" || strExtension == ".ggx" || strExtension == ".ras" || strExtension == ".ska" || strExtension == ".jpeg" || strExtension == ".tiff" || strExtension == ".pgx" || strExtension == ".psd" || strExtension == ".tga")
                                        {
                                            // OCR errors come back through a separate ErrorDetail,
                                            // so a failing OCR does not change the shared
                                            // objErrorDetail whose flag governs the write-back.
                                            DistributionServer.ErrorDetail ImgObjErrorDetail = new DistributionServer.ErrorDetail();
                                            System.Drawing.Bitmap objBitmap;
                                            // ByteToImage turns the bytes into a bitmap for
                                            // Tesseract. The ?. on Dispose tolerates a null
                                            // return.
                                            objBitmap = ByteToImage(bytes);
                                            strReadContent = ObjOCR.OCRTesseract(objBitmap, ref ImgObjErrorDetail);
                                            objBitmap?.Dispose();

                                            // OCR failures are reported through the same split,
                                            // using the OCR error's own message.
                                            if (!string.IsNullOrEmpty(ImgObjErrorDetail.strErrorMessage))
                                            {
                                                string strerr = string.Empty;
                                                strerr = "Attachment Name : " + strFileName;
                                                string strError = string.Empty;
                                                if (ImgObjErrorDetail.strErrorMessage.Contains("End of Central Directory"))
                                                {
                                                    strError = strerr + " can not be processed.";
                                                }
                                                else
                                                {
                                                    strError = "Failed : " + strerr + " due to error : " + ImgObjErrorDetail.strErrorMessage;
                                                }
                                                WriteErrorLog(strError);
                                                DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strError,
                                                    DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strinternetMsgIdValue, strSubject, objExchangeEventMbList.strMbName, strActivityDateTime);
                                            }

                                        }
                                        else if (strExtension == ".pdf")
                                        {
                                            using (var fileData = new MemoryStream(bytes))
                                            {
                                                string errorMsg = string.Empty;
                                                ObjOCR.getNumberOfPdfPages(fileData);

                                                // GetTextFromPDF fills strReadContent and errorMsg
                                                // through ref parameters, and it also receives the
                                                // stop flag's current value.
                                                ObjDDCRead.GetTextFromPDF(bytes, ref strReadContent, ref errorMsg, m_bIsThreadRunning);

                                                if (!string.IsNullOrEmpty(errorMsg))
                                                {
                                                    string strerr = string.Empty;
                                                    strerr = "Attachment Name : " + strFileName;
                                                    string strError = string.Empty;
                                                    if (errorMsg.Contains("End of Central Directory"))
                                                    {
                                                        strError = strerr + " can not be processed.";
                                                    }
                                                    else
                                                    {
                                                        strError = "Failed : " + strerr + " due to error : " + errorMsg;
                                                    }
                                                    // The log line gets the reader's raw message, while
                                                    // the dump gets the composed text that includes the
                                                    // attachment name.
                                                    WriteErrorLog(errorMsg);
                                                    DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strError,
                                                        DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strinternetMsgIdValue, strSubject, objExchangeEventMbList.strMbName, strActivityDateTime);
                                                }
                                            }
                                        }
                                        else if (strExtension == ".xlsx" || strExtension == ".xlsb" || strExtension == ".xls" || strExtension == ".xlsm")
                                        {
                                            using (var fileData = new MemoryStream(bytes))
                                            {
                                                strErrorReturn = string.Empty;
                                                // ParseDataForExcel is given the part name
                                                // "xl/sharedStrings.xml" and reports failure through
                                                // strErrorReturn.
                                                strReadContent = ParseDataForExcel(fileData, string.Empty, "xl/sharedStrings.xml", ref strErrorReturn);
                                                // For binary .xls the parser can return nothing. The
                                                // raw bytes are then decoded as ASCII instead and
                                                // the parser's error is dropped, so no failure is
                                                // logged. ASCII decoding turns every byte above 127
                                                // into '?', so only plain ASCII runs in the file
                                                // survive as text.
                                                if (string.IsNullOrEmpty(strReadContent) && strExtension == ".xls")
                                                {
                                                    strErrorReturn = string.Empty;
                                                    strReadContent = Encoding.ASCII.GetString(bytes);
                                                }
                                                fileData.Dispose();
                                                if (!string.IsNullOrEmpty(strErrorReturn))
                                                {
                                                    string strerr = string.Empty;
                                                    strerr = "Attachment Name : " + strFileName;
                                                    string strError = string.Empty;
                                                    if (strErrorReturn.Contains("End of Central Directory"))
                                                    {
                                                        strError = strerr + " can not be processed.";
                                                    }
                                                    else
                                                    {
                                                        strError = "Failed : " + strerr + " due to error : " + strErrorReturn;
                                                    }
                                                    WriteErrorLog(strError);
                                                    DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strError,
                                                        DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strinternetMsgIdValue, strSubject, objExchangeEventMbList.strMbName, strActivityDateTime);
                                                }
                                            }
                                        }
                                        else if (strExtension == ".pptx" || strExtension == ".pptm")
                                        {
                                            using (var fileData = new MemoryStream(bytes))
                                            {
                                                strErrorReturn = string.Empty;
                                                // "ppt/slides/slide1.xml" is passed, but every slide
                                                // under ppt/slides is read.
                                                strReadContent = ParseDataForPptx(fileData, string.Empty, "ppt/slides/slide1.xml", ref strErrorReturn);
                                                fileData.Dispose();
                                                if (!string.IsNullOrEmpty(strErrorReturn))
                                                {
                                                    string strerr = string.Empty;
                                                    strerr = "Attachment Name : " + strFileName;
                                                    string strError = string.Empty;
                                                    if (strErrorReturn.Contains("End of Central Directory"))
                                                    {
                                                        strError = strerr + " can not be processed.";
                                                    }
                                                    else
                                                    {
                                                        strError = "Failed : " + strerr + " due to error : " + strErrorReturn;
                                                    }
                                                    WriteErrorLog(strError);
                                                    DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strError,
                                                        DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strinternetMsgIdValue, strSubject, objExchangeEventMbList.strMbName, strActivityDateTime);
                                                }
                                            }
                                        }
                                        else if (strExtension == ".odt" || strExtension == ".ott" || strExtension == ".ods" || strExtension == ".ots" || strExtension == ".odp")
                                        {
                                            // The OpenDocument text, spreadsheet and presentation
                                            // formats and their templates share one parser, given
                                            // "content.xml".
                                            using (var fileData = new MemoryStream(bytes))
                                            {
                                                strErrorReturn = string.Empty;
                                                strReadContent = ParseDataForODTAndODS(fileData, string.Empty, "content.xml", ref strErrorReturn);
                                                fileData.Dispose();
                                                if (!string.IsNullOrEmpty(strErrorReturn))
                                                {
                                                    string strerr = string.Empty;
                                                    strerr = "Attachment Name : " + strFileName;
                                                    string strError = string.Empty;
                                                    if (strErrorReturn.Contains("End of Central Directory"))
                                                    {
                                                        strError = strerr + " can not be processed.";
                                                    }
                                                    else
                                                    {
                                                        strError = "Failed : " + strerr + " due to error : " + strErrorReturn;
                                                    }
                                                    WriteErrorLog(strError);
                                                    DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strError,
                                                        DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strinternetMsgIdValue, strSubject, objExchangeEventMbList.strMbName, strActivityDateTime);
                                                }
                                            }
                                        }
                                        else if (strExtension == ".vor")
                                        {
                                            // Only .vor uses ParseDataForVorAndWps. .wps is routed
                                            // to ASCII decoding further down.
                                            using (var fileData = new MemoryStream(bytes))
                                            {
                                                strErrorReturn = string.Empty;
                                                strReadContent = ParseDataForVorAndWps(fileData, string.Empty, "content.xml", ref strErrorReturn);
                                                fileData.Dispose();
                                                if (!string.IsNullOrEmpty(strErrorReturn))
                                                {
                                                    string strerr = string.Empty;
                                                    strerr = "Attachment Name : " + strFileName;
                                                    string strError = string.Empty;
                                                    if (strErrorReturn.Contains("End of Central Directory"))
                                                    {
                                                        strError = strerr + " can not be processed.";
                                                    }
                                                    else
                                                    {
                                                        strError = "Failed : " + strerr + " due to error : " + strErrorReturn;
                                                    }
                                                    WriteErrorLog(strError);
                                                    DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strError,
                                                        DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strinternetMsgIdValue, strSubject, objExchangeEventMbList.strMbName, strActivityDateTime);
                                                }
                                            }
                                        }
                                        else if (strExtension == ".sdc" || strExtension == ".sdw" || strExtension == ".stc" || strExtension == ".stw" || strExtension == ".slk" || strExtension == ".sxc" || strExtension == ".sxw")
                                        {
                                            // Seven extensions share ParseDataForSdcAll, which is
                                            // also given "content.xml".
                                            using (var fileData = new MemoryStream(bytes))
                                            {
                                                strErrorReturn = string.Empty;
                                                strReadContent = ParseDataForSdcAll(fileData, string.Empty, "content.xml", ref strErrorReturn);
                                                fileData.Dispose();
                                                if (!string.IsNullOrEmpty(strErrorReturn))
                                                {
                                                    string strerr = string.Empty;
                                                    strerr = "Attachment Name : " + strFileName;
                                                    string strError = string.Empty;
                                                    if (strErrorReturn.Contains("End of Central Directory"))
                                                    {
                                                        strError = strerr + " can not be processed.";
                                                    }
                                                    else
                                                    {
                                                        strError = "Failed : " + strerr + " due to error : " + strErrorReturn;
                                                    }
                                                    WriteErrorLog(strError);
                                                    DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strError,
                                                        DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strinternetMsgIdValue, strSubject, objExchangeEventMbList.strMbName, strActivityDateTime);
                                                }
                                            }
                                        }
                                        else if (strExtension == ".txt" || strExtension == ".pot")
                                        {
                                            if (bytes != null)
                                            {
                                                // Cutting at the first zero byte ends the text at
                                                // any zero byte inside the data, so UTF-16 text
                                                // keeps only its first character.
                                                byte[] aa = bytes.TakeWhile(b => b != 0x00).ToArray();
                                                // The bytes before the first zero are decoded as
                                                // UTF-8, so a leading UTF-8 byte order mark stays as
                                                // a U+FEFF character at the start of the text.
                                                strReadContent = Encoding.UTF8.GetString(aa);
                                            }

                                        }
                                        else if (strExtension == ".rtf" || strExtension == ".log" || strExtension == ".doc" ||
                                            strExtension == ".mht" || strExtension == ".csv" || strExtension == ".xml" || strExtension == ".dat" ||
                                            strExtension == ".css" || strExtension == ".ini" || strExtension == ".cxx" || strExtension == ".sln" ||
                                            strExtension == ".udt" || strExtension == ".user" || strExtension == ".vbproj" || strExtension == ".vspscc" ||
                                            strExtension == ".vsscc" || strExtension == ".vssscc" || strExtension == ".xsl" || strExtension == ".ascx" ||
                                            strExtension == ".asm" || strExtension == ".asp" || strExtension == ".aspx" || strExtension == ".bas" ||
                                            strExtension == ".bat" || strExtension == ".c" || strExtension == ".cls" || strExtension == ".cmd" ||
                                            strExtension == ".cpp" || strExtension == ".cs" || strExtension == ".csproj" || strExtension == ".def" ||
                                            strExtension == ".dic" || strExtension == ".h" || strExtension == ".hhc" || strExtension == ".hpp" ||
                                            strExtension == ".hta" || strExtension == ".htm" || strExtension == ".htt" || strExtension == ".htw" ||
                                            strExtension == ".htx" || strExtension == ".hxx" || strExtension == ".ics" || strExtension == ".idl" ||
                                            strExtension == ".inc" || strExtension == ".inl" || strExtension == ".jav" || strExtension == ".java" ||
                                            strExtension == ".js" || strExtension == ".lst" || strExtension == ".mhtml" || strExtension == ".one" ||
                                            strExtension == ".pl" || strExtension == ".pps" || strExtension == ".reg" || strExtension == ".resx" ||
                                            strExtension == ".viw" || strExtension == ".vsx" || strExtension == ".vtx" || strExtension == ".wri" ||
                                            strExtension == ".wtx" || strExtension == ".xlb" || strExtension == ".xlc" || strExtension == ".xslt" ||
                                            strExtension == ".dif" || strExtension == ".pages" || strExtension == ".wpd" || strExtension == ".wps" ||
                                            strExtension == ".tex" || strExtension == ".wks" || strExtension == ".rgs" || strExtension == ".scc" ||
                                            strExtension == ".shtm" || strExtension == ".shtml" || strExtension == ".vdx" || strExtension == ".rc" ||
                                            strExtension == ".udl" || strExtension == ".vbs" || strExtension == ".usr" || strExtension == ".html")
                                        {
                                            // Every extension in this branch, including .doc, .rtf
                                            // and .one, is decoded byte by byte as ASCII. Bytes
                                            // above 127 become '?', so a UTF-8 "é" turns into
                                            // "??", and binary formats yield only their
                                            // plain-ASCII runs.
                                            strReadContent = Encoding.ASCII.GetString(bytes);
                                        }
                                        else
                                        {
                                            // The stream, already rewound above, is written to
                                            // m_FilePathWriteInDrive under the leaf name, so an
                                            // attachment named "x/y.inf" becomes "y.inf" there.
                                            // Attachments with the same leaf name use one path in
                                            // turn, and each temporary file is deleted before the
                                            // next attachment is handled.
                                            var fullFileName = WriteFileInDrive(ms, m_FilePathWriteInDrive, GetAttachmentLeafName(strFileName));

                                            // ReadFileByIFilter reads the written file and reports
                                            // failure through strErrorReturn.
                                            strReadContent = ObjDDCRead.ReadFileByIFilter(fullFileName, ref strErrorReturn);
                                            if (!string.IsNullOrEmpty(strErrorReturn))
                                            {
                                                string strerr = string.Empty;
                                                strerr = "Attachment Name : " + strFileName;

                                                string strError = string.Empty;
                                                if (strErrorReturn.Contains("End of Central Directory"))
                                                {
                                                    strError = strerr + " can not be processed.";
                                                }
                                                else if (strErrorReturn.Contains("No IFilter defilned for"))
                                                {
                                                    strError = strerr + "File type not supported.";
                                                }
                                                else
                                                {
                                                    strError = "Failed : " + strerr + " due to error : " + strErrorReturn;
                                                }
                                                WriteErrorLog(strError);
                                                DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strError,
                                                    DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strinternetMsgIdValue, strSubject, objExchangeEventMbList.strMbName, strActivityDateTime);
                                            }

                                            // The temporary file is removed whether or not reading
                                            // succeeded. If it was never written, Exists is false
                                            // and nothing is deleted.
                                            if (File.Exists(fullFileName))
                                            {
                                                File.Delete(fullFileName);
                                            }
                                        }
                                        // The extracted text is scanned together with the body and
                                        // subject. The joined string always holds the two joining
                                        // spaces, so even an attachment with no extracted text
                                        // still gets a scan of the body and subject.
                                        strReadContent = strReadContent + " " + strEmailbody + " " + strSubject;
                                        {
                                            if (!string.IsNullOrEmpty(strReadContent))
                                            {
                                                strSensitiveInfo += ObjDataDiscovery.GetSensitiveInfo(strReadContent, ref objErrorDetail);
                                            }
                                        }

                                        // These resets and the Close release the attachment data
                                        // before the next iteration. After Close, ms must not be
                                        // read again in this iteration.
                                        if (bytes != null)
                                        {
                                            bytes = null;
                                        }

                                        if (fileAttachment != null)
                                        {
                                            fileAttachment = null;
                                        }
                                        if (ms != null)
                                        {
                                            ms.Close();
                                        }
                                    }
                                }
                            else
                            {
                                // Extensions that pass the mask but are not in the list are read
                                // only through IFilter, from a file written to
                                // m_FilePathWriteInDrive.
                                byte[] bytes = null;
                                using (var sr = new StreamReader(ms))
                                {
                                    ms.Seek(0, SeekOrigin.Begin);
                                    bytes = ms.ToArray();
                                    if (bytes == null)
                                    {
                                        continue;
                                    }
                                    // WriteFileInDrive is handed the stream rather than the array,
                                    // and the seek above has rewound it to the start.
                                    var fullFileName = WriteFileInDrive(ms, m_FilePathWriteInDrive, GetAttachmentLeafName(strFileName));
                                    // Errors are sorted as in the listed branches, with an extra
                                    // short message when no IFilter handles the file type.
                                    var strActualFileData = ObjDDCRead.ReadFileByIFilter(fullFileName, ref strErrorReturn);
                                    if (!string.IsNullOrEmpty(strErrorReturn))
                                    {
                                        string strerr = string.Empty;
                                        strerr = "Attachment Name : " + strFileName;

                                        string strError = string.Empty;
                                        if (strErrorReturn.Contains("End of Central Directory"))
                                        {
                                            strError = strerr + " can not be processed.";
                                        }
                                        else if (strErrorReturn.Contains("No IFilter defilned for"))
                                        {
                                            strError = strerr + "File type not supported.";
                                        }
                                        else
                                        {
                                            strError = "Failed : " + strerr + " due to error : " + strErrorReturn;
                                        }
                                        WriteErrorLog(strError);
                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strError,
                                            DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strinternetMsgIdValue, strSubject, objExchangeEventMbList.strMbName, strActivityDateTime);
                                    }
                                    // The temporary file is deleted before the scan, whatever the
                                    // read returned.
                                    if (File.Exists(fullFileName))
                                    {
                                        File.Delete(fullFileName);
                                    }
                                    strActualFileData = strActualFileData + " " + strEmailbody + " " + strSubject;
                                    // Attachment findings accumulate. Only the no-attachment path
                                    // assigns strSensitiveInfo outright.
                                    strSensitiveInfo += ObjDataDiscovery.GetSensitiveInfo(strActualFileData, ref objErrorDetail);
                                }
                            }
                            }
                            else
                            {
                                strSensitiveInfo += ObjDataDiscovery.GetSensitiveInfo(strEmailbody + " " + strSubject, ref objErrorDetail);
                            }
                        }
                    }
                    else
                    {
                        // Handle other item types: the body and subject findings are added to
                        // those of earlier attachments.
                        string strCombineEmailBody = strEmailbody + " " + strSubject;

                        strSensitiveInfo += ObjDataDiscovery.GetSensitiveInfo(strCombineEmailBody, ref objErrorDetail);

                    }
                }
            }
            // A missing stored tag becomes "", so the comparison below never meets a null.
            if (string.IsNullOrEmpty(strTagValue))
            {
                strTagValue = string.Empty;
            }
            // to avoid duplicates....
            if (strTagValue.Equals(strSensitiveInfo, StringComparison.InvariantCultureIgnoreCase) && strTagValue != string.Empty && strSensitiveInfo != string.Empty)
            {
                // When the new findings equal the stored tag, ignoring case, the item is left as
                // it is: no tag is rewritten, no Update is sent and no log record is written.
                // Empty findings never take this exit.
                return;
            }

            // If the last scan reported failure, nothing is written to the item or the log, and
            // the item keeps whatever tags it already had.
            if (objErrorDetail.bIsSuccess)
            {

                // Null findings become "", which skips the findings tag below while the folder
                // path and checksum are still written.
                if (string.IsNullOrEmpty(strSensitiveInfo))
                {
                    strSensitiveInfo = string.Empty;
                }
                else if (strSensitiveInfo.Replace("<ps></ps>", "").Length < 10)
                {
                    // Findings shorter than 10 characters, not counting empty "<ps></ps>" scan
                    // results, are treated as empty. The item still gets its folder path and
                    // checksum tags, but no findings tag or log entry.
                    strSensitiveInfo = string.Empty;
                }
                else
                {
                    // The scan time uses local time in the same underscore format and goes into
                    // the <lmdt> element.
                    DateTime CurrentDateTime = DateTime.Now;
                    string strDateTime = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", CurrentDateTime.ToString("yyyy"),
                  CurrentDateTime.ToString("MM"),
                  CurrentDateTime.ToString("dd"),
                  CurrentDateTime.ToString("HH"),
                  CurrentDateTime.ToString("mm"),
                  CurrentDateTime.ToString("ss"),
                 CurrentDateTime.ToString("tt"));

                    // The <ps> wrappers from the separate scans are removed, so the fragments from
                    // every scan can be merged into one list.
                    strSensitiveInfo = strSensitiveInfo.Replace("<ps>", "").Replace("</ps>", "");
                    // Splitting on "</p>" leaves each fragment as an opening <p> plus its text,
                    // with an empty last piece when the text ends in "</p>".
                    string[] aa = Regex.Split(strSensitiveInfo, "</p>");
                    string uniquedata = "";
                    foreach (var a1 in aa)
                    {
                        // Repeats are found by a substring test on everything kept so far, so a
                        // fragment that is part of an earlier one is dropped too: after "<p>1234"
                        // is kept, a later "<p>123" is skipped. The empty piece is always
                        // contained and is never added.
                        if (!uniquedata.Contains(a1))
                        {
                            uniquedata = uniquedata + "</p>" + a1;
                        }
                    }
                    // Each kept fragment was prefixed with "</p>", so the first 4 characters are
                    // dropped and one closing tag is added. For example, "<p>a</p><p>b</p>" splits
                    // into "<p>a", "<p>b" and "". That builds "</p><p>a</p><p>b", which becomes
                    // "<p>a</p><p>b</p>". At least one fragment is kept, since findings made
                    // only of empty scan results were left out above.
                    strSensitiveInfo = uniquedata.Substring(4) + "</p>";
                    // The merged list is wrapped once more, so it holds exactly one <ps> wrapper.
                    // This form is what goes into the findings tag.
                    strSensitiveInfo = "<ps>" + strSensitiveInfo + "</ps>";
                    // The entry id string has its angle brackets trimmed before it goes into the
                    // <guid> element.
                    strinternetMsgIdValue = strinternetMsgIdValue.TrimStart('<').TrimEnd('>');
                    // The placeholders map to the format arguments by index. {6}, inside <lmdt>,
                    // receives strDateTime, the current scan time. {8}, inside <lat>, receives the
                    // delivery time. {3} is the subject, which the sender sets, XML-escaped.
                    string strSensitivePart = "<ps><mp>{0}</mp><lmdt>{6}</lmdt><lat>{8}</lat><srv>{1}</srv><pr>{2}</pr><sub>{3}</sub><mbn>{4}</mbn><guid>{5}</guid>";
                    // Sharefolders[0] requires the dataset to have at least one share folder. The
                    // subject is escaped so that characters such as '<' or '&' cannot break the
                    // record's markup.
                    strSensitivePart = string.Format(strSensitivePart, objExchangeEventMbList.strFolderPath, Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, System.Security.SecurityElement.Escape(strSubject), objExchangeEventMbList.strMbName, strinternetMsgIdValue, strDateTime, lmdt, strActivityDateTime);

                    // The single <ps> is replaced by strSensitivePart, which opens its own <ps>
                    // and adds the metadata. A record therefore reads
                    // <ps><mp>…</guid><p>…</p></ps>, followed by a newline.
                    strExchLogContent = strExchLogContent + strSensitiveInfo.Replace("<ps>", strSensitivePart) + Environment.NewLine;
                    noOfItems = noOfItems + 1;
                }

                if (!string.IsNullOrEmpty(strSensitiveInfo))
                {
                    try
                    {
                        // Each property write is tried on its own and its failure is swallowed, so
                        // one failing write does not stop the others or the Update. When the
                        // findings are empty, the stored findings tag is not overwritten here.
                        item.SetExtendedProperty(exPropDefItemTag, strSensitiveInfo);
                    }
                    catch (Exception ex)
                    {
                        string strError1 = ex.Message;
                    }
                }

                if (!string.IsNullOrEmpty(objExchangeEventMbList.strFolderPath))
                {
                    try
                    {
                        // The folder path and checksum written here are the values read near the
                        // top of a later run and passed to CheckItemIsIncrement.
                        item.SetExtendedProperty(exPropDefDDCEmailPath, objExchangeEventMbList.strFolderPath);
                    }
                    catch (Exception ex)
                    {
                        string strError1 = ex.Message;
                    }
                }

                if (!string.IsNullOrEmpty(m_strProfilechecksum))
                {
                    try
                    {
                        item.SetExtendedProperty(exPropDefProfileChecksum, m_strProfilechecksum);
                    }
                    catch (Exception ex)
                    {
                        string strError1 = ex.Message;
                    }
                }

                try
                {
                    // AlwaysOverwrite replaces the server's values even if the item changed after
                    // it was bound. A failing Update is swallowed, so the log record below can
                    // still be written for an item whose tags were not saved.
                    item.Update(ConflictResolutionMode.AlwaysOverwrite);
                }
                catch (Exception ex)
                {
                    string strError = ex.Message;
                }

                if (item != null)
                {
                    item = null;
                }

                // A record exists only when the findings passed the length check above.
                if (strExchLogContent != string.Empty)
                {
                    // Up to Macro.NumberOfRetries attempts are made. An IOException waits
                    // Macro.DelayOnRetry and tries again, a successful append leaves through the
                    // break, and any other exception leaves the method. With NumberOfRetries at
                    // zero or below, nothing is written.
                    for (int ErrorLogLoop = 1; ErrorLogLoop <= Macro.NumberOfRetries; ErrorLogLoop++)
                    {
                        try
                        {
                            noOfItems = 0;
                            // Each record goes to its own file named by the current tick count, so
                            // a base path ending in "logs\" gives "logs\<ticks>.exch". TrimEnd
                            // removes trailing backslashes so the separator is not doubled, and
                            // AppendAllText creates the file when it does not exist.
                            File.AppendAllText(m_ExchSuccessFilePath.TrimEnd('\\') + "\\" + DateTime.Now.Ticks.ToString() + ".exch", strExchLogContent);
                            strExchLogContent = string.Empty;
                            // A full garbage collection and a wait for pending finalizers follow
                            // only a successful write.
                            System.GC.Collect();
                            System.GC.WaitForPendingFinalizers();
                        }
                        catch (System.IO.IOException ex)
                        {
                            Thread.Sleep(Macro.DelayOnRetry);
                            string strError = ex.Message;
                            continue;
                        }
                        break;
                    }
                }
            }
        }
    }
}
