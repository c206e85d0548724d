using System;
using System.Collections;
using System.Data;
using System.Text;

namespace ZenteVex.Admin.Operation
{
	/// <summary>
	/// Reads comma-separated text into a DataTable and writes a DataTable back as such text.
	/// Fields holding a comma, quote or line break are quoted, with quotes doubled.
	/// </summary>
	public class CsvParser
	{
		/// <summary>
		/// With theHeader the first row names the columns; otherwise they are Column1, Column2, ...
		/// </summary>
		public static DataTable Parse(string theCsv, bool theHeader)
		{
			DataTable table = new DataTable();
			ArrayList rows = ReadRows(theCsv);
			int first = 0;
			if (theHeader && rows.Count > 0)
			{
				foreach (string name in (ArrayList)rows[0])
				{
					table.Columns.Add(name.Trim());
				}
				first = 1;
			}
			for (int i = first; i < rows.Count; i++)
			{
				ArrayList fields = (ArrayList)rows[i];
				while (table.Columns.Count < fields.Count)
				{
					table.Columns.Add("Column" + (table.Columns.Count + 1));
				}
				DataRow row = table.NewRow();
				for (int j = 0; j < fields.Count; j++)
				{
					row[j] = fields[j];
				}
				table.Rows.Add(row);
			}
			return table;
		}

		/// <summary>
		/// The column names, then one line for each row.
		/// </summary>
		public static string ToCsv(DataTable theTable)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < theTable.Columns.Count; i++)
			{
				if (i > 0) sb.Append(',');
				sb.Append(Quote(theTable.Columns[i].ColumnName));
			}
			sb.Append("\r\n");
			foreach (DataRow row in theTable.Rows)
			{
				for (int i = 0; i < theTable.Columns.Count; i++)
				{
					if (i > 0) sb.Append(',');
					sb.Append(Quote(Convert.ToString(row[i])));
				}
				sb.Append("\r\n");
			}
			return sb.ToString();
		}

		private static string Quote(string theValue)
		{
			if (theValue.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) < 0)
			{
				return theValue;
			}
			return "\"" + theValue.Replace("\"", "\"\"") + "\"";
		}

		/// <summary>
		/// Splits the text into rows of fields; blank lines are skipped.
		/// </summary>
		private static ArrayList ReadRows(string theCsv)
		{
			ArrayList rows = new ArrayList();
			ArrayList fields = new ArrayList();
			StringBuilder field = new StringBuilder();
			bool quoted = false;
			bool any = false;
			for (int i = 0; i < theCsv.Length; i++)
			{
				char c = theCsv[i];
				if (quoted)
				{
					if (c == '"' && i + 1 < theCsv.Length && theCsv[i + 1] == '"')
					{
						field.Append('"');
						i++;
					}
					else if (c == '"')
					{
						quoted = false;
					}
					else
					{
						field.Append(c);
					}
				}
				else if (c == '"')
				{
					quoted = true;
					any = true;
				}
				else if (c == ',')
				{
					fields.Add(field.ToString());
					field.Length = 0;
					any = true;
				}
				else if (c == '\r' || c == '\n')
				{
					if (c == '\r' && i + 1 < theCsv.Length && theCsv[i + 1] == '\n') i++;
					if (any || field.Length > 0)
					{
						fields.Add(field.ToString());
						rows.Add(fields);
					}
					fields = new ArrayList();
					field.Length = 0;
					any = false;
				}
				else
				{
					field.Append(c);
					any = true;
				}
			}
			if (any || field.Length > 0)
			{
				fields.Add(field.ToString());
				rows.Add(fields);
			}
			return rows;
		}
	}
}
