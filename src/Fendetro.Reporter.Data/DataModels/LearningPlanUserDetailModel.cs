/*
 * Declares a data model class that has no members.
 */
namespace Fendetro.Reporter.Data.DataModels
{
    public class LearningPlanUserDetailModel
    {
    }
}
