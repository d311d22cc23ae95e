using System;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;
using PriraTor.Connectors.ObjectiveWebTalkPlus.Client;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Host;
using PriraTor.ObjectiveEcmApi;
using Xunit;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.Tests
{
    /// <summary>
    /// Joining the "server" collection makes xUnit pass the one shared ServerFixture to the
    /// constructor. xUnit also runs this class's tests one after another with the other classes of
    /// that collection, so they share a single server process.
    /// </summary>
    [Collection("server")]
    public class ConnectionTests
    {
        private readonly ServerFixture _server;

        public ConnectionTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Blocks on the async lookup so a test can assert on its result or its exception directly.
        /// In the tests below, a refused sign-in or certificate is expected to show up as an
        /// exception from this call.
        /// </summary>
        private static string RootTypeName(EcmHttpClient client)
            => TypeDefinitions.GetRootDocumentTypeDefinition(client).GetAwaiter().GetResult().Name;

        [Fact]
        public void BasicSettingsSignInOnTheServer()
        {
            var context = new Context();
            var connector = new Connector();
            var settings = Host.ConnectionSettings(connector, context, _server.Url);

            Assert.Equal(ActionResult.Success, connector.CreateApiClient(context, settings, out EcmHttpClient client, out string _));
            Assert.Equal("Document", RootTypeName(client));
        }

        [Fact]
        public void WindowsCredentialsAnswerTheChallengeAndSingleSignOnIsRefused()
        {
            var context = new Context();
            var connector = new Connector();
            var settings = Host.ConnectionSettings(connector, context, _server.Url, "bob", "windows");
            settings["AuthenticationType"].Value = "Windows";
            settings["Domain"].Value = "CORP";

            connector.CreateApiClient(context, settings, out EcmHttpClient client, out string _);
            Assert.Equal("Document", RootTypeName(client));

            // With single sign-on the settings' user name and password are not expected to be
            // sent, so the server answers 401. The test wants that status in the
            // HttpRequestException's message.
            settings["AuthenticationType"].Value = "Windows (Single Sign-On)";
            connector.CreateApiClient(context, settings, out client, out string _);
            Assert.Contains("401", Assert.Throws<HttpRequestException>(() => RootTypeName(client)).Message);
        }

        [Fact]
        public void SelfSignedCertificateIsRefusedUnlessIgnored()
        {
            var context = new Context();
            var connector = new Connector();
            var settings = Host.ConnectionSettings(connector, context, _server.Url);
            // The server's certificate is self-signed and made at its start, so with this off
            // validation must fail. The "MEDIUM:" prefix comes from Context.LogDebugMessage
            // printing the level's name, so the connector must log at LogLevel.MEDIUM rather than
            // Warning.
            settings["IgnoreSslCertificateErrors"].Checked = false;

            connector.CreateApiClient(context, settings, out EcmHttpClient client, out string _);
            Assert.ThrowsAny<Exception>(() => RootTypeName(client));
            Assert.Contains(context.Messages, m => m.StartsWith("MEDIUM: SSL certificate validation failed"));
        }

        [Fact]
        public void RoutingCannotPromptForABlankUserName()
        {
            // DialogFilter.None tells the connector that no dialog may be shown. A blank user name
            // that would need a prompt must therefore end in an error instead.
            var context = new Context { AcceptableDialogs = DialogFilter.None };
            var connector = new Connector();
            var routing = Host.Actions(connector, context).Resolve<IRoutingImportDocuments>();
            var action_settings = new Settings();
            // Fills the action's settings with their defaults; ImportDocuments reads them by name,
            // and the Settings indexer throws KeyNotFoundException for a name that was never
            // added.
            routing.SettingDefinitions(context, action_settings);

            // Only the user name is blanked; the password keeps the helper's default "secret".
            var result = routing.ImportDocuments(context, Host.ConnectionSettings(connector, context, _server.Url, ""), action_settings, Host.TargetFolder());

            Assert.Equal(ActionResult.UnexpectedError, result);
            Assert.Contains("User error: Get or create session failed - Cannot prompt for credentials in the current context", context.Messages);
        }

        [Fact]
        public void WrongPasswordIsTheActionsError()
        {
            var context = new Context();
            var connector = new Connector();
            var job = Host.Actions(connector, context).Resolve<IJobImportDocuments>();
            var action_settings = new Settings();
            job.SettingDefinitions(context, action_settings);
            // The Settings indexer throws unless SettingDefinitions defined "TextQuery", so this
            // also checks that the job declares that setting.
            action_settings["TextQuery"].Value = "contract";

            var result = job.ImportDocuments(context, Host.ConnectionSettings(connector, context, _server.Url, "alice", "wrong"), action_settings, Host.TargetFolder());

            Assert.Equal(ActionResult.UnexpectedError, result);
            // The "User error: " prefix is added by Context.LogUserErrorMessage; the 401 must come
            // through inside the action's own error text.
            Assert.Contains(context.Messages, m => m.StartsWith("User error: Import documents error") && m.Contains("401"));
        }

        [Fact]
        public void LoginPromptIsShownOnceAndReused()
        {
            var context = new Context();
            var connector = new Connector();
            // Blank user name and password make the connector prompt, which OnDialog answers.
            var settings = Host.ConnectionSettings(connector, context, _server.Url, "", "");
            EcmHttpClient first, second;
            int prompts = 0;
            // The handler looks controls up by name, and Controls[name] gives null for an unknown
            // name. So these names must match the login form's, or the handler throws.
            using (Host.OnDialog(form =>
            {
                prompts++;
                form.Controls["UserNameTextBox"].Text = "alice";
                form.Controls["PasswordTextBox"].Text = "secret";
                ((Button)form.Controls["OkButton"]).PerformClick();
            }))
            {
                connector.CreateApiClient(context, settings, out first, out string _);
                // A single prompt over both calls proves that the credentials entered for the
                // first client are kept on the connector and reused by the second.
                Assert.Equal(ActionResult.Success, connector.CreateApiClient(context, settings, out second, out string _));
            }

            Assert.Equal(1, prompts);
            Assert.Equal("Document", RootTypeName(first));
            Assert.Equal("Document", RootTypeName(second));
        }
    }
}
