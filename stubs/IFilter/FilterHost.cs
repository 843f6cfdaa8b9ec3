// Stand-in for Windows' filter host, which Linux lacks: query.dll's LoadIFilter and the filters it hands
// out. It knows the plain-text filter only, for the text extensions below (any case); any other file has
// no filter.
using System;
using System.IO;
using System.Linq;

namespace IFilter
{
    /// <summary>A filter loaded for one file: it gives that file's text.</summary>
    public interface ITextFilter
    {
        string GetText();
    }

    public static class FilterHost
    {
        public const int S_OK = 0;

        /// <summary>HRESULT of LoadIFilter when no filter is registered for the file's type.</summary>
        public const int FILTER_E_NOFILTER = unchecked((int)0x80041780);

        private static readonly string[] s_arrTextExtensions = { ".txt", ".inf", ".ini", ".log", ".csv", ".md", ".bat", ".cmd", ".reg" };

        /// <summary>
        /// S_OK and the filter for the file at strPath when its extension has one; FILTER_E_NOFILTER and
        /// null otherwise.
        /// </summary>
        public static int LoadIFilter(string strPath, out ITextFilter filter)
        {
            string strExtension = Path.GetExtension(strPath);
            if (s_arrTextExtensions.Contains(strExtension, StringComparer.OrdinalIgnoreCase))
            {
                filter = new PlainTextFilter(strPath);
                return S_OK;
            }
            filter = null;
            return FILTER_E_NOFILTER;
        }

        private sealed class PlainTextFilter : ITextFilter
        {
            private readonly string m_strPath;

            public PlainTextFilter(string strPath)
            {
                m_strPath = strPath;
            }

            public string GetText()
            {
                return File.ReadAllText(m_strPath);
            }
        }
    }
}
