/*
 * Adds the attachments named in a form item's validated attachment XML to the signature input.
 * Impersonation credentials come from the web's configuration before elevation. Then, with
 * elevated privileges, each listed attachment is saved by a remote loader to a local file, read
 * into bytes, added as a numbered pair, and the file is deleted.
 */
using System.Collections;
using System.Data;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.Xml;
using System.Xml.Schema;
using Thinktecture.Tools.Web.Services.DynamicProxy;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Core;
using ZenteVex.SVCore;

namespace ZenteVex.Crypto
{
	public class SignatureCalculatorFormImpl : SignatureCalculatorCommon, ISignatureCalculator
	{
        protected override void InsertExtras( IList theList, SPListItem theListItem )
        {
            // Configuration is looked up for the item's web URL; username and domain default to
            // empty strings, while the password comes through GetPValue.
            IConfigurationFactory configurationFactory = (IConfigurationFactory) ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance( typeof( IConfigurationFactory ) );
            SVConfigurationContext context = new SVConfigurationContext( theListItem.ParentList.ParentWeb.Url );
            IConfiguration config = configurationFactory.GetConfiguration( context );

            string username = config.GetValue(Constants.ZENTEVEX_IMPERSONATION_USERNAME_KEY, "");
		    string password = config.GetPValue(Constants.ZENTEVEX_IMPERSONATION_PASSWORD_KEY);
		    string domain = config.GetValue(Constants.ZENTEVEX_IMPERSONATION_DOMAIN_KEY, "");

			SVCoreUtility.RunWithElevatedPrivileges(delegate()
			{
                string xml = SVCoreUtility.GetValidatedAttachmentXML( theListItem );
                XmlDocument d = new XmlDocument();
                d.LoadXml( xml );

                using ( RemoteInterfaceFactory factory = new RemoteInterfaceFactory() )
                {
                    string url = null;
				    using ( SiteWebPair swp = SVCoreUtility.GetSiteWebPair( theListItem.ParentList.ParentWeb.Site.ID, theListItem.ParentList.ParentWeb.ID ) )
				    {
					    SPSite site = swp.Site;
					    SPWeb web = swp.Web;
					    SPList list = web.Lists[theListItem.ParentList.ID];
					    SPListItem item = list.GetItemById( theListItem.ID );
                        // Only the attachment URL prefix is read from the item reopened in the
                        // elevated site and web; the pair is disposed before the downloads start.
                        url = item.Attachments.UrlPrefix;
                    }
                    url = SVUtility.GetUrlForRequest( url );
                    XmlNodeList nodes = d.SelectNodes( "/Attachments/Attachment" );
                    int i = 0;
                    foreach( XmlNode node in nodes )
                    {
                        // Each Attachment node's Name attribute is appended to the prefix; a node
                        // without that attribute makes the indexer return null and the Value
                        // access throw.
                        string fileName = url + node.Attributes[ "Name" ].Value;
                        string filePath = factory.Loader.SaveAttachment( theListItem.ParentList.ParentWeb.Site.ID, theListItem.ParentList.ParentWeb.ID, fileName, username, password, domain );
                        byte[] fileBytes = SVUtility.ReadFileBinary( filePath );
                        // Keys run Attachment0, Attachment1 and onward in document order, but the
                        // later sort is by string, so Attachment10 lands before Attachment2.
                        theList.Add( new object[] { "Attachment" + i++, fileBytes } );
                        File.Delete( filePath );
                    }
                }
            } );
	    }
	}
}
