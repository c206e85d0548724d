using System.IO;
using System.Text;
using MimeKit;

namespace ZenteVex.MIME
{
	/// <summary>
	/// One part of a MimeMessage.
	/// </summary>
	public class MimeBody
	{
		private MimePart part;

		internal MimeBody(MimePart thePart)
		{
			part = thePart;
		}

		public void SetCharset(string theCharset)
		{
			part.ContentType.Charset = theCharset;
		}

		/// <summary>
		/// Stores the text in the part's charset (UTF-8 when none is set).
		/// </summary>
		public void SetText(string theText)
		{
			Encoding encoding = Encoding.GetEncoding(part.ContentType.Charset == null ? "utf-8" : part.ContentType.Charset);
			part.Content = new MimeContent(new MemoryStream(encoding.GetBytes(theText)));
		}

		public void SetContentType(string theContentType)
		{
			ContentType type = ContentType.Parse(theContentType);
			part.ContentType.MediaType = type.MediaType;
			part.ContentType.MediaSubtype = type.MediaSubtype;
		}

		public void SetTransferEncoding(string theEncoding)
		{
			part.ContentTransferEncoding = theEncoding.ToLower() == "base64" ? ContentEncoding.Base64 : ContentEncoding.Default;
		}

		/// <summary>
		/// Takes the file's bytes as content, typed by the file's extension.
		/// </summary>
		public void ReadFromFile(string thePath)
		{
			SetContentType(MimeTypes.GetMimeType(thePath));
			part.Content = new MimeContent(new MemoryStream(File.ReadAllBytes(thePath)));
		}

		public void SetFieldValue(string theField, string theValue, string theCharset)
		{
			part.Headers[theField] = theValue;
		}

		public bool IsAttachment()
		{
			return part.IsAttachment || part.FileName != null;
		}

		public string GetFilename()
		{
			return part.FileName;
		}

		public void WriteToFile(string thePath)
		{
			using (FileStream stream = File.Create(thePath))
			{
				part.Content.DecodeTo(stream);
			}
		}
	}
}
