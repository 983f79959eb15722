/*
 * Parses the line-based settings file, checks it against its signature line, and exposes the slot
 * names, sender, FTP credentials, web pages and expiration date. Each recognized line starts with
 * a five-character tag. All tagged lines except SIGN: are joined with "\n" in file order, and the
 * SHA-512 hash of that text must match the base64 SIGN: value. Fields are assigned only after the
 * signature and required-field checks pass, so a failed load keeps the previous values.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Collections;


namespace Quanotra.CryptoBackup
{
	public sealed class SettingsManager
	{
		public SettingsManager()
		{
		}

		/// <summary>
		/// Reports a mismatch by throwing. An empty or missing signature, bad base64, a different
		/// length or any differing byte all count as a mismatch.
		/// </summary>
		public void CheckSignature(string text, string signature)
		{
			SHA512 sha = SHA512.Create ();

			bool match = false;
			
			if ((signature != null) &&
			    (signature.Length > 0))
			{
				try
				{
					byte[] bytes = UTF8Encoding.UTF8.GetBytes (text);
					byte[] hash  = sha.ComputeHash (bytes);
					byte[] f_sig = Convert.FromBase64String (signature);

					if (hash.Length == f_sig.Length)
					{
						match = true;

						for (int i = 0; i < hash.Length; i++)
						{
							if (hash[i] != f_sig[i])
							{
								match = false;
								break;
							}
						}
					}
				}
				catch
				{
					match = false;
				}
			}

			if (!match)
			{
				throw new System.ApplicationException (ResourceManager.GetText (ResourceId.CorruptedSettings));
			}
		}

		public bool LoadSettings()
		{
			return this.LoadSettings (SettingsManager.SettingsFilePath);
		}
		public bool LoadSettings(string path)
		{
			ArrayList newslots        = new ArrayList ();
			StringBuilder         text = new StringBuilder ();
			string                from = null;
			string[]              cred = null;
			string                date = null;
			string                sign = null;
			string newWeb   = null;
            string retWeb = null;

			// Decodes with the system default encoding, while the hash is taken over the UTF-8
			// bytes of the rebuilt text.
			using (StreamReader reader = new StreamReader (path, System.Text.Encoding.Default))
			{
				string line;

				// SLOT: lines pile up in order, while every other tag keeps its last value; every
				// tagged line is hashed. Blank lines are skipped and left out of the hash. Any
				// other untagged line shows a message and returns false.
				while ((line = reader.ReadLine ()) != null)
				{
					if (line.StartsWith ("SLOT:"))
					{
						newslots.Add (line.Substring (5));

						text.Append (line);
						text.Append ("\n");
					}
					else if (line.StartsWith ("FROM:"))
					{
						from = line.Substring (5);

						text.Append (line);
						text.Append ("\n");
					}
					else if (line.StartsWith ("DATE:"))
					{
						date = line.Substring (5);

						text.Append (line);
						text.Append ("\n");
					}
					else if (line.StartsWith ("CRED:"))
					{
						// Must split on colons into exactly four parts: site, directory, user and
						// password. None of these may therefore contain a colon.
						cred = line.Substring (5).Split ('\u003A');

						text.Append (line);
						text.Append ("\n");
					}
					else if (line.StartsWith ("SIGN:"))
					{
						sign = line.Substring (5);
					}
					else if (line.StartsWith ("WEB>:"))
					{
						newWeb = line.Substring (5);

						text.Append (line);
						text.Append ("\n");
					}
					else if (line.StartsWith ("WEB<:"))
					{
						retWeb = line.Substring (5);

						text.Append (line);
						text.Append ("\n");
					}
					else if (line.Trim ().Length > 0)
					{
						ResourceManager.DisplayErrorMessage (ResourceId.InvalidSettingsFile, path);

						return false;
					}
				}
			}
			
			this.CheckSignature (text.ToString (), sign);

			if ((from == null)	||
				(cred == null)	||
				(cred.Length != 4) ||
				(date == null)	||
				(newslots.Count == 0)	||
				(newWeb == null)	||
				(retWeb == null))
			{
				throw new ApplicationException (ResourceManager.GetText (ResourceId.InvalidSettings));
			}
			else
			{
				// DATE: holds a tick count, where 0 is the start of year 1. A non-numeric value
				// throws here, before any field is assigned.
				this.service_date = new System.DateTime (long.Parse (date));
				this.slots        = new string[newslots.Count];
				newslots.CopyTo (this.slots);
				this.from_user     = from;
				this.cred_site     = cred[0];
				this.cred_site_dir = cred[1];
				this.cred_user     = cred[2];
				this.cred_pass     = cred[3];
				this.http_upload   = newWeb;
				this.http_download = retWeb;
				return true;
			}

		}

		/// <summary>
		/// Drops the last segment of Application.UserAppDataPath, which the framework takes from
		/// the product version, so every version shares one file.
		/// </summary>
		public static string SettingsFilePath
		{
			get
			{
				string com_local_path = Application.UserAppDataPath;
				int    end_dir        = com_local_path.LastIndexOfAny (new char[] {'\\', '/'});

				return Path.Combine (com_local_path.Substring (0, end_dir), SettingsManager.SettingsFileName);
			}
		}
		/// <summary>
		/// Returns a copy, so callers cannot change the loaded slots; the array is empty before any
		/// successful load.
		/// </summary>
		public string[] SlotNames
		{
			get
			{
				if (this.slots == null)
				{
					return new string[0];
				}
				else
				{
					string[] set = new string[this.slots.Length];
					this.slots.CopyTo (set, 0);

					return set;
				}
			}
		} 
		public string FromUser
		{
			get
			{
				return this.from_user;
			}
		}
		
		public string ServerFtpSite
		{
			get
			{
				return this.cred_site;
			}
		}
		public string ServerFtpDirectory
		{
			get
			{
				return this.cred_site_dir;
			}
		}
		public string ServerFtpUser
		{
			get
			{
				return this.cred_user;
			}
		}
		public string ServerFtpPassword
		{
			get
			{
				return this.cred_pass;
			}
		}

		public string ServerWebUploadPage
		{
			get
			{
				return this.http_upload;
			}
		}
		public string ServerWebDownloadPage
		{
			get
			{
				return this.http_download;
			}
		}
		/// <summary>
		/// Default DateTime until a load succeeds.
		/// </summary>
		public System.DateTime ExpirationDate
		{
			get
			{
				return this.service_date;
			}
		}



		private const string SettingsFileName = "cryptobackup-settings.ini";

		private string[]  slots;
		private string    from_user;

		private string    cred_site;
		private string    cred_site_dir;
		private string    cred_user;
		private string    cred_pass;

		private string    http_upload;
		private string    http_download;

		private System.DateTime service_date;

		
	}
}
