/*
 * Buffers each SOAP message in a memory stream and, for web methods named Run or RunWithSAPCreds,
 * adds a header holding the current SharePoint user's decoded claims login name. ChainStream keeps
 * the real stream and hands the framework a memory buffer; ProcessMessage then copies the buffer
 * out after serialization and copies the real stream in before deserialization. The buffer must
 * exist before ProcessMessage runs, which the framework's call order ensures.
 */
using System;
using System.IO;
using System.Web.Services.Protocols;
using System.Xml;
using System.Web.SessionState;
using System.Text;

using Microsoft.SharePoint;

using ZenteVex.SVCore;

namespace ZenteVex.SVWebServiceExtension
{
	/// <summary>
	/// Summary description for SVWebServcSoapExt.
	/// </summary>
	public class SVWebServcSoapExt : SoapExtension
	{
		private Stream	inwardStream;
		private Stream	outwardStream;

		/// <summary>
		/// The framework writes into and reads from the returned buffer, so without the copies in
		/// ProcessMessage nothing would reach the real stream.
		/// </summary>
		public override System.IO.Stream ChainStream( System.IO.Stream stream )
		{
			outwardStream = stream;
			inwardStream = new MemoryStream();
			return inwardStream;
		}

		public override object GetInitializer( System.Type serviceType )
		{
			return null;
		}
		
		public override object GetInitializer( System.Web.Services.Protocols.LogicalMethodInfo methodInfo, System.Web.Services.Protocols.SoapExtensionAttribute attribute )
		{
			return null;
		}

		public override void Initialize( object initializer )
		{
			return;
		}
	
		public override void ProcessMessage(SoapMessage message)
		{
			XmlDocument doc = new XmlDocument();
			switch (message.Stage)
			{
				case SoapMessageStage.BeforeSerialize:
					// The method name comparison ignores case, and a message without an action or
					// method info gets no header.
					if ((message.Action != null) &&
						(message.MethodInfo != null) &&
						((String.Compare(message.MethodInfo.Name, "Run", StringComparison.InvariantCultureIgnoreCase) == 0) ||
						 (String.Compare(message.MethodInfo.Name, "RunWithSAPCreds", StringComparison.InvariantCultureIgnoreCase) == 0)))
					{
						CustomSoapHeader header = new CustomSoapHeader();
						header.username = SVCoreUtility.GetDecodedClaimsLoginName(SPContext.Current.Web.CurrentUser.LoginName);
						message.Headers.Add(header);
					}
					break;
				case SoapMessageStage.AfterSerialize:
					// Pushes the serialized buffer, header included, onto the real stream.
					Copy(inwardStream, outwardStream);
					break;
				case SoapMessageStage.BeforeDeserialize:
					// Fills the buffer from the real stream so the framework can read it.
					Copy(outwardStream, inwardStream);
					break;
				case SoapMessageStage.AfterDeserialize:
				default:
					break;
			}
			return;
		}

		private void StoreRequestMessage(SoapMessage message)
		{
			this.inwardStream.Position = 0;
			
			try
			{
				byte[] byteOutput = new byte[this.inwardStream.Length];
				inwardStream.Read(byteOutput, 0, byteOutput.Length);

				System.Text.UTF8Encoding enc = new System.Text.UTF8Encoding();
				string xmlOutput = enc.GetString(byteOutput);

				System.IO.File.WriteAllText(@"c:\soapdata.txt", xmlOutput);
			}
			catch (Exception)
			{
				throw;
			}

			Copy(this.inwardStream, this.outwardStream);
		}

		/// <summary>
		/// Rewinds both streams where possible so the reader starts at the beginning and the next
		/// consumer does too; WriteLine appends a line break. The reader and writer are not
		/// disposed, so the underlying streams stay open.
		/// </summary>
		static void Copy(Stream from, Stream to) 
		{
			if (from.CanSeek)
			{
				from.Position = 0;
			}
			TextReader reader = new StreamReader(from);
			TextWriter writer = new StreamWriter(to);
			writer.WriteLine(reader.ReadToEnd());
			writer.Flush();

			if (to.CanSeek)
			{
				to.Position = 0;
			}
		}
	}
}
