/*
 * Declares the same members as ZenteVex.SharePoint.WebPart.IAssignmentWrapper. The two are
 * separate internal types in different namespaces, so a class implementing one cannot be passed
 * where the other is expected.
 */
namespace ZenteVex.View
{
	using System;
	using System.Collections;


	using Microsoft.SharePoint;
	
	internal interface IAssignmentWrapper
	{
		long getId();
		long getProcessId();
		DateTime getProcessCreationDate();
		string getProcessName();
		int getInternalTag();
		int getStatus();
		DateTime getDueDate();
		DateTime getReviewDate();
		Guid getWebGuid();
		Guid getSiteGuid();
		string getReferenceId();
		int getActivityDefType();
		bool getRequireReview();
		bool isValid();
		bool isOverdue();
		bool isWarning();
		string getServerRelativeUrl(string theUrl);
		string getCompleteUrl(string theUrl);
		string getTaskName();
		string getTitle();
		string getSite();
		SPListItem getListItem(Hashtable theWebCache);
	}
}
