/*
 * Adds extension methods that turn data into text: readable dumps of a DataTable and of several
 * dictionary types, and CSV from a DataTable either written to a file or returned as a string. The
 * CSV methods share one cell rule, wrapping a value in double quotes and doubling its inner quotes
 * when it contains a quote or a comma. The string-returning CSV overloads can restrict output to
 * chosen columns, and the map overload also renames them, which is how the process export builds
 * its file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data;
using Microsoft.SharePoint;

namespace WFAdminWeb.Models
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Because an instance method always wins over an extension method with the same signature,
        /// table.ToString() calls DataTable's own ToString; this dump, like the dictionary ones
        /// below, runs only when called as ExtensionMethods.ToString(table).
        /// </summary>
        public static string ToString(this DataTable theTable)
        {
            string returnString = String.Empty;
            if (theTable != null)
            {
                StringBuilder sb = new StringBuilder();
                foreach (DataColumn dc in theTable.Columns)
                {
                    // Every column name and every cell is followed by six spaces, so each line
                    // ends with trailing padding rather than aligned columns.
                    sb.Append(dc.ColumnName + "      ");
                }
                sb.AppendLine();
                foreach (DataRow dr in theTable.Rows)
                {
                    foreach (DataColumn dc in theTable.Columns)
                    {
                        sb.Append(dr[dc.ColumnName].ToString() + "      ");
                    }
                    sb.AppendLine();
                }
                returnString = sb.ToString();
            }
            return returnString;
        }

        public static string ToString(this Dictionary<String, String> theDictionary)
        {
            String returnString = String.Empty;
            if (theDictionary != null)
            {
                var sb = new StringBuilder();
                foreach (var oPair in theDictionary)
                {
                    sb.AppendLine(string.Format("Key: {0}, Value: {1}", oPair.Key, oPair.Value));
                }
                returnString = sb.ToString();
            }
            return returnString;
        }

        public static string ToString(this Dictionary<String, int> theDictionary)
        {
            String returnString = String.Empty;
            if (theDictionary != null)
            {
                var sb = new StringBuilder();
                foreach (var oPair in theDictionary)
                {
                    sb.AppendLine(string.Format("Key: {0}, Value: {1}", oPair.Key, oPair.Value));
                }
                returnString = sb.ToString();
            }
            return returnString;
        }

        public static string ToString(this Dictionary<String, SPWeb> theDictionary)
        {
            String returnString = String.Empty;
            if (theDictionary != null)
            {
                var sb = new StringBuilder();
                foreach (var oPair in theDictionary)
                {
                    // Each SPWeb value is shown by its Url and ID; a null value in the dictionary
                    // throws NullReferenceException.
                    sb.AppendLine(string.Format("Key: {0}, Value: {1}", oPair.Key, oPair.Value.Url + ", GUID: " + oPair.Value.ID));
                }
                returnString = sb.ToString();
            }
            return returnString;
        }

        public static void ToCSV(this System.Data.DataTable dtDataTable, String strFilePath)
        {
            // The second argument false makes StreamWriter overwrite an existing file instead of
            // appending to it.
            StreamWriter sw = new StreamWriter(strFilePath, false);
            //headers  
            //To avoid date conversion
            sw.Write("'");
            for (int i = 0; i < dtDataTable.Columns.Count; i++)
            {
                sw.Write(dtDataTable.Columns[i]);
                if (i < dtDataTable.Columns.Count - 1)
                {
                    sw.Write(",");
                }
            }
            sw.Write(sw.NewLine);
            foreach (DataRow dr in dtDataTable.Rows)
            {
                for (int i = 0; i < dtDataTable.Columns.Count; i++)
                {
                    // A DBNull cell writes nothing, leaving an empty field between its commas.
                    if (!Convert.IsDBNull(dr[i]))
                    {
                        string value = dr[i].ToString();
                        if (value.IndexOfAny(new char[] { '"', ',' }) != -1)
                        {
                            // E.g. the value 5,"A" is written as "5,""A"""; values without a quote
                            // or comma are written as they are.
                            value = String.Format("\"{0}\"", value.Replace("\"", "\"\""));
                            sw.Write(value);
                        }
                        else
                            sw.Write(dr[i].ToString());
                    }
                    // The comma is written after every column but the last, whether or not the
                    // cell had a value, so each row keeps the same field count.
                    if (i < dtDataTable.Columns.Count - 1)
                    {
                        sw.Write(",");
                    }
                }
                sw.Write(sw.NewLine);
            }
            sw.Close();
        }

        public static String ToCSV(this DataTable table, params string[] includeOnlyColumns)
        {
            var builder = new StringBuilder();
            int columnIndex = 0;
            // With a non-empty list, allowedColumns counts only the table columns named in it, so
            // names not present in the table are ignored; an empty list keeps every column.
            int allowedColumns = includeOnlyColumns.Length > 0 ? table.Columns.Cast<DataColumn>().Count(c => includeOnlyColumns.Contains(c.ColumnName)) : table.Columns.Count;

            for (int col = 0; col < table.Columns.Count; col++)
            {
                if (includeOnlyColumns.Length <= 0 || (includeOnlyColumns.Contains(table.Columns[col].ColumnName)))
                {
                    builder.Append(table.Columns[col].ColumnName);
                    // columnIndex counts included columns only; the one equal to allowedColumns -
                    // 1 gets a newline and every other a comma, e.g. three included columns give
                    // "a,b,c\n".
                    builder.Append(columnIndex++ == allowedColumns - 1 ? "\n" : ",");
                }
            }

            foreach (DataRow row in table.Rows)
            {
                // Reset per row so the newline again falls after the last included column.
                columnIndex = 0;
                for (int col = 0; col < table.Columns.Count; col++)
                {
                    if (includeOnlyColumns.Length <= 0 || (includeOnlyColumns.Contains(table.Columns[col].ColumnName)))
                    {
                        string cellText = String.Empty;

                        cellText = row[col].ToString();

                        if (cellText.IndexOfAny(new char[] { '"', ',' }) != -1)
                        {
                            cellText = String.Format("\"{0}\"", cellText.Replace("\"", "\"\""));
                        }

                        builder.Append(cellText);
                        builder.Append(columnIndex++ == allowedColumns - 1 ? "\n" : ",");
                    }
                }
            }

            return builder.ToString();
        }

        public static String ToCSV(this DataTable table, Dictionary<String, String> oColumnMap)
        {
            var builder = new StringBuilder();
            int columnIndex = 0;
            // An empty map keeps all columns under their own names; otherwise only columns whose
            // names are keys are kept, in the table's column order.
            int allowedColumns = oColumnMap.Count > 0 ? table.Columns.Cast<DataColumn>().Count(c => oColumnMap.ContainsKey(c.ColumnName)) : table.Columns.Count;

            for (int col = 0; col < table.Columns.Count; col++)
            {
                if (oColumnMap.Count <= 0 || (oColumnMap.ContainsKey(table.Columns[col].ColumnName)))
                {
                    // Header text is the mapped value, e.g. ProcessStatus is written as Status.
                    builder.Append(oColumnMap.Count > 0 ? oColumnMap[table.Columns[col].ColumnName] : table.Columns[col].ColumnName);
                    builder.Append(columnIndex++ == allowedColumns - 1 ? "\n" : ",");
                }
            }

            foreach (DataRow row in table.Rows)
            {
                columnIndex = 0;
                for (int col = 0; col < table.Columns.Count; col++)
                {
                    if (oColumnMap.Count <= 0 || (oColumnMap.ContainsKey(table.Columns[col].ColumnName)))
                    {
                        // Rows use the same quoting as the other overloads; DBNull cells become
                        // empty text through ToString.
                        string cellText = row[col].ToString();
                        if (cellText.IndexOfAny(new char[] { '"', ',' }) != -1)
                        {
                            cellText = String.Format("\"{0}\"", cellText.Replace("\"", "\"\""));
                        }

                        builder.Append(cellText);
                        builder.Append(columnIndex++ == allowedColumns - 1 ? "\n" : ",");
                    }
                }
            }
            return builder.ToString();
        }
    }
}
