using System;
using System.IO;
using System.Text;
using IFilter;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace DDEngine
{
    /// <summary>
    /// Reads the text of attachments that have no reader in the sync itself: PDF, and any file the
    /// filter host has a filter for.
    /// </summary>
    public class DDCRead
    {
        /// <summary>
        /// Puts the text of every page into strText, a page a line, and stops before the next page
        /// once bIsRunning is false. An unreadable PDF sets strError.
        /// </summary>
        public void GetTextFromPDF(byte[] bytPdf, ref string strText, ref string strError, bool bIsRunning)
        {
            try
            {
                StringBuilder sbText = new StringBuilder();
                using (PdfDocument document = PdfDocument.Open(bytPdf))
                {
                    foreach (Page page in document.GetPages())
                    {
                        if (!bIsRunning)
                        {
                            break;
                        }
                        sbText.AppendLine(page.Text);
                    }
                }
                strText = sbText.ToString();
            }
            catch (Exception ex)
            {
                strError = ex.Message;
            }
        }

        /// <summary>
        /// Returns the text the filter host's filter gives for the file, and strError "". Where
        /// there is no filter for its type, strError is set to "No IFilter defilned for " + the
        /// extension and "" is returned; a failed read sets strError to its message.
        /// </summary>
        public string ReadFileByIFilter(string strFilePath, ref string strError)
        {
            strError = "";
            ITextFilter filter;
            if (FilterHost.LoadIFilter(strFilePath, out filter) != FilterHost.S_OK)
            {
                strError = "No IFilter defilned for " + Path.GetExtension(strFilePath);
                return "";
            }
            try
            {
                return filter.GetText();
            }
            catch (Exception ex)
            {
                strError = ex.Message;
                return "";
            }
        }
    }
}
