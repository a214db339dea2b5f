/*
 * Checks the BranchOverview page end to end in bUnit, with every HTTP call answered from canned
 * data and localStorage faked. The constructor registers answers for a two-page org chart and for
 * course rows per branch code. Each test renders the page and waits for loading where rows are
 * expected. It then acts through the branch select, buttons or row clicks. Assertions read the
 * recorded requests and bodies, stored values, alerts, rendered table rows and chart configs.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Bunit;
using ChartJs.Blazor;
using ChartJs.Blazor.BarChart;
using Fendetro.Reporter.App.Pages;
using Fendetro.Reporter.Data.Models;
using MudBlazor;
using Newtonsoft.Json.Linq;
using Xunit;
using static Fendetro.Reporter.App.Tests.TestData;

namespace Fendetro.Reporter.App.Tests
{
    public class BranchOverviewTests : PageTestContext
    {
        /// <summary>
        /// A branch code is appended in single quotes, with any quote inside doubled, as the
        /// stored-branch test expects.
        /// </summary>
        private const string Courses = DataAddress + "learningplancourses?$filter=dealerCode eq ";

        public BranchOverviewTests()
        {
            // The first page reports more data and the second does not, so exactly two org chart
            // requests are made.
            Http.Answer(LmsAddress + "manage/v1/orgchart?page_size=200&flattened=true&page=1", OrgChartPage(true, Root, Region, Berg));
            Http.Answer(LmsAddress + "manage/v1/orgchart?page_size=200&flattened=true&page=2", OrgChartPage(false, Lind, NoCode, NoRows));
            Http.Answer(Courses + "'D100'", BergRows());
            Http.Answer(Courses + "'D200'", new[] { Row("dora", "Service Basics", "Bronze", 1, "Completed", DateTime.Now.AddDays(30)) });
            // An empty row list under the bare prefix; the branch coded D400 has no answer of its
            // own and is expected to show no rows.
            Http.Answer(Courses, new LearningPlanCourses[0]);
            Http.Answer(DataAddress + "learningplandetails", new object[0]);
        }

        private IRenderedComponent<BranchOverview> RenderLoaded()
        {
            var cut = Render<BranchOverview>();
            // Loading is asynchronous, so this waits until at least one table row is rendered;
            // tests that expect no rows call Render directly.
            cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll("tbody tr")));
            return cut;
        }

        /// <summary>
        /// Each row as its first two cells joined by a slash, such as "Anna Tester/Sales Basics".
        /// </summary>
        private string[] TableNames(IRenderedComponent<BranchOverview> cut) =>
            cut.FindAll("tbody tr").Select(x => x.Children[0].TextContent + "/" + x.Children[1].TextContent).ToArray();

        private Task Choose(IRenderedComponent<BranchOverview> cut, Branch branch)
        {
            var select = cut.FindComponent<MudSelect<Branch>>();
            // Raises the select's ValueChanged on the renderer's dispatcher, the same path a
            // user's pick takes.
            return cut.InvokeAsync(() => select.Instance.ValueChanged.InvokeAsync(branch));
        }

        [Fact]
        public async Task Opens_with_the_first_leaf_its_counts_charts_and_rows()
        {
            var cut = RenderLoaded();

            // Paging stopped at the page that reported no more data.
            Assert.Equal(2, Http.Requests.Count(x => x.Url.Contains("orgchart")));
            await cut.InvokeAsync(() => cut.FindComponent<MudSelect<Branch>>().Instance.OpenMenu());
            var leaves = cut.FindComponents<MudSelectItem<Branch>>().Select(x => x.Instance.Value.title);
            // Only these four branches are offered, in org chart order; Root and Region are not
            // among them.
            Assert.Equal(new[] { "Autohaus Berg", "Service Center Lind", "Workshop Without Code", "Autohaus Leer" }, leaves);
            Assert.Contains(Http.Requests, x => x.Url == Courses + "'D100'");
            // The first leaf is chosen and stored as JSON, compared using the same serializer the
            // client uses.
            Assert.Contains(JsonOf(Berg), Stored("selected_branch"));

            var counts = cut.FindAll(".mud-grid-spacing-xs-3 .mud-typography-body2").Select(x => x.TextContent);
            Assert.Equal(new[] { "1", "3", "1" }, counts);

            var charts = cut.FindComponents<Chart>().Select(x => (BarConfig)x.Instance.Config).ToList();
            // The level chart shows one Bronze, two Silver and one Gold.
            Assert.Equal(new[] { "Bronze", "Silver", "Gold" }, charts[0].Data.Labels);
            Assert.Equal(new[] { 1, 2, 1 }, (BarDataset<int>)charts[0].Data.Datasets[0]);
            // The due-date chart spans 13 months starting at the current month, labelled in upper
            // case, and its counts total 3.
            Assert.Equal(13, charts[1].Data.Labels.Count);
            Assert.Equal(DateTime.Now.ToString("MMM yy").ToUpper(), charts[1].Data.Labels[0]);
            Assert.Equal(3, ((BarDataset<int>)charts[1].Data.Datasets[0]).Sum());

            Assert.Equal(new[] { "Anna Tester/Sales Basics", "Anna Tester/Sales Advanced", "Ben Tester/Master", "Ben Tester/Sales Basics", "Carla Tester/Sales Advanced" }, TableNames(cut));
        }

        [Fact]
        public void The_stored_branch_is_chosen_with_its_quote_doubled_in_the_filter()
        {
            // A stored branch takes precedence over the first leaf, so no D100 request is made.
            Store("selected_branch", Leaf(15, "O'B", "O'Brien Motors"));

            Render<BranchOverview>();

            // The code O'B goes into the filter as 'O''B'.
            Assert.Contains(Http.Requests, x => x.Url == Courses + "'O''B'");
            Assert.DoesNotContain(Http.Requests, x => x.Url.StartsWith(Courses + "'D100'"));
        }

        [Fact]
        public async Task Another_branch_chosen_shows_its_rows()
        {
            var cut = RenderLoaded();

            await Choose(cut, Lind);

            Assert.Contains(Http.Requests, x => x.Url == Courses + "'D200'");
            Assert.Equal(new[] { "Dora Tester/Service Basics" }, TableNames(cut));
        }

        [Fact]
        public async Task Hide_completed_leaves_out_the_completed_plans()
        {
            var cut = RenderLoaded();

            // Anna's Sales Basics row, the completed one, is the only row removed.
            await HideCompleted(cut);

            Assert.Equal(new[] { "Anna Tester/Sales Advanced", "Ben Tester/Master", "Ben Tester/Sales Basics", "Carla Tester/Sales Advanced" }, TableNames(cut));
        }

        [Fact]
        public void Csv_export_renames_filled_role_columns_and_drops_empty_ones()
        {
            Http.Answer(DataAddress + "csv", "the,csv");
            var cut = RenderLoaded();

            // The first floating button exports CSV: the rows are posted to the data API, and the
            // text it returns is passed to the page's GenerateCsv module function with a file
            // name.
            cut.FindAll("button.mud-fab")[0].Click();
            var csv = ModuleCall(cut, "GenerateCsv");

            var rows = JArray.Parse(Http.BodiesOf(DataAddress + "csv").Single());
            Assert.Equal(5, rows.Count);
            // Filled roles become spaced column names holding "Yes"; the column exists on every
            // row, and the raw property name of an empty role is gone.
            Assert.Equal("Yes", (string)rows[0]["General Manager"]);
            Assert.True(((JObject)rows[1]).ContainsKey("General Manager"));
            Assert.False(((JObject)rows[0]).ContainsKey("SalesManager"));
            // The third row's due date goes out as empty text.
            Assert.Equal("", (string)rows[2]["LearningPlanDueDate"]);
            // File names follow MyCockpit-<branch title>-<short date>.
            Assert.Equal($"MyCockpit-Autohaus Berg-{DateTime.Now.ToShortDateString()}.csv", csv.Arguments[0]);
            Assert.Equal("the,csv", csv.Arguments[1]);
        }

        [Fact]
        public void Pdf_export_sends_the_screenshot_and_downloads_the_answer()
        {
            AssertPdfExport(RenderLoaded, $"MyCockpit-Autohaus Berg-{DateTime.Now.ToShortDateString()}.pdf");
        }

        [Fact]
        public void A_row_clicked_stores_its_plan_and_opens_the_user_page()
        {
            var cut = RenderLoaded();

            // The second row is Anna's Sales Advanced plan.
            cut.FindAll("tbody tr")[1].Click();

            var plan = JObject.Parse(Stored("selected_learning_plan").Single());
            Assert.Equal("anna", (string)plan["Username"]);
            Assert.Equal("Sales Advanced", (string)plan["LeaningPlanName"]);
            // The plan is stored first, then the page navigates to the user page.
            Assert.EndsWith("/overview/user", Navigation.Uri);
        }

        [Fact]
        public void An_auth_code_is_exchanged_for_the_stored_token()
        {
            Http.Answer(LmsAddress + "oauth2/token", new { access_token = "lms-token" });
            Navigation.NavigateTo("/?auth_code=code-1&hash=hash-1");

            RenderLoaded();

            // Code and hash are sent as form fields, and the token from the answer is stored.
            var form = Http.BodiesOf(LmsAddress + "oauth2/token").Single();
            Assert.Contains("code=code-1", form);
            Assert.Contains("hash=hash-1", form);
            Assert.Equal(new[] { "lms-token" }, Stored("access_token"));
        }

        [Fact]
        public void A_refused_sign_in_is_shown_and_the_page_goes_on()
        {
            // A 400 answer makes the exchange throw before anything is stored, so the alert shows,
            // no token is saved, and all five rows still load.
            Http.Answer(LmsAddress + "oauth2/token", HttpStatusCode.BadRequest);
            Navigation.NavigateTo("/?auth_code=used-code&hash=hash-1");

            var cut = RenderLoaded();

            Assert.StartsWith("HTTP error during login:", Alerts.Single());
            Assert.Empty(Stored("access_token"));
            Assert.Equal(5, cut.FindAll("tbody tr").Count);
        }

        [Fact]
        public async Task A_branch_without_a_code_or_without_rows_shows_its_message()
        {
            var cut = RenderLoaded();

            // A branch without a code shows a message instead of rows.
            await Choose(cut, NoCode);
            Assert.Contains("The selected Dealer/Service Center does not contain a branch code", cut.Find("h4").TextContent);
            Assert.Empty(cut.FindAll("tbody tr"));

            await Choose(cut, NoRows);
            Assert.Contains("No data found for branch code: D400", cut.Find("h4").TextContent);

            // With no rows, the CSV button posts nothing.
            cut.FindAll("button.mud-fab")[0].Click();
            Assert.Empty(Http.BodiesOf(DataAddress + "csv"));
        }

        [Fact]
        public void A_failed_branch_list_is_shown_and_the_page_goes_on()
        {
            // The paging answers are removed so that the 500 answer is the one served.
            Http.Answers.RemoveAll(x => x.Key.Contains("orgchart"));
            Http.Answer(LmsAddress + "manage/v1/orgchart", HttpStatusCode.InternalServerError);

            var cut = Render<BranchOverview>();

            // Details are still requested after the org chart failure, which shows the page
            // carries on.
            cut.WaitForAssertion(() => Assert.Contains(Http.Requests, x => x.Url.StartsWith(DataAddress + "learningplandetails")));
            Assert.StartsWith("Failed to proceed:", Alerts.Single());
            Assert.Empty(cut.FindComponents<MudSelectItem<Branch>>());
        }

        [Fact]
        public void Rows_due_within_a_month_and_not_completed_are_red()
        {
            var cut = RenderLoaded();

            // A row counts as red when its first cell's style carries the light red background.
            var red = cut.FindAll("tbody tr").Select(x => x.Children[0].GetAttribute("style").Contains(Colors.Red.Lighten4)).ToArray();

            // Only Anna's Sales Advanced row is due within a month and not completed.
            Assert.Equal(new[] { false, true, false, false, false }, red);
        }

        /// <summary>
        /// Uses the same JsonConvert default settings as DoceboClient.StoreAsync, so stored and
        /// expected text match.
        /// </summary>
        private static string JsonOf(object value) => Newtonsoft.Json.JsonConvert.SerializeObject(value);
    }
}
