using ZenteVex.View;
using StructureMap;
using ZenteVex.SVCore;


namespace ZenteVex.SharePoint.Impl
{
    /// <summary>
    /// A StructureMap plugin that produces the SharePoint implementations of the form markup types.
    /// </summary>
    [PluggableAttribute("ZenteVex.SharePoint.Impl.FormMarkupFactorySPImpl", "")]
    public class FormMarkupFactorySPImpl : IFormMarkupFactory
    {

        #region IFormMarkupFactory Members

        public IFormMarkup GetFormMarkup(string theType, string theFullFileUrl, string theReferenceId, bool theShowAssignments, SVConfigurationContext theConfigurationContext)
        {
            IFormMarkup theReturn = new FormMarkupSPImpl(theType, theFullFileUrl, theReferenceId, theShowAssignments, theConfigurationContext);
            return theReturn;
        }

        public IFormMarkup GetApproveRejectFormMarkup(string theType, bool theShowFieldValues, AttachmentDescriptor theAttachmentDescriptor, bool theShowComments, bool theShowAssignments, bool theShowAttachments, SVConfigurationContext theConfigurationContext)
        {
            IFormMarkup theReturn = new ApproveRejectFormMarkupSPImpl(theType, theShowFieldValues, theAttachmentDescriptor, theShowComments, theShowAssignments, theShowAttachments, theConfigurationContext);
            return theReturn;
        }

        #endregion
    }
}
