/*
 * Replaces the contents of the SV and WF tables with the rows held in an SVProcessDump file.
 * Execute loads the file, empties each listed table in reverse list order, then walks the list
 * forwards. For each table, ProcessTable extracts the embedded table XML and WriteRow turns each
 * row element into one parameterized insert. While USE_TRANSACTION is set, all deletes and inserts
 * share the context's transaction, so a failure rolls back to the previous contents.
 */
namespace ZenteVex.Admin.Operation {
	using System;
	using System.IO;
	using System.Xml;
	using System.Data;
	using System.Data.SqlClient;
	using System.Globalization;

	using Microsoft.SharePoint;

	using ZenteVex.SVCore;
	using ZenteVex.SharePoint.Impl;
	using ZenteVex.WorkFlow;
	using ZenteVex.SharePoint;

	public class OperationLoadProcessImpl : OperationCommon, IOperation {
	
		/// <summary>
		/// Insert order; deletion uses the reverse. Each name is also the element name looked up in
		/// the dump and is concatenated into SQL.
		/// </summary>
		private static String[] TABLES = new String[] {
			"SVEvent",
			"SVItemProperty",
			"WFProcDef",
			"WFActDef",
			"WFActorGroup",
			"WFProcess",
			"WFAssignment",
			"WFDelegation",
			"WFPerformer",
			"WFPerformerDef",
			"WFTransDef"
		};
		
		/// <summary>
		/// Index-aligned with TABLES: false only for WFPerformer and WFPerformerDef, whose inserts
		/// run without IDENTITY_INSERT.
		/// </summary>
		private static bool[] SET_IDENTITY = new bool[] {
			true,
			true,
			true,
			true,
			true,
			true,
			true,
			true,
			false,
			false,
			true
		};
		
		/// <summary>
		/// When false, commands run outside any transaction and nothing is committed or rolled
		/// back.
		/// </summary>
		private static bool USE_TRANSACTION = true;
		
		private SVConfigurationContext configurationContext;
		private String file;

		public OperationLoadProcessImpl(SVConfigurationContext theConfigurationContext, String theFile) {
			this.configurationContext = theConfigurationContext;
			this.file = theFile;
		}
		
		private void ClearTable(WFContext theContext, String theTableName) {
            SqlConnection dbConnection = theContext.getConn();
			SqlCommand command = new SqlCommand();
			command.Connection = dbConnection;
			command.CommandType = CommandType.Text;	
			if (USE_TRANSACTION) {
				command.Transaction = theContext.getTransaction();
			}
			
			// Removes every row of the table, not only the rows of one process.
			command.CommandText = "delete from " + theTableName;
			command.ExecuteNonQuery();
		}
		
		private void WriteRow(WFContext theContext, String theTableName, XmlNode theXmlNode, bool theSetIdentityInsert) {
            SqlConnection dbConnection = theContext.getConn();
			SqlCommand command = new SqlCommand();
			command.Connection = dbConnection;
			command.CommandType = CommandType.Text;	
			if (USE_TRANSACTION) {
				command.Transaction = theContext.getTransaction();
			}
			
			StringWriter stringWriter = new StringWriter();
			stringWriter.Write("insert into ");
			stringWriter.Write(theTableName);
			stringWriter.Write("(");
			
			// Set after the first emitted item, so commas go only between items.
			bool first = false;
			
			foreach (XmlNode node in theXmlNode.ChildNodes) {
				// Elements named timestamp in any letter case are skipped the same way in all
				// three loops, which keeps column and parameter positions aligned.
				if (node.Name.ToLower() != "timestamp") {
					if (first) {
						stringWriter.Write(",");
					}
					
					stringWriter.Write(QuoteIdentifier(node.Name));
					first = true;
				}
			}
			
			stringWriter.Write(") values (");
			first = false;
			int parameterIndex = 0;
			
			foreach (XmlNode node in theXmlNode.ChildNodes) {
				if (node.Name.ToLower() != "timestamp") {
					if (first) {
						stringWriter.Write(",");
					}
					
					stringWriter.Write("@p");
					stringWriter.Write(parameterIndex);
					parameterIndex++;
					first = true;
				}
			}
			
			stringWriter.Write(")");
			stringWriter.Close();
			
			if (theSetIdentityInsert) {
				// Lets the dumped identity values be inserted unchanged, then switches the setting
				// off again in the same batch.
				command.CommandText = "SET IDENTITY_INSERT " + theTableName + " ON;" + stringWriter.ToString() + ";SET IDENTITY_INSERT " + theTableName + " OFF;";
			}
			else {
				command.CommandText = stringWriter.ToString();
			}
			
			DateTime d;
			parameterIndex = 0;

			foreach (XmlNode node in theXmlNode.ChildNodes) {
				if (node.Name.ToLower() != "timestamp") {
					String parameterName = "@p" + parameterIndex;
					parameterIndex++;
					// Only text in the XML round-trip date form is sent as a DateTime; other
					// values are sent as text.
					if (DateTime.TryParseExact(node.InnerText, "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d)) {
						command.Parameters.AddWithValue(parameterName, d);
					}
					else {
						// Every other value is sent as a string and left to the server to convert
						// to the column type. Columns absent from the element, such as those
						// dumped as null, receive their defaults.
						command.Parameters.AddWithValue(parameterName, node.InnerText);
					}
				}
			}
			
			int count = command.ExecuteNonQuery();
			// A row that inserts nothing aborts the whole load through the catch in Execute.
			if (count < 1) {
				throw new Exception("Update count was wrong.");
			}
		}
		
		private static String QuoteIdentifier(String theName) {
			// Brackets the name and doubles any closing bracket, so a]b becomes [a]]b].
			return "[" + theName.Replace("]", "]]") + "]";
		}
		
		private void ProcessTable(WFContext theContext, String theTableName, XmlDocument theXmlDocument, bool theSetIdentityInsert) {
			XmlNode xmlNode = theXmlDocument.SelectSingleNode(@"/SVProcessDump/" + theTableName);
			// InnerText undoes the escaping applied when the table XML was written as text; if the
			// element is missing, this line throws.
			string xml = xmlNode.InnerText;
			
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(xml);
			
			// Each Table element is one row; an empty table yields no inserts.
			XmlNodeList nodeList = doc.SelectNodes(@"/NewDataSet/Table");
			
			for (int i = 0, n = nodeList.Count; i < n; i++) {
				XmlNode node = nodeList[i];
				WriteRow(theContext, theTableName, node, theSetIdentityInsert);
			}
		}

		public void Execute() {
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			// The file is read before a context is opened, so a load error escapes Execute without
			// touching the database.
			doc.Load(file);

			using (ContextWrapper cw = SharePoint.Impl.SVUtility.GetContextWrapper(configurationContext)) {
				WFContext context = cw.GetContext();
				
				if (USE_TRANSACTION) {
					context.beginTransaction();
				}
				
				try {
					/////////////////////////////
					//	Remove tables
					/////////////////////////////
					
					for (int i = 0, n = TABLES.Length; i < n; i++) {
						// Deletes from WFTransDef first and SVEvent last.
						ClearTable(context, TABLES[TABLES.Length - i - 1]);
					}
				
					// Spin through tables
					for (int i = 0, n = TABLES.Length; i < n; i++) {
						ProcessTable(context, TABLES[i], doc, SET_IDENTITY[i]);
					}
					
					if (USE_TRANSACTION) {
						context.commitTransaction();
					}
				}
				catch (Exception exception) {
					Console.WriteLine(exception.ToString());
					if (USE_TRANSACTION) {
						context.rollBackTransaction();
					}
				}
			}
		}
	}
}
