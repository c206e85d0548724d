/*
 * Deletes SharePoint list items under elevated privileges, either a single item by ID or every
 * item a CAML query returns. Execute finds the list in one of two ways: with Site empty it opens
 * the site and web from SiteGuid and WebGuid and takes the list by ListGuid; otherwise it opens
 * the site from Site and takes the list by the List name. Both paths first ask whether a process
 * is running for a list-and-item key. If one is, nothing is deleted and a retry five minutes later
 * is returned. Any exception is logged and returned inside the result.
 */
using System;
using Microsoft.SharePoint;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.EdgeSupport;
using System.Reflection;
using ZenteVex.Edge;
using System.Security.Cryptography;

namespace ZenteVex.Service
{
	[Serializable()]
	public class DeleteItemExecutor : ExecutorCommon, IServiceExecutor
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		public override string ToString()
		{
			// Every locating property is appended, so a logged executor shows exactly which list
			// and items it targeted.
			return base.ToString() + ", Site: " + this.Site + ", List: " + this.List + ", Site GUID: " + this.SiteGuid + ", Web Guid: " + this.WebGuid + ", List GUID: " + this.ListGuid + ", Item ID: " + this.ItemId + ", Override Item ID: " + this.OverrideItemId + ", CAML: " + this.CAML;
		}

		private String siteGuid = null;
		public String SiteGuid
		{
			get { return siteGuid; }
			set { siteGuid = value; }
		}

		private String site = null;
		public String Site
		{
			get { return site; }
			set { site = value; }
		}

		private String list = null;
		public String List
		{
			get { return list; }
			set { list = value; }
		}

		private String webGuid = null;
		public String WebGuid
		{
			get { return webGuid; }
			set { webGuid = value; }
		}
		private String listGuid = null;
		public String ListGuid
		{
			get { return listGuid; }
			set { listGuid = value; }
		}
		private int itemId;
		public int ItemId
		{
			get { return itemId; }
			set { itemId = value; }
		}
		private int overrideItemId;
		public int OverrideItemId
		{
			get { return overrideItemId; }
			set { overrideItemId = value; }
		}
		private String caml = null;
		public String CAML
		{
			get { return caml; }
			set { caml = value; }
		}

		public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
		{
			trace_logger.Entering();

			ServiceExecutorReturn theReturn = null;
			try
			{
				SVCoreUtility.RunWithElevatedPrivileges(delegate()
				{
					// On this path SiteGuid, WebGuid and ListGuid must hold valid GUID strings, or
					// new Guid throws and the outer catch turns that into an error result.
					if (Site == null || Site.Length == 0)
					{
						logger.Info("Using native site.");

						using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(new Guid(SiteGuid), new Guid(WebGuid)))
						{
							SPSite theSite = theSiteWebPair.Site;
							SPWeb theWeb = theSiteWebPair.Web;
							SVConfigurationContext theContext = new SVConfigurationContext(theSite.ID, theWeb.ID);

							// The busy key is ListGuid and ItemId joined by a semicolon.
							if (!SVUtility.IsProcessRunning(ListGuid + ";" + ItemId.ToString(), theContext))
							{
								SPList theList = theWeb.Lists[new Guid(ListGuid)];
								// A non-empty CAML takes precedence over ItemId; a query that
								// matches nothing deletes nothing yet still reports OK.
								if (CAML != null && CAML.Length > 0)
								{
									SPQuery theQuery = new SPQuery();
									theQuery.Query = CAML;
									logger.Info("About to query the SPList.");
									SPListItemCollection theItems = theList.GetItems(theQuery);
									logger.Info("Queried the SPList.");

									foreach (SPListItem theItem in theItems)
									{
										if (logger.IsDebugEnabled)
										{
											logger.Debug("About to delete item with id: {0}", theItem.ID);
										}

										// Deletion goes through theList.Items by ID rather than
										// through the queried item objects.
										theList.Items.DeleteItemById(theItem.ID);
									}
								}
								else
								{
									theList.Items.DeleteItemById(ItemId);
								}

								// Commit the updates
								theList.Update();

								theReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
							}
							else
							{
								// The returned time tells the caller to try the delete again five
								// minutes from now.
								theReturn = new ServiceExecutorReturn(DateTime.Now.AddMinutes(5));
							}
						}
					}
					else
					{
						logger.Info("Using specified information.");

						// This pair is disposed in the finally below, so it is released even when
						// the list lookup or a delete throws.
						SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(Site);
						try
						{
							SPSite theSite = theSiteWebPair.Site;
							SPWeb theWeb = theSiteWebPair.Web;
							SVConfigurationContext theContext = new SVConfigurationContext(theSite.ID, theWeb.ID);

							// The list is found by its name, and the busy key here is built from
							// the list's actual ID and OverrideItemId, not ListGuid and ItemId.
							SPList theList = theWeb.Lists[List];
							if (!SVUtility.IsProcessRunning(theList.ID.ToString() + ";" + OverrideItemId.ToString(), theContext))
							{
								if (CAML != null && CAML.Length > 0)
								{
									SPQuery theQuery = new SPQuery();
									theQuery.Query = CAML;
									logger.Info("About to query the SPList.");
									SPListItemCollection theItems = theList.GetItems(theQuery);
									logger.Info("Queried the SPList.");

									foreach (SPListItem theItem in theItems)
									{
										if (logger.IsDebugEnabled)
										{
											logger.Debug("About to delete item with id: {0}", theItem.ID);
										}

										theList.Items.DeleteItemById(theItem.ID);
									}
								}
								else
								{
									// On this path OverrideItemId, not ItemId, selects the single
									// item.
									theList.Items.DeleteItemById(Convert.ToInt32(OverrideItemId));
								}

								// Commit the updates
								theList.Update();

								theReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
							}
							else
							{
								theReturn = new ServiceExecutorReturn(DateTime.Now.AddMinutes(5));
							}
						}
						finally
						{
							if (theSiteWebPair != null)
							{
								theSiteWebPair.Dispose();
							}
						}
					}
				});
			}
			catch (Exception ex)
			{
				// The exception is handed back, not a retry time, so the caller sees a failure
				// rather than a postponement.
				logger.Error("Exception thrown: {0}", ex.ToString());
				theReturn = new ServiceExecutorReturn(ex);
			}
			trace_logger.Exiting();
			return theReturn;
		}
	}
}
