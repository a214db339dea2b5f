// Stand-in for the two servers the app talks to and this machine can't reach: the LMS REST API
// (Docebo: sign-in, org chart, user profiles) and the reporter's data API (learning-plan rows and
// details, PDF and CSV). It answers both on one address from the small JSON files in data/.
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddCors(options => options.AddDefaultPolicy(policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
var app = builder.Build();
app.UseCors();

var usedCodes = new ConcurrentDictionary<string, bool>();

// Sign-in: every code is good once.
app.MapPost("/oauth2/token", async (HttpRequest request) =>
{
    string code = request.HasFormContentType ? (await request.ReadFormAsync())["code"].ToString() : null;
    if (string.IsNullOrEmpty(code) || !usedCodes.TryAdd(code, true))
    {
        return Results.BadRequest(new { error = "invalid_grant" });
    }
    return Json(new JObject { ["access_token"] = Guid.NewGuid().ToString("N"), ["token_type"] = "bearer", ["expires_in"] = 3600 });
});

app.MapGet("/manage/v1/orgchart", (int? page_size, int? page) =>
{
    var branches = Load("orgchart.json");
    int size = page_size ?? 200, number = page ?? 1;
    return ListAnswer(branches.Skip((number - 1) * size).Take(size), number * size < branches.Count);
});

app.MapGet("/manage/v1/user", (string filters) =>
{
    IEnumerable<JToken> users = Load("users.json");
    foreach (JObject filter in JArray.Parse(filters ?? "[]"))
    {
        foreach (var field in filter.Properties())
        {
            string option = (string)field.Value["option"], value = (string)field.Value["value"] ?? "";
            users = users.Where(user => option == "like"
                ? ((string)user[field.Name] ?? "").Contains(value, StringComparison.OrdinalIgnoreCase)
                : (string)user[field.Name] == value).ToList();
        }
    }
    return ListAnswer(users, false);
});

app.MapGet("/learningplancourses", (HttpRequest request) =>
{
    var clauses = ParseFilter(request.Query["$filter"].ToString());
    if (clauses == null)
    {
        return Results.BadRequest("$filter takes field eq 'value' clauses joined by and");
    }
    return Json(new JArray(CourseRows().Where(row => clauses.All(clause =>
        (string)row.GetValue(clause.Key, StringComparison.OrdinalIgnoreCase) == clause.Value))));
});

app.MapGet("/learningplandetails", () =>
{
    var details = Load("learningplandetails.json");
    foreach (JObject detail in details)
    {
        detail["LearningPlanDueDate"] = DayFromToday(detail["LearningPlanDueDate"]);
    }
    return Json(details);
});

// The page image on one page of its own size.
app.MapPost("/pdf", async (HttpRequest request) =>
{
    var body = ReadJson(await new StreamReader(request.Body).ReadToEndAsync());
    var image = (string)body["ImageContent"];
    using var imageStream = new MemoryStream(Convert.FromBase64String(image.Substring(image.IndexOf(',') + 1)));
    using var picture = XImage.FromStream(imageStream);
    using var document = new PdfDocument();
    var page = document.AddPage();
    page.Width = XUnit.FromPoint(picture.PointWidth);
    page.Height = XUnit.FromPoint(picture.PointHeight);
    using (var graphics = XGraphics.FromPdfPage(page))
    {
        graphics.DrawImage(picture, 0, 0, picture.PointWidth, picture.PointHeight);
    }
    using var pdf = new MemoryStream();
    document.Save(pdf);
    body["PdfContent"] = Convert.ToBase64String(pdf.ToArray());
    return Json(body);
});

// A JSON array of flat objects as CSV text, the header from the first object's keys.
app.MapPost("/csv", async (HttpRequest request) =>
{
    var rows = ReadJson(await new StreamReader(request.Body).ReadToEndAsync()).Cast<JObject>().ToList();
    var header = rows.FirstOrDefault()?.Properties().Select(x => x.Name).ToList() ?? new List<string>();
    var csv = new StringBuilder();
    csv.AppendLine(string.Join(",", header.Select(CsvField)));
    foreach (var row in rows)
    {
        csv.AppendLine(string.Join(",", header.Select(key => CsvField((string)row[key] ?? ""))));
    }
    return Json(new JValue(csv.ToString()));
});

app.Run();

static IResult Json(JToken answer) => Results.Content(answer.ToString(Formatting.None), "application/json");

static IResult ListAnswer(IEnumerable<JToken> items, bool hasMoreData) =>
    Json(new JObject { ["data"] = new JObject { ["items"] = new JArray(items), ["has_more_data"] = hasMoreData } });

static JToken ReadJson(string json) =>
    JToken.ReadFrom(new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None });

static JArray Load(string name) =>
    (JArray)ReadJson(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", name)))["items"];

// The data files give dates as days from today; a date they lack is today plus 100 years.
static DateTime DayFromToday(JToken days)
{
    var today = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Unspecified);
    return days == null || days.Type == JTokenType.Null ? today.AddYears(100) : today.AddDays((int)days);
}

// One row per course of each person's learning plan, the person's and the plan's fields on each.
static IEnumerable<JObject> CourseRows()
{
    foreach (JObject person in Load("learningplancourses.json"))
    {
        foreach (JObject plan in person["plans"])
        {
            foreach (JObject course in plan["courses"])
            {
                var row = new JObject();
                row.Merge(person);
                row.Merge(plan);
                row.Merge(course);
                row.Remove("plans");
                row.Remove("courses");
                var due = DayFromToday(plan["LearningPlanDueDate"]);
                row["LearningPlanDueDate"] = due;
                row["LearningPlanCompletionDate"] = DayFromToday(plan["LearningPlanCompletionDate"]);
                row["LpDueDate"] = plan["LearningPlanDueDate"] == null ? "" : due.ToString("dd/MM/yyyy");
                row["CourseCompletionDate"] = course["CourseCompletionDate"] == null ? null : DayFromToday(course["CourseCompletionDate"]).ToString("dd/MM/yyyy");
                yield return row;
            }
        }
    }
}

static string CsvField(string value) =>
    value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";

// field eq 'value' clauses joined by and, '' standing for one quote; null when the text is not of that form.
static Dictionary<string, string> ParseFilter(string filter)
{
    var clauses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    var position = 0;
    foreach (Match match in Regex.Matches(filter.Trim(), @"\G(?:^|\s+and\s+)(\w+)\s+eq\s+'((?:[^']|'')*)'", RegexOptions.IgnoreCase))
    {
        clauses[match.Groups[1].Value] = match.Groups[2].Value.Replace("''", "'");
        position = match.Index + match.Length;
    }
    return position == filter.Trim().Length ? clauses : null;
}
