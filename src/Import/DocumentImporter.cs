/*
 * Searches an Objective ECM server for documents, saves each hit's content into a target folder
 * beside an XML file of its metadata, and writes catalogue field updates back to the server on
 * success or on failure. ImportDocuments drives the flow. It calls SearchForImportDocuments, which
 * shifts the search variables with their before-search modifiers, fills <<name>> placeholders in
 * the text and metadata queries, and runs one advanced search. It then passes each hit to
 * ImportDocumentSearchResult. The search variables are shared mutable state: their Values change
 * before every search, and after a search only when it returned fewer hits than max_results.
 */
using PriraTor.ObjectiveEcmApi;
using PriraTor.ObjectiveEcmApi.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Text;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Data;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.Import
{
    static class DocumentImporter
    {
        /// <summary>
        /// Used as the buffer size for both the document and XML file streams and for the XML text
        /// writer.
        /// </summary>
        private const int DEFAULT_BUFFER_SIZE = 4096;

        /// <summary>
        /// Returns null rather than an empty list when the server response has no Hits list, so
        /// callers must check for null.
        /// </summary>
        public static async Task<IEnumerable<Document>> SearchForImportDocuments(IContext context, EcmHttpClient objective_client, string text_query,
            string metadata_query, int max_results, IEnumerable<SearchVariable> search_variables)
        {
            var search_request = new AdvancedSearchRequest();
            search_request.Conjunction = "and";
            // Limits the search to the root document type definition, which is fetched from the
            // server on every call.
            search_request.Definitions = new List<ObjectDefinition>
            {
                new ObjectDefinition { Id = (await TypeDefinitions.GetRootDocumentTypeDefinition(objective_client).ConfigureAwait(false)).Id }
            };
            // Expanding LatestOpenableVersion makes each hit carry its version, so ImportDocuments
            // can read it without a second request.
            search_request.Expand = new List<string> { "LatestOpenableVersion" };

            context.LogDebugMessage(LogLevel.Trace, "Applying before search modifiers to search variables");
            // Modifiers change the variables' Values in place. They must run before placeholder
            // replacement so the shifted values end up in the query text; running them afterwards
            // would search with the previous window.
            search_variables.ToList().ForEach(i => i.ApplyModifier(context, ModifierTypes.BeforeSearch));

            // An empty or null query adds nothing. When both queries are given, the request
            // combines the content search and the metadata filter under the "and" conjunction.
            if (!string.IsNullOrEmpty(text_query))
            {
                text_query = ReplaceQueryPlaceholders(context, text_query, search_variables);
                context.LogDebugMessage(LogLevel.Debug, "Setting text query = " + text_query);
                search_request.Search = text_query;
                search_request.SearchContent = true;
            }

            if (!string.IsNullOrEmpty(metadata_query))
            {
                metadata_query = ReplaceQueryPlaceholders(context, metadata_query, search_variables);
                context.LogDebugMessage(LogLevel.Debug, "Parsing metadata query = " + metadata_query);

                // The query is parsed locally, then converted with the client's help into the
                // server's filter expression.
                var metadata_query_expression = MetadataQuery.QueryParser.Parse(metadata_query);

                var search_expression = await MetadataQuery.ExpressionConverter.Convert(objective_client, metadata_query_expression).ConfigureAwait(false);

                search_request.Filter = new Filter { Expression = search_expression };
                search_request.SearchMetadata = true;
            }

            context.LogDebugMessage(LogLevel.Debug, string.Format("Setting Max Results = {0}", max_results));
            search_request.MaxResults = max_results;

            // Call Search
            List<AdvancedSearchHit> results = (await objective_client.AdvancedSearch(search_request).ConfigureAwait(false)).Hits;

            // Each hit's Result is cast to Document, so every hit is expected to be a document.
            return results?.Select(hit => (Document)hit.Result).ToList();
        }

        /// <summary>
        /// Returns Error after three failed imports in a row and Cancel when the user cancels.
        /// Every other case returns Success, including a search with no results.
        /// </summary>
        public static async Task<ActionResult> ImportDocuments(IContext context, EcmHttpClient objective_client, string target_folder,
            string text_query, string metadata_query, int max_results, IEnumerable<SearchVariable> search_variables,
            IEnumerable<UpdateCatalogueFields> update_catalogue_fields_on_success, IEnumerable<UpdateCatalogueFields> update_catalogue_fields_on_error)
        {
            // The progress maximum starts at 100 and is replaced once the number of hits is known.
            using (var progress_item = context.ProgressItems.CreateItem("Importing from Objective", "Search for documents", 100, 0, context.OwnerWindow))
            {
                var search_results = await SearchForImportDocuments(context, objective_client, text_query, metadata_query, max_results, search_variables)
                    .ConfigureAwait(false);
                if (search_results?.Any() ?? false)
                {
                    context.LogDebugMessage(LogLevel.Debug, string.Format("Number of results = {0}", search_results.Count()));
                    // One step more than the hit count, so the bar never looks full until Complete
                    // is called. For example, with 5 hits the maximum is 6 and the last update
                    // sets 5.
                    progress_item.StatusMax = search_results.Count() + 1;

                    int download_errors = 0;
                    int result_index = 0;
                    // The loop stops at the end of the hits, after three consecutive failures, or
                    // when the user cancels between documents.
                    while (result_index < search_results.Count() && download_errors < 3 && !progress_item.UserCancelled)
                    {
                        progress_item.Update(string.Format("Downloading document {0} of {1}", result_index + 1, search_results.Count()), result_index + 1);

                        Document document_info = search_results.ElementAt(result_index);
                        DocumentVersion version_info = (DocumentVersion)document_info.LatestOpenableVersion;

                        // Import document
                        bool result = await ImportDocumentSearchResult(context, target_folder, objective_client, document_info, version_info, update_catalogue_fields_on_success, update_catalogue_fields_on_error, progress_item).ConfigureAwait(false);
                        // A success resets the counter, so only unbroken runs of failures count.
                        // For example, fail, fail, succeed, fail leaves 1.
                        download_errors = (result ? 0 : download_errors + 1);

                        // Next!
                        ++result_index;
                    }

                    // This is checked before cancellation, so error wins when both apply. Both
                    // early returns skip the after-search modifiers, which leaves the variables
                    // unchanged for the next run.
                    if (download_errors >= 3)
                    {
                        context.LogDebugMessage(LogLevel.Debug, "Failed to download several documents");
                        progress_item.Complete("Import documents failed");
                        return ActionResult.Error;
                    }
                    else if (progress_item.UserCancelled)
                    {
                        context.LogDebugMessage(LogLevel.Debug, "User cancelled import documents");
                        progress_item.Complete("Import documents cancelled");
                        return ActionResult.Cancel;
                    }
                }
                else
                    context.LogDebugMessage(LogLevel.Debug, "No results found");

                // A full page (for example 50 hits with max_results 50) may mean more matches
                // remain, so the variables keep their window and the next run searches it again. A
                // short page or a null result advances them.
                if (search_results == null || search_results.Count() < max_results)
                {
                    // Update results search variables
                    context.LogDebugMessage(LogLevel.Debug, "Applying after search modifiers to search variables");
                    search_variables.ToList().ForEach(i => i.ApplyModifier(context, ModifierTypes.AfterSearch));
                }
                else
                    context.LogDebugMessage(LogLevel.Debug, "Not updating search variables as more documents might be available");

                progress_item.Complete("Download completed");
                return ActionResult.Success;
            }
        }

        private static async Task<bool> ImportDocumentSearchResult(IContext context, string target_folder, EcmHttpClient objective_client, Document document_info, DocumentVersion version_info, IEnumerable<UpdateCatalogueFields> update_catalogue_fields_on_success, IEnumerable<UpdateCatalogueFields> update_catalogue_fields_on_error, IProgressItem progress_item)
        {
            context.LogDebugMessage(LogLevel.Debug, "Importing document: Id=" + document_info.Id + " Name='" + document_info.Name + "'");
            context.LogDebugMessage(LogLevel.Debug, string.Format("Current version: Id={0} Number={1} Label='{2}'", version_info.Id, version_info.Revision, version_info.VersionLabel));
                
            try
            {
                // Name the file "ID_VERSION_ID" and add the version extension, e.g. 286511_42286477.pdf
                string document_filename = document_info.Id + "_" + version_info.Id + "." + version_info.Extension.TrimStart('.');
                string file_path = FileSystemUtil.GenerateVersionedFilePath(Path.Combine(target_folder, document_filename), 0);

                context.LogDebugMessage(LogLevel.Debug, "Creating file stream '" + file_path + "'");
                // CreateNew throws if the file already exists. The outer catch logs that failure
                // and returns false without applying the error catalogue updates.
                using (var document_stream = new FileStream(file_path, FileMode.CreateNew, FileSystemRights.Read | FileSystemRights.Write | FileSystemRights.Delete, FileShare.None, DEFAULT_BUFFER_SIZE, FileOptions.None))
                {
                    try
                    {
                        // Download the document
                        await objective_client.DownloadDocument(document_info.Id, document_stream).ConfigureAwait(false);

                        // A cancel noticed after the download is thrown as an exception, so the
                        // inner catch deletes the partial file and applies the error catalogue
                        // updates before the loop sees UserCancelled.
                        if (progress_item.UserCancelled)
                            throw new OperationCanceledException();

                        // Apply settings to downloaded file
                        try
                        {
                            await HandleDownloadDocumentSuccess(context, objective_client, document_info, file_path, update_catalogue_fields_on_success).ConfigureAwait(false);
                            return true;
                        }
                        catch (Exception ex)
                        {
                            context.LogException(LogLevel.Error, ex);
                            // If the success handling fails, the downloaded file is marked for
                            // deletion but the error catalogue updates are not applied. The method
                            // then falls through and returns false.
                            FileSystemUtil.SetStreamToBeDeletedOnClose(context, document_stream);
                        }
                    }
                    catch (Exception ex)
                    {
                        context.LogException(LogLevel.Error, ex);
                        // Deletion happens when the using block disposes the stream, so the file
                        // is removed even though the error updates below run first.
                        FileSystemUtil.SetStreamToBeDeletedOnClose(context, document_stream);

                        await HandleDownloadDocumentFailure(context, objective_client, document_info, update_catalogue_fields_on_error).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Fatal, ex);
            }

            return false;
        }

        /// <summary>
        /// Writes the catalogue updates first, then re-fetches the document, so the XML shows the
        /// values as they stand after the update. Any exception propagates to the caller, which
        /// deletes the downloaded file.
        /// </summary>
        private static async Task HandleDownloadDocumentSuccess(IContext context, EcmHttpClient objective_client, Document document_info, string document_file_path, IEnumerable<UpdateCatalogueFields> update_catalogue_fields)
        {
            // Perform catalogue updates
            if (update_catalogue_fields?.Any() ?? false)
            {
                var merged_updates = await CatalogueFieldsHelper.MergeCatalogueUpdatesWithExistingValues(context, objective_client, update_catalogue_fields, document_info).ConfigureAwait(false);

                context.LogDebugMessage(LogLevel.Debug, "Applying catalogue values to document " + document_info.Id);
                await objective_client.UpdateDocumentCatalogueValues(document_info.Id, merged_updates).ConfigureAwait(false);
            }

            // Fields must be expanded here, or the XML's catalogues section would come out empty.
            var options = new GetDocumentOptions { Expand = new[] { "LatestOpenableVersion", "Fields" } };
            context.LogDebugMessage(LogLevel.Debug, "Fetching document info: Id=" + document_info.Id);
            Document document = await objective_client.GetDocument(document_info.Id, options).ConfigureAwait(false);

            // Create the XML file
            string xml_filename = Path.ChangeExtension(document_file_path, ".xml");
            // Path.ChangeExtension turns 286511_42286477.pdf into 286511_42286477.xml.
            // FileMode.Create overwrites any existing XML file with that name.
            using (var xml_stream = new FileStream(xml_filename, FileMode.Create, FileSystemRights.Read | FileSystemRights.Write | FileSystemRights.Delete, FileShare.None, DEFAULT_BUFFER_SIZE, FileOptions.None))
            {
                try
                {
                    context.LogDebugMessage(LogLevel.Debug, "Writing document metadata to XML '" + xml_filename + "'");
                    WriteDocumentFieldsToXml(context, document, xml_stream);
                }
                catch (Exception ex)
                {
                    context.LogException(LogLevel.Fatal, ex);
                    FileSystemUtil.SetStreamToBeDeletedOnClose(context, xml_stream);
                    // Rethrowing makes ImportDocumentSearchResult also delete the document file
                    // and report the import as failed.
                    throw;
                }
            }
        }

        /// <summary>
        /// Swallows and logs update errors, so a failed error update cannot escape from
        /// ImportDocumentSearchResult.
        /// </summary>
        private static async Task HandleDownloadDocumentFailure(IContext context, EcmHttpClient objective_client, Document document_info, IEnumerable<UpdateCatalogueFields> update_catalogue_fields)
        {
            // Perform catalogue updates on failure
            if (update_catalogue_fields?.Any() ?? false)
            {
                try
                {
                    var merged_updates = await CatalogueFieldsHelper.MergeCatalogueUpdatesWithExistingValues(context, objective_client, update_catalogue_fields, document_info).ConfigureAwait(false);

                    context.LogDebugMessage(LogLevel.Debug, "Updating metadata on failed document. Id=" + document_info.Id);
                    await objective_client.UpdateDocumentCatalogueValues(document_info.Id, merged_updates).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    context.LogException(LogLevel.Fatal, ex);
                }
            }
        }

        /// <summary>
        /// Writes a "document" root with version details, then one catalogue element per catalogue,
        /// each holding field elements. Only the first value of a multi-valued field is written,
        /// and the value is null when the field has none.
        /// </summary>
        internal static void WriteDocumentFieldsToXml(IContext context, Document document_info, FileStream file_stream)
        {
            var xml_document = new SimpleXmlDocument(context);
            var metadata_node = xml_document.CreateDefaultDocumentNode("document");

            metadata_node.AppendChildNodeWithText("id", document_info.Id);
            metadata_node.AppendChildNodeWithText("name", document_info.Name);

            DocumentVersion version = document_info.LatestOpenableVersion as DocumentVersion;
            metadata_node.AppendChildNodeWithText("version", version.Revision.ToString());
            metadata_node.AppendChildNodeWithText("versionId", version.Id);
            metadata_node.AppendChildNodeWithText("versionLabel", version.VersionLabel);
            metadata_node.AppendChildNodeWithText("status", version.State);
            metadata_node.AppendChildNodeWithText("fileType", version.Extension);
            metadata_node.AppendChildNodeWithText("fileSize", version.FileSize.ToString());

            var catalogues_node = metadata_node.AppendChildNode("catalogues");
            foreach (CatalogueValue catalogue in document_info.Fields.NonNull())
            {
                var catalogue_node = catalogues_node.AppendChildNode("catalogue");
                catalogue_node.AppendChildNodeWithText("id", catalogue.Catalogue.Id);

                var fields_node = catalogue_node.AppendChildNode("fields");
                foreach (FieldValue field in catalogue.FieldValues.NonNull())
                {
                    var field_node = fields_node.AppendChildNode("field");
                    field_node.AppendChildNodeWithText("id", field.Field.Id);
                    field_node.AppendChildNodeWithText("name", field.Field.GetName());
                    field_node.AppendChildNodeWithText("value", field.Values?.FirstOrDefault()?.Value);
                }
            }

            // The writer leaves the stream open, so the caller's using block still owns it and can
            // delete the file when it closes.
            using (TextWriter xml_file_writer = new StreamWriter(file_stream, Encoding.UTF8, DEFAULT_BUFFER_SIZE, true))
            {
                xml_document.Save(xml_file_writer, true);
            }
        }

        private static string ReplaceQueryPlaceholders(IContext context, string query_text, IEnumerable<SearchVariable> search_variables)
        {
            context.LogDebugMessage(LogLevel.Debug, "Replacing placeholders in query = '" + query_text + "'");
            // Matches any "<<...>>" text with no '>' inside it. For example, in "x > <<From>>"
            // only "<<From>>" is replaced.
            return System.Text.RegularExpressions.Regex.Replace(query_text.NonNull(), "<<[^>]+>>", match => GetQueryPlaceholderValue(context, search_variables, match.Value));
        }

        private static string GetQueryPlaceholderValue(IContext context, IEnumerable<SearchVariable> search_variables, string placeholder_text)
        {
            foreach (var variable in search_variables)
            {
                // The match ignores case. The first variable with a matching name wins, and
                // placeholders that match no variable are passed on to the context's own
                // placeholder replacement.
                if (string.Equals(placeholder_text, "<<" + variable.Name + ">>", StringComparison.CurrentCultureIgnoreCase))
                    return variable.Value;
            }

            return context.ReplacePlaceholders(placeholder_text);
        }
    }
}
