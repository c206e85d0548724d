/*
 * Compares two DataRow objects for a sort, with the comparison picked by a column code fixed at
 * construction. Fixed codes read row fields directly. For task names and assignees, they instead
 * query each row's process assignments through the shared workflow context, whose container is
 * switched per row and put back afterwards. Codes of 100 and above read a named field from the
 * SharePoint list item behind each row, caching items by ReferenceId in a table the caller
 * supplies. As a last step, the result is negated for descending order.
 */
using System;
using System.Collections;
using System.Data;
using ZenteVex.SVCore;
using ZenteVex.Model;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.WebPart
{
    /// <summary>
    /// As a non-generic IComparer it receives plain objects, and both must be DataRow instances or
    /// the casts at the start of Compare throw.
    /// </summary>
    public class AdminListComparer : IComparer
    {
        private WFContext context = null;
        /// <summary>
        /// Codes below 100 select one of the SortColumnType cases. A code of 100 or more selects
        /// columnIndexes[code - 100], so 103 reads the field named in columnIndexes[3]. Any other
        /// code makes every pair compare equal.
        /// </summary>
        private int sortColumn = 0;
        private SortDirectionType sortDirection = SortDirectionType.Ascending;
        private string[] columnIndexes = null;
        /// <summary>
        /// Maps a row's ReferenceId string to its SPListItem. The caller's own table is filled
        /// during sorting, so an item fetched for one comparison is reused by later ones.
        /// </summary>
        private Hashtable referenceIdToListItem = null;
        private Microsoft.SharePoint.SPWeb web = null;
        /// <summary>
        /// Applied to the shared context before the assignment queries in the task name and
        /// assignee cases.
        /// </summary>
        private bool useAssignmentView2 = false;
		
        /// <summary>
        /// Keeps references to the caller's context, column name array and item table, not copies,
        /// so changes made here are seen by the caller.
        /// </summary>
        public AdminListComparer( WFContext theContext, int theSortColumn, SortDirectionType theSortDirection, string[] theColumnIndexes, Hashtable theReferenceIdToListItem, Microsoft.SharePoint.SPWeb theWeb, bool theUseAssignmentView2 )
        {
            context = theContext;
            sortColumn = theSortColumn;
            sortDirection = theSortDirection;
            columnIndexes = theColumnIndexes;
            referenceIdToListItem = theReferenceIdToListItem;
            web = theWeb;
            useAssignmentView2 = theUseAssignmentView2;
        }
		
        /// <summary>
        /// Returns negative, zero or positive as an IComparer must. The sign is first worked out
        /// for ascending order and flipped at the end when descending.
        /// </summary>
        public int Compare( Object o1, Object o2 )
        {
            DataRow row1 = (DataRow)o1;
            DataRow row2 = (DataRow)o2;
            int compareResult = 0;

            switch( sortColumn )
            {
                case (int)SortColumnType.Site:
                    // ContextPath must hold a string in both rows; string.CompareTo orders them by
                    // the current culture.
                    compareResult = ((string)row1["ContextPath"]).CompareTo( (string)row2["ContextPath"] );
                    break;

                case (int)SortColumnType.TaskName:
                    {
                        // swfc is the same object as context, not a copy, so setContainer below
                        // changes the shared context; the saved container is put back once both
                        // rows are queried.
                        string saved = context.getContainer();
                        WFContext swfc = context;
                        swfc.setContainer( (string)row1["Context"] );
                        swfc.SetUseAssignmentView2( useAssignmentView2 );
                        // Fetches the assignment rows for this row's process while the container
                        // is set to the row's own Context.
                        DataTable table1 = WFAssignmentHelper.queryByProcessId( swfc, (long)row1["ProcessId"], true );
						
                        System.IO.StringWriter sw1 = new System.IO.StringWriter();
                        // Joins every activity name with a trailing <br>, so activities A and B
                        // yield "A<br>B<br>"; the two joined strings are then compared as plain
                        // text.
                        for( int i = 0; i < table1.Rows.Count; i++ )
                        {
                            DataRow r = table1.Rows[i];
                            sw1.Write( (string)r["ActivityName"] );
                            sw1.Write( "<br>" );
                        }
                        sw1.Close();

                        swfc.setContainer( (string)row2["Context"] );
                        DataTable table2 = WFAssignmentHelper.queryByProcessId( swfc, (long)row2["ProcessId"], true );
						
                        System.IO.StringWriter sw2 = new System.IO.StringWriter();
                        for( int i = 0; i < table2.Rows.Count; i++ )
                        {
                            DataRow r = table2.Rows[i];
                            sw2.Write( (string)r["ActivityName"] );
                            sw2.Write( "<br>" );
                        }
                        sw2.Close();

                        // The container goes back to its earlier value before comparing, so later
                        // users of the context see what they had before.
                        swfc.setContainer( saved );
                        compareResult = sw1.ToString().CompareTo( sw2.ToString() );
                        break;
                    }

                case (int)SortColumnType.DueDate:
                    compareResult = ((DateTime)row1["DueDate"]).CompareTo( (DateTime)row2["DueDate"] );
                    break;

                case (int)SortColumnType.ProcessTime:
                    // Both ages are measured from the same instant, so only the creation dates
                    // matter. Created 10:00 and 11:00 with now at 12:00 give 2h and 1h, so the
                    // older row compares greater and sorts last when ascending.
                    DateTime now = DateTime.Now;
                    TimeSpan t1 = now.Subtract( (DateTime)row1["CreationDate"] );
                    TimeSpan t2 = now.Subtract( (DateTime)row2["CreationDate"] );
                    compareResult = t1.CompareTo( t2 );
                    break;

                case (int)SortColumnType.Title:
                    string taskTitle1 = "";
                    string taskTitle2 = "";
					
                    // A DBNull title counts as an empty string, so rows without a title sort ahead
                    // of titled ones in ascending order.
                    if( row1["TaskItemTitle"] != System.DBNull.Value )
                    {
                        taskTitle1 = (string)row1["TaskItemTitle"];
                    }
                    if( row2["TaskItemTitle"] != System.DBNull.Value )
                    {
                        taskTitle2 = (string)row2["TaskItemTitle"];
                    }
                    compareResult = taskTitle1.CompareTo( taskTitle2 );
                    break;

                case (int)SortColumnType.Assignee:
                    // The user collection is fetched once per Compare call and used to resolve the
                    // actors of both rows.
                    SVUserCollection users = SVUtility.GetUserCollection( web );
                    {
                        string saved = context.getContainer();
                        WFContext swfc = context;
                        swfc.setContainer( (string)row1["Context"] );
                        swfc.SetUseAssignmentView2( useAssignmentView2 );
                        DataTable table1 = WFAssignmentHelper.queryByProcessId( swfc, (long)row1["ProcessId"], true );
						
                        System.IO.StringWriter sw1 = new System.IO.StringWriter();
                        for( int i = 0; i < table1.Rows.Count; i++ )
                        {
                            DataRow r = table1.Rows[i];
                            // Each actor is shown by its user Name when the collection knows the
                            // login, otherwise by the raw login. The names are concatenated with
                            // no separator before the comparison.
                            string userName = (string)r["AssignmentActor"];
                            string displayName = userName;
                            ISVUser svUser = users.GetByUserName( userName );
                            if( svUser != null )
                            {
                                displayName = svUser.Name;
                            }
                            sw1.Write( displayName );
                        }
                        sw1.Close();

                        swfc.setContainer( (string)row2["Context"] );
                        DataTable table2 = WFAssignmentHelper.queryByProcessId( swfc, (long)row2["ProcessId"], true );
						
                        System.IO.StringWriter sw2 = new System.IO.StringWriter();
                        for( int i = 0; i < table2.Rows.Count; i++ )
                        {
                            DataRow r = table2.Rows[i];
                            string userName = (string)r["AssignmentActor"];
                            string displayName = userName;
                            ISVUser svUser = users.GetByUserName( userName );
                            if( svUser != null )
                            {
                                displayName = svUser.Name;
                            }
                            sw2.Write( displayName );
                        }
                        sw2.Close();

                        swfc.setContainer( saved );
                        compareResult = sw1.ToString().CompareTo( sw2.ToString() );
                        break;
                    }

                default:
                    // A code below 100 that matched none of the cases above skips this block and
                    // leaves compareResult at 0.
                    if( sortColumn >= 100 )
                    {
                        string localColumnName = columnIndexes[sortColumn - 100];
                        object column1Value = null;
                        object column2Value = null;

                        try
                        {
                            string refId = (string)row1["ReferenceId"];
                            // A cache hit skips opening the site and web. A Hashtable returns null
                            // both for a missing key and for a stored null, so a lookup that gave
                            // null is tried again on the next comparison.
                            Microsoft.SharePoint.SPListItem wli = (Microsoft.SharePoint.SPListItem)referenceIdToListItem[refId];
                            if( wli == null )
                            {
                                // Context2 and Context are parsed as GUIDs to open the site and
                                // web pair, which the using block disposes when it ends.
                                using( SiteWebPair pair = SVCoreUtility.GetSiteWebPair( new Guid( (string)row1["Context2"] ), new Guid( (string)row1["Context"] ) ) )
                                {
                                    Microsoft.SharePoint.SPSite site = pair.Site;
                                    Microsoft.SharePoint.SPWeb requestedWeb = pair.Web;
                                    // The lookup uses the web opened from the row's
                                    // Context2/Context pair.
                                    wli = SVUtility.GetListItem( refId, requestedWeb );
                                    referenceIdToListItem[refId] = wli;
                                }
                            }
                            if( wli != null )
                            {
                                // Any exception from the lookup or the field read goes to the
                                // catch and leaves column1Value null, so this row is treated as
                                // having no value.
                                column1Value = wli[localColumnName];
                            }
                        }
                        catch( Exception e )
                        {
                            // It is possible that the underlying list item has been deleted.  In
                            // this case, we will end up here.  Just move on without providing a
                            // column value.
                        }

                        try
                        {
                            // The same lookup runs for the second row even when the first failed,
                            // so each side's value is found independently.
                            string refId = (string)row2["ReferenceId"];
                            Microsoft.SharePoint.SPListItem wli = (Microsoft.SharePoint.SPListItem)referenceIdToListItem[refId];
                            if( wli == null )
                            {
                                using( SiteWebPair pair = SVCoreUtility.GetSiteWebPair( new Guid( (string)row2["Context2"] ), new Guid( (string)row2["Context"] ) ) )
                                {
                                    Microsoft.SharePoint.SPSite site = pair.Site;
                                    Microsoft.SharePoint.SPWeb requestedWeb = pair.Web;
                                    wli = SVUtility.GetListItem( refId, requestedWeb );
                                    referenceIdToListItem[refId] = wli;
                                }
                            }
                            if( wli != null )
                            {
                                column2Value = wli[localColumnName];
                            }
                        }
                        catch( Exception e )
                        {
                            // It is possible that the underlying list item has been deleted.  In
                            // this case, we will end up here.  Just move on without providing a
                            // column value.
                        }

                        // A missing value sorts before any present value in ascending order: null
                        // against 5 gives -1, 5 against null gives 1, and two nulls are equal.
                        if( column1Value == null && column2Value == null )
                        {
                            compareResult = 0;
                        }
                        else if( column1Value == null && column2Value != null )
                        {
                            compareResult = -1;
                        }
                        else if( column1Value != null && column2Value == null )
                        {
                            compareResult = 1;
                        }
                        else
                        {
                            // Present values must implement IComparable and accept the other
                            // value's type. This call sits outside the try blocks, so an exception
                            // here reaches the sort.
                            compareResult = ((IComparable)column1Value).CompareTo( column2Value );
                        }
                    }
                    break;
            }

            // Descending flips the sign, so a computed 1 becomes -1 and the later row moves ahead.
            return compareResult * ( sortDirection == SortDirectionType.Ascending ? 1 : -1 );
        }
    }
}
