/*
 * Appends rows to a DataTable that must already have HostName, Company, Processes, Expiration,
 * Environment, Status and Key columns. Each overload fills the row, adds it to the table and
 * returns it. One overload makes a blank "Not Activated" entry for a host. The other copies a
 * key/value set and derives Status from its expiration date.
 */
using System;
using System.Collections.Generic;
using System.Data;
using RaltaFen.DataAccessLayer;

namespace WFAdminWeb.Models
{
    public static class DataTableExtension
    {
        public static DataRow NewRow(this DataTable oTable, string strHostName)
        {
            DataRow oRow = oTable.NewRow();
            oRow["HostName"] = strHostName;
            oRow["Company"] = string.Empty;
            oRow["Processes"] = string.Empty;
            oRow["Expiration"] = string.Empty;
            oRow["Environment"] = string.Empty;
            oRow["Status"] = "Not Activated";
            oRow["Key"] = string.Empty;

            oTable.Rows.Add(oRow);

            return oRow;
        }

        public static DataRow NewRow(this DataTable oTable, Dictionary<string, string> oHostInfoKeyValues)
        {
            string strExpirationDate = oHostInfoKeyValues["Expiration"];
            // Convert.ToDateTime parses with the current culture. It throws FormatException on an
            // unparsable value before any row is created.
            DateTime dtExpirationDate = Convert.ToDateTime(strExpirationDate);

            DataRow oRow = oTable.NewRow();
            oRow["HostName"] = oHostInfoKeyValues["HostName"].ToUpper();
            oRow["Company"] = oHostInfoKeyValues["Company"];
            oRow["Processes"] = oHostInfoKeyValues["Processes"];
            oRow["Expiration"] = strExpirationDate;
            oRow["Environment"] = oHostInfoKeyValues["Environment"];
            oRow["Status"] = GetLicenseStatus(dtExpirationDate);
            oRow["Key"] = oHostInfoKeyValues["Key"];

            oTable.Rows.Add(oRow);

            return oRow;
        }

        private static string GetLicenseStatus(DateTime oExpirationDate)
        {
            // The test is strictly later, so a value equal to Now still counts as Activated. A
            // date-only expiration parses to midnight, so it turns Expired as soon as that day
            // begins.
            if (DateTime.Now > oExpirationDate)
            {
                return "Expired";
            }

            return "Activated";
        }
    }
}
