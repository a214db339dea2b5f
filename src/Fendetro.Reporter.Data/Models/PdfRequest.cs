namespace Fendetro.Reporter.Data.Models
{
    /// <summary>
    /// Sent with the page image as base64 PNG; the answer holds the PDF as base64.
    /// </summary>
    public class PdfRequest
    {
        public string ImageContent { get; set; }
        public string PdfContent { get; set; }
    }
}
