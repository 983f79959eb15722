using System;
using System.Drawing;
using System.IO;
using Quanotra.BatchTool;
using Quanotra.Common.Net;

namespace Quanotra.Examples
{
	/// <summary>
	/// Sends one message through Mail and one through SmtpMail's queue to the SMTP server on
	/// port 25 of the machine given (127.0.0.1 by default), and prints what came back.
	/// </summary>
	public static class MailExample
	{
		[STAThread]
		public static void Main(string[] args)
		{
			string server = args.Length > 0 ? args[0] : "127.0.0.1";
			string image = Path.Combine (Path.GetTempPath (), "example-logo.png");
			string report = Path.Combine (Path.GetTempPath (), "example-report.txt");

			using (Bitmap bitmap = new Bitmap (16, 16))
			{
				bitmap.Save (image, System.Drawing.Imaging.ImageFormat.Png);
			}

			File.WriteAllText (report, "The monthly report.");

			using (Mail mail = new Mail ())
			{
				mail.DefineSmtpServer (server, 25);
				mail.DefineFrom ("sender@localhost");
				mail.AddTo ("reader@localhost");
				mail.DefineSubject ("Example through Mail");
				mail.DefineBody ("The report is attached.");
				mail.DefineHtmlBody ("<p>The <b>report</b> is attached.</p><img src=\"" + image + "\">");
				mail.AddFileAttachment (report, "report.txt", "text/plain");

				Console.WriteLine ("Mail: {0}", mail.SendWithDialog () ?? "sent");
			}

			SmtpMail.PrepareMail (server, "sender@localhost", "reader@localhost", "Example through SmtpMail", "The report is attached.", report, "text/plain");
			Console.WriteLine ("SmtpMail: {0}", SmtpMail.SendPendingMails (true) ?? "queue sent");
		}
	}
}
