/*
 * Declares a model class that has no members.
 */
namespace Fendetro.Reporter.Data.Models
{
    public class Enrollment
    {
    }
}
