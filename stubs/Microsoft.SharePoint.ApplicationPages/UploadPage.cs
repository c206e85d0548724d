// Stand-in for SharePoint: the upload application page (_layouts/Upload.aspx) that pages of the product derive from.
using System;
using System.IO;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint.ApplicationPages
{
    public class UploadPage : LayoutsPageBase
    {
        // The file input of the page's markup.
        protected HtmlInputFile InputFile;

        // The upload button: the posted file goes into the folder the request names (RootFolder), else the root
        // folder of the list (List, its id), replacing a file of the same name, and the browser returns to Source.
        protected void OnSubmit(object o, EventArgs e)
        {
            SPWeb web = SPControl.GetContextWeb(Context);
            SPList list = web.Lists[new Guid(Request["List"])];
            SPFolder folder = string.IsNullOrEmpty(Request["RootFolder"]) ? list.RootFolder : web.GetFolder(Request["RootFolder"]);
            folder.Files.Add(Path.GetFileName(InputFile.PostedFile.FileName.Replace('\\', '/')), InputFile.PostedFile.InputStream, true);
            if (!string.IsNullOrEmpty(Request["Source"]))
                Response.Redirect(Request["Source"], false);
        }
    }
}
