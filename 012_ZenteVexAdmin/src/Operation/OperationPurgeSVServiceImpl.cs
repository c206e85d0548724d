/*
 * Purges service entries by status within a time budget. Inside the database impersonation scope,
 * a service context over the workflow connection opens a transaction. Deletes then run for
 * complete, error and pending entries, as the flags ask and in that order, and each summary is
 * added to the console text. The transaction is committed and the text printed. On failure, the
 * transaction is rolled back if the context exists and the exception is rethrown.
 */
namespace ZenteVex.Admin.Operation
{
	using System;
	using ZenteVex.SVCore;
	using ZenteVex.Service;
	using ZenteVex.SharePoint.Impl;
	using ZenteVex.WorkFlow;
	using RaltaFen.SQL;
	using System.Data.SqlClient;

	/// <summary>
	/// Summary description for OperationPurgeSVServiceImpl.
	/// </summary>
	public class OperationPurgeSVServiceImpl : OperationCommon, IOperation
	{
		SVConfigurationContext configurationContext;
		bool complete;
		bool error;
		bool pending;
		private int maxPurgeDuration;

		public OperationPurgeSVServiceImpl(SVConfigurationContext theConfigurationContext,
											bool theComplete,
											bool theError,
											bool thePending,
											int theMaxPurgeDuration)
		{
			configurationContext = theConfigurationContext;
			complete = theComplete;
			error = theError;
			pending = thePending;
			maxPurgeDuration = theMaxPurgeDuration;
		}

		public void Execute()
		{
			PurgeActionOutput theOutput = null;
			string consoleOutput = string.Empty;
			using (ContextWrapper cw = SVUtility.GetContextWrapper(configurationContext))
			{
				WFContext wfContext = cw.GetContext();
				SVServiceContext svContext = null;
				string webAppGuid = configurationContext.WebAppGuid.ToString();
				// The purges themselves are given this connection string for the web application.
				string connString = DBConnection.GetConnectionString(webAppGuid);
				IGlobalConfiguration configuration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(configurationContext);

				try
				{
					using(SVCoreUtility.GetDatabaseImpersonator(configuration))
					{
						svContext = new SVServiceContext(wfContext.getConn(), null);
						svContext.BeginTransaction();
						if (complete == true)
						{
							theOutput = SVService.DeleteByStatus(connString, 2, maxPurgeDuration);
							// The budget is shared across purges: each purge's time, rounded up,
							// is subtracted before the next one runs. A budget of 60 with a
							// complete purge taking 12.3 leaves 47 for the error purge.
							maxPurgeDuration = maxPurgeDuration - Convert.ToInt32(Math.Ceiling(theOutput.TimeTakenForPurging));
							consoleOutput = theOutput.GetSummary() + System.Environment.NewLine;
						}
						if (error == true)
						{
							theOutput = SVService.DeleteByStatus(connString, 3, maxPurgeDuration);
							maxPurgeDuration = maxPurgeDuration - Convert.ToInt32(Math.Ceiling(theOutput.TimeTakenForPurging));
							consoleOutput = consoleOutput + theOutput.GetSummary() + System.Environment.NewLine;
						}
						if (pending == true)
						{
							// Pending entries are purged last and get whatever budget remains. The
							// field itself is reduced, so a later Execute on the same instance
							// starts from the lower value.
							theOutput = SVService.DeleteByStatus(connString, 1, maxPurgeDuration);
							consoleOutput = consoleOutput + theOutput.GetSummary();
						}
						svContext.CommitTransaction();
					}
					// Printed only after a successful commit.
					Console.WriteLine(consoleOutput);
				}
				catch (Exception)
				{
					if (svContext != null)
					{
						svContext.RollbackTransaction();
					}
					throw;
				}
				
			}
		}	
	}
}
