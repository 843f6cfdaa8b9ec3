/*
 * Scans one Exchange mailbox item for sensitive information and records what it finds.
 * GetItemsForDB binds the item, reads the stamps an earlier scan left on it, and returns early
 * when CheckItemIsIncrement returns true for them. Otherwise it takes text from the body and from
 * each attachment, choosing by file extension between a parser, OCR or an IFilter read of a
 * temporary file, and passes each text, joined with the body and subject, to
 * ObjDataDiscovery.GetSensitiveInfo. The combined findings are de-duplicated, then written back
 * onto the item as extended properties along with the folder path and profile checksum. They are
 * also appended as one index record to a new .exch file. The m_bIsThreadRunning field is checked
 * between attachments, and GetAttachmentFileName gives the temporary files valid names.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Net.Security;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO.Compression;
using XMLManager;
using Microsoft.Exchange.WebServices.Data;
using DDCSharedFiles;
using DDEngine;
using DistributionServer;
using System.Drawing.Imaging;
namespace SeltaVex

{
    public partial class DDCSyncItems
    {
        /// <summary>
        /// Handles a single item in stages: folder guards, bind, reading the stored stamps, the
        /// CheckItemIsIncrement exit, text extraction, scanning, then tagging, Update and the index
        /// write. Most failures are logged or dumped at low severity, and the method carries on
        /// with whatever text it has. strErrorReturn is cleared only after the three folder guards.
        /// On those early returns it keeps the caller's value. Later it holds the last error
        /// message seen, even if processing went on past that error.
        /// </summary>
        private void GetItemsForDB(ExchangeService service, ItemId itemId, DDCSharedFiles.ExchangeEventMbList objExchangeEventMbList, ref string strErrorReturn,DataDiscovery ObjDataDiscovery, Profile Objprofile)
        {
            // Hidden folders are skipped before the item is bound, so nothing is read from or
            // written to their items.
            if (objExchangeEventMbList.bIsFolderHidden)
                return;            
            // The folder name, folder path and skip path must all be non-empty. An event missing
            // any one of them is ignored, even for folders other than Outbox and Drafts, which are
            // the only folders that use the skip path.
            if (string.IsNullOrEmpty(objExchangeEventMbList.strFolderName) || string.IsNullOrEmpty(objExchangeEventMbList.strFolderPath) || string.IsNullOrEmpty(objExchangeEventMbList.strSkipFolderPath))
                return;
            // Outbox and Drafts, matched by name in any case, are skipped only when their skip
            // path equals their folder path, ignoring case. For example, a folder named DRAFTS
            // whose two paths match is skipped, while one whose paths differ is scanned like any
            // other folder.
            if (objExchangeEventMbList.strFolderName.Equals("outbox", StringComparison.InvariantCultureIgnoreCase) || objExchangeEventMbList.strFolderName.Equals("drafts", StringComparison.InvariantCultureIgnoreCase))
            {
                if (objExchangeEventMbList.strSkipFolderPath.Equals(objExchangeEventMbList.strFolderPath, StringComparison.InvariantCultureIgnoreCase))
                    return;
            }
            int ipCount = 0;
            string strIDXData = string.Empty;
            string strProfileChecksumFound = "";
            string strFileName = string.Empty;
            strErrorReturn = "";
            string strTagValue = "";

            // m_strTagGuid must hold a GUID string, or new Guid throws a FormatException that this
            // method does not catch. All three extended properties below share this property set
            // GUID, so each stamp is identified by this GUID plus its own name.
            Guid guidTagValue = new Guid(m_strTagGuid);
            string strDDCMessageID = string.Empty;
            string strSensitiveInfo = string.Empty;
            string sEmailfolderpath_ddc= "";
            string strSubject = string.Empty;
            string sLastModificationTime = "";
            string sMessageDeliveryTime = string.Empty;
            // The current profile checksum is kept in the field. It is what CheckItemIsIncrement
            // compares against further down, and it is also the checksum stamp written on the item
            // at the end.
            this.m_strProfilechecksum= Objprofile.ProfileChecksum.ToString();
            Item objItem = null;
            // These three named string properties are the stamps this method reads before scanning
            // and writes after it: the findings, the folder path the item was scanned in, and the
            // profile checksum.
            ExtendedPropertyDefinition exPropDefItemTag = new ExtendedPropertyDefinition(guidTagValue, m_strItemTagName, MapiPropertyType.String);
            ExtendedPropertyDefinition exPropDefDDCEmailPath = new ExtendedPropertyDefinition(guidTagValue, m_strEmailPath, MapiPropertyType.String);
            ExtendedPropertyDefinition exPropDefProfileChecksum = new ExtendedPropertyDefinition(guidTagValue, m_strProfCheckSumTagName, MapiPropertyType.String);            
            // IdOnly is only the starting base. It is replaced by FirstClassProperties two lines
            // down, so the bind loads first-class properties such as Subject, Body, HasAttachments
            // and Attachments as well as the listed extended and tagged properties.
            PropertySet objProps = new PropertySet(BasePropertySet.IdOnly, new PropertyDefinitionBase[] {
                ItemSchema.Subject, exPropDefItemTag, exPropDefProfileChecksum, exPropDefDDCEmailPath, PidTagInternetMessageId,PidTagEntryId, PidTagLastModificationTime, PidTagMessageDeliveryTime
            });
            // The body is requested as plain text, so the scanner and the attachment-less path
            // work on text rather than markup.
            objProps.RequestedBodyType = BodyType.Text;
            objProps.BasePropertySet = BasePropertySet.FirstClassProperties;
            try
            {
                // Bind fetches the item from the server with the property set above. If that
                // fails, for example because the server rejects one of the requested properties, a
                // second bind with no property set is tried.
                objItem = Item.Bind(service, itemId, objProps);
            }
            catch(Exception ex)
            {
                string strerr= ex.Message;
                try
                {
                    // A plain bind uses the library's default properties, so the stamps and tagged
                    // properties requested above may not be loaded. The reads below then find
                    // nothing or fall back to searching ExtendedProperties by name.
                    objItem = Item.Bind(service, itemId);
                }
                catch (Exception asx)
                {
                    // The method gives up on the item only when both binds fail. The second error
                    // is returned in strErrorReturn and logged, and no dump is made.
                    strErrorReturn= asx.Message;
                    WriteErrorLog("Exception in Item.Bind with : " + strErrorReturn);
                    return;
                }
            }

            strDDCMessageID = "";
            strSensitiveInfo = "";
            strFileName = "";
            DDEngine.ErrorDetail objErrDetail = new DDEngine.ErrorDetail();

            try
            {
                objItem.TryGetProperty(PidTagInternetMessageId, out strDDCMessageID);
                strDDCMessageID = strDDCMessageID.TrimStart('<').TrimEnd('>');
            }
            catch (Exception objEx)
            {
                strErrorReturn = objEx.Message;
            }

            try
            {
                strDDCMessageID = "";
                // The id kept from here on is the entry id as rendered by
                // GetExtendedProp_Byte_AsString, which replaces the internet message id read
                // above. This id names the item in every error dump and fills the <guid> field of
                // the index record.
                strDDCMessageID = GetExtendedProp_Byte_AsString(objItem, PidTagEntryId);
               
            }
            catch (Exception objEx)
            {
                strErrorReturn = objEx.Message;
            }

            // An item without an id is skipped entirely, with no stamp written and no index record
            // made.
            if (string.IsNullOrEmpty(strDDCMessageID))
            {
                strDDCMessageID = "";
                return;
            }
            try
            {
                // strProfileChecksumFound holds the profile checksum stored on the item.
                // CheckItemIsIncrement compares it with the current checksum.
                objItem.TryGetProperty(exPropDefProfileChecksum, out strProfileChecksumFound);
            }
            catch (Exception objEx)
            {
                strErrorReturn = objEx.Message;
                WriteErrorLog("Failed: TryGetProperty for Profile checksum due to: " + strErrorReturn);
            }

            //try to read prop from extprop collection directly


            if (string.IsNullOrEmpty(strProfileChecksumFound))
            {
                try
                {
                    // The fallback walks the loaded extended properties and takes the first one
                    // whose definition name is exactly PCHK, compared case-sensitively. Any
                    // exception here is swallowed, which leaves the checksum empty.
                    if (objItem.ExtendedProperties.Count > 0)
                    {
                        foreach (ExtendedProperty objProp in objItem.ExtendedProperties)
                        {
                            string strPropName = "";
                            strPropName = objProp.PropertyDefinition.Name;
                            if (strPropName == "PCHK")
                            {
                                strProfileChecksumFound = "";
                                strProfileChecksumFound = objProp.Value.ToString();
                                break;
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    string strerr= ex.Message;
                }
            }

            try
            {
                // The stored folder path is one of the four values passed to CheckItemIsIncrement,
                // together with the folder path of this event.
                objItem.TryGetProperty(exPropDefDDCEmailPath, out sEmailfolderpath_ddc);
            }
            catch (Exception objEx)
            {
                strErrorReturn = objEx.Message;
                WriteErrorLog("Failed: TryGetProperty for Profile checksum due to: " + strErrorReturn);
            }

            //try to read prop from extprop collection directly
            if (string.IsNullOrEmpty(sEmailfolderpath_ddc) && objItem.ExtendedProperties.Count>0)
            {
                // Takes the first loaded extended property whose definition name is exactly
                // DDCEmailPath, compared case-sensitively. Its value becomes the stored path.
                foreach (ExtendedProperty objProp in objItem.ExtendedProperties)
                {
                    string strPropName = "";
                    strPropName = objProp.PropertyDefinition.Name;
                    if (strPropName == "DDCEmailPath")
                    {
                        sEmailfolderpath_ddc = "";
                        sEmailfolderpath_ddc = objProp.Value.ToString();
                        break;
                    }
                }
            }

            try
            {
                // strTagValue receives the findings stored by an earlier scan. Before anything is
                // written back, it is compared with the new findings. Its name fallback looks for
                // lp_ddc.
                objItem.TryGetProperty(exPropDefItemTag, out strTagValue);

                //try to read prop from extprop collection directly
                if (string.IsNullOrEmpty(strTagValue))
                {
                    if (objItem.ExtendedProperties.Count > 0)
                    {
                        foreach (ExtendedProperty objProp in objItem.ExtendedProperties)
                        {
                            string strPropName = "";
                            strPropName = objProp.PropertyDefinition.Name;
                            if (strPropName == "lp_ddc")
                            {
                                strTagValue = "";
                                strTagValue = objProp.Value.ToString();
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception objEx)
            {
                strErrorReturn = objEx.Message;
                WriteErrorLog("Failed: TryGetProperty for TagValue due to: " + strErrorReturn);
            }

            DateTime dtLastModificationTime;
            try
            {
                // The modification time is formatted as returned, without the time-zone conversion
                // that is applied to the delivery time below.
                objItem.TryGetProperty(PidTagLastModificationTime, out dtLastModificationTime);
                // Seven fields are joined by underscores: year, month, day, 24-hour hour, minute,
                // second and the current culture's AM/PM designator. For example, a time of
                // 14:05:09 ends in _14_05_09_PM under a culture whose designator is PM.
                sLastModificationTime = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", dtLastModificationTime.ToString("yyyy"), dtLastModificationTime.ToString("MM"), dtLastModificationTime.ToString("dd"), dtLastModificationTime.ToString("HH"), dtLastModificationTime.ToString("mm"), dtLastModificationTime.ToString("ss"), dtLastModificationTime.ToString("tt"));
            }
            catch (Exception objEx)
            {
                strErrorReturn = objEx.Message;                
                WriteErrorLog("Failed: TryGetProperty for datatime due to: " + strErrorReturn);
            }

            DateTime dtDelivery = DateTime.UtcNow;
            try
            {
                // The delivery time is treated as UTC and converted to the zone of the
                // ExchangeService, which is looked up by its Id among the system time zones. If
                // that lookup fails, the exception lands in the catch and sMessageDeliveryTime
                // stays empty.
                objItem.TryGetProperty(PidTagMessageDeliveryTime, out dtDelivery);
                var tzExObjectId = TimeZoneInfo.FindSystemTimeZoneById(service.TimeZone.Id);
                var usersDateTime = TimeZoneInfo.ConvertTimeFromUtc(dtDelivery, tzExObjectId);
                // The formatted delivery time appears in every error dump below and in the <lat>
                // field of the index record.
                sMessageDeliveryTime = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", usersDateTime.ToString("yyyy"), usersDateTime.ToString("MM"), usersDateTime.ToString("dd"), usersDateTime.ToString("HH"), usersDateTime.ToString("mm"), usersDateTime.ToString("ss"), usersDateTime.ToString("tt"));
                
            }
            catch (Exception objEx)
            {
                strErrorReturn = objEx.Message;
                
                WriteErrorLog("Failed: TryGetProperty for datatime due to: " + strErrorReturn);
            }



            // The item is left untouched, without reading its body or attachments, when
            // CheckItemIsIncrement returns true for the stored checksum and path against the
            // current checksum and this event's folder path. Both of those stamps are written at
            // the end of a successful scan, so they are what this check sees the next time the
            // item comes through.
            if (CheckItemIsIncrement(strProfileChecksumFound, m_strProfilechecksum, sEmailfolderpath_ddc, objExchangeEventMbList.strFolderPath))
            {
                return;
            }

            strSubject = "";
            try
            {
                // The subject has one leading '<' and one trailing '>' trimmed off. It is escaped
                // when it goes into the <sub> element of the index record.
                strSubject = objItem.Subject.TrimStart('<').TrimEnd('>');
            }
            catch (Exception objEx)
            {
                strErrorReturn = objEx.Message;                
            }
            // HasAttachments picks the path. Without attachments, the body and subject are scanned
            // once. With attachments, they are scanned again alongside every attachment.
            bool bAttachmentFound = false;
            try
            {
                bAttachmentFound = objItem.HasAttachments;
            }
            catch(Exception objEx)
            {
                strErrorReturn = objEx.Message;
            }

            string strBodyText = "";
            try
            {
                // If the body cannot be read, the failure is logged and dumped and the scan goes
                // on with an empty body. Sharefolders[0] is read in every dump and in the index
                // record, so the profile's dataset needs at least one share folder or an
                // IndexOutOfRangeException follows.
                strBodyText= objItem.Body.ToString();
            }
            catch(Exception exbody)
            {
                strErrorReturn = exbody.Message;
                string strErr = "";
                strErr = "Failed: Reading Item Content with error:" + strErrorReturn;
                WriteErrorLog(strErr);
                DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErr, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strDDCMessageID, strSubject, objExchangeEventMbList.strMbName, sMessageDeliveryTime);
            }

            if (!string.IsNullOrEmpty(strBodyText))
            {
                // A space is placed before each closing div tag so the word before it is not fused
                // with the tag in the text handed to the scanner.
                strBodyText= strBodyText.Replace("</div>", " </div>");
            }

            if (bAttachmentFound == false)
            {
                // The subject is appended after the body so both go through one scan call. With an
                // empty body, the scanned text is a space followed by the subject.
                strBodyText = strBodyText + " " + strSubject;
                strSensitiveInfo = ObjDataDiscovery.GetSensitiveInfo(strBodyText, ref objErrDetail);
            }
            else
            {
                FileAttachment fileAttachment = null;
                // m_bIsThreadRunning is read before each attachment. When it is false the loop
                // stops, but the method still goes on to compare, stamp and index with the
                // findings gathered so far. A partly scanned item therefore receives the current
                // checksum just as a fully scanned one does.
                foreach (Attachment attachment in objItem.Attachments)
                {
                    if(m_bIsThreadRunning==false)
                    {
                        WriteErrorLog("Break due to Stop Sync for OTF");
                        break;
                    }
                    if (attachment is FileAttachment)
                    {
                        if (m_bIsThreadRunning == false)
                        {
                            WriteErrorLog("Break due to Stop Sync for OTF");
                            break;
                        }
                        fileAttachment = attachment as FileAttachment;
                        // Each file attachment gets its own MemoryStream, which Load fills with
                        // the attachment's bytes. The bytes are later copied out with ToArray.
                        MemoryStream st = new MemoryStream();
                        try
                        {
                            fileAttachment.Load(st);
                        }
                        catch(Exception exatt)
                        {
                            // When a load fails, the failure is dumped and logged, the body and
                            // subject are scanned in place of the attachment, and the loop moves
                            // on to the next attachment.
                            strErrorReturn= exatt.Message;
                            string strErr = "";
                            strErr = "Failed: File Attachment load due to :" + strErrorReturn;
                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErr, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strDDCMessageID, strSubject, objExchangeEventMbList.strMbName, sMessageDeliveryTime);
                            WriteErrorLog(strErr);
                            strSensitiveInfo = strSensitiveInfo + ObjDataDiscovery.GetSensitiveInfo(strBodyText + " " + strSubject, ref objErrDetail);
                            continue;
                        }
                        
                        // An attachment name with no '.' is not read. The body and subject are
                        // scanned in its place, as they are after an attachment that fails to load.
                        if (attachment.Name.LastIndexOf('.') == -1)
                        {                            
                            strSensitiveInfo = strSensitiveInfo + ObjDataDiscovery.GetSensitiveInfo(strBodyText + " " + strSubject, ref objErrDetail);
                            GC.Collect();
                        }
                        else
                        {
                            {
                                strFileName = "";
                                strFileName = attachment.Name;
                                // strFileType includes the dot and is lower-cased, so ".PDF" gives
                                // ".pdf" and reaches the same branch further down as ".pdf".
                                string strFileType = attachment.Name.Substring(attachment.Name.LastIndexOf('.')).ToLowerInvariant();
                                if (!String.IsNullOrEmpty(strFileType))
                                {
                                    // Extensions in this list are handled in memory by the
                                    // branches below, chosen by extension. Any other extension,
                                    // such as .zip, goes to the outer else, which writes the bytes
                                    // to disk and reads them through ReadFileByIFilter. Two listed
                                    // types, .inf and .ppt, match none of the in-memory branches,
                                    // so they reach the IFilter path too, through the last else of
                                    // the chain.
                                    if (String.Compare(strFileType, ".rtf", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".docx", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".xlsm", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".ods", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".log", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".pptx", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".doc", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".pptm", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".mht", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".xlsx", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".csv", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".xml", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".dat", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".odt", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".txt", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".xls", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".odp", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".docm", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".css", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".ini", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".inf", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".cxx", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".sln", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".udt", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".user", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".vbproj", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".vspscc", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".vsscc", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".vssscc", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".xsl", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".ascx", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".asm", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".asp", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".aspx", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".bas", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".bat", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".c", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".cls", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".cmd", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".cpp", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".cs", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".csproj", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".def", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".dic", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".dot", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".h", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".hhc", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".hpp", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".hta", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".htm", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".htt", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".htw", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".htx", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".hxx", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".ics", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".idl", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".inc", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".inl", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".jav", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".java", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".js", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".lst", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".mhtml", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".one", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".pl", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".pot", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".pps", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".reg", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".resx", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".viw", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".vsx", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".vtx", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".wri", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".wtx", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".xlb", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".xlc", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".xslt", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".dif", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".ots", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".ott", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".pages", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".sdc", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".sdw", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".slk", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".stc", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".stw", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".sxc", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".sxw", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".vor", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".wpd", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".wps", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".tex", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".wks", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".rgs", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".scc", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".shtm", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".shtml", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".vdx", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".rc", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".udl", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".vbs", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".xlsb", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".usr", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".png", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".jpg", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".tif", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".ico", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".pcx", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".wmf", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".jpc", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".pnm", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".mng", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".raw", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".bmp", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".gif", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".wbmp", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".jp2", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".ggx", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".ras", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".ska", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".psd", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".tga", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".pdf", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".jpeg", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".tiff", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".pgx", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".ppt", StringComparison.OrdinalIgnoreCase) == 0
                                     || String.Compare(strFileType, ".html", StringComparison.OrdinalIgnoreCase) == 0
                                     )
                                    {
                                        byte[] fbyteArray = null;                                        
                                        // reader wraps st and is disposed in the finally.
                                        // Disposing a StreamReader also closes the stream it
                                        // wraps, so st is closed on every exit from this try,
                                        // including the continue.
                                        StreamReader reader = new StreamReader(st);
                                        try
                                        {
                                            st.Seek(0, System.IO.SeekOrigin.Begin);
                                            // ToArray copies just the loaded bytes, without the
                                            // unused tail of the stream's buffer. It is never null,
                                            // so the following continue never runs.
                                            fbyteArray = st.ToArray();
                                            if (fbyteArray == null)
                                            {
                                                continue;
                                            }
                                            string strContent = "";

                                            // Word documents are parsed from a fresh stream over
                                            // the copied bytes, with word/document.xml as the
                                            // entry. An error containing End of Central Directory,
                                            // the text reported when data is not a valid zip
                                            // archive, becomes a short can not be processed note.
                                            // Any other error is reported with its full message.
                                            if (strFileType == ".docx" || strFileType == ".docm")
                                            {
                                                using (MemoryStream _ms1 = new MemoryStream(fbyteArray))
                                                {
                                                    // strErrorReturn is cleared before each parser call
                                                    // so that only this parser's error decides whether a
                                                    // failure is reported. The same pattern is repeated
                                                    // in the branches below.
                                                    strErrorReturn = "";
                                                    strContent = ParseDataForMsDocx(_ms1, "", "word/document.xml", ref strErrorReturn);
                                                    _ms1.Dispose();
                                                    if (!string.IsNullOrEmpty(strErrorReturn))
                                                    {
                                                        string sAttachNameWithMsg = "";
                                                        sAttachNameWithMsg = "Attachment Name : " + strFileName;

                                                        string strErrOut = "";
                                                        if (strErrorReturn.Contains("End of Central Directory"))
                                                        {
                                                            strErrOut = sAttachNameWithMsg + " can not be processed.";
                                                        }
                                                        else
                                                        {
                                                            strErrOut = "Failed : " + sAttachNameWithMsg + " due to error : " + strErrorReturn;
                                                        }
                                                        WriteErrorLog(strErrOut);                                                        
                                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErrOut, DateTime.Now, "low",Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strDDCMessageID, strSubject, objExchangeEventMbList.strMbName, sMessageDeliveryTime);
                                                    }
                                                }
                                            }
                                            else if (strFileType == ".bmp" || strFileType == ".png" || strFileType == ".jpg" || strFileType == ".tif" || strFileType == ".ico" || strFileType == ".pcx" || strFileType == ".wmf" || strFileType == ".jpc" || strFileType == ".pnm"
                                            || strFileType == ".mng" || strFileType == ".raw" || strFileType == ".bmp" || strFileType == ".gif" || strFileType == ".wbmp" || strFileType == ".jp2" || strFileType == ".ggx" || strFileType == ".ras" || strFileType == ".ska" || strFileType == ".jpeg"
                                                || strFileType == ".tiff" || strFileType == ".pgx" || strFileType == ".psd" || strFileType == ".tga")
                                            {
                                                // Image types are decoded into a Bitmap and read by
                                                // OCR. Errors come back in a
                                                // DistributionServer.ErrorDetail rather than in
                                                // strErrorReturn, so an earlier error left in
                                                // strErrorReturn does not trigger a report here.
                                                DistributionServer.ErrorDetail _objerr = new DistributionServer.ErrorDetail();
                                                Bitmap bmp = ByteToImage(fbyteArray);
                                                strContent = ObjOCR.OCRTesseract(bmp, ref _objerr);
                                                // The bitmap is released as soon as OCR has run. The
                                                // null-conditional call does nothing if bmp is null.
                                                bmp?.Dispose();
                                                if (!string.IsNullOrEmpty(_objerr.strErrorMessage))
                                                {
                                                    string sAttachNameWithMsg = "";
                                                    sAttachNameWithMsg = "Attachment Name : " + strFileName;
                                                    string strErrOut = "";
                                                    if (_objerr.strErrorMessage.Contains("End of Central Directory"))
                                                    {
                                                        strErrOut = sAttachNameWithMsg + " can not be processed.";
                                                    }
                                                    else
                                                    {
                                                        strErrOut = "Failed : " + sAttachNameWithMsg + " due to error : " + _objerr.strErrorMessage;
                                                    }
                                                    WriteErrorLog(strErrOut);
                                                    DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErrOut, DateTime.Now, "low",Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strDDCMessageID, strSubject, objExchangeEventMbList.strMbName, sMessageDeliveryTime);
                                                }
                                            }
                                            else if (strFileType == ".pdf")
                                            {
                                                using (MemoryStream _ms2 = new MemoryStream(fbyteArray))
                                                {
                                                    string str_error = "";
                                                    ObjOCR.getNumberOfPdfPages(_ms2);
                                                    // Text is extracted from the copied bytes into
                                                    // strContent, with errors returned through
                                                    // str_error. m_bIsThreadRunning is passed as a bool
                                                    // value, so the call gets the flag as it stands now
                                                    // and cannot see a stop request made during
                                                    // extraction through this argument.
                                                    ObjDDCRead.GetTextFromPDF(fbyteArray, ref strContent, ref str_error, m_bIsThreadRunning);
                                                    if (!string.IsNullOrEmpty(str_error))
                                                    {
                                                        string sAttachNameWithMsg = "";
                                                        sAttachNameWithMsg = "Attachment Name : " + strFileName;
                                                        string strErrOut = "";
                                                        if (str_error.Contains("End of Central Directory"))
                                                        {
                                                            strErrOut = sAttachNameWithMsg + " can not be processed.";
                                                        }
                                                        else
                                                        {
                                                            strErrOut = "Failed : " + sAttachNameWithMsg + " due to error : " + str_error;
                                                        }
                                                        WriteErrorLog(str_error);
                                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErrOut, DateTime.Now, "low",Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strDDCMessageID, strSubject, objExchangeEventMbList.strMbName, sMessageDeliveryTime);
                                                    }
                                                }
                                            }
                                            else if (strFileType == ".xlsx" || strFileType == ".xlsb" || strFileType == ".xls" || strFileType == ".xlsm")
                                            {
                                                using (MemoryStream _ms3 = new MemoryStream(fbyteArray))
                                                {
                                                    strErrorReturn = "";
                                                    strContent = ParseDataForExcel(_ms3, "", "xl/sharedStrings.xml", ref strErrorReturn);
                                                    // For .xls only, an empty parse result falls back to
                                                    // decoding the raw bytes as ASCII and clears the
                                                    // error. An .xls the parser cannot open is therefore
                                                    // scanned as raw text and reports no failure.
                                                    if (string.IsNullOrEmpty(strContent) && strFileType == ".xls")
                                                    {
                                                        strErrorReturn = "";
                                                        strContent = System.Text.Encoding.ASCII.GetString(fbyteArray);
                                                    }
                                                    _ms3.Dispose();
                                                    if (!string.IsNullOrEmpty(strErrorReturn))
                                                    {
                                                        string sAttachNameWithMsg = "";
                                                        sAttachNameWithMsg = "Attachment Name : " + strFileName;
                                                        string strErrOut = "";
                                                        if (strErrorReturn.Contains("End of Central Directory"))
                                                        {
                                                            strErrOut = sAttachNameWithMsg + " can not be processed.";
                                                        }
                                                        else
                                                        {
                                                            strErrOut = "Failed : " + sAttachNameWithMsg + " due to error : " + strErrorReturn;
                                                        }
                                                        WriteErrorLog(strErrOut);                                                        
                                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErrOut, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strDDCMessageID, strSubject, objExchangeEventMbList.strMbName, sMessageDeliveryTime);
                                                    }
                                                }
                                            }
                                            else if (strFileType == ".pptx" || strFileType == ".pptm")
                                            {
                                                using (MemoryStream _ms4 = new MemoryStream(fbyteArray))
                                                {
                                                    strErrorReturn = "";
                                                    // slide1.xml is passed, but the text of every slide
                                                    // of a .pptx or .pptm file is read.
                                                    strContent = ParseDataForPptx(_ms4, "", "ppt/slides/slide1.xml", ref strErrorReturn);
                                                    _ms4.Dispose();
                                                    if (!string.IsNullOrEmpty(strErrorReturn))
                                                    {
                                                        string sAttachNameWithMsg = "";
                                                        sAttachNameWithMsg = "Attachment Name : " + strFileName;
                                                        string strErrOut = "";
                                                        if (strErrorReturn.Contains("End of Central Directory"))
                                                        {
                                                            strErrOut = sAttachNameWithMsg + " can not be processed.";
                                                        }
                                                        else
                                                        {
                                                            strErrOut = "Failed : " + sAttachNameWithMsg + " due to error : " + strErrorReturn;
                                                        }
                                                        WriteErrorLog(strErrOut);
                                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErrOut, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strDDCMessageID, strSubject, objExchangeEventMbList.strMbName, sMessageDeliveryTime);
                                                    }
                                                }
                                            }
                                            else if (strFileType == ".odt" || strFileType == ".ott" || strFileType == ".ods" || strFileType == ".ots" || strFileType == ".odp")
                                            {
                                                // OpenDocument text, spreadsheet and presentation
                                                // files and their templates (.odt, .ott, .ods, .ots,
                                                // .odp) are parsed with content.xml as the entry.
                                                using (MemoryStream _ms5 = new MemoryStream(fbyteArray))
                                                {
                                                    strErrorReturn = "";
                                                    strContent = ParseDataForODTAndODS(_ms5, "", "content.xml", ref strErrorReturn);
                                                    _ms5.Dispose();
                                                    if (!string.IsNullOrEmpty(strErrorReturn))
                                                    {
                                                        string sAttachNameWithMsg = "";
                                                        sAttachNameWithMsg = "Attachment Name : " + strFileName;
                                                        string strErrOut = "";
                                                        if (strErrorReturn.Contains("End of Central Directory"))
                                                        {
                                                            strErrOut = sAttachNameWithMsg + " can not be processed.";
                                                        }
                                                        else
                                                        {
                                                            strErrOut = "Failed : " + sAttachNameWithMsg + " due to error : " + strErrorReturn;
                                                        }
                                                        WriteErrorLog(strErrOut);                                                        
                                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErrOut, DateTime.Now, "low",Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strDDCMessageID, strSubject, objExchangeEventMbList.strMbName, sMessageDeliveryTime);
                                                    }
                                                }
                                            }
                                            else if (strFileType == ".vor" )
                                            {
                                                // .vor has its own parser, which is also given
                                                // content.xml as the entry, with the same error
                                                // reporting as the other parser branches.
                                                using (MemoryStream _ms6 = new MemoryStream(fbyteArray))
                                                {
                                                    strErrorReturn = "";
                                                    strContent = ParseDataForVorAndWps(_ms6, "", "content.xml", ref strErrorReturn);
                                                    _ms6.Dispose();
                                                    if (!string.IsNullOrEmpty(strErrorReturn))
                                                    {
                                                        string sAttachNameWithMsg = "";
                                                        sAttachNameWithMsg = "Attachment Name : " + strFileName;
                                                        string strErrOut = "";
                                                        if (strErrorReturn.Contains("End of Central Directory"))
                                                        {
                                                            strErrOut = sAttachNameWithMsg + " can not be processed.";
                                                        }
                                                        else
                                                        {
                                                            strErrOut = "Failed : " + sAttachNameWithMsg + " due to error : " + strErrorReturn;
                                                        }
                                                        WriteErrorLog(strErrOut);                                                        
                                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErrOut, DateTime.Now, "low",Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strDDCMessageID, strSubject, objExchangeEventMbList.strMbName, sMessageDeliveryTime);
                                                    }

                                                }
                                            }
                                            else if (strFileType == ".sdc" || strFileType == ".sdw" || strFileType == ".stc" || strFileType == ".stw" || strFileType == ".slk" || strFileType == ".sxc" || strFileType == ".sxw")
                                            {
                                                // .sdc, .sdw, .stc, .stw, .slk, .sxc and .sxw all go
                                                // through ParseDataForSdcAll with content.xml as the
                                                // entry.
                                                using (MemoryStream _ms = new MemoryStream(fbyteArray))
                                                {
                                                    strErrorReturn = "";
                                                    strContent = ParseDataForSdcAll(_ms, "", "content.xml", ref strErrorReturn);
                                                    _ms.Dispose();
                                                    if (!string.IsNullOrEmpty(strErrorReturn))
                                                    {
                                                        string sAttachNameWithMsg = "";
                                                        sAttachNameWithMsg = "Attachment Name : " + strFileName;
                                                        string strErrOut = "";
                                                        if (strErrorReturn.Contains("End of Central Directory"))
                                                        {
                                                            strErrOut = sAttachNameWithMsg + " can not be processed.";
                                                        }
                                                        else
                                                        {
                                                            strErrOut = "Failed : " + sAttachNameWithMsg + " due to error : " + strErrorReturn;
                                                        }
                                                        WriteErrorLog(strErrOut);                                                        
                                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErrOut, DateTime.Now, "low",Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strDDCMessageID, strSubject, objExchangeEventMbList.strMbName, sMessageDeliveryTime);
                                                    }
                                                }
                                            }
                                            else if (strFileType == ".txt" || strFileType == ".pot")
                                            {
                                                if (fbyteArray != null)
                                                {
                                                    // The bytes are cut at the first zero byte and the
                                                    // remainder is decoded as UTF-8. For example, the
                                                    // bytes a, b, zero, c, d give ab. Text in an
                                                    // encoding that puts zero bytes between ASCII
                                                    // letters, as UTF-16 does, is cut after its first
                                                    // letter.
                                                    byte[] cleaned=fbyteArray.TakeWhile(delegate (byte b)
                                                    {
                                                        return b != 0x00;
                                                    }).ToArray();

                                                    strContent = System.Text.Encoding.UTF8.GetString(cleaned);
                                                }
                                            }
                                            else if (strFileType == ".rtf" || strFileType == ".log" || strFileType == ".doc" || strFileType == ".mht" || strFileType == ".csv" || strFileType == ".xml" || strFileType == ".dat" || strFileType == ".css" || strFileType == ".ini" || strFileType == ".cxx" || strFileType == ".sln" || strFileType == ".udt" || strFileType == ".user" || strFileType == ".vbproj" || strFileType == ".vspscc" || strFileType == ".vsscc" || strFileType == ".vssscc" || strFileType == ".xsl" || strFileType == ".ascx" || strFileType == ".asm" || strFileType == ".asp" || strFileType == ".aspx" || strFileType == ".bas" || strFileType == ".bat" || strFileType == ".c" || strFileType == ".cls" || strFileType == ".cmd" || strFileType == ".cpp" || strFileType == ".cs" || strFileType == ".csproj" || strFileType == ".def" || strFileType == ".dic" || strFileType == ".dot" || strFileType == ".h" || strFileType == ".hhc" || strFileType == ".hpp" || strFileType == ".hta" || strFileType == ".htm" || strFileType == ".htt" || strFileType == ".htw" || strFileType == ".htx" || strFileType == ".hxx" || strFileType == ".ics" || strFileType == ".idl" || strFileType == ".inc" || strFileType == ".inl" || strFileType == ".jav" || strFileType == ".java" || strFileType == ".js" || strFileType == ".lst" || strFileType == ".mhtml" || strFileType == ".one" || strFileType == ".pl" || strFileType == ".pps" || strFileType == ".reg" || strFileType == ".resx" || strFileType == ".viw" || strFileType == ".vsx" || strFileType == ".vtx" || strFileType == ".wri" || strFileType == ".wtx" || strFileType == ".xlb" || strFileType == ".xlc" || strFileType == ".xslt" || strFileType == ".dif" || strFileType == ".pages" || strFileType == ".wpd" || strFileType == ".wps" || strFileType == ".tex" || strFileType == ".wks" || strFileType == ".rgs" || strFileType == ".scc" || strFileType == ".shtm" || strFileType == ".shtml" || strFileType == ".vdx" || strFileType == ".rc" || strFileType == ".udl" || strFileType == ".vbs" || strFileType == ".usr" || strFileType == ".html")
                                            {
                                                // The whole byte array is decoded as ASCII.
                                                strContent = System.Text.Encoding.ASCII.GetString(fbyteArray);
                                            }
                                            else
                                            {
                                                // This is where .inf and .ppt land. The bytes are
                                                // written to a file under m_FilePathWriteInDrive,
                                                // named by GetAttachmentFileName, then read through
                                                // ReadFileByIFilter. The file is deleted afterwards
                                                // if it still exists.
                                                string strFilePathWrite = WriteFileInDrive(st, m_FilePathWriteInDrive, GetAttachmentFileName(strFileName));
                                                strContent = ObjDDCRead.ReadFileByIFilter(strFilePathWrite, ref strErrorReturn);
                                                if (!string.IsNullOrEmpty(strErrorReturn))
                                                {
                                                    string sAttachNameWithMsg = "";
                                                    sAttachNameWithMsg = "Attachment Name : " + strFileName;
                                                    string strErrOut = "";
                                                    if (strErrorReturn.Contains("End of Central Directory"))
                                                    {
                                                        strErrOut = sAttachNameWithMsg + " can not be processed.";
                                                    }
                                                    else if (strErrorReturn.Contains("No IFilter defilned for"))
                                                    {
                                                        strErrOut = sAttachNameWithMsg + "File type not supported."; 
                                                    }
                                                    else
                                                    {
                                                        strErrOut = "Failed : " + sAttachNameWithMsg + " due to error : " + strErrorReturn;
                                                    }
                                                    WriteErrorLog(strErrOut);
                                                    DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErrOut, DateTime.Now, "low",Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strDDCMessageID, strSubject, objExchangeEventMbList.strMbName, sMessageDeliveryTime);
                                                }
                                                if (File.Exists(strFilePathWrite))
                                                {
                                                    File.Delete(strFilePathWrite);
                                                }
                                            }
                                            // Each attachment's text is scanned together with the
                                            // body and subject. Findings from the body therefore
                                            // appear once per attachment in strSensitiveInfo, and the </p>
                                            // de-duplication further down removes the repeats.
                                            strContent = strContent + " " + strBodyText + " " + strSubject;
                                            // Each attachment's text is scanned once, and its
                                            // result is appended to the results of earlier
                                            // attachments in the order the attachments come.
                                            strSensitiveInfo = strSensitiveInfo + ObjDataDiscovery.GetSensitiveInfo(strContent, ref objErrDetail);
                                            // The byte array and attachment references are dropped
                                            // and st is closed once its content has been scanned.
                                            // Closing it again when the finally disposes reader
                                            // has no further effect.
                                            if (fbyteArray != null)
                                            {
                                                fbyteArray = null;
                                            }
                                            if (fileAttachment != null)
                                            {
                                                fileAttachment = null;
                                            }
                                            if (st != null)
                                            {
                                                st.Close();
                                                st = null;
                                            }
                                        }
                                        finally
                                        {
                                            reader.Dispose();
                                        }
                                    }
                                    else
                                    {
                                        // Extensions outside the list always take the disk path:
                                        // the bytes are written to a temporary file and read with
                                        // ReadFileByIFilter. The file is then deleted, and the
                                        // text is scanned with the body and subject like any other
                                        // attachment.
                                        byte[] fbyteArray = null;
                                        StreamReader reader = new StreamReader(st);
                                        try
                                        {
                                            st.Seek(0, System.IO.SeekOrigin.Begin);
                                            fbyteArray = st.ToArray();
                                            if (fbyteArray == null)
                                            {
                                                continue;
                                            }
                                            string strFilePathWrite = WriteFileInDrive(st, m_FilePathWriteInDrive, GetAttachmentFileName(strFileName));
                                            string strContent = ObjDDCRead.ReadFileByIFilter(strFilePathWrite, ref strErrorReturn);
                                            if (!string.IsNullOrEmpty(strErrorReturn))
                                            {
                                                string sAttachNameWithMsg = "";
                                                sAttachNameWithMsg = "Attachment Name : " + strFileName;
                                                string strErrOut = "";
                                                if (strErrorReturn.Contains("End of Central Directory"))
                                                {
                                                    strErrOut = sAttachNameWithMsg + " can not be processed.";
                                                }
                                                else if (strErrorReturn.Contains("No IFilter defilned for"))
                                                {
                                                    strErrOut = sAttachNameWithMsg + "File type not supported."; 
                                                }
                                                else
                                                {
                                                    strErrOut = "Failed : " + sAttachNameWithMsg + " due to error : " + strErrorReturn;
                                                }
                                                WriteErrorLog(strErrOut);                                                
                                                DumpExchError("DCEX", Objprofile.AgentInfo.Server, objExchangeEventMbList.strFolderPath, strErrOut, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strDDCMessageID, strSubject, objExchangeEventMbList.strMbName, sMessageDeliveryTime);
                                            }
                                            // The temporary file is deleted before the scan,
                                            // whether or not ReadFileByIFilter reported an error,
                                            // so it does not remain on disk while GetSensitiveInfo
                                            // runs.
                                            if (File.Exists(strFilePathWrite))
                                            {
                                                File.Delete(strFilePathWrite);
                                            }
                                            strContent = strContent + " " + strBodyText + " " + strSubject;
                                            strSensitiveInfo = strSensitiveInfo + ObjDataDiscovery.GetSensitiveInfo(strContent, ref objErrDetail);
                                        }
                                        finally
                                        {
                                            reader.Dispose();
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // A non-file attachment, such as an attached item, appends the body and
                        // subject findings to strSensitiveInfo, after those of earlier file attachments.
                        string strBodyinner = strBodyText + " " + strSubject;
                        strSensitiveInfo = strSensitiveInfo + ObjDataDiscovery.GetSensitiveInfo(strBodyinner, ref objErrDetail);
                    }
                }
            }
            // A missing stored tag becomes an empty string so that Equals can be called on it
            // below.
            if (string.IsNullOrEmpty(strTagValue))
            {
                strTagValue = "";
            }

            // When the new findings equal the stored tag, ignoring case, and neither is empty,
            // nothing is written: no stamps, no Update and no index record. The comparison uses
            // the findings as accumulated, before the clean-up below wraps them in a single <ps>
            // group.
            if (strTagValue.Equals(strSensitiveInfo, StringComparison.InvariantCultureIgnoreCase) && strTagValue != "" && strSensitiveInfo != "")
            {
                return;
            }
            // Stamping and indexing happen only when objErrDetail reports success. It is the one
            // instance passed by ref to every GetSensitiveInfo call for this item, so this test
            // reads whatever state those calls left in it. On failure the method ends with nothing
            // written.
            if (objErrDetail.bIsSuccess)
            {
                // Empty findings still reach the stamping below. The findings tag is skipped, but
                // the folder path and checksum are written and the item is updated, so
                // CheckItemIsIncrement has those values the next time the item comes through.
                if (string.IsNullOrEmpty(strSensitiveInfo))
                {
                    strSensitiveInfo = "";
                }
                else
                {

                    // Results shorter than 10 characters, not counting empty "<ps></ps>" scan
                    // results, are treated as no findings. For example, a 6-character result is
                    // cleared and is neither tagged nor indexed.
                    if (strSensitiveInfo.Replace("<ps></ps>", "").Length < 10)//we need minimum 10 char
                    {
                        strSensitiveInfo = "";
                    }
                    else
                    {
                        // The indexing time is the local time from DateTime.Now, in the same
                        // seven-field underscore format as the delivery time. It fills the <lmdt>
                        // field.
                        DateTime dtindexing = DateTime.Now;
                        string sLastIndexingTime = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", dtindexing.ToString("yyyy"), dtindexing.ToString("MM"), dtindexing.ToString("dd"), dtindexing.ToString("HH"), dtindexing.ToString("mm"), dtindexing.ToString("ss"), dtindexing.ToString("tt"));

                        // The <ps> wrappers are removed and the text is split on </p>. A piece is
                        // kept only if the text built so far does not already contain it. For
                        // example, <ps>A</p>B</p></ps><ps>A</p></ps> becomes A</p>B</p>A</p>. That
                        // splits into A, B, A and an empty piece, and rebuilds as </p>A</p>B,
                        // since Contains finds both the second A and the empty piece.
                        strSensitiveInfo = strSensitiveInfo.Replace("<ps>", "").Replace("</ps>", "");
                        string[] result;
                        result = Regex.Split(strSensitiveInfo, "</p>");
                        string FinalText = "";
                        foreach (string word in result)
                        {
                            // Contains is a substring test on the whole built text, tags included.
                            // A piece that occurs anywhere inside the earlier kept text, not only
                            // as an identical earlier piece, is therefore dropped as well.
                            if (FinalText.Contains(word) == false)
                            {
                                FinalText = FinalText + "</p>" + word;
                            }
                        }
                        // Substring(4) removes the </p> that the loop placed before the first kept
                        // piece, and one </p> is added back at the end. The example therefore
                        // gives A</p>B</p>, which the next line wraps as <ps>A</p>B</p></ps>.
                        strSensitiveInfo = FinalText.Substring(4) + "</p>";
                        strSensitiveInfo = "<ps>" + strSensitiveInfo + "</ps>";
                        strDDCMessageID = strDDCMessageID.TrimStart('<').TrimEnd('>');
                        // The leading <ps> of the body is replaced by this header, so the record
                        // reads <ps><mp>…</guid> followed by the findings. The subject, which the
                        // sender sets, is XML-escaped, so a '<' or '&' in it cannot add or break
                        // fields of the record.
                        string XMLFrmt = @"<ps><mp>{0}</mp><lmdt>{1}</lmdt><lat>{2}</lat><srv>{3}</srv><pr>{4}</pr><sub>{5}</sub><mbn>{6}</mbn><guid>{7}</guid>";
                        // The fields are filled in order: <mp> gets the event's folder path,
                        // <lmdt> the indexing time, <lat> the delivery time, <srv> the first share
                        // folder's server, <pr> the profile id, <sub> the escaped subject, <mbn>
                        // the mailbox name and <guid> the item id.
                        string strXML = string.Format(XMLFrmt, objExchangeEventMbList.strFolderPath, sLastIndexingTime, sMessageDeliveryTime, Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, System.Security.SecurityElement.Escape(strSubject), objExchangeEventMbList.strMbName, strDDCMessageID);
                        // After the clean-up, strSensitiveInfo contains exactly one <ps>, because
                        // every other one was stripped above, so the header is inserted once. Each
                        // record ends with the findings, </ps> and a line break.
                        strIDXData = strIDXData + strSensitiveInfo.Replace("<ps>", strXML) + Environment.NewLine;
                        ipCount++;
                    }
                }

                // Only non-empty findings are written to the tag property. After an empty result,
                // any tag already on the item keeps its earlier value.
                if (!string.IsNullOrEmpty(strSensitiveInfo))
                {
                    try
                    {
                        objItem.SetExtendedProperty(exPropDefItemTag, strSensitiveInfo);
                    }
                    catch (Exception objEx)
                    {
                        string strdummy = objEx.Message;
                    }
                }

                // This path is the stored path that CheckItemIsIncrement receives the next time
                // this item is seen.
                if (!string.IsNullOrEmpty(objExchangeEventMbList.strFolderPath))
                {
                    try
                    {
                        objItem.SetExtendedProperty(exPropDefDDCEmailPath, objExchangeEventMbList.strFolderPath);
                    }
                    catch(Exception objEx)
                    {
                        string strdummy = objEx.Message;
                    }
                }

                if (!string.IsNullOrEmpty(m_strProfilechecksum))
                {
                    try
                    {
                        objItem.SetExtendedProperty(exPropDefProfileChecksum, m_strProfilechecksum);
                    }
                    catch (Exception objEx)
                    {
                        string strdummy = objEx.Message;

                    }
                }
                // The SetExtendedProperty calls change only the local copy of the item, and Update
                // sends them to the server. AlwaysOverwrite makes this write win over any
                // server-side change made since the bind. A failed Update is swallowed, and the
                // index record below is still written.
                try
                {
                    objItem.Update(ConflictResolutionMode.AlwaysOverwrite);
                }
                catch(Exception objEx)
                {
                    string strdummy = objEx.Message;
                }
                
                if (objItem != null)
                {
                    objItem = null;
                }

                // The record goes to a new file in m_ExchSuccessFilePath, named by the current
                // tick count with the .exch extension. TrimEnd ensures exactly one backslash
                // between folder and name whether or not the configured path ends in one. Each
                // attempt computes a fresh name.
                if (strIDXData != "")
                {
                    // Only IOException is retried, up to Macro.NumberOfRetries attempts, with
                    // Macro.DelayOnRetry passed to Thread.Sleep after each failure, including the
                    // last one. Other exceptions leave the method. If every attempt fails, the
                    // record exists only in this local string and is lost when the method returns.
                    for (int i = 1; i <= Macro.NumberOfRetries; i++)
                    {
                        try
                        {
                            ipCount = 0;
                            File.AppendAllText(m_ExchSuccessFilePath.TrimEnd('\\') + "\\" + DateTime.Now.Ticks.ToString() + ".exch", strIDXData);
                            strIDXData = string.Empty;
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            break;
                        }
                        catch (IOException ioEx)
                        {
                            Thread.Sleep(Macro.DelayOnRetry);
                            string dummy = ioEx.Message;
                            continue;
                        }
                    };
                }
            }
        }

        /// <summary>
        /// Turns an attachment name into a file name for the temporary copy. The part after the
        /// last backslash or slash is kept, each character listed by Path.GetInvalidFileNameChars
        /// becomes an underscore, and a name made only of dots and spaces gets a leading
        /// underscore. For example, dir/c:d.txt gives c_d.txt on Windows, .. gives _.., and an
        /// empty name gives _. A null name throws.
        /// </summary>
        private static string GetAttachmentFileName(string strName)
        {
            string strFileName = strName.Substring(strName.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                strFileName = strFileName.Replace(c, '_');
            }
            if (strFileName.Trim('.', ' ').Length == 0)
            {
                strFileName = "_" + strFileName;
            }
            return strFileName;
        }
    }
}
