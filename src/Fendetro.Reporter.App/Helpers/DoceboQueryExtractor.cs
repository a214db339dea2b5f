/*
 * Parses URL query strings into named values: a given string into the two sign-in fields, or the
 * current page address into a dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Fendetro.Reporter.Data.Models.Authentication;
using Microsoft.AspNetCore.Components;

namespace Fendetro.Reporter.App.Helpers
{
    /// <summary>
    /// Reads the parameters the LMS puts in the app's address when it opens the app.
    /// </summary>
    public class DoceboQueryExtractor
    {
        private readonly NavigationManager _navigationManager;

        public DoceboQueryExtractor(NavigationManager navigationManager)
        {
            _navigationManager = navigationManager;
        }

        public Task<QueryResponse> GetQueryParametersAsync(string query)
        {
            // A null query parses as empty, so both fields come back null; a leading "?" is
            // accepted, and a repeated key gives its values joined by commas.
            var parameters = HttpUtility.ParseQueryString(query ?? "");
            return Task.FromResult(new QueryResponse
            {
                auth_code = parameters["auth_code"],
                hash = parameters["hash"]
            });
        }

        public Dictionary<string, string> extractQueryParameters()
        {
            var parameters = HttpUtility.ParseQueryString(_navigationManager.QueryString());
            // An item without "=", such as "?flag", is filed under a null key, which ToDictionary
            // would reject, so null keys are dropped.
            return parameters.AllKeys.Where(key => key != null).ToDictionary(key => key, key => parameters[key]);
        }
    }
}
