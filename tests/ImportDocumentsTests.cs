/*
 * Tests bulk import against the shared server fixture, both through the resolved
 * IJobImportDocuments job and by calling DocumentImporter.ImportDocuments directly, and also
 * covers query conversion and paged type-definition lookup. The Import helper always passes
 * success updates "general:imported:yes" and error updates "tracking:importError:download failed",
 * and blocks on the returned task. FieldValue reads catalogue values back from the server, so the
 * tests can check what an import wrote to the documents themselves and not only to disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using PriraTor.Connectors.ObjectiveWebTalkPlus.Client;
using PriraTor.Connectors.ObjectiveWebTalkPlus.Import;
using PriraTor.Connectors.ObjectiveWebTalkPlus.MetadataQuery;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Host;
using PriraTor.ObjectiveEcmApi;
using Xunit;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.Tests
{
    [Collection("server")]
    public class ImportDocumentsTests
    {
        private readonly ServerFixture _server;

        public ImportDocumentsTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Catalogues are flattened first; Single throws if the field is missing, appears twice or
        /// holds more than one value.
        /// </summary>
        private static string FieldValue(EcmHttpClient client, string document_id, string field_id)
            => client.GetDocumentCatalogueValues(document_id).GetAwaiter().GetResult()
                .SelectMany(c => c.FieldValues).Single(f => f.Field.Id == field_id).Values.Single().Value;

        /// <summary>
        /// Only CatalogueFields is returned and Success is not checked, so the texts passed here
        /// must be valid.
        /// </summary>
        private static List<UpdateCatalogueFields> Updates(Context context, string text)
            => CatalogueFieldsHelper.SplitCatalogueFields(context, text).CatalogueFields;

        /// <summary>
        /// Variables default to an empty list rather than null.
        /// </summary>
        private ActionResult Import(Context context, string folder, string text_query, int max_results, List<SearchVariable> variables = null)
            => DocumentImporter.ImportDocuments(context, Host.Client(_server, context), folder, text_query, null, max_results,
                variables ?? new List<SearchVariable>(), Updates(context, "general:imported:yes"), Updates(context, "tracking:importError:download failed")).GetAwaiter().GetResult();

        [Fact]
        public void JobImportsWhatTheQueriesFindAndSavesTheShiftedVariable()
        {
            var context = new Context();
            var connector = new Connector();
            var job = Host.Actions(connector, context).Resolve<IJobImportDocuments>();
            var settings = new Settings();
            job.SettingDefinitions(context, settings);
            settings["TextQuery"].Value = "deliver";
            // "<<FromDate>>" is filled from the search variable of that name.
            settings["MetadataQuery"].Value = "Modified after \"<<FromDate>>\" and Status equals Approved";
            // The variable is treated as a date: "+1D" moves 2026-02-15 to 2026-02-16, and
            // SaveOnCompletion writes that value back into this setting.
            settings["SearchVariables"].Value = "[{\"Name\":\"FromDate\",\"ValueType\":1,\"Value\":\"2026-02-15\",\"AfterSearchModifier\":\"+1D\",\"SaveOnCompletion\":true}]";
            // The catalogue part is empty, yet the "imported" field still ends up "yes" both in
            // the XML and on the server.
            settings["UpdateCatalogueFieldsOnSuccess"].Value = ":imported:yes";
            string folder = Host.TargetFolder();

            Assert.Equal(ActionResult.Success, job.ImportDocuments(context, Host.ConnectionSettings(connector, context, _server.Url), settings, folder));

            // Names are sorted so the check does not depend on the order Directory.GetFiles
            // returns; each hit yields a .txt and .xml pair.
            Assert.Equal(new[] { "1001_5001.txt", "1001_5001.xml", "1002_5002.txt", "1002_5002.xml" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
            var xml = XElement.Load(Path.Combine(folder, "1002_5002.xml"));
            Assert.Equal("yes", xml.Descendants("field").Single(f => (string)f.Element("id") == "imported").Element("value").Value);
            Assert.Equal("yes", FieldValue(Host.Client(_server, context), "1001", "imported"));
            Assert.Contains("\"Value\":\"2026-02-16\"", settings["SearchVariables"].Value);
        }

        [Fact]
        public void FailedDownloadGetsTheErrorUpdatesAndNoFiles()
        {
            var context = new Context();
            string folder = Host.TargetFolder();

            // One failed download still gives Success overall; the error updates land on document
            // 2001 and no file is kept.
            Assert.Equal(ActionResult.Success, Import(context, folder, "Broken scan A", 10));

            Assert.Empty(Directory.GetFiles(folder));
            Assert.Equal("download failed", FieldValue(Host.Client(_server, context), "2001", "importError"));
        }

        [Fact]
        public void ThreeFailuresInARowStopTheRun()
        {
            string folder = Host.TargetFolder();

            // The broader query hits several broken documents; three failures in a row make the
            // run return Error, with no files written.
            Assert.Equal(ActionResult.Error, Import(new Context(), folder, "Broken scan", 10));

            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void FullPageOfHitsLeavesTheVariablesUnchanged()
        {
            // With max_results 1 the page comes back full, and the AfterSearch modifier is not
            // applied, so Value stays at 2026-01-01.
            var variable = new SearchVariable { Name = "FromDate", ValueType = ValueTypes.Date, Value = "2026-01-01", AfterSearchModifier = "+1D" };

            Assert.Equal(ActionResult.Success, Import(new Context(), Host.TargetFolder(), "draft", 1, new List<SearchVariable> { variable }));

            Assert.Equal("2026-01-01", variable.Value);
        }

        [Fact]
        public async Task UnknownFieldOrOperatorIsReported()
        {
            var client = Host.Client(_server, new Context());

            // Conversion needs the client because field names and operators are checked against
            // the server: an unknown field and an operator not allowed for Status each raise their
            // own exception.
            await Assert.ThrowsAsync<SearchFieldNotFound>(() => ExpressionConverter.Convert(client, QueryParser.Parse("Colour equals red")));
            await Assert.ThrowsAsync<SearchOperatorNotFound>(() => ExpressionConverter.Convert(client, QueryParser.Parse("Status after \"2026-01-01\"")));
        }

        [Fact]
        public async Task TypeDefinitionsArePagedWithoutRepeats()
        {
            var client = Host.Client(_server, new Context());
            var options = new ListTypeDefinitionsOptions { Category = new[] { "OBJECT" } };
            // A page size of 2 forces several requests for the four object types; the checks prove
            // that paging neither drops nor repeats an entry.
            var types = await TypeDefinitions.GetObjectTypeDefinitions(client, options, 2);

            Assert.Equal(4, types.Select(t => t.Id).Distinct().Count());
            Assert.Equal(4, types.Count);
            // FindObjectTypeDefinition applies the predicate over the same paged listing.
            Assert.Equal("Folder", (await TypeDefinitions.FindObjectTypeDefinition(client, t => t.InternalName == "folder", options, 2)).Name);
        }
    }
}
