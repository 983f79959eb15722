/*
 * Wraps one System.Net.Mail message and one SMTP client for sending. Callers set the server and
 * credentials, fill the message through the Define and Add methods, then send it either directly
 * or asynchronously behind a modal WaitSending dialog, which the completion handler fills with the
 * outcome. HTML bodies have each img src file embedded as a linked resource referenced by cid, and
 * their text passes through EncodeHtmlText, which turns Latin and typographic characters into
 * named entities. File attachment streams are tracked in a list, so ClearMessage and Dispose can
 * close them and start again with an empty message while the client settings stay in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;

namespace Quanotra.BatchTool
{
	public class Mail : IDisposable
	{
		public Mail()
		{
			// Encoding.Default is used for address display names, the subject and text
			// attachments.
			this.encoding = Encoding.Default;
			this.message = new System.Net.Mail.MailMessage ();
			this.streams = new List<Stream> ();
			this.client = new System.Net.Mail.SmtpClient ();
			this.credentials = new CredentialCache ();
		}
		
		
		public void DefineSmtpServer(string server, int port)
		{
			this.client.Host = server;
			this.client.Port = port;
			this.client.DeliveryMethod = SmtpDeliveryMethod.Network;

			// Only port 587 turns SSL on; for any other port EnableSsl keeps its previous value,
			// which is false on a new client.
			if (port == 587)
			{
				this.client.EnableSsl = true;
			}
		}
		
		public void DefineCredentials(string username, string password)
		{
			// Set before Credentials, since assigning UseDefaultCredentials makes SmtpClient
			// replace its Credentials value.
			this.client.UseDefaultCredentials = false;
			this.client.Credentials = new NetworkCredential
			{
				UserName = username,
				Password = password
			};
		}
		
		public void Send()
		{
			// Blocks until the server accepts or rejects the message; SMTP failures come back as
			// exceptions from SmtpClient.Send.
			this.client.Send (this.message);
		}
		
		
		public void ClearMessage()
		{
			// Drops recipients, subject, views and attachments and closes attachment files, while
			// host, port and credentials stay on the client.
			this.Close ();
		}
		
		public void DefineFrom(string address)
		{
			this.message.From = new MailAddress (address, null, this.encoding);
		}
		
		public void DefineSubject(string subject)
		{
			this.message.Subject = subject;
			this.message.SubjectEncoding = this.encoding;
		}
		
		
		public void DefineBody(string body)
		{
			// Each call adds another alternate view rather than replacing one, so using this
			// together with DefineHtmlBody gives a multipart/alternative message.
			var view = AlternateView.CreateAlternateViewFromString (body, Encoding.Default, "text/plain");
			
			this.message.AlternateViews.Add (view);
		}

		public void DefineHtmlBody(Stream stream)
		{
			var view = new AlternateView (stream, "text/html");
			
			this.message.AlternateViews.Add (view);
		}
		
		public void DefineHtmlBody(string source, params HtmlMailImage[] images)
		{
			// The cast makes this call bind to the IEnumerable overload; passing the array as it
			// is would select this params overload again and recurse.
			this.DefineHtmlBody (source, (IEnumerable<HtmlMailImage>) images);
		}
		
		
		public void DefineHtmlBody(string body, IEnumerable<HtmlMailImage> images)
		{
			var imageList = new List<HtmlMailImage> ();

			// pos starts at -1 so the first search begins at index 0. Matching is exact and
			// case-sensitive: only the literal text img src=" is found.
			for (int pos = -1; true;)
			{
				pos = body.IndexOf ("img src=\"", pos+1);

				if (pos < 0)
				{
					break;
				}
				
				// 9 is the length of img src=", so start is the first character of the path.
				// Example: in <img src="logo.png"> start points at l, end at the closing quote,
				// and path is logo.png.
				int start = pos + 9;
				int end = body.IndexOf ('"', start);

				string path = body.Substring (start, end-start);
				// Lowercased so that LOGO.PNG maps the same way as logo.png.
				string ext = System.IO.Path.GetExtension (path).ToLowerInvariant ();

				// Paths are checked as written, so relative ones resolve against the process's
				// current directory.
				if (!File.Exists (path))
				{
					throw new ArgumentException ("Image pas trouvée: " + path);
				}
				
				// The path is passed for both of the first two arguments; the replacement below
				// rewrites the src to cid:path, so the resource's content id must equal that path.
				imageList.Add (new HtmlMailImage (path, path, GetImageMimeType (path, ext)));

				pos = end+1;
			}

			// Replace rewrites every occurrence at once, exactly the ones scanned above, e.g.
			// src="logo.png" becomes src="cid:logo.png"; entity encoding runs after this rewrite.
			var text = Mail.EncodeHtmlText (body.Replace ("img src=\"", "img src=\"cid:"));
			var view = AlternateView.CreateAlternateViewFromString (text, Encoding.Default, "text/html");

			// Caller-supplied images are embedded as given; no src is rewritten for them, so their
			// content ids must match cid references already in the body.
			if (images != null)
			{
				imageList.AddRange (images);
			}
			
			foreach (var image in imageList)
			{
				// LinkedResource opens the file by path; Base64 keeps the binary image data intact
				// in transit.
				var resource = new LinkedResource (image.Path, image.MimeType)
				{
					ContentId = image.ContentId,
					TransferEncoding = TransferEncoding.Base64
				};
				
				view.LinkedResources.Add (resource);
			}
			
			this.message.AlternateViews.Add (view);
		}
		
		/// <summary>
		/// .jpeg and any other extension throw; name only feeds the error message.
		/// </summary>
		private static string GetImageMimeType(string name, string ext)
		{
			switch (ext)
			{
				case ".png":
					return "image/png";
				case ".jpg":
					return "image/jpeg";
				case ".gif":
					return "image/gif";
			}

			throw new ArgumentException ("Nom d'image incorrect, extension non reconnue: " + name);
		}

		public void AddTo(string address)
		{
			this.message.To.Add (new MailAddress (address, null, encoding));
		}

		public void AddCC(string address)
		{
			this.message.CC.Add (new MailAddress (address, null, encoding));
		}
		
		public void AddBcc(string address)
		{
			this.message.Bcc.Add (new MailAddress (address, null, encoding));
		}

		public void AddTextAttachment(string text, string name)
		{
			// The text is encoded with the instance encoding, and the attachment is shown under
			// name.
			var attachment = Attachment.CreateAttachmentFromString (text, name, encoding, "text/plain");
			
			this.message.Attachments.Add (attachment);
		}
		
		public void AddFileAttachment(string path, string name, string mediaType)
		{
			// The file is opened now and stays open until ClearMessage or Dispose closes it
			// through the streams list, so it must exist when this is called.
			var stream = new FileStream (path, FileMode.Open, FileAccess.Read);
			var attachment = new Attachment (stream, name, mediaType);
			
			this.message.Attachments.Add (attachment);
			this.streams.Add (stream);
		}


		public static bool							UseBluewinSmtp
		{
			get;
			set;
		}

		/// <summary>
		/// Null or empty input comes back unchanged. Only characters listed in GetReplacementRules
		/// become entities, and &amp;, &lt; and &gt; are left alone, so existing markup passes
		/// through; for example "&lt;b&gt;été&lt;/b&gt;" becomes
		/// "&lt;strong&gt;&amp;eacute;t&amp;eacute;&lt;/strong&gt;".
		/// </summary>
		public static string EncodeHtmlText(string sourceText)
		{
			//	Encode le texte donné pour qu'il soit conforme en HTML.
			
			if (!string.IsNullOrEmpty (sourceText))
			{
				if (sourceText[0] == '\uFEFF')
				{
					//	Enlève la marque d'ordre des octets (Byte order mark, BOM) s'il y
					//	en avait une en début de texte pour ne pas interférer avec le
					//	préambule du document HTML (<html>, <head>, <body> etc.).

					sourceText = sourceText.Substring (1);
				}

				//	é, ...  ==> &eacute;, etc.

				sourceText = sourceText.Replace ("&nbsp;", "&#160;");

				// Each rule is a Replace over the whole string, so the text is scanned once per
				// table entry.
				foreach (var pair in Mail.GetReplacementRules ())
				{
					sourceText = sourceText.Replace (pair.Value, pair.Key);
				}
				
				sourceText = sourceText.Replace ("<b>", "<strong>");
				sourceText = sourceText.Replace ("</b>", "</strong>");
				sourceText = sourceText.Replace ("<i>", "<em>");
				sourceText = sourceText.Replace ("</i>", "</em>");
			}

			return sourceText;
		}

		/// <summary>
		/// Yields pairs of entity and character, in that order, and parses the table below anew
		/// each time it is enumerated.
		/// </summary>
		private static IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> GetReplacementRules()
		{
			String[] entities =
				{
					"Œ    Capital OE diphtong (ligature) ('&OElig;')",
					"œ    Small oe diphtong (ligature) ('&oelig;')",
					"À    Capital A, grave accent ('&Agrave;')",
					"Á    Capital A, acute accent ('&Aacute;')",
					"Â    Capital A, circumflex accent ('&Acirc;')",
					"Ã    Capital A, tilde ('&Atilde;')",
					"Ä    Capital A, dieresis or umlaut mark ('&Auml;')",
					"Å    Capital A, ring ('&Aring;')",
					"Æ    Capital AE dipthong (ligature) ('&AElig;')",
					"Ç    Capital C, cedilla ('&Ccedil;')",
					"È    Capital E, grave accent ('&Egrave;')",
					"É    Capital E, acute accent ('&Eacute;')",
					"Ê    Capital E, circumflex accent ('&Ecirc;')",
					"Ë    Capital E, dieresis or umlaut mark ('&Euml;')",
					"Ì    Capital I, grave accent ('&Igrave;')",
					"Í    Capital I, acute accent ('&Iacute;')",
					"Î    Capital I, circumflex accent ('&Icirc;')",
					"Ï    Capital I, dieresis or umlaut mark ('&Iuml;')",
					"Ð    Capital Eth, Icelandic ('&ETH;')",
					"Ñ    Capital N, tilde ('&Ntilde;')",
					"Ò    Capital O, grave accent ('&Ograve;')",
					"Ó    Capital O, acute accent ('&Oacute;')",
					"Ô    Capital O, circumflex accent ('&Ocirc;')",
					"Õ    Capital O, tilde ('&Otilde;')",
					"Ö    Capital O, dieresis or umlaut mark ('&Ouml;')",
					"Ø    Capital O, slash ('&Oslash;')",
					"Ù    Capital U, grave accent ('&Ugrave;')",
					"Ú    Capital U, acute accent ('&Uacute;')",
					"Û    Capital U, circumflex accent ('&Ucirc;')",
					"Ü    Capital U, dieresis or umlaut mark ('&Uuml;')",
					"Ý    Capital Y, acute accent ('&Yacute;')",
					"Þ    Capital THORN, Icelandic ('&THORN;')",
					"ß    Small sharp s, German (sz ligature) ('&szlig;')",
					"à    Small a, grave accent ('&agrave;')",
					"á    Small a, acute accent ('&aacute;')",
					"â    Small a, circumflex accent ('&acirc;')",
					"ã    Small a, tilde ('&atilde;')",
					"ä    Small a, dieresis or umlaut mark ('&auml;')",
					"å    Small a, ring ('&aring;')",
					"æ    Small ae dipthong (ligature) ('&aelig;')",
					"ç    Small c, cedilla ('&ccedil;')",
					"è    Small e, grave accent ('&egrave;')",
					"é    Small e, acute accent ('&eacute;')",
					"ê    Small e, circumflex accent ('&ecirc;')",
					"ë    Small e, dieresis or umlaut mark ('&euml;')",
					"ì    Small i, grave accent ('&igrave;')",
					"í    Small i, acute accent ('&iacute;')",
					"î    Small i, circumflex accent ('&icirc;')",
					"ï    Small i, dieresis or umlaut mark ('&iuml;')",
					"ð    Small eth, Icelandic ('&eth;')",
					"ñ    Small n, tilde ('&ntilde;')",
					"ò    Small o, grave accent ('&ograve;')",
					"ó    Small o, acute accent ('&oacute;')",
					"ô    Small o, circumflex accent ('&ocirc;')",
					"õ    Small o, tilde ('&otilde;')",
					"ö    Small o, dieresis or umlaut mark ('&ouml;')",
					"ø    Small o, slash ('&oslash;')",
					"ù    Small u, grave accent ('&ugrave;')",
					"ú    Small u, acute accent ('&uacute;')",
					"û    Small u, circumflex accent ('&ucirc;')",
					"ü    Small u, dieresis or umlaut mark ('&uuml;')",
					"ý    Small y, acute accent ('&yacute;')",
					"þ    Small thorn, Icelandic ('&thorn;')",
					"ÿ    Small y, dieresis or umlaut mark ('&yuml;')",
					"€    Euro currenty sign ('&euro;')",
					"«    Left angle quote ('&laquo;')",
					"»    Right angle quote ('&raquo;')",
					"–    En dash ('&ndash;')",
					"—    Em dash ('&mdash;')",
				};

			foreach (string value in entities)
			{
				int pos1 = value.IndexOf ("('");
				int pos2 = value.IndexOf ("')");
				
				// Example: for the é entry, pos1 is at "('" and the entity between the markers is
				// &eacute;, while é is the first character. Entries lacking either marker are
				// skipped.
				if (pos1 > 0 && pos2 > pos1)
				{
					string character = value.Substring (0, 1);
					string entity = value.Substring (pos1+2, pos2-pos1-2);

					// Key is the entity and Value the character, which is why EncodeHtmlText
					// replaces Value with Key.
					yield return new KeyValuePair<string, string> (entity, character);
				}
			}
		}
	
		
		#region IDisposable Members

		public void Dispose()
		{
			this.Close ();
		}

		#endregion

		/// <summary>
		/// Closes tracked attachment files, disposes the message and swaps in a new one, so the
		/// instance stays usable after Dispose or ClearMessage; the SMTP client itself is not
		/// disposed.
		/// </summary>
		private void Close()
		{
			this.streams.ForEach (stream => stream.Close ());
			this.streams.Clear ();

			this.message.Dispose ();
			this.message = new System.Net.Mail.MailMessage ();
		}

		public string SendWithDialog()
		{
			var wait = new Common.Net.WaitSending ();
			
			// Subscribed before SendAsync so the completion cannot be missed, and removed after
			// the dialog returns so repeated calls do not stack handlers.
			this.client.SendCompleted += this.HandleSendCompleted;
			// The WaitSending instance travels as user state and comes back in the completion
			// event.
			this.client.SendAsync (this.message, wait);
			
			wait.Animated = true;
			// ShowDialog blocks this thread while the send runs; ErrorMessage is read only after
			// it returns.
			wait.ShowDialog ();

			this.client.SendCompleted -= this.HandleSendCompleted;

			return wait.ErrorMessage;
		}

		private void HandleSendCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
		{
			var wait = e.UserState as Common.Net.WaitSending;
			
			// A null ErrorMessage means the send succeeded; otherwise it holds the exception text.
			wait.ErrorMessage = e.Error == null ? null : e.Error.Message;
			wait.Finished     = true;
		}
		
		/// <summary>
		/// Streams opened by AddFileAttachment, owned here and closed in Close.
		/// </summary>
		List<Stream>						streams;
		Encoding							encoding;
		MailMessage							message;
		System.Net.Mail.SmtpClient			client;
		CredentialCache						credentials;
	}
}
