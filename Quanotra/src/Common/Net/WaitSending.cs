using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quanotra.Common.Net
{
	/// <summary>
	/// Dialog shown while mail or other data goes out. SetProgress and Finished may be called from
	/// any thread, even before the dialog is shown; a timer on the dialog's thread shows them and
	/// closes the dialog once Finished is set.
	/// </summary>
	public class WaitSending : Form
	{
		public WaitSending()
		{
			this.Text = "Envoi du courrier";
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
		}

		public bool Animated
		{
			get { return this.animated; }
			set { this.animated = value; }
		}

		public string ErrorMessage
		{
			get { return this.error_message; }
			set { this.error_message = value; }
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

		protected virtual string Message
		{
			get { return "Envoi du courrier en cours..."; }
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);
			this.timer.Start ();
		}

		private void HandleTimerTick(object sender, EventArgs e)
		{
			this.label.Text = this.Message;

			ProgressBarStyle style = this.animated ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;

			if (this.progress_bar.Style != style)
			{
				this.progress_bar.Style = style;
			}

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

		private volatile bool animated;
		private volatile bool finished;
		private volatile string error_message;
		private double progress;
	}
}
