/*
 * Renders an item's archived workflow history as an expandable table on a SharePoint layouts page.
 * Page_Load reads the ItemId and ListId request values, and GetHistoryXml pulls the XML text from
 * the item's TalberenArchivedHistory field. The user's or site's time zone is then stored for
 * GetDisplayDate before ShowProcesses walks each ProcessDetails node. Each process gets a main row
 * plus, when it has assignments, a second row holding a nested table from GenerateAssignmentTable;
 * the main row's image button records that second row's position, which ShowHideAssignments uses
 * on postback to toggle it. Failures are reported in lblMessage while the history table is hidden.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
namespace WFHistoryViewer.Layouts
{
    /// <summary>
    /// The table is rebuilt from the XML on every request, postbacks included, so the image buttons
    /// exist and have their Click handlers attached before ASP.NET raises control events, which
    /// happens after Page_Load.
    /// </summary>
    public class WFHistoryViewer : LayoutsPageBase
    {
        /// <summary>
        /// Formats history object in a linear layout.
        /// </summary>
        private void ShowProcesses()
        {
            // The XML must have a TalberenHistory root with ProcessDetails children. If there are
            // none, the loop adds no rows and no message is shown.
            XmlNodeList objProcessDetails = objDoc.SelectNodes("TalberenHistory/ProcessDetails");
            // Each pass adds one six-cell process row and, when assignments exist, a second row
            // directly after it, so the two rows of a process are always adjacent.
            foreach (XmlNode objProcessDetail in objProcessDetails)
            {
                TableRow objRow = null;
                TableCell objCell = null;
                //Creating image
                ImageButton btnImage = new ImageButton();
                // Starts with the plus image because the assignment row is hidden on first load;
                // ShowHideAssignments swaps the image when toggling.
                btnImage.ImageUrl = this._layouts + "/images/CM_PLUSArchival.GIF";
                btnImage.Attributes.Add("complete", "complete");
                //Creating Row
                objRow = new TableRow();
                objCell = new TableCell();
                //Processing EXPAND/COLLPASE button
                objCell.Controls.Add(btnImage);
                objRow.Cells.Add(objCell);
                //Process Name
                objCell = new TableCell();
                // Values are HTML-encoded because TableCell.Text is rendered as raw markup. A
                // missing attribute makes the indexer return null and the Value access throw,
                // which the catch in Page_Load turns into an error message.
                objCell.Text = HttpUtility.HtmlEncode(objProcessDetail.Attributes["ProcessName"].Value);
                objRow.Cells.Add(objCell);
                //Creation Date
                objCell = new TableCell();
                // GetDisplayDate needs objCurrentTimeZone already set and gives an empty cell for
                // a minimum date.
                objCell.Text = GetDisplayDate(objProcessDetail.Attributes["ProcessCreationDate"].Value);
                objRow.Cells.Add(objCell);
                //Completion date
                objCell = new TableCell();
                objCell.Text = GetDisplayDate(objProcessDetail.Attributes["ProcessCompletionDate"].Value);
                objRow.Cells.Add(objCell);
                //Process type
                objCell = new TableCell();
                objCell.Text = HttpUtility.HtmlEncode(objProcessDetail.Attributes["ProcessType"].Value);
                objRow.Cells.Add(objCell);
                //Note
                objCell = new TableCell();
                objCell.Text = HttpUtility.HtmlEncode(objProcessDetail.Attributes["Note"].Value);
                objRow.Cells.Add(objCell);
                //Adding process row to Table.
                this.tblItemHistory.Rows.Add(objRow);
                // Relative path, so only direct AssignmentDetails children of this process are
                // selected.
                XmlNodeList objAssignmentDetails = objProcessDetail.SelectNodes("AssignmentDetails");
                //Checking if  process has any assignment details
                if (objAssignmentDetails.Count > 0)
                {
                    objRow = new TableRow();
                    objCell = new TableCell();
                    //Adding a blank cell for maintaining alignment
                    objRow.Cells.Add(objCell);
                    objCell = new TableCell();
                    // The blank cell plus this cell spanning five columns gives six, lining up
                    // with the six cells of the process row.
                    objCell.ColumnSpan = 5;
                    // A new table per process, already holding its two header rows, so the data
                    // rows appended below follow the headings.
                    Table objSubTable = GenerateAssignmentTable();
                    //Processing assignment details
                    foreach (XmlNode objAssignmentDetail in objAssignmentDetails)
                    {
                        // Seven cells per assignment, in the same order as the column headings
                        // built by GenerateAssignmentTable.
                        TableRow objSubRow = new TableRow();
                        TableCell objSubCell = new TableCell();
                        //Assignee
                        objSubCell.Text = HttpUtility.HtmlEncode(objAssignmentDetail.Attributes["Assignee"].Value);
                        objSubRow.Cells.Add(objSubCell);
                        //Task Name
                        objSubCell = new TableCell();
                        objSubCell.Text = HttpUtility.HtmlEncode(objAssignmentDetail.Attributes["TaskName"].Value);
                        objSubRow.Cells.Add(objSubCell);
                        //Assigned Date
                        objSubCell = new TableCell();
                        objSubCell.Text = GetDisplayDate(objAssignmentDetail.Attributes["AssignedDate"].Value);
                        objSubRow.Cells.Add(objSubCell);
                        //Review date
                        objSubCell = new TableCell();
                        objSubCell.Text = GetDisplayDate(objAssignmentDetail.Attributes["ReviewDate"].Value);
                        objSubRow.Cells.Add(objSubCell);
                        //Completion Date
                        objSubCell = new TableCell();
                        objSubCell.Text = GetDisplayDate(objAssignmentDetail.Attributes["CompletionDate"].Value);
                        objSubRow.Cells.Add(objSubCell);
                        //Status
                        objSubCell = new TableCell();
                        objSubCell.Text = HttpUtility.HtmlEncode(objAssignmentDetail.Attributes["Status"].Value);
                        objSubRow.Cells.Add(objSubCell);
                        //Comments
                        objSubCell = new TableCell();
                        objSubCell.Text = HttpUtility.HtmlEncode(objAssignmentDetail.Attributes["Comments"].Value);
                        objSubRow.Cells.Add(objSubCell);
                        //Adding assignment row to Sub Table.
                        objSubTable.Rows.Add(objSubRow);
                    }
                    objCell.Controls.Add(objSubTable);
                    objRow.Cells.Add(objCell);
                    //Adding assignment row to table.
                    this.tblItemHistory.Rows.Add(objRow);
                    //Hide the assignment detail by default
                    if (!IsPostBack)
                    {
                        // Visible false keeps the row out of the rendered HTML; the inline display
                        // none style is what ShowHideAssignments clears when expanding. On
                        // postbacks this block is skipped, so the row is not forced hidden before
                        // the click handler runs.
                        objRow.Visible = false;
                        objRow.Style.Add("Display", "none");
                    }
                    //Indexing assignment row
                    btnImage.CommandArgument = this.tblItemHistory.Rows.Count.ToString();
                    //Attaching Click event to EXPAND/COLLAPSE button
                    btnImage.Click += new ImageClickEventHandler(ShowHideAssignments);
                }
            }
        }
        /// <summary>
        /// Gets Layouts Path
        /// </summary>
        private static string GetLayoutsPath()
        {
            // The _layouts field initializer calls this, and field initializers can only call
            // static members.
            return "/_layouts";
        }

        /// <summary>
        /// OnClick event to EXPAND/COLLAPSE button.
        /// </summary>
        /// <param name="sender">Button</param>
        protected void ShowHideAssignments(object sender, ImageClickEventArgs e)
        {
            ImageButton btnImage = (ImageButton)sender;
            // CommandArgument holds Rows.Count read just after the assignment row was added, which
            // is that row's one-based position, so subtracting one gives its index. With one row
            // already in the table, for example, the process row lands at index 1, its assignment
            // row at 2, the count is 3, and 3 - 1 = 2. This depends on rows being rebuilt in the
            // same order on each request.
            int assignedRowId = Convert.ToInt32(btnImage.CommandArgument) - 1;
            TableRow trAssignedRow = this.tblItemHistory.Rows[assignedRowId];
            // The toggle is decided from Visible alone; collapsing both removes the row from
            // output and sets display none.
            if (trAssignedRow.Visible == true)
            {
                trAssignedRow.Visible = false;
                btnImage.ImageUrl = this._layouts + "/images/CM_PLUSArchival.GIF";
                btnImage.AlternateText = "Show";
                trAssignedRow.Style.Add("Display", "none");
            }
            else
            {
                // Removing the whole style attribute drops the display none set earlier, along
                // with any other inline style on the row.
                trAssignedRow.Visible = true;
                btnImage.ImageUrl = this._layouts + "/images/CM_MINUSArchival.GIF";
                btnImage.AlternateText = "Show";
                //Removing 'Display attribute from table.
                trAssignedRow.Attributes.Remove("style");
            }
        }

        /// <summary>
        /// Generate sub table for assignment.
        /// </summary>
        private Table GenerateAssignmentTable()
        {
            string strAssignmentTableHeaderText = "Assignments";
            Table objSubTable = new Table();
            // Full width so the nested table fills the five-column cell it is placed in.
            objSubTable.Width = new Unit("100%");
            objSubTable.CellSpacing = 0;
            objSubTable.CellPadding = 2;
            TableRow objSubRow = new TableRow();
            TableHeaderCell objSubCell = new TableHeaderCell();
            // The first header row is a single centred title cell; the second header row carries
            // the column headings.
            objSubCell.ColumnSpan = 6;
            objSubCell.Text = strAssignmentTableHeaderText;
            objSubCell.HorizontalAlign = HorizontalAlign.Center;
            objSubRow.Cells.Add(objSubCell);
            objSubTable.Rows.Add(objSubRow);
            objSubRow = new TableRow();
            //Assigned To
            objSubCell = new TableHeaderCell();
            objSubCell.Text = "Assignee";
            objSubCell.HorizontalAlign = HorizontalAlign.Left;
            objSubRow.Cells.Add(objSubCell);
            //Task Name
            objSubCell = new TableHeaderCell();
            objSubCell.Text = "TaskName";
            objSubCell.HorizontalAlign = HorizontalAlign.Left;
            objSubRow.Cells.Add(objSubCell);
            //Assigned Date
            objSubCell = new TableHeaderCell();
            objSubCell.Text = "AssignedDate";
            objSubCell.HorizontalAlign = HorizontalAlign.Left;
            objSubRow.Cells.Add(objSubCell);
            //Review Date
            objSubCell = new TableHeaderCell();
            objSubCell.Text = "ReviewDate";
            objSubCell.HorizontalAlign = HorizontalAlign.Left;
            objSubRow.Cells.Add(objSubCell);
            //Completion date
            objSubCell = new TableHeaderCell();
            objSubCell.Text = "CompletionDate";
            objSubCell.HorizontalAlign = HorizontalAlign.Left;
            objSubRow.Cells.Add(objSubCell);
            //Status
            objSubCell = new TableHeaderCell();
            objSubCell.Text = "Status";
            objSubCell.HorizontalAlign = HorizontalAlign.Left;
            objSubRow.Cells.Add(objSubCell);
            //Comments
            objSubCell = new TableHeaderCell();
            objSubCell.Text = "Comments";
            objSubCell.HorizontalAlign = HorizontalAlign.Left;
            objSubRow.Cells.Add(objSubCell);
            objSubTable.Rows.Add(objSubRow);
            return objSubTable;
        }

        /// <summary>
        /// Gets Xml History from list
        /// </summary>
        /// <param name="pIntItemId">Item Id</param>
        /// <param name="pStrListGuid">List Guid</param>
        private string GetHistoryXml(int pIntItemId, string pStrListGuid)
        {
            // An empty result tells Page_Load to skip loading XML; every failure branch also sets
            // lblMessage and hides the table.
            string result = string.Empty;
            try
            {
                // A malformed or missing ListId makes the Guid constructor throw, and any
                // exception from these lookups lands in the catch, which shows its message.
                SPWeb site = SPContext.Current.Web;
                //Converting list guid 
                Guid objListGuid = new Guid(pStrListGuid);
                //Getting list from guid.
                SPList objList = site.Lists[objListGuid];
                //Getting list item 
                SPListItem item = objList.Items.GetItemById(pIntItemId);
                //Validating whether required column exists or not.
                if (item.Fields.ContainsField("TalberenArchivedHistory"))
                {
                    // The column exists but holds no value for this item.
                    if (item["TalberenArchivedHistory"] != null)
                    {
                        // The stored field value is used directly as XML text.
                        result = item["TalberenArchivedHistory"].ToString();
                    }
                    else
                    {
                        lblMessage.Text = "Talberen History not found for the list item.";
                        this.tblItemHistory.Visible = false;
                    }
                }
                else
                {
                    lblMessage.Text = "TalberenArchivedHistory column not found.";
                    this.tblItemHistory.Visible = false;
                }
            }
            catch (Exception ex)
            {
                lblMessage.Text = "Exception occured: " + ex.Message;
                this.tblItemHistory.Visible = false;
            }
            return result;
        }

        /// <summary>
        /// Convert date to correct time zone.
        /// </summary>
        /// <param name="pstrDateTime">Date time in UTC</param>
        private string GetDisplayDate(string pstrDateTime)
        {
            string result = string.Empty;
            // Invariant culture keeps parsing independent of the server's culture.
            // Convert.ToDateTime turns a null string into DateTime.MinValue, while an empty or
            // malformed string throws FormatException.
            DateTime dtParsedDate = Convert.ToDateTime(pstrDateTime, CultureInfo.InvariantCulture);
            string strParsedDate = dtParsedDate.ToShortDateString();
            //Datetime Minimum Value
            DateTime dtMinDate = DateTime.MinValue;
            //Validating for valid date time
            if (strParsedDate.Equals(dtMinDate.ToShortDateString()))
            {
                result = string.Empty;
            }
            else
            {
                // Converts from UTC with the time zone chosen in Page_Load and formats with the
                // thread's current culture.
                result = objCurrentTimeZone.UTCToLocalTime(dtParsedDate).ToString();
            }
            return result;
        }

        /// <summary>
        /// Created fresh in each Page_Load and read by ShowProcesses.
        /// </summary>
        private XmlDocument objDoc;
        /// <summary>
        /// Set in Page_Load before ShowProcesses runs and read by GetDisplayDate; it stays null if
        /// Page_Load stops earlier.
        /// </summary>
        SPTimeZone objCurrentTimeZone;


        /// <summary>
        /// Page Load event of the form.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // A missing ItemId becomes 0 through Convert.ToInt32, and Request.Params also searches
            // form fields, cookies and server variables, not only the query string.
            objDoc = new XmlDocument();
            //Getting history xml 
            string strHistoryXml = GetHistoryXml(Convert.ToInt32(Request.Params["ItemId"]), Request.Params["ListId"]);
            // When GetHistoryXml returned empty, nothing is rendered; it has already set the
            // message.
            if (!string.IsNullOrEmpty(strHistoryXml))
            {
                // LoadXml sits outside the try below, so a parse error here is not written to
                // lblMessage.
                objDoc.LoadXml(strHistoryXml);
                try
                {
                    //Getting current user
                    SPUser objCurrentUser = SPContext.Current.Web.CurrentUser;
                    // With no user or no user-level regional settings, the site's time zone is
                    // used instead.
                    if (objCurrentUser != null && objCurrentUser.RegionalSettings != null)
                    {
                        //Getting user time zone
                        objCurrentTimeZone = objCurrentUser.RegionalSettings.TimeZone;
                    }
                    else
                    {
                        //Getting web level time zone
                        objCurrentTimeZone = SPContext.Current.Web.RegionalSettings.TimeZone;
                    }
                    //Processing xml
                    ShowProcesses();
                }
                catch (Exception ex)
                {
                    // Errors from the time zone lookup or from building rows, such as a missing
                    // attribute or an unparseable date, replace the table with the exception
                    // message; rows already added are hidden with the table.
                    lblMessage.Text = "Exception occured: " + ex.Message;
                    this.tblItemHistory.Visible = false;
                }
            }
        }
        /// <summary>
        /// layouts url property
        /// </summary>
        private string _layouts = GetLayoutsPath();

        //Referances SharePoint WebControls 
        protected Label lblMessage;
        /// <summary>
        /// Filled by ASP.NET from the markup control with the same ID; ShowProcesses appends rows
        /// to it and ShowHideAssignments indexes into its Rows.
        /// </summary>
        protected Table tblItemHistory;
        protected TableHeaderRow TableHeaderRow1;
    }
}
