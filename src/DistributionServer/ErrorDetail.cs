namespace DistributionServer
{
    /// <summary>
    /// Plain holder for the error of an OCR read; null or empty when it succeeded.
    /// </summary>
    public class ErrorDetail
    {
        public string strErrorMessage { get; set; }
    }
}
