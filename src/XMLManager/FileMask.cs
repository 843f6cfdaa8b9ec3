namespace XMLManager
{
    /// <summary>
    /// Plain holder for the file mask: its mode ("Include Selected", "Exclude Selected" or any
    /// other value for all types) and its masks.
    /// </summary>
    public class FileMask
    {
        public string Mode { get; set; }
        public Masks Masks { get; set; }
    }
}
