/*
 * Returns a new WorkflowGraphicPackagerDefaultImpl on every GetPackager call, passing the
 * configuration context, user collection and directive to it unchanged. The Pluggable attribute
 * registers this class under its full name with StructureMap as an IWorkflowGraphicPackagerFactory
 * implementation.
 */
using StructureMap;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.SVConfig;

using Constants = ZenteVex.Core.Constants;

namespace ZenteVex.Package
{
    [Pluggable("ZenteVex.Package.WorkflowGraphicPackagerFactoryDefaultImpl")]
    public class WorkflowGraphicPackagerFactoryDefaultImpl : IWorkflowGraphicPackagerFactory
    {
        #region IWorkflowGraphicPackagerFactory Members

        public IWorkflowGraphicPackager GetPackager(SVConfigurationContext theConfigurationContext, SVUserCollection theUserCollection, WorkflowGraphicPackagerFactoryDirective theDirective)
        {
            return new WorkflowGraphicPackagerDefaultImpl(theConfigurationContext, theUserCollection, theDirective);
        }

        #endregion
    }
}
