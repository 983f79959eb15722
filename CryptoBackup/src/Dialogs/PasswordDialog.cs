using System;
using System.Drawing;
using System.Windows.Forms;


namespace Quanotra.CryptoBackup.Dialogs
{
	/// <summary>
	/// Modal password prompt. OK closes it only after validation, and leaves the accepted text in
	/// ValidatedPassword.
	/// </summary>
	public class PasswordDialog : Form
	{
		public PasswordDialog()
		{
			this.Text = ResourceManager.ApplicationTitleName;
			this.ClientSize = new Size (360, 160);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.MaximizeBox = false;
			this.MinimizeBox = false;

			this.date_label = this.AddLabel ("", 12, 336);
			this.AddLabel ("Password:", 38, 95);
			this.password = this.AddTextBox (38);
			this.confirm_label = this.AddLabel ("Confirmation:", 66, 95);
			this.confirm = this.AddTextBox (66);
			this.error_label = this.AddLabel ("", 94, 336);
			this.error_label.ForeColor = Color.DarkRed;

			Button ok = new Button ();
			ok.Text = "OK";
			ok.SetBounds (192, 124, 75, 24);
			// OK has no DialogResult, so Enter and clicks both go through HandleOkClick, and a
			// failed check keeps the dialog open.
			ok.Click += this.HandleOkClick;

			Button cancel = new Button ();
			cancel.Text = "Cancel";
			cancel.SetBounds (273, 124, 75, 24);
			cancel.DialogResult = DialogResult.Cancel;

			this.Controls.Add (ok);
			this.Controls.Add (cancel);
			this.AcceptButton = ok;
			this.CancelButton = cancel;
			this.ActiveControl = this.password;

			Program.SetFontRecursively (this, SystemFonts.MessageBoxFont);
		}

		public System.DateTime EndDate
		{
			get
			{
				return this.end_date;
			}
			set
			{
				this.end_date = value;
				// MinValue means no expiration date is known, and it hides the line.
				this.date_label.Text = (value == System.DateTime.MinValue) ? "" : string.Format ("The backup service runs to {0:d}.", value);
			}
		}

		public string ValidatedPassword
		{
			get
			{
				return this.validated_password;
			}
		}

		public void DefineSettings(bool encrypt)
		{
			//	Encrypting asks for the password twice; decrypting asks for it once.

			this.encrypt = encrypt;
			this.confirm_label.Visible = encrypt;
			this.confirm.Visible = encrypt;
		}

		private Label AddLabel(string text, int y, int width)
		{
			Label label = new Label ();
			label.Text = text;
			// Labels sit 3 pixels below the text box at the same y so that their text lines up.
			label.SetBounds (12, y+3, width, 20);
			this.Controls.Add (label);
			return label;
		}

		private TextBox AddTextBox(int y)
		{
			TextBox box = new TextBox ();
			box.UseSystemPasswordChar = true;
			box.SetBounds (110, y, 238, 20);
			this.Controls.Add (box);
			return box;
		}

		private void HandleOkClick(object sender, EventArgs e)
		{
			string text = this.password.Text;

			// SafeEngine refuses keys shorter than 24 characters, so a shorter password would make
			// encryption return no data.
			if (text.Length < 24)
			{
				this.error_label.Text = "The password must have at least 24 characters.";
			}
			else if ((this.encrypt) &&
					 (this.confirm.Text != text))
			{
				this.error_label.Text = "The confirmation differs from the password.";
			}
			else
			{
				this.validated_password = text;
				this.DialogResult = DialogResult.OK;
			}
		}

		private readonly Label date_label;
		private readonly Label confirm_label;
		private readonly Label error_label;
		private readonly TextBox password;
		private readonly TextBox confirm;

		private System.DateTime end_date;
		private string validated_password;
		private bool encrypt;
	}
}
