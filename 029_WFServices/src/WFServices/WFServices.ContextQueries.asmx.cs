using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Security.Principal;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Collections;

using Microsoft.Win32;

// SVCore
using ZenteVex.SVCore;
using ZenteVex.Core;

// ZenteVex WorkFlow imports.
using ZenteVex.WorkFlow;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;

using ZenteVex.SharePoint.Impl;

namespace WFServices
{
	/// <summary>
	/// Summary description for WFServices.
	/// </summary>
	public partial class WFServices : System.Web.Services.WebService
	{
		private void TemplateExists( SPFile file, string dir, string fname )
		{
			trace_logger.Entering();

			FileInfo fi = new FileInfo( dir + @"\manifest.xsf" );
			if( fi.Exists )
			{
				return;
			}

			DirectoryInfo di = new DirectoryInfo( dir );
			if( !di.Exists )
			{
				Directory.CreateDirectory( dir );
			}

			byte[] fbin = file.OpenBinary();
			FileStream fs = new FileStream( dir + @"\" + fname, FileMode.OpenOrCreate , FileAccess.Write, FileShare.None );
			BinaryWriter bw = new BinaryWriter( fs );
			bw.Write( fbin, 0, fbin.Length );
			bw.Close();
			fs.Close();

			ExpandXsn( dir + @"\" + fname );	// Not sure if there is a way to unzip directly to a stream.

			trace_logger.Exiting();
		}

		private DataTable getFormViews( string dir, string file )
		{
			trace_logger.Entering();

			DataTable res = new DataTable( "FormViews" );

			DataColumn dt_col = new DataColumn();
			dt_col.DataType = System.Type.GetType("System.String");
			dt_col.ColumnName = "View";
			dt_col.ReadOnly = true;
			dt_col.Caption = "View";
			dt_col.AutoIncrement = false;
			dt_col.Unique = false;
			res.Columns.Add( dt_col );

			// See if the temp directory exists.
			FileInfo fi = new FileInfo( dir + @"\manifest.xsf" );
			DirectoryInfo di = new DirectoryInfo( dir );
			if( !fi.Exists )
			{
				throw new Exception( "Cache directory '" + dir + "' not found, form '" + file + "'" );
			}

			// Load up the manifest.
			XmlDocument manifest = new XmlDocument();
			logger.Info( "About to load the manifest." );
			manifest.Load( dir + @"\manifest.xsf" );
			logger.Info( "Loaded the manifest." );

			// Load the namespace manager so that we can load xml data later.
			XmlNamespaceManager nsmgr = LoadXmlNamespace( manifest );

			// Get the views.
			logger.Info( "About to process the views." );
			XmlNode vws = manifest.SelectSingleNode( "//xsf:views", nsmgr );
			foreach( XmlNode cn in vws.ChildNodes )
			{
				if( cn.NodeType == XmlNodeType.Element )
				{
					DataRow vrow = res.NewRow();
					vrow["View"] = cn.Attributes[ "name" ].Value;
					res.Rows.Add( vrow );
				}
			}
			logger.Info( "Processed the views." );

			trace_logger.Exiting();
			return res;
		}

		private DataTable getFormData( string dir, string file )
		{
			trace_logger.Entering();

			DataTable res = new DataTable( "FormData" );

			DataColumn dt_col = new DataColumn();
			dt_col.DataType = System.Type.GetType("System.String");
			dt_col.ColumnName = "Data";
			dt_col.ReadOnly = true;
			dt_col.Caption = "Data";
			dt_col.AutoIncrement = false;
			dt_col.Unique = false;
			res.Columns.Add( dt_col );

			// See if the temp directory exists.
			FileInfo fi = new FileInfo( dir + @"\manifest.xsf" );
			DirectoryInfo di = new DirectoryInfo( dir );
			if( !fi.Exists )
			{
				throw new Exception( "Cache directory '" + dir + "' not found, form '" + file + "'" );
			}

			// Load up the template.
			XmlDocument template = new XmlDocument();
			logger.Info( "About to load the template." );
			template.Load( dir + @"\template.xml" );
			logger.Info( "Loaded the template." );

			// Load the namespace manager so that we can load xml data later.
			XmlNamespaceManager nsmgr = LoadXmlNamespace( template );

			// Recursively process the template's child nodes.
			ArrayList cn = new ArrayList();
			logger.Info( "About to invoke getFormColumns." );
			getFormColumns( "", cn, template, nsmgr );
			logger.Info( "Invoked getFormColumns." );

			foreach( string s in cn )
			{
				DataRow vrow = res.NewRow();
				vrow["Data"] = s;
				res.Rows.Add( vrow );
			}

			trace_logger.Exiting();
			return res;
		}

		private void getFormColumns( string parentName, ArrayList columnNames, XmlNode theNode, XmlNamespaceManager theNamespaceManager )
		{
			trace_logger.Entering();

			XmlNodeList child_nodes = theNode.ChildNodes;

			foreach( XmlNode cn in theNode.ChildNodes )
			{
				if( cn.NodeType == XmlNodeType.Element )
				{
					string column_name = cn.Name;

					if( parentName != null && parentName.Length > 0 )
					{
						// We're below the root.
						column_name = parentName + "/" + column_name;
						columnNames.Add( column_name );
					}

					if( logger.IsDebugEnabled )
					{
						logger.Debug( "Node name: {0}", column_name );
					}

					// Welcome to recursion central, I see you made it again.
					if( cn.HasChildNodes )
					{
						logger.Info( "About to recurse on getFormColumns." );
						getFormColumns( column_name, columnNames, cn, theNamespaceManager );
						logger.Info( "Recursed on getFormColumns." );
					}
				}
			}

			trace_logger.Exiting();
		}

        private void getSubWebs(SPWeb web, DataSet ds, DataTable dt)
        {
            trace_logger.Entering();

            if (HasPublishPermission() == true)
            {
                DataRow workRow = dt.NewRow();
                workRow["Title"] = web.Title;
                workRow["Url"] = web.Url;
                dt.Rows.Add(workRow);
            }

            foreach (SPWeb subWeb in web.Webs)
            {
                getSubWebs(subWeb, ds, dt);
            }

            trace_logger.Exiting();
        }

		[ WebMethod ]
		public DataSet getContextRoles( string context )
		{
			trace_logger.Entering();

			// Create a new DataSet to hold the ProcDef element.
			DataSet ds = new DataSet("ZenteVexWorkFlow");

			// Create a new DataTable to define the table schema of the Procdef element.  Columns are not case sensitive according to the documentation.
			DataTable dt = new DataTable( "Roles" );

			// Declare DataColumn and DataRow variables.
			DataColumn dt_col;

			// Create column definitions for dt DataTable.
			dt_col = new DataColumn("Name", System.Type.GetType("System.String"));
			dt_col.ReadOnly = true;
			dt_col.Caption = "Name";
			dt_col.AutoIncrement = false;
			dt_col.Unique = false;

			// Add newly created columns to the Procdef table.
			dt.Columns.Add( dt_col );

			// Create column definitions for cs DataTable.
			dt_col = new DataColumn("ID", System.Type.GetType("System.String"));
			dt_col.ReadOnly = true;
			dt_col.Caption = "ID";
			dt_col.AutoIncrement = false;
			dt_col.Unique = false;

			// Add newly created columns to the Definitions table.
			dt.Columns.Add( dt_col );

			try
			{
				// Get the Present web.
				SPWeb web = SPControl.GetContextWeb( Context );

				if( HasPublishPermission() == false )
				{
					throw new WFException( "WFWorkflow - Insufficient access right" );
				}

                IConfigurationFactory fact = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                SVConfigurationContext configurationContext = new SVConfigurationContext(web.Url);
                IConfiguration localConfiguration = fact.GetConfiguration(configurationContext);
                bool wf_use_role_psets = SVUtility.IsAffirmative(localConfiguration.GetValue("UsePermissionSetsAsGroups", "false", web.Site.ID.ToString(), web.ID.ToString(), null));

                if (wf_use_role_psets == false)
                {
                    foreach (SPGroup group in web.Groups)
                    {
                        DataRow workRow = dt.NewRow();
                        workRow["Name"] = group.Name;
                        workRow["ID"] = group.ID.ToString();
                        dt.Rows.Add(workRow);
                    }
                }
                else
                {
                    // Return the roles (permission sets) on the site/root site.
                    Hashtable rolenames = new Hashtable();
                    for (int iRoleAssignment1 = 0; iRoleAssignment1 < web.RoleAssignments.Count; iRoleAssignment1++)
                    {
                        for (int iRoleDefBinding = 0; iRoleDefBinding < web.RoleAssignments[iRoleAssignment1].RoleDefinitionBindings.Count; iRoleDefBinding++)
                        {
                            // Must be in the XML fromat: idx = 4611686018427388927, efntName = -1 (ID) used by onet.xml
                            if ((long)web.RoleAssignments[iRoleAssignment1].RoleDefinitionBindings[iRoleDefBinding].BasePermissions != long.MaxValue)
                            {
                                rolenames[web.RoleAssignments[iRoleAssignment1].RoleDefinitionBindings[iRoleDefBinding].Name] = 1;
                            }
                        }
                    }
                    // Sort the names.
                    ArrayList sortednames = new ArrayList();
                    foreach (string arolename in rolenames.Keys)
                    {
                        sortednames.Add(arolename);
                    }
                    sortednames.Sort();

                    // Add to the data table.
                    foreach (string arolename in sortednames)
                    {
                        DataRow workRow = dt.NewRow();
                        workRow["Name"] = arolename;
                        workRow["ID"] = "0";
                        dt.Rows.Add(workRow);
                    }
                }
				// Add the populated dt DataTable to the ds DataSet.
				ds.Tables.Add( dt );
			}
			catch( Exception ex )
			{
				throw ex;
			}

			return ds;
		}

		[ WebMethod ]
		public DataSet getContextDocLibs( string context )
		{
            trace_logger.Entering();

            DataSet ds = null;

            trace_logger.Exiting();

            return ds;
		}

		[ WebMethod ]
		public DataSet getContextUsers( string context )
		{
			trace_logger.Entering();

			// Create a new DataSet to hold the ProcDef element.
			DataSet ds = new DataSet("ZenteVexWorkFlow");

			// Create a new DataTable to define the table schema of the Procdef element.  Columns are not case sensitive according to the documentation.
			DataTable dt = new DataTable( "Users" );

			// Declare DataColumn and DataRow variables.
			DataColumn dt_col;

			// Create column definitions for dt DataTable.
			dt_col = new DataColumn("Name", System.Type.GetType("System.String"));
			dt_col.ReadOnly = true;
			dt_col.Caption = "Name";
			dt_col.AutoIncrement = false;
			dt_col.Unique = false;

			// Add newly created columns to the Procdef table.
			dt.Columns.Add( dt_col );

			// Create column definitions for cs DataTable.
			dt_col = new DataColumn("ID", System.Type.GetType("System.String"));
			dt_col.ReadOnly = true;
			dt_col.Caption = "ID";
			dt_col.AutoIncrement = false;
			dt_col.Unique = false;

			// Add newly created columns to the Definitions table.
			dt.Columns.Add( dt_col );

            // Create column definitions for cs DataTable.
            dt_col = new DataColumn("LoginName", System.Type.GetType("System.String"));
            dt_col.ReadOnly = true;
            dt_col.Caption = "LoginName";
            dt_col.AutoIncrement = false;
            dt_col.Unique = false;

            // Add newly created columns to the Definitions table.
            dt.Columns.Add(dt_col);

			try
			{
				// Get the Present web.
				SPWeb web = SPControl.GetContextWeb( Context );

				if( HasPublishPermission() == false )
				{
					throw new WFException( "WFWorkflow - Insufficient access rights." );
				}

                // Locatee all users, both live and global.
				SVUserCollection users = SVUtility.GetUserCollection( web );

				foreach( ZenteVex.Model.ISVUser user in users )
				{
                    if (user.IsDomainGroup == false)
                    {
                        logger.Info("BRANCH: User is not a domain group");

                        if (logger.IsDebugEnabled == true)
                        {
                            logger.Debug("Name: {0}", user.Name);
                            logger.Debug("ID: {0}", user.ID.ToString());
                            logger.Debug("Login Name: {0}", user.LoginName);
                        }

                        DataRow workRow = dt.NewRow();
                        workRow["Name"] = user.Name;
                        workRow["ID"] = user.ID.ToString();
                        workRow["LoginName"] = user.LoginName;
                        dt.Rows.Add(workRow);
                    }
                }

                // Add the populated dt DataTable to the ds DataSet.
                ds.Tables.Add(dt);
			}
			catch( Exception ex )
			{
				throw ex;
			}

			return ds;
		}

		[ WebMethod ]
		public DataSet getAllProcDef( string context )
		{
			trace_logger.Entering();

			// Get the Present web.
			SPWeb web = SPControl.GetContextWeb( Context );

			if( HasPublishPermission() == false )
			{
				throw new WFException( "WFWorkflow - Insufficient access right" );
			}

			SVDateTime svdt = new SVDateTime( web );

			WFContext wfc = new WFContext();
			wfc.setRemoveSharePointUsers( false );

			// Create a new DataSet to hold the ProcDef element.
			DataSet ds = new DataSet("ZenteVexWorkFlow");

			// Create a new DataTable to define the table schema of the Procdef element.  Columns are not case sensitive according to the documentation.
			DataTable dt = new DataTable( "Process Definitions" );

			// Declare DataColumn and DataRow variables.
			DataColumn dt_col;

			// Create column definitions for dt DataTable.
			dt_col = new DataColumn("Name", System.Type.GetType("System.String"));
			dt_col.ReadOnly = true;
			dt_col.Caption = "Name";
			dt_col.AutoIncrement = false;
			dt_col.Unique = false;

			// Add newly created columns to the Procdef table.
			dt.Columns.Add( dt_col );

			// Create column definitions
			dt_col = new DataColumn("ListName", System.Type.GetType("System.String"));
			dt_col.ReadOnly = true;
			dt_col.Caption = "ListName";
			dt_col.AutoIncrement = false;
			dt_col.Unique = false;

			// Add newly created columns to the Procdef table.
			dt.Columns.Add( dt_col );

			// Create column definitions for cs DataTable.
			dt_col = new DataColumn("Status", System.Type.GetType("System.String"));
			dt_col.ReadOnly = true;
			dt_col.Caption = "Status";
			dt_col.AutoIncrement = false;
			dt_col.Unique = false;

			// Add newly created columns to the Definitions table.
			dt.Columns.Add( dt_col );

			// Create column definitions for cs DataTable.
			dt_col = new DataColumn("Date", System.Type.GetType("System.String"));
			dt_col.ReadOnly = true;
			dt_col.Caption = "Date";
			dt_col.AutoIncrement = false;
			dt_col.Unique = false;

			// Add newly created columns to the Definitions table.
			dt.Columns.Add( dt_col );

			// Create column definitions for cs DataTable.
			dt_col = new DataColumn("Version", System.Type.GetType("System.Int32"));
			dt_col.ReadOnly = true;
			dt_col.Caption = "Version";
			dt_col.AutoIncrement = false;
			dt_col.Unique = false;

			// Add newly created columns to the Definitions table.
			dt.Columns.Add( dt_col );

			// Create column definitions for cs DataTable.
			dt_col = new DataColumn("ID", System.Type.GetType("System.Int64"));
			dt_col.ReadOnly = true;
			dt_col.Caption = "ID";
			dt_col.AutoIncrement = false;
			dt_col.Unique = false;

			// Add newly created columns to the Definitions table.
			dt.Columns.Add( dt_col );

			// Create column definitions for cs DataTable.
			dt_col = new DataColumn("Description", System.Type.GetType("System.String"));
			dt_col.ReadOnly = true;
			dt_col.Caption = "Description";
			dt_col.AutoIncrement = false;
			dt_col.Unique = false;

			// Add newly created columns to the Definitions table.
			dt.Columns.Add( dt_col );

			DataTable res_dt;

			try
			{
				// SQL connection string.
				wfc.setSqlConnection( sqlconnection );

				// Open a connection to the DB.
				using (SVCoreUtility.GetDatabaseImpersonator(this.configuration))
				{
					wfc.openConnection();
				}
				
				wfc.setContainer( web.ID.ToString() );

				logger.Info( "Optimized query in" );
				// This method returns a DataTable.
				res_dt = WFProcessDef.queryProcDefInfo( wfc, " Name like '%' AND ProcessType = 0", svdt );
				logger.Info( "Optimized query completed" );

				if(res_dt == null)
				{
					ds.Tables.Add( dt );
				}
				else
				{
					foreach( DataRow currow in res_dt.Rows )
					{
						DataRow workRow = dt.NewRow();
						workRow["ID"] = currow["ID"];
						workRow["Name"] = currow["Name"];
						workRow["Date"] = svdt.GetLocalizedTime( (DateTime)currow["CreationDate"] );
						workRow["Description"] = currow["Description"];
						workRow["Version"] = currow["Version"];
						workRow["Status"] = (WFDefinitionState)(short)Convert.ToInt32(currow["Status"]);
						workRow["ListName"] = currow["DocOrForm"];

						dt.Rows.Add( workRow );
					}
					ds.Tables.Add( dt );
				}

				trace_logger.Exiting();
			}
			catch( Exception ex )
			{
				logger.Error( "Exception thrown: {0}", ex );

				// When ex is passed back it will cause a malformed XML SOAP exception which is why we pass only the message.
				Exception ex2 = new Exception( ex.Message, ex );
				ds = null;
				throw ex2;
			}
			finally
			{
				wfc.closeConnection();
			}

			return ds;
		}

		[ WebMethod ]
		public XmlNode getEnvironmentDescription()
		{
			trace_logger.Entering();

			XmlDocument doc = new XmlDocument();
			string docStr = null;

			SVCoreUtility.RunWithElevatedPrivileges(delegate()
			{
				logger.Info( "About to check for the PDF generator." );

				// Determine whether the PDF generator is installed. If so, return
				// a list of formats that includes the value Pdf, as this is the
				// value that is recognized by the ZenteVex.com thick client and
				// ZenteVex.Win thin client. Otherwise, return only those formats
				// that are supported without the PDF generator.
				RegistryKey key = Registry.ClassesRoot.OpenSubKey( @"CLSID\{39A777C6-70A9-4D65-8443-26C77EAA0C92}" );

				logger.Info( "Checked for the PDF generator." );

				if( key != null )
				{
					logger.Info( "PDF generator exists." );

					docStr = "\r\n<ZenteVexServerEnvironment>\r\n" +
						"\t<FormAttachmentFormats>\r\n" +
						"\t\t<FormAttachmentFormat>Mht</FormAttachmentFormat>\r\n" +
						"\t\t<FormAttachmentFormat>Jpg</FormAttachmentFormat>\r\n" +
						"\t\t<FormAttachmentFormat>Pdf</FormAttachmentFormat>\r\n" +
						"\t</FormAttachmentFormats>\r\n" +
						"</ZenteVexServerEnvironment>\r\n";
				}
				else
				{
					logger.Info( "PDF generator DOES NOT exist." );

					docStr = "\r\n<ZenteVexServerEnvironment>\r\n" +
						"\t<FormAttachmentFormats>\r\n" +
						"\t\t<FormAttachmentFormat>Mht</FormAttachmentFormat>\r\n" +
						"\t\t<FormAttachmentFormat>Jpg</FormAttachmentFormat>\r\n" +
						"\t</FormAttachmentFormats>\r\n" +
						"</ZenteVexServerEnvironment>\r\n";
				}
			});

			doc.LoadXml( docStr );
			if( logger.IsDebugEnabled )
			{
				logger.Debug( "Return: {0}", docStr );
			}

			trace_logger.Exiting();

			return doc;
		}

		[ WebMethod ]
		public DataSet getAllUsers( string theExclude, string theInclude )
		{
			// Get the Present web.
			SPWeb web = SPControl.GetContextWeb( Context );

			if( HasPublishPermission() == false )
			{
				throw new WFException( "WFWorkflow - Insufficient access right" );
			}

			string[] excludeList = null;
			if( theExclude != null )
			{
				theExclude = theExclude.ToLower();
				if( theExclude.Length > 0 )
				{
					excludeList = theExclude.Split( new char[]{ ',' } );
					for( int i = 0; i < excludeList.Length; ++i )
					{
						excludeList[ i ] = excludeList[ i ].ToLower();
					}
				}
			}

			string[] includeList = null;
			if( theInclude != null )
			{
				theInclude = theInclude.ToLower();
				if( theInclude.Length > 0 )
				{
					includeList = theInclude.Split( new char[]{ ',' } );
					for( int i = 0; i < includeList.Length; ++i )
					{
						includeList[ i ] = includeList[ i ].ToLower();
					}
				}
			}

			// Create a new DataSet to hold the ProcDef element.
			DataSet ds = new DataSet("ZenteVexWorkFlow");

			// Create a new DataTable to define the table schema of the Procdef element.  Columns are not case sensitive according to the documentation.
			DataTable dt = new DataTable( "Users" );

			// Declare DataColumn and DataRow variables.
			DataColumn dt_col;

			// Create column definitions for cs DataTable.
			dt_col = new DataColumn("ID", System.Type.GetType("System.String"));
			dt_col.ReadOnly = true;
			dt_col.Caption = "ID";
			dt_col.AutoIncrement = false;
			dt_col.Unique = false;

			// Add newly created columns to the Definitions table.
			dt.Columns.Add( dt_col );

			// Create column definitions for cs DataTable.
			dt_col = new DataColumn("Name", System.Type.GetType("System.String"));
			dt_col.ReadOnly = true;
			dt_col.Caption = "Name";
			dt_col.AutoIncrement = false;
			dt_col.Unique = false;

			// Add newly created columns to the Definitions table.
			dt.Columns.Add( dt_col );

			// Create column definitions for cs DataTable.
			dt_col = new DataColumn("LoginName", System.Type.GetType("System.String"));
			dt_col.ReadOnly = true;
			dt_col.Caption = "LoginName";
			dt_col.AutoIncrement = false;
			dt_col.Unique = false;

			// Add newly created columns to the Definitions table.
			dt.Columns.Add( dt_col );

			// Create column definitions for cs DataTable.
			dt_col = new DataColumn("Email", System.Type.GetType("System.String"));
			dt_col.ReadOnly = true;
			dt_col.Caption = "Email";
			dt_col.AutoIncrement = false;
			dt_col.Unique = false;

			// Add newly created columns to the Definitions table.
			dt.Columns.Add( dt_col );

			foreach( SPUser allUser in web.AllUsers )
			{
				if( !IsExcluded( allUser.LoginName, excludeList ) && IsIncluded( allUser.LoginName, includeList ) )
				{
					DataRow workrow = dt.NewRow();
					workrow[ "ID" ] = allUser.ID.ToString();
					workrow[ "Name" ] = allUser.Name;
					workrow[ "LoginName" ] = allUser.LoginName;
					workrow[ "Email" ] = allUser.Email;
					dt.Rows.Add( workrow );
				}
			}

			ds.Tables.Add( dt );

			return ds;
		}

		private DataSet GetTaskListItemsCommon( string theClause )
		{
			return GetTaskListItemsCommon( theClause, true );
		}

		private DataSet GetTaskListItemsCommon( string theClause, bool blnRequiredPublishPermission )
		{
			DataSet ds = null;
			WFContext wfc = new WFContext();

			try
			{
				// Get the Present web.
				SPWeb web = SPControl.GetContextWeb( Context );

				if( blnRequiredPublishPermission && !HasPublishPermission() )
				{
					throw new WFException( "WFWorkflow - Insufficient access rights" );
				}

				wfc.setSqlConnection( sqlconnection );
				using (SVCoreUtility.GetDatabaseImpersonator(this.configuration))
				{
                    wfc.openConnection();
				}

				DataTable tsResult = WFAssignmentHelper.QueryRaw( wfc, theClause );

				// We will calculate the completion form URL using the SharePoint API, and
				//   add it as a column to the result table.
				DataColumn dt_col = new DataColumn();
				dt_col.DataType = System.Type.GetType( "System.String" );
				dt_col.ColumnName = "ItemCompletionUrl";
				dt_col.ReadOnly = false;
				dt_col.Caption = "ItemCompletionUrl";
				dt_col.AutoIncrement = false;
				dt_col.Unique = false;

				tsResult.Columns.Add( dt_col );

				ds = tsResult.DataSet;
				if( ds == null )
				{
					ds = new DataSet();
					ds.Tables.Add( tsResult );
				}

				// Now update the result tableSet with the proper task item URLs.
                using (IDisposable sharepointImpersonator = SVUtility.GetSharePointImpersonator())
                {
                    foreach (DataRow row in tsResult.Rows)
                    {
                        try
                        {
                            using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(new Guid((string)row["Context2"]), new Guid((string)row["Context"])))
                            {
                                SPListItem li = SVUtility.GetListItem((string)row["ReferenceId"], swp.Web);
                                long assignmentId = (long)row["AssignmentId"];

                                string taskItemCompletionUrl = SVUtility.GetAssignmentCompletionUrl(li, assignmentId);
                                row["ItemCompletionUrl"] = taskItemCompletionUrl;
                            }
                        }
                        catch (Exception e)
                        {
                            logger.Error("Exception thrown (continuing): {0}", e);
                            row.Delete();
                        }
                    }

                    tsResult.AcceptChanges();
                }
			}
			catch( Exception ex )
			{
				logger.Error( "Exception thrown: {0}", ex );
				throw ex;
			}
			finally
			{
				wfc.closeConnection();
			}

			return ds;
		}

		[ WebMethod ]
		public DataSet getTaskListItemsForUser( string theUser )
		{
			DataSet theReturn = null;

			SVCoreUtility.RunWithElevatedPrivileges(
			delegate()
			{
				if( theUser == null || theUser.Length == 0 )
				{
					throw new Exception( "Invalid argument." );
				}

				string whereClause = "where HistoryFlag = 0 and (AssignmentStatusCode = 1 or AssignmentStatusCode = 2) and lower(AssignmentActor) = '" + theUser.ToLower().Replace( "'", "''" ) + "'";

				theReturn = GetTaskListItemsCommon( whereClause );
			} );

			return theReturn;
		}

		[ WebMethod( MessageName = "getTaskListItemsForUserAsXML" ) ]
		public string getTaskListItemsForUserAsXML( string theUser, string theUrl )
		{
			DataSet theDataSet = null;

			SPUser caller = SPControl.GetContextWeb( Context ).CurrentUser;
			string callerLogin = caller != null ? caller.LoginName : null;
			bool canPublish = HasPublishPermission();

			SVCoreUtility.RunWithElevatedPrivileges(
			delegate()
			{
				if( theUser == null || theUser.Length == 0 )
				{
					throw new Exception( "Invalid argument." );
				}

				string requestedUser = theUser;
				SPSite currentSite;
				SPWeb currentWeb;
				using (SPWeb context = SPControl.GetContextWeb(Context))
				{
					using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(context.Url))
					{
						currentSite = swp.Site;
						currentWeb = swp.Web;

						theUser = SVCoreUtility.GetClaimsEquivalent(theUser, currentSite.ID, currentWeb.ID);
					}
				}
				if( !canPublish && String.Compare( requestedUser, callerLogin, true ) != 0 && String.Compare( theUser, callerLogin, true ) != 0 )
				{
					throw new WFException( "WFWorkflow - Insufficient access rights" );
				}
				string whereClause = "where HistoryFlag = 0 and (AssignmentStatusCode = 1 or AssignmentStatusCode = 2) and lower(AssignmentActor) = '" + theUser.ToLower().Replace( "'", "''" ) + "'";

				if( !String.IsNullOrEmpty( theUrl ) && theUrl.Trim().Length > 0 )
				{
					Guid spWebId = new Guid();
					using( SPSite spSite = new SPSite( theUrl ) )
					{
						string sUrl1 = theUrl.Substring( ( theUrl.IndexOf( spSite.Url ) + spSite.Url.Length ) );
						using( SPWeb spWeb = spSite.OpenWeb( sUrl1 ) )
						{
							spWebId = spWeb.ID;
							whereClause += "and Context = '" + spWebId + "'";
						}
					}
				}

				theDataSet = GetTaskListItemsCommon( whereClause, false );
			} );

			string theReturn = null;
			if( theDataSet.Tables != null && theDataSet.Tables.Contains( "Table" ) )
			{
				DataTable theOwn = new DataTable( "UserTasks" );
				DataColumn assignmentId = theOwn.Columns.Add( "AssignmentId", typeof( long ) );
				DataColumn processDefName = theOwn.Columns.Add( "ProcessDefName", typeof( string ) );
				DataColumn processName = theOwn.Columns.Add( "ProcessName", typeof( string ) );
				DataColumn processDefId = theOwn.Columns.Add( "ProcessDefId", typeof( long ) );
				DataColumn assignmentStatus = theOwn.Columns.Add( "AssignmentStatus", typeof( string ) );
				DataColumn assignedDate = theOwn.Columns.Add( "AssignedDate", typeof( DateTime ) );
				DataColumn dueDate = theOwn.Columns.Add( "DueDate", typeof( DateTime ) );
				DataColumn processId = theOwn.Columns.Add( "ProcessId", typeof( long ) );
				DataColumn taskItemTitle = theOwn.Columns.Add( "TaskItemTitle", typeof( string ) );
				DataColumn listName = theOwn.Columns.Add( "ListName", typeof( string ) );
				DataColumn referenceId = theOwn.Columns.Add( "ReferenceId", typeof( string ) );
				DataColumn formView = theOwn.Columns.Add( "FormView", typeof( string ) );
				DataColumn originator = theOwn.Columns.Add( "Originator", typeof( string ) );
				DataColumn assignTypeDesc = theOwn.Columns.Add( "AssignmentTypeDescription", typeof( string ) );
				DataColumn assignActor = theOwn.Columns.Add( "AssignmentActor", typeof( string ) );
				DataColumn activityName = theOwn.Columns.Add( "ActivityName", typeof( string ) );
				DataColumn docOrForm = theOwn.Columns.Add( "DocOrForm", typeof( string ) );
				DataColumn processStatus = theOwn.Columns.Add( "ProcessStatusName", typeof( string ) );

				DataRow workRow = null;
				foreach( DataRow row in theDataSet.Tables["Table"].Rows )
				{
					workRow = theOwn.NewRow();
					workRow[assignmentId] = row["AssignmentId"];
					workRow[processDefName] = row["ProcessDefName"];
					workRow[processName] = row["ProcessName"];
					workRow[processDefId] = row["ProcessDefId"];
					workRow[assignmentStatus] = row["AssignmentStatus"];
					workRow[assignedDate] = row["AssignedDate"];
					workRow[dueDate] = row["DueDate"];
					workRow[processId] = row["ProcessId"];
					workRow[taskItemTitle] = row["TaskItemTitle"];
					workRow[listName] = row["DocOrForm"];
					workRow[referenceId] = row["ReferenceId"];
					workRow[formView] = row["FormView"];
					workRow[originator] = row["Originator"];
					workRow[assignTypeDesc] = row["AssignmentTypeDescription"];
					workRow[assignActor] = row["AssignmentActor"];
					workRow[activityName] = row["ActivityName"];
					workRow[docOrForm] = row["DocOrForm"];
					workRow[processStatus] = row["ProcessStatusName"];
					theOwn.Rows.Add( workRow );
				}

				StringWriter sw = new StringWriter();
				XmlTextWriter xtw = new XmlTextWriter( sw );
				theOwn.WriteXml( xtw, XmlWriteMode.IgnoreSchema );

				theReturn = sw.ToString();
			}

			return theReturn;
		}

		[ WebMethod( MessageName = "getTaskListItemsForUserAsXMLWithoutUrl", Description = "This method is obsolete and using in Win app POC, so need to remove it in future. Please don't use it further." ) ]
		public string getTaskListItemsForUserAsXML( string theUser )
		{
			return getTaskListItemsForUserAsXML( theUser, string.Empty );
		}

		[ WebMethod ]
		public DataSet getTaskListItemsForSharePointItem( string theListGuid, string theItemId )
		{
			if( theListGuid == null || theListGuid.Length == 0
			    || theItemId == null || theItemId.Length == 0 )
			{
				throw new Exception( "Invalid argument." );
			}

			ReferenceId ref1 = new ReferenceId( theListGuid, theItemId );
			string whereClause = "where HistoryFlag = 0 and (AssignmentStatusCode = 1 or AssignmentStatusCode = 2) and ReferenceId = '" + ref1.ToString().Replace( "'", "''" ) + "'";

			return GetTaskListItemsCommon( whereClause );
		}
	}
}
