using System;
using System.Drawing;


namespace Quanotra.CryptoBackup.Dialogs
{
	/// <summary>
	/// Shows the upload's progress and the bytes sent; the uploading thread sets them and
	/// Finished, which closes the dialog.
	/// </summary>
	public class UploadProgress : Quanotra.Common.Net.WaitSending
	{
		public UploadProgress()
		{
			this.Text = ResourceManager.ApplicationTitleName;

			Program.SetFontRecursively (this, SystemFonts.MessageBoxFont);
		}

		public int FullSize
		{
			get { return this.full_size; }
			set { this.full_size = value; }
		}

		public int SentSize
		{
			get { return this.sent_size; }
			set { this.sent_size = value; }
		}

		protected override string Message
		{
			get { return string.Format ("Sending the backup: {0:N0} of {1:N0} bytes", this.sent_size, this.full_size); }
		}

		private volatile int full_size;
		private volatile int sent_size;
	}
}
