using System;
using System.Data.SqlClient;

using ZenteVex.SVCore;

namespace ZenteVex.Service
{	// ZenteVex.Service
	/// <remarks>
	/// Holds the connection and the optional transaction used for a series
	/// of operations on SVSERVICE rows.
	/// </remarks>
	public class SVServiceContext : IDisposable
	{	// SVServiceContext
		/// <summary>
		/// Fields are internal so SVService commands can share this connection and transaction.
		/// </summary>
		internal SqlConnection connection;
		internal SqlTransaction transaction;

		/// <summary>
		/// Constructs the context around an existing connection and transaction
		/// </summary>
		public SVServiceContext(SqlConnection theConnection, SqlTransaction theTransaction)
		{	// SVServiceContext
			connection = theConnection;
			transaction = theTransaction;
		}	// SVServiceContext

		/// <summary>
		/// Constructs the context and opens a new connection using the
		/// configured SQL connection string
		/// </summary>
		public SVServiceContext(IGlobalConfiguration theConfiguration)
		{	// SVServiceContext
			// The connection is opened under the database impersonation, and the impersonation
			// ends when this block ends.
			using (SVCoreUtility.GetDatabaseImpersonator(theConfiguration))
			{	// impersonate
				connection = new SqlConnection(theConfiguration.GetValue("SqlConnection"));
				connection.Open();
			}	// impersonate
		}	// SVServiceContext

		/// <summary>
		/// Starts a transaction if there is a connection and none is running yet
		/// </summary>
		public void BeginTransaction()
		{	// BeginTransaction
			// Calling this a second time does not start a nested transaction; the running one is
			// kept.
			if (connection != null && transaction == null)
			{
				transaction = connection.BeginTransaction();
			}
		}	// BeginTransaction

		/// <summary>
		/// Rolls back the current transaction, if any
		/// </summary>
		public void RollbackTransaction()
		{	// RollbackTransaction
			// The transaction is cleared afterwards, so calling BeginTransaction again starts a
			// new one.
			if (transaction != null)
			{
				transaction.Rollback();
				transaction = null;
			}
		}	// RollbackTransaction

		/// <summary>
		/// Commits the current transaction, if any
		/// </summary>
		public void CommitTransaction()
		{	// CommitTransaction
			if (transaction != null)
			{
				transaction.Commit();
				transaction = null;
			}
		}	// CommitTransaction

		/// <summary>
		/// Closes the connection and releases the connection and transaction
		/// </summary>
		public void Close()
		{	// Close
			if (connection != null)
			{
				connection.Close();
			}
			// Both references are cleared, so later Begin, Commit and Rollback calls do nothing.
			transaction = null;
			connection = null;
		}	// Close

		/// <summary>
		/// Closes the context
		/// </summary>
		public void Dispose()
		{	// Dispose
			// Dispose only closes, so a using block releases the connection whether or not a
			// transaction was committed.
			Close();
		}	// Dispose
	}	// SVServiceContext
}	// ZenteVex.Service
