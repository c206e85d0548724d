using System;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace ZenteVex.Form
{
	/// <summary>
	/// The SOAP client of the BrineRio forms service's basic binding (FormsService.svc/basic),
	/// through which LookupHelper asks SAP for the F4 help values of a field.
	/// </summary>
	[WebServiceBinding(Name = "BasicHttpBinding_ITransactionService", Namespace = "http://tempuri.org/")]
	public class BasicHttpBinding_ITransactionService : SoapHttpClientProtocol
	{
		[SoapDocumentMethod("http://tempuri.org/ITransactionService/GetF4Help", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		[return: XmlArray(IsNullable = true)]
		public F4HelpResult[] GetF4Help([XmlElement(IsNullable = true)] F4HelpSearchParams searchParams)
		{
			object[] results = this.Invoke("GetF4Help", new object[] { searchParams });
			return (F4HelpResult[])results[0];
		}
	}

	/// <summary>
	/// What to search: the SAP field, the term and the chunk of results, with the credentials to
	/// use.
	/// </summary>
	public class F4HelpSearchParams
	{
		public string ServiceUrl;
		public string SAPFieldName;
		public string SearchTerm;
		public int ChunkNumber;
		[XmlIgnore]
		public bool ChunkNumberSpecified;
		public int ChunkSize;
		[XmlIgnore]
		public bool ChunkSizeSpecified;
		public SAPCredentials SAPCredentials;
		public WindowsCredentials WindowsCredentials;
	}

	public class SAPCredentials
	{
		public string SAPUser;
		public string SAPPassword;
	}

	public class WindowsCredentials
	{
		public string WindowsUserName;
		public string WindowsPassword;
	}

	/// <summary>
	/// One value of a field's F4 help and its description.
	/// </summary>
	public class F4HelpResult
	{
		public string Value { get; set; }
		public string Description { get; set; }
	}
}
