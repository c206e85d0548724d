/*
 * Holds one assignment row of the SVAssignment table, maps it to and from SQL Server, and builds
 * an HTML e-mail about it from a SharePoint list item. Store inserts the row and reads back its
 * identity. Fetch and Query rebuild instances from rows, and Update and Delete act on the row by
 * Id. Each of these runs on the connection and transaction taken from the WFContext, so the caller
 * decides commit and rollback. DateTime.MinValue stands for a missing date in both directions: it
 * is written as NULL, and a NULL column is read back as MinValue. GetEmailMessage joins a fixed
 * header, the body merged by MergeMessage, a reference link and a closing fragment into one HTML
 * document.
 */
using System;
using System.Collections;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Data.SqlClient;
using Microsoft.SharePoint;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;

namespace ZenteVex.Model{
    /// <summary>
    /// Primary utility class for managing assignments.
    /// </summary>
    public class Assignment{

        //
        // Logging constants.
        //
        private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Uses the same class-name category as logger with a "Trace." prefix, so the entry and
        /// exit markers from MergeMessage and GetEmailMessage land in a category of their own.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Uses the same class-name category with a "Timer." prefix.
        /// </summary>
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

        //
        // Resource manager.
        //
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        //
        // Variables.
        //
        private string name;
        private string description;
        private string siteGuid;
        private string webGuid;
        private string referenceId;
        private string assignee;
        private string handler;
        private string assemblyName;
        private string className;
        /// <summary>
        /// A date equal to DateTime.MinValue means not set. Store and Update turn it into a
        /// database NULL, and Fetch and Query turn NULL back into MinValue, so the minimum DateTime
        /// itself cannot round-trip as a real date.
        /// </summary>
        private DateTime assignedDate = DateTime.MinValue;
        private DateTime dueDate = DateTime.MinValue;
        private DateTime completedDate = DateTime.MinValue;
        /// <summary>
        /// Held as int but read from the database with GetInt16, so a status must fit in 16 bits to
        /// be fetched back.
        /// </summary>
        private int status;
        /// <summary>
        /// Database identity. It is -1 until Store assigns one when the instance was built with the
        /// constructor that takes no ID.
        /// </summary>
        private long id;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="theId">Assignment ID.</param>
        /// <param name="theName">Assignment name.</param>
        /// <param name="theDescription">Assignment description.</param>
        /// <param name="theSiteGuid">Site GUID.</param>
        /// <param name="theWebGuid">Web GUID.</param>
        /// <param name="theReferenceId">Reference ID.</param>
        /// <param name="theAssignedDate">Assigned date.</param>
        /// <param name="theDueDate">Due date.</param>
        /// <param name="theCompletedDate">Completed date.</param>
        /// <param name="theStatus">Status.</param>
        /// <param name="theAssignee">Assignee.</param>
        /// <param name="theAssemblyName">Handler assembly name.</param>
        /// <param name="theClassName">Handler class name.</param>
        /// <param name="theHandler">Handler implementation.</param>
        public Assignment(long theId, string theName, string theDescription, string theSiteGuid, string theWebGuid, string theReferenceId, DateTime theAssignedDate, DateTime theDueDate, DateTime theCompletedDate, int theStatus, string theAssignee, string theAssemblyName, string theClassName, string theHandler){

            //
            // Copy known members.
            //
            id = theId;
            // This form is used by Fetch and Query when rebuilding from a row; every value is kept
            // as given, with no null or range checks.
            name = theName;
            description = theDescription;
            siteGuid = theSiteGuid;
            webGuid = theWebGuid;
            referenceId = theReferenceId;
            assignedDate = theAssignedDate;
            dueDate = theDueDate;
            completedDate = theCompletedDate;
            status = theStatus;
            assignee = theAssignee;
            assemblyName = theAssemblyName;
            className = theClassName;
            handler = theHandler;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="theName">Assignment name.</param>
        /// <param name="theDescription">Assignment description.</param>
        /// <param name="theSiteGuid">Site GUID.</param>
        /// <param name="theWebGuid">Web GUID.</param>
        /// <param name="theReferenceId">Reference ID.</param>
        /// <param name="theAssignedDate">Assigned date.</param>
        /// <param name="theDueDate">Due date.</param>
        /// <param name="theCompletedDate">Completed date.</param>
        /// <param name="theStatus">Status.</param>
        /// <param name="theAssignee">Assignee.</param>
        /// <param name="theAssemblyName">Handler assembly name.</param>
        /// <param name="theClassName">Handler class name.</param>
        /// <param name="theHandler">Handler implementation.</param>
        public Assignment(string theName, string theDescription, string theSiteGuid, string theWebGuid, string theReferenceId, DateTime theAssignedDate, DateTime theDueDate, DateTime theCompletedDate, int theStatus, string theAssignee, string theAssemblyName, string theClassName, string theHandler){
            // Marks the instance as not yet stored. Store replaces -1 with the identity the insert
            // produces; an Update or Delete before that targets ID -1.
            id = -1;
            name = theName;
            description = theDescription;
            siteGuid = theSiteGuid;
            webGuid = theWebGuid;
            referenceId = theReferenceId;
            assignedDate = theAssignedDate;
            dueDate = theDueDate;
            completedDate = theCompletedDate;
            status = theStatus;
            assignee = theAssignee;
            assemblyName = theAssemblyName;
            className = theClassName;
            handler = theHandler;
        }

        /// <summary>
        /// ID of the assignment.
        /// </summary>
        public long Id{
            get{
                return id;
            }
        }

        /// <summary>
        /// Name of the assignment.
        /// </summary>
        public string Name{
            get{
                return name;
            }
        }

        /// <summary>
        /// Description of the assignment.
        /// </summary>
        public string Description{
            get{
                return description;
            }
        }

        /// <summary>
        /// GUID of the ste.
        /// </summary>
        public string SiteGuid{
            get{
                return siteGuid;
            }
        }

        /// <summary>
        /// GUID of the web.
        /// </summary>
        public string WebGuid{
            get{
                return webGuid;
            }
        }

        /// <summary>
        /// Reference id of the assignment.
        /// </summary>
        public string ReferenceId{
            get{
                return referenceId;
            }
        }

        /// <summary>
        /// Date and time assigned.
        /// </summary>
        public DateTime AssignedDate{
            get{
                return assignedDate;
            }
        }

        /// <summary>
        /// Date and time due.
        /// </summary>
        public DateTime DueDate{
            get{
                return dueDate;
            }
        }

        /// <summary>
        /// Date and time completed.
        /// </summary>
        public DateTime CompletedDate{
            get{
                return completedDate;
            }
            // CompletedDate and Status are the only writable members, matching the two columns
            // that Update writes.
            set{
                completedDate = value;
            }
        }

        /// <summary>
        /// Current assignment status.
        /// </summary>
        public int Status{
            get{
                return status;
            }
            set{
                status = value;
            }
        }

        /// <summary>
        /// Assignee.
        /// </summary>
        public string Assignee{
            get{
                return assignee;
            }
        }

        /// <summary>
        /// Handler assembly name.
        /// </summary>
        public string AssemblyName{
            get{
                return assemblyName;
            }
        }

        /// <summary>
        /// Handler class name.
        /// </summary>
        public string ClassName{
            get{
                return className;
            }
        }

        /// <summary>
        /// Handler.
        /// </summary>
        public string Handler{
            get{
                return handler;
            }
        }

        /// <summary>
        /// Method that stores this Assignment instance in persistent storage.
        /// </summary>
        /// <param name="theContext">Executing context.</param>
        public void Store(WFContext theContext){

            // CompletedDate is left out of the insert, so a new row never gets it from this
            // object; Update is what writes it later. ID is not listed because the identity query
            // below supplies it.
            string runstr = "insert into SVAssignment (Name, Description, SiteGuid, WebGuid, ReferenceId, AssignedDate, DueDate, Status, Assignee, AssemblyName, ClassName, Handler) VALUES (@Name, @Description, @SiteGuid, @WebGuid, @ReferenceId, @AssignedDate, @DueDate, @Status, @Assignee, @AssemblyName, @ClassName, @Handler)";
            SqlCommand cmd = new SqlCommand(runstr, theContext.getConn());
            // Enlisting in the context's transaction is required, because SqlClient rejects a
            // command on a connection with a pending local transaction unless the command carries
            // that transaction.
            cmd.Transaction = theContext.getTransaction();
            // Parameters.Add with a name and an object infers each parameter's SQL type from the
            // .NET type of the value.
            cmd.Parameters.Add("@Name", Name);
            cmd.Parameters.Add("@Description", Description);
            cmd.Parameters.Add("@SiteGuid", SiteGuid);
            cmd.Parameters.Add("@WebGuid", WebGuid);
            cmd.Parameters.Add("@ReferenceId", ReferenceId);
            cmd.Parameters.Add("@Status", Status);
            // MinValue is the unset sentinel, so it is sent as DBNull rather than as a date, and
            // Fetch reads that NULL back as MinValue.
            if(AssignedDate != DateTime.MinValue){
                cmd.Parameters.Add("@AssignedDate", AssignedDate);
            }else{
                cmd.Parameters.Add("@AssignedDate", System.DBNull.Value);
            }
            if(DueDate != DateTime.MinValue){
                cmd.Parameters.Add("@DueDate", DueDate);
            }else{
                cmd.Parameters.Add("@DueDate", System.DBNull.Value);
            }
            cmd.Parameters.Add("@Assignee", Assignee);
            cmd.Parameters.Add("@AssemblyName", AssemblyName);
            cmd.Parameters.Add("@ClassName", ClassName);
            cmd.Parameters.Add("@Handler", Handler);
            // ExecuteNonQuery returns the affected row count. Fewer than one means nothing was
            // inserted, and the object keeps id -1 as the exception leaves.
            int rows = cmd.ExecuteNonQuery();
            if(rows < 1){
                logger.Error("Could not insert the Assignment.");
                throw new Exception(rm.GetString("Model.Assignment.InsertionError"));
            }

            // The same command object is reused with new text. Its parameters stay attached but
            // this statement does not use them, and it runs on the same connection and transaction
            // as the insert.
            cmd.CommandText = "select scope_identity() as id";
            object retval = cmd.ExecuteScalar();
            // SCOPE_IDENTITY run in a batch of its own can return NULL. In that case @@IDENTITY,
            // the last identity produced on the session in any scope, is tried before giving up.
            if (retval == System.DBNull.Value){
                cmd.CommandText = "select @@IDENTITY";
                retval = cmd.ExecuteScalar();
                if (retval == System.DBNull.Value){
                    throw new Exception(rm.GetString("Common.ScopeIdentityError"));
                }
            }
            // Both identity functions return numeric, which arrives as a boxed decimal. It must be
            // unboxed to decimal before narrowing, so 42m becomes 42L, while a direct (long) cast
            // of the object would throw.
            id = (long)((decimal)retval);
        }

        /// <summary>
        /// Method to fetch a specific Assignment.
        /// </summary>
        /// <param name="theId">ID of the Assignment.</param>
        /// <returns>An Assignment instance.</returns>
        public static Assignment Fetch(WFContext theContext, long theId){

            // Stays null when no row has the ID, so callers must test the result.
            Assignment assignment = null;
            string runstr = "select * from SVAssignment where ID = @ID";
            SqlCommand cmd = new SqlCommand(runstr, theContext.getConn());
            cmd.Transaction = theContext.getTransaction();
            cmd.Parameters.Add("@ID", theId);
            // The reader keeps the connection busy until it is closed, and the finally block
            // closes it even when a column read throws.
            SqlDataReader rdr = cmd.ExecuteReader();
            try{
            if(rdr.Read()){

                //
                // Grab the values.
                //
                int ordinal = rdr.GetOrdinal("Name");
                // GetString throws on a NULL column, so every text column must be non-null for the
                // fetch to succeed; only the three dates are null-checked.
                string name = rdr.GetString(ordinal);
                ordinal = rdr.GetOrdinal("Description");
                string description = rdr.GetString(ordinal);
                ordinal = rdr.GetOrdinal("SiteGuid");
                string siteGuid = rdr.GetString(ordinal);
                ordinal = rdr.GetOrdinal("WebGuid");
                string webGuid = rdr.GetString(ordinal);
                ordinal = rdr.GetOrdinal("ReferenceId");
                string referenceId = rdr.GetString(ordinal);
                ordinal = rdr.GetOrdinal("AssignedDate");
                // A NULL date maps back to MinValue, the same sentinel that Store and Update write
                // as NULL.
                DateTime assignedDate = DateTime.MinValue;
                if(!rdr.IsDBNull(ordinal)){
                    assignedDate = rdr.GetDateTime(ordinal);
                }
                ordinal = rdr.GetOrdinal("DueDate");
                DateTime dueDate = DateTime.MinValue;
                if(!rdr.IsDBNull(ordinal)){
                    dueDate = rdr.GetDateTime(ordinal);
                }
                ordinal = rdr.GetOrdinal("CompletedDate");
                DateTime completedDate = DateTime.MinValue;
                if(!rdr.IsDBNull(ordinal)){
                    completedDate = rdr.GetDateTime(ordinal);
                }
                ordinal = rdr.GetOrdinal("Status");
                // Status is read as a 16-bit value and widened to int.
                int status = rdr.GetInt16(ordinal);
                ordinal = rdr.GetOrdinal("Assignee");
                string assignee = rdr.GetString(ordinal);
                ordinal = rdr.GetOrdinal("AssemblyName");
                string assemblyName = rdr.GetString(ordinal);
                ordinal = rdr.GetOrdinal("ClassName");
                string className = rdr.GetString(ordinal);
                ordinal = rdr.GetOrdinal("Handler");
                string handler = rdr.GetString(ordinal);

                //
                // Create the instance.
                //
                assignment = new Assignment(theId, name, description, siteGuid, webGuid, referenceId, assignedDate, dueDate, completedDate, status, assignee, assemblyName, className, handler);

            }
            }finally{
                //
                // Cleanup.
                //
               rdr.Close(); 
            }
            return assignment;
        }

        /// <summary>
        /// Method to update (activate or complete) an Assignment.
        /// </summary>
        public void Update(WFContext theContext){
            // Only CompletedDate and Status change; every other column keeps its stored value
            // whatever this object's other fields hold.
            string runstr = "update SVAssignment set CompletedDate = @CompletedDate, Status = @Status where ID = @ID";
            SqlCommand cmd = new SqlCommand(runstr, theContext.getConn());
            cmd.Transaction = theContext.getTransaction();
            // Setting CompletedDate back to MinValue clears the column to NULL.
            if(CompletedDate != DateTime.MinValue){
                cmd.Parameters.Add("@CompletedDate", CompletedDate);
            }else{
                cmd.Parameters.Add("@CompletedDate", System.DBNull.Value);
            }
            cmd.Parameters.Add("@Status", Status);
            cmd.Parameters.Add("@ID", Id);
            int rows = cmd.ExecuteNonQuery();
            // Zero rows means no row has this Id, for example an instance that was never stored
            // and still holds -1.
            if(rows < 1){
                logger.Error("Could not update the Assignment.");
                throw new Exception(rm.GetString("Model.Assignment.UpdateError"));
            }
        }

        /// <summary>
        /// Method to delete an Assignment.
        /// </summary>
        public void Delete(WFContext theContext){
            string runstr = "delete from SVAssignment where ID = @ID";
            SqlCommand cmd = new SqlCommand(runstr, theContext.getConn());
            cmd.Transaction = theContext.getTransaction();
            cmd.Parameters.Add("@ID", Id);
            // The affected count is not compared, so deleting an ID that has no row completes
            // without an exception.
            int rows = cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Method to fetch a set of Assignments.
        /// </summary>
        /// <param name="theAssignee">Assignee.</param>
        /// <param name="theStatus">Status.</param>
        /// <returns>An array of Assignment instances.</returns>
        public static Assignment[] Query(WFContext theContext, string theAssignee, int theStatus){

            //
            // Create the command.
            //
            string runstr = "select * from SVAssignment where Assignee = @Assignee and Status = @Status";
            SqlCommand cmd = new SqlCommand(runstr, theContext.getConn());
            cmd.Transaction = theContext.getTransaction();
            cmd.Parameters.Add("@Assignee", theAssignee);
            cmd.Parameters.Add("@Status", theStatus);

            //
            // Process the result set.
            //
            ArrayList assignments = new ArrayList();
            SqlDataReader rdr = cmd.ExecuteReader();
            try{
            // Each matching row becomes one instance. When no rows match, the result is an empty
            // array, not null.
            while(rdr.Read()){

                //
                // Grab the values.
                //
                int ordinal = rdr.GetOrdinal("ID");
                // ID is read from the row as a 64-bit integer here, whereas Fetch takes it from
                // its argument.
                long id = rdr.GetInt64(ordinal);
                ordinal = rdr.GetOrdinal("Name");
                string name = rdr.GetString(ordinal);
                ordinal = rdr.GetOrdinal("Description");
                string description = rdr.GetString(ordinal);
                ordinal = rdr.GetOrdinal("SiteGuid");
                string siteGuid = rdr.GetString(ordinal);
                ordinal = rdr.GetOrdinal("WebGuid");
                string webGuid = rdr.GetString(ordinal);
                ordinal = rdr.GetOrdinal("ReferenceId");
                string referenceId = rdr.GetString(ordinal);
                ordinal = rdr.GetOrdinal("AssignedDate");
                DateTime assignedDate = DateTime.MinValue;
                if(!rdr.IsDBNull(ordinal)){
                    assignedDate = rdr.GetDateTime(ordinal);
                }
                ordinal = rdr.GetOrdinal("DueDate");
                DateTime dueDate = DateTime.MinValue;
                if(!rdr.IsDBNull(ordinal)){
                    dueDate = rdr.GetDateTime(ordinal);
                }
                ordinal = rdr.GetOrdinal("CompletedDate");
                DateTime completedDate = DateTime.MinValue;
                if(!rdr.IsDBNull(ordinal)){
                    completedDate = rdr.GetDateTime(ordinal);
                }
                // Status and Assignee are not read from the row, because the where clause already
                // fixed them; the arguments are passed to the constructor instead.
                ordinal = rdr.GetOrdinal("AssemblyName");
                string assemblyName = rdr.GetString(ordinal);
                ordinal = rdr.GetOrdinal("ClassName");
                string className = rdr.GetString(ordinal);
                ordinal = rdr.GetOrdinal("Handler");
                string handler = rdr.GetString(ordinal);

                assignments.Add(new Assignment(id, name, description, siteGuid, webGuid, referenceId, assignedDate, dueDate, completedDate, theStatus, theAssignee, assemblyName, className, handler));

            }
            }finally{
                //
                // Cleanup.
                //
               rdr.Close(); 
            }

            //
            // Create the return array and return.
            //
            return (Assignment[])assignments.ToArray(typeof(Assignment));

        }

        /// <summary>
        /// Method to get the message header.
        /// </summary>
        /// <returns></returns>
        public string GetMailHeader(){
            // Opens the HTML document, defines the ms-notif-* CSS classes that the row fragments
            // use, and leaves a TABLE and TBODY open; GetMailEnd must come after every row to
            // close them.
            return "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 Transitional//EN\"><HTML dir=ltr><HEAD>\r\n<TITLE>Message</TITLE>\r\n<STYLE type=text/css>\r\n.ms-notif-detail {\r\n\tFONT-SIZE: 8pt; COLOR: black; FONT-FAMILY: verdana\r\n}\r\n.ms-notif-header {\r\n\tFONT-WEIGHT: bold; FONT-SIZE: 8pt; VERTICAL-ALIGN: top; FONT-FAMILY: verdana; BACKGROUND-COLOR: #f2f2f2; TEXT-ALIGN: left; TEXT-DECORATION: none\r\n}\r\n.ms-notif-titlearea {\r\n\tFONT-SIZE: 9pt; FONT-FAMILY: verdana\r\n}\r\n.ms-notif-pagetitle {\r\n\tFONT-WEIGHT: normal; FONT-SIZE: 14pt; COLOR: black; FONT-FAMILY: arial\r\n}\r\n.ms-notif-sectionline {\r\n\tBACKGROUND-COLOR: #2254b1\r\n}\r\n</STYLE><META content=\"MSHTML 6.00.2800.1226\" name=GENERATOR></HEAD>" +
                "<BODY text=#000000 vLink=#bb1cff aLink=#ff1c2c link=#1b55fb leftMargin=0 topMargin=0 marginwidth=\"5%\" marginheight=\"0\"><TABLE cellSpacing=0 cellPadding=0 width=\"100%\" border=0><TBODY>";
        }

        /// <summary>
        /// Method to get the message end.
        /// </summary>
        /// <returns></returns>
        private string GetMailEnd(){
            // Closes the table and document opened by GetMailHeader.
            return "</TBODY></TABLE></HTML>";
        }

        /// <summary>
        /// Method to get the reference url in the message.
        /// </summary>
        /// <param name="theUrl">The reference url.</param>
        /// <returns>A reference url string.</returns>
        private string GetMailReference(string theUrl){
            // theUrl goes in unchanged as both the link target and the link text, between spacer
            // rows that each hold a non-breaking space.
            string reference = "<TR><TD class=ms-notif-header colSpan=4 height=1>Reference</TD></TR><TR><TD class=ms-notif-detail colSpan=4 height=1>&nbsp;</TD></TR><TR><TD class=ms-notif-detail colSpan=4 height=1> <A HREF=\""+theUrl+"\">"+theUrl+"</A></TD></TR><TR><TD class=ms-notif-detail colSpan=4 height=1>&nbsp;</TD></TR>";
            return reference;
        }        

        /// <summary>
        /// Method to get a variable from the text body.
        /// </summary>
        /// <param name="theBody"></param>
        /// <returns></returns>
        private string GetVariable(string theBody){
            string variable = null;
            // Finds the first '[' and the first ']' after it and returns that span with both
            // brackets, so "Due [DueDate] now" gives "[DueDate]". With no '[' or no later ']' the
            // result is null, which ends MergeMessage's loop.
            int index = theBody.IndexOf('[');
            if(index != -1){
                int endIndex = theBody.IndexOf(']', index+1);
                if(endIndex != -1){
                    // The length counts both ends: '[' at index 4 and ']' at index 12 give 9
                    // characters.
                    variable = theBody.Substring(index, endIndex-index+1);
                }
            }
            return variable;
        }

        /// <summary>
        /// Method to merge the body of the message.
        /// </summary>
        /// <param name="theUrl">The reference url.</param>
        /// <param name="theBody">The message body.</param>
        /// <returns>Merged message.</returns>
        public string MergeMessage(string theUrl, string theBody){

            trace_logger.Entering();
            if(logger.IsDebugEnabled){
                logger.Debug("URL: {0}", theUrl);
                logger.Debug("Body: {0}", theBody);
            }
            
            //
            // Get the reference.
            //
            SiteWebPair spair = SVCoreUtility.GetSiteWebPair(theUrl);
            // The site and web for the URL are opened just before this try, so a failure while
            // opening leaves nothing to dispose; once they are open, the finally releases them on
            // every path.
            try{

            SPSite site = spair.Site;
            SPWeb web = spair.Web;

            //
            // Get the list item.
            //
            logger.Info("About to get the list item.");
            if(logger.IsDebugEnabled){
                logger.Debug("Reference ID: {0}", ReferenceId);
            }
            // Every bracketed token below is looked up as a field of this one item.
            SPListItem listItem = SVUtility.GetListItem(ReferenceId, web);
            logger.Info("Got the list item.");

            //
            // Get the assignee.
            //
            logger.Info("About to get the assignee.");
            if(logger.IsDebugEnabled){
                logger.Debug("Assignee: {0}", assignee);
            }
            // The assignee string is the key into the web's full user collection, and any
            // exception from that lookup leaves this method uncaught.
            SPUser user = web.AllUsers[assignee];
            logger.Info("Got the assignee.");

            //
            // Replace the assignee.
            //
            theBody = theBody.Replace("[$Activity.Actor]", WebUtility.HtmlEncode(user.Name));

            //
            // Process the variables.
            //
            logger.Info("About to process the variables.");
            // The actor token was replaced before this loop so that it is never looked up as a
            // list field; like every inserted value, the user name is HTML-encoded.
            string variable = null;
            // Each pass replaces every occurrence of the current token with bracket-free text, so
            // the bracket pairs run out and the loop ends.
            while((variable = GetVariable(theBody)) != null){
                                
                if(logger.IsDebugEnabled){
                    logger.Debug("Processing variable '{0}'.", variable);
                }
                // Strips every bracket, not only the outer pair, so "[Due Date]" looks up the
                // field "Due Date".
                string variablePure = variable.Replace("[", "");
                variablePure = variablePure.Replace("]", "");
                object value = null;
                try{
                    logger.Info("About to get the value from the list.");
                    if(logger.IsDebugEnabled){
                        logger.Debug("Variable Name: {0}", variablePure);
                    }
                    // A field name the item does not have makes the indexer throw, and the catch
                    // treats that the same as a missing value.
                    value = listItem[variablePure];
                    logger.Info("Got the value from the list.");
                    if(logger.IsDebugEnabled){
                        logger.Debug("Value: {0}", value);
                    }
                }catch(Exception){
                    logger.Info("Exception thrown.  Setting value to null and continuing.");
                    value = null;
                }
                if(value != null){
                    // Replaces every occurrence of the token at once. After encoding, brackets in
                    // the value become &#91; and &#93;, so a value such as "a[b]" is not read as a
                    // new token on the next pass.
                    theBody = theBody.Replace(variable, WebUtility.HtmlEncode(value.ToString()).Replace("[", "&#91;").Replace("]", "&#93;"));
                }else{
                    // An unknown field or a null value removes the token, so "Owner: [Nope]"
                    // becomes "Owner: ".
                    theBody = theBody.Replace(variable, "");
                }
            }
            logger.Info("Processed the variables.");

            //
            // Process carriage return/line feeds.
            //
            theBody = theBody.Replace("\r\n", "<br>");
            // CRLF pairs are replaced first, so "a\r\nb" yields a single <br>. Lone CR and LF are
            // converted afterwards; doing CR before CRLF would turn each pair into two breaks.
            theBody = theBody.Replace("\r", "<br>");
            theBody = theBody.Replace("\n", "<br>");

            // The merged text becomes one table row in the ms-notif-detail class, ready to sit
            // between GetMailHeader and GetMailReference.
            theBody = "<TR><TD vAlign=top class=ms-notif-detail colSpan=4 height=1>" + theBody + "</TD></TR>";
            return theBody;
            }finally{
                // Disposes the site and web opened for the URL whether merging returns or throws.
                if(spair != null){
                    spair.Dispose();
                }
            }
        }
        
        /// <summary>
        /// Builds the whole message in table order: header, merged body row, reference rows, then
        /// the closing tags. MergeMessage opens and disposes its own site handle, so the caller
        /// passes only the URL and the template text.
        /// </summary>
        public string GetEmailMessage(string theUrl, string theBody){
            trace_logger.Entering();
            if(logger.IsDebugEnabled){
                logger.Debug("URL: {0}", theUrl);
                logger.Debug("Body: {0}", theBody);
            }

            string email = GetMailHeader();

            string body = MergeMessage(theUrl, theBody);
            email += body;

            email += GetMailReference(theUrl);

            email += GetMailEnd();

            if(logger.IsDebugEnabled){
                logger.Debug("Return: {0}", email);
            }
            trace_logger.Exiting();
            return email;
            
        }
    }
    
}
