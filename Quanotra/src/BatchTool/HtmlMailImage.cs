using System;

namespace Quanotra.BatchTool
{
	/// <summary>
	/// An image embedded in an HTML mail body, referenced there as "cid:" followed by its content id.
	/// </summary>
	public class HtmlMailImage
	{
		public HtmlMailImage(string path, string content_id, string mime_type)
		{
			this.path = path;
			this.content_id = content_id;
			this.mime_type = mime_type;
		}

		public string Path
		{
			get { return this.path; }
		}

		public string ContentId
		{
			get { return this.content_id; }
		}

		public string MimeType
		{
			get { return this.mime_type; }
		}

		private readonly string path;
		private readonly string content_id;
		private readonly string mime_type;
	}
}
