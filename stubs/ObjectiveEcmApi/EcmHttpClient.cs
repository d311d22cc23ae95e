// Stand-in for the Objective client library's HTTP client and authentication handlers
// (PriraTor.ObjectiveEcmApi): JSON over HTTP to the server stand-in, throwing on a failed status.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PriraTor.ObjectiveEcmApi
{
    public abstract class AuthenticationHandler : DelegatingHandler
    {
        protected ILogger Logger { get; }

        protected AuthenticationHandler(ILogger logger)
        {
            Logger = logger;
        }
    }

    public class BasicAuthenticationHandler : AuthenticationHandler
    {
        public string Username { get; set; }
        public string Password { get; set; }

        public BasicAuthenticationHandler(ILogger logger) : base(logger) { }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation_token)
        {
            Logger.LogDebug("Basic authentication as {Username}", Username);
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(Username + ":" + Password)));
            return base.SendAsync(request, cancellation_token);
        }
    }

    public class EcmHttpClient
    {
        private static readonly JsonSerializerSettings JSON_SETTINGS = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore
        };

        private readonly HttpClient _http;
        private readonly ILogger _logger;

        /// <summary>
        /// The authentication handler, when given, runs over the network handler.
        /// </summary>
        public EcmHttpClient(Uri server_url, ILogger logger, HttpMessageHandler network_handler, AuthenticationHandler auth_handler)
        {
            _logger = logger;
            if (auth_handler != null)
                auth_handler.InnerHandler = network_handler;
            _http = new HttpClient(auth_handler ?? network_handler) { BaseAddress = server_url };
        }

        private static string Query(string path, params (string name, object value)[] parameters)
        {
            return path + "?" + string.Join("&", parameters.Where(p => p.value != null).Select(p =>
                p.name + "=" + Uri.EscapeDataString(p.value is IEnumerable<string> list ? string.Join(",", list) : p.value.ToString())));
        }

        private async Task<HttpResponseMessage> Send(HttpMethod method, string path, object body = null)
        {
            _logger.LogDebug("{Method} {Path}", method, path);
            var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body, JSON_SETTINGS), Encoding.UTF8, "application/json");

            HttpResponseMessage response = await _http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"{method} {path} failed: {(int)response.StatusCode} {response.ReasonPhrase}");
            return response;
        }

        private async Task<T> Send<T>(HttpMethod method, string path, object body = null)
        {
            HttpResponseMessage response = await Send(method, path, body).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false), JSON_SETTINGS);
        }

        public Task<Catalogue> GetCatalogue(string id, GetCatalogueOptions options)
            => Send<Catalogue>(HttpMethod.Get, Query("catalogues/" + Uri.EscapeDataString(id), ("expand", options.Expand)));

        public Task<Document> GetDocument(string id, GetDocumentOptions options)
            => Send<Document>(HttpMethod.Get, Query("documents/" + Uri.EscapeDataString(id), ("expand", options.Expand)));

        public async Task DownloadDocument(string id, Stream target)
        {
            HttpResponseMessage response = await Send(HttpMethod.Get, "documents/" + Uri.EscapeDataString(id) + "/content").ConfigureAwait(false);
            await response.Content.CopyToAsync(target).ConfigureAwait(false);
        }

        public Task<List<TypeDefinition>> TypeDefinitions(ListTypeDefinitionsOptions options, PageRange range)
            => Send<List<TypeDefinition>>(HttpMethod.Get, Query("types", ("category", options.Category),
                ("rootTypesOnly", options.RootTypesOnly), ("startIndex", range.StartIndex), ("endIndex", range.EndIndex)));

        public Task<AdvancedSearchResponse> AdvancedSearch(AdvancedSearchRequest request)
            => Send<AdvancedSearchResponse>(HttpMethod.Post, "search", request);

        public Task<List<CatalogueValue>> GetDocumentCatalogueValues(string id)
            => Send<List<CatalogueValue>>(HttpMethod.Get, "documents/" + Uri.EscapeDataString(id) + "/catalogues");

        public Task UpdateDocumentCatalogueValues(string id, IEnumerable<UpdateCatalogueFields> updates)
            => Send(HttpMethod.Put, "documents/" + Uri.EscapeDataString(id) + "/catalogues", updates);

        public Task<List<FieldView>> FieldDefinitions(ListFieldDefinitionsOptions options)
            => Send<List<FieldView>>(HttpMethod.Get, Query("fields", ("name", options.Name), ("searchable", options.Searchable), ("expand", options.Expand)));

        public Task<List<OperatorDefinition>> ListSearchOperators(ListSearchOperatorsOptions options)
            => Send<List<OperatorDefinition>>(HttpMethod.Get, Query("operators", ("typeId", options.TypeId)));
    }
}
