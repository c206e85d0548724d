/*
 * Internal accessors for one assignment: its ids, process name and creation date, tag, status, due
 * and review dates, site and web GUIDs, reference id and activity type. They also give review,
 * validity, overdue and warning flags, URL helpers, task name, title and site, and the backing
 * SPListItem, fetched through a web cache Hashtable that the caller supplies.
 */
using System;
using System.Collections;
using Microsoft.SharePoint;

namespace ZenteVex.SharePoint.WebPart
{
	internal interface IAssignmentWrapper
	{
		long getId();
		long getProcessId();
		System.DateTime getProcessCreationDate();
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
