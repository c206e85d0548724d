/*
 * Reads workflow job records for a SharePoint web application through stored procedures and shapes
 * them for the admin pages: a paged listing, a CSV export, the job types and the job status names.
 * Each query first resolves the web application from the server argument and passes its ID to the
 * SQL helper. When the web application cannot be resolved, the methods return null or an empty
 * export. Period codes are turned into a start date string before they are sent. Status changes go
 * through a service manager instead of SQL.
 */
using Microsoft.SharePoint.Administration;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

using RaltaFen.DataAccessLayer;

namespace WFAdminWeb.Models
{
    public class Job
    {
        public const string ALL = "all";

        /// <summary>
        /// Always returns the path of a new temporary file. If the web application or data set is
        /// missing, the file stays empty; otherwise it holds the first table of the export
        /// procedure as CSV. Nothing here deletes the file.
        /// </summary>
        public static string ExportedTable(string server, string period, string type, string status)
        {
            string path = System.IO.Path.GetTempFileName();

            SPWebApplication app = SharePointClient.GetWebApplication(server);

            if (app != null)
            {
                List<SqlParameter> prms = new List<SqlParameter>();
                SqlParameter prm = new SqlParameter("@period", System.Data.SqlDbType.VarChar);
                // Known codes become a start date counted back from now, as an eight-digit
                // yyyyMMdd string: 1w is seven days, 1m one month, 3m three months and 1y one
                // year. Codes match in any letter case. Any other value is sent exactly as given.
                // period must not be null, because ToLower is called on it.
                switch (period.ToLower())
                {
                    case "1w":
                        prm.Value = DateTime.Now.AddDays(-7).ToString("yyyyMMdd");
                        break;
                    case "1m":
                        prm.Value = DateTime.Now.AddMonths(-1).ToString("yyyyMMdd");
                        break;
                    case "3m":
                        prm.Value = DateTime.Now.AddMonths(-3).ToString("yyyyMMdd");
                        break;
                    case "1y":
                        prm.Value = DateTime.Now.AddYears(-1).ToString("yyyyMMdd");
                        break;
                    default:
                        prm.Value = period;
                        break;
                }
                prms.Add(prm);

                prm = new SqlParameter("@type", System.Data.SqlDbType.VarChar);
                prm.Value = type;
                prms.Add(prm);

                prm = new SqlParameter("@status", System.Data.SqlDbType.VarChar);
                prm.Value = status;
                prms.Add(prm);

                DataSet ds = WFAdminSQLHelper.ExecuteFill(app.Id.ToString(), "[ws_GetJobsToExport]", System.Data.CommandType.StoredProcedure, prms.ToArray());
                if (ds != null)
                {
                    DataTable dt = ds.Tables[0];
                    dt.ToCSV(path);
                }
            }

            return path;
        }

        /// <summary>
        /// Returns null when the web application or data set is missing. Otherwise it returns an
        /// anonymous object with RecordCount, PageCount and, if the second table exists, Entries.
        /// The procedure must return the total count in its first table and the page rows in its
        /// second.
        /// </summary>
        public static object GetJobs(string server, string period, string type, string status, int pagesize, int pagenumber, string orderBy, string ascDesc)
        {
            object jobs = null;

            SPWebApplication app = SharePointClient.GetWebApplication(server);

            if (app != null)
            {
                List<SqlParameter> prms = new List<SqlParameter>();
                SqlParameter prm = new SqlParameter("@period", System.Data.SqlDbType.VarChar);
                switch (period.ToLower())
                {
                    case "1w":
                        prm.Value = DateTime.Now.AddDays(-7).ToString("yyyyMMdd");
                        break;
                    case "1m":
                        prm.Value = DateTime.Now.AddMonths(-1).ToString("yyyyMMdd");
                        break;
                    case "3m":
                        prm.Value = DateTime.Now.AddMonths(-3).ToString("yyyyMMdd");
                        break;
                    case "1y":
                        prm.Value = DateTime.Now.AddYears(-1).ToString("yyyyMMdd");
                        break;
                    default:
                        prm.Value = period;
                        break;
                }
                prms.Add(prm);

                prm = new SqlParameter("@type", System.Data.SqlDbType.VarChar);
                prm.Value = type;
                prms.Add(prm);

                prm = new SqlParameter("@status", System.Data.SqlDbType.VarChar);
                prm.Value = status;
                prms.Add(prm);

                prm = new SqlParameter("@pagesize", System.Data.SqlDbType.Int);
                prm.Value = pagesize;
                prms.Add(prm);

                prm = new SqlParameter("@pagenumber", System.Data.SqlDbType.Int);
                prm.Value = pagenumber;
                prms.Add(prm);

                prm = new SqlParameter("@orderby", System.Data.SqlDbType.VarChar);
                prm.Value = orderBy;
                prms.Add(prm);

                prm = new SqlParameter("@ascdesc", System.Data.SqlDbType.VarChar);
                prm.Value = ascDesc;
                prms.Add(prm);

                DataSet ds = WFAdminSQLHelper.ExecuteFill(app.Id.ToString(), "[ws_GetJobs]", System.Data.CommandType.StoredProcedure, prms.ToArray());
                if (ds != null)
                {
                    DataTable recordCountTable = ds.Tables[0];
                    int count = 0;
                    int pageCount = 0;
                    if (recordCountTable != null && recordCountTable.Rows.Count > 0)
                    {
                        count = Convert.ToInt32(recordCountTable.Rows[0]["RecordCount"]);
                        int temp = 0;
                        // The page count rounds up. For 25 records at page size 10, 25 % 10 = 5,
                        // so the result is 2 + 1 = 3 pages, while 20 records gives exactly 2. A
                        // page size of zero or less leaves the count at 0 instead of dividing by
                        // zero.
                        if (pagesize > 0)
                        {
                            temp = count % pagesize;
                            if (temp == 0)
                            {
                                pageCount = count / pagesize;
                            }
                            else
                            {
                                pageCount = (count / pagesize) + 1;
                            }
                        }
                    }

                    DataTable jobTable = ds.Tables[1];
                    if (jobTable != null)
                    {
                        // Rows are projected lazily, so the query runs only when the result is
                        // enumerated. Dates use the DateTimeFormat app setting or the fallback
                        // pattern. A null completion date becomes an empty string, but StartDate
                        // must hold a value, because it is converted with no null check.
                        var result = from d in jobTable.AsEnumerable()
                                     let _id = d["ID"]
                                     let jobType = d["Type"]
                                     let name = d["ClassName"]
                                     let jobStatus = d["Status"]
                                     let statusString = d["StatusString"]
                                     let startDate = Convert.ToDateTime(d["StartDate"]).ToString(ConfigurationManager.AppSettings["DateTimeFormat"] ?? "yyyy-MM-dd HH:mm:ss")
                                     let completeDate =
                                     (d["CompletionDate"] == DBNull.Value) ?
                                     string.Empty :
                                     Convert.ToDateTime(d["CompletionDate"]).ToString(ConfigurationManager.AppSettings["DateTimeFormat"] ?? "yyyy-MM-dd HH:mm:ss")
                                     select new { ID = _id, Type = jobType, ClassName = name, Status = jobStatus, StatusString = statusString, StartDate = startDate, CompleteDate = completeDate, ReferenceKey = d["ReferenceKey"], Owner = d["Owner"]};

                        jobs = new { RecordCount = count, PageCount = pageCount, Entries = result };
                    }
                    else
                    {
                        jobs = new { RecordCount = count, PageCount = pageCount };
                    }
                }
            }

            return jobs;
        }

        /// <summary>
        /// Enum.GetNames and Enum.GetValues both order members by value, so index i pairs each name
        /// with its own number. The dictionary maps every JobStatus name to its integer.
        /// </summary>
        public static Dictionary<string, int> GetJobStatuses()
        {
            Dictionary<string, int> dict = new Dictionary<string, int>();

            string[] names = Enum.GetNames(typeof(JobStatus));
            JobStatus[] values = (JobStatus[])Enum.GetValues(typeof(JobStatus));
            for (int i = 0; i < names.Length; i++)
            {
                dict.Add(names[i], (int)values[i]);
            }

            return dict;
        }

        public static List<string> GetJobTypes(string server)
        {
            // Stays null when the web application is not found; an empty list means the procedure
            // returned no types.
            List<string> types = null;

            SPWebApplication app = SharePointClient.GetWebApplication(server);

            if (app != null)
            {
                types = new List<string>();

                DataSet ds = WFAdminSQLHelper.ExecuteFill(app.Id.ToString(), "[ws_GetJobTypes]", System.Data.CommandType.StoredProcedure, null);
                if (ds != null)
                {
                    DataTable dt = ds.Tables[0];
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        types = new List<string>();
                        // Each Type column value is converted to a string and added in row order,
                        // and duplicates are kept as returned.
                        var result = from d in dt.AsEnumerable()
                                     let type = d["Type"].ToString()
                                     select new { Type = type };
                        foreach (var item in result)
                        {
                            types.Add(item.Type);
                        }
                    }
                }
            }

            return types;
        }

        /// <summary>
        /// Passes the status change to a ServiceManager built for the server, with the job ID sent
        /// as its decimal string.
        /// </summary>
        public static void UpdateEntry(string server, long id, int status)
        {
            ServiceManager mgr = new ServiceManager(server);
            mgr.ChangeStatus(id.ToString(), status);
        }
    }
}
