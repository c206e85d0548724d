/*
 * Removes, or in a dry run only reports, saved form items older than a cutoff that no workflow
 * process refers to. Execute opens a workflow context and the web for the same URL, then checks
 * the reference id of every item in each form list against the workflow process store. Matches are
 * collected before anything is acted on. Any exception is caught and written to the console, so
 * callers do not see failures.
 */
using System;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using Microsoft.SharePoint;
using System.Collections;

namespace ZenteVex.Admin.Operation
{
	/// <summary>
	/// Summary description for OperationDeleteSavedFormsImpl.
	/// </summary>
   public class OperationDeleteSavedFormsImpl : OperationPublishCommon, IOperation
	{
		private string url;
        private string date;
		private bool dryRun;

        public OperationDeleteSavedFormsImpl(string theUrl, string theDate, bool theDryRun)
		{
            this.url = theUrl;
            this.date = theDate;
			this.dryRun = theDryRun;
		}

		public void Execute()
		{
            try
            {
				using (ZenteVex.SharePoint.Impl.ContextWrapper cwrapper = ZenteVex.SharePoint.Impl.SVUtility.GetContextWrapper(this.url))
                {
					WFContext context = cwrapper.GetContext();
                   using (SiteWebPair swPair = SVCoreUtility.GetSiteWebPair(url))
					{				
						SPWeb spWeb = swPair.Web;

                        DateTime dt;
                        // A null date means now in UTC; otherwise the string is parsed with
                        // DateTime.Parse in the current culture.
                        if (date != null)
						{
							dt = System.DateTime.Parse(this.date);
						}
						else
						{
							dt = DateTime.UtcNow;
						}
                        // Candidates are gathered first so the item collections being enumerated
                        // are not changed during the scan.
                        ArrayList formsToDeleteList = new ArrayList();

                        // get the list of forms that are older than the cutoff date and have no references in WF Process
						foreach (SPList spList in spWeb.Lists)
						{
							if (SVCoreUtility.IsFormExList(spList))
							{
								foreach (SPListItem it in spList.Items)
								{
                                    // the filename will have the right extension for the type
                                    // so just check the reference id
									string    referenceId = ZenteVex.SharePoint.Impl.SVUtility.GetReferenceId(it);
                                    System.Data.DataTable resultTable = ZenteVex.WorkFlow.WFProcessHelper.queryByReferenceId(context, referenceId, false);
									// An item qualifies only when no process row refers to it and
									// its Created value is strictly earlier than the cutoff.
									if (resultTable.Rows.Count == 0 && (DateTime)it["Created"] < dt)
                                    {
                                        formsToDeleteList.Add(it);
									}
								}
							}
						}

						if (this.dryRun)
						{
							// output the csv header
							if (formsToDeleteList.Count > 0)
							{
								// The header is printed only when at least one form qualifies, so
								// an empty run prints nothing.
								Console.WriteLine("Title,Created,List Name");
							}
							foreach (SPListItem listItem in formsToDeleteList)
							{
								Console.Write(SVCoreUtility.GetListItemValueString(listItem, "Title"));
								Console.Write(",");
								Console.Write(listItem["Created"]);
								Console.Write(",");
								Console.Write(listItem.ParentList.Title);
								Console.WriteLine("");
							}
						}
						else
						{
							foreach (SPListItem listItem in formsToDeleteList)
							{
								// Each deletion goes through the parent list's item collection by
								// ID, and that parent list is updated after every single delete.
								listItem.ParentList.Items.DeleteItemById(listItem.ID);
								listItem.ParentList.Update();
							}
						}
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
		}		
	}
}
