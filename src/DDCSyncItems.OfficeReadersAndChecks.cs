/*
 * Extracts plain text from Office Open XML packages by opening the given stream as a ZIP archive
 * and reading text elements from its XML parts. It also holds two small checks: whether a stored
 * checksum still matches a profile value, and whether a file extension passes the include or
 * exclude file-type settings. Each reader reports failure by writing ex.Message into strError and
 * logging it, then returns whatever text it had built, so an empty result can mean no text, no
 * matching part or an error. The spreadsheet and presentation readers poll m_bIsThreadRunning
 * between parts, so a stopped thread ends their loops early. Disposing each archive also closes
 * the caller's stream, because the archive is not created with leaveOpen.
 */
using DDEngine;
using DistributionServer;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.IO;
using System.Linq;
using XMLManager;
using System.IO.Compression;


namespace SeltaVex
{
    public partial class DDCSyncItems
    {
        private string ParseDataForExcel(Stream stream, string filePath, string loc, ref string strError)
        {
            string strInternalText = "";
            try
            {
                using (var zip = new ZipArchive(stream))
                {
                    // Matches any part path that contains xl/worksheets and ends in .xml; archive
                    // order decides which part is read, because the loop stops after the first
                    // one.
                    var entries = zip.Entries.Where(b => b.FullName.Contains(@"xl/worksheets") && b.FullName.EndsWith(".xml"));

                    foreach (var entry in entries)
                    {
                        // A cleared m_bIsThreadRunning ends the loop before any worksheet is read,
                        // but the loc lookup below still runs.
                        if (false == m_bIsThreadRunning){ WriteErrorLog("Break due to Stop Sync for OTF"); break; }

                        // The parameter is reused for the entry stream; the archive still owns the
                        // original stream and closes it when disposed.
                        stream = entry.Open();
                        using (var xmlreader = new System.Xml.XmlTextReader(stream))
                        {
                            // A null resolver keeps the reader from fetching DTDs or external
                            // entities that the part refers to.
                            xmlreader.XmlResolver = null;
                            System.Xml.Linq.XDocument xdoc = System.Xml.Linq.XDocument.Load(xmlreader, System.Xml.Linq.LoadOptions.SetBaseUri);
                            var ns = xdoc.Root.Name.Namespace;
                            // Only cells whose parent has no t attribute contribute, which in
                            // SpreadsheetML are literal values rather than shared-string indexes.
                            // Each value is prefixed with a newline and then joined with another,
                            // so values 5 and 7 become newline, 5, newline, newline, 7.
                            var strings =
                                from p in xdoc.Descendants(ns + "v")
                                where p.Parent.Attribute("t") == null
                                select Environment.NewLine + p.Value;

                            strInternalText = string.Join(Environment.NewLine, strings.ToArray().Select(p => p.ToString()));
                        }

                        if (null != stream)
                        {
                            stream.Dispose();
                            stream = null;
                        }
                        break;
                    }

                    // loc must equal an entry's full path exactly, including case; with zero or
                    // several matches this block is skipped and the worksheet text is kept.
                    entries = zip.Entries.Where(b => b.FullName == loc);
                    if (entries.Count() == 1)
                    {
                        Stream stream1 = entries.First().Open();
                        using (System.Xml.XmlTextReader xmlreader1 = new System.Xml.XmlTextReader(stream1))
                        {
                            xmlreader1.XmlResolver = null;
                            System.Xml.Linq.XDocument xdoc1 = System.Xml.Linq.XDocument.Load(xmlreader1, System.Xml.Linq.LoadOptions.SetBaseUri);
                            var ns1 = xdoc1.Root.Name.Namespace;
                            var strings1 =
                                from p in xdoc1.Descendants(ns1 + "t")
                                select Environment.NewLine + p.Value;

                            // This assignment replaces the worksheet text from the first pass
                            // rather than appending to it.
                            strInternalText = string.Join(Environment.NewLine, strings1.ToArray().Select(p => p.ToString()));
                        }

                        if (null != stream1)
                        {
                            stream1.Dispose();
                            stream1 = null;
                        }
                        GC.Collect();
                    }
                }
            }
            catch (Exception ex)
            {
                // A malformed archive or part lands here, and any text already assigned is still
                // returned.
                strError = ex.Message;
                WriteErrorLog("Failed : Function ParseDataForExcel due to  : " + strError);
            }

            return strInternalText;
        }


        /// <summary>
        /// filePath and loc are not read here; every part under ppt/slides is read, so the text of
        /// all slides is returned.
        /// </summary>
        private string ParseDataForPptx(Stream stream, string filePath, string loc, ref string strError)
        {
            string strInternalText = "";
            try
            {
                using (var zip = new ZipArchive(stream))
                {
                    // Every part path containing ppt/slides and ending in .xml is read in archive
                    // order, not slide-number order, and its text is appended.
                    var entries = zip.Entries.Where(b => b.FullName.Contains(@"ppt/slides") && b.FullName.EndsWith(".xml"));

                    foreach (var entry in entries)
                    {
                        // Stopping mid-loop keeps the text of the slides already read.
                        if (false == m_bIsThreadRunning){ WriteErrorLog("Break due to Stop Sync for OTF"); break; }

                        stream = entry.Open();

                        using (var xmlreader = new System.Xml.XmlTextReader(stream))
                        {
                            xmlreader.XmlResolver = null;
                            System.Xml.Linq.XDocument xdoc = System.Xml.Linq.XDocument.Load(xmlreader, System.Xml.Linq.LoadOptions.SetBaseUri);

                            // Slide roots use the PresentationML namespace while their text runs
                            // are DrawingML a:t elements, so the namespace is fixed here instead
                            // of being taken from the root.
                            System.Xml.Linq.XNamespace aNamespace = "http://schemas.openxmlformats.org/drawingml/2006/main";

                            var strings =
                                from p in xdoc.Descendants(aNamespace + "t")
                                select Environment.NewLine + p.Value;


                            // Each slide's text starts with a newline and is concatenated with no
                            // further separator between slides.
                            strInternalText = strInternalText + string.Join(Environment.NewLine, strings.ToArray().Select(p => p.ToString()));
                        }
                           

                        if(null != stream)
                        {
                            stream.Dispose();
                            stream = null;
                        }
                    }
                }

                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            catch (Exception ex)
            {
                strError = ex.Message;
                WriteErrorLog("Failed : Function ParseDataForPptx due to  : " + strError);
            }
            return strInternalText;
        }

        private string ParseDataForMsDocx(Stream stream, string filePath, string loc, ref string strError)
        {
            string strInternalText = "";
            try
            {
                using (var zip = new ZipArchive(stream))
                {
                    // If no entry or several entries match loc, the method returns an empty string
                    // and leaves strError unchanged.
                    var entries = zip.Entries.Where(b => b.FullName == loc);

                    try
                    {
                        if (entries.Count() == 1)
                        {
                            stream = entries.First().Open();
                            using (var xmlreader = new System.Xml.XmlTextReader(stream))
                            {
                                xmlreader.XmlResolver = null;
                                System.Xml.Linq.XDocument xdoc = System.Xml.Linq.XDocument.Load(xmlreader, System.Xml.Linq.LoadOptions.SetBaseUri);
                                // The root element's namespace is used, so for a WordprocessingML
                                // body this collects the w:t run text.
                                var ns = xdoc.Root.Name.Namespace;
                                var strings =
                                    from p in xdoc.Descendants(ns + "t")
                                    select Environment.NewLine + p.Value;

                                strInternalText = string.Join(Environment.NewLine, strings.ToArray().Select(p => p.ToString()));
                                if (strInternalText == string.Empty)
                                {
                                    var strings1 =
                                   from p in xdoc.Descendants(ns + "t")
                                   select Environment.NewLine + p.Value;
                                    strInternalText = string.Join(Environment.NewLine, strings1.ToArray().Select(p => p.ToString()));
                                }
                            }

                            if (null != stream)
                            {
                                stream.Dispose();
                                stream = null;
                            }
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            GC.Collect();

                            return strInternalText;
                        }
                    }

                    catch (Exception ex)
                    {
                        // Failures while opening or parsing the part fall through to the final
                        // return, with text that stays empty unless the join had already run.
                        strError = ex.Message;
                        WriteErrorLog("Failed : Function ParseDataForMsDocx due to  : " + strError);
                    }
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message;
                WriteErrorLog("Failed : Function ParseDataForMsDocx due to  : " + strError);
                // Like the inner catch, this path returns the text built so far, never the error
                // message; the caller reports strError.
                return strInternalText;
            }

            return strInternalText;
        }

        /// <summary>
        /// Returns true only when all four values are non-empty, the folder paths match and the
        /// checksum equals the tag value, with both comparisons case-insensitive under the
        /// invariant culture. For example, Inbox against INBOX with ab12 against AB12 gives true,
        /// while a different folder gives false whatever the checksums are.
        /// </summary>
        private bool CheckItemIsIncrement(string strValueFromTag, string strChecksumFromProfile, string strTagFolderPath, string strMailFolderPath)
        {
            bool bIsIncrement = false;

            if (true == String.IsNullOrEmpty(strChecksumFromProfile) || true == String.IsNullOrEmpty(strValueFromTag)
                || true == String.IsNullOrEmpty(strTagFolderPath) || true == String.IsNullOrEmpty(strMailFolderPath))
            {
                return bIsIncrement;
            }
            
            if (false == strTagFolderPath.Equals(strMailFolderPath, StringComparison.InvariantCultureIgnoreCase))
            {
                bIsIncrement = false;
            }
            else if (true == strChecksumFromProfile.Equals(strValueFromTag, StringComparison.InvariantCultureIgnoreCase))
            {
                bIsIncrement = true;
            }

            return bIsIncrement;
        }
        
        /// <summary>
        /// Returns the binary property Base64-encoded, so bytes 1, 2, 3 become AQID. A missing
        /// property, a null value or an InvalidCastException all yield an empty string, and other
        /// exceptions reach the caller.
        /// </summary>
        public string GetExtendedProp_Byte_AsString(Item oItem, ExtendedPropertyDefinition oExtendedPropertyDefinition)
        {
            byte[] bytValue;
            string strValue = "";
            try
            {
                if (oItem.TryGetProperty(oExtendedPropertyDefinition, out bytValue) == true)
                {
                    if (bytValue == null)
                    {
                        strValue = "";
                    }
                    else
                    {
                        strValue = Convert.ToBase64String(bytValue);
                    }
                }
                else
                    strValue = "";
            }
            catch (InvalidCastException ex)
            {
                string error = ex.Message;
            }

            return strValue;
        }

        /// <summary>
        /// Compares the extension, ignoring case, with each m_listFileTypes entry after dropping
        /// that entry's first character, so an entry .pdf is compared with pdf. The first match
        /// decides the result as the value of m_bIncludeFileType. An empty list returns false.
        /// </summary>
        public bool IsFileTypeExecute(string strFileExtntion)
        {
            bool bIsProcess = false;
            foreach (string strListItem in m_listFileTypes )
            {
                string ext = string.Join(string.Empty, strListItem.Skip(1));
                if (string.Compare(strFileExtntion, ext, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    if ( true == this.m_bIncludeFileType)
                    {
                        bIsProcess = true;
                        break;
                    }
                    else
                    {
                        bIsProcess = false;
                        break;
                    }
                }
                else
                {
                    // When exclusion is on, each non-matching entry sets true. With entries .doc
                    // and .pdf, exclusion on and inclusion off, txt returns true, while pdf
                    // returns false because the .pdf match overrides the earlier true and stops
                    // the loop.
                    if (true == this.m_bExcludeFileType)
                    {
                        bIsProcess = true;
                    }
                }
            }
            return bIsProcess;
        }
    }
}
