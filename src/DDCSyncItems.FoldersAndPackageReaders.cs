/*
 * Reads an Exchange mailbox's folder tree through the EWS managed API, turns folder properties
 * into display paths, writes failed-item records to text files, and pulls plain text out of zipped
 * office documents. GetAllFolders pages through the folders directly under the message-folder root
 * and hands each one to FindAllSubFolders, which recurses depth-first. Both add entries to the
 * same caller-owned list. The shared m_bIsThreadRunning flag is checked inside every loop, so
 * clearing it ends a walk or an xlsb scan early with partial results. Each ParseDataFor method
 * opens the given stream as a zip archive, loads one XML entry and joins the text of selected
 * elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Exchange.WebServices.Data;
using XMLManager;
using DDEngine;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Net.NetworkInformation;
using DDCSharedFiles;
namespace SeltaVex
{
    public partial class DDCSyncItems
    {
        /// <summary>
        /// Returns the folders under the message-folder root, each with its mailbox name, address
        /// and backslash path. On a bind, load or search failure it returns whatever was collected
        /// so far and sets strErrorReturn. Clearing
        /// m_bIsThreadRunning stops the walk early.
        /// </summary>
        public List<MailboxFolderListWithPath> GetAllFolders(ExchangeService service, string MailboxEmailAddress, string MailboxName, ref string strErrorReturn)
        {
            // Filled in page order, with each top-level folder followed at once by its whole
            // subtree, so the list order is a depth-first order of the tree.
            List<MailboxFolderListWithPath> lstReturnFolders = new List<MailboxFolderListWithPath>();

            // With pageSize 30 the pages start at offsets 0, 30, 60 and so on, until the server
            // reports no more results.
            short pageSize = 0;
            short offset = 0;
            pageSize = 30;

            bool bMore = false;
            bMore = true;
            offset = 0;
            string strPath = "";


            while (bMore)
            {
                // Checked before each page. A break inside the folder loop below leaves bMore
                // true, so this check is what ends the outer loop in that case.
                if (this.m_bIsThreadRunning == false)
                {
                    WriteErrorLog("Break due to Stop Sync for OTF");
                    break;
                }
                strPath = MailboxEmailAddress;
                // The view asks for pageSize items starting at offset, and offset grows by
                // pageSize, so the pages neither overlap nor leave a gap.
                FolderView folderview = new FolderView(pageSize, offset);

                // PidTagAttributeHidden is requested so the search filter below can compare it;
                // the other properties feed the display name, the path and the child-count test.
                folderview.PropertySet = new PropertySet(PidTagAttributeHidden, FolderSchema.DisplayName, FolderSchema.Id, FolderSchema.ChildFolderCount, FolderSchema.TotalCount, FolderSchema.ParentFolderId);

                List<SearchFilter> lstsearchfilter = new List<SearchFilter>();

                // Server-side filter: only folders whose hidden attribute equals false are
                // returned. A separate name-based check against FindHiddenFolders' list is applied
                // later as well.
                lstsearchfilter.Add(new SearchFilter.IsEqualTo(PidTagAttributeHidden, false));

                SearchFilter searchFilter = new SearchFilter.SearchFilterCollection(LogicalOperator.And, lstsearchfilter.ToArray());

                // The root is bound and loaded again on every page, and the hidden-folder list is
                // rebuilt each time too, so each page costs these extra calls.
                Folder rootfolder = null;
                try
                {
                    rootfolder = Folder.Bind(service, WellKnownFolderName.MsgFolderRoot);
                }
                catch(Exception loadex)
                {
                    strErrorReturn = loadex.Message;
                }

                // A failed bind is reported through strErrorReturn, and the caller gets the list
                // built so far.
                if (rootfolder == null)
                {
                    return lstReturnFolders;
                }

                // Shallow traversal returns only direct children of the root; deeper levels come
                // from FindAllSubFolders, not from this paged search.
                folderview.Traversal = FolderTraversal.Shallow;

                try
                {
                    rootfolder.Load();
                }
                catch (Exception rootfolderex)
                {
                    strErrorReturn = rootfolderex.Message;
                    WriteErrorLog("Rootfolder Folder loading error :" + rootfolderex.Message);
                    return lstReturnFolders;
                }
                // Passed unchanged to every recursive call, so the whole tree is checked against
                // this one list of names.
                List<string> listHiddenFoldersForLoop = FindHiddenFolders(service, rootfolder);
                FindFoldersResults folders = null;
                try
                {
                    folders = rootfolder.FindFolders(searchFilter, folderview);
                }
                catch(Exception FindFolderEx)
                {
                    strErrorReturn = FindFolderEx.Message;
                    WriteErrorLog("Error in rootfolder.FindFolders Error :" + FindFolderEx.Message);
                    return lstReturnFolders;
                }
                if (folders != null)
                {
                    foreach (var folder in folders)
                    {
                        if (this.m_bIsThreadRunning == false)
                        {
                            WriteErrorLog("Break due to Stop Sync for OTF");
                            break;
                        }
                        var objFolderList = new MailboxFolderListWithPath();

                        try
                        {
                            // A folder that fails to load is skipped along with its subtree, but
                            // the walk goes on with its siblings. strErrorReturn keeps only the
                            // last such message.
                            folder.Load();
                        }
                        catch(Exception folderLoadError)
                        {
                            WriteErrorLog("Failed in folder.Load() Error :" + folderLoadError.Message);
                            strErrorReturn = folderLoadError.Message;
                            continue;
                        }



                        // Decided by IsFolderHidden from the display name alone, so any folder
                        // sharing a listed name is treated the same way.
                        bool isHidden = false;
                        isHidden = IsFolderHidden(listHiddenFoldersForLoop, folder.DisplayName);

                        objFolderList.folder = folder;
                        strPath = MailboxEmailAddress + "\\" + folder.DisplayName;
                        objFolderList.strMailboxName = MailboxName;
                        objFolderList.strMbEmailAddress = MailboxEmailAddress;
                        // Both branches add the folder the same way; the only difference is that a
                        // folder with children is then searched recursively. A hidden folder is
                        // left out of the list, but its children are still visited and judged one
                        // by one.
                        if (folder.ChildFolderCount == 0)
                        {
                            objFolderList.FolderPath = strPath;

                                if (isHidden == false)
                                {
                                    lstReturnFolders.Add(objFolderList);
                                }
                        }
                        else
                        {
                            objFolderList.FolderPath = strPath;

                                if (isHidden == false)
                                {
                                    lstReturnFolders.Add(objFolderList);
                                }
                                // The path passed down is this folder's path, so a child named
                                // Projects under Inbox gets address\Inbox\Projects.
                                FindAllSubFolders(service, folder.Id, lstReturnFolders, MailboxName, MailboxEmailAddress, strPath, listHiddenFoldersForLoop);
                                strPath = "";

                        }
                    }

                    // Only a successful page advances the offset; every failure path above returns
                    // instead.
                    bMore = folders.MoreAvailable;

                    if (bMore)
                        offset += pageSize;
                }
            }
            return  lstReturnFolders;
        }
        /// <summary>
        /// Adds every folder below parentFolderId to pMailboxFolderListWithPath, depth-first,
        /// building each path as strPath plus a backslash plus the display name. An exception at
        /// any level is logged and ends only that level's loop, so folders gathered earlier stay in
        /// the list and the caller's loop goes on.
        /// </summary>
        private void FindAllSubFolders(ExchangeService service, FolderId parentFolderId, List<MailboxFolderListWithPath> pMailboxFolderListWithPath , string MailboxName, string MbEmailAddress, string strPath, List<string> pListHiddenFolder)
        {
            try
            {
              bool isHidden = false;
              // An int.MaxValue page size asks for all children in one call, so this level has no
              // paging loop.
              FolderView folderView = new FolderView(int.MaxValue);
              FindFoldersResults lstFolders = service.FindFolders(parentFolderId, folderView); ;


              if (lstFolders != null)
              {

                  // Each child is added before its own children are searched, so a parent always
                  // comes before its descendants in the list.
                  foreach (var folder in lstFolders)
                  {
                      if (this.m_bIsThreadRunning == false)
                      {
                          WriteErrorLog("Break due to Stop Sync for OTF");
                          break;
                      }
                      var objFolderList = new MailboxFolderListWithPath();
                      isHidden = false;
                      isHidden = IsFolderHidden(pListHiddenFolder, folder.DisplayName);

                      objFolderList.strMailboxName = MailboxName;
                      objFolderList.folder = folder;
                      objFolderList.strMbEmailAddress = MbEmailAddress;
                      string strfolderpath = strPath + @"\" + folder.DisplayName;
                      objFolderList.FolderPath = strfolderpath;

                      if (isHidden == false)
                      {
                          pMailboxFolderListWithPath.Add(objFolderList);
                      }
                      // The recursion depth follows the folder nesting depth; there is no depth
                      // limit.
                      FindAllSubFolders(service, folder.Id, pMailboxFolderListWithPath, MailboxName, MbEmailAddress, strfolderpath, pListHiddenFolder);
                      strfolderpath = "";
                      strfolderpath = strPath;
                  }
              }
            }
            catch (Exception FindFolderEx)
            {
                // Only the message is logged; nothing is passed back to the caller, who cannot
                // tell that a subtree was cut short.
                string strError = FindFolderEx.Message;
                WriteErrorLog("Failed service.FindFolders due to " + strError);
            }
            
        }
        /// <summary>
        /// Turns a string of hex digit pairs into bytes, two characters per byte. For example
        /// "4142" gives the bytes 0x41 and 0x42. An odd-length string makes the last Substring call
        /// throw, and a non-hex pair makes Convert.ToByte throw.
        /// </summary>
        public byte[] HexStringToByteArray(string HexString)
        {
            byte[] bytes = new byte[HexString.Length / 2];
            for (int i = 0; i < HexString.Length; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(HexString.Substring(i, 2), 16);
            }
            return bytes;
        }
        /// <summary>
        /// Binds the folder and fills objExchangeEventMbList with its display name, its full path
        /// and the hidden flag, then returns the display name. On any exception it returns the
        /// exception message in place of a name and leaves the object partly filled.
        /// </summary>
        public string GetFolderName(FolderId folderId, ExchangeService service, ExchangeEventMbList objExchangeEventMbList)
        {
            try
            {
                // Prop_FolderPath and PidTagAttributeHidden are extended properties, so they are
                // listed explicitly next to the first-class properties.
                PropertySet propSet = new PropertySet(BasePropertySet.FirstClassProperties, Prop_FolderPath, PidTagAttributeHidden);
                Folder fd = Folder.Bind(service, folderId, propSet);

                string strOriginalName = null;
                // If the property is missing, strOriginalName stays null, the Replace call below
                // throws, and the catch returns the exception text.
                fd.TryGetProperty(Prop_FolderPath, out strOriginalName);

                // Spaces are removed and case is ignored, so a path that differs only in those
                // ways from the RecoverableItemsDeletions enum name counts as that folder.
                string normalizedName = strOriginalName.Replace(" ",string.Empty);
                string normalizedNameLowerInvariant = normalizedName.ToLower();

                string strWellKnownFolderName = WellKnownFolderName.RecoverableItemsDeletions.ToString();
                string strRecoverableItemsNameToLower = strWellKnownFolderName.ToLower();

                // Sets the hidden flag to true only. Neither this test nor the attribute test
                // below ever clears a flag that was already set.
                if (string.Equals(strRecoverableItemsNameToLower, normalizedNameLowerInvariant, StringComparison.InvariantCultureIgnoreCase) == true)                                                                        
                {
                    objExchangeEventMbList.bIsFolderHidden = true;
                }

                bool bIsFolderHidden = false;
                fd.TryGetProperty(PidTagAttributeHidden, out bIsFolderHidden);
                
                if(bIsFolderHidden == true)
                {
                    objExchangeEventMbList.bIsFolderHidden = bIsFolderHidden;
                }

                objExchangeEventMbList.strFolderName = fd.DisplayName;
                
                // Encodes the path as UTF-16 little-endian bytes, writes them as dash-separated
                // hex, swaps each FE-FF byte pair for 5C-00, drops the dashes, and decodes the
                // bytes back through HexStringToByteArray. The result is appended directly to
                // strMbEmailId.
                string strFolderPathFromRoot = System.Text.Encoding.Unicode.GetString(this.HexStringToByteArray(BitConverter.ToString(System.Text.Encoding.Unicode.GetBytes(strOriginalName)).Replace("FE-FF", "5C-00").Replace("-", "")));
                objExchangeEventMbList.strFolderPath = objExchangeEventMbList.strMbEmailId + strFolderPathFromRoot;
                // Unlike strFolderPath, this holds only the mailbox id plus the folder's own
                // display name, not its full path from the root.
                objExchangeEventMbList.strSkipFolderPath = objExchangeEventMbList.strMbEmailId + @"\" + fd.DisplayName;
                
                return fd.DisplayName;
            }
            catch (Exception exFF)
            {
                return exFF.Message;
            }
        }

        /// <summary>
        /// Appends one failed-item record to a new text file in m_ExchFailedFilePath. The twelve
        /// fields are joined with &lt;LEP_SEP&gt; and the record ends with a newline.
        /// </summary>
        private void DumpExchError(string ClassifierType, string AgentServer, string MailPath, string ErrorMessage, DateTime ErrorTime, string Criticality, string ExchangeServer, int ProfileId, string ItemGUID, string Subject, string MailboxName, string ReceivedTime)
        {
            try
            {

                // Built as year_month_day_hour_minute_second_designator, with a 24-hour hour
                // followed by the AM/PM designator.
                string ReportedTime = ErrorTime.ToString("yyyy") + "_" + ErrorTime.ToString("MM") + "_" + ErrorTime.ToString("dd") + "_" + ErrorTime.ToString("HH") + "_" + ErrorTime.ToString("mm") + "_" + ErrorTime.ToString("ss") + "_" + ErrorTime.ToString("tt");

                // When ReceivedTime is empty, the reported time fills that field, so every record
                // has a value there.
                if (ReceivedTime == "")
                {
                    ReceivedTime = ReportedTime;
                }
                
                string WriteString = ClassifierType + "<LEP_SEP>" + AgentServer + "<LEP_SEP>" + MailPath + "<LEP_SEP>" + ErrorMessage + "<LEP_SEP>" + ReportedTime + "<LEP_SEP>" + Criticality + "<LEP_SEP>" + ExchangeServer + "<LEP_SEP>" + ProfileId.ToString() + "<LEP_SEP>" + ItemGUID + "<LEP_SEP>" + Subject + "<LEP_SEP>" + MailboxName + "<LEP_SEP>" + ReceivedTime + Environment.NewLine;

                // Each attempt uses a fresh file name from DateTime.Now.Ticks, so records never
                // share a file. Only IOException leads to a sleep and another try; after
                // Macro.NumberOfRetries failures the record is dropped.
                for (int i = 1; i <= Macro.NumberOfRetries; i++)
                {
                    try
                    {
                        File.AppendAllText(this.m_ExchFailedFilePath + "\\" + DateTime.Now.Ticks.ToString() + ".txt", WriteString);
                        break;
                    }
                    catch (IOException ioerrror)
                    {
                        System.Threading.Thread.Sleep(Macro.DelayOnRetry);
                        WriteErrorLog("Function Name : DumpExchError , Error :" + ioerrror.Message);
                        continue;
                    }
                }
            }
            catch (Exception e)
            {
               WriteErrorLog("Function Name : InsertExchFailedDataInTable , Error :" + e.Message);
            }
        
        }
        
        

          /// <summary>
          /// Opens stream as a zip archive, reads the one entry whose full name equals loc, and
          /// returns the text of every OpenDocument text:p element. Errors are logged, copied into
          /// strError, and give back an empty string.
          /// </summary>
          private  string ParseDataForODS(Stream stream, string filePath, string loc, ref string strError)
          {
              string returnResult = "";
              try
              {
                  // The archive is created without leaveOpen, so disposing it also disposes the
                  // caller's stream.
                  using (ZipArchive arch = new ZipArchive(stream))
                  {
                      // The match is exact and case-sensitive; no match or more than one leaves
                      // the result empty and sets no error.
                      var filteredList = arch.Entries.Where(b => b.FullName == loc);
                      if (filteredList.Count() == 1)
                      {
                          stream = filteredList.First().Open();
                          using (XmlTextReader reader = new XmlTextReader(stream))
                          {
                              // With a null resolver the reader does not fetch external DTDs or
                              // entities named in the document.
                              reader.XmlResolver = null;
                              XDocument res = XDocument.Load(reader, LoadOptions.SetBaseUri);
                              XNamespace ns = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";

                              // Each paragraph gets a leading newline and the join adds another,
                              // so paragraphs A and B give newline, A, newline, newline, B.
                              var elements = res.Descendants(ns + "p").Select(s => Environment.NewLine + s.Value);
                              returnResult = string.Join(Environment.NewLine, elements.Select(p => p.ToString()).ToArray());
                              if (stream != null)
                              {
                                  stream.Dispose();
                                  stream = null;
                              }
                          }
                      }

                  }
              }
              catch (Exception exods)
              {
                  strError = exods.Message;
                  WriteErrorLog("Failed : Function ParseDataForODS due to  : " + strError);
              }
              return returnResult;

          
          
          }
      
          /// <summary>
          /// Same steps and namespace as ParseDataForODS; only the log text differs.
          /// </summary>
          private string ParseDataForVorAndWps(Stream stream, string filePath, string loc, ref string strError)
          {
              string returnResult = "";

              try
              {
                  using (ZipArchive arch = new ZipArchive(stream))
                  {
                      var filteredList = arch.Entries.Where(b => b.FullName == loc);
                      if (filteredList.Count() == 1)
                      {
                          stream = filteredList.First().Open();
                          using (XmlTextReader reader = new XmlTextReader(stream))
                          {
                              reader.XmlResolver = null;
                              XDocument res = XDocument.Load(reader, LoadOptions.SetBaseUri);
                              XNamespace ns = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";

                              var elements = res.Descendants(ns + "p").Select(s => Environment.NewLine + s.Value);
                              returnResult = string.Join(Environment.NewLine, elements.Select(p => p.ToString()).ToArray());
                              if (stream != null)
                              {
                                  stream.Dispose();
                                  stream = null;
                              }
                          }
                      }

                  }
              }
              catch (Exception exods)
              {
                  strError = exods.Message;
                  WriteErrorLog("Failed : Function ParseDataForVorAndWps due to  : " + strError);
              }
              return returnResult;
          }

          /// <summary>
          /// Same steps as ParseDataForODS, but it matches p elements in the older OpenOffice text
          /// namespace.
          /// </summary>
          private string ParseDataForSdcAll(Stream stream, string filePath, string loc, ref string strError)
          {
              string returnResult = "";
              try
              {
                  using (ZipArchive arch = new ZipArchive(stream))
                  {
                      var filteredList = arch.Entries.Where(b => b.FullName == loc);
                      if (filteredList.Count() == 1)
                      {
                          stream = filteredList.First().Open();
                          using (XmlTextReader reader = new XmlTextReader(stream))
                          {
                              reader.XmlResolver = null;
                              XDocument res = XDocument.Load(reader, LoadOptions.SetBaseUri);
                              XNamespace ns = "http://openoffice.org/2000/text";

                              var elements = res.Descendants(ns + "p").Select(s => Environment.NewLine + s.Value);
                              returnResult = string.Join(Environment.NewLine, elements.Select(p => p.ToString()).ToArray());
                              if (stream != null)
                              {
                                  stream.Dispose();
                                  stream = null;
                              }
                          }
                      }

                  }
              }
              catch (Exception exods)
              {
                  strError = exods.Message;
                  WriteErrorLog("Failed : Function ParseDataForSdcAll due to  : " + strError);
              }
              return returnResult;
          }

          /// <summary>
          /// Makes two passes over the archive. The second pass overwrites the first one's result
          /// whenever exactly one entry is named loc, so the first pass's text is returned only
          /// when no such single entry exists.
          /// </summary>
          private string ParseDataForXlsb(Stream stream, string filePath, string loc, ref string strError)
          {
              string returnResult = "";
              try
              {
                  using (ZipArchive arch = new ZipArchive(stream))
                  {
                      // Any entry ending in .xml qualifies, in archive order; because of the break
                      // below, only the first one is read.
                      var filteredList = arch.Entries.Where(b => b.FullName.EndsWith(".xml"));
                      foreach (ZipArchiveEntry zipArchiveEntry in filteredList)
                      {
                          if (this.m_bIsThreadRunning == false)
                          {
                              WriteErrorLog("Break due to Stop Sync for OTF");
                              break;
                          }
                          stream = zipArchiveEntry.Open();
                          using (XmlTextReader reader = new XmlTextReader(stream))
                          {
                              reader.XmlResolver = null;
                              XDocument res = XDocument.Load(reader, LoadOptions.SetBaseUri);
                              // The namespace is taken from the document's own root, so v and t
                              // are matched under whatever namespace the entry declares.
                              XNamespace ns = res.Root.Name.Namespace;
                              // Keeps only v values whose parent has no t attribute, skipping
                              // cells that carry a type attribute.
                              var elements = res.Descendants(ns + "v").Where(x => x.Parent.Attribute("t") == null).Select(s => Environment.NewLine + s.Value);
                              returnResult = string.Join(Environment.NewLine, elements.Select(p => p.ToString()).ToArray());
                              if (stream != null)
                              {
                                  stream.Dispose();
                                  stream = null;
                              }
                              break;
                          }
                      }
                      // Runs even when the stop flag ended the first pass early.
                      filteredList = arch.Entries.Where(b => b.FullName == loc);
                      if (filteredList.Count() == 1)
                      {
                          stream = filteredList.First().Open();
                          using (XmlTextReader reader = new XmlTextReader(stream))
                          {
                              reader.XmlResolver = null;
                              XDocument res = XDocument.Load(reader, LoadOptions.SetBaseUri);
                              XNamespace ns = res.Root.Name.Namespace;
                              // Takes every t element's text in the loc entry, with the same
                              // newline joining as the v values above.
                              var elements = res.Descendants(ns + "t").Select(s => Environment.NewLine + s.Value);
                              returnResult = string.Join(Environment.NewLine, elements.Select(p => p.ToString()).ToArray());

                              if (stream != null)
                              {

                                  stream.Dispose();
                                  stream.Close();
                              }
                          }
                      }
                  }
              }
              catch (Exception exods)
              {
                  strError = exods.Message;
                  WriteErrorLog("Failed : Function ParseDataForXlsb due to  : " + strError);
              }

              return returnResult;
          }

          /// <summary>
          /// Same steps and namespace as ParseDataForODS; only the log text differs.
          /// </summary>
          private string ParseDataForODTAndODS(Stream stream, string filePath, string loc, ref string strError)
          {
              string returnResult = "";

              try
              {
                  using (ZipArchive arch = new ZipArchive(stream))
                  {
                      var filteredList = arch.Entries.Where(b => b.FullName == loc);
                      if (filteredList.Count() == 1)
                      {
                          stream = filteredList.First().Open();
                          using (XmlTextReader reader = new XmlTextReader(stream))
                          {
                              reader.XmlResolver = null;
                              XDocument res = XDocument.Load(reader, LoadOptions.SetBaseUri);
                              XNamespace ns = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";

                              var elements = res.Descendants(ns + "p").Select(s => Environment.NewLine + s.Value);
                              returnResult =  string.Join(Environment.NewLine, elements.Select(p => p.ToString()).ToArray());
                              if (stream != null)
                              {
                                  stream.Dispose();
                                  stream = null;
                              }
                          }
                      }

                  }
              }
              catch (Exception exods)
              {
                  strError = exods.Message;
                  WriteErrorLog("Failed : Function ParseDataForODTAndODS due to  : " + strError);
              }
              return returnResult;
          }
    }
}
