/*
 * Looks up localized strings for ResourceId values in the current UI culture and shows them in
 * message boxes titled with the application's title. The title and product name come from
 * attributes of the assembly whose first module matches the process's main module. Both are null
 * when no loaded assembly matches. Display methods given no parent use the active form, if there
 * is one.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;


namespace Quanotra.CryptoBackup
{
	public static class ResourceManager
	{
		/// <summary>
		/// Scans every assembly loaded in the current domain and returns the first whose first
		/// module name equals the main module's file name, or null if none does.
		/// </summary>
		public static Assembly ApplicationAssembly
		{
			get
			{
				ProcessModule pm = System.Diagnostics.Process.GetCurrentProcess ().MainModule;
				AppDomain domain = AppDomain.CurrentDomain;

				foreach (Assembly current in domain.GetAssemblies ())
				{
					Module[] modules = current.GetModules (false);

					if ((modules.Length > 0)
							&& (modules[0].Name == pm.ModuleName))
					{
						return current;
					}
				}
				return null;
			}
		}

		public static string ApplicationProductName
		{
			get
			{
				Assembly assembly = ResourceManager.ApplicationAssembly;

				if (assembly != null)
				{
					object[] product = assembly.GetCustomAttributes (typeof (AssemblyProductAttribute), false);

					if (product.Length > 0)
					{
						return (product[0] as AssemblyProductAttribute).Product;
					}
				}
				return null;
			}
		}
		public static string ApplicationTitleName
		{
			get
			{
				Assembly assembly = ResourceManager.ApplicationAssembly;

				if (assembly != null)
				{
					object[] title = assembly.GetCustomAttributes (typeof (AssemblyTitleAttribute), false);

					if (title.Length > 0)
					{
						AssemblyTitleAttribute attr = title[0] as AssemblyTitleAttribute;
                        string langue = Program.CurrentUICulture.ThreeLetterISOLanguageName;

                        // ThreeLetterISOLanguageName may report either three-letter code for
                        // German, so both are checked, in either case, before the title is passed
                        // through the replacement.
                        if ( langue == "ger" || langue == "GER" || langue == "deu" || langue == "DEU" )
                        {
                            return attr.Title.Replace("Crésus", "Crésus");
                        }
						return attr.Title;
					}
				}
				return null;
			}
		}

		public static string GetText(ResourceId id)
		{
			// Reads the resource named exactly like the enum member, so ResourceId.SaveAsTitle
			// reads "SaveAsTitle". GetString returns null when there is no such entry.
			return ResourceManager.rm_strings.GetString (id.ToString (), Program.CurrentUICulture);
		}
		public static string FormatText(ResourceId id, params object[] args)
		{
			// Turns the literal two-character sequence backslash-n stored in resource text into
			// real line breaks, then fills {0}-style placeholders from args.
			return string.Format (ResourceManager.GetText (id).Replace ("\\n", "\n"), args);
		}

		public static void DisplayErrorMessage(ResourceId id, params object[] args)
		{
			ResourceManager.DisplayErrorMessage (null, id, args);
		}
		public static void DisplayErrorMessage(IWin32Window parent, ResourceId id, params object[] args)
		{
			string mesg = ResourceManager.FormatText (id, args);

			if (parent == null)
			{
				parent = Form.ActiveForm;
			}

			MessageBox.Show (parent, mesg, ResourceManager.ApplicationTitleName, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		/// <summary>
		/// Formats a literal format string instead of a resource, shown with the error icon.
		/// </summary>
		public static void DisplayMessage(IWin32Window parent, string format, params object[] args)
		{
			string mesg = string.Format (format, args);

			if (parent == null)
			{
				parent = Form.ActiveForm;
			}

			MessageBox.Show (parent, mesg, ResourceManager.ApplicationTitleName, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		public static void DisplayInfoMessage(ResourceId id, params object[] args)
		{
			ResourceManager.DisplayInfoMessage (null, id, args);
		}
		public static void DisplayInfoMessage(IWin32Window parent, ResourceId id, params object[] args)
		{
			string mesg = ResourceManager.FormatText (id, args);

			if (parent == null)
			{
				parent = Form.ActiveForm;
			}

            MessageBox.Show(parent, mesg, ResourceManager.ApplicationTitleName, MessageBoxButtons.OK, MessageBoxIcon.Information);

            
        }

        

        /// <summary>
        /// Reads the embedded Strings resources from the assembly that declares this class, which
        /// need not be ApplicationAssembly.
        /// </summary>
        private static readonly System.Resources.ResourceManager rm_strings = new System.Resources.ResourceManager ("Quanotra.CryptoBackup.Resources.Strings", Assembly.GetAssembly (typeof (ResourceManager)));
	}
}
