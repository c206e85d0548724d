/*
 * Copies a document library from another site into a library on the current site. GetMarkup
 * renders the current site's scheme and host with a hidden Authority field and a Path text box. On
 * postback, Page_Load joins those two values into a URL, opens that web and finds the source
 * library from the first path segment after the web's URL. ProcessFolder then walks the library
 * through its "All Documents" view, recreating folders recursively and copying each file's bytes
 * and editable fields. The browser is then redirected to the Source request value.
 */
using System;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.IO;
using ZenteVex.SVCore;
using System.Reflection;
using System.Web.UI.WebControls;
using ZenteVex.SharePoint.Impl;

/// <summary>
/// This page is used to import a document libary from another site.
/// </summary>

namespace ZenteVex.SharePoint.Page
{
    public class ImportDocumentLibraryPage : WorkflowPageBase
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        #region Get markup

        protected string GetMarkup()
        {
            StringWriter theOutput = new StringWriter();

            SPSite theCurrentSite = SPControl.GetContextSite(this.Context);
            String theAuthority = new Uri(theCurrentSite.Url).GetLeftPart(UriPartial.Authority);

            theOutput.Write(theAuthority);
            // The hidden copy posts the authority back so Page_Load can prefix it to the typed
            // Path.
            theOutput.Write("<input type=\"hidden\" id=\"Authority\" name=\"Authority\" value=\"" + theAuthority + "\">");
            theOutput.Write("/&nbsp;<input type=\"text\" id=\"Path\" name=\"Path\"/>");

            theOutput.Close();

            return theOutput.ToString();
        }

        #endregion

        #region Copy fields

        //
        // Copy fields from one item to another.  
        //

        private void CopyFields(SPListItem theSourceListItem, SPListItem theDestinationListItem)
        {
            trace_logger.Entering();

            // Iterates the destination's fields and reads each source value by the same title; a
            // field the source lacks throws, is logged, and the loop moves on to the next field.
            foreach (SPField theSPField in theDestinationListItem.Fields)
            {
                try
                {
                    // Only fields that are writable, visible and not inherited from the base
                    // content type are copied.
                    if (theSPField.ReadOnlyField == false && theSPField.FromBaseType == false && theSPField.Hidden == false)
                    {
                        theDestinationListItem[theSPField.Title] = theSourceListItem[theSPField.Title];
                    }
                }
                catch (Exception e)
                {
                    logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                }
            }

            
            trace_logger.Exiting();
        }

        #endregion

        #region Process folder

        //
        // Copy across all items in the source folder to the destination folder.  Recursive.
        //

        private void ProcessFolder(SPDocumentLibrary theSourceDocumentLibrary, SPFolder theSourceFolder, SPView theView, SPFolderCollection theDestinationFolderCollection)
        {
            trace_logger.Entering();

            // Returns only this folder's direct items as the view yields them; nested levels are
            // reached by the recursion below.
            SPListItemCollection theCollection = theSourceDocumentLibrary.GetItemsInFolder(theView, theSourceFolder);
            for (int i = 0; i < theCollection.Count; i++)
            {
                #region Create the list item

                SPListItem theListItem = theCollection[i];
                String theName = theListItem["Name"].ToString();

                #endregion

                // An FSObjType of "1" marks a folder; every other value is copied as a file.
                if (theListItem["FSObjType"].ToString() == "1")
                {
                    #region Create Folder
                    
                    // A failed Add is only logged, so a folder that already exists at the
                    // destination is reused by the indexer on the next line.
                    try
                    {
                        theDestinationFolderCollection.Add(theName);
                    }
                    catch (Exception e)
                    {
                        logger.Warn("Exception thrown (probably because the file '" + theName + "' already exists):\r\n" + e.ToString());
                    }
                    // Recursion depth matches the source's folder nesting.
                    this.ProcessFolder(theSourceDocumentLibrary, theSourceFolder.SubFolders[theName], theView, (theDestinationFolderCollection[theName].SubFolders));

                    #endregion
                }
                else
                {
                    #region Create document

                    SPFile theSourceFile = theListItem.File;
                    // The whole file is read into memory before the upload.
                    byte[] theFileContents = theSourceFile.OpenBinary();

                    SPFile theNewDocument = theDestinationFolderCollection.Folder.Files.Add(theName, theFileContents);

                    this.CopyFields(theSourceFile.Item, theNewDocument.Item);

                    // Update saves the copied field values before the new file is approved.
                    theNewDocument.Item.Update();
                    theNewDocument.Approve("Approval after import.");

                    #endregion
                }
            }

            trace_logger.Exiting();
        }

        #endregion

        #region Page load

        private void Page_Load(object sender, EventArgs ev)
        {
            trace_logger.Entering();

            // A first GET only renders the form; the import runs on postback.
            if (this.IsPostBack)
            {
                //
                // Get the source document library.
                //

                SPDocumentLibrary theSourceDocumentLibrary = null;
                String thePath = Request["Authority"] + "/" + Request["Path"];

                using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(thePath))
                {
                    SPSite theSourceSite = theSiteWebPair.Site;
                    SPWeb theSourceWeb = theSiteWebPair.Web;
                    // Lets writes made during this POST go through on both webs without form
                    // digest validation.
                    theSourceWeb.AllowUnsafeUpdates = true;
                    theSourceWeb.Lists.IncludeRootFolder = true;

                    String theSourceUrl = theSourceWeb.Url;
                    int i = thePath.IndexOf(theSourceUrl);
                    String theSourceName = thePath.Substring(i + theSourceUrl.Length + 1);
                    i = theSourceName.IndexOf("/");
                    if (i != -1)
                    {
                        theSourceName = theSourceName.Substring(0, i);
                    }

                    theSourceName = SPEncode.UrlDecodeAsUrl(theSourceName);

                    // The name is used as a list title, and the cast throws if that list is not a
                    // document library.
                    theSourceDocumentLibrary = (SPDocumentLibrary)theSourceWeb.Lists[theSourceName];

                    //
                    // Find the target document library.
                    //
                    SPWeb theCurrentWeb = SPControl.GetContextWeb(this.Context);
                    theCurrentWeb.AllowUnsafeUpdates = true;
                    theCurrentWeb.Lists.IncludeRootFolder = true;

                    SPFolder theSourceFolder = theSourceDocumentLibrary.RootFolder;
                    SPView theView = theSourceDocumentLibrary.Views["All Documents"];

                    // The Target request value names the destination list by its title.
                    SPDocumentLibrary theDestinationDocumentLibrary = (SPDocumentLibrary)theCurrentWeb.Lists[Request["Target"]];

                    //
                    // Process the source folder
                    //
                    this.ProcessFolder(theSourceDocumentLibrary, theSourceFolder, theView, theDestinationDocumentLibrary.RootFolder.SubFolders);
                }

                trace_logger.Exiting();

                // Source holds the URL the browser returns to once the copy finishes.
                SVUtility.DoRedirect(Request["Source"]);
            }
        }

        #endregion

        #region Web Form Designer generated code
        /// <summary>
        /// Wires Page_Load to Load before the base page initialises.
        /// </summary>
        override protected void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }
		
        /// <summary>
        ///		Required method for Designer support - do not modify
        ///		the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {    
            this.Load += new System.EventHandler(this.Page_Load);
        }
        #endregion
    }
}
