namespace DDEngine
{
    /// <summary>
    /// Plain holder for whether a scan ran.
    /// </summary>
    public class ErrorDetail
    {
        public bool bIsSuccess { get; set; }
    }
}
