/*
 * Describes the connector and registers its three action providers. It also defines the connection
 * settings and turns them into an API client. CreateApiClient reads those settings and resolves
 * placeholders. For Basic authentication with an empty user name, it prompts for credentials and
 * caches them in instance fields, so later calls on the same connector reuse them. Heartbeat, Load
 * and Unload return Success without doing any work.
 */
using PriraTor.Connectors.ObjectiveWebTalkPlus.Logging;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.ObjectiveEcmApi;
using System;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.Client
{
	internal class Connector : IConnector
	{
		public string Id { get; } = "Objective.WebTalkPlus";
		public string Description { get; } = "Objective WebTalk+";
		public string DisplayName { get; } = "Objective WebTalk+";

		private const string SERVER_URL = "ServerUrl";

		private const string AUTH_TYPE = "AuthenticationType";
		private const string DOMAIN = "Domain";
		private const string USERNAME = "Username";
		private const string PASSWORD = "Password";

		private const string IGNORE_SSL_CERT_ERRORS = "IgnoreSslCertificateErrors";

		/// <summary>
		/// Gives the drop-down order; each entry must match a case in
		/// GetAuthenticationTypeFromName, or choosing it throws.
		/// </summary>
		private static readonly string[] AUTH_TYPES = new[]
		{
			BASIC,
			WINDOWS,
			WINDOWS_PASSTHROUGH
		};

		private const string BASIC = "Basic";
		private const string WINDOWS = "Windows";
		private const string WINDOWS_PASSTHROUGH = "Windows (Single Sign-On)";

		/// <summary>
		/// Filled only by the login dialog and shared by every provider built by RegisterActions,
		/// since each one receives this instance.
		/// </summary>
		private string _currentUserName;
		private string _currentPassword;

		public string DocumentationPath { get; }

		public void RegisterActions(IContext context, IConnectorActions actions)
		{
			// Each factory builds a new provider bound to this connector; two interfaces map to
			// JobImportDocumentsProvider.
			actions.RegsiterType<IJobImportDocument, Actions.JobImportDocumentProvider>(() => new Actions.JobImportDocumentProvider(this));
			actions.RegsiterType<IJobImportDocuments, Actions.JobImportDocumentsProvider>(() => new Actions.JobImportDocumentsProvider(this));
			actions.RegsiterType<IRoutingImportDocuments, Actions.JobImportDocumentsProvider>(() => new Actions.JobImportDocumentsProvider(this));
		}

		public bool SettingDefinitions(IContext context, ISettings connection_settings)
		{
			// The keys given here are the ones CreateApiClient reads back, so renaming one means
			// changing both places.
			connection_settings.AddTextSetting(SERVER_URL, "Server URL", "Enter the Objective application server URL (i.e. https://objective.local:443/)", ConnectorTextBoxValidations.None, "", "", "");

			connection_settings.AddListSetting(AUTH_TYPE, "Authentication Type", "Select an authentication type, use Windows (Single Sign-On) to pass-through the current Windows user credentials", ConnectorEditModes.DropDownList, BASIC, AUTH_TYPES, "", "");
			connection_settings.AddTextSetting(DOMAIN, DOMAIN, "Enter the domain", ConnectorTextBoxValidations.None, "", "", "");
			connection_settings.AddTextSetting(USERNAME, USERNAME, "Enter the username", ConnectorTextBoxValidations.None, "", "", "");
			connection_settings.AddPasswordSetting(PASSWORD, PASSWORD, "Enter the password", "", "", "");

			// The checkbox stores "true" or "false" and starts unchecked.
			connection_settings.AddCheckBoxSetting(IGNORE_SSL_CERT_ERRORS, "Ignore SSL Certificate Errors", "Do not use this unless you know what you are doing", "true", "false", false, "", "");

			return true;
		}

		/// <summary>
		/// Matching is exact and case-sensitive against the list values; the exception is not
		/// caught in CreateApiClient and reaches the caller.
		/// </summary>
		private static AuthenticationTypes GetAuthenticationTypeFromName(string auth_type_name)
		{
			switch (auth_type_name)
			{
				case BASIC:
					return AuthenticationTypes.Basic;

				case WINDOWS:
					return AuthenticationTypes.Windows;

				case WINDOWS_PASSTHROUGH:
					return AuthenticationTypes.WindowsPassThrough;

				default:
					throw new Exception($"Authentication type '{auth_type_name}' is not supported");
			}
		}

		/// <summary>
		/// Returns Success with a client, or UnexpectedError or Cancelled with error_message set
		/// and objective_client null.
		/// </summary>
		internal ActionResult CreateApiClient(IContext context, ISettings connection_settings, out EcmHttpClient objective_client, out string error_message)
		{
			objective_client = null;
			error_message = null;

			// `new Uri` throws on an empty or malformed URL. Only the password resolves secure
			// placeholders.
			ConnectionOptions options = new ConnectionOptions
			{
				ServerUrl = new Uri(connection_settings[SERVER_URL].Value),
				AuthenticationType = GetAuthenticationTypeFromName(connection_settings[AUTH_TYPE].Value),
				Domain = context.ReplacePlaceholders(connection_settings[DOMAIN].Value),
				UserName = context.ReplacePlaceholders(connection_settings[USERNAME].Value),
				Password = context.ReplacePlaceholders(connection_settings[PASSWORD].Value, new ReplacePlaceholderOptions { IncludeSecurePlaceholders = true }),
				IgnoreSslCertificateErrors = connection_settings[IGNORE_SSL_CERT_ERRORS].Checked
			};

			// The check runs after placeholder replacement, so a placeholder that resolves to
			// empty also triggers the prompt; the Windows types pass an empty user name through.
			if (string.IsNullOrEmpty(options.UserName) && options.AuthenticationType == AuthenticationTypes.Basic)
			{
				// Without standard dialogs the user cannot be asked, so the call fails rather than
				// connecting with no credentials.
				if (context.AcceptableDialogs.HasFlag(DialogFilter.Standard) == false)
				{
					context.LogDebugMessage(LogLevel.Warning, "Cannot prompt for credentials in the current context");
					error_message = "Cannot prompt for credentials in the current context";

					return ActionResult.UnexpectedError;
				}

				// Only the cached user name is checked. If the dialog returned OK with an empty
				// name, the next call prompts again.
				if (string.IsNullOrEmpty(_currentUserName))
				{
					using (Forms.Login_Form f = new Forms.Login_Form())
					{
						// The cache fields are passed by reference, so values the dialog sets are
						// kept for later calls.
						if (f.ShowDialog(context, ref _currentUserName, ref _currentPassword) == System.Windows.Forms.DialogResult.OK)
						{
							options.UserName = _currentUserName;
							options.Password = _currentPassword;
						}
						else
						{
							context.LogDebugMessage(LogLevel.Debug, "User cancelled login prompt");
							error_message = "User cancelled login prompt";

							return ActionResult.Cancelled;
						}
					}
				}
				else
				{
					options.UserName = _currentUserName;
					options.Password = _currentPassword;
				}
			}

			// The logger is built on the current context and handed to the client.
			Logger logger = new Logger(context);
			objective_client = EcmHttpClientFactory.Create(logger, options);

			return ActionResult.Success;
		}

		/// <summary>
		/// Always succeeds, without contacting the server.
		/// </summary>
		public ActionResult Heartbeat(IContext context)
		{
			return ActionResult.Success;
		}

		public ActionResult Load(IContext context)
		{
			return ActionResult.Success;
		}

		public ActionResult Unload(IContext context)
		{
			return ActionResult.Success;
		}
	}
}
