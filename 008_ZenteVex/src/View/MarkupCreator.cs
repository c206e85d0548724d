/*
 * Turns an XML string into markup text by running it through the named XSL file with the plugin's
 * transformation helper, and returns the result as a string.
 */
using System.Xml.Xsl;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Form;

namespace ZenteVex.View
{
	public class MarkupCreator
	{
        public static string CreateMarkup(string theXml, string theXslFilename)
        {
            return ZenteVex.Plugin.XslTransformationHelper.TransformToString(theXml, theXslFilename);
        }
    }
}
