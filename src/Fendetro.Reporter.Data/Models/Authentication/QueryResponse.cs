namespace Fendetro.Reporter.Data.Models.Authentication
{
    /// <summary>
    /// The sign-in parameters the LMS adds to the app's address.
    /// </summary>
    public class QueryResponse
    {
        public string auth_code { get; set; }
        public string hash { get; set; }
    }
}
