/*
 * Lets the user pick one document in a search dialog and downloads its latest openable version
 * into the target folder. It also writes the document's fields to an XML file with the same base
 * name and records the document id, version id and revision as references. The API client comes
 * first from Connector.CreateApiClient, and any non-success result from it is returned unchanged.
 * The method returns Success, Cancelled when the dialog is not confirmed, or UnexpectedError after
 * logging.
 */
using PriraTor.Connectors.ObjectiveWebTalkPlus.Import;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.ObjectiveEcmApi;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.Client.Actions
{
	[ActionDescriptor("ImportDocument", "Import Document")]
	internal class JobImportDocumentProvider : IJobImportDocument
	{
		private readonly Connector _connector;

		private const string SEARCH_FORM_POSITION = "SearchFormPosition";

		public JobImportDocumentProvider(Connector connector)
		{
			// A null connector is rejected here, so every later call can use the connector without
			// checking it.
			_connector = connector ?? throw new ArgumentNullException(nameof(connector));
		}

		public ActionResult ImportDocument(IContext context, ISettings connection_settings, ISettings import_document_settings, IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder, out string returned_document_path, IDocumentReferenceCollection document_references)
		{
			// The out parameter must be set before any return; it stays empty unless the download
			// finishes.
			returned_document_path = "";

			try
			{
				ActionResult result = _connector.CreateApiClient(context, connection_settings, out EcmHttpClient objective_client, out string error_message);
				if (result != ActionResult.Success)
				{
					// Only UnexpectedError is logged; a Cancelled result from the login prompt is
					// passed back silently.
					if (result == ActionResult.UnexpectedError)
					{
						context.LogDebugMessage(LogLevel.Error, "Get or create session failed");
						context.LogUserErrorMessage($"Get or create session failed - {error_message}");
					}

					return result;
				}

				using (Forms.Search_Form f = new Forms.Search_Form())
				{
					// Fetched synchronously; the root type's name goes to the dialog twice, in the
					// exclusion array and as a separate argument.
					var rootTypeDef = TypeDefinitions.GetRootDocumentTypeDefinition(objective_client).GetAwaiter().GetResult();
					var typesToExclude = new[] { rootTypeDef.Name };

					// The hidden position setting from SettingDefinitions is passed to the dialog;
					// any result other than OK falls through to Cancelled.
					if (f.ShowDialog(context, import_document_settings[SEARCH_FORM_POSITION], typesToExclude, rootTypeDef.Name, objective_client, false, out IEnumerable<INamedObject> selectedObjects) == System.Windows.Forms.DialogResult.OK)
					{
						// Only the first selection is used. The `as` cast gives null for a
						// non-Document, and reading `.Id` then throws into the outer catch.
						string selectedDocumentId = (selectedObjects.First() as Document).Id;

						// Expanding these two properties means the version and field values used
						// below come back in this single call.
						GetDocumentOptions getDocOptions = new GetDocumentOptions()
						{
							Expand = new[] { "LatestOpenableVersion", "Fields" }
						};

						context.LogDebugMessage(LogLevel.Debug, $"Fetching document info: Id={selectedDocumentId}");

						var document = objective_client.GetDocument(selectedDocumentId, getDocOptions).GetAwaiter().GetResult();
						var documentVersion = document.LatestOpenableVersion as DocumentVersion;

						// The document name needs to be unique, so using the document Id and version Id in the filename
						string fileName = $"{document.Id}_{documentVersion.Id}.{documentVersion.Extension.TrimStart('.')}";

						// For document "D1", version "V2" and extension ".pdf", the name is
						// "D1_V2.pdf"; TrimStart stops a second dot when the extension already has
						// one.
						string fullPathToWriteTo = FileSystemUtil.GenerateVersionedFilePath(Path.Combine(target_folder, fileName), 0);
						context.LogDebugMessage(LogLevel.Debug, $"Creating file stream '{fullPathToWriteTo}'");

						// CreateNew throws if the path already exists, and FileShare.None keeps
						// other handles out while writing.
						using (FileStream file_stream = new FileStream(fullPathToWriteTo, FileMode.CreateNew, FileSystemRights.Read | FileSystemRights.Write | FileSystemRights.Delete, FileShare.None, 1024 * 4, FileOptions.None))
						{
							try
							{
								objective_client.DownloadDocument(document.Id, file_stream).GetAwaiter().GetResult();

								// Set before the XML step, so the path is still returned when
								// writing the XML later fails.
								returned_document_path = fullPathToWriteTo;

								// "D1_V2.pdf" gives "D1_V2.xml" beside it; FileMode.Create
								// overwrites an existing XML file.
								string xml_file_name = Path.ChangeExtension(fullPathToWriteTo, ".xml");

								using (FileStream xml_file_stream = new FileStream(xml_file_name, FileMode.Create, FileSystemRights.Read | FileSystemRights.Write | FileSystemRights.Delete, FileShare.None, 1024 * 4, FileOptions.None))
								{
									try
									{
										context.LogDebugMessage(LogLevel.Debug, $"Writing document metadata to XML '{xml_file_name}'");

										DocumentImporter.WriteDocumentFieldsToXml(context, document, xml_file_stream);

										document_references.Add("DocumentId", "Document Id", document.Id, document.Id, "", DocumentReferenceTypes.GetDocument);
										document_references.Add("VersionId", "Version Id", documentVersion.Id, documentVersion.Id, "", DocumentReferenceTypes.GetFieldValue);
										// A null Revision gives a null value here rather than an
										// error.
										document_references.Add("VersionNumber", "VersionNumber", documentVersion.Revision?.ToString(), documentVersion.Revision?.ToString(), "", DocumentReferenceTypes.GetFieldValue);

										return ActionResult.Success;
									}
									catch (Exception e)
									{
										context.LogException(LogLevel.Error, e, false);
										context.LogUserErrorMessage($"Unable to write XML info for document '{selectedDocumentId}' (Version {documentVersion.VersionLabel})");

										// Only the XML file is marked for deletion; the downloaded
										// document is kept.
										FileSystemUtil.SetStreamToBeDeletedOnClose(context, xml_file_stream);

										return ActionResult.UnexpectedError;
									}
								}
							}
							catch (Exception e)
							{
								context.LogException(LogLevel.Error, e, false);

								context.LogUserErrorMessage($"Unable to download document '{selectedDocumentId}' (version {documentVersion.VersionLabel})");

								// The partly written file is marked for deletion, and control
								// falls through to the UnexpectedError return below.
								FileSystemUtil.SetStreamToBeDeletedOnClose(context, file_stream);
							}
						}

						// Reached only after a failed download.
						return ActionResult.UnexpectedError;
					}
				}

				return ActionResult.Cancelled;
			}
			catch (Exception e)
			{
				// Catches failures from the type lookup, the dialog, the document fetch, file
				// creation and unsupported settings in CreateApiClient.
				context.LogException(LogLevel.Error, e, false);

				context.LogUserErrorMessage($"Import document error - {e.Message}");

				return ActionResult.UnexpectedError;
			}
		}

		/// <summary>
		/// The position setting is hidden, so it holds data for the search form and is not shown
		/// for editing.
		/// </summary>
		public bool SettingDefinitions(IContext context, ISettings import_document_settings)
		{
			import_document_settings.AddTextSetting(SEARCH_FORM_POSITION, "Search Form - Position", "", ConnectorTextBoxValidations.None, "", "", "");
			import_document_settings[SEARCH_FORM_POSITION].Visible = false;

			return true;
		}
	}
}
