/*
 * Declares four GetRoutable overloads. Each returns an IRoutable for an item named by context
 * path, list name and id, under a process definition id, the current user name, an attachment
 * descriptor and a configuration context. Two overloads also take site, web and people-web GUIDs
 * as strings. Two take an SVTransactionContext first, so every mix of the two options exists.
 */
namespace ZenteVex.Model
{
	using ZenteVex.SharePoint.Impl;
    using ZenteVex.View;
	using ZenteVex.WorkFlow;
	using ZenteVex.SVCore;


	public interface IWorkflowEngine
	{
		IRoutable GetRoutable(
			string theContextPath, 
			string theListName, 
			string theId, 
			long theProcessDefinitionId, 
			string theCurrentUserName, 
			AttachmentDescriptor theAttachmentDescriptor,
			SVConfigurationContext theConfigurationContext);

		IRoutable GetRoutable(
			string theContextPath, 
			string theListName, 
			string theId, 
			string theSiteGuid, 
			string theWebGuid, 
			long theProcessDefinitionId, 
			string thePeopleWebGuid,
			string theCurrentUserName,
            AttachmentDescriptor theAttachmentDescriptor,
            SVConfigurationContext theConfigurationContext);
			
		/// <summary>
		/// Takes the caller's SVTransactionContext ahead of the same arguments as the first
		/// overload.
		/// </summary>
		IRoutable GetRoutable(
			SVTransactionContext theTransactionContext,
			string theContextPath, 
			string theListName, 
			string theId, 
			long theProcessDefinitionId, 
			string theCurrentUserName,
			AttachmentDescriptor theAttachmentDescriptor,
			SVConfigurationContext theConfigurationContext);

		IRoutable GetRoutable(
			SVTransactionContext theTransactionContext,
			string theContextPath, 
			string theListName, 
			string theId, 
			string theSiteGuid, 
			string theWebGuid, 
			long theProcessDefinitionId, 
			string thePeopleWebGuid,
			string theCurrentUserName,
			AttachmentDescriptor theAttachmentDescriptor,
			SVConfigurationContext theConfigurationContext);
	}
}
