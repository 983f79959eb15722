/*
 * Writes raw SMTP commands to a TcpClient connection and reads each reply with a single read.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace Quanotra.Common.Net
{
	public class SmtpClient : TcpClient
	{
		public bool IsConnected
		{
			get { return this.Active; }
		}

		public void SendCommandToServer(string command)
		{
			NetworkStream stream = this.GetStream();

			Encoding  encoding = Encoding.GetEncoding("iso-8859-1");
			byte[] bytes = encoding.GetBytes (command);

			stream.Write(bytes, 0, bytes.Length);
		}

		public string GetServerResponse()
		{
			int bytesRead = 0;
			string responseStr = "";

			byte[] buffer;
			
			NetworkStream stream = this.GetStream();
			
			buffer = new byte[10000];
			// One Read of at most 10000 bytes; the whole buffer is decoded, so unfilled bytes
			// become NUL characters.
			bytesRead = stream.Read(buffer, 0, buffer.Length);
			
			if (bytesRead != 0)
			{
				ASCIIEncoding encoding = new ASCIIEncoding();								
				responseStr = encoding.GetString(buffer);												
			}
				
			return responseStr;
		}

		public bool DoesStringContainSMTPCode(string s,string smtp_code)
		{
			// Only the first 10 characters are searched, so s needs at least 10 characters.
			return s.IndexOf (smtp_code, 0, 10 ) > -1;
		}
	}
}
