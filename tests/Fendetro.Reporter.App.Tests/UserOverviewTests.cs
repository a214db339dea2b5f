/*
 * Tests the user overview page for a stored branch and learning plan. The page looks up the user
 * from the LMS and loads that user's courses for the plan, while plan details come back empty.
 * Each test renders and waits for table rows, then checks the requests sent, the breadcrumb, the
 * profile, the completion pie, the course order, the completed filter, or an export. Answers are
 * set up in the constructor before any render, and a test that needs other answers replaces them
 * before it renders.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Bunit;
using ChartJs.Blazor;
using ChartJs.Blazor.PieChart;
using Fendetro.Reporter.App.Pages;
using Fendetro.Reporter.Data.Models;
using Newtonsoft.Json.Linq;
using Xunit;
using static Fendetro.Reporter.App.Tests.TestData;

namespace Fendetro.Reporter.App.Tests
{
    public class UserOverviewTests : PageTestContext
    {
        /// <summary>
        /// The stored plan's user, plan name and the stored branch's code fix the filter queries
        /// asserted below.
        /// </summary>
        private static readonly LearningPlanCourses Plan = Row("anna", "Owner's Journey", "Gold", 3, "In Progress", DateTime.Now.AddDays(10));

        public UserOverviewTests()
        {
            Store("selected_branch", Berg);
            Store("selected_learning_plan", Plan);
            Http.Answer(LmsAddress + "manage/v1/user", new ListResponse<User> { data = new ListData<User> { items = { new User { username = "anna", first_name = "Anna", last_name = "Tester", email = "anna@berg.test", avatar = "" } } } });
            Http.Answer(DataAddress + "learningplancourses", new[]
            {
                Course("Financing", "In Progress", 1, 20),
                Course("Negotiation", "Completed", 2, 10),
                Course("Digital Sales", "Not Started", 0, 30),
                Course("Handover", "Completed", 2, 5),
                Course("Dealer Event", "Others", 3, 1)
            });
            Http.Answer(DataAddress + "learningplandetails", new object[0]);
        }

        /// <summary>
        /// Builds a row for the stored plan whose course has the given status and status order,
        /// with a due date that many days ahead.
        /// </summary>
        private static LearningPlanCourses Course(string name, string status, int order, int dueInDays)
        {
            var course = Row("anna", "Owner's Journey", "Gold", 3, "In Progress", DateTime.Now.AddDays(dueInDays), name);
            course.CurrentCourseStatus = status;
            course.CurrentCourseStatusOrder = order;
            return course;
        }

        private IRenderedComponent<UserOverview> RenderLoaded()
        {
            var cut = Render<UserOverview>();
            // Rows appear only after both stored values are read and the course request is
            // answered.
            cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll("tbody tr")));
            return cut;
        }

        private static string[] CourseNames(IRenderedComponent<UserOverview> cut) =>
            cut.FindAll("tbody tr").Select(x => x.Children[0].TextContent).ToArray();

        [Fact]
        public async Task Opens_with_breadcrumb_profile_completion_and_courses()
        {
            var cut = RenderLoaded();

            Assert.Contains(Http.Requests, x => x.Url == LmsAddress + "manage/v1/user?filters=[{\"username\":{\"option\":\"like\",\"value\":\"anna\"}}]");
            // The apostrophe is doubled for the OData string literal and the space reaches the
            // handler as '+'.
            Assert.Contains(Http.Requests, x => x.Url == DataAddress + "learningplancourses?$filter=dealerCode eq 'D100' and userName eq 'anna' and leaningPlanName eq 'Owner''s+Journey'");
            var breadcrumb = cut.FindAll(".d-inline").Select(x => x.TextContent).Where(x => x != "").ToArray();
            Assert.Equal(new[] { "Dealer/Service Center", "Autohaus Berg", "Owner's Journey", "Anna Tester" }, breadcrumb);
            Assert.Equal("TA", cut.Find(".mud-avatar").TextContent);
            Assert.Contains("anna@berg.test", cut.Markup);

            var completion = (PieConfig)cut.FindComponent<Chart>().Instance.Config;
            // Five courses: one Not Started, one In Progress, one Others, two Completed;
            // percentages are over all five, so 1/5 gives 20% and 2/5 gives 40%, and Others gets
            // no slice.
            Assert.Equal(new[] { "Not Started (20%)", "In Progress (20%)", "Completed (40%)" }, completion.Data.Labels);
            Assert.Equal(new[] { 1, 1, 2 }, (PieDataset<int>)completion.Data.Datasets[0]);

            // The Others course is not listed. The expected order puts higher status order first,
            // then the earlier due date: 5 days before 10 within the completed pair.
            Assert.Equal(new[] { "Handover", "Negotiation", "Financing", "Digital Sales" }, CourseNames(cut));
            await HideCompleted(cut);
            // Hiding completed drops the two rows with status order 2.
            Assert.Equal(new[] { "Financing", "Digital Sales" }, CourseNames(cut));
        }

        [Fact]
        public void A_user_not_found_leaves_the_profile_without_avatar_or_email()
        {
            // The constructor's answer would match first, so it is removed before the other user
            // is answered.
            Http.Answers.RemoveAll(x => x.Key.Contains("manage/v1/user"));
            // The lookup returns a different username that still contains the stored one, and the
            // page must not show it as the profile.
            Http.Answer(LmsAddress + "manage/v1/user", new ListResponse<User> { data = new ListData<User> { items = { new User { username = "annabel", first_name = "Annabel", last_name = "Other", email = "annabel@berg.test" } } } });

            var cut = RenderLoaded();

            Assert.Empty(cut.FindAll(".mud-avatar"));
            Assert.DoesNotContain("annabel@berg.test", cut.Markup);
            // The heading falls back to the full name from the stored plan row.
            Assert.Contains("Anna Tester", cut.Find(".mud-typography-h6").TextContent);
        }

        [Fact]
        public async Task Csv_export_takes_the_status_filter()
        {
            // The string is answered as JSON text, so the plain "the,csv" handed to the download
            // shows the page reads the answer as a JSON string.
            Http.Answer(DataAddress + "csv", "the,csv");
            var cut = RenderLoaded();
            await HideCompleted(cut);

            cut.FindAll("button.mud-fab")[0].Click();
            var csv = ModuleCall(cut, "GenerateCsv");

            // The posted rows are the visible ones after the filter, in table order.
            var rows = JArray.Parse(Http.BodiesOf(DataAddress + "csv").Single());
            Assert.Equal(new[] { "Financing", "Digital Sales" }, rows.Select(x => (string)x["CourseName"]));
            Assert.Equal($"MyCockpit-Autohaus Berg-Owner's Journey-Anna Tester-{DateTime.Now.ToShortDateString()}.csv", csv.Arguments[0]);
            Assert.Equal("the,csv", csv.Arguments[1]);
        }

        [Fact]
        public void Pdf_export_sends_the_screenshot_and_downloads_the_answer()
        {
            // The PDF name matches the CSV name apart from its extension.
            AssertPdfExport(RenderLoaded, $"MyCockpit-Autohaus Berg-Owner's Journey-Anna Tester-{DateTime.Now.ToShortDateString()}.pdf");
        }
    }
}
