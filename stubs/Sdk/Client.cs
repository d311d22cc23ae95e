// Stand-in for the host SDK's connector contract (PriraTor.Connectors.Sdk.Client and .Actions):
// the interfaces the host calls, the settings it shows and the action descriptors it reads.
using System;
using System.Collections.Generic;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Client
{
    public enum ActionResult
    {
        Success,
        Error,
        UnexpectedError,
        Cancelled,
        Cancel
    }

    public enum ConnectorTextBoxValidations
    {
        None
    }

    public enum ConnectorEditModes
    {
        DropDownList
    }

    public interface ISetting
    {
        string Value { get; set; }
        bool Checked { get; set; }
        bool Visible { get; set; }
    }

    public interface ISettings
    {
        ISetting this[string name] { get; }
        void AddTextSetting(string name, string label, string description, ConnectorTextBoxValidations validation, string default_value, string group, string depends_on);
        void AddListSetting(string name, string label, string description, ConnectorEditModes edit_mode, string default_value, IEnumerable<string> items, string group, string depends_on);
        void AddPasswordSetting(string name, string label, string description, string default_value, string group, string depends_on);
        void AddCheckBoxSetting(string name, string label, string description, string checked_value, string unchecked_value, bool default_checked, string group, string depends_on);
    }

    public interface IConnectorActions
    {
        void RegsiterType<TInterface, TImplementation>(Func<TImplementation> factory) where TImplementation : TInterface;
    }

    public interface IConnector
    {
        string Id { get; }
        string Description { get; }
        string DisplayName { get; }
        string DocumentationPath { get; }
        void RegisterActions(IContext context, IConnectorActions actions);
        bool SettingDefinitions(IContext context, ISettings connection_settings);
        ActionResult Heartbeat(IContext context);
        ActionResult Load(IContext context);
        ActionResult Unload(IContext context);
    }
}

namespace PriraTor.Connectors.Sdk.Client.Actions
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ActionDescriptorAttribute : Attribute
    {
        public string Id { get; }
        public string Name { get; }

        public ActionDescriptorAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }
    }

    public enum DocumentReferenceTypes
    {
        GetDocument,
        GetFieldValue
    }

    public interface IDocumentReferenceCollection
    {
        void Add(string name, string label, string value, string display_value, string group, DocumentReferenceTypes type);
    }

    public interface IJobImportDocument
    {
        bool SettingDefinitions(IContext context, ISettings import_document_settings);
        ActionResult ImportDocument(IContext context, ISettings connection_settings, ISettings import_document_settings, IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder, out string returned_document_path, IDocumentReferenceCollection document_references);
    }

    public interface IJobImportDocuments
    {
        bool SettingDefinitions(IContext context, ISettings import_documents_settings);
        ActionResult ImportDocuments(IContext context, ISettings connection_settings, ISettings import_documents_settings, string target_folder);
    }

    public interface IRoutingImportDocuments
    {
        bool SettingDefinitions(IContext context, ISettings import_documents_settings);
        ActionResult ImportDocuments(IContext context, ISettings connection_settings, ISettings import_documents_settings, string target_folder);
    }
}
