using System;
using System.Drawing;
using System.Windows.Forms;


namespace Quanotra.CryptoBackup.Dialogs
{
	/// <summary>
	/// Shows the upload's progress. The uploading thread sets SentSize, the progress and Finished,
	/// maybe before the dialog is shown; a timer on the dialog's thread shows them and closes the
	/// dialog once Finished is set.
	/// </summary>
	public class UploadProgress : Form
	{
		public UploadProgress()
		{
			this.Text = ResourceManager.ApplicationTitleName;
			this.ClientSize = new Size (320, 70);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.ControlBox = false;
			this.ShowInTaskbar = false;

			this.label = new Label ();
			this.label.SetBounds (12, 10, 296, 20);

			this.progress_bar = new ProgressBar ();
			this.progress_bar.SetBounds (12, 36, 296, 20);

			this.Controls.Add (this.label);
			this.Controls.Add (this.progress_bar);

			this.timer = new Timer ();
			this.timer.Interval = 100;
			this.timer.Tick += this.HandleTimerTick;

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

		public bool Finished
		{
			get { return this.finished; }
			set { this.finished = value; }
		}

		public void SetProgress(double value)
		{
			this.progress = Math.Max (0, Math.Min (100, value));
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);
			this.timer.Start ();
		}

		private void HandleTimerTick(object sender, EventArgs e)
		{
			this.label.Text = string.Format ("Sending the backup: {0:N0} of {1:N0} bytes", this.sent_size, this.full_size);
			this.progress_bar.Value = (int) this.progress;

			if (this.finished)
			{
				this.timer.Stop ();
				this.Close ();
			}
		}

		private readonly Label label;
		private readonly ProgressBar progress_bar;
		private readonly Timer timer;

		private volatile int full_size;
		private volatile int sent_size;
		private volatile bool finished;
		private double progress;
	}
}
