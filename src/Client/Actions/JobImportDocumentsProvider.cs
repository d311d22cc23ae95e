/*
 * Defines the settings for importing the documents that a text and metadata query finds, and runs
 * that import for both the job and the routing action. A run gets an API client from the
 * connector, parses the two catalogue-field update settings, and then passes copies of the saved
 * search variables to DocumentImporter. Only after a successful import are the values of variables
 * marked SaveOnCompletion copied back and the SearchVariables setting rewritten as JSON. Failures
 * during a run end as an ActionResult, not an exception.
 */
using PriraTor.Connectors.ObjectiveWebTalkPlus.Import;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.ObjectiveEcmApi;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.Client.Actions
{
	/// <summary>
	/// Imports every document that the text and/or metadata query finds; a job and a routing
	/// action do the same work.
	/// </summary>
	[ActionDescriptor("ImportDocuments", "Import Documents")]
	internal class JobImportDocumentsProvider : IJobImportDocuments, IRoutingImportDocuments
	{
		private readonly Connector _connector;

		/// <summary>
		/// ImportDocuments reads each setting by these names, so they must stay equal to the names
		/// SettingDefinitions adds.
		/// </summary>
		private const string TEXT_QUERY = "TextQuery";
		private const string METADATA_QUERY = "MetadataQuery";
		private const string MAX_RESULTS = "MaxResults";
		private const string SEARCH_VARIABLES = "SearchVariables";
		private const string UPDATE_CATALOGUE_FIELDS_ON_SUCCESS = "UpdateCatalogueFieldsOnSuccess";
		private const string UPDATE_CATALOGUE_FIELDS_ON_ERROR = "UpdateCatalogueFieldsOnError";

		/// <summary>
		/// One serializer for List&lt;SearchVariable&gt; does both reading and writing, so the JSON
		/// written back has the same shape as the JSON read.
		/// </summary>
		private static readonly DataContractJsonSerializer SEARCH_VARIABLES_SERIALIZER = new DataContractJsonSerializer(typeof(List<SearchVariable>));

		public JobImportDocumentsProvider(Connector connector)
		{
			_connector = connector ?? throw new ArgumentNullException(nameof(connector));
		}

		public bool SettingDefinitions(IContext context, ISettings import_documents_settings)
		{
			import_documents_settings.AddTextSetting(TEXT_QUERY, "Text Query", "Text to find in the document names and content; <<name>> search variables are replaced", ConnectorTextBoxValidations.None, "", "", "");
			import_documents_settings.AddTextSetting(METADATA_QUERY, "Metadata Query", "Conditions 'field operator value' joined by and/or, e.g. Modified after \"<<FromDate>>\" and Status equals Approved", ConnectorTextBoxValidations.None, "", "", "");
			// MaxResults is a text setting parsed with int.Parse at run time; a value that is not
			// a whole number throws, and the run ends as UnexpectedError.
			import_documents_settings.AddTextSetting(MAX_RESULTS, "Max Results", "The most documents to import in one run", ConnectorTextBoxValidations.None, "100", "", "");
			// The default "[]" reads as an empty list of search variables.
			import_documents_settings.AddTextSetting(SEARCH_VARIABLES, "Search Variables", "The search variables, as JSON", ConnectorTextBoxValidations.None, "[]", "", "");
			import_documents_settings.AddTextSetting(UPDATE_CATALOGUE_FIELDS_ON_SUCCESS, "Update Catalogue Fields on Success", "catalogue:field:value|...", ConnectorTextBoxValidations.None, "", "", "");
			import_documents_settings.AddTextSetting(UPDATE_CATALOGUE_FIELDS_ON_ERROR, "Update Catalogue Fields on Error", "catalogue:field:value|...", ConnectorTextBoxValidations.None, "", "", "");

			return true;
		}

		public ActionResult ImportDocuments(IContext context, ISettings connection_settings, ISettings import_documents_settings, string target_folder)
		{
			try
			{
				ActionResult result = _connector.CreateApiClient(context, connection_settings, out EcmHttpClient objective_client, out string error_message);
				if (result != ActionResult.Success)
				{
					// Only an UnexpectedError is logged here; any other failure result is returned
					// without a message from this method.
					if (result == ActionResult.UnexpectedError)
					{
						context.LogDebugMessage(LogLevel.Error, "Get or create session failed");
						context.LogUserErrorMessage($"Get or create session failed - {error_message}");
					}

					return result;
				}

				var update_on_success = CatalogueFieldsHelper.SplitCatalogueFields(context, import_documents_settings[UPDATE_CATALOGUE_FIELDS_ON_SUCCESS].Value);
				var update_on_error = CatalogueFieldsHelper.SplitCatalogueFields(context, import_documents_settings[UPDATE_CATALOGUE_FIELDS_ON_ERROR].Value);
				// The success split is checked first, so when both fail only its error message is
				// shown.
				var failed_split = new[] { update_on_success, update_on_error }.FirstOrDefault(s => !s.Success);
				if (failed_split != null)
				{
					context.LogUserErrorMessage(failed_split.ErrorMessage);
					return ActionResult.Error;
				}

				// The import shifts copies of the variables; only those marked SaveOnCompletion are
				// written back, and only after a successful run.
				ISetting search_variables_setting = import_documents_settings[SEARCH_VARIABLES];
				List<SearchVariable> saved_variables = ReadSearchVariables(search_variables_setting.Value);
				// The write-back below pairs saved and working variables by index, so the copies
				// must keep the saved order.
				List<SearchVariable> search_variables = saved_variables.Select(v => v.Clone()).ToList();

				// The async import is waited on synchronously, so the action returns only when the
				// import completes.
				result = DocumentImporter.ImportDocuments(context, objective_client, target_folder,
					import_documents_settings[TEXT_QUERY].Value, import_documents_settings[METADATA_QUERY].Value,
					int.Parse(import_documents_settings[MAX_RESULTS].Value), search_variables,
					update_on_success.CatalogueFields, update_on_error.CatalogueFields).GetAwaiter().GetResult();

				// After a failed run the setting keeps its old JSON, so the next run starts from
				// the same values; variables without SaveOnCompletion keep their saved value even
				// on success.
				if (result == ActionResult.Success)
				{
					for (int i = 0; i < saved_variables.Count; i++)
					{
						if (saved_variables[i].SaveOnCompletion)
							saved_variables[i].Value = search_variables[i].Value;
					}

					search_variables_setting.Value = WriteSearchVariables(saved_variables);
				}

				return result;
			}
			catch (Exception e)
			{
				// Any exception is logged and reported to the user as UnexpectedError, including a
				// bad MaxResults value or malformed search-variable JSON.
				context.LogException(LogLevel.Error, e, false);

				context.LogUserErrorMessage($"Import documents error - {e.Message}");

				return ActionResult.UnexpectedError;
			}
		}

		private static List<SearchVariable> ReadSearchVariables(string value)
		{
			// A blank setting reads as no variables; text that is not valid JSON for the list
			// makes ReadObject throw.
			if (string.IsNullOrWhiteSpace(value))
				return new List<SearchVariable>();

			using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(value)))
			{
				return (List<SearchVariable>)SEARCH_VARIABLES_SERIALIZER.ReadObject(stream);
			}
		}

		private static string WriteSearchVariables(List<SearchVariable> search_variables)
		{
			using (var stream = new MemoryStream())
			{
				SEARCH_VARIABLES_SERIALIZER.WriteObject(stream, search_variables);
				// The serializer writes UTF-8, which is decoded here to give the JSON text stored
				// in the setting.
				return Encoding.UTF8.GetString(stream.ToArray());
			}
		}
	}
}
