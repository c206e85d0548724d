/*
 * Web service methods for a workflow designer client. getPluginRegistry returns three catalogs as
 * DataSet tables: plugins, participant resolvers and form controls. Each catalog comes from an XML
 * file in the plugin or config directory when that file exists, and otherwise from
 * WFServerConfiguration for the current web application. Solution files are kept either in a
 * document library of the context web (the Composer methods and the _lib helpers) or in the WSSLN
 * database table (the plain methods). The plain methods do nothing and return 0 or null when the
 * UseCentralForSolutions setting is affirmative. Publishing needs HasPublishPermission, and the
 * database helpers open under an impersonator and close in finally.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web.Services;
using System.Xml;
using System.IO;

using ZenteVex.WorkFlow;
using Microsoft.SharePoint;
using ZenteVex.SVCore;
using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using Microsoft.SharePoint.WebControls;

using RaltaFen.DataAccessLayer;

namespace WFServices
{
    public partial class WFServices : System.Web.Services.WebService
    {
        /// <summary>
        /// Gets the plugin registry.
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public DataSet getPluginRegistry()
        {
            trace_logger.Entering();
            // Tables are added in the order PluginRegistry, ParticipantResolvers, FormControls,
            // and only after the permission check passes.
            DataSet dSet = new DataSet("ZenteVexWorkFlow");

            // Every column is a string. ReadOnly blocks edits only after a row joins the table, so
            // the values set on each detached new row below are allowed.
            DataTable pluginTable = new DataTable("PluginRegistry");
            DataColumn pluginNameCol = new DataColumn();
            pluginNameCol.DataType = System.Type.GetType("System.String");
            pluginNameCol.ColumnName = "Name";
            pluginNameCol.ReadOnly = true;
            pluginNameCol.Caption = "Name";
            pluginNameCol.AutoIncrement = false;
            pluginNameCol.Unique = false;
            pluginTable.Columns.Add(pluginNameCol);
            pluginNameCol = new DataColumn();
            pluginNameCol.DataType = System.Type.GetType("System.String");
            pluginNameCol.ColumnName = "Assembly";
            pluginNameCol.ReadOnly = true;
            pluginNameCol.Caption = "Assembly";
            pluginNameCol.AutoIncrement = false;
            pluginNameCol.Unique = false;
            pluginTable.Columns.Add(pluginNameCol);
            pluginNameCol = new DataColumn();
            pluginNameCol.DataType = System.Type.GetType("System.String");
            pluginNameCol.ColumnName = "Class";
            pluginNameCol.ReadOnly = true;
            pluginNameCol.Caption = "Class";
            pluginNameCol.AutoIncrement = false;
            pluginNameCol.Unique = false;
            pluginTable.Columns.Add(pluginNameCol);
            pluginNameCol = new DataColumn();
            pluginNameCol.DataType = System.Type.GetType("System.String");
            pluginNameCol.ColumnName = "ParmNames";
            pluginNameCol.ReadOnly = true;
            pluginNameCol.Caption = "ParmNames";
            pluginNameCol.AutoIncrement = false;
            pluginNameCol.Unique = false;
            pluginTable.Columns.Add(pluginNameCol);
            pluginNameCol = new DataColumn();
            pluginNameCol.DataType = System.Type.GetType("System.String");
            pluginNameCol.ColumnName = "ValidatorClass";
            pluginNameCol.ReadOnly = true;
            pluginNameCol.Caption = "ValidatorClass";
            pluginNameCol.AutoIncrement = false;
            pluginNameCol.Unique = false;
            pluginTable.Columns.Add(pluginNameCol);
            pluginNameCol = new DataColumn();
            pluginNameCol.DataType = System.Type.GetType("System.String");
            pluginNameCol.ColumnName = "ValidatorArguments";
            pluginNameCol.ReadOnly = true;
            pluginNameCol.Caption = "ValidatorArguments";
            pluginNameCol.AutoIncrement = false;
            pluginNameCol.Unique = false;
            pluginTable.Columns.Add(pluginNameCol);
            pluginNameCol = new DataColumn();
            pluginNameCol.DataType = System.Type.GetType("System.String");
            pluginNameCol.ColumnName = "Variants";
            pluginNameCol.ReadOnly = true;
            pluginNameCol.Caption = "Variants";
            pluginNameCol.AutoIncrement = false;
            pluginNameCol.Unique = false;
            pluginTable.Columns.Add(pluginNameCol);
            pluginNameCol = new DataColumn();
            pluginNameCol.DataType = System.Type.GetType("System.String");
            pluginNameCol.ColumnName = "Description";
            pluginNameCol.ReadOnly = true;
            pluginNameCol.Caption = "Description";
            pluginNameCol.AutoIncrement = false;
            pluginNameCol.Unique = false;
            pluginTable.Columns.Add(pluginNameCol);
            pluginNameCol = new DataColumn();
            pluginNameCol.DataType = System.Type.GetType("System.String");
            pluginNameCol.ColumnName = "ParameterXML";
            pluginNameCol.ReadOnly = true;
            pluginNameCol.Caption = "ParameterXML";
            pluginNameCol.AutoIncrement = false;
            pluginNameCol.Unique = false;
            pluginTable.Columns.Add(pluginNameCol);

            // The column order here sets the table schema that the client receives when the plugin
            // file exists.
            pluginNameCol = new DataColumn();
            pluginNameCol.DataType = System.Type.GetType("System.String");
            pluginNameCol.ColumnName = "HelpLink";
            pluginNameCol.ReadOnly = true;
            pluginNameCol.Caption = "HelpLink";
            pluginNameCol.AutoIncrement = false;
            pluginNameCol.Unique = false;
            pluginTable.Columns.Add(pluginNameCol);

            // Schema for resolver rows read from ParticipantResolvers.xml.
            DataTable resolverTable = new DataTable("ParticipantResolvers");
            DataColumn resolverCol = new DataColumn();
            resolverCol.DataType = System.Type.GetType("System.String");
            resolverCol.ColumnName = "Name";
            resolverCol.ReadOnly = true;
            resolverCol.Caption = "Name";
            resolverCol.AutoIncrement = false;
            resolverCol.Unique = false;
            resolverTable.Columns.Add(resolverCol);
            resolverCol = new DataColumn();
            resolverCol.DataType = System.Type.GetType("System.String");
            resolverCol.ColumnName = "ParmNames";
            resolverCol.ReadOnly = true;
            resolverCol.Caption = "ParmNames";
            resolverCol.AutoIncrement = false;
            resolverCol.Unique = false;
            resolverTable.Columns.Add(resolverCol);
            resolverCol = new DataColumn();
            resolverCol.DataType = System.Type.GetType("System.String");
            resolverCol.ColumnName = "Variants";
            resolverCol.ReadOnly = true;
            resolverCol.Caption = "Variants";
            resolverCol.AutoIncrement = false;
            resolverCol.Unique = false;
            resolverTable.Columns.Add(resolverCol);

            // Schema for control rows read from FormControls.xml.
            DataTable controlsTable = new DataTable("FormControls");

            DataColumn controlCol = new DataColumn();
            controlCol.DataType = System.Type.GetType("System.String");
            controlCol.ColumnName = "Name";
            controlCol.ReadOnly = true;
            controlCol.Caption = "Name";
            controlCol.AutoIncrement = false;
            controlCol.Unique = false;
            controlsTable.Columns.Add(controlCol);
            controlCol = new DataColumn();
            controlCol.DataType = System.Type.GetType("System.String");
            controlCol.ColumnName = "ClsId";
            controlCol.ReadOnly = true;
            controlCol.Caption = "ClsId";
            controlCol.AutoIncrement = false;
            controlCol.Unique = false;
            controlsTable.Columns.Add(controlCol);
            controlCol = new DataColumn();
            controlCol.DataType = System.Type.GetType("System.String");
            controlCol.ColumnName = "Variants";
            controlCol.ReadOnly = true;
            controlCol.Caption = "Variants";
            controlCol.AutoIncrement = false;
            controlCol.Unique = false;
            controlsTable.Columns.Add(controlCol);

            try
            {

                if (HasPublishPermission())
                {
                    // The web application id from the configured local URL selects the server
                    // configuration that is used when a catalog file is missing.
                    SVConfigurationContext context = new SVConfigurationContext(configuration.GetValue("LocalUrl"));
                    Guid webappguid = context.WebAppGuid;
                    String registryFile = pluginDir + "/" + "plugindesc.xml";
                    WFServerConfiguration config = null;
                    // The configuration object is built only when needed. If plugindesc.xml exists
                    // but ParticipantResolvers.xml does not, config stays null until the resolver
                    // branch creates it.
                    if(!File.Exists(registryFile))
                        config = new WFServerConfiguration(webappguid.ToString());
                    if (File.Exists(registryFile))
                    {
                        // Opened with FileShare.None, so the file cannot be opened anywhere else
                        // while it is loading.
                        FileStream reader = new FileStream(registryFile, FileMode.Open, FileAccess.Read, FileShare.None);
                        XmlDocument doc = new XmlDocument();
                        doc.Load(reader);
                        XmlNodeList nodeList = doc.SelectNodes("/PluginRegistry/Plugin");
                        foreach (XmlNode node in nodeList)
                        {
                            DataRow row;
                            row = pluginTable.NewRow();
                            // Name, Assembly and Class are required attributes. If one is missing,
                            // reading .Value throws, and the catch below wraps the error. Optional
                            // attributes become empty strings.
                            row["Name"] = node.Attributes["Name"].Value;
                            row["Assembly"] = node.Attributes["Assembly"].Value;
                            row["Class"] = node.Attributes["Class"].Value;

                            if (node.Attributes["ParmNames"] != null)
                                row["ParmNames"] = node.Attributes["ParmNames"].Value;
                            else
                                row["ParmNames"] = "";
                            if (node.Attributes["ValidatorClass"] != null)
                                row["ValidatorClass"] = node.Attributes["ValidatorClass"].Value;
                            else
                                row["ValidatorClass"] = "";
                            if (node.Attributes["ValidatorArguments"] != null)
                                row["ValidatorArguments"] = node.Attributes["ValidatorArguments"].Value;
                            else
                                row["ValidatorArguments"] = "";
                            if (node.Attributes["Variants"] != null)
                                row["Variants"] = node.Attributes["Variants"].Value;
                            else
                                row["Variants"] = "";
                            if (node.Attributes["Description"] != null)
                                row["Description"] = node.Attributes["Description"].Value;
                            else
                                row["Description"] = "";
                            if (node.Attributes["HelpLink"] != null)
                                row["HelpLink"] = node.Attributes["HelpLink"].Value;
                            else
                                row["HelpLink"] = "";
                            // Stores the whole Parameters child element as markup, for example
                            // "<Parameters>…</Parameters>", so nested parameter definitions travel
                            // as one string.
                            XmlNode paramNode = node.SelectSingleNode("./Parameters");
                            if (paramNode != null)
                                row["ParameterXML"] = paramNode.OuterXml;
                            else
                                row["ParameterXML"] = "";
                            pluginTable.Rows.Add(row);
                        }
                        reader.Close();
                    }else{
                        // The table from configuration replaces the one built above, so its
                        // columns come from GetPluginsForDesigner.
                        pluginTable = config.GetPluginsForDesigner();
                    }
                    dSet.Tables.Add(pluginTable);
                    // Resolver and control files are read from configDir, while the plugin file is
                    // read from pluginDir.
                    String particiantResolverFile = configDir + "/" + "ParticipantResolvers.xml";
                    if (System.IO.File.Exists(particiantResolverFile))
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.Load(particiantResolverFile);
                        XmlNodeList nodeList = doc.SelectNodes("/ParticipantResolverList/ParticipantResolver");
                        foreach (XmlNode node in nodeList)
                        {
                            DataRow row;
                            row = resolverTable.NewRow();
                            row["Name"] = node.Attributes["Name"].Value;
                            if (node.Attributes["ParmNames"] != null)
                                row["ParmNames"] = node.Attributes["ParmNames"].Value;
                            else
                                row["ParmNames"] = "";
                            if (node.Attributes["Variants"] != null)
                                row["Variants"] = node.Attributes["Variants"].Value;
                            else
                                row["Variants"] = "";
                            resolverTable.Rows.Add(row);
                        }
                    }else
                    {
                        // Created here only when the plugin file existed, which means it was not
                        // built earlier.
                        if (config == null)
                            config = new WFServerConfiguration(webappguid.ToString());
                        resolverTable = config.GetParticipantResolversForDesigner();
                    }
                    dSet.Tables.Add(resolverTable);
                    String controlsFile = configDir + "/" + "FormControls.xml";

                    if (System.IO.File.Exists(controlsFile))
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.Load(controlsFile);
                        XmlNodeList nodeList = doc.SelectNodes("/FormControls/Control");
                        foreach (XmlNode node in nodeList)
                        {
                            DataRow row;
                            row = controlsTable.NewRow();
                            row["Name"] = node.Attributes["Name"].Value;
                            if (node.Attributes["ClsId"] != null)
                                row["ClsId"] = node.Attributes["ClsId"].Value;
                            else
                                row["ClsId"] = "";
                            if (node.Attributes["Variants"] != null)
                                row["Variants"] = node.Attributes["Variants"].Value;
                            else
                                row["Variants"] = "";
                            controlsTable.Rows.Add(row);
                        }
                    }
                    else
                    {
                        // Same lazy creation as for resolvers.
                        if (config == null)
                            config = new WFServerConfiguration(webappguid.ToString());
                        controlsTable = config.GetFormControlsForDesigner();
                    }
                    dSet.Tables.Add(controlsTable);
                }
                else
                {
                    // Thrown inside the try, so it reaches the client wrapped in the "Get Plugin -
                    // " message below.
                    throw new WFException("WFWorkflow - Insufficient access right");
                }

            }
            catch (Exception e)
            {
                // Every failure, including a denied permission, is rethrown as a new Exception
                // with the original as its inner exception, and no DataSet is returned.
                Exception e1 = new Exception("Get Plugin - " + e.Message, e);
                throw e1;
            }
            trace_logger.Exiting();
            return dSet;
        }
        /// <summary>
        /// Matches an xsf:xmlToEdit whose item attribute ends with ":" plus theName and edits with
        /// plainMultiline. With theName "Notes", "my:Notes" matches, but "my:NotesExtra" does not
        /// because substring-after leaves "Extra". The namespace manager must map the xsf prefix.
        /// </summary>
        private Boolean IsMultiline(String theName, XmlDocument theXmlDocument, XmlNamespaceManager theNamespaceManager)
        {
            trace_logger.Entering();
            XmlNode node = theXmlDocument.SelectSingleNode("//xsf:xmlToEdit[contains(@item,':" + theName +
                                  "') and substring-after(@item, ':" + theName + "') = '']/xsf:editWith[@type='plainMultiline']", theNamespaceManager);
            trace_logger.Exiting();
            return node != null;
        }
        /// <summary>
        /// Get the UseCentralForSolutions value from configuration
        /// </summary>
        private bool UseCentralForSolutions()
        {
            trace_logger.Entering();
            // The setting is read for the context web's URL. It defaults to "false", so solutions
            // go to the library or database unless it is set to an affirmative value.
            SPWeb thisWeb = SPControl.GetContextWeb(Context);
            IConfigurationFactory fact =
                (IConfigurationFactory)ZenteVex.Core.InstanceFactory.GetInstance().
                GetClassInstance(typeof(IConfigurationFactory));
            SVConfigurationContext context = new
                SVConfigurationContext(thisWeb.Url);
            IConfiguration configuration = fact.GetConfiguration(context);
            Boolean useCentralForSolutions = SVUtility.IsAffirmative(configuration.GetValue("UseCentralForSolutions", "false"));
            trace_logger.Exiting();
            return useCentralForSolutions;
        }

        /// <summary>
        /// The Composer methods always use the document library, whatever UseCentralForSolutions is
        /// set to.
        /// </summary>
        [WebMethod]
        public int submitComposerSolution(string libraryName, string solutionName, byte[] solutionFile)
        {
            trace_logger.Entering();
            int result = 0;
            result = submitSolution_internal_lib(libraryName, solutionName, solutionFile);
            trace_logger.Exiting();
            return result;
        }
        [WebMethod]
        public DataSet getComposerSolutions(string libraryName)
        {
            trace_logger.Entering();
            DataSet dSet = null;
            dSet = getSolutions_internal_lib(libraryName);
            trace_logger.Exiting();
            return dSet;
        }
        [WebMethod]
        public byte[] retrieveComposerSolution(string libraryName, string solutionName)
        {
            trace_logger.Entering();
            byte[] result = null;
            result = retrieveSolution_internal_lib(libraryName, solutionName);
            trace_logger.Exiting();
            return result;
        }

        /// <summary>
        /// Submit a new or updated solution file.
        /// </summary>
        /// <param name="libraryName"></param>
        /// <param name="solutionName"></param>
        /// <param name="solutionFile"></param>
        [WebMethod]
        public int submitSolution(string libraryName, string solutionName, byte[] solutionFile)
        {
            trace_logger.Entering();
            int result = 0;
            // When central storage is on, nothing is stored and 0 is returned. Otherwise the
            // library helper returns 1 on success.
            if (!UseCentralForSolutions())
            {
                result = submitSolution_internal_lib(libraryName, solutionName, solutionFile);
            }
            trace_logger.Exiting();
            return result;
        }

        /// <summary>
        /// Gets a list of solutions that are stored in the database.
        /// </summary>
        /// <param name="libraryName"></param>
        /// <returns></returns>
        [WebMethod]
        public DataSet getSolutions(string libraryName)
        {
            trace_logger.Entering();
            DataSet dSet = null;
            // Lists solutions from the database for the context web. When central storage is on,
            // the result is null.
            if (!UseCentralForSolutions())
            {
                dSet = getSolutions_internal_db();
            }
            trace_logger.Exiting();
            return dSet;
        }

        /// <summary>
        /// Retrieve the specified solution.
        /// </summary>
        /// <param name="libraryName"></param>
        /// <param name="solutionName"></param>
        /// <returns></returns>
        [WebMethod]
        public byte[] retrieveSolution(string libraryName, string solutionName)
        {
            trace_logger.Entering();
            byte[] result = null;
            if (!UseCentralForSolutions())
            {
                // The solution name must be the numeric solution id: "42" becomes 42, a null name
                // becomes 0, and non-numeric text throws FormatException.
                int SolutionID = Convert.ToInt32(solutionName);
                result = retrieveSolution_internal_db(SolutionID);
            }
            trace_logger.Exiting();
            return result;
        }

        private int submitSolution_internal_lib(string libraryName, string solutionName, byte[] solutionFile)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Library Name: {0}", libraryName);
                logger.Debug("Solution Name: {0}", solutionName);
            }
            int result = 0;

            try
            {
                SPWeb web = SPControl.GetContextWeb(Context);
                // Checked inside the try, so a denial is logged and rethrown like any other
                // failure.
                if (!HasPublishPermission())
                {
                    throw new WFException("Submit Solution - Insufficient access rights.");
                }

                logger.Info("About to check that the Solution document library exists and create if not.");
                // The library is created, with elevated rights, before it is looked up by name
                // below.
                createDocumentLibraryIfNotExists(web, libraryName);

                logger.Info("About to get the Solution document library.");
                SPList library = web.Lists[libraryName];
                logger.Info("Got the Solution document library.");

                if (library != null)
                {
                    try
                    {
                        logger.Info("About to enable versioning.");
                        // Versioning is turned on for every submit, so that overwrites below keep
                        // earlier versions.
                        library.EnableVersioning = true;
                        library.Update();
                        logger.Info("Enabled versioning.");
                    }
                    catch { /* The current "logged in" user may not have right to this */ }
                }

                logger.Info("About to get the Solution folder.");
                SPFolder solnFolder = web.GetFolder(libraryName);
                logger.Info("Got the Solution folder.");
                SPFileCollection solnFileCollection = solnFolder.Files;
                logger.Info("About to add the Solution file to the Solution collection.");
                // Overwrite is true, so a file with the same name is replaced. It becomes a new
                // version when versioning is on.
                solnFileCollection.Add(solutionName, solutionFile, true);
                logger.Info("Added the Solution file to the Solution collection.");
                
                // Set only after the file was added. Any failure leaves the method by the rethrow,
                // not by returning 0.
                result = 1;
            }
            catch (Exception e)
            {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw (e);
            }
            trace_logger.Exiting();
            return result;
        }

        private byte[] retrieveSolution_internal_lib(string libraryName, string solutionName)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Library Name: {0}", libraryName);
                logger.Debug("Solution Name: {0}", solutionName);
            }
            byte[] fileContent = null;
            try
            {
                SPWeb web = SPControl.GetContextWeb(Context);
                logger.Info("About to get the Solution document library.");
                SPList library = web.Lists[libraryName];
                logger.Info("Got the Solution document library.");
                SPFolder solnFolder = web.GetFolder(libraryName);
                logger.Info("Got the Solution folder.");
                // Scans only the library's root folder and compares names case-sensitively. The
                // first match is read fully into memory; with no match the method returns null.
                foreach (SPFile file in solnFolder.Files)
                {
                    if (file.Name.Equals(solutionName))
                    {
                        fileContent = file.OpenBinary();
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw (e);
            }
            trace_logger.Exiting();
            return fileContent;
        }

        /// <summary>
        /// Retrieve a solution from the database.
        /// </summary>
        /// <param name="SolutionID"></param>
        /// <returns></returns>
        private byte[] retrieveSolution_internal_db(int SolutionID)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("SolutionID: {0}", SolutionID);
            }
            byte[] fileContent = null;
            WFContext wfContext = new WFContext();
            try
            {
                wfContext.setSqlConnection(sqlconnection);
                // The impersonator covers only opening the connection; the later commands run on
                // that open connection.
                using (SVCoreUtility.GetDatabaseImpersonator(configuration))
                {
                    wfContext.openConnection();
                }

                // The id is passed as a parameter. Only the first row's FileContent is read, and
                // with no row the result stays null.
                String txtstr = "SELECT FileContent FROM WSSLN WHERE SolutionID=@SolutionID";

                SqlCommand cmd = new SqlCommand(txtstr, wfContext.getConn());
                cmd.Parameters.AddWithValue("@SolutionID", SolutionID);
                SqlDataReader myReader = cmd.ExecuteReader();
                if (myReader.Read())
                {
                    fileContent = (byte[])myReader["FileContent"];
                }
                myReader.Close();
            }
            catch (Exception e)
            {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw (e);
            }
            finally
            {
                // Runs on success and on failure, so the connection is closed after the rethrow as
                // well.
                wfContext.closeConnection();
            }
            trace_logger.Exiting();
            return fileContent;
        }
        /// <summary>
        /// Get list of solutions from database.
        /// </summary>
        /// <returns></returns>
        private DataSet getSolutions_internal_db()
        {
            trace_logger.Entering();
            DataSet dataSet = new DataSet("TalberenSolution");
            WFContext wfContext = new WFContext();
            try
            {
                SPWeb web = SPControl.GetContextWeb(Context);
                wfContext.setSqlConnection(sqlconnection);
                using (SVCoreUtility.GetDatabaseImpersonator(configuration))
                {
                    wfContext.openConnection();
                }

                // The "All" table holds every visible solution of the context web, labelled
                // "(ProcessName) SolutionName". It is sorted newest first, then by process
                // version.
                String queryAll = "SELECT WSSLN.SolutionID, '(' +WFPROCDEF.Name  +') ' + WSSLN.Name as '(Process Name) Solution Name', WFPROCDEF.Version AS ProcessVersion, WSSLN.CreatedOn, WSSLN.Name as 'Solution Name' ";
                queryAll +=" FROM WSSLN";
                queryAll += " INNER JOIN WFPROCDEF ON WFPROCDEF.ID=WSSLN.ProcessDefinitionID";
                queryAll += " WHERE WSSLN.VISIBLE=1";
                queryAll +=" AND WFPROCDEF.Context=@Context";
                queryAll +=" ORDER By CreatedOn DESC, ProcessVersion Desc";
                SqlDataAdapter queryAllDA = new SqlDataAdapter(queryAll, wfContext.getConn());
                // Solutions are scoped by the context web's id, stored in WFPROCDEF.Context.
                queryAllDA.SelectCommand.Parameters.AddWithValue("@Context", web.ID.ToString());
                queryAllDA.Fill(dataSet, "All");

                // For each process name the subquery takes each maximum separately, so SolutionID,
                // ProcessVersion, procId and CreatedOn need not come from one row. The outer join
                // pairs that group with every WSSLN row of the highest definition ID.
                String queryTop = "SELECT  ProcessSolutionJoinedTable.SolutionID, '('+ProcessSolutionJoinedTable.processName+') '+ WSSLN.Name AS '(Process Name) Solution Name', ProcessSolutionJoinedTable.ProcessVersion, ProcessSolutionJoinedTable.CreatedOn, WSSLN.Name as 'Solution Name' ";
                queryTop +=" FROM WSSLN";
                queryTop +=" INNER JOIN ";
                queryTop +=" (SELECT Max(WSSLN.SolutionID) as  SolutionID, WFPROCDEF.Name as processName, MAX(WFPROCDEF.Version) AS ProcessVersion, MAX(WFPROCDEF.ID) as procId, Max(WSSLN.CreatedOn) AS CreatedOn ";
                queryTop +=" FROM WSSLN INNER JOIN WFPROCDEF ON WFPROCDEF.ID=WSSLN.ProcessDefinitionID WHERE WSSLN.VISIBLE=1 ";
                queryTop +=" AND WFPROCDEF.Context=@Context";
                queryTop +=" GROUP BY  WFPROCDEF.Name) ProcessSolutionJoinedTable";
                queryTop +=" ON ProcessSolutionJoinedTable.procId=WSSLN.ProcessDefinitionID";
                queryTop +=" ORDER By ProcessSolutionJoinedTable.CreatedOn DESC, ProcessSolutionJoinedTable.ProcessVersion Desc ";
                SqlDataAdapter queryTopDA = new SqlDataAdapter(queryTop, wfContext.getConn());
                queryTopDA.SelectCommand.Parameters.AddWithValue("@Context", web.ID.ToString());
                // Both tables go into one DataSet, named "All" and "Top".
                queryTopDA.Fill(dataSet, "Top");
            }
            catch (Exception e)
            {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw (e);
            }
            finally
            {
                wfContext.closeConnection();
            }
            trace_logger.Exiting();
            return dataSet;
        }
        /// <summary>
        /// Get list of solutions from document library.
        /// </summary>
        /// <param name="libraryName"></param>
        /// <returns></returns>
        private DataSet getSolutions_internal_lib(string libraryName)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Library Name: {0}", libraryName);
            }
            DataSet dataSet = new DataSet("TalberenSolution");
            DataTable dataTable = new DataTable("Solutions");
            DataColumn dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.String");
            dataColumn.ColumnName = "SolutionName";
            dataColumn.ReadOnly = true;
            dataColumn.Caption = "Name";
            dataColumn.AutoIncrement = false;
            dataColumn.Unique = false;
            dataTable.Columns.Add(dataColumn);
            dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.String");
            dataColumn.ColumnName = "ModifiedDate";
            dataColumn.ReadOnly = true;
            dataColumn.Caption = "Modified";
            dataColumn.AutoIncrement = false;
            dataColumn.Unique = false;
            dataTable.Columns.Add(dataColumn);
            dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.String");
            dataColumn.ColumnName = "ModifiedBy";
            dataColumn.ReadOnly = true;
            dataColumn.Caption = "Modified By";
            dataColumn.AutoIncrement = false;
            dataColumn.Unique = false;
            dataTable.Columns.Add(dataColumn);

            try
            {
                SPWeb web = SPControl.GetContextWeb(Context);

                logger.Info("About to check that the Solution document library exists and create if not.");
                // Only publishers may create a missing library. For other users, looking up a
                // missing library by name throws, which is logged and rethrown.
                if (HasPublishPermission())
                {
                    createDocumentLibraryIfNotExists(web, libraryName);
                }

                logger.Info("About to get the Solution document library.");
                SPList library = web.Lists[libraryName];
                logger.Info("Got the Solution document library.");

                logger.Info("About to get the Solution folder.");
                SPFolder solnFolder = web.GetFolder(libraryName);
                logger.Info("Got the Solution folder.");

                // One row for each file in the root folder. The modified time is formatted with
                // the server's current culture, and ModifiedBy shows the user's display name.
                foreach (SPFile file in solnFolder.Files)
                {
                    var row = dataTable.NewRow();
                    row["SolutionName"] = file.Name;
                    row["ModifiedDate"] = file.TimeLastModified.ToString();
                    row["ModifiedBy"] = file.ModifiedBy.Name;
                    dataTable.Rows.Add(row);
                }

                // The table is added only after every file has been read, so a failure returns no
                // partial list.
                dataSet.Tables.Add(dataTable);
            }
            catch (Exception e)
            {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw (e);
            }

            trace_logger.Exiting();
            return dataSet;
        }
        private void createDocumentLibraryIfNotExists(SPWeb web, String libraryName)
        {
            // TryGetList returns null for a missing list rather than throwing, which is what
            // decides whether creation is needed.
            SPList library = web.Lists.TryGetList(libraryName);

            if (library == null)
            {
                SPSecurity.CodeToRunElevated elevatedSolutionReader = null;

                if (elevatedSolutionReader == null)
                {
                    // Adds a plain document library with a fixed description and saves the web.
                    // Unsafe updates are turned back off after the web is saved.
                    elevatedSolutionReader = new SPSecurity.CodeToRunElevated(delegate()
                    {
                        web.AllowUnsafeUpdates = true;
                        web.Lists.Add(libraryName, "Created by Talberen Workflow Server", SPListTemplateType.DocumentLibrary);
                        web.Update();
                        web.AllowUnsafeUpdates = false;

                    }); // specify what should be executed with elevated rights 
                }

                // Runs the creation with elevated privileges, so users who may not create lists
                // themselves can still get the library created.
                SVCoreUtility.RunWithElevatedPrivileges(elevatedSolutionReader); // run action with elevated rights
            }
        }
    }
}
