using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Quanotra.CryptoBackup;
using Xunit;

namespace Quanotra.Tests
{
	public class ProgramTests
	{
		[Fact]
		public void MainWithNothingToDoSaysSo()
		{
			foreach (ResourceId id in Enum.GetValues (typeof (ResourceId)))
			{
				Assert.False (string.IsNullOrEmpty (ResourceManager.GetText (id)), id.ToString ());
			}

			//	The test host's own arguments name neither a file nor a mode.
			MethodInfo main = typeof (Program).GetMethod ("Main", BindingFlags.NonPublic | BindingFlags.Static);

			// The run must show exactly one message box, the nothing-to-do text.
			Assert.Equal (new[] { ResourceManager.FormatText (ResourceId.NothingToDoMessage) }, DialogAnswers.Answer (() => main.Invoke (null, null), null));
		}

		[Fact]
		public void RegisterSettingsChecksAndImportsTheSettingsFile()
		{
			string[] lines = { "SLOT:first", "SLOT:second", "SLOT:third", "FROM:someone@localhost", "DATE:" + new DateTime (2030, 6, 30).Ticks, "CRED:127.0.0.1:dir:user:pass", "WEB>:http://127.0.0.1/up?{0}{1}{2}", "WEB<:http://127.0.0.1/down" };
			string path = this.WriteSettings ("good.e-cryptset", lines, ProgramTests.Sign (lines));

			// A valid file shows no message box, is copied byte for byte, and each SLOT line
			// counts: three slots.
			Assert.Empty (DialogAnswers.Answer (() => Assert.True (Program.RegisterSettings (path)), null));
			Assert.Equal (File.ReadAllBytes (path), File.ReadAllBytes (SettingsManager.SettingsFilePath));
			Assert.Equal (3, CustomInstaller.SlotCount);

			// A line outside the signature makes the file invalid, reported in a message box.
			string stray = this.WriteSettings ("stray.e-cryptset", lines.Concat (new[] { "OTHER:x" }).ToArray (), ProgramTests.Sign (lines));
			Assert.Equal (new[] { ResourceManager.FormatText (ResourceId.InvalidSettingsFile, stray) }, DialogAnswers.Answer (() => Assert.False (Program.RegisterSettings (stray)), null));

			// A signed line changed after signing throws instead of returning false.
			string changed = this.WriteSettings ("changed.e-cryptset", lines.Select (l => l.Replace ("third", "fourth")).ToArray (), ProgramTests.Sign (lines));
			Assert.Equal (ResourceManager.GetText (ResourceId.CorruptedSettings), Assert.Throws<ApplicationException> (() => Program.RegisterSettings (changed)).Message);

			// Correctly signed but lacking FROM still fails, and the earlier import's three slots
			// remain.
			string[] no_from = lines.Where (l => !l.StartsWith ("FROM:")).ToArray ();
			string missing = this.WriteSettings ("missing.e-cryptset", no_from, ProgramTests.Sign (no_from));
			Assert.Equal (ResourceManager.GetText (ResourceId.InvalidSettings), Assert.Throws<ApplicationException> (() => Program.RegisterSettings (missing)).Message);
			Assert.Equal (3, CustomInstaller.SlotCount);
		}

		[Fact]
		public void EncryptAndUploadSendsTheBackupToTheSlot()
		{
			string local = Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "local.e-cryptset");
			Assert.True (Program.RegisterSettings (local));

			string   file = Path.Combine (this.folder, "accounts.dat");
			byte[]   data = Encoding.UTF8.GetBytes ("ledger of the year, with accents: é à ü");
			// Temporary files present before the run; any new one afterwards was left behind by
			// the upload.
			string[] temp = Directory.GetFiles (Path.GetTempPath (), "*.tmp");

			File.WriteAllBytes (file, data);

			// Slots are numbered from one in messages: slot 0 is reported as 1, slot 8 below as 9.
			Assert.Equal (new[] { ResourceManager.FormatText (ResourceId.MsgUploadOk, 1) }, DialogAnswers.Answer (() => Program.EncryptAndUpload (file, 0, null), null, ProgramTests.Password));

			byte[] stored = File.ReadAllBytes (DialogAnswers.Servers ("slots", "office", "accounts.dat.e-crypt"));
			Assert.Equal (data, SafeEngine.DecryptDataFromBase64String (Encoding.ASCII.GetString (SafeEngine.ExtractBody (stored)), ProgramTests.Password));
			Assert.StartsWith ("Head: CRESUS Safe - 2 - ", Encoding.UTF8.GetString (stored));
			Assert.False (File.Exists (file + ".e-crypt"));
			Assert.Empty (Directory.GetFiles (Path.GetTempPath (), "*.tmp").Except (temp));

			Assert.Equal (new[] { ResourceManager.FormatText (ResourceId.ErrSlotInvalid, 9) }, DialogAnswers.Answer (() => Program.EncryptAndUpload (file, 8, null), null));
			Assert.Equal (new[] { ResourceManager.FormatText (ResourceId.ErrNoFile, file + "x") }, DialogAnswers.Answer (() => Program.EncryptAndUpload (file + "x", 0, null), null));

			//	No FTP server there: the five attempts fail and the upload page is not called.
			string[] down = File.ReadAllLines (local).Where (l => !l.StartsWith ("SIGN:")).Select (l => l.StartsWith ("CRED:") ? "CRED:127.0.0.2:incoming:backup:backup-password" : l).ToArray ();
			Assert.True (Program.RegisterSettings (this.WriteSettings ("down.e-cryptset", down, ProgramTests.Sign (down))));
			// The failure shows as one message box carrying the socket's error text.
			Assert.Equal (new[] { ResourceManager.FormatText (ResourceId.GenericException, "Connection refused") }, DialogAnswers.Answer (() => Program.EncryptAndUpload (file, 0, null), null, ProgramTests.Password));
		}

		[Fact]
		public void DecryptFileGivesBackTheEncryptedFile()
		{
			byte[] data = Encoding.UTF8.GetBytes ("the books, to be kept safe");
			string desktop = Environment.GetFolderPath (Environment.SpecialFolder.DesktopDirectory);
			string opened = this.Encrypt ("books.crk1", data);
			string saved = this.Encrypt ("books.dat", data);
			string target = Path.Combine (this.folder, "restored.dat");

			Directory.CreateDirectory (desktop);
			// An earlier run's copy is removed so the check reads this run's output.
			File.Delete (Path.Combine (desktop, "books.crk1"));

			Assert.Empty (DialogAnswers.Answer (delegate
			{
				try
				{
					Program.DecryptFile (opened);
				}
				catch (Win32Exception)
				{
					//	Mono 6.8 here never hands a document to xdg-open: Process.Start throws.
				}
			}, null, ProgramTests.Password));
			Assert.Equal (data, File.ReadAllBytes (Path.Combine (desktop, "books.crk1")));

			// This file is saved through the Save-As dialog to the target, then reported.
			Assert.Equal (new[] { ResourceManager.FormatText (ResourceId.MsgDecryptionOk, target) }, DialogAnswers.Answer (() => Assert.True (Program.DecryptFile (saved)), target, ProgramTests.Password));
			Assert.Equal (data, File.ReadAllBytes (target));
		}

		[Fact]
		public void PasswordsAreCheckedAndAWrongOneDecryptsNothing()
		{
			string source = Path.Combine (this.folder, "notes.dat");
			File.WriteAllText (source, "private notes");

			// The first password is too short and the second's confirmation differs, so two are
			// refused before the third is taken.
			Assert.Equal (new[] { "password refused", "password refused" }, DialogAnswers.Answer (() => Assert.True (Program.EncryptFile (source, source + ".e-crypt", 0, null)), null, "too short", ProgramTests.Password + "|" + ProgramTests.Password + "!", ProgramTests.Password));

			Assert.Equal (new[] { ResourceManager.FormatText (ResourceId.CannotDecrypt, source + ".e-crypt") }, DialogAnswers.Answer (() => Assert.False (Program.DecryptFile (source + ".e-crypt")), null, "another password, long enough"));
			Assert.Equal (new[] { ResourceManager.FormatText (ResourceId.ErrNoFile, source + "x.e-crypt") }, DialogAnswers.Answer (() => Assert.False (Program.DecryptFile (source + "x.e-crypt")), null));
		}

		[Fact]
		public void InstallerRegistersAndUnregistersTheProgram()
		{
			//	As Mono's installutil does: it runs each type marked RunInstaller (true), and on /u
			//	raises the uninstall events around Install.

			Hashtable state = new Hashtable ();
			// Only types marked RunInstaller (true) are run, as installutil would.
			Installer[] installers = typeof (CustomInstaller).Assembly.GetTypes ()
				.Where (t => t.IsSubclassOf (typeof (Installer)) && t.GetCustomAttributes (typeof (RunInstallerAttribute), false).Cast<RunInstallerAttribute> ().Any (a => a.RunInstaller))
				.Select (t => (Installer) Activator.CreateInstance (t)).ToArray ();

			foreach (Installer installer in installers)
			{
				installer.Install (state);
				installer.Commit (state);
			}

			Assert.Equal (typeof (CustomInstaller).Assembly.Location, Registry.LocalMachine.OpenSubKey (@"Software\Quanotra\CryptoBackup").GetValue ("Path"));
			Assert.Equal ("0", CustomInstaller.Settings.GetValue ("SlotNum"));

			foreach (Installer installer in installers)
			{
				// The uninstall hooks are protected, so they are reached by reflection.
				typeof (Installer).GetMethod ("OnBeforeUninstall", BindingFlags.NonPublic | BindingFlags.Instance).Invoke (installer, new object[] { state });
				installer.Install (state);
				typeof (Installer).GetMethod ("OnAfterUninstall", BindingFlags.NonPublic | BindingFlags.Instance).Invoke (installer, new object[] { state });
			}

			Assert.Null (Registry.LocalMachine.OpenSubKey (@"Software\Quanotra\CryptoBackup"));
			Assert.Null (CustomInstaller.Settings.GetValue ("SlotNum"));
		}

		private string Encrypt(string name, byte[] data)
		{
			string source = Path.Combine (this.folder, name);

			File.WriteAllBytes (source, data);
			// The source is deleted so decrypting must recreate it from the .e-crypt file alone.
			DialogAnswers.Answer (() => Assert.True (Program.EncryptFile (source, source + ".e-crypt", 0, null)), null, ProgramTests.Password);
			File.Delete (source);
			return source + ".e-crypt";
		}

		private string WriteSettings(string name, string[] lines, string signature)
		{
			string path = Path.Combine (this.folder, name);

			File.WriteAllLines (path, lines.Concat (new[] { "SIGN:" + signature }));
			return path;
		}

		private static string Sign(string[] lines)
		{
			// The signature covers each line followed by a newline, the last one included, but not
			// the SIGN line.
			string text = string.Concat (lines.Select (l => l + "\n"));

			return Convert.ToBase64String (SHA512.Create ().ComputeHash (Encoding.UTF8.GetBytes (text)));
		}

		/// <summary>
		/// Must pass the dialog's length check that refuses "too short".
		/// </summary>
		private const string Password = "a password of twenty-four or more";

		/// <summary>
		/// xUnit makes a new instance per test, so each test gets its own folder.
		/// </summary>
		private readonly string folder = Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), Guid.NewGuid ().ToString ("N"))).FullName;
	}
}
