/*
 * Holds one LMS user's profile fields: username, name parts, email and avatar.
 */
namespace Fendetro.Reporter.Data.Models
{
    public class User
    {
        public string username { get; set; }
        public string avatar { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string email { get; set; }
    }
}
