/*
 * Provides the fixed branch tree and learning plan course rows that page tests put into HTTP
 * answers and local storage. The branches form three levels: a root, a region whose parent_id
 * points to the root, and leaves that all point to the region. Row derives names, completion, due
 * text and completion date from a few arguments, so each test states only what differs. BergRows
 * builds a new list on every call, so a test can change its rows without affecting other tests.
 */
using System;
using System.Collections.Generic;
using Fendetro.Reporter.Data.Models;

namespace Fendetro.Reporter.App.Tests
{
    public static class TestData
    {
        /// <summary>
        /// Marks "no date" as a moment a century ahead, taken once when the type loads; Row
        /// compares against this exact value, so callers must pass the field itself, not a
        /// recomputed date.
        /// </summary>
        public static readonly DateTime NoDate = DateTime.Now.AddYears(100);

        /// <summary>
        /// Leaves are level 3 and point to the region, whose id 2 is given as a string in
        /// parent_id.
        /// </summary>
        public static Branch Leaf(int id, string code, string title) =>
            new Branch { id = id, code = code, title = title, lev = 3, parent_id = "2" };

        public static readonly Branch Root = new Branch { id = 1, code = "ROOT", title = "Network", lev = 1, has_children = true };
        public static readonly Branch Region = new Branch { id = 2, code = "NORTH", title = "North", lev = 2, parent_id = "1", has_children = true };
        public static readonly Branch Berg = Leaf(11, "D100", "Autohaus Berg");
        public static readonly Branch Lind = Leaf(12, "D200", "Service Center Lind");
        /// <summary>
        /// A leaf whose code is empty.
        /// </summary>
        public static readonly Branch NoCode = Leaf(13, "", "Workshop Without Code");
        public static readonly Branch NoRows = Leaf(14, "D400", "Autohaus Leer");

        /// <summary>
        /// has_more_data tells the caller whether another page of the org chart follows.
        /// </summary>
        public static ListResponse<Branch> OrgChartPage(bool hasMoreData, params Branch[] branches) =>
            new ListResponse<Branch> { data = new ListData<Branch> { items = new List<Branch>(branches), has_more_data = hasMoreData } };

        /// <summary>
        /// The user must be non-empty because its first letter is upper-cased, e.g. "x" gives "X
        /// Tester". Completed rows get "100%" and a completion date 20 days ago; any other status
        /// gets "50%" and NoDate. A NoDate due date gives empty due text, and any other due date is
        /// written as dd/MM/yyyy.
        /// </summary>
        public static LearningPlanCourses Row(string user, string plan, string level, int levelOrder, string status, DateTime due, string course = "Course") =>
            new LearningPlanCourses
            {
                Username = user,
                FullName = char.ToUpper(user[0]) + user.Substring(1) + " Tester",
                DealerCode = "D100",
                DealerName = "Autohaus Berg",
                LeaningPlanName = plan,
                CourseName = course,
                CurrentLearningPlanLevel = level,
                CurrentLearningPlanLevelOrder = levelOrder,
                CurrentLearningPlanStatus = status,
                CompletionPercentage = status == "Completed" ? "100%" : "50%",
                LearningPlanDueDate = due,
                LpDueDate = due == NoDate ? "" : due.ToString("dd/MM/yyyy"),
                LearningPlanCompletionDate = status == "Completed" ? DateTime.Now.AddDays(-20) : NoDate
            };

        /// <summary>
        /// Rows of Autohaus Berg: three people, one plan completed, one due within a month, one
        /// without a date; the same plan of a person twice, once per course.
        /// </summary>
        public static List<LearningPlanCourses> BergRows()
        {
            // The completed row is the only one with GeneralManager set.
            var annaBasics = Row("anna", "Sales Basics", "Bronze", 1, "Completed", DateTime.Now.AddDays(200));
            annaBasics.GeneralManager = "Yes";
            // Two of these rows share user, plan, level and due date and differ only in course
            // name.
            return new List<LearningPlanCourses>
            {
                Row("ben", "Master", "Gold", 3, "In Progress", NoDate),
                annaBasics,
                Row("anna", "Sales Advanced", "Silver", 2, "In Progress", DateTime.Now.AddDays(10), "Negotiation"),
                Row("anna", "Sales Advanced", "Silver", 2, "In Progress", DateTime.Now.AddDays(10), "Financing"),
                Row("carla", "Sales Advanced", "Silver", 2, "In Progress", DateTime.Now.AddDays(40)),
                Row("ben", "Sales Basics", "Bronze", 1, "Not Started", DateTime.Now.AddDays(60))
            };
        }
    }
}
