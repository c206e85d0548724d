/*
 * Creates the SharePoint-specific form markup objects by passing every argument straight to
 * FormMarkupSPImpl or ApproveRejectFormMarkupSPImpl.
 */
using ZenteVex.View;
using StructureMap;
using ZenteVex.SVCore;


namespace ZenteVex.SharePoint.Impl
{
    /// <summary>
    /// Marks this class for StructureMap under the concrete key given as the first argument, which
    /// is the class's full type name.
    /// </summary>
    [PluggableAttribute("ZenteVex.SharePoint.Impl.FormMarkupFactorySPImpl", "")]
    public class FormMarkupFactorySPImpl : IFormMarkupFactory
    {

        #region IFormMarkupFactory Members

        /// <summary>
        /// Each call builds a new markup instance; nothing is cached between calls.
        /// </summary>
        public IFormMarkup GetFormMarkup(string theType, string theFullFileUrl, string theReferenceId, bool theShowAssignments, SVConfigurationContext theConfigurationContext)
        {
            return new FormMarkupSPImpl(theType, theFullFileUrl, theReferenceId, theShowAssignments, theConfigurationContext);
        }

        public IFormMarkup GetApproveRejectFormMarkup(string theType, bool theShowFieldValues, AttachmentDescriptor theAttachmentDescriptor, bool theShowComments, bool theShowAssignments, bool theShowAttachments, SVConfigurationContext theConfigurationContext)
        {
            return new ApproveRejectFormMarkupSPImpl(theType, theShowFieldValues, theAttachmentDescriptor, theShowComments, theShowAssignments, theShowAttachments, theConfigurationContext);
        }

        #endregion
    }
}
