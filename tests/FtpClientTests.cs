using System;
using Quanotra.Common.Net;
using Xunit;

namespace Quanotra.Tests
{
	public class FtpClientTests
	{
		[Fact]
		public void RefusedStepsThrowWithTheServersReply()
		{
			// A refused step throws with the server's reply: 530 for a wrong password, 550 for a
			// missing folder.
			using (FtpClient ftp = new FtpClient ())
			{
				ftp.Server = "127.0.0.1";
				ftp.Username = "backup";
				ftp.Password = "wrong";
				Assert.StartsWith ("530 ", Assert.Throws<ApplicationException> (() => ftp.Login ()).Message);
			}

			using (FtpClient ftp = new FtpClient ())
			{
				ftp.Server = "127.0.0.1";
				ftp.Username = "backup";
				ftp.Password = "backup-password";
				ftp.Login ();
				Assert.StartsWith ("550 ", Assert.Throws<ApplicationException> (() => ftp.ChangeDir ("no-such-folder")).Message);
			}
		}
	}
}
