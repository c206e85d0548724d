/*
 * Turns a freshly built MHT package into a JPEG snapshot of the rendered page using the Windows
 * Forms WebBrowser control. Each public override first has the base class build the MHT, then
 * ConvertFromMht renders a copy of it and saves a bitmap. A static lock makes conversions run one
 * at a time in each process, across every instance. Setting MainFile to the image path, or to null
 * on failure, deletes the original MHT through the MainFile setter. The temporary copy is deleted
 * afterwards.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Xml.Xsl;
using StructureMap;
using ZenteVex.SVCore;
using ZenteVex.Package;
using ZenteVex.SVConfig;

using System.EnterpriseServices;
using System.Web.Services;

using System.Drawing;
using System.Windows.Forms;

namespace ZenteVex.Package
{
    [PluggableAttribute("ZenteVex.Package.FormPackagerIEImpl", "")]
    internal class FormPackagerIEImpl : FormPackagerDefaultImpl
    {
        #region Member variables

        /// <summary>
        /// Shared by every instance, so conversions are serialized process-wide and not just per
        /// packager.
        /// </summary>
        private static object sync = new object();
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        #endregion

        #region Constructors

        public FormPackagerIEImpl(string theType)
        {
            // Stores the requested type lower-cased in the base-class field, e.g. "JPG" becomes
            // "jpg".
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
            string strMhtPathAndFilename = string.Empty;
            string strHtmPathAndFilename = theFormPackagerResults.MainFile;
            // Swaps the extension, e.g. "C:\tmp\form.mht" becomes "C:\tmp\form.jpg"; MainFile must
            // contain a dot, or Substring throws outside the try.
            string strConvPathAndFilename = strHtmPathAndFilename.Substring(0, strHtmPathAndFilename.LastIndexOf(".")) + "." + GetDefaultExt();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("strConvPathAndFilename: {0}", strConvPathAndFilename);
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Attempting to convert to {0}: ", GetDefaultExt());
            }

            lock (sync)
            {
                try
                {
                    // A missing source is turned into an exception so it takes the same path as
                    // any other failure: a null MainFile.
                    if (File.Exists(strHtmPathAndFilename) == false)
                    {
                        throw new Exception("strMhtPathAndFilename file wasn't found: " + strHtmPathAndFilename);
                    }

                    // Copy the existing mht to another file that we can safely modify
                    strMhtPathAndFilename = strHtmPathAndFilename.Substring(0, strHtmPathAndFilename.LastIndexOf(".")) + "-copy" + ".mht";
                    logger.Info("Copy of mht file, path is {0}.", strMhtPathAndFilename);
                    // The browser loads a copy, e.g. "C:\tmp\form-copy.mht", and the original
                    // stays untouched until MainFile is replaced; an existing copy is overwritten.
                    File.Copy(strHtmPathAndFilename, strMhtPathAndFilename, true);

                    logger.Info("About to create the browser.");

                    // WebBrowser is an ActiveX-based control, so this method must run on a
                    // single-threaded-apartment thread.
                    WebBrowser browser = new WebBrowser();
                    logger.Info("Created the browser.");
                    logger.Info("About to set scrollbar and script errors settings.");

                    browser.ScrollBarsEnabled = false;
                    // Suppressing script errors keeps error dialogs from appearing while the page
                    // loads.
                    browser.ScriptErrorsSuppressed = true;

                    logger.Info("Set scrollbar and script errors settings.");
                    logger.Info("About to navigate to the source.");

                    browser.Navigate(strMhtPathAndFilename);

                    logger.Info("Navigated to the source.");
                    logger.Info("About to wait for the browser to be ready.");

                    // Navigation runs through window messages, so messages must be pumped on this
                    // thread; the loop returns only once the page reports Complete.
                    while (browser.ReadyState != WebBrowserReadyState.Complete)
                    {
                        System.Windows.Forms.Application.DoEvents();
                    }

                    logger.Info("Waited for the browser to be ready.");
                    logger.Info("About to set the width and height.");

                    //// take a snapshot of the whole web page! 
                    browser.Width = browser.Document.Body.ScrollRectangle.Width;
                    browser.Height = browser.Document.Body.ScrollRectangle.Height;

                    logger.Info("Set the width and height.");
                    logger.Info("About to create bitmap, draw it, and dispose of the browser.");

                    Bitmap b = new Bitmap(browser.Width, browser.Height);
                    // The bitmap is filled before the browser is disposed and does not depend on
                    // it afterwards.
                    browser.DrawToBitmap(b, new Rectangle(0, 0, browser.Width, browser.Height));

                    logger.Info("About to navigate to about:blank in the WebBrowser control.");
                    browser.Navigate("about:blank");

                    browser.Dispose();

                    logger.Info("Created bitmap, drew it, and disposed of the browser.");
                    logger.Info("About to save the image and dispose of the bitmap.");

                    // Save to a file and then dispose of b
                    b.Save(strConvPathAndFilename, System.Drawing.Imaging.ImageFormat.Jpeg);
                    b.Dispose();

                    logger.Info("Saved the image and disposed of the bitmap.");
                }
                catch (Exception e)
                {
                    logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                    // Failures are logged and swallowed; the caller learns of them only through a
                    // null MainFile.
                    strConvPathAndFilename = null;
                }
            }

            // The setter deletes the original MHT here, since this value always differs from it.
            theFormPackagerResults.MainFile = strConvPathAndFilename;

            // This is empty only when the source file was missing, so a copy made before any later
            // failure is still removed.
            if (string.IsNullOrEmpty(strMhtPathAndFilename) == false && File.Exists(strMhtPathAndFilename))
            {
                logger.Info("Copy of mht file exists at: {0}", strMhtPathAndFilename);
                try
                {
                    logger.Info("About to delete the copy of mht file: {0}", strMhtPathAndFilename);
                    File.Delete(strMhtPathAndFilename);
                    logger.Info("Deleted the copy of mht file: {0}", strMhtPathAndFilename);
                }
                catch (Exception e)
                {
                    // A failed delete of the copy is logged and ignored; it does not change the
                    // result.
                    logger.Info("Error occured in deleteing the copy of mht file: {0}.", e.Message);
                }
            }

            trace_logger.Exiting();
            return theFormPackagerResults;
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
