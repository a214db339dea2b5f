namespace Fendetro.Reporter.Data.DataModels
{
    /// <summary>
    /// One user's learning plans counted: all of them, the completed ones, and those past their
    /// due date that are not completed.
    /// </summary>
    public class LearningPlanAggregateModel
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Position { get; set; }
        public int Age { get; set; }
        public string Organization { get; set; }
        public int LpTotal { get; set; }
        public int LpTotalCompleted { get; set; }
        public int LpTotalDeadline { get; set; }
    }
}
