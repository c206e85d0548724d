/*
 * Prints to the console an XML list of the workflow process definitions that belong to the web at
 * a URL. Execute resolves the web only to get its ID, then selects the WFProcDef rows whose
 * Context equals that ID's string form. Each row is written through WriteXml under a
 * ProcessDefinitions root. The connection from OpenConnection is closed in the finally block
 * whether or not the query succeeds.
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
	/// Summary description for OperationEnumProcessDefinitions.
	/// </summary>
	public class OperationEnumProcessDefinitions : OperationCommon, IOperation
	{
        private string url;
        private IGlobalConfiguration configuration;

		public OperationEnumProcessDefinitions(string theUrl, IGlobalConfiguration theConfiguration)
		{
            this.url = theUrl;
            this.configuration = theConfiguration;
		}

        /// <summary>
        /// Writes one ProcessDefinition element with Id, Name, Description, Version and ListName
        /// children; numbers go through XmlConvert for culture-independent text.
        /// </summary>
        private void WriteXml(XmlTextWriter w, long theId, string theName, string theDescription, int theVersion, string theListName)
        {
            w.WriteStartElement("ProcessDefinition");
            w.WriteElementString("Id", XmlConvert.ToString(theId));
            w.WriteElementString("Name", theName);
            w.WriteElementString("Description", theDescription);
            w.WriteElementString("Version", XmlConvert.ToString(theVersion));
            w.WriteElementString("ListName", theListName);
            w.WriteEndElement();
        }
            
		public void Execute()
		{
			using (SiteWebPair swPair = SVCoreUtility.GetSiteWebPair(url))
			{
				SPSite spSite = swPair.Site;
				SPWeb spWeb = swPair.Web;

                StringWriter configSwriter = new StringWriter();
                XmlTextWriter configXWriter = new XmlTextWriter(configSwriter);
                configXWriter.Formatting = Formatting.Indented;
                configXWriter.Indentation = 4;
                configXWriter.WriteStartElement("ProcessDefinitions");

                // Guid.ToString gives the default hyphenated form, so Context must hold the web ID
                // in that same form to match.
                string webGuidString = spWeb.ID.ToString();
                SqlConnection connection = OpenConnection(this.configuration);
                try
                {
                    string cmdString = "select * from WFProcDef where Context = @context";
                    SqlCommand cmd = new SqlCommand(cmdString, connection);
                    cmd.Parameters.AddWithValue("@context", webGuidString);

                    SqlDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        int index = reader.GetOrdinal("ID");
                        long id = reader.GetInt64(index);
                        index = reader.GetOrdinal("Name");
                        string name = reader.GetString(index);
                        index = reader.GetOrdinal("Description");
                        // Name, Description and DocOrForm are read without an IsDBNull check, so a
                        // NULL in any of them throws and stops the listing.
                        string description = reader.GetString(index);
                        index = reader.GetOrdinal("Version");
                        int version = reader.GetInt32(index);
                        index = reader.GetOrdinal("DocOrForm");
                        // The DocOrForm column is reported as ListName.
                        string listName = reader.GetString(index);
                        this.WriteXml(configXWriter, id, name, description, version, listName);
                    }

                    reader.Close();

                    // Only the root element is open here, so one WriteEndElement completes the
                    // document.
                    configXWriter.WriteEndElement();
                    
                    configXWriter.Close();

                    System.Console.WriteLine(configSwriter.ToString());
                }
                finally
                {
                    this.CloseConnection(connection);
                }
			}
		}		
	}
}
