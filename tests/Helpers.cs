/*
 * Holds the tests' shared setup. ServerFixture finds the built ObjectiveServer.dll, starts it with
 * dotnet on a free loopback port, waits until it accepts TCP connections, and kills it when
 * disposed. ServerCollection gives one such fixture to every class in the "server" collection.
 * Host builds connection settings, clients, action registries and fresh target folders for the
 * tests, and answers dialogs on their behalf.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using PriraTor.Connectors.ObjectiveWebTalkPlus.Client;
using PriraTor.Connectors.Sdk.Host;
using PriraTor.ObjectiveEcmApi;
using Xunit;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.Tests
{
    /// <summary>
    /// Starts the server stand-in (built by `dotnet build stubs/Server`) on a free loopback port
    /// for the tests of the "server" collection, and stops it afterwards.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        private readonly Process _server;

        public string Url { get; }

        public ServerFixture()
        {
            // Walks up from the test output folder, one parent at a time, to the first folder that
            // holds "stubs".
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
            // First throws InvalidOperationException when the server has not been built. When
            // several builds exist under bin, whichever file the search finds first is used.
            string server_dll = Directory.GetFiles(Path.Combine(root, "stubs", "Server", "bin"), "ObjectiveServer.dll", SearchOption.AllDirectories).First();

            // Binding port 0 lets the system pick a free port. The listener is then stopped so the
            // server can bind that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{server_dll}\" --Port {port}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Standard output is redirected and drained with an empty handler. Without reading it,
            // a full pipe buffer could block the child process.
            _server.OutputDataReceived += (sender, e) => { };
            _server.BeginOutputReadLine();
            Url = $"https://127.0.0.1:{port}/";

            // Polls every 100 ms until a TCP connection succeeds. Once tries reaches 300 (about 30
            // seconds), the filter no longer matches and the SocketException escapes the
            // constructor.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) break;
                }
                catch (SocketException) when (tries < 300)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // Kill, then WaitForExit, so the process has ended before the fixture is done.
            _server.Kill();
            _server.WaitForExit();
        }
    }

    /// <summary>
    /// ICollectionFixture makes xUnit create one ServerFixture for the whole collection and dispose
    /// it after the collection's last test.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }

    internal static class Host
    {
        /// <summary>
        /// Lets the connector define its own settings first, then overrides four of them. The
        /// indexer throws if the connector defined none of these names. Checked stores whatever
        /// checked value the connector passed to AddCheckBoxSetting, and true lets the server's
        /// self-signed certificate through.
        /// </summary>
        public static Settings ConnectionSettings(Connector connector, Context context, string url, string user_name = "alice", string password = "secret")
        {
            var settings = new Settings();
            connector.SettingDefinitions(context, settings);
            settings["ServerUrl"].Value = url;
            settings["Username"].Value = user_name;
            settings["Password"].Value = password;
            settings["IgnoreSslCertificateErrors"].Checked = true;
            return settings;
        }

        public static EcmHttpClient Client(ServerFixture server, Context context)
        {
            var connector = new Connector();
            // The ActionResult is discarded, so a failed creation gives back whatever the out
            // parameter holds.
            connector.CreateApiClient(context, ConnectionSettings(connector, context, server.Url), out EcmHttpClient client, out string _);
            return client;
        }

        public static ActionRegistry Actions(Connector connector, Context context)
        {
            var actions = new ActionRegistry();
            connector.RegisterActions(context, actions);
            return actions;
        }

        public static string TargetFolder()
        {
            // A new GUID folder under the temp path per call, so runs do not see each other's
            // files; nothing here deletes it.
            string folder = Path.Combine(Path.GetTempPath(), "owtp-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Runs act on each dialog that opens, on the dialog's own thread, once it is shown, until
        /// the result is disposed.
        /// </summary>
        public static IDisposable OnDialog(Action<Form> act)
        {
            Form last = null;
            // Idle fires each time the message queue empties, often many times per dialog. `last`
            // keeps act from running twice on the same form, while a later, different dialog is
            // still handled.
            EventHandler handler = (sender, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                if (form == null || form == last)
                    return;
                last = form;
                act(form);
            };
            Application.Idle += handler;
            // Disposing the returned Subscription unhooks the handler; until then every new
            // visible form is acted on.
            return new Subscription(() => Application.Idle -= handler);
        }

        private sealed class Subscription : IDisposable
        {
            private readonly Action _dispose;

            public Subscription(Action dispose) => _dispose = dispose;

            public void Dispose() => _dispose();
        }
    }
}
