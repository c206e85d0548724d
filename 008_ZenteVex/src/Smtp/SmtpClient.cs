/*
 * Copies a System.Web.Mail message into a System.Net.Mail message and sends it through SmtpServer
 * and SmtpPort. Send copies the sender, recipients, subject and headers. It splits the body at the
 * first ALTERNATIVE_SEPARATOR into a text/plain view and an optional text/html view, then attaches
 * files by file name. AddAddresses fills each recipient collection from its address string. Any
 * exception along the way is logged and gives a false result.
 */
using System;
using System.Net;
using System.Reflection;
using ZenteVex.SVCore;

namespace ZenteVex.Smtp
{
	/// <summary>
	/// Sends a System.Web.Mail message whose body holds a plain text part and an HTML part split
	/// by the line ">>>>>Alternative Seperator<<<<<", as one multipart/alternative mail.
	/// </summary>
	public class SmtpClient
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());

		public const string ALTERNATIVE_SEPARATOR = ">>>>>Alternative Seperator<<<<<";

		private string smtpServer = "localhost";

		public string SmtpServer
		{
			get { return smtpServer; }
			set { smtpServer = value; }
		}

		private int smtpPort = 25;

		public int SmtpPort
		{
			get { return smtpPort; }
			set { smtpPort = value; }
		}

		/// <summary>
		/// An empty user sends without authentication. False when the server refuses the mail.
		/// </summary>
		public bool Send(System.Web.Mail.MailMessage theMail, string theUser, string thePassword)
		{
			try
			{
				using (System.Net.Mail.MailMessage message = new System.Net.Mail.MailMessage())
				{
					message.From = new System.Net.Mail.MailAddress(theMail.From);
					AddAddresses(message.To, theMail.To);
					AddAddresses(message.CC, theMail.Cc);
					AddAddresses(message.Bcc, theMail.Bcc);
					message.Subject = theMail.Subject;
					// The subject and both body views use the same theMail.BodyEncoding.
					message.SubjectEncoding = theMail.BodyEncoding;
					foreach (string header in theMail.Headers.Keys)
					{
						message.Headers.Add(header, (string)theMail.Headers[header]);
					}

					string body = theMail.Body == null ? "" : theMail.Body;
					// Only the first separator splits the body. "Hi>>>>>Alternative
					// Seperator<<<<<<b>Hi</b>" gives the text "Hi" and the HTML "<b>Hi</b>". With
					// no separator, the whole body becomes the text view and no HTML view is
					// added.
					int separator = body.IndexOf(ALTERNATIVE_SEPARATOR);
					string text = separator == -1 ? body : body.Substring(0, separator);
					string html = separator == -1 ? null : body.Substring(separator + ALTERNATIVE_SEPARATOR.Length);
					message.AlternateViews.Add(System.Net.Mail.AlternateView.CreateAlternateViewFromString(text, theMail.BodyEncoding, "text/plain"));
					if (html != null)
					{
						message.AlternateViews.Add(System.Net.Mail.AlternateView.CreateAlternateViewFromString(html, theMail.BodyEncoding, "text/html"));
					}
					foreach (System.Web.Mail.MailAttachment attachment in theMail.Attachments)
					{
						message.Attachments.Add(new System.Net.Mail.Attachment(attachment.Filename));
					}

					using (System.Net.Mail.SmtpClient client = new System.Net.Mail.SmtpClient(smtpServer, smtpPort))
					{
						// A null or empty user leaves Credentials unset.
						if (theUser != null && theUser.Length > 0)
						{
							client.Credentials = new NetworkCredential(theUser, thePassword);
						}
						client.Send(message);
					}
				}
				return true;
			}
			catch (Exception e)
			{
				// Any failure lands here, including a malformed address that MailAddress cannot
				// parse.
				logger.Error("The mail could not be sent through {0}: {1}", smtpServer, e.ToString());
				return false;
			}
		}

		private static void AddAddresses(System.Net.Mail.MailAddressCollection theCollection, string theAddresses)
		{
			// A null field adds no recipients.
			if (theAddresses == null)
			{
				return;
			}
			// Either ';' or ',' separates addresses, and empty entries are dropped, so "a;;b"
			// yields two entries.
			foreach (string address in theAddresses.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				theCollection.Add(address.Trim());
			}
		}
	}
}
