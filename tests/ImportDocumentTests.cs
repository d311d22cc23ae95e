/*
 * Exercises the single-document import action against the shared server fixture, driving its
 * search dialog through a callback that sets and clicks the form's controls by name. The Import
 * helper builds a fresh Connector, resolves the action, lets it fill its setting definitions, then
 * calls ImportDocument with the fixture URL's connection settings and two empty string arrays. One
 * test picks the first "supply" hit and checks the content file, its XML metadata file, the
 * returned references and the saved dialog position; the other cancels and expects an empty
 * folder.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using PriraTor.Connectors.ObjectiveWebTalkPlus.Client;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Host;
using PriraTor.ObjectiveEcmApi;
using Xunit;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.Tests
{
    [Collection("server")]
    public class ImportDocumentTests
    {
        private readonly ServerFixture _server;

        public ImportDocumentTests(ServerFixture server)
        {
            _server = server;
        }

        private ActionResult Import(Context context, string target_folder, Settings action_settings, DocumentReferences references, out string path)
        {
            var connector = new Connector();
            var action = Host.Actions(connector, context).Resolve<IJobImportDocument>();
            // SettingDefinitions runs first so that action_settings holds the action's keys; the
            // first test later reads "SearchFormPosition" from the same object after the import.
            action.SettingDefinitions(context, action_settings);
            return action.ImportDocument(context, Host.ConnectionSettings(connector, context, _server.Url), action_settings, new string[0], new string[0], target_folder, out path, references);
        }

        [Fact]
        public void PickedDocumentIsDownloadedBesideItsMetadata()
        {
            var context = new Context();
            var action_settings = new Settings();
            var references = new DocumentReferences();
            string folder = Host.TargetFolder();
            string path;
            // The dialog callback is in force only inside this using block, so it covers only the
            // Import call.
            using (Host.OnDialog(form =>
            {
                // The type list must hold exactly these two TypeDefinition names, in this order.
                Assert.Equal(new[] { "Contract", "Invoice" }, ((ComboBox)form.Controls["TypeComboBox"]).Items.Cast<TypeDefinition>().Select(t => t.Name));
                form.Controls["SearchTextBox"].Text = "supply";
                ((Button)form.Controls["SearchButton"]).PerformClick();
                ((ListView)form.Controls["ResultsListView"]).Items[0].Selected = true;
                ((Button)form.Controls["OkButton"]).PerformClick();
            }))
            {
                Assert.Equal(ActionResult.Success, Import(context, folder, action_settings, references, out path));
            }

            // The file name joins the document id and version id, here 1001 and 5001, the same ids
            // returned in references.
            Assert.Equal(Path.Combine(folder, "1001_5001.txt"), path);
            Assert.StartsWith("This supply contract", File.ReadAllText(path));
            var xml = XElement.Load(Path.Combine(folder, "1001_5001.xml"));
            Assert.Equal("Supply contract", (string)xml.Element("name"));
            Assert.Equal("3", (string)xml.Element("version"));
            Assert.Equal("Approved", (string)xml.Element("catalogues").Element("catalogue").Element("fields").Element("field").Element("value"));
            Assert.Equal("1001", references.Values["DocumentId"]);
            Assert.Equal("5001", references.Values["VersionId"]);
            Assert.Equal("3", references.Values["VersionNumber"]);
            // The position is stored as two comma-separated integers that may be negative, such as
            // "-8,120".
            Assert.Matches(@"^-?\d+,-?\d+$", action_settings["SearchFormPosition"].Value);
        }

        [Fact]
        public void CancelledSearchWritesNothing()
        {
            string folder = Host.TargetFolder();
            using (Host.OnDialog(form => ((Button)form.Controls["CancelButton"]).PerformClick()))
            {
                Assert.Equal(ActionResult.Cancelled, Import(new Context(), folder, new Settings(), new DocumentReferences(), out string _));
            }
            // A Cancelled result must leave no file behind in the target folder.
            Assert.Empty(Directory.GetFiles(folder));
        }
    }
}
