// Stand-in for SharePoint: the upload application page (_layouts/Upload.aspx) that pages of the product derive from.
using System;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint.ApplicationPages
{
    public class UploadPage : LayoutsPageBase
    {
    }
}
