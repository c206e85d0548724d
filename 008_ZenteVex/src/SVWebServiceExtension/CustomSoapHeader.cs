/*
 * Carries a user name as the text content of a SOAP header element named userIdentity, not as a
 * child element.
 */
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace ZenteVex.SVWebServiceExtension
{
	[XmlRoot("userIdentity", Namespace="http://talberen.com/server/")]
	public class CustomSoapHeader : SoapHeader
	{
		string _userName;

		[XmlText]
		public string username
		{
			get { return _userName; }
			set { _userName = value; }
		}
	}
}
