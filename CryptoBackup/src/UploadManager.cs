/*
 * Uploads an encrypted file to the configured FTP directory on a worker thread while a modal
 * progress dialog runs. It then calls the web upload page to register the file, and turns any
 * failure into an exception on the calling thread. The file is first copied under a random
 * temporary name, and that copy is what the server receives. Fields set in UploadFile are read by
 * the worker, which always sets the dialog's Finished flag. Win32HandleWrapper lets a window
 * handle given as decimal text parent the dialogs.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Windows.Forms;

using Quanotra.Common.Net;
using Quanotra.CryptoBackup.Dialogs;

namespace Quanotra.CryptoBackup
{
	class UploadManager
	{
		public UploadManager(SettingsManager settings)
		{
			this.settings = settings;
		}

		/// <summary>
		/// Blocks until the dialog closes and the worker ends, then deletes the temporary copy. It
		/// rethrows any worker error as an ApplicationException here, so callers' finally blocks
		/// run on this thread.
		/// </summary>
		public void UploadFile(string slot, string file_name, IWin32Window parent)
		{
			string rootPath = System.IO.Path.GetTempPath ();
			string filename = System.Guid.NewGuid ().ToString ("D") + ".tmp";
			string fullpath = System.IO.Path.Combine (rootPath, filename);
			
			File.Copy (file_name, fullpath, true);
			
			this.upload_dialog = new UploadProgress ();
			
			this.upload_sent  = 0;
			this.upload_total = (int) (new FileInfo (fullpath).Length);
			this.upload_file  = fullpath;
			this.upload_name  = file_name;
			this.upload_slot  = slot;
			
			this.upload_dialog.FullSize = this.upload_total;
			
			System.Threading.Thread thread = new System.Threading.Thread (UploadFileAsync);
			
			thread.Start ();

			this.upload_dialog.ShowDialog (parent);
			thread.Join ();

			File.Delete (fullpath);
			
			if (this.upload_error != null)
			{
				throw new System.ApplicationException (this.upload_error);
			}
		}

		public void UploadFileAsync()
		{
			try
			{
				this.FtpUploadWithRetries (5);
				
				string file   = System.IO.Path.GetFileName (this.upload_file);
				string client = System.Uri.EscapeDataString (System.IO.Path.GetFileName (this.upload_name));
				
				// The page address is a format string from settings: {0} is the slot name, {1} the
				// temporary file name and {2} the escaped original name. Any reply not starting
				// with "OK." becomes the error.
				string url    = string.Format (this.settings.ServerWebUploadPage, this.upload_slot, file, client);
				string result = this.ReadPage (url);
				
				upload_dialog.SetProgress (100);
				
				System.Diagnostics.Trace.WriteLine ("Upload result: " + result);
				
				if (!result.StartsWith ("OK."))
				{
					this.upload_error = result;
				}
			}
			catch (System.Exception e)
			{
				this.upload_error = e.Message;
				System.Diagnostics.Trace.WriteLine ("Exception: " + e.Message);
			}
			finally
			{
				this.upload_dialog.Finished = true;
			}
		}

		/// <summary>
		/// Tries up to loopCount times and rethrows the last failure. With the 5 attempts used
		/// here, the waits between tries are 0, 2.5, 5 and 7.5 seconds.
		/// </summary>
		private void FtpUploadWithRetries(int loopCount)
		{
			for (int i = 0; i < loopCount; i++)
			{
				try
				{
					this.upload_error = null;
					this.FtpUpload ();
				}
				catch (System.Exception e)
				{
					System.Diagnostics.Trace.WriteLine (e.Message);
					
					if (i == loopCount-1)
					{
						throw;
					}
					System.Threading.Thread.Sleep (i * 2500);
					continue;
				}
				break;
			}
		}
		private void FtpUpload()
		{
			using (FtpClient ftp = new FtpClient ())
			{
				ftp.Server   = this.settings.ServerFtpSite;
				ftp.Username = this.settings.ServerFtpUser;
				ftp.Password = this.settings.ServerFtpPassword;
				
				this.upload_dialog.SetProgress (5);
				
				ftp.Login ();
				
				this.upload_dialog.SetProgress (15);
				
				ftp.BinaryMode = true;
				
				ftp.ChangeDir ("/");

				// Descends one segment at a time from the root; empty segments are skipped, so
				// leading, trailing or doubled slashes do no harm.
				foreach (string dir in this.settings.ServerFtpDirectory.Split ('/'))
				{
					if (dir != "")
					{
						ftp.ChangeDir (dir);
					}
				}
				
				this.upload_dialog.SetProgress (20);
				
				ftp.UploadSentBytes += this.HandleFtpUpload;
				ftp.Upload (this.upload_file);
				ftp.UploadSentBytes -= this.HandleFtpUpload;

				this.upload_dialog.SetProgress (90);
				this.upload_dialog.SentSize = this.upload_dialog.FullSize;
			}
		}

		/// <summary>
		/// Maps bytes sent onto the 20 to 90 progress range, so 500 of 2000 bytes gives 20 + 70 *
		/// 0.25 = 37.5.
		/// </summary>
		private void HandleFtpUpload(int bytes)
		{
			this.upload_sent += bytes;

			double sent  = this.upload_sent;
			double total = this.upload_total;

			double fraction = sent / total;
			
			this.upload_dialog.SetProgress (20 + 70 * fraction);
			this.upload_dialog.SentSize = this.upload_sent;
		}
		
		private string ReadPage(string url)
		{
			WebClient client = new WebClient ();
			// A WebProxy with no address sends the request straight to the server.
			client.Proxy = new WebProxy ();
			
			byte[] result = client.DownloadData (url);
			client.Dispose ();

			// Trimmed so surrounding white space or a trailing newline does not affect the "OK."
			// test.
			return Encoding.ASCII.GetString (result).Trim ();
		}

		private readonly SettingsManager settings;

		private UploadProgress upload_dialog;

		private string upload_file;
		private string upload_name;
		private string upload_slot;
		private int upload_total;
		private int upload_sent;
		private string upload_error;



	}

	internal sealed class Win32HandleWrapper : IWin32Window
	{
		public Win32HandleWrapper(IntPtr handle)
		{
			this.handle = handle;
		}
		/// <summary>
		/// Parses decimal text such as "132456". A non-number throws, and Main catches that and
		/// goes on with no parent.
		/// </summary>
		public Win32HandleWrapper(string handleValue)
			: this (new IntPtr (long.Parse (handleValue)))
		{
		}
		public IntPtr Handle
		{
			get
			{
				return this.handle;
			}
		}

		private readonly IntPtr handle;
	}
}
