/*
 * Marks every WFProcess row as active again by setting Inactive to 0 inside one transaction, then
 * prints the number of rows changed. Failures are rolled back and printed rather than thrown, so
 * the caller cannot tell success from failure.
 */
using System;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Security;
using System.Security.Principal;
using System.Xml.Serialization;
using System.Net.Mail;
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
    /// Handle the unmark inactive processes operation.
    /// </summary>
    public class OperationUnmarkInactiveProcessesImpl : OperationCommon, ZenteVex.Admin.Operation.IOperation
    {
        SVConfigurationContext configurationContext = null;

        /// <summary>
        /// Constructor.
        /// </summary>
        public OperationUnmarkInactiveProcessesImpl(ZenteVex.SVCore.SVConfigurationContext theConfigurationContext)
        {
            configurationContext = theConfigurationContext;
        }

        /// <summary>
        /// Execute the operation.
        /// </summary>
        public void Execute()
        {
            // perform some simple operations
            SqlConnection conn = null;
            // This stays null until BeginTransaction succeeds, so the catch block only rolls back
            // a transaction that was actually started.
            SqlTransaction transaction = null;

            using (ContextWrapper wrapper = SVUtility.GetContextWrapper(configurationContext))
            {
                try
                {
                    // create a reference to the context
                    WFContext context = wrapper.GetContext();
                    conn = context.getConn();

                    // begin a transaction to clear the processes
                    transaction = conn.BeginTransaction();
                    // With no WHERE clause every row is updated, so the printed count includes
                    // rows whose Inactive value was already 0.
                    SqlCommand command = new SqlCommand("update WFProcess set Inactive = 0", conn);
                    // The command must carry the transaction, because SqlClient refuses to run a
                    // command on a connection with a pending local transaction unless the command
                    // is enlisted in it.
                    command.Transaction = transaction;
                    int count = command.ExecuteNonQuery();
                    transaction.Commit();
                    Console.WriteLine(count + " process marked as active again.");
                }
                catch (Exception e1)
                {
                    // rollback the transaction
                    if (transaction != null)
                    {
                        transaction.Rollback();
                    }
                    Console.WriteLine(e1.ToString());
                }
            }
        }

    }

}
