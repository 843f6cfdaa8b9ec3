using System.Collections.Generic;

namespace XMLManager
{
    /// <summary>
    /// Plain holder for the profile's share folders.
    /// </summary>
    public class Dataset
    {
        public List<ShareFolder> Sharefolders { get; set; }
    }
}
