/*
 * Encrypts and decrypts whole byte buffers with TripleDES and converts them to and from base64.
 * Two helpers serve the file format: ExtractBody finds the body after the "Data:" marker line, and
 * MakeDesktopFilePath puts a file name on the desktop. The key and IV both come from the password
 * text, in the same way in EncryptData and DecryptData, so one password reverses the other.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;


namespace Quanotra.CryptoBackup
{
	public static class SafeEngine
	{
		/// <summary>
		/// Scans byte by byte for the first "Data:" followed by two CR LF pairs and returns a copy
		/// of everything after it, or null if there is none. With a 100-byte buffer and the marker
		/// at offset 40, that is 100 - 9 - 40 = 51 bytes.
		/// </summary>
		public static byte[] ExtractBody(byte[] source)
		{
			char[] pattern = "Data:\r\n\r\n".ToCharArray ();

			for (int i = 0; i <= source.Length - pattern.Length; i++)
			{
				if (MatchPattern (source, pattern, i))
				{
					byte[] target = new byte[source.Length - pattern.Length-i];
					Array.Copy (source, i+pattern.Length, target, 0, target.Length);
					return target;
				}
			}
			return null;
		}

		public static string MakeDesktopFilePath(string name)
		{
			string file = Path.GetFileName (name);
			return Path.Combine (System.Environment.GetFolderPath (System.Environment.SpecialFolder.DesktopDirectory), file);
		}

		public static string EncryptDataToBase64String(byte[] source, string key)
		{
			byte[] data;
			MemoryStream stream = new MemoryStream (source, 0, source.Length, false, false);
			
			// Returns null when EncryptData refuses the key, which happens for passwords under 24
			// characters.
			if (SafeEngine.EncryptData (stream, key, out data))
			{
				return Convert.ToBase64String (data);
			}
			return null;
		}

		public static byte[] DecryptDataFromBase64String(string source, string key)
		{
			byte[] bin = Convert.FromBase64String (source);
			byte[] data;
			MemoryStream stream = new MemoryStream (bin, 0, bin.Length, false, false);
			if (SafeEngine.DecryptData (stream, key, out data))
			{
				return data;
			}
			return null;
		}

		public static bool EncryptData(Stream input, string key, out byte[] encrypted_data)
		{
			encrypted_data  = null;

			// Passwords shorter than 24 characters are refused; from an accepted one, the first 24
			// characters give the 24-byte key and the first 8 the 8-byte IV.
			if ((key == null) ||
			    (key.Length < 24))
			{
				return false;
			}
			key = key+key;

			using (MemoryStream output = new MemoryStream ())
			{
				byte[] buffer = new byte[1000];
				TripleDES encoder = new TripleDESCryptoServiceProvider ();
				
				string k = key.Substring (0, 24);
				string v = key.Substring (0, 8);
				encoder.Key = Encoding.ASCII.GetBytes (k);
				encoder.IV = Encoding.ASCII.GetBytes (v);
				
				CryptoStream crypto = new CryptoStream (output, encoder.CreateEncryptor (), CryptoStreamMode.Write);
				int read;

				do
				{
					read = input.Read (buffer, 0, buffer.Length);
					if (read == 0)
					{
						break;
					}
					crypto.Write (buffer, 0, read);
				}
				while (true);
				
				// Closing the CryptoStream writes the final padded block into output, so ToArray
				// has to come after it.
				crypto.Close ();
				encrypted_data = output.ToArray ();
			}

			return true;
		}

		public static bool DecryptData(Stream input, string key, out byte[] decrypted_data)
		{
			decrypted_data  = null;

			if ((key == null) ||
			    (key.Length < 24))
			{
				return false;
			}
			key = key+key;

			using (MemoryStream output = new MemoryStream ())
			{
				byte[] buffer = new byte[1000];
				TripleDES decoder = new TripleDESCryptoServiceProvider ();
				
				string k = key.Substring (0, 24);
				string v = key.Substring (0, 8);
				decoder.Key = Encoding.ASCII.GetBytes (k);
				decoder.IV = Encoding.ASCII.GetBytes (v);

				// Reads through the decrypting stream until it returns 0. A wrong password usually
				// surfaces here as a CryptographicException about padding, which DecryptFile
				// catches.
				CryptoStream crypto = new CryptoStream (input, decoder.CreateDecryptor (), CryptoStreamMode.Read);
				int read;
				
				do
				{
					read = crypto.Read (buffer, 0, buffer.Length);
					if (read == 0)
					{
						break;
					}
					output.Write (buffer, 0, read);
				}
				while (true);

				crypto.Close ();
				decrypted_data = output.ToArray ();
			}

			return true;
		}

		/// <summary>
		/// Compares each pattern character as a single byte, which fits an ASCII marker. Callers
		/// must keep offset plus pattern length inside data.
		/// </summary>
		private static bool MatchPattern(byte[] data, char[] pattern, int offset)
		{
			for (int i = 0; i < pattern.Length; i++)
			{
				if (data[offset+i] != (byte) pattern[i])
				{
					return false;
				}
			}
			return true;
		}
		
	}
}
