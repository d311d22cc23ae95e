/*
 * Builds catalogue field updates for a document in two steps. SplitCatalogueFields parses
 * pipe-delimited catalogue:field:value triples into UpdateCatalogueFields grouped by catalogue.
 * MergeCatalogueUpdatesWithExistingValues then fetches the document's current catalogue values,
 * writes the requested field values over them and returns the full merged set. The private
 * ConvertCatalogueValuesForUpdate puts the fetched values into the same shape the parser produces,
 * so the two can be matched. Parse errors come back as an unsuccessful result, while merge errors
 * throw exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.ObjectiveEcmApi;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.Import
{
    internal static class CatalogueFieldsHelper
    {
        public static SplitCatalogueFieldsResult SplitCatalogueFields(ILogger logger, string input)
        {
            // Catalogue ids are grouped ignoring case in the current culture, so "CatA" and "cata"
            // share one entry whose Id keeps the spelling seen first.
            var result = new Dictionary<string, UpdateCatalogueFields>(StringComparer.CurrentCultureIgnoreCase);
            if (!string.IsNullOrEmpty(input))
            {
                // Empty segments are dropped, so "A:f1:x||A:f2:y|" yields exactly two items.
                var split = input.Split(new[] {"|"}, StringSplitOptions.RemoveEmptyEntries);
                foreach (var item in split)
                {
                    var splitItem = item.Split(':');
                    // Each item needs exactly three colon-separated parts, so a value that itself
                    // contains a colon rejects the whole input, and any items parsed before it are
                    // discarded.
                    if (splitItem.Count() != 3)
                    {
                        logger.LogDebugMessage(LogLevel.Error,
                                               $"Update Catalogue Fields is formatted incorrectly: Part='{item}'");
                        return new SplitCatalogueFieldsResult
                               {
                                       Success = false,
                                       ErrorMessage = $"Update Catalogue Fields is formatted incorrectly: Part='{item}'"
                               };
                    }

                    var catalogueId = splitItem.ElementAt(0);
                    var fieldId = splitItem.ElementAt(1);
                    var value = splitItem.ElementAt(2);

                    // For "A:f1:x|A:f2:y" the second item finds catalogue A already present and
                    // adds f2 to it instead of creating a second entry.
                    if (!result.TryGetValue(catalogueId, out var item_catalogue))
                    {
                        item_catalogue = new UpdateCatalogueFields
                                         {
                                                 Id = catalogueId, 
                                                 Fields = new List<FieldValues>()
                                         };
                        result.Add(catalogueId, item_catalogue);
                    }
                    // A field id repeated within one catalogue is appended again, not replaced,
                    // and each value is wrapped as a single ValueAndType with Type "value".
                    item_catalogue.Fields.Add(new FieldValues
                                              {
                                                      Id = fieldId, 
                                                      Values = new List<ValueAndType>
                                                               {
                                                                       new ValueAndType
                                                                       {
                                                                               Type = "value",
                                                                               Value = value
                                                                       }
                                                               }
                                              });
                }
            }

            // Null or empty input reaches here directly and reports success with an empty list.
            return new SplitCatalogueFieldsResult
                   {
                           Success = true,
                           CatalogueFields = result.Values.ToList()
                   };
        }

        private static List<UpdateCatalogueFields> ConvertCatalogueValuesForUpdate(IEnumerable<CatalogueValue> catalogue_values)
        {
            // Fields that have null Values get an empty list, so later code can read Values
            // without a null check.
            return catalogue_values.Select(c => new UpdateCatalogueFields
            {
                Id = c.Catalogue.Id,
                Fields = c.FieldValues.Select(f => new FieldValues
                {
                    Id = f.Field.Id,
                    Values = f.Values ?? new List<ValueAndType>()
                }).ToList()
            }).ToList();
        }

        public static async Task<IList<UpdateCatalogueFields>> MergeCatalogueUpdatesWithExistingValues(
            ILogger logger, EcmHttpClient objective_client,
            IEnumerable<UpdateCatalogueFields> catalogue_updates, Document document_info)
        {
            logger.LogDebugMessage(LogLevel.Trace, "Getting catalogue values for document " + document_info.Id);
            // This converted list is also the return value, so catalogues and fields that no
            // update names keep their current values in the result.
            var existing_catalogue_values = ConvertCatalogueValuesForUpdate(
                    await objective_client.GetDocumentCatalogueValues(document_info.Id).ConfigureAwait(false));
            //  Now iterate through each update on each catalogue, finding the corresponding field in the existing
            //  catalogue from Objective and updating its values
            foreach (var catalogue_update in catalogue_updates)
            {
                foreach (var update_field in catalogue_update.Fields)
                {
                    UpdateCatalogueFields target_catalogue = null;

                    //  This user is setting a field but with no catalogue. Find the field
                    //  in the list of current values and update that.
                    if (string.IsNullOrEmpty(catalogue_update.Id))
                    {
                        logger.LogDebugMessage(LogLevel.Trace, "Resolving catalogue id for field {0}", update_field.Id);
                        // With no catalogue id, the first existing catalogue that has a field with
                        // this id (compared ignoring case) is used, and the code throws if none
                        // has it.
                        target_catalogue = existing_catalogue_values.FirstOrDefault(c => c.Fields.Any(f => f.Id.Equals(update_field.Id,
                                                                                                   StringComparison.CurrentCultureIgnoreCase))) ?? throw new Exception("Unable to resolve catalogue id for field " + update_field.Id);
                        logger.LogDebugMessage(LogLevel.Trace, "Matched field to catalogue id {0}", target_catalogue.Id);
                    }
                    else
                    {
                        // An explicit catalogue id is matched case-sensitively and ordinally,
                        // unlike field ids, so it must match the stored spelling exactly.
                        target_catalogue = existing_catalogue_values.FirstOrDefault(c => string.Equals(c.Id, catalogue_update.Id)) ?? throw new Exception("Could not find existing catalogue " + catalogue_update.Id + " on document");
                    }

                    // The field must already exist on the target catalogue, so an update can
                    // change existing fields but cannot add new ones.
                    var target_field = target_catalogue.Fields.FirstOrDefault(f => f.Id.Equals(update_field.Id,
                                                                                                StringComparison.CurrentCultureIgnoreCase)) ?? throw new Exception("Could not find target field " + update_field.Id + " in existing values for catalogue " + target_catalogue.Id);
                    // Values are replaced as a whole with a copy of the update's values, so if the
                    // same field appears twice, the later update overwrites the earlier one.
                    target_field.Values = update_field.Values.ToList();
                }
            }

            return existing_catalogue_values;
        }
    }
}
