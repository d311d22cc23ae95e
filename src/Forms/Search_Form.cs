/*
 * Lists the object types under a named base type, searches the chosen type by text, content
 * included, through the API client, and returns the rows the user selects. ShowDialog has to run
 * first: it stores the client that Search uses, fills the type list, and restores the window
 * position from a setting, which it saves again on close. Each result row keeps its document in
 * Tag, and those objects are what comes back as the selection.
 */
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.ObjectiveEcmApi;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.Forms
{
	/// <summary>
	/// Finds objects of a type, or of any type derived from it, by text, and lets the user pick one
	/// or many of them.
	/// </summary>
	internal class Search_Form : Form
	{
		private readonly ComboBox _typeComboBox = new ComboBox { Name = "TypeComboBox", Location = new Point(12, 12), Width = 200, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(TypeDefinition.Name) };
		private readonly TextBox _searchTextBox = new TextBox { Name = "SearchTextBox", Location = new Point(220, 12), Width = 220 };
		private readonly Button _searchButton = new Button { Name = "SearchButton", Text = "Search", Location = new Point(447, 11) };
		/// <summary>
		/// HideSelection is off so the selected rows stay highlighted while focus is on another
		/// control.
		/// </summary>
		private readonly ListView _resultsListView = new ListView { Name = "ResultsListView", Location = new Point(12, 42), Size = new Size(510, 250), View = View.Details, FullRowSelect = true, HideSelection = false };
		private readonly Label _statusLabel = new Label { Name = "StatusLabel", Location = new Point(12, 303), Width = 340 };
		/// <summary>
		/// OK starts disabled and is enabled only while at least one row is selected.
		/// </summary>
		private readonly Button _okButton = new Button { Name = "OkButton", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(366, 300), Enabled = false };
		private readonly Button _cancelButton = new Button { Name = "CancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(447, 300) };

		/// <summary>
		/// Set by ShowDialog and used by Search, so searching works only once ShowDialog has run.
		/// </summary>
		private EcmHttpClient _apiClient;

		public Search_Form()
		{
			Text = "Objective WebTalk+ Search";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MinimizeBox = false;
			MaximizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(534, 334);

			_resultsListView.Columns.Add("Name", 380);
			_resultsListView.Columns.Add("Id", 110);
			_resultsListView.SelectedIndexChanged += (sender, e) => _okButton.Enabled = _resultsListView.SelectedItems.Count > 0;
			_searchButton.Click += (sender, e) => Search();

			Controls.AddRange(new Control[] { _typeComboBox, _searchTextBox, _searchButton, _resultsListView, _statusLabel, _okButton, _cancelButton });

			// Enter runs a search rather than closing the dialog.
			AcceptButton = _searchButton;
			CancelButton = _cancelButton;
		}

		/// <summary>
		/// The type list holds the base type, where the type tree starts, and the types derived from
		/// it, less every type named in types_to_exclude, the base type included; the first one
		/// left is selected. The position is restored from position_setting ("X,Y") and written
		/// back when the dialog closes.
		/// </summary>
		public DialogResult ShowDialog(IContext context, ISetting position_setting, IEnumerable<string> types_to_exclude, string base_type_name, EcmHttpClient api_client, bool multi_select, out IEnumerable<INamedObject> selected_objects)
		{
			_apiClient = api_client;
			_resultsListView.MultiSelect = multi_select;

			var all_types = TypeDefinitions.GetObjectTypeDefinitions(api_client, new ListTypeDefinitionsOptions { Category = new[] { "OBJECT" } }).GetAwaiter().GetResult();
			var types = all_types.Where(t => t.Name == base_type_name).Take(1).ToList();
			// The list grows inside the loop and Count is read on each pass, so children of added
			// types are visited too: base A, B under A and C under B give A, B, C.
			for (int i = 0; i < types.Count; i++)
			{
				types.AddRange(all_types.Where(t => t.ParentId == types[i].Id));
			}

			_typeComboBox.Items.AddRange(types.Where(t => !types_to_exclude.Contains(t.Name)).ToArray());
			// When no type is left, because none is named base_type_name or all are excluded,
			// setting SelectedIndex to 0 throws ArgumentOutOfRangeException.
			_typeComboBox.SelectedIndex = 0;

			string[] position = (position_setting.Value ?? "").Split(',');
			// "120,80" places the dialog at 120,80; an empty or malformed value leaves it centred
			// on the owner.
			if (position.Length == 2 && int.TryParse(position[0], out int x) && int.TryParse(position[1], out int y))
			{
				StartPosition = FormStartPosition.Manual;
				Location = new Point(x, y);
			}

			DialogResult result = ShowDialog(context.OwnerWindow);

			// The position and the selection are taken whatever the result, so a cancelled dialog
			// can still return selected rows.
			position_setting.Value = $"{Location.X},{Location.Y}";
			selected_objects = _resultsListView.SelectedItems.Cast<ListViewItem>().Select(item => (INamedObject)item.Tag).ToList();

			return result;
		}

		private void Search()
		{
			_resultsListView.Items.Clear();

			var request = new AdvancedSearchRequest
			{
				Definitions = new List<ObjectDefinition> { new ObjectDefinition { Id = ((TypeDefinition)_typeComboBox.SelectedItem).Id } },
				Search = _searchTextBox.Text,
				SearchContent = true
			};

			try
			{
				// Missing Hits count as no results; a failed request shows its message in the
				// status label instead of throwing.
				var hits = _apiClient.AdvancedSearch(request).GetAwaiter().GetResult().Hits ?? new List<AdvancedSearchHit>();
				foreach (var hit in hits)
				{
					_resultsListView.Items.Add(new ListViewItem(new[] { hit.Result.Name, hit.Result.Id }) { Tag = hit.Result });
				}

				_statusLabel.Text = hits.Count == 0 ? "No documents found" : $"{hits.Count} found";
			}
			catch (Exception e)
			{
				_statusLabel.Text = e.Message;
			}
		}
	}
}
