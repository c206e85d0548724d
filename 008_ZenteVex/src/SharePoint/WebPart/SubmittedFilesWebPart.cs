/*
 * Renders SharePoint list items as HTML table cells and caches finished table markup. Each
 * ColumnTextExtractor subclass takes one list item and its row index and returns a complete td
 * element, while GetTitle supplies the header text. The name and status extractors build a
 * reference id of the form "listId;itemId", which is used both as the key into the shared
 * running-process hashtable and as an argument to client-side script functions. PageCache stores
 * markup in a hashtable keyed by table id, holding a hashtable keyed by checksum, and keeps an
 * insertion-order list for eviction. Every PageCache operation takes a lock on the instance.
 * SPFileComparerImpl orders SPFile objects by Name.
 */
using System;
using System.Runtime.InteropServices;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using ZenteVex.SVCore;


namespace ZenteVex.SharePoint.WebPart
{
	class SPFileComparerImpl : System.Collections.IComparer
	{
		public int Compare(object x, object y)
		{
			// Uses string.CompareTo, which compares by culture, and throws InvalidCastException if
			// either argument is not an SPFile.
			return ((SPFile) x).Name.CompareTo(((SPFile) y).Name);
		}
	}


	internal abstract class ColumnTextExtractor
	{
		private string title;


		internal ColumnTextExtractor(string theTitle)
		{
			title = theTitle;
		}


		/// <summary>
		/// Implementations return a whole cell including the td tags, and theIndex is the row
		/// position used to build element ids.
		/// </summary>
		public abstract string GetColumnText(SPListItem theListItem, int theIndex);


		internal string GetTitle()
		{
			return title;
		}
	}


	internal class ColumnTextExtractorAttributeImpl : ColumnTextExtractor
	{
		private string attributeName;


		internal ColumnTextExtractorAttributeImpl(string theTitle, string theAttributeName)
			: base(theTitle)
		{
			attributeName = theAttributeName;
		}


		public override string GetColumnText(SPListItem theListItem, int theIndex)
		{
			string output = "";
			// Any failure while reading the field or converting it is swallowed, leaving an empty
			// cell.
			try
			{
				object _value = theListItem[attributeName];

				if (_value != null)
				{
					// This field holds an integer that is turned into the SPModerationStatusType
					// name, so 2 becomes "Pending"; a number outside the enum prints as digits.
					if (attributeName == "Approval Status")
					{
						output = ((SPModerationStatusType) Convert.ToInt32(_value)).ToString();
					}
					else
					{
						output = _value.ToString();
					}
				}
			}
			catch (Exception)
			{
			}

			// Encoding runs after the try block, so it applies to every value, including the empty
			// string.
			output = SPHttpUtility.HtmlEncode(output);

			output = "<td>" + output + "</td>";
			return output;
		}
	}


	internal class ColumnTextExtractorNameImpl : ColumnTextExtractor
	{

		private System.Collections.Hashtable runningProcesses;
		private string tableId;
		private string parentListId;



		internal ColumnTextExtractorNameImpl(System.Collections.Hashtable theRunningProcesses, string theTitle, string theTableId, string theParentListId)
			: base(theTitle)
		{
			runningProcesses = theRunningProcesses;
			tableId = theTableId;
			parentListId = theParentListId;
		}


		public override string GetColumnText(SPListItem theListItem, int theIndex)
		{
			System.IO.StringWriter stringWriter = new System.IO.StringWriter();
			HtmlTextWriter writer = new HtmlTextWriter(stringWriter);

			// With list id "L", item 7, tableId "T" and index 3, this yields referenceId "L;7",
			// rowId "T_3", processId "T_3_table", and an image id of "T_3_img".
			string referenceId = parentListId + ";" + theListItem.ID;
			string rowId = tableId + "_" + theIndex;
			string processId = rowId + "_table";
			string layoutsPath = "_layouts";
			// Overwrites the initial "_layouts" and trims the leading slash, so the link below is
			// relative to the current page URL.
			layoutsPath = ZenteVex.SVCore.SVCoreUtility.GetLayoutsPath(theListItem.Web.Site.CompatibilityLevel).TrimStart('/');

			writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-vb-title");
			// AddAttribute calls queue attributes for the next RenderBeginTag, so they must come
			// before the tag they belong to.
			writer.AddAttribute("onmouseover", "javascript:SVOnMouseOver(this, '" + rowId + "');");
			writer.AddAttribute("onmouseout", "javascript:SVOnMouseOut(this, '" + rowId + "');");
			writer.RenderBeginTag(HtmlTextWriterTag.Td);

			writer.AddAttribute("ReferenceId", referenceId);
			writer.AddAttribute(HtmlTextWriterAttribute.Id, processId);
			writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
			writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
			writer.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
			writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");

			// The web URL is script-encoded because it sits inside a single-quoted JavaScript
			// string.
			writer.AddAttribute("onmousedown", "javascript:SVOnMouseDownBuildMenu(this, event, '" + referenceId + "', '" + rowId + "', '" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode(theListItem.ParentList.ParentWeb.Url) + "');");

			writer.RenderBeginTag(HtmlTextWriterTag.Table);
			writer.RenderBeginTag(HtmlTextWriterTag.Tr);

			writer.RenderBeginTag(HtmlTextWriterTag.Td);

			writer.AddAttribute(HtmlTextWriterAttribute.Target, "_blank");
			writer.AddAttribute(HtmlTextWriterAttribute.Href, layoutsPath + "/launch_file.zentevex.aspx?ReferenceId=" + referenceId);
			writer.AddAttribute("onmouseup", "javascript:SVOnAnchorUp();");
			writer.AddAttribute("onmousedown", "javascript:SVOnAnchorDown();");
			writer.AddAttribute("onmouseout", "javascript:SVOnAnchorOut();");

			writer.RenderBeginTag(HtmlTextWriterTag.A);
			// The item name is HTML-encoded as it is written.
			writer.WriteEncodedText(theListItem.Name);
			writer.RenderEndTag();
			writer.RenderEndTag();

			writer.AddAttribute(HtmlTextWriterAttribute.Align, "right");
			writer.RenderBeginTag(HtmlTextWriterTag.Td);
			writer.AddAttribute(HtmlTextWriterAttribute.Id, tableId + "_" + theIndex + "_img");
			writer.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/blank.gif");
			writer.AddAttribute(HtmlTextWriterAttribute.Width, "13");
			writer.RenderBeginTag(HtmlTextWriterTag.Img);
			writer.RenderEndTag();
			writer.RenderEndTag();

			// Closes the tr, the table and the outer td; the number of RenderEndTag calls must
			// match the open tags.
			writer.RenderEndTag();
			writer.RenderEndTag();
			writer.RenderEndTag();

			// Close flushes the HtmlTextWriter before the StringWriter contents are read.
			writer.Close();
			return stringWriter.ToString();
		}
	}


	internal class ColumnTextExtractorCheckedOutToImpl : ColumnTextExtractor
	{
		internal ColumnTextExtractorCheckedOutToImpl(string theTitle)
			: base(theTitle)
		{
		}


		public override string GetColumnText(SPListItem theListItem, int theIndex)
		{
			string output = "";
			// A null CheckedOutBy means the file is not checked out, which gives an empty cell.
			if (theListItem.File.CheckedOutBy != null)
			{
				output = SPHttpUtility.HtmlEncode(theListItem.File.CheckedOutBy.Name);
			}

			output = "<td>" + output + "</td>";
			return output;
		}
	}


	internal class ColumnTextExtractorStatusImpl : ColumnTextExtractor
	{
		System.Collections.Hashtable runningProcesses;
		string parentListId;
		string url;

		/// <summary>
		/// A single static ResourceManager supplies tooltip strings to every instance.
		/// </summary>
		private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());


		internal ColumnTextExtractorStatusImpl(System.Collections.Hashtable theRunningProcesses, string theParentListId, string theUrl)
			: base("&nbsp;")
		{
			runningProcesses = theRunningProcesses;
			parentListId = theParentListId;
			url = theUrl;
		}


		public override string GetColumnText(SPListItem theListItem, int theIndex)
		{
			string output = "&nbsp;";

			string imageUrl = null;
			string toolTip = null;
			string referenceId = parentListId + ";" + theListItem.ID;
			// The running check comes first, so an item that is both running and pending shows the
			// running icon. Only a non-null value under the key matters here.
			if (runningProcesses[referenceId] != null)
			{
				imageUrl = "/_layouts/images/zentevex_running_process.gif";
				toolTip = rm.GetString("Common.Running");
			}
			else if ((theListItem.ModerationInformation != null) && (theListItem.ModerationInformation.Status == SPModerationStatusType.Pending))
			{
				imageUrl = "/_layouts/images/zentevex_pending_item.gif";
				toolTip = rm.GetString("Common.Pending");
			}
			else if ((theListItem.ModerationInformation != null) && (theListItem.ModerationInformation.Status == SPModerationStatusType.Denied))
			{
				imageUrl = "/_layouts/images/zentevex_rejected_process.gif";
				toolTip = rm.GetString("Common.Rejected");
			}

			// When no case matched, the cell keeps its &nbsp; content.
			if (imageUrl != null)
			{
				output = "<a href=\"javascript:SVNavigateToHistoryAspx('" + url + "', 'View=RunningOrCompleted&ReferenceId=" + referenceId + "');\"><img alt=\"" + toolTip + "\" src=\"" + imageUrl + "\" border=\"0\"></a>";
			}

			output = "<td>" + output + "</td>";
			return output;
		}

	}


	internal class ColumnTextExtractorIconImpl : ColumnTextExtractor
	{
		internal ColumnTextExtractorIconImpl()
			: base("&nbsp;")
		{
		}


		public override string GetColumnText(SPListItem theListItem, int theIndex)
		{
			string output = "&nbsp;";

			string tempIconUrl = theListItem.File.IconUrl;
			// A null or empty icon URL leaves only &nbsp; in the cell.
			if ((tempIconUrl != null) && (tempIconUrl.Length > 0))
			{
				output = "&nbsp;&nbsp;<img src=\"/_layouts/images/" + tempIconUrl + "\" border=\"0\">";
			}

			output = "<td>" + output + "</td>";
			return output;
		}
	}


	internal class PageCache
	{
		private int maxCount;
		/// <summary>
		/// Holds the (tableId, checksum) pairs in insertion order, oldest first, so eviction can
		/// remove entries from the front.
		/// </summary>
		private System.Collections.ArrayList items = new System.Collections.ArrayList();
		private System.Collections.Hashtable cache = new System.Collections.Hashtable();


		internal PageCache(int theMaxCount)
		{
			maxCount = theMaxCount;
		}


		internal string GetEntry(string theTableId, string theCrc32)
		{
			lock (this)
			{
				string output = null;

				System.Collections.Hashtable theSubCache = (System.Collections.Hashtable) cache[theTableId];
				if (theSubCache != null)
				{
					// Returns null when either the table or the checksum is unknown.
					output = (string) theSubCache[theCrc32];
				}

				return output;
			}
		}


		internal void AddEntry(string theTableId, string theCrc32, string theMarkup)
		{
			lock (this)
			{
				System.Collections.Hashtable theSubCache = (System.Collections.Hashtable) cache[theTableId];
				if (theSubCache == null)
				{
					theSubCache = new System.Collections.Hashtable();
					cache[theTableId] = theSubCache;
				}

				theSubCache[theCrc32] = theMarkup;
				// Adding an existing pair again overwrites its markup but appends a second order
				// entry.
				items.Add(new string[] {theTableId, theCrc32});

				// remove the oldest cache items when max cache items reached
				if (items.Count > maxCount)
				{
					// Evicts a fifth of the capacity, with a minimum of one. For example, with
					// maxCount 100 the 101st add removes the 20 oldest pairs, leaving 81; with
					// maxCount 3 it removes one pair.
					int removeCount = Math.Max(maxCount / 5, 1);
					for (int i = 0; i < removeCount; i++)
					{
						if (items.Count == 0)
						{
							break;
						}

						string[] latestItem = (string[]) items[0];
						items.RemoveAt(0);

						theSubCache = (System.Collections.Hashtable) cache[latestItem[0]];
						if (theSubCache != null)
						{
							theSubCache.Remove(latestItem[1]);
							// Empty per-table hashtables are dropped so that lookups and Dump find
							// no stale tables.
							if (theSubCache.Count == 0)
							{
								cache.Remove(latestItem[0]);
							}
						}
					}
				}
			}
		}


		/// <summary>
		/// Removes all cached markup and order entries for one table, but only if that table
		/// currently has a sub-cache.
		/// </summary>
		internal void Dump(string theTableId)
		{
			lock (this)
			{
				System.Collections.Hashtable theSubCache = (System.Collections.Hashtable) cache[theTableId];
				if (theSubCache != null)
				{
					cache.Remove(theTableId);
					for (int i = 0; i < items.Count; i++)
					{
						string[] item = (string[]) items[i];
						if (item[0] == theTableId)
						{
							items.RemoveAt(i);
							// Steps back one position because RemoveAt shifts the later items down
							// by one.
							i--;
						}
					}
				}
			}
		}
	}
}
