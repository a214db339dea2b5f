/*
 * Builds a bUnit context with the app's configuration, HTTP clients, extractor and MudBlazor
 * services. Every HttpClient request goes to one in-memory handler that records it and answers by
 * address prefix. Page tests add HTTP answers and local storage values before rendering, because
 * the page loads its data as it first renders. After the render they read back recorded requests,
 * storage writes, alerts and calls into the page script module. The PDF helper runs the whole
 * export round trip: screenshot, data API request and download call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Bunit;
using Fendetro.Reporter.App.Clients;
using Fendetro.Reporter.App.Helpers;
using Fendetro.Reporter.Data.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fendetro.Reporter.App.Tests
{
    /// <summary>
    /// One setup for every page test: the services as Program.cs registers them, HTTP answered
    /// from the test's own data, JS by bUnit.
    /// </summary>
    public abstract class PageTestContext : BunitContext, IAsyncLifetime
    {
        protected const string LmsAddress = "http://lms.test/";
        protected const string DataAddress = "http://data.test/";

        protected readonly TestHttpHandler Http = new TestHttpHandler();
        protected readonly BunitJSModuleInterop Module;

        protected PageTestContext()
        {
            // Loose mode gives unplanned JS calls a default result instead of throwing, and still
            // records them, so Alerts and Stored can read calls that were never set up.
            JSInterop.Mode = JSRuntimeMode.Loose;
            Services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                { "LmsBaseAddress", LmsAddress },
                { "DataApiBaseAddress", DataAddress }
            }).Build());
            // All clients share the one handler, so requests to both addresses are answered and
            // recorded in Http; relative URLs resolve against the LMS address.
            Services.AddScoped(sp => new HttpClient(Http) { BaseAddress = new Uri(LmsAddress) });
            Services.AddScoped<DoceboClient>();
            Services.AddScoped<DataClient>();
            Services.AddScoped<DoceboQueryExtractor>();
            Services.AddSingleton<ErrorInterop>();
            Services.AddMudServices();
            // Calls into the imported script are recorded on Module, not on JSInterop, so the path
            // must be the one the page imports.
            Module = JSInterop.SetupModule("./scripts/reporter.js");
            // MudBlazor components that open popovers need a provider rendered in the same
            // context.
            Render<MudPopoverProvider>();
        }

        public Task InitializeAsync() => Task.CompletedTask;

        // MudBlazor's services can only be disposed of asynchronously.
        Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

        protected NavigationManager Navigation => Services.GetRequiredService<NavigationManager>();

        /// <summary>
        /// The value is serialized to JSON, so a read of this key from localStorage.getItem gets
        /// the JSON text the app would have stored.
        /// </summary>
        protected void Store(string key, object value)
        {
            JSInterop.Setup<string>("localStorage.getItem", key).SetResult(JsonConvert.SerializeObject(value));
        }

        /// <summary>
        /// Gives every value written under the key, in call order, as the raw strings passed to
        /// localStorage.setItem.
        /// </summary>
        protected IEnumerable<string> Stored(string key)
        {
            return JSInterop.Invocations["localStorage.setItem"].Where(x => (string)x.Arguments[0] == key).Select(x => (string)x.Arguments[1]);
        }

        /// <summary>
        /// The one call of that script function, once the export that makes it has finished.
        /// </summary>
        protected JSRuntimeInvocation ModuleCall(IRenderedComponent<IComponent> cut, string identifier)
        {
            // Retries after each render until exactly one call exists, so zero calls or a repeated
            // export fail here once the wait times out.
            cut.WaitForAssertion(() => Assert.Single(Module.Invocations[identifier]));
            return Module.Invocations[identifier].Single();
        }

        /// <summary>
        /// The page's PDF button: the screenshot goes to the data API, its answer to the download.
        /// </summary>
        protected void AssertPdfExport(Func<IRenderedComponent<IComponent>> renderLoaded, string fileName)
        {
            // Any screenshot call yields this fixed text, which must then come back as
            // ImageContent in the body posted to the pdf endpoint.
            Module.Setup<string>("GenerateScreenshot", _ => true).SetResult("PNG-BASE64");
            // The serialized PdfContent is what the page must pass on as the download's content.
            Http.Answer(DataAddress + "pdf", new PdfRequest { PdfContent = "PDF-BASE64" });
            var cut = renderLoaded();

            // The second floating button is the PDF export; the first is the CSV export.
            cut.FindAll("button.mud-fab")[1].Click();

            var pdf = ModuleCall(cut, "GeneratePdf");
            Assert.Equal("PNG-BASE64", (string)JObject.Parse(Http.BodiesOf(DataAddress + "pdf").Single())["ImageContent"]);
            Assert.Equal(fileName, pdf.Arguments[0]);
            Assert.Equal("PDF-BASE64", pdf.Arguments[1]);
        }

        /// <summary>
        /// Calls the first bool checkbox's ValueChanged with true through the renderer's
        /// dispatcher, as a user tick would, so the page re-renders before the task completes.
        /// </summary>
        protected Task HideCompleted(IRenderedComponent<IComponent> cut)
        {
            var checkBox = cut.FindComponent<MudCheckBox<bool>>();
            return cut.InvokeAsync(() => checkBox.Instance.ValueChanged.InvokeAsync(true));
        }

        /// <summary>
        /// One entry per alert call, holding its message text.
        /// </summary>
        protected IEnumerable<string> Alerts => JSInterop.Invocations["alert"].Select(x => (string)x.Arguments[0]);
    }

    /// <summary>
    /// Answers HTTP requests from registered answers and records each request's method, unescaped
    /// URL and body.
    /// </summary>
    public class TestHttpHandler : HttpMessageHandler
    {
        /// <summary>
        /// Answers by the first key that the request's decoded address starts with.
        /// </summary>
        public readonly List<KeyValuePair<string, Func<HttpResponseMessage>>> Answers = new List<KeyValuePair<string, Func<HttpResponseMessage>>>();
        public readonly List<(HttpMethod Method, string Url, string Body)> Requests = new List<(HttpMethod, string, string)>();

        public void Answer(string url, object json)
        {
            // The factory builds a new response for each request, so one answer can serve repeated
            // calls.
            Answers.Add(new KeyValuePair<string, Func<HttpResponseMessage>>(url, () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonConvert.SerializeObject(json)) }));
        }

        public void Answer(string url, HttpStatusCode status)
        {
            Answers.Add(new KeyValuePair<string, Func<HttpResponseMessage>>(url, () => new HttpResponseMessage(status)));
        }

        /// <summary>
        /// Matches by prefix, so a base address covers all its query strings; requests without
        /// content give a null body.
        /// </summary>
        public IEnumerable<string> BodiesOf(string url) => Requests.Where(x => x.Url.StartsWith(url)).Select(x => x.Body);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Unescaping lets keys and assertions use plain characters, so an escaped space such
            // as %20 is matched as a space.
            var url = Uri.UnescapeDataString(request.RequestUri.AbsoluteUri);
            // The request is recorded before matching, so unanswered requests still show up in
            // Requests.
            Requests.Add((request.Method, url, request.Content == null ? null : await request.Content.ReadAsStringAsync()));
            // The first matching key wins, so an answer added earlier hides a later one with the
            // same or a longer key unless the earlier one is removed.
            var answer = Answers.FirstOrDefault(x => url.StartsWith(x.Key)).Value;
            // With no matching key the request gets 404 Not Found.
            return answer == null ? new HttpResponseMessage(HttpStatusCode.NotFound) : answer();
        }
    }
}
