using System;
using System.IO;
using System.Linq;
using Quanotra.BatchTool;
using Quanotra.Common.Net;
using Xunit;

namespace Quanotra.Tests
{
	public class MailTests
	{
		[Fact]
		public void MailSendsTheWholeMessageAndStartsAFreshOne()
		{
			string image = Path.Combine (this.folder, "logo.png");
			string file = Path.Combine (this.folder, "data.bin");
			// Subjects are fresh GUIDs so Received finds exactly this mail in the shared maildir.
			string subject = Guid.NewGuid ().ToString ();

			File.WriteAllBytes (image, new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
			File.WriteAllBytes (file, new byte[] { 1, 2, 3, 4, 5 });

			using (Mail mail = new Mail ())
			{
				mail.DefineSmtpServer ("127.0.0.1", 25);
				mail.DefineFrom ("sender@localhost");
				mail.AddTo ("to@localhost");
				mail.AddCC ("cc@localhost");
				mail.AddBcc ("bcc@localhost");
				mail.DefineSubject (subject);
				mail.DefineBody ("the plain text");
				mail.DefineHtmlBody ("<p>Voilà <b>bold</b> <img src=\"" + image + "\"></p>");
				mail.AddTextAttachment ("attached text", "note.txt");
				mail.AddFileAttachment (file, "data.bin", "application/octet-stream");
				mail.Send ();

				string received = MailTests.Received (subject);
				Assert.Contains ("To: to@localhost\n", received);
				Assert.Contains ("Cc: cc@localhost\n", received);
				// Bcc reaches the envelope, listed in X-RcptTo, but never appears as a header.
				Assert.Contains ("X-RcptTo: to@localhost, cc@localhost, bcc@localhost\n", received);
				Assert.DoesNotContain ("Bcc:", received);
				Assert.Contains ("the plain text", received);
				// Quoted-printable soft breaks and =3D are undone before matching; the image
				// source becomes a cid: reference.
				Assert.Contains ("<p>Voil&agrave; <strong>bold</strong> <img src=\"cid:" + image + "\"></p>", received.Replace ("=\n", "").Replace ("=3D", "="));
				Assert.Contains ("content-ID: <" + image + ">\n\niVBORw0KGgo=", received);
				Assert.Contains ("filename=note.txt", received);
				Assert.Contains ("filename=data.bin\n\nAQIDBAU=", received);

				string other = Guid.NewGuid ().ToString ();
				// ClearMessage drops recipients and attachments too, so From and To are defined
				// again and data.bin must be gone.
				mail.ClearMessage ();
				mail.DefineFrom ("sender@localhost");
				mail.AddTo ("second@localhost");
				mail.DefineSubject (other);
				mail.DefineBody ("the second text");
				// SendWithDialog returns null on success and the error text on failure, as with
				// nothing listening on port 1 below.
				Assert.Null (mail.SendWithDialog ());

				received = MailTests.Received (other);
				Assert.Contains ("X-RcptTo: second@localhost\n", received);
				Assert.DoesNotContain ("data.bin", received);

				// Both a missing image and an existing .bmp one are refused.
				Assert.Throws<ArgumentException> (() => mail.DefineHtmlBody ("<img src=\"" + Path.ChangeExtension (image, ".bmp") + "\">"));
				File.Copy (image, Path.ChangeExtension (image, ".bmp"));
				Assert.Throws<ArgumentException> (() => mail.DefineHtmlBody ("<img src=\"" + Path.ChangeExtension (image, ".bmp") + "\">"));

				mail.DefineSmtpServer ("127.0.0.1", 1);
				Assert.NotNull (mail.SendWithDialog ());
			}
		}

		[Fact]
		public void EncodeHtmlTextMakesEntitiesAndStrongEmphasis()
		{
			Assert.Equal ("&Eacute;t&eacute;&#160;<strong>&euro;</strong> <em>&laquo;x&raquo;</em> &amp;", Mail.EncodeHtmlText ("\uFEFFÉté&nbsp;<b>€</b> <i>«x»</i> &amp;"));
		}

		[Fact]
		public void SmtpMailSendsTheQueuedMails()
		{
			string file = Path.Combine (this.folder, "report.txt");
			string plain = Guid.NewGuid ().ToString ();
			string attached = Guid.NewGuid ().ToString ();
			string quiet = Guid.NewGuid ().ToString ();

			File.WriteAllText (file, "the report");

			// Recipients are separated by semicolons, with cc= and bcc= marking copies; the body
			// line starting with a dot must arrive unchanged.
			SmtpMail.PrepareMail ("127.0.0.1", "sender@localhost", "to@localhost; cc=cc@localhost; bcc=bcc@localhost", plain, "first line\n.second line");
			SmtpMail.PrepareMail ("127.0.0.1", "sender@localhost", "to@localhost", attached, "see attachment", file, "text/plain");
			Assert.Null (SmtpMail.SendPendingMails (true));

			string received = MailTests.Received (plain);
			Assert.Contains ("To: <to@localhost>\n", received);
			Assert.Contains ("Cc: <cc@localhost>\n", received);
			Assert.Contains ("X-RcptTo: to@localhost, cc@localhost, bcc@localhost\n", received);
			Assert.DoesNotContain ("bcc@localhost>", received);
			Assert.Contains ("first line\n.second line\n", received);
			Assert.Contains ("filename=\"report.txt\"\n\ndGhlIHJlcG9ydA==\n", MailTests.Received (attached));

			// Finalizers run first so handles left by earlier code don't skew the count; sending
			// must leave no descriptor open.
			GC.Collect ();
			GC.WaitForPendingFinalizers ();
			int open_files = Directory.GetFileSystemEntries ("/proc/self/fd").Length;
			// A trailing semicolon adds no empty recipient.
			SmtpMail.PrepareMail ("127.0.0.1", "sender@localhost", "to@localhost;", quiet, "no dialog");
			Assert.Null (SmtpMail.SendPendingMails (false));
			received = MailTests.Received (quiet);
			Assert.Contains ("X-RcptTo: to@localhost\n", received);
			Assert.Contains ("no dialog", received);
			Assert.Equal (open_files, Directory.GetFileSystemEntries ("/proc/self/fd").Length);

			SmtpMail.PrepareMail ("127.0.0.2", "sender@localhost", "to@localhost", quiet, "unreachable");
			Assert.Equal ("Connection Failed...\r\n", SmtpMail.SendPendingMails (false));
		}

		private static string Received(string subject)
		{
			//	SmtpMail reads one reply a command whatever arrived, so it may finish before the
			//	server has stored its last mail.

			for (int wait = 0; wait < 100; wait++)
			{
				// Up to 100 tries 100 ms apart, ten seconds in all.
				string text = Directory.GetFiles (DialogAnswers.Servers ("maildir", "new"))
					.Select (path => File.ReadAllText (path).Replace ("\r\n", "\n"))
					.SingleOrDefault (t => t.Contains ("Subject: " + subject + "\n"));

				if (text != null)
				{
					return text;
				}
				System.Threading.Thread.Sleep (100);
			}
			throw new Xunit.Sdk.XunitException ("no mail " + subject);
		}

		private readonly string folder = Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), Guid.NewGuid ().ToString ("N"))).FullName;
	}
}
