/*
 * Exposes SharePoint-hosted web methods for reading and retiring workflow process definitions, for
 * storing and listing naming templates, and for uploading and reading actor groups. The
 * constructor runs elevated, resolves the web the request was made under, and copies the
 * connection string and configuration object into fields that later calls reuse. fetchDesign,
 * obsoleteDesign, the name-template methods and the actor-group methods all call
 * HasPublishPermission before doing any work. Database methods follow one order: set the
 * connection string and container on a WFContext, open it inside a database impersonator scope,
 * work (in a transaction when writing), and close it in finally.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
 
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

using System.Collections.Generic;
using System.Xml.XPath;
using System.Text;
using System.Security;
using System.Security.Principal;
using System.Security.Permissions;
using System.Security.Cryptography;
 



using ZenteVex.Core;
using ZenteVex.WorkFlow;
using ZenteVex.SVCore;
using ZenteVex.NameGen;

using System.Diagnostics;



namespace WFServices
{
	[WebService(Namespace = "http:/homeserver/WFServices/")]
	public partial class WFServices : System.Web.Services.WebService
	{
		private ArrayList cabinetFileList = new ArrayList();
		/// <summary>
		/// Set once in the constructor from the "SqlConnection" configuration value; every method
		/// that builds a WFContext passes it to setSqlConnection before opening.
		/// </summary>
		private string sqlconnection;
		/// <summary>
		/// Read from configuration in the constructor together with the connection string, keyed by
		/// the context web's URL.
		/// </summary>
		private string pluginDir;
		private string configDir;
		private string tempDir;

		/// <summary>
		/// Kept so that each database method can open its connection inside
		/// SVCoreUtility.GetDatabaseImpersonator(configuration).
		/// </summary>
		private IGlobalConfiguration configuration;
		/// <summary>
		/// Built from the context web in the constructor and passed to the WFProcessDef fetch and
		/// query calls; the name-template methods build their own SVDateTime per call instead.
		/// </summary>
		private SVDateTime svDT = null;

		/// <summary>
		/// The fields are filled inside a delegate that runs under
		/// SVCoreUtility.RunWithElevatedPrivileges, so configuration is read with elevated rights;
		/// if the web cannot be resolved or configuration fails, the error is logged and rethrown,
		/// and the service instance is not created.
		/// </summary>
		public WFServices()
		{
			SPSecurity.CodeToRunElevated elevatedCode = null; 
			//CODEGEN: This call is required by the ASP.NET Web Services Designer
			InitializeComponent();

			try
			{
				if (elevatedCode == null)
				{
					// The anonymous delegate captures this instance and assigns the fields
					// directly, so they hold values only once RunWithElevatedPrivileges has
					// executed it.
					elevatedCode = delegate
					{
						// Context is the current HTTP request, so this resolves the SharePoint web
						// whose URL the service was called under.
						SPWeb theWeb = SPControl.GetContextWeb(Context);
						if (theWeb == null)
						{
							throw new Exception("An error occurred while accessing the specified SharePoint site.");
						}
						else
						{
							svDT = new SVDateTime(theWeb);
						}

						// Configuration is looked up by the web's URL, so different webs can
						// supply different connection strings and directories.
						IGlobalConfiguration config = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(new SVConfigurationContext(theWeb.Url));

						sqlconnection = config.GetValue("SqlConnection");
						pluginDir = config.GetValue("PluginDirectory");
						tempDir = config.GetValue("TempDirectory");
						configDir = config.GetValue("ZenteVexConfigDirectory");
						configuration = config;
						return;
					};
				}
				SVCoreUtility.RunWithElevatedPrivileges(elevatedCode);
			}
			catch (Exception exc)
			{
				logger.Error("Exception thrown: {0}", exc.ToString());
				throw exc;
			}
		}

		/// <summary>
		/// Returns null for every call; neither method reads any state.
		/// </summary>
		[WebMethod]
		public string GetAppRedirect()
		{
			return null;
		}
		[WebMethod]
		public string GetAccessToken(string ContextToken)
		{
			return null;
		}


		#region Component Designer generated code

		//Required by the Web Services Designer 
		private IContainer components = null;

		private void InitializeComponent()
		{

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// components is only disposed when called from Dispose() (disposing true) and when it
			// was ever assigned.
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#endregion

		/// <summary>
		/// Returns true for site collection or web administrators without further checks; otherwise
		/// it runs elevated, reads the comma-separated "PublisherPermissionSets" value for this
		/// site and web, and walks the web's role assignments looking for a binding whose role
		/// definition name is in that set and whose member is either the current user (matched by
		/// login) or a group whose name matches one of the current user's groups. The result is
		/// written by the delegate into the captured local theReturn, which is read once
		/// RunWithElevatedPrivileges has returned.
		/// </summary>
		private bool HasPublishPermission()
		{
			SPSecurity.CodeToRunElevated elevatedCode = null;
			trace_logger.Entering();
			SPWeb theWeb = SPControl.GetContextWeb(Context);
			// Administrators short-circuit here, so the elevated role lookup below runs only for
			// non-admin users.
			bool theReturn = theWeb.UserIsSiteAdmin || theWeb.UserIsWebAdmin;
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Admin check: {0}", theReturn);
			}
			if (!theReturn)
			{
				logger.Info("About to check for PublisherPermissionSets.");
				if (elevatedCode == null)
				{
					elevatedCode = delegate
					{
						// The pair is opened from the URL inside the elevated delegate so that
						// role assignments can be enumerated even if the caller lacks rights to
						// read them; using disposes the site and web afterward.
						using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(theWeb.Url))
						{
							SPWeb elevatedWeb = pair.Web;
							IConfigurationFactory factory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
							SVConfigurationContext configContext = new SVConfigurationContext(theWeb.Url);
							IConfiguration siteConfig = factory.GetConfiguration(configContext);
							// The value is scoped by site collection ID and web ID, with "" as the
							// default, so a web with no setting yields no permission sets beyond
							// the empty name.
							string permissionSetsString = siteConfig.GetValue("PublisherPermissionSets", "", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), (string)null);
							if (logger.IsDebugEnabled)
							{
								logger.Debug("Permission Sets String: {0}", permissionSetsString);
							}
							// For example "Approve,Design" splits into {"Approve","Design"}; an
							// empty value splits into a single empty string, which matches no real
							// role definition name. Names are not trimmed, so "Approve, Design"
							// produces " Design" with a leading space.
							string[] permissionSets = permissionSetsString.Split(',');
							if (logger.IsDebugEnabled)
							{
								if (theWeb.CurrentUser != null)
								{
									logger.Debug("Current User: {0}", theWeb.CurrentUser.LoginName);
								}
								else
								{
									logger.Warn("Current user was null.  This could be because anonymous Web access is turned on.");
								}
							}

							// The Hashtable acts as a set; duplicate names in the configuration
							// value simply overwrite the same key.
							Hashtable permissionSetTable = new Hashtable();
							for (int k = 0; k < permissionSets.Length; k++)
							{
								permissionSetTable[permissionSets[k]] = true;
							}

							bool found = false;
							for (int i = 0; i < elevatedWeb.RoleAssignments.Count; i++)
							{
								SPRoleAssignment assignment = elevatedWeb.RoleAssignments[i];
								for (int j = 0; j < assignment.RoleDefinitionBindings.Count; j++)
								{
									string bindingName = assignment.RoleDefinitionBindings[j].Name;
									if (logger.IsDebugEnabled)
									{
										logger.Debug("About to check the permission set: {0}", bindingName);
									}
									// The Hashtable indexer returns null for a missing key, so
									// this test is true only for role definition names listed in
									// the configuration value.
									if (permissionSetTable[bindingName] != null)
									{
										if (assignment.Member is SPUser)
										{
											SPUser user = (SPUser)assignment.Member;
											if (logger.IsDebugEnabled)
											{
												logger.Debug("Considering user: {0}", user.LoginName);
											}
											// Logins are compared case-insensitively with ToLower;
											// when the current user is null (anonymous access) no
											// direct user assignment can match.
											if (theWeb.CurrentUser != null && user.LoginName.ToLower().Equals(theWeb.CurrentUser.LoginName.ToLower()))
											{
												logger.Info("Current user is in the specified permission set.  Exiting.");
												theReturn = true;
												found = true;
												break;
											}
										}
										else if (assignment.Member is SPGroup)
										{
											logger.Info("Member is an SPGroup.");
											SPGroup group = (SPGroup)assignment.Member;
											if (logger.IsDebugEnabled)
											{
												logger.Debug("Group: {0}", group.Name);
											}
											if (theWeb.CurrentUser != null)
											{
												// Group membership is decided by comparing group
												// names case-insensitively against the current
												// user's Groups collection, not by identity.
												foreach (SPGroup userGroup in theWeb.CurrentUser.Groups)
												{
													if (logger.IsDebugEnabled)
													{
														logger.Debug("Considering group: {0}", userGroup.Name);
													}
													if (userGroup.Name.ToLower().Equals(group.Name.ToLower()))
													{
														logger.Info("Current user is in the specified permission set.  Exiting.");
														theReturn = true;
														found = true;
														// This break leaves only the foreach over the user's
														// groups; the found flag checked below carries the
														// exit out through the binding loop and the role
														// assignment loop.
														break;
													}
												}
											}
										}
									}
									if (found)
									{
										break;
									}
								}
								if (found)
								{
									break;
								}
							}
						}
						return;
					};
				}
				SVCoreUtility.RunWithElevatedPrivileges(elevatedCode);
			}
			// theReturn is a captured local; the delegate's write is visible here because the
			// elevated call above runs it before returning.
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Return: {0}", theReturn);
			}
			trace_logger.Exiting();
			return theReturn;
		}

		/// <summary>
		/// Loads process definition id within the current web's container and returns its design as
		/// a parsed XML node; the context argument is not read.
		/// </summary>
		[WebMethod]
		public XmlNode fetchDesign(string context, long id)
		{
			trace_logger.Entering();
			XmlDocument doc = null;
			WFProcessDef def = null;
			WFContext dbContext = new WFContext();

			try
			{
				SPWeb theWeb = SPControl.GetContextWeb(Context);

				if (!HasPublishPermission())
				{
					throw new WFException("WFWorkflow - Insufficient access rights");
				}
				dbContext.setSqlConnection(sqlconnection);
				// Only opening the connection runs under the impersonator, because the using block
				// ends right after openConnection; the queries that follow use the already opened
				// connection.
				using (SVCoreUtility.GetDatabaseImpersonator(configuration))
				{
					dbContext.openConnection();
				}
				// The container is the web ID, which scopes WFProcessDef.fetch to definitions
				// stored for this web.
				dbContext.setContainer(theWeb.ID.ToString());
				def = WFProcessDef.fetch(dbContext, id,svDT);
				string xml = def.getDesign(dbContext);
				if (logger.IsDebugEnabled)
				{
					logger.Debug("ID: {0}", id);
					logger.Debug("XML: {0}", xml);
				}
				// Characters before the first '<' are dropped one at a time so LoadXml sees the
				// root element first; for example "  <Process/>" becomes "<Process/>". A string
				// containing no '<' ends up empty and LoadXml then throws.
				while (xml.Length > 0 && xml[0] != '<')
				{
					xml = xml.Substring(1);
				}
				if (logger.IsDebugEnabled)
				{
					logger.Debug("XML after strip: {0}", xml);
				}
				doc = new XmlDocument();
				// With no resolver, external DTDs and entities referenced by the stored XML are
				// not fetched while loading.
				doc.XmlResolver = null;
				// Whitespace is kept so the returned node matches the stored design text.
				doc.PreserveWhitespace = true;
				doc.LoadXml(xml);
			}
			catch (Exception e)
			{
				throw e;
			}
			finally
			{
				dbContext.closeConnection();
			}

			trace_logger.Exiting();
			return doc;
		}

		/// <summary>
		/// Moves a Released definition to Obsolete and clears its caching information; definitions
		/// in any other state are left unchanged and the call returns without error.
		/// </summary>
		[WebMethod]
		public void obsoleteDesign(string context, long id)
		{
			trace_logger.Entering();

			WFProcessDef def = null;
			WFContext dbContext = new WFContext();

			try
			{
				SPWeb theWeb = SPControl.GetContextWeb(Context);
				if (!HasPublishPermission())
				{
					throw new WFException("WFWorkflow - Insufficient access right");
				}
				dbContext.setSqlConnection(sqlconnection);
				using (SVCoreUtility.GetDatabaseImpersonator(configuration))
				{
					dbContext.openConnection();
				}
				dbContext.setContainer(theWeb.ID.ToString());
				def = WFProcessDef.fetch(dbContext, id,svDT);
				// This early return still runs the finally block, so the connection is closed even
				// when nothing is changed.
				if (def.getStatus() != WFDefinitionState.Released)
				{
					return;
				}
				// The container is switched from the web ID to the definition's own stored context
				// before saving, so the store is written under the definition's container.
				dbContext.setContainer(def.getContext());
				// Only the status change and store are inside the transaction; the list lookup and
				// cache removal run after the commit.
				dbContext.beginTransaction();
				def.setStatus(WFDefinitionState.Obsolete);
				def.store(dbContext);
				dbContext.commitTransaction();
				string guid = string.Empty;
				SPList list = null;
				try
				{
					// The SPList collection indexer throws ArgumentException when no list has that
					// title; the empty catch leaves list null so cache removal is skipped.
					list = theWeb.Lists[def.getDocTitle()];
				}
				catch (ArgumentException)
				{
				}
				if (list != null)
				{
					guid = list.ID.ToString();
					// Caching information is keyed by the list's GUID and the definition name.
					this.RemoveCachingInformation(guid, def.getName());
				}
			}
			catch (Exception e)
			{
				dbContext.rollBackTransaction();
				throw e;
			}
			finally
			{
				dbContext.closeConnection();
			}

			trace_logger.Exiting();
		}

		/// <summary>
		/// Stores a naming template for the current site collection and web through SVNameGen and
		/// returns the ID that Store reports; id, name, template and seedValue are handed over
		/// unchanged.
		/// </summary>
		[WebMethod]
		public long updateNameTemplate(long id, string name, string template, string seedValue)
		{
			trace_logger.Entering();
			long theID = 0;

			try
			{
				SPWeb theWeb = SPControl.GetContextWeb(Context);

				if (!HasPublishPermission())
				{
					throw new WFException("WFWorkflow - Insufficient access rights.");
				}

				SPSite theSite = theWeb.Site;
				SVDateTime svWebDT = new SVDateTime(theWeb);
				SVNameGen svDB = new SVNameGen(theSite.ID.ToString(), theWeb.ID.ToString(),svWebDT, id, name, template, seedValue);

				theID = svDB.Store();

				trace_logger.Exiting();

				return theID;
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Returns the web's naming templates as a DataSet named "NameTemplates" with one table of
		/// six read-only columns, copying Name, ID, Template and SeedValue from
		/// SVNameGen.GetAllNameTemplates and leaving both GUID columns empty.
		/// </summary>
		[WebMethod]
		public DataSet retrieveNameTemplates()
		{
			trace_logger.Entering();

			try
			{
				SPWeb theWeb = SPControl.GetContextWeb(Context);
				SVDateTime svWebDT = new SVDateTime(theWeb);

				if (logger.IsDebugEnabled)
				{
					logger.Debug("Current Site: {0}", theWeb);
					if (theWeb.CurrentUser != null)
					{
						logger.Debug("Current User: {0}", theWeb.CurrentUser.LoginName);
					}
					else
					{
						logger.Warn("Current user was null.  This could be because anonymous Web access is turned on.");
					}
					logger.Debug("Site Collection Admin: {0}", theWeb.UserIsSiteAdmin);
					logger.Debug("Site Admin: {0}", theWeb.UserIsWebAdmin);
				}

				if (!HasPublishPermission())
				{
					logger.Warn("User does not have the privileges to access this Web Service.");
					throw new WFException("WFWorkflow - Insufficient access right");
				}

				DataSet ds = new DataSet("NameTemplates");
				SVNameGen svDB = new SVNameGen(theWeb.Site.ID.ToString(), theWeb.ID.ToString(),svWebDT);
				DataTable dt = svDB.GetAllNameTemplates();

				DataTable table = new DataTable();
				DataColumn column;

				column = new DataColumn();
				column.DataType = Type.GetType("System.String");
				column.ColumnName = "SiteCollectionGUID";
				// Read-only columns can still be written on a row created by NewRow, because the
				// row is not yet attached to the table; the loop below relies on this.
				column.ReadOnly = true;
				column.Caption = "SiteCollectionGUID";
				column.AutoIncrement = false;
				column.Unique = false;
				// Add the column to the table.
				table.Columns.Add(column);

				column = new DataColumn();
				column.DataType = Type.GetType("System.String");
				column.ColumnName = "WebGUID";
				column.ReadOnly = true;
				column.Caption = "WebGUID";
				column.AutoIncrement = false;
				column.Unique = false;
				// Add the column to the table.
				table.Columns.Add(column);

				column = new DataColumn();
				// ID is typed Int64, so the ID value from the source table must convert to a long
				// when the row is filled.
				column.DataType = Type.GetType("System.Int64");
				column.ColumnName = "ID";
				column.ReadOnly = true;
				column.Caption = "ID";
				column.AutoIncrement = false;
				column.Unique = false;
				// Add the column to the table.
				table.Columns.Add(column);

				column = new DataColumn();
				column.DataType = Type.GetType("System.String");
				column.ColumnName = "Name";
				column.ReadOnly = true;
				column.Caption = "Name";
				column.AutoIncrement = false;
				column.Unique = false;
				// Add the column to the table.
				table.Columns.Add(column);

				column = new DataColumn();
				column.DataType = Type.GetType("System.String");
				column.ColumnName = "Template";
				column.ReadOnly = true;
				column.Caption = "Template";
				column.AutoIncrement = false;
				column.Unique = false;
				// Add the column to the table.
				table.Columns.Add(column);

				column = new DataColumn();
				column.DataType = Type.GetType("System.String");
				column.ColumnName = "SeedValue";
				column.ReadOnly = true;
				column.Caption = "SeedValue";
				column.AutoIncrement = false;
				column.Unique = false;
				// Add the column to the table.
				table.Columns.Add(column);
				if (logger.IsInfoEnabled)
				{
					logger.Info("About to iterate through the rows.");
				}
				for (int i = 0; i < dt.Rows.Count; i++)
				{
					DataRow row = table.NewRow();
					// The GUID columns are set to empty strings for every row instead of the site
					// and web IDs used for the query.
					row["SiteCollectionGUID"] = "";
					row["WebGUID"] = "";
					row["Name"] = dt.Rows[i]["Name"];
					row["ID"] = dt.Rows[i]["ID"];
					row["Template"] = dt.Rows[i]["Template"];
					row["SeedValue"] = dt.Rows[i]["SeedValue"];
					table.Rows.Add(row);
				}
				if (logger.IsInfoEnabled)
				{
					logger.Info("Iterated through the rows.");
				}
				ds.Tables.Add(table);

				trace_logger.Exiting();

				return ds;
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Converts the incoming XML node into a DataSet and applies its first table as actor group
		/// assignments inside one database transaction; an XML payload that produces no tables is
		/// rejected with an exception before any database work.
		/// </summary>
		[WebMethod]
		public void uploadActorGroup(XmlNode node)
		{
			trace_logger.Entering();

			WFContext dbContext = null;
			string serverRelativeUrl = "";

			DataSet ds = new DataSet();
			MemoryStream ms = new MemoryStream();
			XmlTextWriter tw = new XmlTextWriter(ms, Encoding.UTF8);
			// The node is serialized into a memory stream as UTF-8 so DataSet.ReadXml can infer
			// tables and columns from it.
			node.WriteTo(tw);
			tw.Flush();

			// The stream is rewound after writing; without this ReadXml would start at the end and
			// read nothing.
			ms.Position = 0;
			XmlTextReader r = new XmlTextReader(ms);
			// A null resolver stops external DTDs and entities from being fetched while reading
			// the uploaded XML.
			r.XmlResolver = null;
			ds.ReadXml(r);
			if (ds.Tables.Count == 0)
			{
				throw new Exception("Actor group is empty");
			}

			try
			{
				SPWeb theWeb = SPControl.GetContextWeb(Context);
				if (!HasPublishPermission())
				{
					throw new WFException("WFWorkflow - Insufficient access right");
				}
				serverRelativeUrl = theWeb.ServerRelativeUrl;
				dbContext = new WFContext();
				dbContext.setContainer(theWeb.ID.ToString());
				dbContext.setSqlConnection(sqlconnection);
				using (SVCoreUtility.GetDatabaseImpersonator(configuration))
				{
					dbContext.openConnection();
				}

				dbContext.beginTransaction();
				addActorGroup(dbContext, ds.Tables[0]);
				dbContext.commitTransaction();
			}
			catch (Exception ex)
			{
				// Rollback happens only when a transaction was started, and close only when a
				// connection exists, so failures before opening do not call into an unopened
				// context.
				if (dbContext != null && dbContext.getTransaction() != null)
				{
					dbContext.rollBackTransaction();
				}
				throw ex;
			}
			finally
			{
				if (dbContext != null && dbContext.getConn() != null)
				{
					dbContext.closeConnection();
				}
			}

			trace_logger.Exiting();
		}

		/// <summary>
		/// Rows are sorted by ListName, ProcessName and GroupName so rows of the same group sit
		/// next to each other. When that triple changes, the released process definition is looked
		/// up, its performer names other than Originator and ProcessOwner go into settedup, and
		/// existing actor group entries for that process and group are deleted. Each row not marked
		/// "Removed" is then stored, and a row naming an unknown performer throws, letting the
		/// caller roll back. Example: rows (L,P,G1,Approver), (L,P,G1,Reviewer), (L,P,G2,Approver)
		/// give one query and delete for G1 with two stores, then another query and delete for G2
		/// with one store.
		/// </summary>
		private void addActorGroup(WFContext context, DataTable dt)
		{
			trace_logger.Entering();

			DataView dv = new DataView(dt);
			WFProcessDef def = null;

			dv.Sort = "ListName, ProcessName, GroupName ASC";
			int n = dv.Count;

			string theListName = "";
			string theProcessName = "";
			string theGroupName = "";
			Hashtable settedup = new Hashtable();

			for (int i = 0; i < dv.Count; i++)
			{
				DataRowView drv = dv[i];
				// These casts throw when a column is missing or holds DBNull, so the upload needs
				// ProcessName, ListName, GroupName, RoleName and LoginName in every row.
				string processName = (string)drv["ProcessName"];
				string listName = (string)drv["ListName"];
				string groupName = (string)drv["GroupName"];
				string roleName = (string)drv["RoleName"];
				string loginName = (string)drv["LoginName"];

				string status = "";
				try
				{
					// Status is optional: a missing column or a DBNull value raises an exception
					// that is swallowed, leaving status "" so the row is treated as active.
					status = (string)drv["Status"];
				}
				catch (Exception) { }

				Hashtable parameters = new Hashtable();

				parameters["@Name"] = processName;
				// Only definitions in the Released state and of the Process type are matched, with
				// @DocOrForm set to the list name.
				parameters["@Status"] = (int)WFDefinitionState.Released;
				parameters["@DocOrForm"] = listName;
				parameters["@ProcessType"] = (int)WFDefinitionType.Process;

				if (theListName != listName || theProcessName != processName || theGroupName != groupName)
				{
					Object[] dataobjects = WFProcessDef.Query(context, parameters, svDT);
					if (dataobjects == null)
					{
						throw new Exception("Upload Group failed - " + listName + " - " + processName + " not found");
					}
					theProcessName = processName;
					theGroupName = groupName;
					theListName = listName;

					// The first definition returned by the query is used when several match.
					def = (WFProcessDef)dataobjects[0];

					ArrayList actorList = def.getPerformerDefs(context);
					settedup.Clear();
					foreach (WFPerformerDef actor in actorList)
					{
						if (actor.getName() != "Originator" && actor.getName() != "ProcessOwner")
						{
							// Hashtable.Add throws if two performer definitions share a name,
							// which aborts the whole upload.
							settedup.Add(actor.getName(), 0);
						}
					}

					// Deleting the group's existing entries before storing the new rows makes each
					// upload replace that group's membership for the process rather than append to
					// it.
					WFActorGroup.deleteByProcessIdAndGroupName(context, def.getId(), groupName);
				}
				// A "Removed" row still triggers the delete above when it starts a new group, but
				// stores nothing, so that entry disappears from the group.
				if (status != "Removed")
				{
					if (!settedup.Contains(roleName))
					{
						throw new Exception("Upload Group failed - Participant '" + roleName + "' not found");
					}
					// The value changes from 0 to 1 to mark the role as assigned; the key stays
					// present, so a second row for the same role is accepted as well.
					settedup.Remove(roleName);
					settedup.Add(roleName, 1);

					WFActorGroup actorGroup = new WFActorGroup(def.getId(), groupName, roleName, loginName);
					actorGroup.store(context);
				}
			}
			trace_logger.Exiting();
		}

		/// <summary>
		/// Returns a DataSet with two tables: "ActorGroup" lists the stored members of the current
		/// version of the named process definition, and "SwimLaneUsers" lists the candidate users
		/// for each performer other than Originator and ProcessOwner.
		/// </summary>
		[WebMethod]
		public DataSet getActorGroup(string listName, string theDefName)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("List Name: {0}", listName);
				logger.Debug("Name: {0}", theDefName);
			}
			// Create a DataSet
			if (logger.IsInfoEnabled)
			{
				logger.Info("About to create the ActorGroupSet.");
			}
			DataSet ds = new DataSet("ActorGroupSet");
			DataTable table = new DataTable("ActorGroup");
			ds.Tables.Add(table);

			// Declare DataColumn and DataRow variables.
			DataColumn column;
			DataRow row;

			// Create new DataColumn, set DataType, ColumnName and add to DataTable.
			column = new DataColumn();
			column.DataType = System.Type.GetType("System.String");
			column.ColumnName = "SwimLane";
			column.ReadOnly = true;
			column.Caption = "SwimLane";
			column.AutoIncrement = false;
			column.Unique = false;
			// Add the column to the table.
			table.Columns.Add(column);

			// Create second column.
			column = new DataColumn();
			column.DataType = System.Type.GetType("System.String");
			column.ColumnName = "FullName";
			column.ReadOnly = true;
			column.Caption = "Full Name";
			column.AutoIncrement = false;
			column.Unique = false;
			// Add the column to the table.
			table.Columns.Add(column);

			// Create third column.
			column = new DataColumn();
			column.DataType = System.Type.GetType("System.String");
			column.ColumnName = "UserLogin";
			column.ReadOnly = true;
			column.Caption = "User Login";
			column.AutoIncrement = false;
			column.Unique = false;
			// Add the column to the table.
			table.Columns.Add(column);

			// Create fourth column.
			column = new DataColumn();
			column.DataType = System.Type.GetType("System.String");
			column.ColumnName = "GroupName";
			column.ReadOnly = true;
			column.Caption = "GroupName";
			column.AutoIncrement = false;
			column.Unique = false;
			// Add the column to the table.
			table.Columns.Add(column);

			// Create fifth column.
			column = new DataColumn();
			column.DataType = System.Type.GetType("System.String");
			column.ColumnName = "Status";
			column.ReadOnly = true;
			column.Caption = "Status";
			column.AutoIncrement = false;
			column.Unique = false;
			// Add the column to the table.
			table.Columns.Add(column);

			WFContext dbContext = new WFContext();

			try
			{
				if (logger.IsInfoEnabled)
				{
					logger.Info("About to get the SPWeb.");
				}
				SPWeb site = SPControl.GetContextWeb(Context);
				if (logger.IsInfoEnabled)
				{
					logger.Info("Got the SPWeb.");
				}

				if (!HasPublishPermission())
				{
					if (logger.IsWarnEnabled)
					{
						logger.Warn("About to throw an access exception.");
					}
					throw new WFException("WFWorkflow - Insufficient access right");
				}

				dbContext.setSqlConnection(sqlconnection);
				// The container here is the web ID, the same scope uploadActorGroup uses when
				// storing groups.
				dbContext.setContainer(site.ID.ToString());
				if (logger.IsDebugEnabled)
				{
					logger.Debug("SQL Connection: {0}", sqlconnection);
				}

				WFActorGroup[] groups = null;
				if (logger.IsInfoEnabled)
				{
					logger.Info("About to open the WFContext.");
				}
				using (SVCoreUtility.GetDatabaseImpersonator(configuration))
				{
					dbContext.openConnection();
				}

				if (logger.IsInfoEnabled)
				{
					logger.Info("Opened the WFContext.");
				}
				if (logger.IsInfoEnabled)
				{
					logger.Info("About to get the current version of the process definition.");
				}
				// Only the current version of a Process-type definition with this list name and
				// definition name is read; a null result leaves groups unset.
				WFProcessDef def = WFProcessDef.queryCurrentVersion(dbContext, listName, theDefName, WFDefinitionType.Process, svDT);
				if (logger.IsInfoEnabled)
				{
					logger.Info("Got the current version of the process definition.");
				}

				if (def != null)
				{
					if (logger.IsInfoEnabled)
					{
						logger.Info("The current definition is non-null.");
					}
					if (logger.IsInfoEnabled)
					{
						logger.Info("About to get the Actor Groups.");
					}
					groups = WFActorGroup.queryByProcessId(dbContext, def.getId());
					if (logger.IsInfoEnabled)
					{
						logger.Info("Got the Actor Group.");
					}
				}

				if (logger.IsInfoEnabled)
				{
					logger.Info("About to create the rows for the actor group.");
				}
				foreach (WFActorGroup actorGroup in groups)
				{
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Group Name: {0}", actorGroup.GroupName);
						logger.Debug("Role Name: {0}", actorGroup.RoleName);
						logger.Debug("Actor Login: {0}", actorGroup.ActorLogin);
					}
					row = table.NewRow();
					row["GroupName"] = actorGroup.GroupName;
					row["SwimLane"] = actorGroup.RoleName;
					row["UserLogin"] = actorGroup.ActorLogin;
					// Stored entries are always reported as "Active"; the upload side treats any
					// status other than "Removed" the same way.
					row["Status"] = "Active";
					try
					{
						// The display name comes from the web's Users collection; if the login
						// cannot be found the exception is swallowed and FullName is left empty.
						row["FullName"] = site.Users[actorGroup.ActorLogin].Name;
					}
					catch (Exception)
					{
						row["FullName"] = "";
					}
					table.Rows.Add(row);
				}
				if (logger.IsInfoEnabled)
				{
					logger.Info("Created the rows for the actor group.");
				}
				// table is reassigned to a second table; the first one is already in the DataSet,
				// so its rows are kept.
				table = new DataTable("SwimLaneUsers");
				ds.Tables.Add(table);

				// Create new DataColumn, set DataType, ColumnName and add to DataTable.
				column = new DataColumn();
				column.DataType = System.Type.GetType("System.String");
				column.ColumnName = "SwimLane";
				column.ReadOnly = true;
				column.Caption = "SwimLane";
				column.AutoIncrement = false;
				column.Unique = false;
				// Add the column to the table.
				table.Columns.Add(column);

				// Create second column.
				column = new DataColumn();
				column.DataType = System.Type.GetType("System.String");
				column.ColumnName = "UserLogin";
				column.ReadOnly = true;
				column.Caption = "User Login";
				column.AutoIncrement = false;
				column.Unique = false;
				// Add the column to the table.
				table.Columns.Add(column);

				// Create third column.
				column = new DataColumn();
				column.DataType = System.Type.GetType("System.String");
				column.ColumnName = "FullName";
				column.ReadOnly = true;
				column.Caption = "Full Name";
				column.AutoIncrement = false;
				column.Unique = false;
				// Add the column to the table.
				table.Columns.Add(column);
				if (logger.IsInfoEnabled)
				{
					logger.Info("About to get the Performer Defs.");
				}
				ArrayList dts = def.getPerformerDefs(dbContext);
				if (logger.IsInfoEnabled)
				{
					logger.Info("Got the Performer Defs.");
				}
				foreach (WFPerformerDef dt in dts)
				{
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Performer Def: {0}", dt.getName());
						logger.Debug("Performer Def Type: {0}", dt.getType());
						logger.Debug("Performer Def Role: {0}", dt.getRole());
					}
					try
					{
						if (dt.getName() == "Originator" || (dt.getName() == "ProcessOwner"))
						{
							continue;
						}

						// Role-based performers are expanded to every user of the SharePoint group
						// named by getRole, one row per user; the SPGroupCollection indexer throws
						// if no such group exists.
						if ((dt.getType() == WFPerformerType.PersonFromRole) || (dt.getType() == WFPerformerType.TeamFromRole))
						{
							if (logger.IsInfoEnabled)
							{
								logger.Info("Type is PersonFromRole or TeamFromRole.");
							}
							string theRoleName = dt.getRole();
							foreach (SPUser user in site.Groups[theRoleName].Users)
							{
								if (logger.IsDebugEnabled)
								{
									logger.Debug("Swimlane: {0}", dt.getName());
									logger.Debug("Login Name: {0}", user.LoginName);
									logger.Debug("Full Name: {0}", user.Name);
								}
								row = table.NewRow();
								row["SwimLane"] = dt.getName();
								row["UserLogin"] = user.LoginName;
								row["FullName"] = user.Name;
								table.Rows.Add(row);
							}
						}
						else
						{
							row = table.NewRow();
							row["SwimLane"] = dt.getName();

							SPUser returnUser = null;
							// Other performers are matched by comparing each web user's display
							// name to getUser, taking the first match; if no user matches, the
							// method throws.
							foreach (SPUser user in site.Users)
							{
								if (user.Name == dt.getUser())
								{
									returnUser = user;
									break;
								}
							}
							if (returnUser == null)
							{
								throw new Exception("User '" + dt.getUser() + "' not found");
							}
							row["UserLogin"] = returnUser.LoginName;
							row["FullName"] = returnUser.Name;
							table.Rows.Add(row);
						}
					}
					catch (Exception exc)
					{
						// Errors for a single performer are logged here and rethrown, then logged
						// again by the outer catch before reaching the caller.
						logger.Error("Exception thrown 1: {0}", exc.ToString());
						throw exc;
					}
				}
			}
			catch (Exception exc)
			{
				logger.Error("Exception thrown 2: {0}", exc.ToString());
				throw exc;
			}
			finally
			{
				// The connection is closed only when one was opened, so failures before
				// openConnection do not call closeConnection.
				if (dbContext.getConn() != null)
				{
					dbContext.closeConnection();
				}
			}

			trace_logger.Exiting();

			return ds;
		}


		/// <summary>
		/// Forwards all arguments to uploadProcessDefinition_internal and returns its string
		/// result; the definition ID it reports through the out parameter is discarded.
		/// </summary>
		[WebMethod]
		public string uploadProcessDefinition(string siteGuid, string webGuid, string listName, string procName, System.Xml.XmlNode node, string theWorkflowGraphicPackage)
		{
			long defId = 0;
			return uploadProcessDefinition_internal(siteGuid, webGuid, listName, procName, node, theWorkflowGraphicPackage, out defId);
		}
	}
}
