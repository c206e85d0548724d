/*
 * Renders a document library tree as an HTML fragment plus client script for a browser-side
 * explorer. The constructor only stores the root INode and page settings. Reading Markup walks the
 * tree through the recursive ProcessNode, which writes JavaScript statements that rebuild each
 * folder with SVCreateFolder and each file with SVCreateFile. Markup wraps that script in a
 * function named after the table id, then appends the toolbar, search box, footer and an inline
 * script that calls the function and then SVCreateTable. GetCount walks the same tree to decide
 * whether a link to the full list is shown, and the counter field is shared by all ProcessNode
 * calls so generated variable names do not repeat.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Resources;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using System.Web.UI;
using System.Web.UI.WebControls;
using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace ZenteVex.View
{
	/// <summary>
	/// **********
	/// This class generates and formats all instances of the List Explorer.
	/// The following is the terminology used to describe the ASP.NET components and their relationships.
	/// **** List Explorer: ****
	/// A List Explorer consists of a parent <span> and currently a javascript <table>. The
	/// parent <span> contains:
	/// ► Some simple links. (View Change, etc)
	/// ► A javascript <table>.
	/// 
	/// In the code, an INode_Root is a List Explorer.
	///
	/// **** Folder: ****
	/// A folder just has all its child nodes. These nodes become rows in the javascript <table>.
	/// A row can be:
	/// ► A Document: This is a asp:Node with Type="document"
	/// ► A Folder: This is a asp:Node with type="folder"
	/// 
	/// ********** 
	/// </summary>
	public class TreeTreeTableImpl : ZenteVex.View.ITree
	{
		/// <summary>
		/// Stores every argument as given with no checks; the tree is read only when Markup or
		/// GetCount is called, so the root must be fully built by then.
		/// </summary>
		public TreeTreeTableImpl(
			string theName, 
			INode theRoot, 
			string theTableId, 
			string theHttpRoot, 
			string theDocumentLibraryName,
			string theListName,
			string theDisplayFormUrl,
			string theEditFormUrl,
			int    theMaxDisplay,
			bool   theOverflowFlag,
			string theDateFormat
		)
		{
			name = theName ; 
			root = theRoot ; 
			tableId = theTableId ; 
			httpRoot = theHttpRoot ; 
			documentLibraryName = theDocumentLibraryName ;
			listName = theListName ;
			displayFormUrl = theDisplayFormUrl ;
			editFormUrl = theEditFormUrl ;
			maxDisplay = theMaxDisplay ;
			overflow = theOverflowFlag ;
            dateFormat = theDateFormat ; 

		}

		/// <summary>
		/// Set by the caller; when true, Markup shows the link to the full list even if the tree
		/// itself is small.
		/// </summary>
		public bool Overflow 
		{
			get 
			{
				return overflow;
			}
		}

		public string Name {
			get 
			{
				return name;
			}
		}

		public INode Root {
			get 
			{
				return root;
			}
		}

		/// <summary>
		/// Counts the node itself plus all its descendants, folders and files alike, so a root
		/// holding two files and one empty folder gives 1 + 1 + 1 + 1 = 4.
		/// </summary>
		private int GetCount (INode theNode)
		{
			int count = 0;

			// The leaf branch gives the same 1 as the loop branch with no children; both paths
			// count the node once.
			if ( theNode.ChildCount == 0 )
			{
				count = 1;
			}
			else 
			{
				count = 1;
				
				for ( int i = 0 ; i < theNode.ChildCount ; i++ ) 
				{
					count += GetCount((INode)theNode.Children[i]);
				}
			}
			return count;
		}

		public int GetCount() {
			return GetCount(root);
		}


		/// <summary>
		/// Builds a slash-separated path from the node up to, but not including, the root; for root
		/// &gt; Reports &gt; a.doc the result is "Reports/a.doc".
		/// </summary>
		private string GetFullNodeName(INode theNode)
		{
			string fullName = theNode.Name;
			theNode = theNode.Parent;
			// The loop stops at the node whose Parent is null, so the root's name never enters the
			// path, and a node directly under the root yields just its own name.
			while ( theNode != null && theNode.Parent != null )
			{
				fullName = theNode.Name + "/" + fullName;
				theNode = theNode.Parent;
			}

			return fullName;
		}

		/// <summary>
		/// Writes script for one folder and, recursively, its subfolders, returning the JavaScript
		/// variable name that holds the folder. Child folders are written before the parent's
		/// SVCreateFolder line, so every pushed variable is already defined when the parent's array
		/// uses it.
		/// </summary>
		private	string ProcessNode(INode theNode, StringWriter sw, int theLevel)
		{
			trace_logger.Entering();

			string folderPrefix = "folder" ;
			// Each call takes two counter values, so on a fresh instance the root becomes folder1
			// with contents2, and its first subfolder folder3 with contents4.
			string folderName = folderPrefix + counter++;

			string contentsPrefix = "contents";
			string contentsName = contentsPrefix + counter++;

			// The contents array is declared first so the pushes below, including those written
			// after deeper recursion, have a target.
			sw.WriteLine("var " + contentsName + " = new Array();");

			foreach ( INode child in theNode.Children )
			{
				if (child.Type == INode_Fields.FOLDER_TYPE ) 
				{
					// Recursion writes the whole subtree's script before this push, which keeps
					// the output in definition-before-use order.
					string childFolderName = ProcessNode (child, sw, theLevel+1);
					sw.WriteLine(contentsName + ".push(" + childFolderName + ");");
				}
				else 
				{
					// SafeToString is used for fields that may be missing on an item before they
					// are script-encoded.
					string desc = SVUtility.SafeToString(child["Description"]);
					string title = SVUtility.SafeToString(child["Title"]);
					// The text fields are passed through SPEncode.ScriptEncode and placed inside
					// quotes. The remaining values are concatenated as their string form, without
					// quotes. The argument order must match the parameters of the client-side
					// SVCreateFile.
					string line = contentsName + 
						".push(SVCreateFile(" +
						child["IndexId"] + ", \"" +
						SPEncode.ScriptEncode(child.Name) + "\", \"" +
						SPEncode.ScriptEncode(GetFullNodeName(child)) + "\", \"" +
						SPEncode.ScriptEncode(desc) + "\", \"" +
						SPEncode.ScriptEncode((string)child["ModifiedBy"]) + "\", \"" +
						SPEncode.ScriptEncode((string)child["CheckedOutBy"]) + "\", " + 
						child["CheckedOutToCurrentUser"] + ", \"" +
						SPEncode.ScriptEncode(httpRoot) + "\", \"" +
						SPEncode.ScriptEncode(documentLibraryName) + "\", \"" + 
						SPEncode.ScriptEncode(listName) + "\", \"" +
						SPEncode.ScriptEncode(displayFormUrl) + "\", \"" +
						SPEncode.ScriptEncode(editFormUrl) + "\", \"" +
						SPEncode.ScriptEncode(SVUtility.SafeToString(child["IconUrl"])) + "\", \"" +
						SPEncode.ScriptEncode(SVUtility.SafeToString(child["EditText"])) + "\", \"" +
						SPEncode.ScriptEncode(SVUtility.SafeToString(child["OpenControl"])) + "\", " +
						child["ProcessRunning"] + ", "	+
						child["LastApprovedVersion"] + ", "	+
						child["ManageLists"] + ", "	+
						child["DeleteItems"] + ", " +
						"'" + SPEncode.ScriptEncode(title) + "'" + ", " +
						child["Version"] + ", " +
						child["ApprovalStatus"] + ", " +
						1	+
						"));" ;

					sw.WriteLine(line);

					// Counts file rows across the life of the instance; it is used only in debug
					// logging.
					numberProcessed++;
					if (logger.IsDebugEnabled)
					{
					    logger.Debug("Line: {0}", line);
					    logger.Debug("Number Processed: {0}", numberProcessed);
					}
				}
				
			}
			// The folder is created with two empty string arguments and the literal 1 before its
			// contents array.
			sw.WriteLine ("var " + folderName + " = SVCreateFolder(" + "\"" + SPEncode.ScriptEncode(theNode.Name) + "\"" + ", \"\", \"\"" + ", 1, " + contentsName + ");");

			trace_logger.Exiting();

			return folderName;
		}

		/// <summary>
		/// Returns the same text as Markup, which is rebuilt on every call.
		/// </summary>
		public string GetMarkup (string theContents)
		{
			return Markup;
		}

		public string Markup	
		{
			get 
			{
				trace_logger.Entering();

				// Localized tooltip and link texts are read from the ZenteVex resources in this
				// assembly.
				ResourceManager resManager = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

				DateTime startTime = DateTime.Now;

				StringWriter sw = new StringWriter();

				sw.WriteLine("<script language=\"javascript\">");

				// The generated tree is wrapped in a function named after the table id, so several
				// explorers on one page each get their own builder and it runs only when called
				// from the inline script at the end of the markup.
				sw.WriteLine("function SVCreateTable_" + tableId + "()");
				sw.WriteLine("{");
				if (timer_logger.IsDebugEnabled)
				{
				    timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(startTime), "A");
				}
				string rootVarName = ProcessNode(root, sw, 0);

				if (timer_logger.IsDebugEnabled)
				{
				    timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(startTime), "B");
				}
				// The root is tied to the id tableId + "-1", so with table id "t" the hierarchy is
				// fixed under "t-1".
				sw.WriteLine ("SVFixHierarchy(" + rootVarName + ", \"" + tableId + "-1" + "\");");
				sw.WriteLine ("var currentMap = SVCreateMap(" + rootVarName + ");");
				{
					// The explorer state starts with a navigation stack holding one entry whose
					// current and root folders are both the root, plus the map built from it.
					sw.WriteLine ("var explorerInfo = new Object();");
					sw.WriteLine ("var nodeInfo = new Object();");
					sw.WriteLine ("nodeInfo.current = " + rootVarName + ";");
					sw.WriteLine ("nodeInfo.root = " + rootVarName + ";");
					sw.WriteLine ("nodeInfo.map = currentMap;");
					sw.WriteLine ("explorerInfo.nodeInfoStack = new Array();");
					sw.WriteLine ("explorerInfo.nodeInfoStack.push(nodeInfo);");
					// The state is stored under the table id in document.svExplorerInfos, which
					// must already be an object on the page or this assignment fails in the
					// browser.
					sw.WriteLine ("document.svExplorerInfos[\"" + tableId + "\"] = explorerInfo;");
				}
				sw.WriteLine("}");
				sw.WriteLine("</script>");

				sw.Flush();

				if (timer_logger.IsDebugEnabled)
				{
				    timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(startTime), "C");
				}
				string myTableId = tableId;
				string firstColumnMarkup = "";

				// A non-empty license message is wrapped in a table row with the expiration notice
				// class, and the wrapped form is also passed escaped to SVCreateTable.
				string bannerStr = SVLicenseManager.GetInstance().Results.Message;
				if ( bannerStr != null && bannerStr.Length > 0 )
				{
					bannerStr = "<tr><td class=\"sv-expiration-notice\">" + bannerStr + "</td></tr>";
				}

				int maxDisplayStr = maxDisplay;
				string documentLibraryNameStr = documentLibraryName;
				// Strips a trailing slash before appending the library, so a root of "X/" or "X"
				// with library "Docs" both give "X/Docs" before URL encoding; the More Items and
				// upload links are built on it.
				string httpRootStr = SPEncode.UrlEncodeAsUrl(SVUtility.StripTrailingSlash(httpRoot) + "/" + documentLibraryName) ;
				string script = sw.ToString();
				// The search link reads this.previousSibling.previousSibling.value, which relies
				// on the text input being followed by exactly one text node (the two nbsp
				// entities) before the link. Inserting markup between them changes which element
				// is read. The More Items row appears when GetCount() exceeds maxDisplay; that
				// count includes the root and folders, so with maxDisplay 3 a root holding three
				// files counts 4 and shows the link. The closing script calls SVCreateTable_ for
				// the table id before SVCreateTable, so the explorer state is registered first.
				string display = "<span>\r\n\t\t\t\t\t" +
				 //
				// This block generates the "up one level", "flat mode" and "tree mode" links.
				// 
				"<br/><br/>\r\n\t\t\t\t\t" + 
				"<a href=\"javascript:void(0)\" onclick=\"javascript:SVOnUpOneLevel('" + myTableId + "');\">" + 
				"<span title=\"" + resManager.GetString("View.TreeTreeTableImpl.UpOneLevel") + "\" style=\"DISPLAY: inline-block; " + 
				"background-image: url(/_layouts/images/zentevex_upfolder.png); " + 
    			"FILTER: " + 
				"progid:DXImageTransform.Microsoft.AlphaImageLoader(src='_layouts/images/zentevex_upfolder.png', sizingMethod='scale'); " + 
				"WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;\"></span></a>" + 
				"&nbsp;&nbsp;" +
				"<a href=\"javascript:void(0);\" onclick=\"javascript:SVOnSetFlatMode('" + myTableId + "', " + maxDisplay + ")\">" + 
				"<span title=\"" + resManager.GetString("View.TreeTreeTableImpl.FlatMode") + "\" " + 
				"style=\"DISPLAY: inline-block; " +
				"background-image: url(/_layouts/images/zentevex_flat_mode.png);" + 
				"FILTER: " + 
				"progid:DXImageTransform.Microsoft.AlphaImageLoader(src='_layouts/images/zentevex_flat_mode.png', sizingMethod='scale'); " + 
				"WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;\">" +
				"</span>" +
				"</a>" + 
				"&nbsp;&nbsp;" +
				"<a href=\"javascript:void(0);\" onclick=\"javascript:SVOnSetTreeMode('" + myTableId + "')\">" + 
				"<span title=\"" + resManager.GetString("View.TreeTreeTableImpl.TreeMode") + "\" style=\"DISPLAY: inline-block; " + 
				"background-image: url(/_layouts/images/zentevex_tree_mode.png); " +
				"FILTER: " + 
				"progid:DXImageTransform.Microsoft.AlphaImageLoader(src='_layouts/images/zentevex_tree_mode.png', sizingMethod='scale'); " + 
				"WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;\"></span></a>" + 
				"&nbsp;&nbsp;&nbsp;\r\n\t\t\t\t\t" + 
				//
				// This block generates the search box and associated buttons.
				// 
				"<input type=\"text\" id=\"" + myTableId + "_search_text\">" + 
				"&nbsp;&nbsp;" +
				"<a href=\"javascript:void(0);\" onclick=\"javascript:SVOnSearch('" + myTableId + "', this.previousSibling.previousSibling.value)\">" + 
				"<span title=\"" + resManager.GetString("ExplorerWebPart.Filter") + "\" style=\"DISPLAY: inline-block; " + 
				"background-image: url(/_layouts/images/zentevex_search.png); " +
				"FILTER: " + 
				"progid:DXImageTransform.Microsoft.AlphaImageLoader(src='_layouts/images/zentevex_search.png', sizingMethod='scale'); " + 
				"WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;\"></span></a>" + 
				"&nbsp;&nbsp" +
				"<a href=\"javascript:void(0);\" onclick=\"javascript:SVOnResetSearch('" + myTableId + "');\">" + 
				"<span title=\"" + resManager.GetString("ExplorerWebPart.RemoveFilter") + "\" style=\"DISPLAY: inline-block; " +
				"background-image: url(/_layouts/images/zentevex_cancel_search.png); " +
				"FILTER: " + 
				"progid:DXImageTransform.Microsoft.AlphaImageLoader(src='_layouts/images/zentevex_cancel_search.png', sizingMethod='scale'); " + 
				"WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;\"></span></a><br/>\r\n\t\t\t\t\t" +
				//
				// The following span will be filled with the breadcrumb hierarchy, if there is one.
				// Followed by putting the MOSS list into its place.
				//
				"<span id=\"" + myTableId + "_breadcrumb_span\" class=\"sv-breadcrumb\"></span><br/>\r\n\t\t\t\t\t"+
				"<span id=\"" + myTableId + "_span\"></span><br/>\r\n\t\t\t\t\t\t"+
				//
				// This block generate the "more item", and "zentevex" footer.
				// This block is coupled with the javascript (SVShowGroupCountIfMoreThanMax)
				// which hides the "expand group" button. And also "List of all files...".
				//
				"<table width=\"100%\">" +
				(GetCount() > maxDisplay || Overflow ? "<tr><td><a href=\"" + httpRootStr + "/Forms/AllItems.aspx\">" + resManager.GetString("Common.MoreItems") + "</a><br><img src=\"/_layouts/images/blank.gif\" height=\"10\" width=\"1\"></td></tr>" : "") +
					"\r\n\t\t\t\t\t\t\t<tr>" + 
						"\r\n\t\t\t\t\t\t\t\t<td style=\"border-top: #2254b1 1px solid\">" +
							"\r\n\t\t\t\t\t\t\t\t\t<a href=\"javascript:void(0);\" onclick=\"javascript:SVLaunchAbout();\">" +
								"\r\n\t\t\t\t\t\t\t\t\t\t<img border=\"0\" src=\"/_layouts/images/zentevex_footer.png\">" +
							"\r\n\t\t\t\t\t\t\t\t\t</a>" +
						"\r\n\t\t\t\t\t\t\t\t</td>" +
					"\r\n\t\t\t\t\t\t\t</tr>" +
					"\r\n\t\t\t\t\t\t\t<tr>\r\n\t\t\t\t\t\t\t\t<td>" +
					bannerStr + 
					"\r\n\t\t\t\t\t\t\t\t</td>\r\n\t\t\t\t\t\t\t</tr>" +
				"\r\n\t\t\t\t\t\t</table>" +
				"\r\n\t\t\t\t\t<img src=\"/_layouts/images/rect.gif\">" +
                "\r\n\t\t\t\t\t<a class=\"ms-addnew\" style=\"font-size: 8pt; font-weight: normal;\" ID=\"" + myTableId + "_newdocument\" " + 
                    " href=\"" + httpRootStr + "/Forms/Upload.aspx\"" + 
                    " onclick=\"javascript:SVNewItem(this, '" + myTableId + "');javascript:return false;\"" + 
                    " target=\"_self\">" + 
                    resManager.GetString("ExplorerWebPart.AddNewDocument") + 
                "</a><br/>" + 
				firstColumnMarkup + 
				"\r\n\t\t\t\t\t<script language=\"javascript\">" + 
				"\r\n\t\t\t\t\tSVCreateTable_" + myTableId + "();" + 
				"\r\n\t\t\t\t\tSVCreateTable('" + myTableId + "' , '" + SVUtility.EscapeJavascriptString(bannerStr) + "', " + maxDisplay + ", '', false);" + 
				"\r\n\t\t\t\t\t</script>" +
				"\r\n\t\t\t\t\t</span>" +
				"\r\n\t";

                // Timer points A to D log the time elapsed since the start of this getter, to show
                // which stage takes the time.
                if (timer_logger.IsDebugEnabled)
                {
                    timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(startTime), "D");
                }

                // The script block comes before the display span, so the SVCreateTable_ function
                // is defined before the inline script inside the span calls it.
                string html = script + display;

				if (timer_logger.IsDebugEnabled)
				{
				    timer_logger.Debug("TreeTreeTableImpl Time: {0}", DateTime.Now.Subtract(startTime));
                }

                trace_logger.Exiting();

				return html;
			}
		}
		//
		// Instance Fields
		//
		private INode root ;
		private string name;
		private string tableId;
		private string httpRoot ;
		private string documentLibraryName;
		private string listName;
		private string displayFormUrl;
		private string editFormUrl;
		private string dateFormat; 
		private int maxDisplay ;
		private int numberProcessed;
		private bool overflow;

		/// <summary>
		/// Shared by every ProcessNode call on this instance and never reset, so names from a later
		/// Markup call continue from where the last one ended.
		/// </summary>
		int counter = 1;

		/// <summary>
		/// Three loggers are named from the declaring type, with Trace. and Timer. prefixes, so
		/// trace and timing output can be enabled separately from normal debug logging.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace."+MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer."+MethodBase.GetCurrentMethod().DeclaringType.ToString());

		private const bool ENABLE_DEBUGGING_TEXTAREA = false;
	}
}
