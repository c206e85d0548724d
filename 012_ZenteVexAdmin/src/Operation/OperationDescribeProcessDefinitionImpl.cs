/*
 * Prints to the console an XML description of one workflow process definition, listing its swim
 * lanes. Execute opens the ProcessDefinitionDescription and SwimLanes elements, then reads each
 * WFPerformerDef row with the given definition id over a connection from OpenConnection. Every row
 * is written as a SwimLane through WriteXml. The XML is printed only after the whole query
 * succeeds, and the connection is closed in every case.
 */
using System;
using System.Data.SqlClient;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.Xml;
using System.IO;

using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;
using ZenteVex.SVCore;


namespace ZenteVex.Admin.Operation
{
	/// <summary>
	/// Summary description for OperationDescribeProcessDefinitionImpl.
	/// </summary>
	public class OperationDescribeProcessDefinitionImpl : OperationCommon, IOperation
	{
        private long processDefinitionId;
        private IGlobalConfiguration configuration;

		public OperationDescribeProcessDefinitionImpl(long theId, IGlobalConfiguration theConfiguration)
		{
            this.processDefinitionId = theId;
            this.configuration = theConfiguration;
		}

        /// <summary>
        /// Emits one SwimLane element with Name, Type, RoleID and UserID children in that fixed
        /// order; Type goes through XmlConvert for culture-independent text.
        /// </summary>
        private void WriteXml(XmlTextWriter w, string theName, int theType, string theRoleID, string theUserID)
        {
            w.WriteStartElement("SwimLane");
            w.WriteElementString("Name", theName);
            w.WriteElementString("Type", XmlConvert.ToString(theType));
            w.WriteElementString("RoleID", theRoleID);
            w.WriteElementString("UserID", theUserID);
            w.WriteEndElement();
        }
            
		public void Execute()
		{
            StringWriter configSwriter = new StringWriter();
            XmlTextWriter configXWriter = new XmlTextWriter(configSwriter);
            configXWriter.Formatting = Formatting.Indented;
            configXWriter.Indentation = 4;
            configXWriter.WriteStartElement("ProcessDefinitionDescription");

            configXWriter.WriteStartElement("SwimLanes");

            SqlConnection connection = OpenConnection(this.configuration);
            try
            {
                string cmdString = "select * from WFPerformerDef where ProcDefId = @procDefId";
                SqlCommand cmd = new SqlCommand(cmdString, connection);
                // The definition id is bound as a parameter and not concatenated into the SQL
                // text.
                cmd.Parameters.AddWithValue("@procDefId", this.processDefinitionId);

                // Columns are read by name, so table column order does not matter; a NULL in
                // Name throws.
                SqlDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    int index = reader.GetOrdinal("Name");
                    string name = reader.GetString(index);
                    index = reader.GetOrdinal("Type");
                    // Type is stored as a 16-bit integer and widened to int; RoleID and UserID may
                    // be NULL and are passed on as null.
                    int type = reader.GetInt16(index);
                    index = reader.GetOrdinal("RoleID");
                    string roleId = reader.IsDBNull(index) ? null : reader.GetString(index);
                    index = reader.GetOrdinal("UserID");
                    string userId = reader.IsDBNull(index) ? null : reader.GetString(index);
                    this.WriteXml(configXWriter, name, type, roleId, userId);
                }

                reader.Close();

                // The first call closes SwimLanes and the second the root element; both must run
                // before the writer is closed and its text taken.
                configXWriter.WriteEndElement();
                configXWriter.WriteEndElement();

                configXWriter.Close();

                System.Console.WriteLine(configSwriter.ToString());
            }
            finally
            {
                // Runs even when the query or reading fails, so the connection is released; in
                // that case no output is printed.
                this.CloseConnection(connection);
            }
		}		
	}
}
