using System;
using System.Collections.Generic;

namespace Fendetro.Reporter.Data.DataModels
{
    /// <summary>
    /// One learning plan of one user, with the branches the user belongs to.
    /// </summary>
    public class LearningPlanDetailModel
    {
        public string Username { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Position { get; set; }
        public int Age { get; set; }
        public string Organization { get; set; }
        public string LearningPlanStatus { get; set; }
        public DateTime LearningPlanDueDate { get; set; }
        public List<int> BranchIDs { get; set; } = new List<int>();
    }
}
