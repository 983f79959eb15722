/*
 * Records the install location and a per-user slot counter in the registry when an install
 * commits, and removes them after an uninstall. It also gives the rest of the program the per-user
 * settings key and the stored slot count. The outer installer only adds the nested one, which does
 * the registry work. SlotCount opens a fresh key through Settings on each get or set and closes it
 * again, so no key is held between calls. Registry failures are swallowed: a missing or unwritable
 * key reads as 0 and makes a write do nothing.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Configuration.Install;

namespace Quanotra.CryptoBackup
{
	
	[RunInstaller(true)]
	public sealed class CustomInstaller : System.Configuration.Install.Installer
	{
		[RunInstaller(true)]
		public class MyInstaller : System.Configuration.Install.Installer
		{
			public MyInstaller()
			{

			}

			public override void Install(IDictionary state)
			{
				base.Install (state);
			}

			public override void Uninstall(IDictionary state)
			{
				base.Uninstall (state);
			}

			protected override void OnAfterUninstall(IDictionary state)
			{
				//	The framework's Uninstall raises this event; Mono's installutil /u raises it
				//	around Install and never calls Uninstall.

				base.OnAfterUninstall (state);

				// Deletes the machine-wide subtree written by Commit, then drops the per-user slot
				// count value. Any exception, for example from a subtree that does not exist, ends
				// the cleanup silently, so the per-user value then stays.
				try
				{
					Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine;
					key = key.OpenSubKey ("Software", true);
					key = key.CreateSubKey ("Quanotra");
					key.DeleteSubKeyTree ("CryptoBackup");

					key = CustomInstaller.Settings;

					if (key != null)
					{
						key.DeleteValue ("SlotNum");
						key.Close ();
					}
				}
				catch
				{
				}
			}

			/// <summary>
			/// Writes the executing assembly's path under the machine-wide key and seeds the
			/// per-user slot count with "0". Errors are only traced, so the install still commits.
			/// </summary>
			public override void Commit(IDictionary state)
			{
				base.Commit (state);

				try
				{
					System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly ();
					string                     location = assembly.Location;

					Microsoft.Win32.Registry.LocalMachine.OpenSubKey ("Software", true).CreateSubKey ("Quanotra").CreateSubKey ("CryptoBackup").SetValue ("Path", location);
					Microsoft.Win32.Registry.CurrentUser.OpenSubKey ("Software", true).CreateSubKey ("Quanotra").CreateSubKey ("EpBackup").CreateSubKey ("CryptoBackup").SetValue ("SlotNum", "0");
				}
				catch (System.Exception e)
				{
					System.Diagnostics.Trace.WriteLine ("CustomInstaller problem: " + e.Message);
				}
			}

			public override void Rollback(IDictionary state)
			{
				base.Rollback (state);
			}
		}

		public CustomInstaller()
		{
			this.Installers.Add (new MyInstaller ());
		}



		
		/// <summary>
		/// Reads the count stored as text: "3" gives 3, while a missing key, a missing value or
		/// text that int.Parse rejects gives 0. The finally closes the key from Settings on every
		/// path.
		/// </summary>
		public static int SlotCount
		{
			get
			{
				Microsoft.Win32.RegistryKey settings = CustomInstaller.Settings;

				if (settings == null)
				{
					return 0;
				}

				try
				{
					return int.Parse (settings.GetValue ("SlotNum") as string);
				}
				catch
				{
				}
				finally
				{
					settings.Close ();
				}
				return 0;
			}
			// Stores the decimal text of the value, for example 2 as "2", which is the form the
			// getter parses.
			set
			{
				Microsoft.Win32.RegistryKey settings = CustomInstaller.Settings;

				if (settings == null)
				{
					return;
				}
				
				try
				{
					settings.SetValue ("SlotNum", value.ToString ());
				}
				catch
				{
				}
				finally
				{
					settings.Close ();
				}
			}
		}
		/// <summary>
		/// Walks down to the per-user settings key, creating missing levels and closing each parent
		/// once its child is open. The caller owns the returned key and must close it. Returns null
		/// if any step throws.
		/// </summary>
		public static Microsoft.Win32.RegistryKey Settings
		{
			get
			{
				Microsoft.Win32.RegistryKey lvl1;
				Microsoft.Win32.RegistryKey lvl2;
				
				try
				{
					lvl1 = Microsoft.Win32.Registry.CurrentUser;
					lvl2 = lvl1.OpenSubKey ("Software", true);
					lvl1.Close ();
					lvl1 = lvl2.CreateSubKey ("Quanotra");
					lvl2.Close ();
					lvl2 = lvl1.CreateSubKey ("EpBackup");
					lvl1.Close ();
					lvl1 = lvl2.CreateSubKey ("CryptoBackup");
					lvl2.Close ();
					return lvl1;
				}
				catch
				{
				}
				return null;
			}
		}
	}
}
