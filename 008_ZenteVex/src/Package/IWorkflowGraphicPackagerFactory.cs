/*
 * Chooses an IWorkflowGraphicPackager from a configuration context, a user collection and a
 * directive. It has no access modifier, so the interface is internal to this assembly.
 */
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace ZenteVex.Package
{
	/// <summary>
	/// A factory for IWorkflowGraphicPackager instances.
	/// </summary>
	interface IWorkflowGraphicPackagerFactory
	{
		IWorkflowGraphicPackager GetPackager(
			SVConfigurationContext theConfigurationContext,
			SVUserCollection theUserCollection,
			WorkflowGraphicPackagerFactoryDirective theDirective);
	}

}
