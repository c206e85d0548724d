/*
 * Creates IFormMarkup objects chosen by a type string. One is for a file URL and reference id. The
 * other is an approve/reject form whose flags set whether field values, comments, assignments and
 * attachments show. Both take a configuration context.
 */
namespace ZenteVex.View
{
	using System;

	using ZenteVex.SharePoint.Impl;
	using ZenteVex.View;


	using ZenteVex.SVCore;
	
	/// <summary>
	/// Description of IFormMarkupFactory.
	/// </summary>
	public interface IFormMarkupFactory
	{
		IFormMarkup GetFormMarkup(
			String theType, 
			string theFullFileUrl,
			string theReferenceId,
			bool theShowAssignments,
			SVConfigurationContext theConfigurationContext);
		
		IFormMarkup GetApproveRejectFormMarkup(
			String theType,
			bool theShowFieldValues,
			AttachmentDescriptor theAttachmentDescriptor,
			bool theShowComments,
			bool theShowAssignments,
			bool theShowAttachments,
			SVConfigurationContext theConfigurationContext);
	}
}
