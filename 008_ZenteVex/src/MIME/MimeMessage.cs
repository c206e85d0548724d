using System;
using System.Collections;
using System.IO;
using System.Text;
using MimeKit;

namespace ZenteVex.MIME
{
	/// <summary>
	/// A MIME message, built part by part (the form packager writes its MHT archives with it) or
	/// parsed from a mail server. MimeKit reads and writes the format.
	/// </summary>
	public class MimeMessage
	{
		private MimeKit.MimeMessage message;
		private Multipart multipart;

		public MimeMessage()
		{
			message = new MimeKit.MimeMessage();
		}

		/// <summary>
		/// Parses the text of a whole message.
		/// </summary>
		public MimeMessage(string theText)
		{
			using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(theText)))
			{
				message = MimeKit.MimeMessage.Load(stream);
			}
		}

		public void SetDate()
		{
			message.Date = DateTimeOffset.Now;
		}

		public void Setversion()
		{
			message.MimeVersion = new Version(1, 0);
		}

		public void SetFrom(string theFrom, string theCharset)
		{
			SetAddressField(HeaderId.From, theFrom, theCharset);
		}

		public void SetTo(string theTo, string theCharset)
		{
			SetAddressField(HeaderId.To, theTo, theCharset);
		}

		private void SetAddressField(HeaderId theField, string theValue, string theCharset)
		{
			message.Headers.Replace(theField, Encoding.GetEncoding(theCharset == null ? "utf-8" : theCharset), theValue);
		}

		public void SetSubject(string theSubject, string theCharset)
		{
			message.Headers.Replace(HeaderId.Subject, Encoding.GetEncoding(theCharset == null ? "utf-8" : theCharset), theSubject);
		}

		/// <summary>
		/// A multipart type makes the message a container for the parts CreatePart adds.
		/// </summary>
		public void SetContentType(string theContentType)
		{
			ContentType type = ContentType.Parse(theContentType);
			if (type.MediaType == "multipart")
			{
				multipart = new Multipart(type.MediaSubtype);
				message.Body = multipart;
			}
		}

		/// <summary>
		/// Null leaves a generated boundary.
		/// </summary>
		public void SetBoundary(string theBoundary)
		{
			if (theBoundary != null)
			{
				multipart.Boundary = theBoundary;
			}
		}

		public MimeBody CreatePart()
		{
			MimePart part = new MimePart("text", "plain");
			multipart.Add(part);
			return new MimeBody(part);
		}

		public void StoreBody(StringBuilder theOutput)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				message.WriteTo(stream);
				theOutput.Append(Encoding.UTF8.GetString(stream.ToArray()));
			}
		}

		public string GetFrom()
		{
			return message.From.ToString();
		}

		public string GetSubject()
		{
			return message.Subject;
		}

		/// <summary>
		/// The plain text body, else the HTML body.
		/// </summary>
		public string GetText()
		{
			return message.TextBody != null ? message.TextBody : message.HtmlBody;
		}

		/// <summary>
		/// Adds every leaf part of the message to theParts.
		/// </summary>
		public void GetBodyPartList(ArrayList theParts)
		{
			foreach (MimeEntity entity in message.BodyParts)
			{
				if (entity is MimePart)
				{
					theParts.Add(new MimeBody((MimePart)entity));
				}
			}
		}
	}
}
