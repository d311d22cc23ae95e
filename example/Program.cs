// Example host: does the capture host's part and no more. It loads the connector's assembly,
// creates its IConnector by reflection, defines and fills the settings from a settings file
// (Name=Value lines, and <<Name>>=value lines for the context's placeholders), runs one action
// into a target folder, prints the result, and writes the settings back to the file.
// Usage: ConnectorHost.exe import-document|import-documents|routing-import-documents SETTINGS_FILE TARGET_FOLDER
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Host;

namespace ConnectorHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: ConnectorHost.exe import-document|import-documents|routing-import-documents SETTINGS_FILE TARGET_FOLDER");
                return 2;
            }

            // Arguments are positional: the action name, the settings file and the target folder,
            // which is created with any missing parents when it does not exist.
            string action_name = args[0], settings_file = args[1], target_folder = args[2];
            Directory.CreateDirectory(target_folder);

            // The connector assembly is looked for beside the host executable, not in the current
            // directory.
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PriraTor.Connectors.ObjectiveWebTalkPlus.dll"));
            // Interfaces count as abstract, so only a concrete IConnector is taken; with none
            // First throws, and with several the first one GetTypes returns wins.
            Type connector_type = assembly.GetTypes().First(t => typeof(IConnector).IsAssignableFrom(t) && !t.IsAbstract);
            var connector = (IConnector)Activator.CreateInstance(connector_type);

            // Interactive actions may show dialogs; routing runs unattended.
            var context = new Context { AcceptableDialogs = action_name == "routing-import-documents" ? DialogFilter.None : DialogFilter.Standard };
            Console.WriteLine($"Loading {connector.DisplayName}: {connector.Load(context)}");

            var connection_settings = new Settings();
            // Settings are defined before the file is read, so a value in the file replaces the
            // connector's default.
            connector.SettingDefinitions(context, connection_settings);
            var actions = new ActionRegistry();
            connector.RegisterActions(context, actions);

            var action_settings = new Settings();
            var references = new DocumentReferences();
            // The action is resolved and its settings defined now, but run is called only after
            // the file's values have been applied.
            Func<ActionResult> run;
            switch (action_name)
            {
                case "import-document":
                    var import_document = actions.Resolve<IJobImportDocument>();
                    import_document.SettingDefinitions(context, action_settings);
                    run = () =>
                    {
                        // No files to import or delete are passed; the returned path is printed,
                        // and any references the action adds are listed after the run.
                        ActionResult result = import_document.ImportDocument(context, connection_settings, action_settings, new string[0], new string[0], target_folder, out string path, references);
                        Console.WriteLine($"Document: {path}");
                        return result;
                    };
                    break;
                case "import-documents":
                    var job = actions.Resolve<IJobImportDocuments>();
                    job.SettingDefinitions(context, action_settings);
                    run = () => job.ImportDocuments(context, connection_settings, action_settings, target_folder);
                    break;
                case "routing-import-documents":
                    var routing = actions.Resolve<IRoutingImportDocuments>();
                    routing.SettingDefinitions(context, action_settings);
                    run = () => routing.ImportDocuments(context, connection_settings, action_settings, target_folder);
                    break;
                default:
                    Console.Error.WriteLine($"Unknown action '{action_name}'");
                    return 2;
            }

            List<string> lines = File.ReadAllLines(settings_file).ToList();
            // Both settings collections go into one dictionary, so a name defined by both the
            // connection and the action makes ToDictionary throw.
            var settings = connection_settings.Items.Concat(action_settings.Items).ToDictionary(s => s.Key, s => s.Value);
            // Lines with no '=' such as blank lines are skipped; a name given on two lines takes
            // the value of the last one.
            foreach (string line in lines.Where(l => NameOf(l) != null))
            {
                // The value is everything after the first '=': "MaxResults=50" gives name
                // MaxResults and value 50, and "A=b=c" gives value b=c.
                string name = NameOf(line), value = line.Substring(name.Length + 1);
                // "<<FromDate>>=x" sets placeholder FromDate to x; names that are neither
                // placeholders nor defined settings are ignored.
                if (name.StartsWith("<<") && name.EndsWith(">>"))
                    context.Placeholders[name.Substring(2, name.Length - 4)] = value;
                else if (settings.ContainsKey(name))
                    settings[name].Value = value;
            }

            ActionResult action_result = run();
            Console.WriteLine($"Result: {action_result}");
            foreach (var reference in references.Values)
                Console.WriteLine($"Reference {reference.Key} = {reference.Value}");

            // Settings the action changed (saved search variables, the search form's position)
            // are written back in place; settings the file lacked are added at its end.
            var names_in_file = new HashSet<string>(lines.Select(NameOf).Where(n => n != null));
            // Every line naming a defined setting is replaced by that setting's current value;
            // placeholder lines and unknown lines are kept unchanged.
            lines = lines.Select(line => NameOf(line) is string name && settings.ContainsKey(name) ? name + "=" + settings[name].Value : line).ToList();
            lines.AddRange(settings.Where(s => !names_in_file.Contains(s.Key)).Select(s => s.Key + "=" + s.Value.Value));
            // The file is rewritten whatever the action's result.
            File.WriteAllLines(settings_file, lines);

            Console.WriteLine($"Unloading: {connector.Unload(context)}");
            // Exit code 0 means Success, 1 means any other result, and 2 means a usage error or an
            // unknown action.
            return action_result == ActionResult.Success ? 0 : 1;
        }

        /// <summary>
        /// Returns the text before the first '=', or null for a line without one; "=x" gives an
        /// empty name.
        /// </summary>
        private static string NameOf(string line) => line.Contains('=') ? line.Substring(0, line.IndexOf('=')) : null;
    }
}
