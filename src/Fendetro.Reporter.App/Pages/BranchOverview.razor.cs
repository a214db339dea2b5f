/*
 * Blazor page served at "/" and "/overview" that signs the user in, loads the org chart into a
 * branch tree and a leaf-branch picker, and fetches learning-plan course rows for the chosen
 * branch. Those rows, held in learningPlanCourses, feed a horizontal chart of active plans per
 * level, a vertical chart of open plans due per month over the next year, a searchable table, and
 * the CSV export. Selecting a branch stores it, reloads the rows and rebuilds both chart configs.
 * PDF and CSV exports send data to the server for conversion and hand the result to a JavaScript
 * module imported on first render, so exports need that render to have finished and a branch to be
 * selected, whose title names the downloaded file.
 */
using ChartJs.Blazor;
using ChartJs.Blazor.BarChart;
using ChartJs.Blazor.Common;
using ChartJs.Blazor.Common.Axes;
using ChartJs.Blazor.Common.Axes.Ticks;
using ChartJs.Blazor.PieChart;
using ChartJs.Blazor.Util;

using Fendetro.Reporter.App.Clients;
using Fendetro.Reporter.App.Helpers;
using Fendetro.Reporter.Data.Models;
using Fendetro.Reporter.Data.Models.Authentication;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

using MudBlazor;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

using Color = System.Drawing.Color;
using Colors = MudBlazor.Colors;
using String = System.String;

namespace Fendetro.Reporter.App.Pages
{
    [Route("/")]
    [Route("/overview")]
    public partial class BranchOverview : IAsyncDisposable
    {
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private ErrorInterop ErrorInterop { get; set; }
        [Inject] private DoceboQueryExtractor Extractor { get; set; }
        [Inject] private DataClient Data { get; set; }
        [Inject] private DoceboClient Client { get; set; }
        [Inject] private NavigationManager NavManager { get; set; }
        [Inject] private HttpClient Http { get; set; }

        private List<Enrollment> enrollments;
        private List<Branch> branches;
        protected List<Branch> branchSelectionItems;
        /// <summary>
        /// Org-chart level that becomes the root of the tree; shallower branches are dropped and
        /// branches at this level get parent "0".
        /// </summary>
        private int treeStartLevel = 2;
        private HashSet<Branch> branchTreeItems;
        /// <summary>
        /// Display text for a branch in the picker; a null branch shows as null.
        /// </summary>
        private Func<Branch, string> branchConverter = x => x?.title;
        private List<LearningPlanCourses> learningPlanCourses;


        /// <summary>
        /// Branch highlighted in the tree view.
        /// </summary>
        private Branch treeActivatedValue { get; set; }
        /// <summary>
        /// Branch whose rows are currently shown; its title is also used in every exported file
        /// name.
        /// </summary>
        private Branch selectActivatedValue { get; set; }

        private BarConfig _alpConfig;
        private Chart _alpChart;
        private BarConfig _lpeConfig;
        private Chart _lpeChart;

        private String searchString = "";

        /// <summary>
        /// Busy flag shown while a PDF export runs.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Busy flag shown while a branch's rows are reloaded.
        /// </summary>
        private bool _loadingCourses;
        private bool _filterHideCompleted;
        /// <summary>
        /// Message shown when a branch has no code or no rows; cleared at the start of init and of
        /// each selection.
        /// </summary>
        private string errorValue;
        protected override async Task OnInitializedAsync()
        {
            errorValue = null;
            
            // Login runs first so the following client calls have a stored token; its errors are
            // shown rather than thrown, so init carries on.
            await Login();

            branches = new List<Branch>();
            try
            {
                // Requests the flattened org chart in pages of 200; if this fails, branches stays
                // the empty list created above, so the filters below still run and give empty
                // results.
                branches = (await Client.GetManyPagedAsync<Branch>("manage/v1/orgchart?page_size=200&flattened=true")).data.items;
            }
            catch (Exception e)
            {
                await ErrorInterop.ShowError($"Failed to proceed: {e.Message}");
            }

            // Only leaf branches (no children) can be picked, and they are taken before the level
            // filter, so leaves above treeStartLevel remain selectable.
            branchSelectionItems = branches.Where(x => !x.has_children).ToList();
            branches = branches.Where(x => Convert.ToInt32(x.lev) >= treeStartLevel).ToList();
            // Example with treeStartLevel 2: a level-1 branch was removed above, a level-2 branch
            // gets parent_id "0" so BuildTree treats it as a root, and a level-3 branch keeps its
            // real parent.
            branches.ForEach(x => { x.parent_id = Convert.ToInt32(x.lev) == treeStartLevel ? "0" : x.parent_id; });

            branchTreeItems = new HashSet<Branch>(TreeHelper.BuildTree(branches));

            // Reuses the branch stored by a previous OnBranchSelection call; if none is stored,
            // the first leaf is used, and if there are no leaves nothing is selected and the
            // charts stay empty.
            Branch b = await Client.GetSelectedBranchAsync();
            // Restores the branch stored on a previous visit, and otherwise falls back to the
            // first leaf, if there is one.
            if (b is not null) await OnBranchSelection(b);
            else if (branchSelectionItems.Any()) await OnBranchSelection(branchSelectionItems.FirstOrDefault());

            await PlotActiveLearningPlans();
            await PlotExpiringLearningPlans();
            await InitializeLearningPlanDetailsAsync();
        }

        /// <summary>
        /// JavaScript module that the export methods call into; it is null until the first render
        /// completes.
        /// </summary>
        private IJSObjectReference module;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // Imported after the first render because JavaScript interop is not available
                // during prerendering.
                module = await JS.InvokeAsync<IJSObjectReference>("import", "./scripts/reporter.js");
            }
        }


        /// <summary>
        /// Table filter: an empty or whitespace search shows every row, otherwise a row matches
        /// when the plan name or course name contains the text, ignoring case.
        /// </summary>
        private bool FilterFunc(LearningPlanCourses element)
        {
            if (string.IsNullOrWhiteSpace(searchString))
                return true;
            if (element.LeaningPlanName.Contains(searchString, StringComparison.OrdinalIgnoreCase))
                return true;
            if (element.CourseName.Contains(searchString, StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        private async Task NavigateUserDetail(LearningPlanCourses e)
        {
            // The selected row is stored through the client before navigating to the user detail
            // page.
            await Client.StoreSelectedLearningPlanAsync(e);
            NavManager.NavigateTo("/overview/user");
        }

        /// <summary>
        /// Obtains a token only when none is stored. If the query string carries an auth code, that
        /// code and its hash are exchanged for a token; otherwise a fixed token overrides the
        /// stored one. Failures are shown to the user and not rethrown.
        /// </summary>
        private async Task Login()
        {

            // Check whether the access token is already stored
            if (string.IsNullOrEmpty(await Client.GetStoredAccessTokenAsync()))
            {
                // Try to extract possible token parameters from the navigation manager
                QueryResponse queryResponse = await Extractor.GetQueryParametersAsync(NavManager.QueryString());

                // If there is no authentication code available, use personal developer token.
                if (!String.IsNullOrEmpty(queryResponse.auth_code))
                {
                    try
                    {
                        // Call storing and overriding access token
                        await Client.StoreAccessTokenAsync(queryResponse.auth_code, queryResponse.hash);
                    }
                    catch (HttpRequestException httpEx)
                    {
                        await ErrorInterop.ShowError($"HTTP error during login: {httpEx.Message}");
                    }
                    catch (Exception e)
                    {
                        await ErrorInterop.ShowError($"Failed to proceed: {e.Message}");
                    }
                }
                else
                {
                    try
                    {
                        await Client.OverrideStoredAccessTokenAsync("<personal-access-token>");
                    }
                    catch (HttpRequestException httpEx)
                    {
                        await ErrorInterop.ShowError($"HTTP error during access token override: {httpEx.Message}");
                    }
                    catch (Exception e)
                    {
                        await ErrorInterop.ShowError($"Error during access token override: {e.Message}");
                    }
                }
            }

        }

        /// <summary>
        /// Marks loading, clears the old error, stores the branch so the next visit restores it,
        /// then reloads rows by branch code and rebuilds both charts from them.
        /// </summary>
        protected async Task OnBranchSelection(Branch e)
        {
            _loadingCourses = true;
            errorValue = null;
            this.selectActivatedValue = e;
            await Client.StoreSelectedBranchAsync(e);
            await GetLearningPlanCourses(e.code);
            
            await PlotActiveLearningPlans();
            await PlotExpiringLearningPlans();
            _loadingCourses = false;

        }

        private async Task GetLearningPlanCourses(string branchCode)
        {
            if (!string.IsNullOrEmpty(branchCode))
            {
                // Clears the old rows first so the table does not keep showing the previous branch
                // while the request runs.
                learningPlanCourses = null;
                // Filter value escaping: single quotes are doubled for the query literal and the
                // result is then percent-encoded, so a code like O'B becomes O''B before encoding.
                learningPlanCourses = await Data.GetManyAsync<List<LearningPlanCourses>>($"learningplancourses?$filter=dealerCode eq '{Uri.EscapeDataString(branchCode.Replace("'", "''"))}'");
                if (learningPlanCourses != null && learningPlanCourses.Count > 0)
                {
                    // Keeps one row per plan name and username, the first one returned, and sorts
                    // the remaining rows by username.
                    learningPlanCourses = learningPlanCourses
                        .GroupBy(x => new { x.LeaningPlanName, x.Username })
                        .Select(x => x.FirstOrDefault())
                        .OrderBy(x => x.Username)
                        .ToList();
                }
                else
                {
                   learningPlanCourses = null;
                   errorValue = $"No data found for branch code: {branchCode}";
                }
            }
            else
            {
                learningPlanCourses = null;
                errorValue = "The selected Dealer/Service Center does not contain a branch code";
            }
        }

        /// <summary>
        /// Status values for the table filter: Not Started and In Progress always, and Completed
        /// only when completed plans are not hidden.
        /// </summary>
        private List<string> GetStatusFilter()
        {
            List<string> statuses = new List<string>();
            if (_filterHideCompleted)
            {
                statuses.Add("Not Started");
                statuses.Add("In Progress");
            }
            else
            {
                statuses.Add("Not Started");
                statuses.Add("In Progress");
                statuses.Add("Completed");
            }
            return statuses;
        }
        

        private async Task PlotActiveLearningPlans()
        {
            // A fresh config is built on each call, so data from the previously selected branch is
            // dropped; with no rows the chart is left empty.
            _alpConfig = ChartHelper.GetPlainHorizontalBarChartConfig(Color.FromArgb(255, 187, 2));
            if (learningPlanCourses != null)
            {
                // Counts rows not marked Completed for each level name and order pair, sorted by
                // the order, so labels added below line up with the counts by position.
                var activeLearningPlansByLevel = learningPlanCourses
                    .Where(x => x.CurrentLearningPlanStatus != "Completed")
                    .GroupBy(x => new {x.CurrentLearningPlanLevel, x.CurrentLearningPlanLevelOrder})
                    .Select(x => new
                    {
                        Key = x.Key,
                        Count = x.Count()
                    })
                    .OrderBy(x => x.Key.CurrentLearningPlanLevelOrder).ToList();

                // The true argument marks the dataset as horizontal, matching the horizontal bar
                // config.
                IDataset<int> dataset = new BarDataset<int>(activeLearningPlansByLevel.Select(x => x.Count).ToList(), true)
                {
                    Label = "Number",
                    BackgroundColor = ColorUtil.FromDrawingColor(Color.FromArgb(255, 187, 2)),
                    BorderWidth = 0,
                    MaxBarThickness = 25,
                };

                _alpConfig.Data.Datasets.Add(dataset);
                foreach (var level in activeLearningPlansByLevel)
                {
                    _alpConfig.Data.Labels.Add(level.Key.CurrentLearningPlanLevel);
                }
            }
        }

        private async Task PlotExpiringLearningPlans()
        {
            _lpeConfig = ChartHelper.GetPlainVerticalBarChartConfig(Color.FromArgb(238, 109, 1));
            if (learningPlanCourses != null)
            {
                // Counts open plans due at most twelve months from now, grouped by an upper-cased
                // "MMM yy" key in the current culture; plans already overdue from earlier months
                // get keys that are absent from the month labels and so are not plotted.
                var activeLearningPlansByMonth = learningPlanCourses
                    .Where(x => x.CurrentLearningPlanStatus != "Completed" && x.LearningPlanDueDate <= DateTime.Now.AddMonths(12))
                    .OrderBy(x => x.LearningPlanDueDate)
                    .GroupBy(x => x.LearningPlanDueDate.ToString("MMM yy").ToUpper())
                    .Select(x => new
                    {
                        Key = x.Key,
                        Count = x.Count()
                    });
                // Builds 13 month labels, from the current month up to the same month next year: x
                // runs 0 to 12, and x = 13 fails the TakeWhile test.
                var targetMonthsFormatted = Enumerable.Range(0, int.MaxValue)
                    .Select(x => DateTime.Now.AddMonths(x))
                    .TakeWhile(x => x <= DateTime.Now.AddMonths(12))
                    .Select(x => new
                    {
                        Key = x.ToString("MMM yy").ToUpper(),
                        Count = 0
                    }).ToList();

                // Takes each month's count from the grouped query, or 0 when that month has no
                // open plans, so the counts line up with the 13 labels added below.
                var joinedValues = targetMonthsFormatted.Select(x => new
                {
                    Key = x.Key,
                    Count = activeLearningPlansByMonth.Any(y => y.Key == x.Key) ? activeLearningPlansByMonth.SingleOrDefault(y => y.Key == x.Key).Count : 0,

                }).ToList();
                IDataset<int> dataset = new BarDataset<int>(joinedValues.Select(x => x.Count).ToList())
                {
                    Label = "Number",
                    BackgroundColor = ColorUtil.FromDrawingColor(Color.FromArgb(238, 109, 1)),
                    BorderWidth = 0,
                    MaxBarThickness = 75,
                };

                _lpeConfig.Data.Datasets.Add(dataset);
                foreach (var level in targetMonthsFormatted)
                {
                    _lpeConfig.Data.Labels.Add(level.Key);
                }
            }
        }

        /// <summary>
        /// Shows the busy flag while a screenshot is taken and turned into a PDF; any failure is
        /// reported and the flag is reset afterwards.
        /// </summary>
        private async Task ExportPdf()
        {
            _loading = true;
            try
            {
                string image = await GenerateScreenshot();
                await GeneratePdf(image);
            }
            catch (Exception e)
            {
                await ErrorInterop.ShowError($"Failed to proceed: {e.Message}");
            }
            _loading = false;
        }

        private async Task ExportCsv()
        {
            // Does nothing when no rows are loaded.
            if (learningPlanCourses != null) await GenerateCsv(learningPlanCourses);
        }

        public async ValueTask<String> GenerateScreenshot()
        {
            // Asks the JavaScript module for a screenshot, passing a PNG file name built from the
            // branch title and today's short date; the returned string is sent on to GeneratePdf.
            return await module.InvokeAsync<String>(
                "GenerateScreenshot",
                $"MyCockpit-{selectActivatedValue.title}-{DateTime.Now.ToShortDateString()}.png");
        }

        public async ValueTask<String> GeneratePdf(String file)
        {
            // The server turns the image content into PDF content, which the module then receives
            // together with the file name.
            PdfRequest result = await Data.PostManyAsync<PdfRequest>("pdf", JsonConvert.SerializeObject(new PdfRequest
            {
                ImageContent = file
            }));

            return await module.InvokeAsync<String>("GeneratePdf", $"MyCockpit-{selectActivatedValue.title}-{DateTime.Now.ToShortDateString()}.pdf", result.PdfContent);
        }

        public async ValueTask<String> GenerateCsv(List<LearningPlanCourses> collection)
        {
            // Flattens each row into the export columns; a completion or due date on the same day
            // as one hundred years from now is written as an empty string, other dates as
            // dd/MM/yyyy.
            string jsonString = JsonConvert.SerializeObject(collection.Select(x => new
            {
                x.DealerCode,
                x.DealerName,
                x.FullName,
                x.Username,
                x.GeneralManager,
                x.FinancialManagerSalesAdmin,
                x.SalesManager,
                x.SalesPerson,
                x.MarketingCrmManager,
                x.PreownedManager,
                x.ServiceManager,
                x.ServiceAdvisor,
                x.WarrantyManager,
                x.SparePartsManager,
                x.SeniorTechnician,
                x.Technician,
                x.CollisionCenterTechnician,
                x.PaintShopTechnician,
                x.Receptionist,
                x.Certification1,
                x.Certification2,
                x.Certification3,
                x.LeaningPlanName,
                LearningPlanCompletionDate = x.LearningPlanCompletionDate.ToShortDateString() == DateTime.Now.AddYears(100).ToShortDateString()
                    ? ""
                    : x.LearningPlanCompletionDate.ToString("dd/MM/yyyy"),
                x.CompletionPercentage,
                LearningPlanDueDate = x.LearningPlanDueDate.ToShortDateString() == DateTime.Now.AddYears(100).ToShortDateString()
                    ? ""
                    : x.LearningPlanDueDate.ToString("dd/MM/yyyy"),
                x.CurrentLearningPlanStatus
            }).ToList(), new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Include,
                Formatting = Newtonsoft.Json.Formatting.Indented
            });

            // For each role column: if any row holds a non-empty string value, the key is given a
            // spaced header name everywhere in the JSON; otherwise each null or empty entry of
            // that key, with its trailing comma, is removed, which drops the column. Technician is
            // checked after the longer keys that end in Technician.
            foreach (var replacement in new Dictionary<String, String>()
            {
                { "GeneralManager", "General Manager" },
                { "FinancialManagerSalesAdmin", "Financial Manager Sales Admin" },
                { "SalesManager", "Sales Manager" },
                { "SalesPerson", "Sales Person" },
                { "MarketingCrmManager", "Marketing Crm Manager" },
                { "PreownedManager", "Preowned Manager" },
                { "ServiceManager", "Service Manager" },
                { "ServiceAdvisor", "Service Advisor" },
                { "WarrantyManager", "Warranty Manager" },
                { "SparePartsManager", "Spare Parts Manager" },
                { "SeniorTechnician", "Senior Technician" },
                { "CollisionCenterTechnician", "Collision Center Technician" },
                { "PaintShopTechnician", "Paint Shop Technician" },
                { "Receptionist", "Receptionist" },
                { "Technician", "Technician" }
            })
            {
                // Indented formatting puts each property on its own line, and the dot does not
                // match a newline, so this only tests one property's value.
                if (System.Text.RegularExpressions.Regex.IsMatch(jsonString, $"\"{replacement.Key}\":[ ]*\".+\""))
                {
                    jsonString = jsonString.Replace(replacement.Key, replacement.Value);
                }
                else
                {
                    String pattern1 = $"\"{replacement.Key}\":[ ]*null,";
                    String pattern2 = $"\"{replacement.Key}\":[ ]*\"\",";

                    jsonString = System.Text.RegularExpressions.Regex.Replace(jsonString, pattern1, "");
                    jsonString = System.Text.RegularExpressions.Regex.Replace(jsonString, pattern2, "");
                }
            }

            // The server converts the edited JSON into CSV text, which the module then receives
            // together with the file name.
            String result = await Data.PostSingleAsync<String>("csv", jsonString);

            return await module.InvokeAsync<String>("GenerateCsv", $"MyCockpit-{selectActivatedValue.title}-{DateTime.Now.ToShortDateString()}.csv", result);
        }

        /// <summary>
        /// Builds a cell style: a light red background when the due date is at most one month away
        /// or past and the plan is not Completed, and link-like styling on the plan-name column,
        /// which the user can click.
        /// </summary>
        public string GetRowStyle(LearningPlanCourses lp, string columnName)
        {
            string rowStyle = "";

            //An entry is marked as red when its expiry date lies within the next month (or has passed) and the learning plan is not completed.  
            if (lp.LearningPlanDueDate <= DateTime.Now.AddMonths(1) && lp.CurrentLearningPlanStatus != "Completed")
            {
                rowStyle = rowStyle + "background: " + Colors.Red.Lighten4 + ";";
            }
            // Clickable entry
            if (columnName == "LeaningPlanName")
            {
                rowStyle += "color: dodgerblue;cursor:pointer;";
            }
            return rowStyle;
        }

        async ValueTask IAsyncDisposable.DisposeAsync()
        {
            // The module is null if the page is disposed before its first render finished, so
            // disposal is skipped in that case.
            if (module is not null)
            {
                await module.DisposeAsync();
            }
        }
    }
}
