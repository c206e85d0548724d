/*
 * Presents one SharePoint document-library item as a leaf file node through INode. The constructor
 * stores the item, its directory parent, an id and a process-running flag. Name, Url and the date
 * attributes are read from the item's file on each access. The string indexer maps a fixed set of
 * key names to item or file properties and falls back to a raw field lookup for any other key.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;

namespace ZenteVex.View
{
    public class NodeFileSPListItemWss3Impl : INode
    {
        #region .  Logging support  .
        /// <summary>
        /// Named after the declaring type; the next two reuse that name with Trace. and Timer.
        /// prefixes, and the indexer is wrapped by the trace logger.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
	    #endregion

        private int id;
        private SPListItem listItem;
        private NodeDirectoryImpl parent;
        /// <summary>
        /// Supplied by the caller and returned unchanged for the ProcessRunning key.
        /// </summary>
        private bool processRunning;

        public NodeFileSPListItemWss3Impl(int theId, NodeDirectoryImpl theParent, SPListItem theListItem, bool theProcessRunning)
        {
            id = theId;
            parent = theParent;
            listItem = theListItem;
            processRunning = theProcessRunning;
        }

        #region INode Members

        public int Id
        {
            get { return id; }
        }

        public int Type
        {
            get { return INode_Fields.FILE_TYPE; }
        }

        public string Name
        {
            get { return listItem.File.Name; }
        }

        public string ImageName
        {
            get { return "page.gif"; }
        }

        public string Url
        {
            get { return listItem.File.Url; }
        }

        public INode Parent
        {
            get
            {
                return parent;
            }
            set
            {
                // The cast throws InvalidCastException for any INode that is not a
                // NodeDirectoryImpl; null passes through.
                parent = (NodeDirectoryImpl)value;
            }
        }

        public System.Collections.IList Children
        {
            // A file is a leaf: null rather than an empty list, with ChildCount fixed at 0.
            get { return null; }
        }

        public int ChildCount
        {
            get { return 0; }
        }

        public object this[string theKey]
        {
            get
            {
                trace_logger.Entering();

                object attribValue = null;
                // Keys match exactly and case-sensitively. The value type depends on the key: int
                // for IndexId and ApprovalStatus, bool for ProcessRunning, strings for the other
                // named keys, and whatever the field holds otherwise.
                if (theKey == "IndexId")
                {
                    attribValue = ((SPItem)listItem).ID;
                }
                else if (theKey == "ModifiedBy")
                {
                    try
                    {
                        // A missing SVSubmitter field or a read failure is swallowed, so the
                        // Editor fallback below still runs.
                        attribValue = SVUtility.SafeToString(((SPItem)listItem)["SVSubmitter"]);
                    }
                    catch (Exception)
                    {
                    }
                    if (attribValue == null || attribValue.ToString().Length == 0)
                    {
                        // The Editor value is really an SPUser object, not a string.
                        attribValue = SVUtility.StripId(SVUtility.SafeToString(((SPItem)listItem)["Editor"]));
                    }
                }
                else if (theKey == "CheckedOutBy")
                {
                    attribValue = SVUtility.SafeToString(((SPItem)listItem)[SVConstants.SPFIELD_DOCLIBCHECKEDOUTTITLE]);
                }
                else if (theKey == "IconUrl")
                {
                    if (listItem.File != null)
                    {
                        attribValue = listItem.File.IconUrl;
                    }
                    else
                    {
                        // An empty string, not null, when the item has no file.
                        attribValue = @"";
                    }
                }
                else if (theKey == "ApprovalStatus")
                {
                    // The moderation status is returned as its integer enum value, and 0 when the
                    // item has no moderation information.
                    if (listItem.ModerationInformation != null)
                    {
                        attribValue = (int)listItem.ModerationInformation.Status;
                    }
                    else
                    {
                        attribValue = 0;
                    }
                }

                else if (theKey == "ProcessRunning")
                {
                    attribValue = processRunning;
                }
                else if (theKey.Equals("ModifiedDate") || theKey.Equals("Modified Date") || theKey.Equals("Modified"))
                {
                    DateTime dt = listItem.File.TimeLastModified;
                    // The G pattern is the current culture's short date followed by its long time,
                    // so the text depends on the server's culture settings.
                    attribValue = dt.ToString("G");
                }
                else if (theKey.Equals("CreatedDate") || theKey.Equals("Created Date"))
                {
                    attribValue = listItem.File.TimeCreated.ToString("G");
                }
                else if (theKey.Equals("CreatedBy") || theKey.Equals("Created By"))
                {
                    try
                    {
                        // Any failure reading the author's login name, including a null Author,
                        // yields an empty string.
                        attribValue = listItem.File.Author.LoginName;
                    }
                    catch (Exception)
                    {
                        attribValue = @"";
                    }
                }
                else
                {
                    try
                    {
                        // Any other key is read as a raw item field; an unknown field name or
                        // another error gives an empty string.
                        attribValue = ((SPItem)listItem)[theKey];


                    }
                    catch (Exception)
                    {
                        attribValue = "";
                    }
                }


                trace_logger.Exiting();
                return attribValue;
            }
        }

        #endregion
    }
}
