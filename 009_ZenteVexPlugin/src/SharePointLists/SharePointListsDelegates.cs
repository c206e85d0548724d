using System.CodeDom.Compiler;
using System.ComponentModel;

namespace ZenteVex.Plugin.SharePointLists
{
    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void AddAttachmentCompletedEventHandler(object sender, AddAttachmentCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void AddDiscussionBoardItemCompletedEventHandler(object sender, AddDiscussionBoardItemCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void AddListCompletedEventHandler(object sender, AddListCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void AddListFromFeatureCompletedEventHandler(object sender, AddListFromFeatureCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void AddWikiPageCompletedEventHandler(object sender, AddWikiPageCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void ApplyContentTypeToListCompletedEventHandler(object sender, ApplyContentTypeToListCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void CheckInFileCompletedEventHandler(object sender, CheckInFileCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void CheckOutFileCompletedEventHandler(object sender, CheckOutFileCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void CreateContentTypeCompletedEventHandler(object sender, CreateContentTypeCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void DeleteAttachmentCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void DeleteContentTypeCompletedEventHandler(object sender, DeleteContentTypeCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.0.30319.17929")]
    public delegate void DeleteContentTypeXmlDocumentCompletedEventHandler(object sender, DeleteContentTypeXmlDocumentCompletedEventArgs e);
}
