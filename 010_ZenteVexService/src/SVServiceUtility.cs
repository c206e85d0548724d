/*
 * Static helpers that read, write and delete rows in the SVPG and SVSERVICE tables through
 * SqlClient commands. Each method runs its command on the connection and transaction it is given.
 * Only the context overload of InsertServiceEntry can start, commit and roll back a transaction of
 * its own. InsertPhaseGateEntry pulls Title, Description, Site and StartDate out of the XML text
 * and stores them in columns next to the full XML.
 */
using System;
using System.Linq;
using System.Data.SqlClient;


namespace ZenteVex.Service
{
    /// <summary>
    /// Holds no state, so calls share nothing but the connection and transaction passed in.
    /// </summary>
    public class SVServiceUtility
    {

        /// <summary>
        /// Deletes every row whose ID matches; the affected-row count is ignored, so an unknown ID
        /// completes without error.
        /// </summary>
        public static void DeletePhaseGateEntry(SqlConnection theConnection, SqlTransaction theTransaction, long theId)
        {
            string commandText = "DELETE FROM SVPG WHERE ID = @ID";
            SqlCommand deleteCommand = new SqlCommand(commandText, theConnection);
            // The transaction must be set while the connection has a pending local transaction,
            // because SqlClient refuses to execute the command otherwise; null is accepted when no
            // transaction is open.
            deleteCommand.Transaction = theTransaction;
            deleteCommand.Parameters.Add("@ID", theId);
            deleteCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns an empty table, not null, when no row has the given ID.
        /// </summary>
        public static System.Data.DataTable GetPhaseGateEntry(SqlConnection theConnection, SqlTransaction theTransaction, long theId)
        {
            string commandText = "SELECT * FROM SVPG WHERE ID = @ID";
            SqlCommand selectCommand = new SqlCommand(commandText, theConnection);
            selectCommand.Transaction = theTransaction;
            selectCommand.Parameters.Add("@ID", theId);
            SqlDataAdapter fDataAdapter = new SqlDataAdapter(selectCommand);
            System.Data.DataSet fDataSet = new System.Data.DataSet();
            // Fill opens a closed connection for the call and closes it again, but leaves an
            // already open connection open.
            fDataAdapter.Fill(fDataSet);
            // The SELECT always yields exactly one result set, so Tables[0] exists even with zero
            // rows.
            return fDataSet.Tables[0];
        }

        public static System.Data.DataTable GetPhaseGateEntries(SqlConnection theConnection, SqlTransaction theTransaction)
        {
            // Rows come newest first by CreationDate.
            string commandText = "SELECT * FROM SVPG ORDER BY CreationDate DESC";
            SqlCommand selectCommand = new SqlCommand(commandText, theConnection);
            selectCommand.Transaction = theTransaction;
            SqlDataAdapter fDataAdapter = new SqlDataAdapter(selectCommand);
            System.Data.DataSet fDataSet = new System.Data.DataSet();
            fDataAdapter.Fill(fDataSet);
            return fDataSet.Tables[0];
        }

        /// <summary>
        /// Each missing element leaves its column as an empty string rather than NULL. Malformed
        /// XML makes LoadXml throw before anything is inserted.
        /// </summary>
        public static void InsertPhaseGateEntry(SqlConnection theConnection, SqlTransaction theTransaction, string theXml)
        {

            //
            // Extract Title and Description from the xml schedule if there is one and insert it into the Database
            //
            System.Xml.XmlDocument fXmlDocument = new System.Xml.XmlDocument();
            // With no resolver, external resources that the document refers to are not fetched
            // while it loads.
            fXmlDocument.XmlResolver = null;
            fXmlDocument.LoadXml(theXml);

            // The paths are absolute, so a root element with another name leaves Title,
            // Description, Site and StartDate all at their defaults. Only the first matching node
            // is read.
            System.Xml.XmlNode fNode = fXmlDocument.SelectSingleNode("/PhaseGateCreateExecutor/Title");
            string fPhaseName = "";
            if (fNode != null)
            {
                fPhaseName = fNode.InnerText;
            }

            fNode = fXmlDocument.SelectSingleNode("/PhaseGateCreateExecutor/Description");
            string fPhaseDescription = "";
            if (fNode != null)
            {
                fPhaseDescription = fNode.InnerText;
            }

            fNode = fXmlDocument.SelectSingleNode("/PhaseGateCreateExecutor/Site");
            string fSite = "";
            if (fNode != null)
            {
                fSite = fNode.InnerText;
            }

            // A missing StartDate element is stored as the earliest SQL datetime value. DateTime.Parse follows
            // the current culture and throws on text it cannot read, which aborts the insert.
            DateTime fStartDate = System.Data.SqlTypes.SqlDateTime.MinValue.Value;
            fNode = fXmlDocument.SelectSingleNode("/PhaseGateCreateExecutor/StartDate");
            if (fNode != null)
            {
                fStartDate = DateTime.Parse(fNode.InnerText);
            }

            string commandText = "INSERT INTO SVPG (Name, Description, Site, CreationDate, StartDate, Xml) VALUES(@Name, @Description, @Site, @CreationDate, @StartDate, @Xml)";
            SqlCommand insertCommand = new SqlCommand(commandText, theConnection);
            insertCommand.Transaction = theTransaction;
            insertCommand.Parameters.Add("@Name", fPhaseName);
            insertCommand.Parameters.Add("@Description", fPhaseDescription);
            insertCommand.Parameters.Add("@Site", fSite);
            // The creation time comes from this process's local clock, not from the database
            // server.
            insertCommand.Parameters.Add("@CreationDate", DateTime.Now);
            insertCommand.Parameters.Add("@StartDate", fStartDate);
            // The original text is stored unchanged, not the parsed document serialized again.
            insertCommand.Parameters.Add("@Xml", theXml);
            insertCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// The caller owns the connection and transaction and decides when to commit. Every new row
        /// starts with the pending status.
        /// </summary>
        public static void InsertServiceEntry(SqlConnection theConnection, SqlTransaction theTransaction, DateTime theStartDateTime, string theType, string theXml, string theAssemblyName, string theClassName, long theReferenceKey)
        {
            string commandText = "INSERT INTO SVSERVICE (StartDate, Type, Status, Xml, AssemblyName, ClassName, ReferenceKey) VALUES(@StartDate, @Type, @Status, @Xml, @AssemblyName, @ClassName, @ReferenceKey)";
            SqlCommand insertCommand = new SqlCommand(commandText, theConnection);
            insertCommand.Transaction = theTransaction;
            insertCommand.Parameters.Add("@StartDate", theStartDateTime);
            insertCommand.Parameters.Add("@Type", theType);
            insertCommand.Parameters.Add("@Status", SVService.STATUS_PENDING);
            // The type is declared as NText rather than inferred from the string value.
            insertCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Xml", System.Data.SqlDbType.NText));
            insertCommand.Parameters["@Xml"].Value = theXml;
            insertCommand.Parameters.Add("@AssemblyName", theAssemblyName);
            insertCommand.Parameters.Add("@ClassName", theClassName);
            insertCommand.Parameters.Add("@ReferenceKey", theReferenceKey);
            insertCommand.ExecuteNonQuery();
        }


        /// <summary>
        /// Joins the context's transaction when one is open and leaves commit and rollback to its
        /// owner. Otherwise it runs the insert in its own transaction, commits it on success and
        /// rolls it back on failure.
        /// </summary>
        public static void InsertServiceEntry(SVServiceContext theServiceContext, DateTime theStartDateTime, string theType, string theXml, string theAssemblyName, string theClassName, long theReferenceKey)
        {
            bool fCommit = false;
            SqlTransaction fTransaction = theServiceContext.transaction;

            try
            {
                //
                // Check if we are running a transaction, if not, create a new one
                //
                if (fTransaction == null)
                {
                    fTransaction = theServiceContext.connection.BeginTransaction();
                    // fCommit records that this method owns the transaction and must end it.
                    fCommit = true;
                }

                InsertServiceEntry(theServiceContext.connection, fTransaction, theStartDateTime, theType, theXml, theAssemblyName, theClassName, theReferenceKey);

                //
                // Commit the locally scoped transaction
                //
                if (fCommit)
                {
                    fTransaction.Commit();
                }
            }
            catch (Exception e)
            {
                if (fCommit)
                {
                    fTransaction.Rollback();
                }
                
                // The exception is thrown again after any rollback, so the caller still sees the
                // failure.
                throw e;
            }
        }

    }
}
