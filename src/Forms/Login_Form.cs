/*
 * Shows a fixed-size modal dialog with a user name box and a masked password box; ShowDialog fills
 * both from the caller's values and hands back what was typed only when OK closes it.
 */
using PriraTor.Connectors.Sdk.Core;
using System.Drawing;
using System.Windows.Forms;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.Forms
{
	/// <summary>
	/// Asks for the Basic user name and password when the connection settings hold no user name.
	/// </summary>
	internal class Login_Form : Form
	{
		private readonly TextBox _userNameTextBox = new TextBox { Name = "UserNameTextBox", Location = new Point(90, 12), Width = 200 };
		private readonly TextBox _passwordTextBox = new TextBox { Name = "PasswordTextBox", Location = new Point(90, 40), Width = 200, UseSystemPasswordChar = true };

		public Login_Form()
		{
			Text = "Objective WebTalk+ Login";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MinimizeBox = false;
			MaximizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(302, 104);

			Button ok_button = new Button { Name = "OkButton", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(134, 70) };
			Button cancel_button = new Button { Name = "CancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(215, 70) };

			Controls.AddRange(new Control[]
			{
				new Label { Text = "User name", Location = new Point(12, 15), AutoSize = true },
				_userNameTextBox,
				new Label { Text = "Password", Location = new Point(12, 43), AutoSize = true },
				_passwordTextBox,
				ok_button,
				cancel_button
			});

			// Enter presses OK and Escape presses Cancel.
			AcceptButton = ok_button;
			CancelButton = cancel_button;
		}

		/// <summary>
		/// Shows the fields filled from the refs; OK writes what was typed back to them.
		/// </summary>
		public DialogResult ShowDialog(IContext context, ref string user_name, ref string password)
		{
			_userNameTextBox.Text = user_name;
			_passwordTextBox.Text = password;

			// ShowDialog blocks until the dialog closes; the dialog is owned by the host's window
			// taken from the context.
			DialogResult result = ShowDialog(context.OwnerWindow);
			// On Cancel, or any other way of closing, the ref values stay as the caller passed
			// them.
			if (result == DialogResult.OK)
			{
				user_name = _userNameTextBox.Text;
				password = _passwordTextBox.Text;
			}

			return result;
		}
	}
}
