/*
 * Entry point that picks, from the command line, whether to decrypt a file, import a settings
 * file, or encrypt a file and upload it to a slot. It holds the one SettingsManager that every
 * path reads. A single path given by double-clicking a file is rewritten, by its extension, into
 * the same three-argument form as an explicit switch. Encryption writes header lines followed by
 * wrapped base64 cipher text, and DecryptFile finds that text again after the "Data:" marker. Both
 * encryption and decryption read the expiration date and slot list from the shared settings.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Text;

using System.Diagnostics;
using System.Security.Cryptography;


namespace Quanotra.CryptoBackup
{
	internal class Program
	{
		/// <summary>
		/// Setting it also sets the calling thread's UI culture, so text from GetText follows the
		/// same culture. The stored value starts as the UI culture current when the class
		/// initializes.
		/// </summary>
		public static System.Globalization.CultureInfo CurrentUICulture
		{
			get
			{
				return Program.culture;
			}
			set
			{
				System.Threading.Thread.CurrentThread.CurrentUICulture = value;
				Program.culture = value;
			}
		}
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles ();
			Application.SetCompatibleTextRenderingDefault (false);

			// Index 0 holds the executable path, so one user argument gives Length 2.
			string[] args = Environment.GetCommandLineArgs ();
			bool handled  = false;

			try
			{
				if (args.Length == 2)
				{
					// Lowercased only for the extension test; args[1] is passed on unchanged, so
					// "Report.E-CRYPT" becomes -decrypt Report.E-CRYPT.
					string extension = args[1].ToLowerInvariant ();
					
					if (extension.EndsWith (".e-cryptset"))
					{
						args = new string[] { args[0], "-settings", args[1] };
					}
					else if (extension.EndsWith (".e-crypt"))
					{
						args = new string[] { args[0], "-decrypt", args[1] };
					}	
				}
				if (args.Length == 3)
				{
					switch (args[1])
                    {
						case "-decrypt":
							// A failed load is ignored here, and DecryptFile then uses whatever
							// the shared settings hold.
							AttemptLoadSettings ();
							DecryptFile (args[2]);
							handled = true;
							break;
						case "-settings":
							if (RegisterSettings (args[2]))
							{
								ResourceManager.DisplayInfoMessage (ResourceId.MsgSettingsImportOk, settings.SlotNames.Length, settings.FromUser);
							}
							else
							{
								ResourceManager.DisplayErrorMessage (ResourceId.ErrSettingRegistrationFailed);
							}
							handled = true;
							break;

					}
				}
				// Expects -automail or -automail=<culture>, then a 1-based slot number and a file
				// path, with an optional window handle that parents the dialogs. A settings load
				// failure here reaches the outer catch.
				if ((args.Length >= 4) &&
				    (args[1].IndexOf ("-automail") == 0))
				{
					LoadSettings ();
					// Index 9 is just after "-automail", so "-automail=fr-CH" sets the culture
					// from "fr-CH". An unknown culture name is ignored.
					if (args[1].IndexOf ("=") == 9)
					{
						try
						{
							Program.CurrentUICulture = new System.Globalization.CultureInfo (args[1].Substring (10));
						}
						catch
						{
						}
					}
					
					Win32HandleWrapper parent = null;
					int slot = -1;
					
					try
					{
						// Converts to a 0-based index. A non-number leaves -1, which the range
						// check rejects and reports as slot 0.
						slot = int.Parse (args[2]) - 1;
					}
					catch
					{
					}

					if (args.Length >= 5)
					{
						try
						{
							parent = new Win32HandleWrapper (args[4]);
						}
						catch
						{
						}
					}
					
					string name       = args[3];
					int slot_nb       = settings.SlotNames.Length;

					// With 3 slots, valid indices are 0 to 2, so the user may pass 1, 2 or 3.
					if ((slot >= slot_nb) ||
					    (slot < 0))
					{
						ResourceManager.DisplayErrorMessage (parent, ResourceId.ErrSlotInvalid, slot+1);
					}
					else
					{
						string out_file = name + ".e-crypt";
						
						try
						{
							if (EncryptFile (name, out_file, slot, parent))
							{
								UploadManager upload = new UploadManager (settings);
								
								upload.UploadFile (settings.SlotNames[slot], out_file, parent);
								ResourceManager.DisplayInfoMessage (parent, ResourceId.MsgUploadOk, slot+1);
							}
						}
						finally
						{
							// Removes the temporary encrypted copy whether encryption, upload or
							// the success message succeeds or throws.
							if (File.Exists (out_file))
							{
								File.Delete (out_file);
							}
						}
					}
					handled = true;
				}
			}
			catch (Exception e)
			{
				ResourceManager.DisplayErrorMessage (ResourceId.GenericException, e.Message);
				return;
			}
			
			// Reached when the arguments match none of the forms, such as a wrong count or an
			// unknown switch.
			if (!handled)
			{
				ResourceManager.DisplayInfoMessage (ResourceId.NothingToDoMessage);
			}
			return;
		}

		#region File Encryption

		/// <summary>
		/// Accepts only names ending in .e-crypt, in any case. The plaintext goes to the desktop
		/// under the name without that extension. A name ending in k1 is written and opened at
		/// once; anything else is saved where the user picks. A missing input and an undecryptable
		/// body each get their own message. Every other failure, including a cancelled dialog,
		/// reaches the generic decryption-failed message.
		/// </summary>
		public static bool DecryptFile(string name)
		{
			string extension = ".e-crypt";

			if (name.ToLowerInvariant ().EndsWith (extension))
			{
				string in_file  = name;
				string out_file = name.Substring(0, name.Length - extension.Length);

				if (! File.Exists (in_file))
				{
					ResourceManager.DisplayErrorMessage (ResourceId.ErrNoFile, in_file);
					return false;
				}
				// Keeps only the file name, so C:\Backups\ledger.k1.e-crypt becomes ledger.k1 on
				// the desktop.
				out_file = SafeEngine.MakeDesktopFilePath (out_file);

				Quanotra.CryptoBackup.Dialogs.PasswordDialog pwd = new Quanotra.CryptoBackup.Dialogs.PasswordDialog ();
				pwd.EndDate = settings.ExpirationDate;
				pwd.DefineSettings (false);
				
				if (pwd.ShowDialog () == DialogResult.OK)
				{
					string key = pwd.ValidatedPassword;
					if ((key != null) &&
						(key.Length > 0))
					{
						using (FileStream input = new FileStream (in_file, FileMode.Open, FileAccess.Read))
						{
							byte[] bulk = new byte[input.Length];
							byte[] decrypted;

							input.Read (bulk, 0, bulk.Length);

							// Files written by EncryptFile start with header lines. Without the
							// "Data:" marker, the whole file is taken as base64 text.
							byte[] encrypted = SafeEngine.ExtractBody (bulk);

							if (encrypted == null)
							{
								encrypted = bulk;
							}

							try
							{
								// The CR LF breaks between lines stay in the string;
								// Convert.FromBase64String skips white space, so the wrapped lines
								// decode as one.
								decrypted = SafeEngine.DecryptDataFromBase64String (Encoding.ASCII.GetString (encrypted), key);
							}
							catch
							{

								ResourceManager.DisplayErrorMessage (ResourceId.CannotDecrypt, in_file);
								return false;
							}

							if (decrypted != null)
							{
								// Compares the lowercased name, so ledger.K1 is also opened
								// directly.
								if (out_file.ToLowerInvariant ().EndsWith ("k1"))
								{
									//	Directly save the document to the disk and start it immediately.

									using (FileStream output = new FileStream (out_file, FileMode.Create, FileAccess.Write))
									{
										output.Write (decrypted, 0, decrypted.Length);
									}

									Process.Start (out_file);
									return true;
								}
								else
								{
									//	Any other file: ask the user where to save it.

									SaveFileDialog dialog = new SaveFileDialog ();

									dialog.OverwritePrompt = true;
									// Off so the suggested name, which already has its extension,
									// is kept as it is.
									dialog.AddExtension    = false;
									dialog.DefaultExt      = Path.GetExtension (out_file);
									dialog.FileName        = out_file;
									dialog.Title           = ResourceManager.GetText (ResourceId.SaveAsTitle);
									dialog.Filter          = ResourceManager.GetText (ResourceId.FilterAllFiles);
									dialog.FilterIndex     = 0;

									if (dialog.ShowDialog () == DialogResult.OK)
									{
										out_file = dialog.FileName;

										using (FileStream output = new FileStream (out_file, FileMode.Create, FileAccess.Write))
										{
											output.Write (decrypted, 0, decrypted.Length);
										}

										ResourceManager.DisplayInfoMessage (ResourceId.MsgDecryptionOk, out_file);
										return true;
									}

								}
							}
						}
					}
				}
			}
            ResourceManager.DisplayErrorMessage (ResourceId.ErrDecryptionFailed, name);
			return false;
		}
		/// <summary>
		/// Encrypts the whole input in memory with the confirmed password and wraps the base64 text
		/// at 72 characters per CR LF line. Writes a UTF-8 header to out_name, then the ASCII body.
		/// The header holds the slot count, the expiration date in short form, the 1-based slot,
		/// the sender and the input path. It ends with "Data:" and a blank line, which ExtractBody
		/// searches for. Returns false for a missing input, a cancelled dialog or an empty
		/// password.
		/// </summary>
		public static bool EncryptFile(string in_name, string out_name, int slot_num, IWin32Window parent)
		{
			if (!File.Exists (in_name))
			{
				ResourceManager.DisplayErrorMessage (parent, ResourceId.ErrNoFile, in_name);
				return false;
			}

			Quanotra.CryptoBackup.Dialogs.PasswordDialog pwd = new Quanotra.CryptoBackup.Dialogs.PasswordDialog ();
			pwd.EndDate = settings.ExpirationDate;
			pwd.DefineSettings (true);

			if (pwd.ShowDialog (parent) == DialogResult.OK)
			{
				string key = pwd.ValidatedPassword;
				if ((key != null) &&
					(key.Length > 0))
				{
					using (FileStream input = new FileStream (in_name, FileMode.Open, FileAccess.Read))
					{
						byte[] bin = new byte[input.Length];

						input.Read (bin, 0, bin.Length);

                        string data = SafeEngine.EncryptDataToBase64String(bin, key);
						int i = 0;
						int l = data.Length;
						StringBuilder b = new StringBuilder ();

						while (i < l)
						{
							// For example, 150 characters become lines of 72, 72 and 6, each
							// ending in CR LF.
							int segment = Math.Min (72, l - i);
							b.Append (data.Substring (i, segment));
							b.Append ("\r\n");
							i += segment;
						}
						data = b.ToString ();
						
						using (FileStream output = new FileStream (out_name, FileMode.Create, FileAccess.Write))
						{
							StringBuilder header = new StringBuilder ();

							header.Append("Head: CRESUS Safe - ");
							header.Append (settings.SlotNames.Length.ToString ());
							header.Append (" - ");
							header.Append (settings.ExpirationDate.ToString ("d"));
							header.Append (" [slot.");
							header.Append ((slot_num+1).ToString ());
							header.Append ("]");
							header.Append ("\r\n");
							header.Append ("From: <");
							header.Append (settings.FromUser);
							header.Append (">\r\n");
							header.Append ("Body: QUANOTRA Encryption; Revision=2.0;");
							header.Append ("\r\n");
							header.Append ("Name: ");
							header.Append (in_name);
							header.Append ("\r\n");
							header.Append ("Data:\r\n");
							header.Append ("\r\n");

							byte[] h = UTF8Encoding.UTF8.GetBytes (header.ToString ());
							byte[] d = Encoding.ASCII.GetBytes (data);

							output.Write (h, 0, h.Length);
							output.Write (d, 0, d.Length);
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Takes a 0-based slot id and follows the same steps as the -automail branch of Main. It
		/// also clears the temporary file's attributes first, so a read-only copy can still be
		/// deleted.
		/// </summary>
		public static void EncryptAndUpload(string file_name, int slot_id, IWin32Window parent)
		{
			try
			{
				LoadSettings ();
				int slot_nb = settings.SlotNames.Length;
				if ((slot_id >= slot_nb) ||
				        (slot_id < 0))
				{
					ResourceManager.DisplayErrorMessage (parent, ResourceId.ErrSlotInvalid, slot_id+1);
				}
				else
				{
					string out_file = file_name + ".e-crypt";
					
					try
					{
						if (EncryptFile (file_name, out_file, slot_id, parent))
						{
							UploadManager upload = new UploadManager (settings);
							
							upload.UploadFile (settings.SlotNames[slot_id], out_file, parent);
							ResourceManager.DisplayInfoMessage (parent, ResourceId.MsgUploadOk, slot_id+1);
						}
					}
					finally
					{
						if (File.Exists (out_file))
						{
							File.SetAttributes (out_file, FileAttributes.Normal);
							File.Delete (out_file);
						}
					}
				}
			}
			catch (Exception e)
			{
				ResourceManager.DisplayErrorMessage (ResourceId.GenericException, e.Message);
				return;
			}
		}

		#endregion

		#region Client Settings

		/// <summary>
		/// Used where missing or corrupt settings should not stop the action; any exception,
		/// including one for a bad signature, is dropped.
		/// </summary>
		public static void AttemptLoadSettings()
		{
			try
			{
				LoadSettings ();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Reloads the per-user settings file and copies the slot count into the registry; read and
		/// verification errors propagate.
		/// </summary>
		public static void LoadSettings()
		{
			settings.LoadSettings ();
			CustomInstaller.SlotCount = settings.SlotNames.Length;
		}

		/// <summary>
		/// Loads and verifies the candidate first, so a bad file never replaces the installed one.
		/// An untagged line returns false, while a bad signature or a missing field throws. The old
		/// copy's attributes are cleared so a read-only copy can be deleted, and settings are then
		/// reloaded from the new location.
		/// </summary>
		public static bool RegisterSettings(string sourcePath)
		{
			if (settings.LoadSettings(sourcePath) == false)
			{
				return false;
			}
			
			string settingsPath = SettingsManager.SettingsFilePath;
			
			if (File.Exists (settingsPath))
			{
				File.SetAttributes (settingsPath, FileAttributes.Normal);
				File.Delete (settingsPath);
			}
			
			File.Copy (sourcePath, settingsPath);
			
			LoadSettings ();
			
			return true;
		}
		
		/// <summary>
		/// The single shared instance read by every command path and handed to UploadManager.
		/// </summary>
		private static readonly SettingsManager settings = new SettingsManager ();
		private static System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentUICulture;

		#endregion
		
		#region Resources Lookup

		/// <summary>
		/// Handles children before the control itself, and changes only controls still in regular
		/// Microsoft Sans Serif. The size scales from 8.25 pt: with a 9 pt font, a 16.5 pt control
		/// becomes 18 pt.
		/// </summary>
		internal static void SetFontRecursively(Control control, System.Drawing.Font font)
		{
			foreach (Control child in control.Controls)
			{
				SetFontRecursively (child, font);
			}

			if ((control.Font.Name == "Microsoft Sans Serif") &&
			    ((control.Font.Style == System.Drawing.FontStyle.Regular)))
			{
				float size = font.Size * control.Font.Size / 8.25f;
				
				control.Font = new System.Drawing.Font (font.FontFamily, size, font.Style);
			}
		}

		#endregion
	}
}
