/*
 * Signs the user in to the LMS and reads its lists, keeping the bearer token and the chosen branch
 * and learning plan in the browser's localStorage through JS interop. GetManyAsync reads the token
 * from localStorage on every request instead of holding it in a field, so StoreAccessTokenAsync
 * must have succeeded before list calls can authenticate. GetManyPagedAsync repeats GetManyAsync
 * page by page. Each Store/Get pair writes and reads one key as JSON text. Request paths are
 * relative, so the injected HttpClient needs a BaseAddress.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Fendetro.Reporter.Data.Models;
using Microsoft.JSInterop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fendetro.Reporter.App.Clients
{
    /// <summary>
    /// Talks to the LMS REST API. The access token and the user's choices are kept in the
    /// browser's localStorage, so a later visit finds them.
    /// </summary>
    public class DoceboClient
    {
        /// <summary>
        /// The three localStorage keys; changing one leaves values saved under the old name unread.
        /// </summary>
        private const string AccessTokenKey = "access_token";
        private const string SelectedBranchKey = "selected_branch";
        private const string SelectedLearningPlanKey = "selected_learning_plan";

        private readonly HttpClient _http;
        private readonly IJSRuntime _js;

        public DoceboClient(HttpClient http, IJSRuntime js)
        {
            _http = http;
            _js = js;
        }

        public async Task<string> GetStoredAccessTokenAsync()
        {
            return await _js.InvokeAsync<string>("localStorage.getItem", AccessTokenKey);
        }

        public async Task OverrideStoredAccessTokenAsync(string token)
        {
            await _js.InvokeVoidAsync("localStorage.setItem", AccessTokenKey, token);
        }

        /// <summary>
        /// Exchanges the sign-in code the LMS handed the app for an access token. A refused code
        /// throws HttpRequestException and leaves the stored token as it was.
        /// </summary>
        public async Task StoreAccessTokenAsync(string auth_code, string hash)
        {
            // Posted as a form body; a null hash goes out as an empty value rather than being left
            // out.
            var response = await _http.PostAsync("oauth2/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "code", auth_code },
                { "hash", hash ?? "" }
            }));
            response.EnsureSuccessStatusCode();
            // If the answer has no access_token, null is what gets stored.
            var token = JObject.Parse(await response.Content.ReadAsStringAsync())["access_token"]?.ToString();
            await OverrideStoredAccessTokenAsync(token);
        }

        public async Task<ListResponse<T>> GetManyAsync<T>(string url)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The token is looked up per request, so a token overridden in storage takes effect on
            // the next call.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetStoredAccessTokenAsync());
            var response = await _http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<ListResponse<T>>(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Requests page after page until the LMS says there is no more data, and answers with
        /// the items of all pages.
        /// </summary>
        public async Task<ListResponse<T>> GetManyPagedAsync<T>(string url)
        {
            var all = new ListResponse<T>();
            ListResponse<T> page;
            var number = 1;
            do
            {
                // The url must already carry a query string, since the page number is appended
                // with "&": "manage/v1/orgchart?page_size=200&flattened=true" becomes
                // "...&page=1", then "...&page=2". Pages count from 1.
                page = await GetManyAsync<T>($"{url}&page={number++}");
                all.data.items.AddRange(page.data.items);
            }
            while (page.data.has_more_data);
            return all;
        }

        public async Task StoreSelectedBranchAsync(Branch branch)
        {
            await StoreAsync(SelectedBranchKey, branch);
        }

        public async Task<Branch> GetSelectedBranchAsync()
        {
            return await GetStoredAsync<Branch>(SelectedBranchKey);
        }

        public async Task StoreSelectedLearningPlanAsync(LearningPlanCourses learningPlan)
        {
            await StoreAsync(SelectedLearningPlanKey, learningPlan);
        }

        public async Task<LearningPlanCourses> GetSelectedLearningPlanAsync()
        {
            return await GetStoredAsync<LearningPlanCourses>(SelectedLearningPlanKey);
        }

        private async Task StoreAsync(string key, object value)
        {
            await _js.InvokeVoidAsync("localStorage.setItem", key, JsonConvert.SerializeObject(value));
        }

        private async Task<T> GetStoredAsync<T>(string key)
        {
            var json = await _js.InvokeAsync<string>("localStorage.getItem", key);
            // A missing key, for which getItem gives null, or an empty value yields default, which
            // is null for the classes stored here.
            return string.IsNullOrEmpty(json) ? default : JsonConvert.DeserializeObject<T>(json);
        }
    }
}
