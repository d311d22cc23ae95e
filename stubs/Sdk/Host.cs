// Stand-in for the capture host's side of the SDK: the settings it keeps, the context it hands to
// an action (console log, placeholder table, acceptable dialogs, console progress), the document
// references it collects and the registry that resolves the connector's actions.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Host
{
    public class Setting : ISetting
    {
        public string CheckedValue { get; set; } = "true";
        public string UncheckedValue { get; set; } = "false";
        public string Value { get; set; }
        public bool Visible { get; set; } = true;

        public bool Checked
        {
            get => Value == CheckedValue;
            set => Value = value ? CheckedValue : UncheckedValue;
        }
    }

    public class Settings : ISettings
    {
        public Dictionary<string, Setting> Items { get; } = new Dictionary<string, Setting>();

        public ISetting this[string name] => Items[name];

        public void AddTextSetting(string name, string label, string description, ConnectorTextBoxValidations validation, string default_value, string group, string depends_on)
            => Items[name] = new Setting { Value = default_value };

        public void AddListSetting(string name, string label, string description, ConnectorEditModes edit_mode, string default_value, IEnumerable<string> items, string group, string depends_on)
            => Items[name] = new Setting { Value = default_value };

        public void AddPasswordSetting(string name, string label, string description, string default_value, string group, string depends_on)
            => Items[name] = new Setting { Value = default_value };

        public void AddCheckBoxSetting(string name, string label, string description, string checked_value, string unchecked_value, bool default_checked, string group, string depends_on)
            => Items[name] = new Setting { CheckedValue = checked_value, UncheckedValue = unchecked_value, Value = default_checked ? checked_value : unchecked_value };
    }

    public class ProgressItem : IProgressItem
    {
        private readonly ProgressItems _owner;

        internal ProgressItem(ProgressItems owner, int max)
        {
            _owner = owner;
            StatusMax = max;
        }

        public int StatusMax { get; set; }
        public bool UserCancelled => _owner.UserCancelled;
        public void Update(string status, int value) => Console.WriteLine($"[{value}/{StatusMax}] {status}");
        public void Complete(string status) => Console.WriteLine(status);
        public void Dispose() { }
    }

    public class ProgressItems : IProgressItems
    {
        /// <summary>What every item reports as the user's cancel.</summary>
        public bool UserCancelled { get; set; }

        public IProgressItem CreateItem(string title, string status, int max, int value, IWin32Window owner)
        {
            Console.WriteLine($"{title}: {status}");
            return new ProgressItem(this, max);
        }
    }

    public class Context : IContext
    {
        public DialogFilter AcceptableDialogs { get; set; } = DialogFilter.Standard;
        public ProgressItems Progress { get; } = new ProgressItems();
        public IProgressItems ProgressItems => Progress;
        public IWin32Window OwnerWindow => null;
        public Dictionary<string, string> Placeholders { get; } = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
        public List<string> Messages { get; } = new List<string>();

        private void Write(string message)
        {
            Messages.Add(message);
            Console.WriteLine(message);
        }

        public void LogDebugMessage(LogLevel level, string message, params object[] args)
            => Write($"{level}: {(args.Length > 0 ? string.Format(message, args) : message)}");

        public void LogUserErrorMessage(string message) => Write("User error: " + message);

        public void LogException(LogLevel level, Exception exception, bool show_user = true)
        {
            Write($"{level}: {exception}");
            if (show_user)
                LogUserErrorMessage(exception.Message);
        }

        public string ReplacePlaceholders(string text, ReplacePlaceholderOptions options = null)
            => Regex.Replace(text ?? "", "<<[^>]+>>", m => Placeholders.TryGetValue(m.Value.Substring(2, m.Value.Length - 4), out string value) ? value : m.Value);
    }

    public class DocumentReferences : IDocumentReferenceCollection
    {
        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>();

        public void Add(string name, string label, string value, string display_value, string group, DocumentReferenceTypes type)
            => Values[name] = value;
    }

    public class ActionRegistry : IConnectorActions
    {
        private readonly Dictionary<Type, Func<object>> _factories = new Dictionary<Type, Func<object>>();

        public void RegsiterType<TInterface, TImplementation>(Func<TImplementation> factory) where TImplementation : TInterface
            => _factories[typeof(TInterface)] = () => factory();

        public T Resolve<T>() => (T)_factories[typeof(T)]();
    }
}
