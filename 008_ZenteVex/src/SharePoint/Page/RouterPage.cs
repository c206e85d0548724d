using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using ZenteVex.Core;
using ZenteVex.Crypto;
using ZenteVex.Model;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.View;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Page
{
	/// <summary>
	///	A web page that is executed when a route request is completed.
	/// It will take the routing information and perform the route.
	/// </summary>
	public class RouterPage : WorkflowPageBase
	{
		private static SVLogger logger = SVLogManager.GetLogger(
			"ZenteVex.SharePoint.Page.RouterPage");

		/// <summary>
		/// Approval types matching SVRouterSelect.aspx.cs
		/// </summary>
		private const int SVRouterApprovalTypeUnanimous = 1;
		private const int SVRouterApprovalTypeSingleApproval = 2;
		private const int SVRouterApprovalTypeSingleRejection = 3;
		private const int SVRouterApprovalTypeApprovedVote = 4;
		private const int SVRouterApprovalTypeRejectedVote = 5;

		/// <summary>
		/// Step types matching SVRouterSelect.aspx.cs
		/// </summary>
		private const int SVRouterStepTypeActivity = 1;
		private const int SVRouterStepTypeApproval = 2;
		private const int SVRouterStepTypeNotification = 3;

		/// <summary>
		/// Disposition types matching all other copies
		/// </summary>
		private const int SVRouterDispositionDoNothing = 1;
		private const int SVRouterDispositionSetApproved = 2;

		/// <summary>
		///	The collection of user who could possibly be assigned tasks.
		/// </summary>
		private SVUserCollection users;

		/// <summary>
		///	Disabled users who should be displayed at the bottom of assignee lists.
		/// </summary>
		private IList restrictedUsers;

		/// <summary>
		///	The list of users who could potentially be assigned tasks.
		/// </summary>
		protected SVUserCollection Users
		{
			get { return users; }
		}

		/// <summary>
		///	List of restricted (disabled) users.
		/// </summary>
		protected IList RestrictedUsers
		{
			get { return restrictedUsers; }
		}

		/// <summary>
		///	General utility method to place debugging markup on
		///	the page if needed.
		/// </summary>
		protected string GetDebuggingMarkup()
		{
			return "";
		}

		/// <summary>
		///	Responds to page load requests.  2 things here:  it will
		///	perform the route if this is a postback, or load up the
		///	view with the correct variables if it is the initial
		///	request.
		/// </summary>
		/// <param name="sender">Standard parameter</param>
		/// <param name="ev">Standard parameter</param>
		private void Page_Load(object sender, EventArgs ev)
		{
			if (IsPostBack)
			{
				ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
				NameValueCollection nvc = Request.Params;

				// Examine the posted values so we can construct the route.
				// Do this before we elevate so we don't have stray references.
				int stepIndex = 0;
				ArrayList theStepTypeList = new ArrayList();
				ArrayList theApprovalTypeList = new ArrayList();
				ArrayList theApprovalAmountList = new ArrayList();
				ArrayList theMessageList = new ArrayList();
				ArrayList theCommentsList = new ArrayList();
				ArrayList theDueInList = new ArrayList();
				ArrayList theUsersList = new ArrayList();
                ArrayList theAllowReplacementList = new ArrayList();

				// Steps are read by consecutive index from 0 until the first missing
				// SVRouterStepType; a gap in the numbering ends the scan. Every list below gains
				// exactly one entry per step, so they stay parallel by step index.
				while (true)
				{
					string theStepType = nvc["SVRouterStepType" + stepIndex.ToString()];
					if (theStepType == null)
						break;

					string theApprovalType = nvc["SVRouterApprovalType" + stepIndex.ToString()];
					string theApprovalAmount = nvc["SVRouterAmount" + stepIndex.ToString()];
					string theMessage = nvc["SVRouterMessage" + stepIndex.ToString()];

					if (theMessage != null)
						theMessageList.Add(theMessage);
					else
						theMessageList.Add("");

					string theComments = nvc["SVRouterStepComments" + stepIndex.ToString()];

					if (theComments != null)
						theCommentsList.Add(theComments);
					else
						theCommentsList.Add("");

                    theAllowReplacementList.Add(SVUtility.IsAffirmative(nvc["SVRouterAllowReplacement" + stepIndex.ToString()]));

					// Due time is posted in days and stored in hours, so "3" becomes 72. A
					// missing, empty or non-numeric value falls back to 120 hours.
					string tempDueIn = nvc["SVRouterDueIn" + stepIndex.ToString()];
					if (tempDueIn != null && tempDueIn.Length > 0)
					{
						try
						{
							int dueIn = Convert.ToInt32(tempDueIn);
							dueIn *= 24;    // Convert days to hours
							theDueInList.Add(dueIn);
						}
						catch (Exception)
						{
							theDueInList.Add(120);
                        }
					}
					else
						theDueInList.Add(120);

					// Convert.ToInt32 returns 0 for a missing field and throws on non-numeric
					// text. A throw here aborts the request before any transaction is begun.
					theStepTypeList.Add(Convert.ToInt32(theStepType));
					theApprovalTypeList.Add(Convert.ToInt32(theApprovalType));
					theApprovalAmountList.Add(Convert.ToInt32(theApprovalAmount));

					// Go to each user in the list.
					int j = 0;
					ArrayList tempULList = new ArrayList();
					theUsersList.Add(tempULList);
					// Users for a step are posted as SVRouterUser{step}_{n} and are read until the
					// first gap. The step's list is added even when empty, so it keeps its step's
					// index.
					while (true)
					{
						string theUser = nvc["SVRouterUser" + stepIndex + "_" + j];
						if (theUser == null)
							break;

						tempULList.Add(Convert.ToInt32(theUser));
						j++;
					}

					stepIndex++;
				}

				{
					SPWeb theWeb = SPControl.GetContextWeb(this.Context);
					// The current user is read here, outside the elevated delegate, like the
					// posted values above.
					string theCurrentUserId = theWeb.CurrentUser.ID.ToString();
					string theCurrentUserLoginName = theWeb.CurrentUser.LoginName;
					string theCurrentUserEmail = theWeb.CurrentUser.Email;
					string theCurrentUserName = theWeb.CurrentUser.Name;
					string theListGuid = (string) Request["ListGuid"];

					// A single surrounding pair of braces is stripped, so the GUID string is the
					// same whether or not the caller sent braces.
					if (theListGuid.StartsWith("{"))
						theListGuid = theListGuid.Substring(1);

					if (theListGuid.EndsWith("}"))
						theListGuid = theListGuid.Substring(0, theListGuid.Length - 1);

					using (ContextWrapper cw = SVUtility.GetContextWrapper(theWeb.Site.ID, theWeb.ID,
						new Guid(theListGuid)))
					{
						SPSecurity.CodeToRunElevated elevatedCode = null;
						WFContext theContext = cw.GetContext();
						// The transaction opens before the elevated code runs. It is committed
						// inside the delegate and rolled back below on any exception the delegate
						// throws.
						theContext.beginTransaction();
						try
						{
							if (elevatedCode == null)
							{
								elevatedCode = delegate() 
								{
									SPList theList = theWeb.Lists[new Guid(theListGuid)];
									SVUtility.SetContextUrl(theContext, theList);

									// Request some important information.
									string listname = theList.Title;
									int baseTemplate = (int) theList.BaseTemplate;

									SPListItem theListItem =
										theList.GetItemById(Convert.ToInt32(Request["id"]));

									// Create a route definition.
									Guid theProcDefGuid = Guid.NewGuid();
									string procdefname = string.Format(rm.GetString("RouterPage.ProcessDefName"),
										theProcDefGuid.ToString());
									WFProcessDef routedef = WFProcessDef.createRoute(procdefname,
										null, theContext.getContainer(),
										theWeb.Site.ID.ToString(), theWeb.ServerRelativeUrl,
										listname,
										baseTemplate, Convert.ToInt32(Request["id"]),
										false, configurationContext.svDT);

									string stepnamebase = rm.GetString("RouterPage.StepName");
									string resnamebase = rm.GetString("RouterPage.PerformerDefName");

									SVUserCollection users = SVUtility.GetUserCollection(theWeb);

									// Create steps based on the posted information.
									for (int i = 0, len = theUsersList.Count; i < len; i++)
									{
										ArrayList theList2 = (ArrayList) theUsersList[i];
										if (theList2.Count > 0)
										{
											switch ((int) theStepTypeList[i])
											{
												case SVRouterStepTypeActivity:
													// Add an ad-hoc activity.
													routedef.addRouteTaskStep(
														string.Format(stepnamebase, (i + 1).ToString()),
														(string) theCommentsList[i],
														string.Format(resnamebase, (i + 1).ToString()),
														WFPerformerType.Person,
														i.ToString(), (int) theDueInList[i],
                                                        (bool) theAllowReplacementList[i]);
													break;
												case SVRouterStepTypeApproval:
													// Add an approval.
													ApprovalType approvalType = ApprovalType.Unanimous;
													switch ((int) theApprovalTypeList[i])
													{
														case SVRouterApprovalTypeUnanimous:
															approvalType = ApprovalType.Unanimous;
															break;
														case SVRouterApprovalTypeSingleApproval:
															approvalType = ApprovalType.SingleApproval;
															break;
														case SVRouterApprovalTypeSingleRejection:
															approvalType = ApprovalType.SingleRejection;
															break;
														case SVRouterApprovalTypeApprovedVote:
															approvalType = ApprovalType.ApprovedVote;
															break;
														case SVRouterApprovalTypeRejectedVote:
															approvalType = ApprovalType.RejectedVote;
															break;
													}

													routedef.addRouteApprovalStep(
														string.Format(stepnamebase, (i + 1).ToString()),
														(string) theCommentsList[i],
														approvalType, (int) theApprovalAmountList[i],
														string.Format(resnamebase, (i + 1).ToString()),
														WFPerformerType.Person,
														"Step" + i.ToString(),
														(int) theDueInList[i],
                                                        (bool) theAllowReplacementList[i]);


													break;
												case SVRouterStepTypeNotification:
													// Add an ad-hoc notification.
													routedef.addRouteNotificationStep(
														string.Format(stepnamebase,
														(i + 1).ToString()),
														null, theMessageList[i].ToString(),
														string.Format(resnamebase, (i + 1).ToString()),
														WFPerformerType.Person,
														i.ToString());
													break;
											}
										}
									}

									// The route is closed only after every step is added, and
									// stored before an instance is created from it.
									routedef.closeRoute();

									routedef.storeAll(theContext);

									string listTypeName = SVUtility.GetListTypeName(
										baseTemplate, theWeb);
									string itemDisplayName = "";
									// For displayItemUrl "DispForm.aspx" and id 7 this yields
									// "DispForm.aspx?ID=7".
									string itemUrl = Request["displayItemUrl"].ToString() + "?ID=" +
										 Request["id"].ToString();
									string listDisplayName = theList.Title;

									IListDisplayNameMap displayNameMap = (IListDisplayNameMap)
										InstanceFactory.GetInstance().GetClassInstance(
											typeof(IListDisplayNameMap));
									string itemDisplayFieldName = displayNameMap.GetDisplayName(
										baseTemplate);
									// The display name comes from the field mapped for this base
									// template. Only document libraries fall back to the third
									// token of the parsed file URL; otherwise it stays empty.
									object displaypropertyobj = theListItem[itemDisplayFieldName];
									if (displaypropertyobj != null)
									{
										itemDisplayName = displaypropertyobj.ToString();
									}
									else if (theList.GetType() == typeof(SPDocumentLibrary))
									{
										SPFile theFile = theListItem.File;
										string[] tokens = SVUtility.ParseDocumentLibraryFile(theFile.Url);
										itemDisplayName = tokens[2];
									}

									int selectedDispositionType =
										Convert.ToInt32(nvc["SVRouterProcessDispositionType"]);

									ListItemInfo theLII = new ListItemInfo(0,
										baseTemplate, itemDisplayName, itemUrl,
										listTypeName, listDisplayName, selectedDispositionType,
										SVUtility.GetVirtualServerGuid(theWeb.Site).ToString(),
										theWeb.Site.ID.ToString(), theWeb.ID.ToString());

									string serializedInfo = SVUtility.Serialize(typeof(ListItemInfo),
										theLII);

									string referenceId = SVUtility.GetReferenceId(
										Request["ListGuid"].ToString(),
										Request["id"].ToString());

									// Signature and salt stay null unless signing is enabled. A
									// salt is still generated when no calculator exists for the
									// template, and the signature is then null.
									string calculated_signature = null;
									byte[] calculated_salt = null;
									if (routedef.isSignatureEnabled())
									{
										calculated_salt = new byte[Constants.SALT_SIZE];
										SVUtility.GetRandomBytes(calculated_salt);

										ISignatureCalculatorFactory factory =
											(ISignatureCalculatorFactory)InstanceFactory.GetInstance().GetClassInstance(
											typeof(ISignatureCalculatorFactory));
										ISignatureCalculator calculator =
											factory.GetSignatureCalculator(
											(int) theListItem.ParentList.BaseTemplate);
										if (calculator != null)
										{
											ReferenceId refId = new ReferenceId(referenceId);
											calculated_signature = calculator.GetSignature(
												theWeb.Url, 
												refId, 
												calculated_salt);
										}
									}

									ILicenseHook licenseHook = (ILicenseHook)
										InstanceFactory.GetInstance().GetClassInstance(
										typeof(ILicenseHook));

									// The license hook and default context implementations are set
									// before createInstance, which receives the context.
									routedef.setLicenseHook(licenseHook);

									// Add implementations to the context.
									SVUtility.AddDefaultContextImplementations(theContext);

									WFProcess procInstance = routedef.createInstance(theContext,
										nvc["SVRouterProcessName"],
										theWeb.CurrentUser.LoginName, referenceId, "",
										serializedInfo, calculated_signature, calculated_salt, 0, null);

									// Set some values so disposition is successful.
									procInstance.setDispositionInterface(
										new DispositionSPImpl(selectedDispositionType));

									// Create the performer collection.
									for (int i = 0, len = theUsersList.Count; i < len; i++)
									{
										// This name must be built exactly as the performer name
										// passed when the steps were added, so these users attach
										// to the matching step.
										string resname = string.Format(resnamebase, (i + 1).ToString());
										ArrayList resgroup = (ArrayList) theUsersList[i];

										for (int j = 0, len2 = resgroup.Count; j < len2; j++)
										{
											// Posted user IDs not found in the web's user
											// collection are skipped without error.
											ISVUser theUser = users.GetByID(Convert.ToInt32(
												resgroup[j].ToString()));
											if (theUser != null)
											{
												string loginname = theUser.LoginName;
												string emailname = theUser.Email;
												string actualname = theUser.Name;

												WFPerformer theNewPerformer = new WFPerformer(
													procInstance.getId(),
													resname, loginname, emailname, actualname,
													loginname);
												theNewPerformer.store(theContext);
											}
										}
									}

									// The originator is always stored as a performer, whether or
									// not they were assigned to any step.
									WFPerformer theCurrentPerformer = new WFPerformer(
										procInstance.getId(),
										"Originator", theCurrentUserLoginName,
										theCurrentUserEmail, theCurrentUserName, theCurrentUserLoginName);
									theCurrentPerformer.store(theContext);


									// Setup the ProcessOwner.
									IConfigurationFactory confFact = (IConfigurationFactory)
										InstanceFactory.GetInstance().GetClassInstance(
											typeof(IConfigurationFactory));
									SVConfigurationContext confCont = new SVConfigurationContext(
										theWeb.Url);
									IConfiguration svConfiguration = confFact.GetConfiguration(
										confCont);
									// The process owner setting is looked up for this site, web
									// and list.
									string globalProcessOwner =
										svConfiguration.GetValue("ProcessOwner", "",
										theWeb.Site.ID.ToString(), theWeb.ID.ToString(),
										theListItem.ParentList.ID.ToString());
									bool globalProcessOwnerSet = false;
									if (globalProcessOwner != null && globalProcessOwner.Length > 0)
									{
										// The process owner can process this request.  We are assuming here that
										// the performer will authenticate and have the rights to fix it!!
										using (ISVCoreImpersonator impersonator =
											SVCoreUtility.GetSharePointImpersonator())
										{
											// NOTE:  Even though we obtained our information with
											// impersonated credentials we don't have to worry about nasty
											// things like asking for rights we don't actually already
											// have, because SVUtility will do the probing for us.

											SVUserCollection theSiteUserCollection =
												SVUtility.GetUserCollection(theWeb);

											ISVUser theUser = theSiteUserCollection.GetByUserName(
												globalProcessOwner);

											if (theUser != null)
											{
												WFPerformer theNewPerformer = new WFPerformer(
													procInstance.getId(),
													"ProcessOwner", theUser.LoginName, theUser.Email,
													theUser.Name, theUser.LoginName);
												theNewPerformer.store(theContext);
												globalProcessOwnerSet = true;
											}
										}
									}

									// The current user becomes the process owner when no owner is
									// configured or the configured name matches no site user.
									if (!globalProcessOwnerSet)
									{
										// Use the current user instead.
										WFPerformer theNewPerformer = new WFPerformer(
											procInstance.getId(),
											"ProcessOwner", theCurrentUserLoginName,
											theCurrentUserEmail, theCurrentUserName,
											theCurrentUserLoginName);
										theNewPerformer.store(theContext);
									}

									// Start the process.
									procInstance.start(theContext,
									   	((string) Request["SVRouterProcessComments"]).ToString());

									// Dirty markers are written inside the transaction, so they
									// commit or roll back together with the process.
									SVUtility.InsertDirtyItem(theContext,
										referenceId, "update");

									SVUtility.InsertDirtyList(theContext,
										referenceId);

									// Commit comes before the status column update. A failure
									// there is only logged, so the started route is never undone
									// by it.
									theContext.commitTransaction();
									logger.Info("About to set the ZenteVex Process Status in the SharePoint " +
										"column, if applicable.");
									try
									{
										SVUtility.SetZenteVexProcessStatusRemote(theWeb.Site.ID, theWeb.ID,
											referenceId, WFProcessState.Running);
									}
									catch (Exception ex)
									{
										logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
									}
									logger.Info("Set the ZenteVex Process Status in the SharePoint column.");

								};
							}
							SVCoreUtility.RunWithElevatedPrivileges(elevatedCode);
						}
						catch (Exception ex)
						{
							theContext.rollBackTransaction();
							logger.Error("Caught exception: " + ex.ToString());
							throw ex;
						}
					}
				}

				// The redirect runs only after the route was committed, since exceptions above are
				// rethrown.
				SVUtility.DoRedirect((string) Request["Source"]);
			}
			else
			{
				string referenceId = SVUtility.GetReferenceId(
					Request["ListGuid"].ToString(),
					Request["id"].ToString());
				
				// On first request an item with a running process is sent to the error page
				// instead of the routing form.
				if (SVUtility.IsProcessRunning(referenceId, configurationContext))
				{
					ResourceManager rm =
						new ResourceManager("ZenteVex.ZenteVex",
						Assembly.GetExecutingAssembly());

					SVUtility.DoRedirect(
						SPEncode.UrlEncodeAsUrl(
						"error.zentevex.aspx?Source=" + Request["Source"] + "&Error=" +
						rm.GetString("RouterPage.ProcessRunningError")));
				}
				else
				{
					// If this is not a postback, gather initial information
					// about users and groups and set up the page to request
					// routing information.
					try
					{
						SPWeb theWeb = SPControl.GetContextWeb(this.Context);
						users = SVUtility.GetUserCollection(theWeb);
						restrictedUsers = SVUtility.GetUserCollection(theWeb).GetAll();

						// If the current user is a site administrator or has rights to add lists,
						// then they can see disabled users as well.
						if (!SVUtility.HasManageListsRights(theWeb.CurrentUser.LoginName,
							theWeb.Site.ID, theWeb.ID))
						{
							// Remove self from restricted list.
							for (int i = 0, len = restrictedUsers.Count; i < len; i++)
							{
								ISVUser theUser = (ISVUser) restrictedUsers[i];
								if (theUser.LoginName.ToLower() ==
									theWeb.CurrentUser.LoginName.ToLower())
								{
									restrictedUsers.RemoveAt(i);
									break;
								}
							}
						}
					}
					catch (Exception ex)
					{
						logger.Error("Exception thrown: {0}", ex.ToString());
						throw ex;
					}
				}
			}
		}
		
		/// <summary>
		///	OnInit override.  Note that it will initialize all currently
		///	populated properties here.
		/// </summary>
		/// <param name="e">Standard event arguments.</param>
		protected override void OnInit(System.EventArgs e)
		{
			InitializeComponent();
			// The configuration context is set before base.OnInit, so it exists when the Load
			// handler hooked by InitializeComponent runs.
			configurationContext = new SVConfigurationContext(
				SPControl.GetContextWeb(this.Context).Url);
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(Page_Load);
		}

		private SVConfigurationContext configurationContext;
	}
}
