/*
 * Renders the page at /overview/user for one user's courses in a selected learning plan. It shows
 * a breadcrumb, a profile card, a doughnut chart of course status and a filterable course table,
 * and it offers CSV and PDF export. OnInitializedAsync reads the selected branch and learning plan
 * from Client, looks up the user, loads the courses from Data with an OData filter, and then
 * builds the chart config from those courses. Until learningPlanCourses is set, BuildRenderTree
 * draws only a spinner. The export methods call into a JavaScript module that OnAfterRenderAsync
 * imports on the first render. _filterHideCompleted decides which rows both the table and the CSV
 * export include.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using ChartJs.Blazor;
using ChartJs.Blazor.PieChart;
using ChartJs.Blazor.Util;
using Fendetro.Reporter.App.Clients;
using Fendetro.Reporter.App.Helpers;
using Fendetro.Reporter.Data.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using Color = System.Drawing.Color;

namespace Fendetro.Reporter.App.Pages
{
    [Route("/overview/user")]
    public partial class UserOverview : ComponentBase, IAsyncDisposable
    {
        [Inject]
        private IJSRuntime JS { get; set; }

        [Inject]
        private ErrorInterop ErrorInterop { get; set; }

        [Inject]
        private DataClient Data { get; set; }

        [Inject]
        private DoceboQueryExtractor Extractor { get; set; }

        [Inject]
        private DoceboClient Client { get; set; }

        [Inject]
        private NavigationManager NavManager { get; set; }

        [Inject]
        private HttpClient Http { get; set; }

        /// <summary>
        /// Stays null until GetLearningPlanCoursesForUser stores a result, and null is what makes
        /// BuildRenderTree show the spinner. Once loaded, the table, the chart and the CSV export
        /// all read from this list.
        /// </summary>
        private List<LearningPlanCourses> learningPlanCourses;
        /// <summary>
        /// PlotLearningPlanCompletion builds this in OnInitializedAsync, right after the courses
        /// load, and RenderCompletion passes it to the Chart component.
        /// </summary>
        private PieConfig _completionConfig;

        /// <summary>
        /// RenderCompletion's reference capture sets this on each render of the chart.
        /// </summary>
        private Chart _completionChart;
        /// <summary>
        /// The breadcrumb's link text comes from this field, and every export file name uses its
        /// title, without a null check.
        /// </summary>
        private Branch _selectedBranch;
        /// <summary>
        /// Stays null when the profile lookup fails or no username matches. RenderProfile checks
        /// for null before using it.
        /// </summary>
        private User _selectedUser;
        /// <summary>
        /// Supplies the username and learning plan name for the lookups, plus the full name and
        /// certifications that are displayed. Rendering and file naming dereference it without a
        /// null check.
        /// </summary>
        private LearningPlanCourses _selectedLearningPlan;
        private MudTable<LearningPlanCourses> _userTable;
        /// <summary>
        /// Set by the "Hide Completed" checkbox and read by GetStatusFilter, so it changes both the
        /// table rows and the CSV rows.
        /// </summary>
        private bool _filterHideCompleted;
        /// <summary>
        /// True only while ExportPdf is running. RenderActions then shows a spinner in place of the
        /// PDF button.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// Null until the first render finishes importing the script. Every export method calls
        /// into it.
        /// </summary>
        private IJSObjectReference module;

        /// <summary>
        /// FilterFunc accepts every row while this is empty or whitespace.
        /// </summary>
        private string searchString = "";

        /// <summary>
        /// The render tree is built by hand. Each RenderFragment lambda gets a fresh builder, so
        /// sequence numbers restart at 0 inside it. The regions around each helper call give the
        /// helper its own sequence space, which lets every helper start at 0 without clashing with
        /// its siblings.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The courses are not loaded yet, so only a centred indeterminate spinner is drawn.
            if (learningPlanCourses == null)
            {
                builder.OpenComponent<MudItem>(0);
                builder.AddAttribute(1, "Style", "width:100%;height:100vh; align-items:center; justify-content: center; display: flex");
                builder.AddAttribute(2, "ChildContent", (RenderFragment)(outer =>
                {
                    outer.OpenComponent<MudItem>(0);
                    outer.AddAttribute(1, "Class", "d-flex flex-row py-2 pa-4");
                    outer.AddAttribute(2, "ChildContent", (RenderFragment)(inner =>
                    {
                        inner.OpenComponent<MudItem>(0);
                        inner.AddAttribute(1, "Class", "mx-auto pa-4");
                        inner.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
                        {
                            content.OpenComponent<MudProgressCircular>(0);
                            content.AddAttribute(1, "Color", MudBlazor.Color.Default);
                            content.AddAttribute(2, "Indeterminate", true);
                            content.CloseComponent();
                        }));
                        inner.CloseComponent();
                    }));
                    outer.CloseComponent();
                }));
                builder.CloseComponent();
            }
            else
            {
                // This branch uses sequence numbers 3 to 7, while the spinner branch uses 0 to 2.
                // The renderer's diff therefore sees the loaded layout as a different frame and
                // replaces the spinner instead of patching it.
                builder.OpenComponent<MudGrid>(3);
                builder.AddAttribute(4, "ChildContent", (RenderFragment)(grid =>
                {
                    grid.OpenRegion(0);
                    RenderBreadcrumb(grid);
                    grid.CloseRegion();
                    grid.OpenRegion(1);
                    RenderActions(grid);
                    grid.CloseRegion();
                    grid.OpenRegion(2);
                    RenderProfile(grid);
                    grid.CloseRegion();
                    grid.OpenRegion(3);
                    RenderCompletion(grid);
                    grid.CloseRegion();
                }));
                builder.CloseComponent();
                builder.AddMarkupContent(5, "<br>\r\n    <br>");
                builder.OpenRegion(6);
                RenderCourseTable(builder);
                builder.CloseRegion();
                builder.AddMarkupContent(7, "<br>\r\n    <br>");
            }
        }

        /// <summary>
        /// Draws a fixed "Dealer/Service Center" label, then the branch title as a link that goes
        /// back one step in browser history, then the learning plan name, then the user's full
        /// name. Arrows separate each part.
        /// </summary>
        private void RenderBreadcrumb(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudItem>(0);
            builder.AddAttribute(1, "xs", 12);
            builder.AddAttribute(2, "md", 12);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudPaper>(0);
                item.AddAttribute(1, "Class", "d-flex flex-row py-2 pa-8");
                item.AddAttribute(2, "Style", "padding-top: 42px !important;");
                item.AddAttribute(3, "ChildContent", (RenderFragment)(paper =>
                {
                    paper.OpenComponent<MudItem>(0);
                    paper.AddAttribute(1, "md", 12);
                    paper.AddAttribute(2, "Class", "my-auto");
                    paper.AddAttribute(3, "ChildContent", (RenderFragment)(row =>
                    {
                        row.OpenElement(0, "div");
                        row.AddAttribute(1, "class", "row");
                        row.OpenElement(2, "div");
                        row.AddAttribute(3, "class", "col-6");
                        row.AddAttribute(4, "style", "display: inline-flex;");

                        row.OpenRegion(5);
                        RenderInlineText(row, "margin:0px;padding: 0px;", text => text.AddContent(0, "Dealer/Service Center"));
                        row.CloseRegion();

                        row.OpenRegion(6);
                        RenderArrow(row);
                        row.CloseRegion();

                        row.OpenRegion(7);
                        RenderInlineText(row, "margin: 0px 0px 0px 4px; padding: 0px;", text =>
                        {
                            text.OpenElement(0, "a");
                            text.AddAttribute(1, "href", "javascript:history.back()");
                            text.AddContent(2, _selectedBranch.title);
                            text.CloseElement();
                        });
                        row.CloseRegion();

                        row.OpenRegion(8);
                        RenderArrow(row);
                        row.CloseRegion();

                        row.OpenRegion(9);
                        RenderInlineText(row, "margin: 0px 0px 0px 4px; padding: 0px;", text => text.AddContent(0, _selectedLearningPlan.LeaningPlanName));
                        row.CloseRegion();

                        row.OpenRegion(10);
                        RenderArrow(row);
                        row.CloseRegion();

                        row.OpenRegion(11);
                        RenderInlineText(row, "margin:0px 0px 0px 4px;padding: 0px;", text => text.AddContent(0, _selectedLearningPlan.FullName));
                        row.CloseRegion();

                        row.CloseElement();
                        // The two empty columns fill out the grid row: col-6 plus col-5 plus col-1
                        // makes twelve.
                        row.AddMarkupContent(12, "<div class=\"col-5\"></div>\r\n                        <div class=\"col-1\"></div>");
                        row.CloseElement();
                    }));
                    paper.CloseComponent();
                }));
                item.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Wraps any content fragment in an inline MudText with the given style, so the breadcrumb
        /// parts sit on one line.
        /// </summary>
        private static void RenderInlineText(RenderTreeBuilder builder, string style, RenderFragment content)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddAttribute(1, "Class", "d-inline");
            builder.AddAttribute(2, "Style", style);
            builder.AddAttribute(3, "ChildContent", content);
            builder.CloseComponent();
        }

        private static void RenderArrow(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudIcon>(0);
            builder.AddAttribute(1, "Icon", Icons.Material.Filled.ArrowForward);
            builder.AddAttribute(2, "Size", Size.Small);
            builder.AddAttribute(3, "Class", "d-inline");
            builder.AddAttribute(4, "Style", "margin:2px 0px 0px 5px;padding: 0px;");
            builder.CloseComponent();
        }

        /// <summary>
        /// The CSV button is always drawn. While _loading is true, the PDF button is replaced by a
        /// spinner, so a second PDF export cannot start during the first.
        /// </summary>
        private void RenderActions(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudItem>(0);
            builder.AddAttribute(1, "xs", 12);
            builder.AddAttribute(2, "md", 12);
            builder.AddAttribute(3, "Style", "text-align: right;");
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudFab>(0);
                actions.AddAttribute(1, "Style", "margin:0px 12px 0px 12px; padding:0px; top: -55px; background-color: lightgray");
                actions.AddAttribute(2, "StartIcon", Icons.Material.Filled.DownloadForOffline);
                actions.AddAttribute(3, "Size", Size.Large);
                // Passing this as the receiver makes Blazor re-render the component around the
                // handler's awaits. That is what lets the _loading spinner appear and then
                // disappear.
                actions.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportCsv));
                actions.CloseComponent();
                if (_loading)
                {
                    actions.OpenComponent<MudProgressCircular>(5);
                    actions.AddAttribute(6, "Style", "margin: -8px 22px 0px 6px; padding: 0px; position:relative; top: -40px; ");
                    actions.AddAttribute(7, "Color", MudBlazor.Color.Default);
                    actions.AddAttribute(8, "Indeterminate", true);
                    actions.CloseComponent();
                }
                else
                {
                    actions.OpenComponent<MudFab>(9);
                    actions.AddAttribute(10, "Style", "margin: 0px 12px 0px 0px; padding: 0px; top: -55px; background-color: lightgray");
                    actions.AddAttribute(11, "StartIcon", Icons.Material.Filled.PictureAsPdf);
                    actions.AddAttribute(12, "Size", Size.Large);
                    actions.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportPdf));
                    actions.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// A 3-wide column with a dark header showing avatar, full name and email, followed by the
        /// plan's three certifications.
        /// </summary>
        private void RenderProfile(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudItem>(0);
            builder.AddAttribute(1, "xs", 12);
            builder.AddAttribute(2, "md", 3);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(column =>
            {
                column.OpenElement(0, "div");
                column.AddAttribute(1, "class", "d-flex flex-column");

                column.OpenComponent<MudItem>(2);
                column.AddAttribute(3, "Class", "pa-4");
                column.AddAttribute(4, "Style", "background-color: #181818;");
                column.AddAttribute(5, "ChildContent", (RenderFragment)(header =>
                {
                    // There are three avatar cases: the user's picture when avatar is non-empty,
                    // otherwise initials when a user was found, otherwise no avatar at all.
                    if (!string.IsNullOrEmpty(_selectedUser?.avatar))
                    {
                        header.OpenComponent<MudAvatar>(0);
                        header.AddAttribute(1, "ChildContent", (RenderFragment)(image =>
                        {
                            image.OpenComponent<MudImage>(0);
                            image.AddAttribute(1, "Src", _selectedUser.avatar);
                            image.CloseComponent();
                        }));
                        header.AddAttribute(2, "Size", Size.Large);
                        header.CloseComponent();
                    }
                    else if (_selectedUser != null)
                    {
                        header.OpenComponent<MudAvatar>(3);
                        header.AddAttribute(4, "Style", "background-color: rgb(255,110,20);");
                        header.AddAttribute(5, "Size", Size.Large);
                        header.AddAttribute(6, "ChildContent", (RenderFragment)(initials =>
                            initials.AddContent(0, $"{_selectedUser.last_name.First()}{_selectedUser.first_name.First()}".ToUpper())));
                        header.CloseComponent();
                    }

                    header.OpenComponent<MudText>(7);
                    header.AddAttribute(8, "Typo", Typo.h6);
                    header.AddAttribute(9, "Style", "color:white;");
                    // The name comes from the learning plan record, not the user profile, so it
                    // still shows when the user lookup failed.
                    header.AddAttribute(10, "ChildContent", (RenderFragment)(text => text.AddContent(0, _selectedLearningPlan.FullName)));
                    header.CloseComponent();

                    header.OpenComponent<MudText>(11);
                    header.AddAttribute(12, "Typo", Typo.body2);
                    header.AddAttribute(13, "Style", "color:white;");
                    header.AddAttribute(14, "ChildContent", (RenderFragment)(text => text.AddContent(0, _selectedUser?.email)));
                    header.CloseComponent();
                }));
                column.CloseComponent();

                // The certifications also come from the learning plan record, so this block does
                // not depend on _selectedUser.
                column.OpenComponent<MudItem>(6);
                column.AddAttribute(7, "Class", "pa-4");
                column.AddAttribute(8, "Style", "border-color: lightgray; border-style: solid; border-width: 0px 2px 2px 2px;");
                column.AddAttribute(9, "ChildContent", (RenderFragment)(certifications =>
                {
                    certifications.OpenComponent<MudText>(0);
                    certifications.AddAttribute(1, "Typo", Typo.subtitle2);
                    certifications.AddAttribute(2, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(0, "Certification 1: ");
                        text.AddContent(1, _selectedLearningPlan.Certification1);
                    }));
                    certifications.CloseComponent();

                    certifications.OpenComponent<MudText>(3);
                    certifications.AddAttribute(4, "Typo", Typo.subtitle2);
                    certifications.AddAttribute(5, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(0, "Certification 2: ");
                        text.AddContent(1, _selectedLearningPlan.Certification2);
                    }));
                    certifications.CloseComponent();

                    certifications.OpenComponent<MudText>(6);
                    certifications.AddAttribute(7, "Typo", Typo.subtitle2);
                    certifications.AddAttribute(8, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(0, "Certification 3: ");
                        text.AddContent(1, _selectedLearningPlan.Certification3);
                    }));
                    certifications.CloseComponent();
                }));
                column.CloseComponent();

                column.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// A 9-wide column with a heading, a subtitle and a 600 by 250 pixel box. In that box the
        /// text "Courses" is layered above the Chart by absolute positioning and z-index 10.
        /// </summary>
        private void RenderCompletion(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudItem>(0);
            builder.AddAttribute(1, "xs", 12);
            builder.AddAttribute(2, "md", 9);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(column =>
            {
                column.OpenElement(0, "div");
                column.AddAttribute(1, "class", "d-flex flex-column-reverse");
                column.OpenComponent<MudItem>(2);
                column.AddAttribute(3, "Class", "my-4 pa-4");
                column.AddAttribute(4, "ChildContent", (RenderFragment)(panel =>
                {
                    panel.OpenComponent<MudText>(0);
                    panel.AddAttribute(1, "Typo", Typo.h6);
                    panel.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Course completion")));
                    panel.CloseComponent();

                    panel.OpenComponent<MudText>(3);
                    panel.AddAttribute(4, "Typo", Typo.subtitle1);
                    panel.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Visualize the current status of the courses in the Learning Plan")));
                    panel.CloseComponent();

                    panel.OpenComponent<MudItem>(6);
                    panel.AddAttribute(7, "xs", 6);
                    panel.AddAttribute(8, "ChildContent", (RenderFragment)(chartArea =>
                    {
                        chartArea.OpenElement(0, "div");
                        chartArea.AddAttribute(1, "style", "width:600px;height:250px;position:relative;");

                        chartArea.OpenComponent<MudText>(2);
                        chartArea.AddAttribute(3, "Typo", Typo.h6);
                        chartArea.AddAttribute(4, "Style", "position:absolute; width:100%;height:100%; top:54%;left:30%; z-index:10;");
                        chartArea.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Courses")));
                        chartArea.CloseComponent();

                        chartArea.OpenElement(6, "div");
                        chartArea.AddAttribute(7, "style", "position:absolute; width:100%;height:100%; top:0;left:0;");
                        chartArea.OpenComponent<Chart>(8);
                        chartArea.AddAttribute(9, "Config", _completionConfig);
                        // Keeps the rendered Chart instance in _completionChart.
                        chartArea.AddComponentReferenceCapture(10, chart => _completionChart = (Chart)chart);
                        chartArea.CloseComponent();
                        chartArea.CloseElement();

                        chartArea.CloseElement();
                    }));
                    panel.CloseComponent();

                    // An empty 3-wide item after the chart area.
                    panel.OpenComponent<MudItem>(9);
                    panel.AddAttribute(10, "xs", 3);
                    panel.AddAttribute(11, "md", 3);
                    panel.CloseComponent();
                }));
                column.CloseComponent();
                column.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Items holds only rows whose status passes GetStatusFilter, and the table then applies
        /// FilterFunc on top of that. A status outside "Not Started", "In Progress" and "Completed"
        /// never reaches the table.
        /// </summary>
        private void RenderCourseTable(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudTable<LearningPlanCourses>>(0);
            // The Where is deferred, so it runs again each time the table enumerates Items, and
            // GetStatusFilter builds a new list for every row tested.
            builder.AddAttribute(1, "Items", learningPlanCourses.Where(x => GetStatusFilter().Contains(x.CurrentCourseStatus)));
            builder.AddAttribute(2, "Filter", new Func<LearningPlanCourses, bool>(FilterFunc));
            builder.AddAttribute(3, "Dense", true);
            builder.AddAttribute(4, "Hover", true);
            builder.AddAttribute(5, "SortLabel", "Sort By");
            builder.AddAttribute(6, "ToolBarContent", (RenderFragment)RenderToolBar);
            builder.AddAttribute(7, "HeaderContent", (RenderFragment)RenderHeader);
            builder.AddAttribute(8, "RowTemplate", (RenderFragment<LearningPlanCourses>)RenderRow);
            // Keeps the rendered table instance in _userTable.
            builder.AddComponentReferenceCapture(9, table => _userTable = (MudTable<LearningPlanCourses>)table);
            builder.CloseComponent();
        }

        /// <summary>
        /// Changing the checkbox only sets _filterHideCompleted. The re-render that EventCallback
        /// triggers rebuilds Items with the new status filter.
        /// </summary>
        private void RenderToolBar(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddAttribute(1, "Typo", Typo.h6);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Courses By Learning Plan")));
            builder.CloseComponent();

            builder.OpenComponent<MudSpacer>(3);
            builder.CloseComponent();

            builder.OpenComponent<MudCheckBox<bool>>(4);
            builder.AddAttribute(5, "Label", "Hide Completed");
            builder.AddAttribute(6, "Value", _filterHideCompleted);
            builder.AddAttribute(7, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _filterHideCompleted = value));
            builder.CloseComponent();
        }

        /// <summary>
        /// The three status columns sort on a 0 or 1 flag for that status. Sorting one of them
        /// therefore groups rows with that status at one end and keeps everything else together at
        /// the other.
        /// </summary>
        private void RenderHeader(RenderTreeBuilder builder)
        {
            builder.OpenRegion(0);
            RenderSortHeader(builder, x => x.CourseName, "COURSE NAME");
            builder.CloseRegion();

            builder.OpenRegion(1);
            RenderSortHeader(builder, x => x.LeaningPlanName, "LEARNING PLAN");
            builder.CloseRegion();

            builder.OpenRegion(2);
            // Sorts on LpDueDate, while the list's starting order comes from LearningPlanDueDate
            // in GetLearningPlanCoursesForUser.
            RenderSortHeader(builder, x => x.LpDueDate, "EXPIRY DATE");
            builder.CloseRegion();

            builder.OpenRegion(3);
            RenderSortHeader(builder, x => Convert.ToInt32(x.CurrentCourseStatus == "Not Started"), "NOT STARTED");
            builder.CloseRegion();

            builder.OpenRegion(4);
            RenderSortHeader(builder, x => Convert.ToInt32(x.CurrentCourseStatus == "In Progress"), "IN PROGRESS");
            builder.CloseRegion();

            builder.OpenRegion(5);
            RenderSortHeader(builder, x => Convert.ToInt32(x.CurrentCourseStatus == "Completed"), "COMPLETED");
            builder.CloseRegion();
        }

        /// <summary>
        /// Builds one header cell whose sort label orders rows by the given key selector.
        /// </summary>
        private static void RenderSortHeader(RenderTreeBuilder builder, Func<LearningPlanCourses, object> sortBy, string title)
        {
            builder.OpenComponent<MudTh>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudTableSortLabel<LearningPlanCourses>>(0);
                header.AddAttribute(1, "SortBy", sortBy);
                header.AddAttribute(2, "ChildContent", (RenderFragment)(label => label.AddContent(0, title)));
                header.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Returns the fragment for one course row. For a known status exactly one of the last
        /// three cells shows 1; for example, "In Progress" gives 0, 1, 0.
        /// </summary>
        private RenderFragment RenderRow(LearningPlanCourses context) => row =>
        {
            row.OpenRegion(0);
            RenderCell(row, "FullName", cell => cell.AddContent(0, context.CourseName));
            row.CloseRegion();

            row.OpenRegion(1);
            RenderCell(row, "LeaningPlanName", cell => cell.AddContent(0, context.LeaningPlanName));
            row.CloseRegion();

            row.OpenRegion(2);
            RenderCell(row, "LpDueDate", cell => cell.AddContent(0, (MarkupString)context.LpDueDate));
            row.CloseRegion();

            row.OpenRegion(3);
            RenderCell(row, "NotStarted", cell => cell.AddContent(0, Convert.ToInt32(context.CurrentCourseStatus == "Not Started")));
            row.CloseRegion();

            row.OpenRegion(4);
            RenderCell(row, "InProgress", cell => cell.AddContent(0, Convert.ToInt32(context.CurrentCourseStatus == "In Progress")));
            row.CloseRegion();

            row.OpenRegion(5);
            RenderCell(row, "Completed", cell => cell.AddContent(0, Convert.ToInt32(context.CurrentCourseStatus == "Completed")));
            row.CloseRegion();
        };

        /// <summary>
        /// Wraps content in a MudTd with the given DataLabel.
        /// </summary>
        private static void RenderCell(RenderTreeBuilder builder, string dataLabel, RenderFragment content)
        {
            builder.OpenComponent<MudTd>(0);
            builder.AddAttribute(1, "DataLabel", dataLabel);
            builder.AddAttribute(2, "ChildContent", content);
            builder.CloseComponent();
        }

        /// <summary>
        /// The order of these calls matters. The learning plan supplies the username and plan name
        /// used by the next two lookups. PlotLearningPlanCompletion reads learningPlanCourses, so
        /// it has to run after the courses are loaded.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            _selectedBranch = await Client.GetSelectedBranchAsync();
            _selectedLearningPlan = await Client.GetSelectedLearningPlanAsync();
            // Any failure here is handled inside GetSelectedUserProfile, so the course load still
            // goes ahead when the user lookup fails.
            await GetSelectedUserProfile(_selectedLearningPlan.Username);
            await GetLearningPlanCoursesForUser(_selectedBranch.code, _selectedLearningPlan.Username, _selectedLearningPlan.LeaningPlanName);
            await PlotLearningPlanCompletion();
            await InitializeLearningPlanDetailsAsync();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // JavaScript interop is only used after rendering has started, and doing it once keeps
            // a single module reference for the page's lifetime. The first render is the spinner,
            // so the import starts before any export button exists.
            if (firstRender)
            {
                module = await JS.InvokeAsync<IJSObjectReference>("import", "./scripts/reporter.js");
            }
        }

        /// <summary>
        /// Accepts a row when the search text appears, ignoring case, in either the learning plan
        /// name or the course name. For example, "brake" matches a course named "Brake Systems".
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

        /// <summary>
        /// Returns the statuses allowed into the table and the CSV. With _filterHideCompleted set
        /// it is "Not Started" and "In Progress"; otherwise "Completed" is added too. Any other
        /// status string is excluded in both cases.
        /// </summary>
        private List<string> GetStatusFilter()
        {
            var retVal = new List<string>();
            if (_filterHideCompleted)
            {
                retVal.Add("Not Started");
                retVal.Add("In Progress");
            }
            else
            {
                retVal.Add("Not Started");
                retVal.Add("In Progress");
                retVal.Add("Completed");
            }

            return retVal;
        }

        /// <summary>
        /// Doubles each single quote, the escape rule for OData string literals, and then
        /// URL-encodes the result so it fits in the query string. For example, O'Neil first becomes
        /// O''Neil, and a space becomes "+".
        /// </summary>
        private static string ODataValue(string value)
        {
            return HttpUtility.UrlEncode(value?.Replace("'", "''"));
        }

        /// <summary>
        /// Loads the user's courses for one dealer and learning plan and sorts them by
        /// LearningPlanDueDate, earliest first. When branchCode is null or empty the list is left
        /// as it was; on the first load that means it stays null and the page keeps showing the
        /// spinner.
        /// </summary>
        private async Task GetLearningPlanCoursesForUser(string branchCode, string userName, string learningPlanName)
        {
            if (!string.IsNullOrEmpty(branchCode))
            {
                // The list is cleared first, so any render during the request shows the loading
                // state instead of old rows.
                learningPlanCourses = null;
                learningPlanCourses = await this.Data.GetManyAsync<List<LearningPlanCourses>>("learningplancourses?$filter=dealerCode eq '" + ODataValue(branchCode) + "' and userName eq '" + ODataValue(userName) + "' and leaningPlanName eq '" + ODataValue(learningPlanName) + "'");
                learningPlanCourses = learningPlanCourses.OrderBy(x => x.LearningPlanDueDate).ToList();
            }
        }

        /// <summary>
        /// Looks up the selected user's profile by username. A null or empty username skips the
        /// lookup and leaves _selectedUser as it was.
        /// </summary>
        private async Task GetSelectedUserProfile(string userName)
        {
            if (!string.IsNullOrEmpty(userName))
            {
                _selectedUser = null;
                try
                {
                    // The username is JavaScript-string-encoded because it is placed inside a JSON
                    // filter literal, then URL-encoded for the query string. A failure is reported
                    // through ErrorInterop and leaves _selectedUser null, so the profile shows no
                    // avatar or email.
                    var result = await Client.GetManyAsync<User>("manage/v1/user?filters=[{\"username\":{\"option\":\"like\",\"value\":\"" + Uri.EscapeDataString(HttpUtility.JavaScriptStringEncode(userName)) + "\"}}]");
                    var users = result.data.items;
                    // With the "like" option the lookup can match several users; the one whose
                    // username is the selected one is taken.
                    _selectedUser = users.FirstOrDefault(x => string.Equals(x.username, userName, StringComparison.OrdinalIgnoreCase));
                }
                catch (Exception e)
                {
                    await ErrorInterop.ShowError("Failed to proceed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Counts the courses by status, leaving out "Others". Each status becomes one doughnut
        /// slice, ordered by CurrentCourseStatusOrder.
        /// </summary>
        private async Task PlotLearningPlanCompletion()
        {
            _completionConfig = Fendetro.Reporter.App.Helpers.ChartHelper.GetPlainDoughnutChartConfig(Color.FromArgb(255, 187, 2));
            var colorPool = new List<Color>() { Color.LightGray, Color.FromArgb(255, 187, 2), Color.FromArgb(91, 191, 76) };
            var colors = new List<Color>();
            var courses = learningPlanCourses.Where(x => x.CurrentCourseStatus != "Others")
                .Select(x => new { x.CurrentCourseStatus, x.CurrentCourseStatusOrder })
                .GroupBy(x => new { x.CurrentCourseStatus, x.CurrentCourseStatusOrder })
                .Select(x => new { x.Key, Count = x.Count(), Percentage = $"{x.Key.CurrentCourseStatus} ({Math.Round((double)x.Count() * 100 / learningPlanCourses.Count())}%)" })
                .OrderBy(x => x.Key.CurrentCourseStatusOrder).ToList();

            // A pool colour is taken only when some group has status order i, so the colours line
            // up with the ordered slices. If only orders 0 and 2 are present, the slices get pool
            // entries 0 and 2.
            for (var i = 0; i < colorPool.Count; i++)
            {
                if (courses.Any(x => x.Key.CurrentCourseStatusOrder == i))
                {
                    colors.Add(colorPool[i]);
                }
            }

            // Every slice count and label comes from the same ordered list, so data, colours and
            // labels stay index-aligned.
            _completionConfig.Data.Datasets.Add(new PieDataset<int>(courses.Select(x => x.Count).ToList(), true)
            {
                BackgroundColor = colors.Select(x => ColorUtil.FromDrawingColor(x)).ToArray()
            });

            foreach (var course in courses)
            {
                _completionConfig.Data.Labels.Add(course.Percentage);
            }
        }

        private async Task ExportPdf()
        {
            // _loading drives the spinner shown in place of the PDF button. If the screenshot or
            // the PDF request throws, the error is shown and the button comes back.
            _loading = true;
            try
            {
                var file = await GenerateScreenshot();
                await GeneratePdf(file);
            }
            catch (Exception e)
            {
                await ErrorInterop.ShowError("Failed to proceed: " + e.Message);
            }
            _loading = false;
        }

        /// <summary>
        /// Exports the same status-filtered rows as the table, but FilterFunc's search text is not
        /// applied here.
        /// </summary>
        private async Task ExportCsv()
        {
            await GenerateCsv(learningPlanCourses.Where(x => GetStatusFilter().Contains(x.CurrentCourseStatus)).ToList());
        }

        /// <summary>
        /// The JavaScript module captures the page and returns a string that GeneratePdf sends as
        /// the PDF request's ImageContent. The file name is "MyCockpit-" followed by branch, plan,
        /// user and today's date, in the current culture's short format.
        /// </summary>
        public async ValueTask<string> GenerateScreenshot()
        {
            return await module.InvokeAsync<string>("GenerateScreenshot", "MyCockpit-" + _selectedBranch.title + "-" + _selectedLearningPlan.LeaningPlanName + "-" + _selectedLearningPlan.FullName + "-" + DateTime.Now.ToShortDateString() + ".png");
        }

        public async ValueTask<string> GeneratePdf(string file)
        {
            // Posts the screenshot as JSON to the "pdf" endpoint and reads back a PdfRequest whose
            // PdfContent is passed to the module's GeneratePdf along with the file name.
            var pdf = await this.Data.PostManyAsync<PdfRequest>("pdf", Newtonsoft.Json.JsonConvert.SerializeObject(
                new PdfRequest()
                {
                    ImageContent = file
                }));
            return await module.InvokeAsync<string>("GeneratePdf", "MyCockpit-" + _selectedBranch.title + "-" + _selectedLearningPlan.LeaningPlanName + "-" + _selectedLearningPlan.FullName + "-" + DateTime.Now.ToShortDateString() + ".pdf", pdf.PdfContent);
        }

        /// <summary>
        /// Builds the CSV by sending JSON to the "csv" endpoint. First each course is flattened to
        /// the listed columns and serialized as indented JSON, keeping nulls so every column key
        /// appears on every row. Then each role column is either renamed to a readable heading or
        /// removed, and the endpoint's result is handed to the JavaScript module with the file
        /// name.
        /// </summary>
        public async ValueTask<string> GenerateCsv(List<LearningPlanCourses> collection)
        {
            // For the two learning plan dates, a date whose short-date text equals today plus 100
            // years is written as an empty string. Any other date is written as dd/MM/yyyy.
            var data = Newtonsoft.Json.JsonConvert.SerializeObject(collection.Select(x => new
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
                LearningPlanCompletionDate = x.LearningPlanCompletionDate.ToShortDateString() == DateTime.Now.AddYears(100).ToShortDateString() ? "" : x.LearningPlanCompletionDate.ToString("dd/MM/yyyy"),
                x.CompletionPercentage,
                LearningPlanDueDate = x.LearningPlanDueDate.ToShortDateString() == DateTime.Now.AddYears(100).ToShortDateString() ? "" : x.LearningPlanDueDate.ToString("dd/MM/yyyy"),
                x.CourseName,
                x.CourseEnrollmentStatus,
                x.CourseCompletionDate,
                x.CurrentLearningPlanStatus

            }).ToList(), new Newtonsoft.Json.JsonSerializerSettings()
            {
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Include,
                Formatting = Newtonsoft.Json.Formatting.Indented
            });

            // Maps each role column key to the heading text used in the export. Receptionist and
            // Technician map to themselves, so for them only the removal branch below changes
            // anything.
            foreach (var pair in new Dictionary<string, string>()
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
                // Tests whether any row has a non-empty string for this key. In the indented JSON
                // each property sits on its own line, so ".+" has to find at least one character
                // between the quotes; null and "" do not match.
                if (System.Text.RegularExpressions.Regex.IsMatch(data, "\"" + pair.Key + "\":[ ]*\".+\""))
                {
                    // Renames by plain text replacement everywhere in the JSON. Any other
                    // occurrence of the key's text, such as inside a longer key or a value, is
                    // replaced as well.
                    data = data.Replace(pair.Key, pair.Value);
                }
                else
                {
                    // When no row has a value for this key, every null or empty entry for it is
                    // removed, which drops the column from the export. Both patterns need the
                    // trailing comma, which is always present because later columns follow every
                    // role column.
                    var regexMatchNull = "\"" + pair.Key + "\":[ ]*null,";
                    var regexMatchEmpty = "\"" + pair.Key + "\":[ ]*\"\",";
                    data = System.Text.RegularExpressions.Regex.Replace(data, regexMatchNull, "");
                    data = System.Text.RegularExpressions.Regex.Replace(data, regexMatchEmpty, "");
                }
            }
            // The endpoint's string result is passed to the module's GenerateCsv together with the
            // file name, which uses the same pattern as the screenshot and PDF.
            var file = await this.Data.PostSingleAsync<string>("csv", data);
            return await module.InvokeAsync<string>("GenerateCsv", "MyCockpit-" + _selectedBranch.title + "-" + _selectedLearningPlan.LeaningPlanName + "-" + _selectedLearningPlan.FullName + "-" + DateTime.Now.ToShortDateString() + ".csv", file);
        }

        /// <summary>
        /// Releases the imported JavaScript module, if the first render got as far as importing it.
        /// </summary>
        async ValueTask IAsyncDisposable.DisposeAsync()
        {
            if (module is not null)
            {
                await module.DisposeAsync();
            }
        }
    }
}
