/*
 * Turns a freshly built MHT package into another file type, in practice PDF, through the external
 * HTMLConverterXClass. Each public override first asks the base class for an MHT through
 * CreateMhtFromXml or CreateMhtFromListItem, then passes the result to ConvertFromMht.
 * ConvertFromMht first rewrites image part headers inside the MHT with HackImagesContentType. It
 * then converts the file and points MainFile at the new file. Through the MainFile setter this
 * deletes the MHT, and on a failed conversion MainFile ends up null.
 */
using System;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Xml.Xsl;
using System.Text.RegularExpressions;
using StructureMap;
using ZenteVex.SVCore;
using ZenteVex.Package;
using ZenteVex.SVConfig;

using System.EnterpriseServices;
using System.Web.Services;


using HTMLConverter;

namespace ZenteVex.Package
{
    [PluggableAttribute("ZenteVex.Package.FormPackagerConversionImpl", "")]
    internal class FormPackagerConversionImpl : FormPackagerDefaultImpl
    {
        #region Member variables

        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        #endregion

        #region Constructors

        public FormPackagerConversionImpl(string theType)
        {
            // Stores the requested type lower-cased in the base-class field, so "PDF" and "pdf"
            // behave alike.
            _defaultExt = theType.ToLower();
        }

        #endregion

        #region Internal functions

        private FormPackagerResults ConvertFromMht(FormPackagerResults theFormPackagerResults)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("FormPackagerResults: {0}", theFormPackagerResults);
            }

            // String variables
            string strMhtPathAndFilename = theFormPackagerResults.MainFile;
            // Swaps the extension, e.g. "C:\tmp\form.mht" becomes "C:\tmp\form.pdf"; MainFile must
            // contain a dot, since LastIndexOf returns -1 otherwise and Substring throws.
            string strConvPathAndFilename = strMhtPathAndFilename.Substring(0, strMhtPathAndFilename.LastIndexOf(".")) + "." + GetDefaultExt();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("strConvPathAndFilename: {0}", strConvPathAndFilename);
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Attempting to convert to {0}: ", GetDefaultExt());
            }

            // Runs before conversion so the converter sees image parts labelled with an image
            // content type rather than a generic binary one.
            HackImagesContentType(strMhtPathAndFilename);
            try
            {
                HTMLConverterXClass converterX = new HTMLConverterXClass();
                // The third argument is the type switch, e.g. "-cpdf" for the pdf packager.
                converterX.Convert(strMhtPathAndFilename, strConvPathAndFilename, "-c" + this.GetDefaultExt());
            }
            catch (Exception e)
            {
                logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                // A failed conversion is not rethrown; the caller sees it only as a null MainFile.
                strConvPathAndFilename = null;
            }

            // The setter deletes the old MHT whenever this value differs from it, so the MHT is
            // removed on success and on failure alike.
            theFormPackagerResults.MainFile = strConvPathAndFilename;

            trace_logger.Exiting();
            return theFormPackagerResults;
        }

    private void HackImagesContentType(string strFile)
    {
        trace_logger.Entering();

        // Matches a part declared as application/octet-stream whose next line is a tab and
        // name="letters-and-digits.ext"; group 1 captures the text after the separator up to the
        // last quote on that line.
        string strMatch = "application/octet-stream;\r\n" +
                            "\tname=\"[a-zA-Z0-9]+.(.*)\"";

        // A read failure happens outside the try below and therefore propagates to the caller.
        string strMhtStream = SVCoreUtility.ReadFile(strFile);

        try
        {	// Use RegEx Replace method to replace string.
            // The whole match, name line included, is replaced, e.g.
            // "application/octet-stream;\r\n\tname=\"logo1.png\"" becomes "image/png".
            strMhtStream	= Regex.Replace(strMhtStream, strMatch, 
                new MatchEvaluator(this.ReplaceFileExt));

            FileStream strmOutput = new FileStream(strFile, FileMode.Create);
            // ASCII gives one byte per character, so the string length equals the byte count; any
            // non-ASCII character is written as '?'.
            strmOutput.Write(new ASCIIEncoding().GetBytes(strMhtStream), 0, strMhtStream.Length);
            strmOutput.Close();
        }
        catch (Exception e)
        {
            logger.Error("Exception thrown: {0}", e.ToString());
            logger.Error("Problem trying to replace the content-type of the images in the MIME");
        }
        trace_logger.Exiting();			
    }

    private string ReplaceFileExt(Match m)
    {
        // Builds the replacement content type from the captured extension, e.g. "png" gives
        // "image/png".
        return "image/" + m.Groups[1].ToString();
    }



    #endregion  // Internal functions

        #region IFormPackager overrides

        public override FormPackagerResults CreatePackageFromXml(string theUrl, string theFormXml, string theAttachmentXml, string theProcessXml, string theProcessXslFilename, string theReferenceId, string theViewName, bool theAutoTransformToReadOnly, bool useDefaultView, bool theEmbeddImagesInline)
        {
            trace_logger.Entering();

            // A null result from the base MHT step is returned as is, with no conversion
            // attempted.
            FormPackagerResults formPkgResults = CreateMhtFromXml(theUrl, theFormXml, theAttachmentXml, theProcessXml, theProcessXslFilename, theReferenceId, theViewName, theAutoTransformToReadOnly, useDefaultView, theEmbeddImagesInline);

            if (formPkgResults != null)
            {
                formPkgResults = ConvertFromMht(formPkgResults);
            }


            trace_logger.Exiting();
            return formPkgResults;
        }

        public override FormPackagerResults CreatePackageFromListItem(string theUrl, string theReferenceId, string theViewName, bool theIncludeAttachments, bool theAutoTransformToReadOnly, bool useDefaultView, bool theEmbeddImagesInline)
        {
            // Delegates to the full overload with no process XML and no process XSL file.
            return CreatePackageFromListItem(theUrl, theReferenceId, null, null, theViewName, theIncludeAttachments, theAutoTransformToReadOnly, useDefaultView, theEmbeddImagesInline);
        }

        public override FormPackagerResults CreatePackageFromListItem(string theUrl, string theReferenceId, string theProcessXml, string theProcessXslFilename, string theViewName, bool theIncludeAttachments, bool theAutoTransformToReadOnly, bool useDefaultView, bool theEmbeddImagesInline)
        {
            trace_logger.Entering();

            FormPackagerResults formPkgResults = CreateMhtFromListItem(theUrl, theReferenceId, theProcessXml, theProcessXslFilename, theViewName, theIncludeAttachments, theAutoTransformToReadOnly, useDefaultView, theEmbeddImagesInline);

            if (formPkgResults != null)
            {
                formPkgResults = ConvertFromMht(formPkgResults);
            }


            trace_logger.Exiting();
            return formPkgResults;
        }

        #endregion
    }
}
