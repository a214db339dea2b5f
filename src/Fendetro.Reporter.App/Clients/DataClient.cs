/*
 * Sends GET and POST requests to the reporter's data API and turns each JSON answer into the
 * requested type. Every public call builds its address from the configured base and passes the
 * response to ReadAsync. ReadAsync throws on a non-success status before it reads the body. The
 * class keeps no state besides the client and base address set once in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Fendetro.Reporter.Data.DataModels;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace Fendetro.Reporter.App.Clients
{
    /// <summary>
    /// Talks to the reporter's data API, whose address is the DataApiBaseAddress setting.
    /// </summary>
    public class DataClient
    {
        private readonly HttpClient _http;
        private readonly Uri _baseAddress;

        public DataClient(HttpClient http, IConfiguration configuration)
        {
            _http = http;
            _baseAddress = new Uri(configuration["DataApiBaseAddress"]);
        }

        public async Task<T> GetManyAsync<T>(string url)
        {
            return await ReadAsync<T>(await _http.GetAsync(new Uri(_baseAddress, url)));
        }

        public async Task<T> PostManyAsync<T>(string url, string json)
        {
            return await ReadAsync<T>(await _http.PostAsync(new Uri(_baseAddress, url), new StringContent(json, Encoding.UTF8, "application/json")));
        }

        /// <summary>
        /// Behaves exactly like PostManyAsync; only the name tells callers one object is expected.
        /// </summary>
        public Task<T> PostSingleAsync<T>(string url, string json) => PostManyAsync<T>(url, json);

        public async Task<List<LearningPlanDetailModel>> GetAllLearningPlanDetails()
        {
            return await GetManyAsync<List<LearningPlanDetailModel>>("learningplandetails");
        }

        private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
        {
            // Throws HttpRequestException for any non-2xx status, so an error body is never
            // deserialized.
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }
    }
}
