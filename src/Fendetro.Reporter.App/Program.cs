/*
 * Starts the Blazor WebAssembly app: it mounts App on the #app element, registers the HTTP and
 * data clients the pages inject, and runs the host.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Fendetro.Reporter.App.Clients;
using Fendetro.Reporter.App.Helpers;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;

namespace Fendetro.Reporter.App
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            var builder = WebAssemblyHostBuilder.CreateDefault(args);
            builder.RootComponents.Add<App>("#app");

            // Each scope gets an HttpClient whose base address comes from the LmsBaseAddress
            // configuration key. If that key is missing, the Uri constructor throws when the
            // client is first resolved.
            builder.Services.AddScoped(sp => new HttpClient { BaseAddress = new Uri(builder.Configuration["LmsBaseAddress"]) });
            builder.Services.AddScoped<DoceboClient>();
            builder.Services.AddScoped<DataClient>();
            builder.Services.AddScoped<DoceboQueryExtractor>();
            // ErrorInterop is one shared instance, while the clients above are created per scope.
            builder.Services.AddSingleton<ErrorInterop>();
            builder.Services.AddMudServices();
            await builder.Build().RunAsync();
        }
    }
}
