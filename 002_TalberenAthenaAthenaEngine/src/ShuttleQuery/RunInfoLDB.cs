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

		public override DataTable GetRunTimeVariableTable(string pstrAthenaQuery)
		{
		    return null;
		}

		public override DataTable GetRunInfoTable()
		{
			return MdtRunInfo;
		}
	}
}
