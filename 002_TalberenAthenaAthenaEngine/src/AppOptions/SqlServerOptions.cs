/*
 * Keeps a table of SQL server addresses, each row holding an address and a default flag, and lets
 * callers add and remove addresses and pick one as the default. Every member works on the same
 * table reference passed to the constructor or the setter, so changes appear in the caller's
 * table. Address lookups build DataTable.Select filter strings from the given text.
 */
using System ;
using System.Data ;
using Talberen.Athena.AthenaEngine.Resource;

namespace Talberen.Athena.AthenaEngine.AppOptions
{
	public class SqlServerOptions
	{
		private DataTable mdtSqlServerOptions ;		
		private DataTable _sqlSrvrList ;

		#region Constructor

		public SqlServerOptions(DataTable pdtSqlServerOptions)
		{
			mdtSqlServerOptions = pdtSqlServerOptions;
		}

		#endregion

    #region Properties

    public DataTable SqlSrvrList
		{
			get 
			{				
				// The backing field is reassigned from the table on every read, so the getter
				// returns whatever the constructor or setter last stored.
				_sqlSrvrList = mdtSqlServerOptions;
				return _sqlSrvrList;
			}
			set
			{
				_sqlSrvrList = mdtSqlServerOptions = value;
			}
		}

    public string DefaultSqlAdd
    {
      get
      {
        return this.GetDefaultSqlAdd();
      }
      set
      {
        this.SetDefaultSqlAdd(value);
      }
    }

    #endregion

    #region Methods

    public void AddNewAddress(string pstrNewAdd)
    {
      // A row is added only when no existing address equals this exact text; new rows start as
      // non-default.
      DataRow[] drows = mdtSqlServerOptions.Select( SqlServerTableFields.SqlServerAdd.ToString() + " = '" + EscapeFilterValue(pstrNewAdd) + "'") ;		
      if (drows.Length == 0)
      {
        DataRow dr = mdtSqlServerOptions.NewRow();
        dr[SqlServerTableFields.SqlServerAdd.ToString()] = pstrNewAdd.Trim() ;
        dr[SqlServerTableFields.IsDefault.ToString()] = false ;
        mdtSqlServerOptions.Rows.Add( dr );
      }
      else
      {
        throw new AppOptionsException(AthenaEngineResource.APO_IDM_sqlAddExists);
      }
    }

		public void DeleteSrvrAddress(string pstrAddress)
		{
			DataRow[] drows = mdtSqlServerOptions.Select( SqlServerTableFields.SqlServerAdd.ToString() + " = '" + EscapeFilterValue(pstrAddress) + "'") ;		
			if (drows.Length > 0)
			{
				// Only the first matching row is removed, and an unknown address does nothing.
				mdtSqlServerOptions.Rows.Remove(drows[0]) ;
			}
		}

		private static string EscapeFilterValue(string pstrValue)
		{
			// Doubling single quotes keeps the filter literal closed, so a'b becomes 'a''b' inside
			// the filter.
			return pstrValue == null ? null : pstrValue.Replace("'", "''");
		}

		private string GetDefaultSqlAdd()
		{
			if (mdtSqlServerOptions != null && mdtSqlServerOptions.Rows.Count > 0)
			{
				// When several rows are flagged, the first is returned; a null table, an empty
				// table or no flagged row gives an empty string.
				DataRow[] drows = mdtSqlServerOptions.Select(SqlServerTableFields.IsDefault.ToString() + " = true");

				if (drows.Length > 0)
					return drows[0][SqlServerTableFields.SqlServerAdd.ToString()].ToString();
				return string.Empty;
			}

			return string.Empty;
		}

		private void SetDefaultSqlAdd(string pstrDefaultAdd)
		{
			if (mdtSqlServerOptions != null && mdtSqlServerOptions.Rows.Count > 0)
			{
				foreach(DataRow dr in mdtSqlServerOptions.Rows)
				{
					// Stored addresses are trimmed but the argument is not. Every non-matching row
					// is cleared, so a value that matches no row leaves no default.
					if (dr[SqlServerTableFields.SqlServerAdd.ToString()].ToString().Trim() == pstrDefaultAdd)
					{
						dr[SqlServerTableFields.IsDefault.ToString()] = true ;
					}
					else
					{
						dr[SqlServerTableFields.IsDefault.ToString()] = false ;
					}
				}
			}
		}

    #endregion
  }
}
