/*
 * Pages through the server's type definitions with inclusive index ranges, either collecting every
 * page or stopping at the first definition that matches a predicate. GetRootDocumentTypeDefinition
 * runs that search with a filter for root OBJECT types and turns a missing result into
 * TypeDefinitionNotFound. A single PageRange object is advanced and reused for each request.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PriraTor.ObjectiveEcmApi;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus
{
    internal static class TypeDefinitions
    {
        public const string DOCUMENT = "document";

        public static async Task<TypeDefinition> GetRootDocumentTypeDefinition(EcmHttpClient api_client)
        {
            ListTypeDefinitionsOptions options = new ListTypeDefinitionsOptions
            {
                Category = new[] {"OBJECT"},
                RootTypesOnly = true
            };

            // Compared with current-culture ignore-case, so "Document" also matches.
            Predicate<TypeDefinition> match = t => 
                string.Equals(t.InternalName, DOCUMENT, StringComparison.CurrentCultureIgnoreCase);

            return await FindObjectTypeDefinition(api_client, match, options)
                .ConfigureAwait(false) ?? throw new TypeDefinitionNotFound(DOCUMENT);
        }

        public static async Task<List<TypeDefinition>> GetObjectTypeDefinitions(EcmHttpClient api_client, 
            ListTypeDefinitionsOptions options, int page_size = 50)
        {
            PageRange range = new PageRange
            {
                StartIndex = 0,
                EndIndex = 0,
            };

            List<TypeDefinition> items = new List<TypeDefinition>();

            do
            {
                // The range is inclusive: 0-49, 50-99, 100-149 for the default of 50.
                range.EndIndex = range.StartIndex + page_size - 1;
                List<TypeDefinition> response = await api_client.TypeDefinitions(options, range).ConfigureAwait(false);
                items.AddRange(response);
                // A short page ends paging. When the total is an exact multiple of page_size, the
                // end shows only on an extra request: with 100 definitions and the default size,
                // both pages come back full, so a third request is made.
                if (response.Count != page_size)
                {
                    break;
                }
                range.StartIndex += page_size;
            } while (true);

            return items;
        }

        /// <summary>
        /// Returns the first match in server order without fetching later pages, or null once every
        /// page has been read without a match.
        /// </summary>
        public static async Task<TypeDefinition> FindObjectTypeDefinition(EcmHttpClient api_client, 
            Predicate<TypeDefinition> match, ListTypeDefinitionsOptions options, int page_size = 50)
        {
            PageRange range = new PageRange
            {
                StartIndex = 0,
                EndIndex = 0,
            };

            do
            {
                // Same inclusive end as in GetObjectTypeDefinitions, recomputed from the advanced
                // start on each pass.
                range.EndIndex = range.StartIndex + page_size - 1;
                List<TypeDefinition> response = await api_client.TypeDefinitions(options, range).ConfigureAwait(false);

                foreach (TypeDefinition type in response)
                {
                    if (match(type))
                    {
                        return type;
                    }
                }

                if (response.Count != page_size)
                {
                    break;
                }
                range.StartIndex += page_size;
            } while (true);

            return null;
        }
    }
}
