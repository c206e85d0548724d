/*
 * Sets the status of one SVService row, chosen by id, and prints how many rows the update changed.
 * The status text goes through GetStatusFromString and is written into the SQL text, while the id
 * is sent as a parameter. The connection comes from a context wrapper that is disposed when
 * Execute ends.
 */
#define IN_SVTOOL

using System;
using System.Data.SqlClient;
using System.Security;
using System.Security.Principal;
using System.Xml.Serialization;
using System.Net.Mail;
using System.Data.OleDb;
using RaltaFen.DataAccessLayer;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace ZenteVex.Admin.Operation
{
    /// <summary>
    /// Handle the update service status operation.
    /// </summary>
    public class OperationSetSVServiceImpl : OperationSVServiceCommon, ZenteVex.Admin.Operation.IOperation
    {
        SVConfigurationContext configurationContext = null;

        // inputs
        string id;
        string status;

        /// <summary>
        /// Constructor.
        /// </summary>
        public OperationSetSVServiceImpl(ZenteVex.SVCore.SVConfigurationContext theConfigurationContext, string theId, string theStatus)
        {
            configurationContext = theConfigurationContext;
            id = theId;
            status = theStatus;
        }

        /// <summary>
        /// execute the operation.
        /// </summary>
        public void Execute()
        {
            // The connection is taken from the wrapped context and is not closed here; leaving the
            // using block disposes the wrapper.
            using ( ContextWrapper wrapper = SVUtility.GetContextWrapper(configurationContext) )
            {
                WFContext context = wrapper.GetContext();
                SqlConnection connection = context.getConn();

                string upStSQL = "update SVService set status = " + GetStatusFromString(status) + " where id = @id";
                SqlCommand command = new SqlCommand(upStSQL);
                command.Connection = connection;
                // A null id is sent as DBNull.Value, because a parameter whose Value is a null
                // reference is treated as not supplied.
                command.Parameters.AddWithValue("@id", (object)id ?? DBNull.Value);

                // The count is 0 when no row has the given id.
                int count = command.ExecuteNonQuery();

                Console.WriteLine("Updated Row Count: " + count);
            }
        }
    }
}
