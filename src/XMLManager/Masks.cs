using System.Collections.Generic;

namespace XMLManager
{
    /// <summary>
    /// Plain holder for the file-type masks, such as "*.pdf".
    /// </summary>
    public class Masks
    {
        public List<string> FileTypes { get; set; }
    }
}
