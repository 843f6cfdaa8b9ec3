using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SeltaVex;

namespace DDEngine
{
    /// <summary>
    /// Scans text for the profile's sensitive-data patterns.
    /// </summary>
    public class DataDiscovery
    {
        private readonly List<(string Name, string Type, string Value)> m_listPatterns;

        /// <summary>
        /// Each pattern has a name, a type (Macro.STRING, Macro.CASESENSITIVESTRING or
        /// Macro.REGULAREXP) and a value.
        /// </summary>
        public DataDiscovery(IEnumerable<(string Name, string Type, string Value)> patterns)
        {
            m_listPatterns = patterns.ToList();
        }

        /// <summary>
        /// Returns "&lt;ps&gt;" + one "&lt;p&gt;Name:matched text&lt;/p&gt;" per distinct match, in the
        /// order of first appearance in the text, + "&lt;/ps&gt;"; "&lt;ps&gt;&lt;/ps&gt;" when nothing
        /// matched. A String pattern ignores case, a Case Sensitive String does not, and a Regular
        /// Expression is a .NET regex. bIsSuccess is set false, and "" returned, when the scan could
        /// not run, for example on a pattern that is not a valid regex.
        /// </summary>
        public string GetSensitiveInfo(string strText, ref ErrorDetail objErrorDetail)
        {
            try
            {
                var matches = new List<(int Index, string Found)>();
                foreach (var pattern in m_listPatterns)
                {
                    string strRegex = pattern.Type == Macro.REGULAREXP ? pattern.Value : Regex.Escape(pattern.Value);
                    RegexOptions options = pattern.Type == Macro.STRING ? RegexOptions.IgnoreCase : RegexOptions.None;
                    foreach (Match match in Regex.Matches(strText, strRegex, options))
                    {
                        if (match.Length > 0)
                        {
                            matches.Add((match.Index, "<p>" + pattern.Name + ":" + match.Value + "</p>"));
                        }
                    }
                }

                StringBuilder sbResult = new StringBuilder("<ps>");
                foreach (string strFound in matches.OrderBy(m => m.Index).Select(m => m.Found).Distinct())
                {
                    sbResult.Append(strFound);
                }
                objErrorDetail.bIsSuccess = true;
                return sbResult.Append("</ps>").ToString();
            }
            catch (ArgumentException)
            {
                objErrorDetail.bIsSuccess = false;
                return "";
            }
        }
    }
}
