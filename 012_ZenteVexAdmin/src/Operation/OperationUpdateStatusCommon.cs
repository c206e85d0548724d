/*
 * Gives status-update operations shared helpers: copying user field values from one SharePoint
 * list item to another, reading an item's title, building a document's folder path, and dumping
 * OLE DB commands. Every helper logs through VerboseMsg, which prints only when the verbose flag
 * is set.
 */
using System;
using System.Data.OleDb;
using System.Web;
using System.Web.Security;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using ZenteVex.SVCore;

namespace ZenteVex.Admin.Operation
{
    public class OperationUpdateStatusCommon : OperationCommon
    {
        // inputs
        protected bool verbose;

        public OperationUpdateStatusCommon(bool theVerbose)
        {
            verbose = theVerbose;
        }

        /// <summary>
        /// Walks the destination list's fields, skips base-type, hidden and read-only ones, and
        /// copies each remaining value from the source item by field title. A field that fails to
        /// copy, for example because the source has no field with that title, is logged and
        /// skipped. Update runs once at the end, and only if at least one copy succeeded.
        /// </summary>
        protected void SynchronizeFields(SPListItem theSourceListItem, SPListItem theDestinationListItem)
        {
            bool updated = false;

            VerboseMsg("SynchronizeFields Enter");

            foreach (SPField field in theDestinationListItem.ParentList.Fields)
            {
                if (!field.FromBaseType)
                {
                    if (!field.Hidden && !field.ReadOnlyField)
                    {
                        try
                        {
                            VerboseMsg("Synchronize " + field.Title);
                            theDestinationListItem[field.Title] = theSourceListItem[field.Title];
                            updated = true;
                        }
                        catch (Exception e)
                        {
                            VerboseMsg("SynchronizeFields Exception: " + e.Message);
                        }
                    }
                }
            }

            if (updated)
            {
                VerboseMsg("Updating");
                theDestinationListItem.Update();
            }

            VerboseMsg("SynchronizeFields Exit");
        }

        /// <summary>
        /// Returns the Title value, or the file name for a document library item whose Title is
        /// blank; any exception makes the result null.
        /// </summary>
        protected string GetTitle(SPListItem theListItem)
        {
            string title = null;
            try
            {
                title = SVCoreUtility.GetListItemValueString(theListItem, "Title");

                // if the title value is blank, then everything is not ok
                if (title == null || title.Length == 0)
                {
                    // special case: list is a document list
                    if (theListItem.File != null && theListItem.File.InDocumentLibrary)
                    {
                        title = theListItem.File.Name;
                    }
                }
            }
            catch (Exception e)
            {
                VerboseMsg("GetTitle Exception: " + e.Message);
                title = null;
            }

            VerboseMsg("GetTitle: " + title);
            return title;
        }

        protected string GetFilePath(SPListItem theListItem)
        {
            string path = "";

            // special case: list is a document list
            if (theListItem.File != null)
            {
                string file = theListItem.File.Name;
                SPFolder parentFolder = theListItem.File.ParentFolder;
                // Each parent folder that belongs to a document library puts its name in front, so
                // a.docx in folder Sub becomes Sub/a.docx. The loop stops at the first folder
                // whose library is Guid.Empty, and items without a file return an empty string.
                while (parentFolder != null && parentFolder.ContainingDocumentLibrary != System.Guid.Empty)
                {
                    file = parentFolder.Name + "/" + file;
                    parentFolder = parentFolder.ParentFolder;
                }

                path = file;
            }

            VerboseMsg("GetFilePath: " + path);
            return path;
        }

        private string GetParameters(OleDbCommand theCommand)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            foreach (OleDbParameter param in theCommand.Parameters)
            {
                builder.Append(param.ParameterName);
                builder.Append("=");
                builder.Append(param.Value.ToString());
                builder.Append(",");
            }

            return builder.ToString();
        }

        protected void VerboseDumpCommand(OleDbCommand theCommand)
        {
            if (verbose)
            {
                // Line breaks in the SQL text are turned into spaces so the command prints on one
                // line.
                Console.WriteLine("Command: " + theCommand.CommandText.Replace("\r\n", " "));
                Console.WriteLine("Parameters: " + GetParameters(theCommand));
            }
        }

        protected void VerboseMsg(string s)
        {
            if (verbose)
            {
                Console.WriteLine(s);
            }
        }

    }

}
