using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using UglyToad.PdfPig;

namespace DistributionServer
{
    /// <summary>
    /// Reads the text of images with the tesseract program, and counts the pages of PDFs.
    /// </summary>
    public class OCR
    {
        /// <summary>
        /// Saves the bitmap as PNG to a temporary file, runs "tesseract file stdout" on it and
        /// returns what it prints. A null bitmap or a failed run sets strErrorMessage and gives "".
        /// </summary>
        public string OCRTesseract(Bitmap objBitmap, ref ErrorDetail objErrorDetail)
        {
            if (objBitmap == null)
            {
                objErrorDetail.strErrorMessage = "The image could not be read.";
                return "";
            }
            string strImagePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            try
            {
                objBitmap.Save(strImagePath, ImageFormat.Png);
                ProcessStartInfo startInfo = new ProcessStartInfo("tesseract", "\"" + strImagePath + "\" stdout")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                using (Process process = Process.Start(startInfo))
                {
                    string strText = process.StandardOutput.ReadToEnd();
                    string strStdErr = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        objErrorDetail.strErrorMessage = "tesseract failed: " + strStdErr.Trim();
                        return "";
                    }
                    return strText;
                }
            }
            catch (Exception ex)
            {
                objErrorDetail.strErrorMessage = ex.Message;
                return "";
            }
            finally
            {
                File.Delete(strImagePath);
            }
        }

        /// <summary>
        /// The number of pages of the PDF in the stream, or 0 when it cannot be read (the text
        /// read that follows reports the error).
        /// </summary>
        public int getNumberOfPdfPages(Stream stPdf)
        {
            try
            {
                using (PdfDocument document = PdfDocument.Open(stPdf))
                {
                    return document.NumberOfPages;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
