using System.Data;
using System.Data.SQLite;
using Talberen.Athena.AthenaEngine.Component;

namespace Talberen.Athena.AthenaEngine.ShuttleQuery
{
	public class RunInfoLDB:RunInfo
	{
		public RunInfoLDB(DataTable pdtRunInfo)
		{
            MdtRunInfo = pdtRunInfo;
		}

		/// <summary>
		/// Always null here; callers must handle a missing run-time variable table.
		/// </summary>
		public override DataTable GetRunTimeVariableTable(string pstrAthenaQuery)
		{
		    return null;
		}

		/// <summary>
		/// An LDB query runs from its selections, not from SQL: the stored query text is used as it is.
		/// </summary>
		public override string GetAthenaSqlQuery()
		{
			return SqlQueryText;
		}

		public override string GetAthenaSqlQueryWithoutWhere()
		{
			string query = SqlQueryText;
			// Cuts at the first case-sensitive " WHERE ": "SELECT A FROM T WHERE B = 1" gives
			// "SELECT A FROM T"; text without it is returned unchanged.
			int whereClauseIndex = query.IndexOf(" WHERE ");
			return whereClauseIndex == -1 ? query : query.Substring(0, whereClauseIndex);
		}

		public override DataTable GetRunInfoTable()
		{
			return MdtRunInfo;
		}
	}
}
