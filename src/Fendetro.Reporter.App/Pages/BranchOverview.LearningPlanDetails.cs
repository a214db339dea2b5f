/*
 * Builds the learning-plan table of the branch overview page. Raw learning-plan detail rows are
 * fetched through DataClient and, when a branch is picked, narrowed to that branch. They are then
 * grouped into one aggregate per user, filtered by the search text and cut to the first page.
 * InitializeLearningPlanDetailsAsync runs this path at start-up with the branch_id query
 * parameter, and OnSelectionChanged reruns it when another branch is chosen. The raw rows,
 * aggregates, paged slice and campus label are shared fields, so aggregation must come before
 * paging and before the completion percentage is read.
 */
using Fendetro.Reporter.App.Clients;
using Fendetro.Reporter.App.Helpers;
using Fendetro.Reporter.Data.DataModels;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ChartJs.Blazor.PieChart;
using ChartJs.Blazor.Util;
using static MudBlazor.CategoryTypes;

namespace Fendetro.Reporter.App.Pages
{
    public partial class BranchOverview
    {
        [Inject] public HttpClient HttpClient { get; set; }
        [Inject] public DoceboClient DoceboClient { get; set; }
        [Inject] public DataClient DataClient { get; set; }
        [Inject] public DoceboQueryExtractor DoceboQueryExtractor { get; set; }

        public List<int> BranchesFilter { get; set; } = new List<int>();
        public List<int> UsersFilter { get; set; } = new List<int>();
        public List<int> GroupsFilter { get; set; } = new List<int>();
        public List<int> CoursesFilter { get; set; } = new List<int>();
        public List<int> CoursePathsFilter { get; set; } = new List<int>();
        public List<int> ClassroomsFilter { get; set; } = new List<int>();
        public List<int> LpsFilter { get; set; } = new List<int>();
        public List<int> WebinarFilter { get; set; } = new List<int>();
        public List<int> TypeFilter { get; set; } = new List<int>();
        public List<int> StatusFilter { get; set; } = new List<int>();

        private int selectedBranchId = 0;
        /// <summary>
        /// Raw rows, one per user and learning plan, from which the per-user aggregates are
        /// rebuilt.
        /// </summary>
        private List<LearningPlanDetailModel> allUsersLearningPlan = new List<LearningPlanDetailModel>();
        private string _selectedCampus = "Campus";
        private List<LearningPlanAggregateModel> allLearningPlanAggregateModels = new List<LearningPlanAggregateModel>();
        /// <summary>
        /// Holds only the first PageSize filtered aggregates, while pageCount holds how many pages
        /// the whole filtered list spans.
        /// </summary>
        private List<LearningPlanAggregateModel> pagedLearningPlanAggregateModels = new List<LearningPlanAggregateModel>();
        private const int PageSize = 10;
        private int pageCount;

        
        private bool FilterFunc(LearningPlanAggregateModel element) =>
            FilterFunc(element, searchString);

        /// <summary>
        /// True only when searchString is null or empty; unlike FilterFunc, whitespace counts as
        /// text here.
        /// </summary>
        private bool Filterable() => string.IsNullOrEmpty(searchString);

        /// <summary>
        /// Names match case-insensitively. The other fields are joined with single spaces and
        /// matched case-sensitively, so a search can span neighbouring values: counts 5, 3 and 1
        /// give "5 3 1", which "3 1" matches. A null or whitespace search matches every element.
        /// </summary>
        private bool FilterFunc(LearningPlanAggregateModel element, string searchString)
        {
            if (string.IsNullOrWhiteSpace(searchString))
                return true;
            if (element.FirstName.Contains(searchString, StringComparison.OrdinalIgnoreCase))
                return true;
            if (element.LastName.Contains(searchString, StringComparison.OrdinalIgnoreCase))
                return true;
            if ($"{element.Position} {element.Age} {element.Organization}".Contains(searchString))
                return true;
            if ($"{element.LpTotal} {element.LpTotalCompleted} {element.LpTotalDeadline}".TrimEnd().Contains(searchString))
                return true;
            return false;
        }

        /// <summary>
        /// A value of 0 means all branches, and any other value keeps only rows whose BranchIDs
        /// contain it. The rows are then re-aggregated and re-paged, and StateHasChanged asks for a
        /// render once the awaited data is in place.
        /// </summary>
        private async void OnSelectionChanged(int value)
        {
            if (value == 0)
            {
                allUsersLearningPlan = await DataClient.GetAllLearningPlanDetails();
            }
            else
            {
                allUsersLearningPlan = await DataClient.GetAllLearningPlanDetails();
                allUsersLearningPlan = allUsersLearningPlan.FindAll(r => r.BranchIDs.Contains(value));
            }
            _selectedCampus = GetSelectedValue();
            MakeDetailedList(allUsersLearningPlan);
            SetUpPaging();
            StateHasChanged();
        }

        /// <summary>
        /// Builds the campus label from selectedBranchId: 0 gives "Campus", a branch with code AB
        /// gives "-AB-", and an id with no matching branch gives "--".
        /// </summary>
        private string GetSelectedValue()
        {
            if (selectedBranchId == 0)
            {
                return "Campus";
            }
            else
            {
                return "-" + branches.Find(r => r.id == selectedBranchId)?.code + "-";
            }
        }

        /// <summary>
        /// Returns completed plans over all plans across every aggregate, as a percentage: 3 of 4
        /// gives 75. With no plans it returns 0, because dividing 0 by 0 as a double would give
        /// NaN.
        /// </summary>
        private double GetOverallCompletionPercentageForGraph()
        {
            if (allLearningPlanAggregateModels.Sum(r => r.LpTotal) == 0)
            {
                return 0;
            }
            return (allLearningPlanAggregateModels.Sum(r => r.LpTotalCompleted) / (double)allLearningPlanAggregateModels.Sum(r => r.LpTotal)) * 100;
        }



        /// <summary>
        /// One aggregate per user: plans in all, completed, and past their due date while not
        /// completed.
        /// </summary>
        private void MakeDetailedList(List<LearningPlanDetailModel> details)
        {
            // Groups rows by Username and takes the personal fields from the first row of each
            // group. A plan counts as completed only if its status is exactly "Completed", and as
            // overdue if it is not completed and its due date is before the local current time.
            allLearningPlanAggregateModels = details
                .GroupBy(x => x.Username)
                .Select(x => new LearningPlanAggregateModel
                {
                    FirstName = x.First().FirstName,
                    LastName = x.First().LastName,
                    Position = x.First().Position,
                    Age = x.First().Age,
                    Organization = x.First().Organization,
                    LpTotal = x.Count(),
                    LpTotalCompleted = x.Count(r => r.LearningPlanStatus == "Completed"),
                    LpTotalDeadline = x.Count(r => r.LearningPlanStatus != "Completed" && r.LearningPlanDueDate < DateTime.Now)
                })
                .ToList();
        }

        private void SetUpPaging()
        {
            // Counts pages by ceiling division: 23 matching users give (23 + 9) / 10 = 3 pages,
            // and no matches give 0.
            var filtered = allLearningPlanAggregateModels.Where(FilterFunc).ToList();
            pageCount = (filtered.Count + PageSize - 1) / PageSize;
            pagedLearningPlanAggregateModels = filtered.Take(PageSize).ToList();
        }

        private Dictionary<string, string> arguments = new Dictionary<string, string>();

        private async Task InitializeLearningPlanDetailsAsync()
        {
            arguments = DoceboQueryExtractor.extractQueryParameters();

            // The aggregates are built from all rows here, without narrowing them to the branch
            // read below.
            allUsersLearningPlan = await DataClient.GetAllLearningPlanDetails();
            MakeDetailedList(allUsersLearningPlan);
            if (arguments.ContainsKey("branch_id"))
            {

                // A value that is not a whole number makes int.Parse throw. The id must be set
                // before GetSelectedValue is called so that the label names this branch.
                selectedBranchId = int.Parse(arguments["branch_id"]);
            }
            _selectedCampus = GetSelectedValue();

            SetUpPaging();
        }
    }
}
