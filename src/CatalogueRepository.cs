/*
 * Fetches catalogues by id through EcmHttpClient, always asking for their field views to be
 * expanded, and keeps each result per repository instance so later requests for the same id make
 * no network call.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PriraTor.ObjectiveEcmApi;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus
{
    internal class CatalogueRepository : IGetCatalogue
    {
        private readonly EcmHttpClient _client;
        private readonly Dictionary<string, Catalogue> _cache;
        private readonly GetCatalogueOptions _fetchOptions;

        public CatalogueRepository(EcmHttpClient client)
        {
            _client = client;
            // Keys compare case-insensitively, so "Abc" and "abc" share one cached entry, and
            // entries are never removed.
            _cache = new Dictionary<string, Catalogue>(System.StringComparer.CurrentCultureIgnoreCase);
            _fetchOptions = new GetCatalogueOptions
            {
                Expand = new[] { "FieldViews" }
            };
        }

        public async Task<Catalogue> GetCatalogueById(string id)
        {
            if (_cache.ContainsKey(id))
            {
                return _cache[id];
            }

            var response = await _client.GetCatalogue(id, _fetchOptions)
                .ConfigureAwait(false);
            _cache.Add(id, response);
            return response;
        }
    }
}
