using ZenteVex.Core;
using ZenteVex.Form;
using ZenteVex.SharePoint;
using ZenteVex.SharePoint.Impl;

namespace ZenteVex.Admin.Operation
{
    /// <summary>
    /// Implementation of IOperation.
    /// </summary>
    public class OperationXsltImpl : OperationSVServiceCommon, IOperation
    {
        //Private Fields
        private string xsl;
        private string xml;
        private string outFile;

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="theXsl">Full path to XSL filename.</param>
        /// <param name="theXml">Full path to XML filename.</param>
        /// <param name="theOut">Full path to Output filename.</param>
        public OperationXsltImpl(string theXsl, string theXml, string theOut)
        {
            xsl = theXsl;
            xml = theXml;
            outFile = theOut;
        }//Constructor


        #region IMPLEMENTATION OF IOperation

        /// <summary>
        /// Transform XML to Output using XSL.
        /// </summary>
        public void Execute()
        {
            //Read XML
            string theXml = SVUtility.ReadFile(this.xml);

            //Transform XML.
            string theOutputXml = ZenteVex.Plugin.XslTransformationHelper.TransformToString(theXml, this.xsl);

            //Write to Output file name
            SVUtility.WriteFile(outFile, theOutputXml);
        }//Execute

        #endregion
    }//OperationXsltImpl class
}//Operation namespace
