// Stand-in for the host SDK's core types (PriraTor.Connectors.Sdk.Core): logging, the action
// context, placeholders, dialogs and progress items. Only the members the connector calls.
using System;
using System.Windows.Forms;

namespace PriraTor.Connectors.Sdk.Core
{
    public enum LogLevel
    {
        UNDEFINED, DEBUG, LOW, MEDIUM, HIGH, FATAL,
        Trace, Debug, Warning, Error, Fatal
    }

    public interface ILogger
    {
        /// <summary>The message is a format string only when args are given.</summary>
        void LogDebugMessage(LogLevel level, string message, params object[] args);
    }

    [Flags]
    public enum DialogFilter
    {
        None = 0,
        Standard = 1
    }

    public class ReplacePlaceholderOptions
    {
        public bool IncludeSecurePlaceholders { get; set; }
    }

    public interface IProgressItem : IDisposable
    {
        int StatusMax { get; set; }
        bool UserCancelled { get; }
        void Update(string status, int value);
        void Complete(string status);
    }

    public interface IProgressItems
    {
        IProgressItem CreateItem(string title, string status, int max, int value, IWin32Window owner);
    }

    public interface IContext : ILogger
    {
        DialogFilter AcceptableDialogs { get; }
        IProgressItems ProgressItems { get; }
        IWin32Window OwnerWindow { get; }
        void LogUserErrorMessage(string message);
        void LogException(LogLevel level, Exception exception, bool show_user = true);
        string ReplacePlaceholders(string text, ReplacePlaceholderOptions options = null);
    }
}
