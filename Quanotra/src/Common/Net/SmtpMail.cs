/*
 * Composes one plain-text mail with at most one attachment and delivers it by speaking SMTP
 * directly on port 25. Static PrepareMail builds instances and queues them; SendPendingMails
 * drains the queue, optionally on a worker thread behind a WaitSending dialog whose progress
 * advances per SMTP step, and collects failure texts. SendMail checks the 220 greeting, then sends
 * EHLO, MAIL FROM, one RCPT TO per recipient, DATA, the MIME message and QUIT, reading one reply
 * after each and stopping at the first reply without an accepted code. The queue, dialog, progress
 * and failures are static and shared by all instances.
 */
using System;

using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using System.Threading;

namespace Quanotra.Common.Net
{
	public class SmtpMail
	{
		public string ServerIP
		{
			get { return this.smtp_server_ip; }
			set { this.smtp_server_ip = value; }
		}

		public string ErrorMessage
		{
			get { return this.error_message; }
		}

		public string ServerResponse
		{
			get { return this.server_response; }
		}

		public string Subject
		{
			set { this.subject = value; }
		}

		public string Identity
		{
			set { this.identity = value; }
		}

		public string MailFrom
		{
			// Stored with angle brackets, the form used both in MAIL FROM and in the From header.
			set { this.mail_from = "<" + value + ">"; }
		}

		public string MailTo
		{
			// Entries split on ';', each either "address" (taken as to) or "type=address"; a
			// second '=' throws. Types other than to, cc or bcc are silently dropped, and so are
			// empty entries. Assigning again appends rather than replaces.
			set
			{
				foreach (string recipient in value.Split (';'))
				{
					if (recipient.Trim ().Length == 0)
					{
						continue;
					}

					// Type names compare case-sensitively and the parts are not trimmed, so an
					// entry such as "CC=x" or "cc =x" is dropped.
					string[] elements = recipient.Trim ().Split ('=');
					string type;
					string address;
					
					if (elements.Length == 1)
					{
						type = "to";
						address = elements[0];
					}
					else if (elements.Length == 2)
					{
						type = elements[0];
						address = elements[1];
					}
					else
					{
						throw new System.ArgumentException ("Invalid mail recepient address", "value");
					}
					
					switch (type)
					{
						case "to":	this.mail_to.Add ("<" + address + ">");		break;
						case "cc":	this.mail_cc.Add ("<" + address + ">");		break;
						case "bcc":	this.mail_bcc.Add ("<" + address + ">");	break;
					}
				}
			}
		}

		public string MailBody
		{
			set
			{
				// Line endings are first collapsed to LF so existing CRLF pairs are not doubled,
				// then all become CRLF.
				value = value.Replace ("\r\n", "\n");
				value = value.Replace ("\n", "\r\n");
				// A line starting with a dot gets a second dot so it cannot be read as the
				// end-of-DATA line; the first line has no preceding CRLF, hence the separate
				// check. Example: "a\n.b" becomes "a\r\n..b\r\n".
				value = value.Replace ("\r\n.", "\r\n..");

				if (value.StartsWith ("."))
				{
					value = "." + value;
				}

				this.mail_data = value + "\r\n";
			}
		}

		public string AttachedDocument
		{
			set
			{
				// Raw attachment text; an empty string means no attachment part is written. It
				// keeps the text/plain and 7bit defaults unless SetupAttachment ran.
				this.append_data = value;
			}
		}

		public string AttachedDocumentName
		{
			set
			{
				this.append_name = value;
			}
		}

		public string AttachedDocumentFullName
		{
			set
			{
				this.append_full_name = value;
			}
		}


		public void SetupAttachment(string path, string mime_type)
		{
			// Reads the whole file into memory in 1000-byte chunks before encoding it as base64.
			FileStream stream = new FileStream (path, FileMode.Open, FileAccess.Read);
			MemoryStream memory = new MemoryStream ();

			byte[] buffer = new byte[1000];

			while (true)
			{
				int n = stream.Read (buffer, 0, buffer.Length);
				
				if (n == 0)
				{
					break;
				}

				memory.Write (buffer, 0, n);
			}

			stream.Close ();
			memory.Close ();

			this.append_mime_type = mime_type;
			this.append_encoding = "base64";
			// MemoryStream.ToArray still returns the data after Close.
			this.append_data = System.Convert.ToBase64String (memory.ToArray ());
		}

		public bool SendMail() 
		{
			// A new connection for each mail; the finally block closes it on every exit path.
			SmtpClient client = new SmtpClient ();

			try 
			{
				this.error_message = "";

				string responseStr;
				
				try
				{
					// Connect errors are swallowed here and reported through the IsConnected check
					// below.
					client.Connect (this.ServerIP, 25);
				}
				catch
				{
				}
				
				if (!client.IsConnected) 
				{
					this.error_message = "Connection Failed...";
					return false;
				}
				
				responseStr = client.GetServerResponse();
				
				if (client.DoesStringContainSMTPCode(responseStr, "220"))
				{
					// server_response is appended to and never reset, so it gathers replies over
					// every SendMail call on this instance.
					this.server_response += responseStr;
				}
				else
				{
					this.error_message = "connection failed" + responseStr;
					return false;
				}

				ArrayList commands = new ArrayList ();
				StringBuilder command = new StringBuilder ();

				// Any listed code is accepted at any step; a reply counts if one of them appears
				// in its first 10 characters.
				string[] ok_code = new string[] { "220", "250", "251", "354", "221" };
				
				command.Length = 0;
				command.Append ("EHLO ");
				command.Append (this.identity);
				command.Append ("\r\n");
				
				commands.Add(command.ToString());
				
				// mail from
				command.Length = 0;
				command.Append ("MAIL FROM: ");
				command.Append (this.mail_from);
				// BODY=8BITMIME announces the unencoded ISO-8859-1 body declared below.
				command.Append (" BODY=8BITMIME\r\n");
				
				commands.Add(command.ToString());
				
				foreach (string to in this.mail_to)
				{
					// Set the recepients
					command.Length = 0;
					command.Append ("RCPT TO: ");
					command.Append (to);
					command.Append ("\r\n");

					commands.Add(command.ToString());
				}

				foreach (string cc in this.mail_cc)
				{
					// Set the recepients
					command.Length = 0;
					command.Append ("RCPT TO: ");
					command.Append (cc);
					command.Append ("\r\n");

					commands.Add(command.ToString());
				}

				// Bcc recipients get RCPT TO but no header line, which keeps them hidden from the
				// other recipients.
				foreach (string bcc in this.mail_bcc)
				{
					// Set the recepients
					command.Length = 0;
					command.Append ("RCPT TO: ");
					command.Append (bcc);
					command.Append ("\r\n");

					commands.Add(command.ToString());
				}
				
				// data
				command.Length = 0;
				command.Append ("DATA");
				command.Append ("\r\n");			
				
				commands.Add(command.ToString());	
				
				{
					// build message list

					StringBuilder mail = new StringBuilder ();

					mail.Append ("From: " + this.mail_from + "\r\n");
					
					foreach (string to in this.mail_to)
					{
						mail.Append ("To: " + to + "\r\n");
					}
					
					foreach (string cc in this.mail_cc)
					{
						mail.Append ("Cc: " + cc + "\r\n");
					}
					
					mail.Append ("Subject: " + this.subject + "\r\n");
					mail.Append ("MIME-Version: 1.0\r\n");
					mail.Append ("Content-Type: multipart/mixed;\r\n");
					// The boundary parameter omits the two leading hyphens that each delimiter
					// line adds, so ----= becomes ------= in the parts, and the closing delimiter
					// ends with two more hyphens.
					mail.Append ("\tboundary=\"----=QUANOTRA=SMTP-client-MIME.separation\"\r\n");
					mail.Append ("\r\n");
					mail.Append ("This is a multi-part message in MIME format.\r\n");
					mail.Append ("\r\n");
					mail.Append ("------=QUANOTRA=SMTP-client-MIME.separation\r\n");
					mail.Append ("Content-Type: text/plain;\r\n");
					mail.Append ("\tformat=flowed;\r\n");
					mail.Append ("\tcharset=\"iso-8859-1\";\r\n");
					mail.Append ("\treply-type=original\r\n");
					mail.Append ("Content-Transfer-Encoding: 8bit\r\n");
					mail.Append ("\r\n");
					mail.Append (this.mail_data);
					mail.Append ("\r\n\r\n");
					
					if (this.append_data.Length > 0)
					{
						mail.Append ("------=QUANOTRA=SMTP-client-MIME.separation\r\n");
						mail.Append ("Content-Type: ");
						mail.Append (this.append_mime_type);
						mail.Append (";\r\n");
						mail.Append ("\tname=\"" + this.append_name + "\"\r\n");
						mail.Append ("Content-Transfer-Encoding: ");
						mail.Append (this.append_encoding);
						mail.Append ("\r\n");
						mail.Append ("Content-Disposition: attachment;\r\n");
						mail.Append ("\tfilename=\"" + this.append_name + "\"\r\n");
						mail.Append ("\r\n");

						// Splits the base64 text into lines of up to 80 characters; 200 characters
						// give lines of 80, 80 and 40.
						int length = this.append_data.Length;
						int i = 0;

						while (i < length)
						{
							int count = System.Math.Min (length - i, 80);
							mail.Append (this.append_data.Substring (i, count));
							mail.Append ("\r\n");

							i += count;
						}

						mail.Append ("\r\n");
					}

					mail.Append ("------=QUANOTRA=SMTP-client-MIME.separation--\r\n");
					// A lone dot line ends DATA; the whole message goes as one command, sent after
					// the server's 354 reply to DATA.
					mail.Append ("\r\n.\r\n");

					commands.Add (mail.ToString ());
				}

				commands.Add("QUIT" + "\r\n");

				for (int i = 0; i < commands.Count; i++)
				{
					client.SendCommandToServer (commands[i] as string);
					
					responseStr = client.GetServerResponse();

					// A mail with one recipient has six commands, so it advances progress by
					// exactly progress_scale; with two such mails queued, steps of about 8.33
					// reach 100.
					SmtpMail.progress_value += SmtpMail.progress_scale / 6;

					if (SmtpMail.dialog != null)
					{
						SmtpMail.dialog.SetProgress (SmtpMail.progress_value);
					}

					for (int j = 0; j < ok_code.Length; j++)
					{
						if (client.DoesStringContainSMTPCode(responseStr, ok_code[j]))
						{
							this.server_response += responseStr;
							this.server_response += "<br>";
							break;
						}
						else if (j == ok_code.Length - 1)
						{
							// Keeps the failing reply and the command that caused it; NULs are
							// stripped because each reply carries the unused tail of the
							// 10000-byte read buffer.
							this.error_message += responseStr;
							this.error_message += commands[i] as string;
							this.error_message = this.error_message.Replace("\0", "");
							return false;
						}
					}
				}

				return true;
			}
			catch (System.Net.Sockets.SocketException e)
			{
				// Appends the message and stack trace, then falls through to return false after
				// the finally block closes the connection.
				this.error_message = this.error_message + e.Message + " " + e.StackTrace;
			}
			catch (System.Exception e)
			{
				this.error_message = this.error_message + e.Message + " " + e.StackTrace;
			}
			finally
			{
				client.Close ();
			}
			
			return false;
		}

		public static void PrepareMail(string server, string mail_from, string mail_to, string subject, string data)
		{
			SmtpMail sm = new SmtpMail ();
			
			sm.ServerIP = server;
			
			sm.MailFrom = mail_from;
			sm.MailTo = mail_to;
			
			sm.Subject = subject;
			sm.MailBody = data;
			// Empty text means SendMail writes no attachment part.
			sm.AttachedDocument = "";
			
			SmtpMail.pending.Enqueue (sm);
		}
		
		public static void PrepareMail(string server, string mail_from, string mail_to, string subject, string data, string attachment, string mime_type)
		{
			SmtpMail sm = new SmtpMail ();
			
			sm.ServerIP = server;
			sm.MailFrom = mail_from;
			sm.MailTo = mail_to;
			sm.Subject = subject;
			sm.MailBody = data;

			// The file is read and encoded now, so it must exist when the mail is queued rather
			// than when it is sent.
			sm.SetupAttachment(attachment, mime_type);

			// Only the file name, without directories, appears in the attachment headers.
			string file = Path.GetFileName (attachment);
			
			sm.AttachedDocumentName = file;
			sm.AttachedDocumentFullName = file;

			SmtpMail.pending.Enqueue (sm);
		}

		/// <summary>
		/// Returns null when every queued mail was sent, else the error of each mail that failed.
		/// </summary>
		public static string SendPendingMails(bool show_dialog)
		{
			if (show_dialog)
			{
				// The dialog is static so the worker thread can update its progress; ShowDialog
				// blocks until it closes, then Join waits for the thread to end.
				SmtpMail.dialog = new WaitSending ();

				Thread thread = new Thread (new ThreadStart (SmtpMail.SendPendingMails));
				
				thread.Start ();

				SmtpMail.dialog.ShowDialog ();
				thread.Join ();
			}
			else
			{
				SmtpMail.dialog = null;
				SmtpMail.SendPendingMails ();
			}

			return SmtpMail.failures;
		}

		public static void SendPendingMails()
		{
			// An empty queue gives 100/0, which is positive infinity for a double, and the loop
			// then does not run.
			SmtpMail.progress_scale = 100.0 / SmtpMail.pending.Count;
			SmtpMail.progress_value = 0;
			SmtpMail.failures = null;

			while (SmtpMail.pending.Count > 0)
			{
				SmtpMail sm = SmtpMail.pending.Dequeue () as SmtpMail;
			
				if (!sm.SendMail ())
				{
					// Each failure adds its error plus CRLF; concatenating onto null starts from
					// an empty string.
					SmtpMail.failures += sm.ErrorMessage + "\r\n";
				}
			}

			if (SmtpMail.dialog != null)
			{
				// Tells the dialog that every queued mail has been processed.
				SmtpMail.dialog.Finished = true;
			}
		}
		
		/// <summary>
		/// Defaults: loopback server, QuanotraSMTP as the EHLO name, and attachment type text/plain
		/// with 7bit encoding until SetupAttachment switches it to base64.
		/// </summary>
		string	smtp_server_ip = "127.0.0.1";

		string error_message = "";
		string server_response = "";

		string identity = "QuanotraSMTP";

		string mail_from = "";
		
		ArrayList mail_to = new ArrayList ();
		ArrayList mail_cc = new ArrayList ();
		ArrayList mail_bcc = new ArrayList ();

		string mail_data = "";
		string subject = "";
		
		string append_name = "";
		string append_data = "";
		string append_mime_type = "text/plain";
		string append_encoding  = "7bit";
		string append_full_name = "";

		private static WaitSending dialog;

		private static double progress_scale = 100.0;
		private static double progress_value = 0;

		/// <summary>
		/// Prepared mails shared by all callers, filled by PrepareMail and drained by
		/// SendPendingMails.
		/// </summary>
		private static Queue pending = new Queue();
		private static string failures;
	}
}
