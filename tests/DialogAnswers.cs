using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Quanotra.CryptoBackup.Dialogs;

[assembly: Xunit.CollectionBehavior (DisableTestParallelization = true)]

namespace Quanotra.Tests
{
	/// <summary>
	/// Runs a call while a timer, ticking in its modal loops, answers the newest open dialog:
	/// a message box is logged with its text and closed; a password dialog gets the next password
	/// ("password|confirmation" for two texts; none left cancels) and "password refused" is logged
	/// when it stays open; a Save-As dialog gets the path given.
	/// </summary>
	internal static class DialogAnswers
	{
		public static List<string> Answer(Action call, string save_as, params string[] passwords)
		{
			List<string> log = new List<string> ();
			Queue<string> queue = new Queue<string> (passwords);
			Timer timer = new Timer ();

			timer.Interval = 100;
			timer.Tick += delegate
			{
				Form form = Application.OpenForms.Cast<Form> ().LastOrDefault ();
				FieldInfo text = form == null ? null : form.GetType ().GetField ("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);

				if (text != null)
				{
					log.Add ((string) text.GetValue (form));
					form.Close ();
				}
				else if (form is PasswordDialog)
				{
					if (queue.Count == 0)
					{
						form.Close ();
						return;
					}
					string[] texts = queue.Dequeue ().Split ('|');
					TextBox[] boxes = form.Controls.OfType<TextBox> ().ToArray ();
					boxes[0].Text = texts[0];
					boxes[1].Text = texts[texts.Length-1];
					((Button) form.AcceptButton).PerformClick ();
					if (form.DialogResult != DialogResult.OK)
					{
						log.Add ("password refused");
					}
				}
				else if ((form != null) &&
						 (save_as != null) &&
						 (Controls (form).OfType<Button> ().Any (b => b.Text == "Save")))
				{
					Controls (form).OfType<ComboBox> ().First (c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = save_as;
					Controls (form).OfType<Button> ().First (b => b.Text == "Save").PerformClick ();
				}
			};

			timer.Start ();
			try
			{
				call ();
			}
			finally
			{
				timer.Stop ();
				timer.Dispose ();
			}
			return log;
		}

		public static string Servers(params string[] parts)
		{
			string dir = Environment.GetEnvironmentVariable ("SERVERS_DIR");

			Xunit.Assert.True (dir != null, "run the tests through servers.sh");
			return Path.Combine (new[] { dir }.Concat (parts).ToArray ());
		}

		private static IEnumerable<Control> Controls(Control parent)
		{
			foreach (Control child in parent.Controls)
			{
				yield return child;

				foreach (Control grand_child in Controls (child))
				{
					yield return grand_child;
				}
			}
		}
	}
}
