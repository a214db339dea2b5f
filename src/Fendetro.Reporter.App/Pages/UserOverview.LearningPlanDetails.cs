/*
 * Loads data for the user overview page. InitializeLearningPlanDetailsAsync reads the query
 * parameters through DoceboQueryExtractor, then fetches every learning-plan detail row through
 * DataClient and keeps both in fields for the page. The two FilterFunc overloads narrow a list of
 * strings by the page's searchString.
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
    public partial class UserOverview
    {
        [Inject] public HttpClient HttpClient { get; set; }
        [Inject] public DoceboClient DoceboClient { get; set; }
        [Inject] public DataClient DataClient { get; set; }
        [Inject] public DoceboQueryExtractor DoceboQueryExtractor { get; set; }

        private List<LearningPlanUserDetailModel> allLearningPlanCourses;

        private bool FilterFunc(string element) => FilterFunc(element, searchString);

        /// <summary>
        /// Lowercases both sides and checks for a substring, so "Fire Safety" matches "saf". A
        /// null, empty or whitespace search matches everything.
        /// </summary>
        private bool FilterFunc(string element, string searchString)
        {
            if (string.IsNullOrWhiteSpace(searchString))
                return true;
            if (element.ToLower().Contains(searchString.ToLower()))
                return true;
            return false;
        }

        private Dictionary<string, string> arguments = new Dictionary<string, string>();

        public List<int> Branches { get; set; } = new List<int>();
        public List<int> Users { get; set; } = new List<int>();
        public List<int> Groups { get; set; } = new List<int>();
        public List<int> Courses { get; set; } = new List<int>();
        public List<int> CoursePaths { get; set; } = new List<int>();
        public List<int> Classrooms { get; set; } = new List<int>();
        public List<int> Lps { get; set; } = new List<int>();
        public List<int> Webinar { get; set; } = new List<int>();
        public List<int> Type { get; set; } = new List<int>();
        public List<int> Status { get; set; } = new List<int>();

        private List<LearningPlanDetailModel> allUsersLearningPlan= new List<LearningPlanDetailModel>();

        /// <summary>
        /// The rows are stored as fetched, with no narrowing by user or by the query parameters.
        /// </summary>
        private async Task InitializeLearningPlanDetailsAsync()
        {
            arguments = DoceboQueryExtractor.extractQueryParameters();

            allUsersLearningPlan = await DataClient.GetAllLearningPlanDetails();
        }
    }
}
