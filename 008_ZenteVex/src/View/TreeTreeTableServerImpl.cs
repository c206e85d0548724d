/*
 * Renders a folder tree of document nodes as HTML plus inline JavaScript for a client-side
 * explorer table. ProcessNode walks the INode tree depth-first and writes script into a
 * StringWriter. For each folder it declares a contents array, recurses into subfolders, and pushes
 * files built with SVCreateFile; it then closes the folder with SVCreateFolder. GetMarkup and
 * Markup wrap that script in an SVCreateTable_<tableId> function, then append the toolbar, hidden
 * fields, breadcrumb, filter notice, page links and a script block that calls the function and
 * then SVCreateTable. The counter field is shared by every ProcessNode call and is never reset, so
 * variable names stay unique across repeated renders of one instance.
 */
using System;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.Core;

namespace ZenteVex.View
{
	/// <summary>
	/// Holds the render settings passed to the constructor; no field is reassigned after
	/// construction except counter.
	/// </summary>
	public class TreeTreeTableServerImpl : ITree
	{
		/// <summary>
		/// Main logger named after the declaring type; the next two add "Trace." and "Timer."
		/// prefixes so entry/exit tracing and elapsed-time points can be switched on apart from it.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace."+System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer."+System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		private INode root;
		private string name;
		/// <summary>
		/// Suffix of the generated function and hidden field ids, and the key under
		/// document.svExplorerInfos, so several tables on one page stay apart.
		/// </summary>
		private string tableId;
		/// <summary>
		/// Passed to every SVCreateFile call and used as the base of the upload link; Markup also
		/// opens the SPSite from it.
		/// </summary>
		private string httpRoot;
		/// <summary>
		/// Stripped from each ServerUrl in non-tree mode and passed to every SVCreateFile call.
		/// </summary>
		private string documentLibraryName;
		private string listName;
		private string displayFormUrl;
		private string editFormUrl;
		/// <summary>
		/// Slash-separated folder path that must not be null, since both markup builders call
		/// IndexOf on it; each segment becomes a breadcrumb entry.
		/// </summary>
		private string rootFolder;
		/// <summary>
		/// Only the exact value "tree" selects tree-mode path building and passes false as
		/// SVCreateTable's fifth argument; any other value, null included, takes the ServerUrl path
		/// and passes true.
		/// </summary>
		private string mode;
		private string webUrl;
		private string listGuid;
		/// <summary>
		/// Page size for the root's direct children in ProcessNode and divisor of the page count in
		/// both markup builders.
		/// </summary>
		private int maxDisplay;
		/// <summary>
		/// 1-based: page 1 skips nothing, and the page link equal to this value is written as plain
		/// selected text.
		/// </summary>
		private int page;
		private string[] filters;
		/// <summary>
		/// Passed unchanged as the fourth argument of every SVCreateFolder call.
		/// </summary>
		private int processingType;
		private bool adHocRouterEnabled;
		/// <summary>
		/// When false, the shown file name loses everything from its last dot, while the path
		/// argument keeps the full name.
		/// </summary>
		private bool showExtensions;
		private string[] columnTitles;
		/// <summary>
		/// Node field names read for each file, in order; their values become that file's
		/// theColumnValues array.
		/// </summary>
		private string[] columnIndexes;
		private string manualNameGeneratorDescription;
		/// <summary>
		/// In GetMarkup, Scrolling suppresses the generated SVCreateTable_ script and swaps the
		/// page size for int.MaxValue; Markup ignores it.
		/// </summary>
		private OverflowBehaviorType overflowBehavior;
		/// <summary>
		/// When non-empty, column values that DateTime.Parse accepts are rewritten in this format.
		/// </summary>
		private string dateFormat;
		/// <summary>
		/// A non-empty value adds the SVOnGenerateNumber button, which also receives the
		/// description.
		/// </summary>
		private string manualNameGenerator = "";
		
		/// <summary>
		/// Stores each argument as given, with no checks; arrays are kept by reference, so later
		/// changes by the caller show up in later renders.
		/// </summary>
		public TreeTreeTableServerImpl(string theName, INode theRoot, 
			string theTableId, string theHttpRoot, string theDocumentLibraryName, 
			string theListName, string theDisplayFormUrl, string theEditFormUrl, int theMaxDisplay, 
			int thePage, string[] theFilters, 
			int theProcessingType, 
			string theRootFolder, string theMode, 
			string theWebUrl, bool theAdHocRouterEnabled, string[] theColumnTitles, string[] theColumnIndexes, 
			string theManualNameGenerator, string theManualNameGeneratorDescription, 
			string theListGuid, bool theShowExtensions, OverflowBehaviorType theOverflowBehavior, 
			string theDateFormat)
		{
			name = theName;
			root = theRoot;
			
			tableId = theTableId;
			httpRoot = theHttpRoot;
			documentLibraryName = theDocumentLibraryName;
			listName = theListName;
			displayFormUrl = theDisplayFormUrl;
			editFormUrl = theEditFormUrl;
			maxDisplay = theMaxDisplay;
			page = thePage;
			filters = theFilters;
			processingType = theProcessingType;
			rootFolder = theRootFolder;
			mode = theMode;
			webUrl = theWebUrl;
			
			adHocRouterEnabled = theAdHocRouterEnabled;
			columnTitles = theColumnTitles;
			columnIndexes = theColumnIndexes;
			manualNameGenerator = theManualNameGenerator;
			manualNameGeneratorDescription = theManualNameGeneratorDescription;
			listGuid = theListGuid;
			showExtensions = theShowExtensions;
			overflowBehavior = theOverflowBehavior;
			dateFormat = theDateFormat;
		}

		#region ITree Members

		/// <summary>
		/// Always false, whatever overflowBehavior holds.
		/// </summary>
		public bool Overflow
		{
			get
			{
				return false;
			}
		}

		public string Name
		{
			get
			{
				return name;
			}
		}

		public INode Root
		{
			get
			{
				return root;
			}
		}

		#endregion

		/// <summary>
		/// Each ProcessNode call takes two values, so on a fresh instance the root gets folder1 and
		/// contents2 and the first subfolder reached gets folder3 and contents4.
		/// </summary>
		private int counter = 1;

		/// <summary>
		/// A leaf counts 1 and a folder counts 1 plus its children's totals. A root with two files
		/// and one subfolder holding three files gives 1 + 1 + 1 + (1 + 3) = 7.
		/// </summary>
		private int GetCount(INode theNode)
		{
			int res = 0;
			if (theNode.ChildCount==0)
				res = 1;
			else
			{
				res = 1;
				foreach (INode n in theNode.Children)
				{
					res+=GetCount(n);
				}
			}
			return res;
		}

		/// <summary>
		/// The total includes the root itself, which the page formulas offset by one.
		/// </summary>
		public int GetCount()
		{
			return GetCount(root);
		}
				
		/// <summary>
		/// Writes the script that builds theNode and returns the name of the variable holding it,
		/// for the caller to push or register. The contents array is declared first, each
		/// subfolder's whole script is written before the push that names it, and SVCreateFolder
		/// comes last, so every variable exists before it is used. theLevel is 0 only for the root
		/// call.
		/// </summary>
		private string ProcessNode(INode theNode, StringWriter sw, int theLevel)
		{
			trace_logger.Entering();
			
			DateTime start = DateTime.Now;
			
			// Both names are taken before any recursion, so a parent's numbers are always lower
			// than its descendants'.
			string folder = "folder" + counter++;
			string contents = "contents" + counter++;
			sw.WriteLine("var " + contents + " = new Array();");

			System.Collections.IEnumerator enumerator = theNode.Children.GetEnumerator();
			// Skips earlier pages of root children by advancing the enumerator. With page 3 and
			// maxDisplay 20 it calls MoveNext 40 times, so the loop below starts at the 41st
			// child.
			for (int i = 0; theLevel == 0 && i < ((page - 1) * maxDisplay); i++)
			{
				enumerator.MoveNext();
			}
			
			// Timer points log the time elapsed since this call began, only when the Timer logger
			// has debug enabled.
			if (timer_logger.IsDebugEnabled)
				timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(start), "A");
			
			int idx = 0;
			SVCore.SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(httpRoot);
			using (siteWebPair) {
				if (timer_logger.IsDebugEnabled)
					timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(start), "B");
				
				while (enumerator.MoveNext())
				{
					if (timer_logger.IsDebugEnabled)
						timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(start), "B-a");
					
					// At the root level, once idx reaches maxDisplay the page ends. With
					// maxDisplay 20, the 21st child read sees idx 20 and breaks, so at most 20 are
					// written. Deeper levels are always written in full.
					if (theLevel == 0 && idx++ >= maxDisplay)
						break;
					
					INode n = (INode)enumerator.Current;
					// Folders recurse one level deeper and are pushed by their SVCreateFolder
					// variable name; every other node type is written as a file.
					if (n.Type == INode_Fields.FOLDER_TYPE)
					{
						string desc = ProcessNode(n, sw, theLevel + 1);
						sw.WriteLine(contents + ".push(" + desc + ");");
					}
					else
					{
						string path = "";

						// Tree mode builds the path from rootFolder and the folder chain; other
						// modes build it from the item's ServerUrl.
						if (mode == "tree")
						{
							// Drops the first segment of rootFolder: "Docs/A/B" gives "A/B/", and
							// a rootFolder without a slash adds nothing.
							int idxAux = rootFolder.IndexOf("/");
							if (idxAux != -1)
								path = rootFolder.Substring(idxAux + 1) + "/";
							// A file of a subfolder also gets the folders between the root and it.
							string subFolders = "";
							// Walks Parent links up from the folder being processed until root,
							// prepending each name. For a file in C, under B, under root, this
							// gives "B/C/"; for a file directly under root the loop does not run.
							for (INode folderNode = theNode; folderNode != root; folderNode = folderNode.Parent)
								subFolders = folderNode.Name + "/" + subFolders;
							path += subFolders;
						}
						else
						{
							// The item's ServerUrl is cut down to its folder part under the
							// library: the web URL prefix is stripped first, then the library
							// name, then the file name.
							string baseDir = (string)n["ServerUrl"];
							if ( logger.IsDebugEnabled ) logger.Debug(@"Server Url: {0}", baseDir);
							
							if (baseDir != null)
							{
								logger.Info("Server Url is NON-NULL.");
								logger.Info("About to search for the Web Url.");
								if ( logger.IsDebugEnabled ) logger.Debug(@"Web Url: {0}", webUrl);
								// Only a match at position 0 counts as the prefix; any other
								// result leads to the warning and leaves path empty.
								int strippedDirPosn = baseDir.IndexOf(webUrl);
								if ( strippedDirPosn == 0 )
								{
									logger.Info("Web Url is at the start.");
									logger.Info("About to remove the Web Url.");
									// Cuts the web URL, measured after StripTrailingSlash, plus
									// one character for the separator. With webUrl "/sites/x" and
									// ServerUrl "/sites/x/Docs/A/f.doc", 9 characters go and
									// "Docs/A/f.doc" remains.
									baseDir = baseDir.Substring(strippedDirPosn + SVUtility.StripTrailingSlash(webUrl).Length + 1);
									logger.Info("Removed the Web Url.");
									if ( logger.IsDebugEnabled ) logger.Debug(@"New Server Url: {0}", baseDir);
									
									logger.Info("About to search for the document library.");
									if ( logger.IsDebugEnabled ) logger.Debug(@"Document Library Name: {0}", documentLibraryName);
									strippedDirPosn = baseDir.IndexOf(documentLibraryName);
									logger.Info("Searched for the document library.");
									if ( strippedDirPosn == 0 )
									{
										logger.Info("Found the document library.");
										logger.Info("About to remove the document library.");
										// Same cut for the library name: "Docs/A/f.doc" becomes
										// "A/f.doc".
										baseDir = baseDir.Substring(strippedDirPosn + documentLibraryName.Length + 1);
										logger.Info("Removed the document library.");
										if ( logger.IsDebugEnabled ) logger.Debug(@"New Server Url 2: {0}", baseDir);

										// Keeps everything up to and including the last slash, so
										// "A/f.doc" gives "A/". A file directly in the library has
										// no slash left, and path stays empty.
										strippedDirPosn = baseDir.LastIndexOf("/");

										if ( strippedDirPosn != -1 )
										{
											path = baseDir.Substring(0, strippedDirPosn+1);
										}
										else
										{
											logger.Warn("Did not find the final '/' in the URL ({0}).  This is not expected.", baseDir);
										}
									}
									else
									{
										logger.Warn("Did not find the document library's name ({0}) in the file URL ({1}).  This is not expected.", documentLibraryName, baseDir);
									}
								}
								else
								{
									logger.Warn("Did not find the Web's URL ({0}) at the beginning of the file URL ({1}).  This is not expected.", webUrl, baseDir);
								}
							}
							else
							{
								logger.Warn("ServerUrl has not been set.  This is not expected.");
							}
						}

						if (timer_logger.IsDebugEnabled)
							timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(start), "B-b");
						
						// Description and Title go through SafeToString before encoding, unlike
						// the other node fields used below.
						string description = SVUtility.SafeToString(n["Description"]);

						string title = SVUtility.SafeToString(n["Title"]);
						
						// Stays ", null" when no columns are configured, so SVCreateFile receives
						// the same number of arguments either way.
						string extraDataString = ", null";
						
						if (timer_logger.IsDebugEnabled)
							timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(start), "B-c");
						
						if (columnIndexes != null && columnIndexes.Length > 0)
						{
							// A fresh array is assigned for each file and SVCreateFile receives
							// that reference, so each file keeps its own values although the
							// variable name is reused throughout the generated function.
							sw.WriteLine("var theColumnValues = new Array();");

							// Exactly one value is pushed per column index, empty when the field
							// is null or reading it throws, so positions match columnIndexes.
							foreach (string columnValue in columnIndexes)
							{
								string str = "";
								try
								{
									// "Checked Out To" reads CheckedOutBy instead. "Approval
									// Status" turns the stored integer into its
									// SPModerationStatusType name, so 0 becomes Approved.
									if (columnValue == "Checked Out To")
										str = n["CheckedOutBy"].ToString();
									else if (columnValue == "Approval Status")
										str = ((SPModerationStatusType)Convert.ToInt32(n[columnValue])).ToString();
									else
										if (n[columnValue] != null)
									{
										bool foundDate = false;
										// A value is treated as a date only if DateTime.Parse
										// accepts it after StripId; any parse or format failure
										// falls back to the plain stripped string.
										if (dateFormat != null && dateFormat.Length > 0)
										{
											logger.Info("Date format is non-null.");
											try
											{
												str = SVUtility.StripId(SVUtility.SafeToString(n[columnValue].ToString()));
												DateTime dt = DateTime.Parse(str);
												str = dt.ToString(dateFormat);
												foundDate = true;
											}
											catch (Exception)
											{
												logger.Info("Exception thrown - assuming not a date.");
												foundDate = false;
											}
										}
										
										if (!foundDate)
										{
											str = SVUtility.StripId(SVUtility.SafeToString(n[columnValue].ToString()));
										}
									}
								}
								catch (Exception ex)
								{
									logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
									str = "";
								}
								// Script-encoded because the value lands inside a single-quoted
								// JavaScript string.
								sw.WriteLine("theColumnValues.push('" + SPEncode.ScriptEncode(str) + "');");
							}

							extraDataString = ", theColumnValues";
						}

						if (timer_logger.IsDebugEnabled)
							timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(start), "B-d");

						
						string FileName = n.Name;
						// Affects only the shown name: "report.v2.docx" becomes "report.v2", and a
						// name without a dot stays whole.
						if (! showExtensions)
						{
							int idx2 = FileName.LastIndexOf(".");
							if (idx2 != -1)
							{
								FileName = FileName.Substring(0, idx2);
							}
						}
						// Arguments are positional and must match SVCreateFile on the client. Text
						// fields are script-encoded inside quotes. IndexId,
						// CheckedOutToCurrentUser, Version, ApprovalStatus and similar fields are
						// concatenated by their string form, so they must already read as script
						// literals. The ad hoc flag is lowercased because bool.ToString gives
						// "True". A null Url becomes the literal null, and a null
						// PendingMasterSync becomes false.
						string content = contents + ".push(SVCreateFile(" + n["IndexId"] + ", \"" + SPEncode.ScriptEncode(FileName) + "\", \"" + SPEncode.ScriptEncode(path + n.Name) + "\", \"" + SPEncode.ScriptEncode(description) + "\", \"" + SPEncode.ScriptEncode((string)n["ModifiedBy"]) + "\", \"" + SPEncode.ScriptEncode((string)n["CheckedOutBy"]) + "\", " + n["CheckedOutToCurrentUser"] + ", \"" + httpRoot + "\", \"" + documentLibraryName + "\", \"" + listName + "\", \"" + displayFormUrl + "\", \"" + editFormUrl + "\", \"" + n["IconUrl"] + "\", \"" + n["EditText"] + "\", \"" + n["OpenControl"] + "\", " + n["ProcessRunning"] + ", " + n["LastApprovedVersion"] + ", " + n["ManageLists"] + ", " + n["DeleteItems"] + ", '" + SPEncode.ScriptEncode(title) + "', " + n["Version"] + ", " + n["ApprovalStatus"] + ", 0, " + n["LastOriginatorCurrentUser"] + ", " + adHocRouterEnabled.ToString().ToLower() + ", " + n["IsPrivileged"] + extraDataString + ", " + (n["Url"] != null ? "'" + SPEncode.ScriptEncode((string)n["Url"]) + "'" : "null") + ", " + (n["PendingMasterSync"] != null ? (string)n["PendingMasterSync"] : "false") + "));";
						
						if (timer_logger.IsDebugEnabled)
							timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(start), "B-e");

						sw.WriteLine(content);

						if ( logger.IsDebugEnabled ) logger.Debug(@"Line: {0}", content);
					}
				}
				if (timer_logger.IsDebugEnabled)
					timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(start), "C");
			}
			
			// Written after all children, so contents is complete; the returned name is what the
			// parent pushes.
			sw.WriteLine("var " + folder + " = SVCreateFolder(\"" + SPEncode.ScriptEncode(theNode.Name) + "\", \"\", \"\", " + processingType + ", " + contents + ");");
			
			trace_logger.Exiting();
			return folder;
		}

		private const bool ENABLE_DEBUGGING_TEXTAREA = false;
		
		/// <summary>
		/// Builds the full explorer markup with theContents inside the &lt;id&gt;_span element.
		/// Unlike Markup, it takes the license notice from Results.Message, honours Scrolling and
		/// opens the SPSite from webUrl.
		/// </summary>
		public virtual string GetMarkup(string theContents)
		{
			trace_logger.Entering();

			theContents = SVUtility.SafeToString(theContents);
			
			// Toolbar titles and the add-document text come from the ZenteVex.ZenteVex resources
			// of this assembly.
			System.Resources.ResourceManager globalResources =
				new System.Resources.ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());

			DateTime timer = DateTime.Now;
			StringWriter sw = new StringWriter();

			// With Scrolling, ProcessNode does not run and source stays empty.
			if (overflowBehavior != OverflowBehaviorType.Scrolling)
			{
				sw.WriteLine("<script language=\"javascript\">");
				sw.WriteLine("function SVCreateTable_" + tableId + "()");
				sw.WriteLine("{");

				if (timer_logger.IsDebugEnabled)
					timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timer), "A");
				
				string rootName = ProcessNode(root, sw, 0);

				if (timer_logger.IsDebugEnabled)
					timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timer), "B");
				
				// Once the tree exists, the setup tags it with tableId + "-1", builds its map, and
				// registers it under document.svExplorerInfos[tableId] with a one-entry stack
				// whose current and root nodes are both the root.
				sw.WriteLine("SVFixHierarchy(" + rootName + ", \"" + tableId + "-1\");");
				sw.WriteLine("var currentMap = SVCreateMap(" + rootName + ");");
				sw.WriteLine("var explorerInfo = new Object();");
				sw.WriteLine("var nodeInfo = new Object();");
				sw.WriteLine("nodeInfo.current = " + rootName + ";");
				sw.WriteLine("nodeInfo.root = " + rootName + ";");
				sw.WriteLine("nodeInfo.map = currentMap;");
				sw.WriteLine("explorerInfo.nodeInfoStack = new Array();");
				sw.WriteLine("explorerInfo.nodeInfoStack.push(nodeInfo);");
				sw.WriteLine("document.svExplorerInfos[\"" + tableId + "\"] = explorerInfo;");
				
				sw.WriteLine("}");
				sw.WriteLine("</script>");
			}
			
			// ToString below still returns the accumulated text after closing.
			sw.Close();
			
			if (timer_logger.IsDebugEnabled)
				timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timer), "C");
			
			string id = tableId;
			
			string searchText = "";
			
			// A non-empty message becomes a footer table row and is also passed, escaped, to
			// SVCreateTable.
			string expirationText = SVLicenseManager.GetInstance().Results.Message;
			if (expirationText != null && expirationText.Length>0)
			{
				expirationText = @"<tr><td class=""sv-expiration-notice"">" + expirationText + "</td></tr>";
			}

			int localMaxDisplay = maxDisplay;
			
			if (overflowBehavior == OverflowBehaviorType.Scrolling)
			{
				localMaxDisplay = int.MaxValue;
			}
			
			SPEncode.UrlEncodeAsUrl(SVUtility.StripTrailingSlash(httpRoot) + "/" + documentLibraryName);
			
			string source = sw.ToString();
			
			if (timer_logger.IsDebugEnabled)
				timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timer), "D");
			
			// Counts the nodes below the root, rounded up to whole pages; GetCount includes the
			// root, hence - 2 instead of - 1. With 45 descendants, the count is 46, and with 20
			// per page (46 + 18) / 20 = 3. A root alone gives 0 pages.
			int pages = (GetCount() + localMaxDisplay - 2) / localMaxDisplay;
			
			const string pageIndexStr = "SVPage_";
			string pageHiddenId = pageIndexStr + tableId;
			
			const string resetSearchStr = "SVResetSearch_";
			string resetSearchHiddenId = resetSearchStr + tableId;
			
			string linkTags = "";
			// Links appear only for two or more pages. The current page is plain text; each other
			// page calls SVTurnPage with this table's page field id and its 1-based number.
			if (pages > 1)
			{
				for (int i = 0; i < pages; i++)
				{
					if (i == page - 1)
						linkTags += "<span class=\"sv-pagenumber-selected\">" + (i + 1).ToString() + "</span>&nbsp;&nbsp;";
					else
						linkTags += "<a href=\"javascript:SVTurnPage('" + pageHiddenId + "', " + (i + 1) + ");\">" + (i + 1).ToString() + "</a>&nbsp;&nbsp;";
					// A break follows pages 26, 51, 76 and so on (i = 25, 50, 75), so the first
					// row holds 26 numbers and later rows 25.
					if (i > 0 && (i % 25 == 0))
					{
						linkTags += "<br>";
					}
				}
			}

			string searchTextBoxId = id + "_search_text";
			
			string filterMessage = "";
			string filterValue = null;

			// Each filter is HTML-encoded and quoted, and the filters are joined by AND: ["a",
			// "b"] shows 'a' AND 'b'. The raw values are kept comma-joined for a hidden field. A
			// null or empty array leaves out both.
			if (filters != null)
			{
				string tmp = "";
				foreach (string filter in filters)
				{
					if (tmp.Length>0)
					{
						tmp += " AND ";
					}
					tmp += "'" + SPHttpUtility.HtmlEncode(filter) + "'";
				}

				if (tmp.Length>0)
				{
					filterMessage = @"<table width=""100%"" style=""border: 1pt solid black""><tr><td>Filtering on:&nbsp;" + tmp + "</td></tr></table>";
					filterValue = String.Join(",", filters);
				}
			}
			
			string breadcrumb = "";
			string upRootFolder = "";
			// Only a rootFolder containing a slash gets crumbs. For "Docs/A/B", upRootFolder is
			// "Docs/A", and the crumbs are links for Docs (path "Docs") and A (path "Docs/A"),
			// then plain text B. Without a slash, both stay empty and the up-one-level link does
			// nothing.
			if ( rootFolder.IndexOf("/") != -1 )
			{
				int posn = rootFolder.LastIndexOf("/");
				upRootFolder = rootFolder.Substring(0, posn);
				
				string[] sa = rootFolder.Split(new char[]{'/'});
				string accum = "";
				
				string breadcrumbFmt = "<a href=\"javascript:SVOnMakeRootServer('" + id + "', '{0}');\">{1}</a>";
				
				for ( int i = 0; i < sa.Length; i++ )
				{
					if ( breadcrumb.Length > 0 )
						breadcrumb += "&nbsp;>&nbsp;";
					
					if ( accum.Length > 0 )
						accum += "/";
					
					accum += sa[i];
					
					if ( i < sa.Length - 1 )
					{
						breadcrumb += String.Format(breadcrumbFmt, SPEncode.ScriptEncode(accum), SPHttpUtility.HtmlEncode(sa[i]));
					}
					else
					{
						breadcrumb += SPHttpUtility.HtmlEncode(sa[i]);
					}
				}
			}
			
			if (timer_logger.IsDebugEnabled)
				timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timer), "E");

			const string modeStr = "SVMode_";
			// Each hidden field id is a fixed prefix plus the table id. The ViewState fields hold
			// the current root folder, mode, page and, when filters exist, the filter value; the
			// rest are written empty.
			string modeHiddenId = modeStr + id;
			
			const string modeViewStateStr = "SVModeViewState_";
			string modeViewStateHiddenId = modeViewStateStr + id;
			
			const string pageViewStateStr = "SVPageViewState_";
			string pageIndexViewStateHiddenId = pageViewStateStr + id;
			
			const string filterViewStateStr = "SVFilterViewState_";
			string searchTextBoxViewStateHiddenId = filterViewStateStr + id;

			const string rootViewStateStr = "SVRootViewState_";
			string rootViewStateHiddenId = rootViewStateStr + id;
			
			const string rootStr = "SVRoot_";
			string rootHiddenId = rootStr + id;
			
			const string moveFolderStr = "SVMoveFolder_";
			string moveFolderHiddenId = moveFolderStr + id;
			
			const string moveItemStr = "SVMoveItem_";
			string moveItemHiddenId = moveItemStr + id;
			
			// RootFolder for the upload page is the web URL joined with rootFolder, but only when
			// rootFolder contains a slash; otherwise an empty value is sent.
			string webRelRootFolder = "";
			if (rootFolder.IndexOf("/") != -1)
			{
				webRelRootFolder = SVUtility.StripTrailingSlash(webUrl) + "/" + rootFolder;
			}

			// Kept if opening the site or reading its compatibility level throws; the error is
			// logged and rendering continues.
			string layoutsFolder = "/_layouts";

			try
			{
				using (SPSite theSite = new SPSite(webUrl)) { 
					layoutsFolder = SVCoreUtility.GetLayoutsPath(theSite.CompatibilityLevel);
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex.Message, ex);
			}

			// Only the RootFolder value is URL-encoded; listGuid and the layouts path are inserted
			// as they are.
			string uploadPath = SVUtility.StripTrailingSlash(httpRoot) + layoutsFolder + "/upload.zentevex.aspx?List=" + listGuid + "&RootFolder=" + SPEncode.UrlEncode(webRelRootFolder);

			// Layout in order: toolbar (up one level, flat mode, tree mode, search box, search,
			// reset search, optional generate number), hidden fields, breadcrumb, filter notice,
			// contents span, page links, footer, license row, add-document link, and an opening
			// script that first calls SVCreateTable_<id>.
			string markup = @"<span>
					<br/><br/>
					<a href=""" + (upRootFolder.Length>0
											?
										"javascript:SVOnMakeRootServer('" + id + "', '" + SPEncode.ScriptEncode(upRootFolder) + "');"
											:
										"javascript:void(0)") + @"""><span title=""" + globalResources.GetString("View.TreeTreeTableImpl.UpOneLevel") + @""" style=""DISPLAY: inline-block;  background-image: url(/_layouts/images/zentevex_upfolder.png); FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_upfolder.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;""></span></a>&nbsp;&nbsp;<a href=""javascript:SVOnSetFlatModeServer('" + id + @"');""><span title=""" + globalResources.GetString("View.TreeTreeTableImpl.FlatMode") + @""" style=""DISPLAY: inline-block; background-image: url(/_layouts/images/zentevex_flat_mode.png); FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_flat_mode.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;""></span></a>&nbsp;&nbsp;<a href=""javascript:SVOnSetTreeModeServer('" + id + @"');""><span title=""" + globalResources.GetString("View.TreeTreeTableImpl.TreeMode") + @""" style=""DISPLAY: inline-block;  background-image: url(/_layouts/images/zentevex_tree_mode.png); FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_tree_mode.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;""></span></a>&nbsp;&nbsp;&nbsp;
					<input type=""text"" id=""" + searchTextBoxId + @""" name=""" + searchTextBoxId + @""">&nbsp;&nbsp;<a href=""javascript:SVOnSearchServer();""><span title=""" + globalResources.GetString("ExplorerWebPart.Filter") + @""" style=""DISPLAY: inline-block; background-image: url(/_layouts/images/zentevex_search.png); FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_search.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;""></span></a>&nbsp;&nbsp<a href=""javascript:SVOnResetSearchServer('" + resetSearchHiddenId + @"');""><span title=""" + globalResources.GetString("ExplorerWebPart.RemoveFilter") + @""" style=""DISPLAY: inline-block; background-image: url(/_layouts/images/zentevex_cancel_search.png); FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_cancel_search.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;""></span></a>" 
					
					+ (manualNameGenerator != null && manualNameGenerator.Length > 0 ? "&nbsp;&nbsp<a href=\"javascript:SVOnGenerateNumber('" + SPEncode.ScriptEncode(manualNameGenerator) + "', '" + SPEncode.ScriptEncode(manualNameGeneratorDescription) + "');\"><span title=\"Generate Number\" style=\"DISPLAY: inline-block; background-image: url(/_layouts/images/zentevex_generate_number.png); FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_generate_number.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;\"></span></a>" : "") + @"<br/>
					<input type=""hidden"" id=""" + pageHiddenId + @""" name=""" + pageHiddenId + @""" value="""">
					<input type=""hidden"" id=""" + rootHiddenId + @""" name=""" + rootHiddenId + @""" value="""">
					<input type=""hidden"" id=""" + moveFolderHiddenId + @""" name=""" + moveFolderHiddenId + @""" value="""">
					<input type=""hidden"" id=""" + moveItemHiddenId + @""" name=""" + moveItemHiddenId + @""" value="""">
					<input type=""hidden"" id=""" + modeHiddenId + @""" name=""" + modeHiddenId + @""" value="""">
					<input type=""hidden"" id=""" + resetSearchHiddenId + @""" name=""" + resetSearchHiddenId + @""" value="""">
					<input type=""hidden"" id=""" + rootViewStateHiddenId + @""" name=""" + rootViewStateHiddenId + @""" value=""" + SPHttpUtility.HtmlEncode(rootFolder) + @""">
					<input type=""hidden"" id=""" + modeViewStateHiddenId + @""" name=""" + modeViewStateHiddenId + @""" value=""" + SPHttpUtility.HtmlEncode(mode) + @""">
					<input type=""hidden"" id=""" + pageIndexViewStateHiddenId + @""" name=""" + pageIndexViewStateHiddenId + @""" value=""" + page + @""">" + (filterValue != null && filterValue.Length > 0 ? "<input type=\"hidden\" id=\"" + searchTextBoxViewStateHiddenId + "\" name=\"" + searchTextBoxViewStateHiddenId + "\" value=\"" + SPHttpUtility.HtmlEncode(filterValue) + "\">" : "") + @"
					<span id=""" + id + @"_breadcrumb_span"" class=""sv-breadcrumb"">" + breadcrumb + @"</span><br/>" + filterMessage + @"
					<span id=""" + id + @"_span"">" + theContents + @"</span><br/>
						<table width=""100%"">
							<tr>
								<td align=""center""><span class=""sv-pagenumber"">" + linkTags + @"</span></td>
							</tr>
							<tr>
								<td style=""border-top: #2254b1 1px solid"">
									<a href=""javascript:void(0);"" onclick=""javascript:SVLaunchAbout();"">
										<img border=""0"" src=""/_layouts/images/zentevex_footer.png"">
									</a>
								</td>
							</tr>
							<tr>
								<td>" + expirationText + @"
								</td>
							</tr>
						</table>
					<img src=""/_layouts/images/rect.gif"">
					<a class=""ms-addnew"" style=""font-size: 8pt; font-weight: normal;"" ID=""" + id + @"_newdocument"" href=""javascript:SVNavigateWithSource('" + uploadPath + @"');"" target=""_self"">" + globalResources.GetString("ExplorerWebPart.AddNewDocument") + @"</a><br/>" + searchText + @"
					<script language=""javascript"">
					SVCreateTable_" + id + @"();
";

			// With column titles, a titles array is built and passed as a sixth argument;
			// otherwise SVCreateTable gets five. The third argument is always int.MaxValue, and
			// the fifth is false only in tree mode.
			if (columnTitles != null)
			{
				markup += "var theColumnTitles = new Array();\r\n";
				for (int i = 0; i < columnTitles.Length; i++)
				{
					markup += "theColumnTitles.push('" + SPEncode.ScriptEncode(columnTitles[i]) + "');\r\n";
				}
				markup += @"
						SVCreateTable('" + id + "' , '" + SVUtility.EscapeJavascriptString(expirationText) + "', " + int.MaxValue + ", '" + SPEncode.ScriptEncode(rootFolder) + "', " + (mode == "tree" ? "false" : "true") + ", theColumnTitles);\r\n";
			}
			else
			{
				markup += @"
						SVCreateTable('" + id + "' , '" + SVUtility.EscapeJavascriptString(expirationText) + "', " + int.MaxValue + ", '" + SPEncode.ScriptEncode(rootFolder) + "', " + (mode == "tree" ? "false" : "true") + ");\r\n";
			}
			
			markup += @"
					</script>
					</span>
	";
			
			// The SVCreateTable_ script goes first, so the function is declared before the inline
			// block that calls it runs.
			markup = source + markup;
			
			if (timer_logger.IsDebugEnabled)
				timer_logger.Debug("Function Time: {0}", DateTime.Now.Subtract(timer));
			
			trace_logger.Exiting();
			
			return markup;
		}
		
		/// <summary>
		/// Same layout as GetMarkup, but it always writes the SVCreateTable_ script and leaves the
		/// &lt;id&gt;_span empty. It shows the localized expiry text only when IsValid returns
		/// false, keeps maxDisplay as page size regardless of overflowBehavior, and opens the
		/// SPSite from httpRoot. Every read rebuilds everything and advances counter.
		/// </summary>
		public virtual string Markup
		{
			get
			{
				trace_logger.Entering();
				
				System.Resources.ResourceManager globalResources =
					new System.Resources.ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());

				DateTime timer = DateTime.Now;
				StringWriter sw = new StringWriter();
				sw.WriteLine("<script language=\"javascript\">");
				sw.WriteLine("function SVCreateTable_" + tableId + "()");
				sw.WriteLine("{");

				if (timer_logger.IsDebugEnabled)
					timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timer), "A");
				
				string rootName = ProcessNode(root, sw, 0);

				if (timer_logger.IsDebugEnabled)
					timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timer), "B");
				
				sw.WriteLine("SVFixHierarchy(" + rootName + ", \"" + tableId + "-1\");");
				sw.WriteLine("var currentMap = SVCreateMap(" + rootName + ");");
				sw.WriteLine("var explorerInfo = new Object();");
				sw.WriteLine("var nodeInfo = new Object();");
				sw.WriteLine("nodeInfo.current = " + rootName + ";");
				sw.WriteLine("nodeInfo.root = " + rootName + ";");
				sw.WriteLine("nodeInfo.map = currentMap;");
				sw.WriteLine("explorerInfo.nodeInfoStack = new Array();");
				sw.WriteLine("explorerInfo.nodeInfoStack.push(nodeInfo);");
				sw.WriteLine("document.svExplorerInfos[\"" + tableId + "\"] = explorerInfo;");
				sw.WriteLine("}");
				sw.WriteLine("</script>");
				// Flushed rather than closed; ToString below reads the buffer either way.
				sw.Flush();

				if (timer_logger.IsDebugEnabled)
					timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timer), "C");
				
				string id = tableId;
				
				string searchText = "";
				
				string expirationText = "";
				// The license row appears only when IsValid is false, with its text from
				// Common.ExpiredLicense.
				if (! SVLicenseManager.GetInstance().IsValid())
				{
					string expiredLicenseStr = globalResources.GetString("Common.ExpiredLicense");
					expirationText = @"<tr><td class=""sv-expiration-notice"">" + expiredLicenseStr + "</td></tr>";
				}

				int localMaxDisplay = maxDisplay;
					
				SPEncode.UrlEncodeAsUrl(SVUtility.StripTrailingSlash(httpRoot) + "/" + documentLibraryName);
				
				string source = sw.ToString();
				
				if (timer_logger.IsDebugEnabled)
					timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timer), "D");
				
				// Same rounding as in GetMarkup; maxDisplay must be positive here because it is
				// the divisor.
				int pages = (GetCount() + localMaxDisplay - 2) / localMaxDisplay;
				
				const string pageIndexStr = "SVPage_";
				string pageHiddenId = pageIndexStr + tableId;
				
				const string resetSearchStr = "SVResetSearch_";
				string resetSearchHiddenId = resetSearchStr + tableId;
				
				string linkTags = "";
				if (pages > 1)
				{
					for (int i = 0; i < pages; i++)
					{
						if (i == page - 1)
							linkTags += "<span class=\"sv-pagenumber-selected\">" + (i + 1).ToString() + "</span>&nbsp;&nbsp;";
						else
							linkTags += "<a href=\"javascript:SVTurnPage('" + pageHiddenId + "', " + (i + 1) + ");\">" + (i + 1).ToString() + "</a>&nbsp;&nbsp;";
						if (i > 0 && (i % 25 == 0))
						{
							linkTags += "<br>";
						}
					}
				}

			
				string searchTextBoxId = id + "_search_text";
				
				string filterMessage = "";
				string filterValue = null;

				if (filters != null)
				{
					string tmp = "";
					foreach (string filter in filters)
					{
						if (tmp.Length>0)
						{
							tmp += " AND ";
						}
						tmp += "'" + SPHttpUtility.HtmlEncode(filter) + "'";
					}

					if (tmp.Length>0)
					{
						filterMessage = @"<table width=""100%"" style=""border: 1pt solid black""><tr><td>Filtering on:&nbsp;" + tmp + "</td></tr></table>";
						filterValue = String.Join(",", filters);
					}
				}
				
				string breadcrumb = "";
				string upRootFolder = "";
				if ( rootFolder.IndexOf("/") != -1 )
				{
					// Same breadcrumb and up-one-level rules as in GetMarkup.
					upRootFolder = rootFolder.Substring(0, rootFolder.LastIndexOf("/"));
					
					string[] sa = rootFolder.Split(new char[]{'/'});
					string accum = "";
					
					string breadcrumbFmt = "<a href=\"javascript:SVOnMakeRootServer('" + id + "', '{0}');\">{1}</a>";
					
					for ( int i = 0; i < sa.Length; i++ )
					{
						if ( breadcrumb.Length > 0 )
							breadcrumb += "&nbsp;>&nbsp;";
						
						if ( accum.Length > 0 )
							accum += "/";
						
						accum += sa[i];
						
						if ( i < sa.Length - 1 )
						{
							breadcrumb += String.Format(breadcrumbFmt, SPEncode.ScriptEncode(accum), SPHttpUtility.HtmlEncode(sa[i]));
						}
						else
						{
							breadcrumb += SPHttpUtility.HtmlEncode(sa[i]);
						}
					}
				}
				
				if (timer_logger.IsDebugEnabled)
					timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timer), "E");

				const string modeStr = "SVMode_";
				string modeHiddenId = modeStr + id;
				
				const string modeViewStateStr = "SVModeViewState_";
				string modeViewStateHiddenId = modeViewStateStr + id;
				
				const string pageViewStateStr = "SVPageViewState_";
				string pageViewStateHiddenId = pageViewStateStr + id;
				
				const string filterViewStateStr = "SVFilterViewState_";
				string filterViewStateHiddenId = filterViewStateStr + id;

				const string rootViewStateStr = "SVRootViewState_";
				string rootViewStateHiddenId = rootViewStateStr + id;
				
				const string rootStr = "SVRoot_";
				string rootHiddenId = rootStr + id;
				
				const string moveFolderStr = "SVMoveFolder_";
				string moveFolderHiddenId = moveFolderStr + id;
				
				const string moveItemStr = "SVMoveItem_";
				string moveItemHiddenId = moveItemStr + id;
				
				string webRelRootFolder = "";
				if (rootFolder.IndexOf("/") != -1)
				{
					webRelRootFolder = SVUtility.StripTrailingSlash(webUrl) + "/" + rootFolder;
				}

				string layoutsFolder = "/_layouts";

				try
				{
					// Unlike GetMarkup, the site is opened from httpRoot.
					using (SPSite theSite = new SPSite(httpRoot))
					{
						layoutsFolder = SVCoreUtility.GetLayoutsPath(theSite.CompatibilityLevel);					
					}
				}
				catch (Exception ex)
				{
					logger.Error(ex.Message, ex);
				}

				string uploadPath = SVUtility.StripTrailingSlash(httpRoot) + layoutsFolder + "/upload.zentevex.aspx?List=" + listGuid + "&RootFolder=" + SPEncode.UrlEncode(webRelRootFolder);
				
				// Same markup as GetMarkup, except that the contents span is written empty.
				string markup = @"<span>
					<br/><br/>
					<a href=""" + (upRootFolder.Length>0
												?
											"javascript:SVOnMakeRootServer('" + id + "', '" + SPEncode.ScriptEncode(upRootFolder) + "');"
												:
											"javascript:void(0)") + @"""><span title=""" + globalResources.GetString("View.TreeTreeTableImpl.UpOneLevel") + @""" style=""DISPLAY: inline-block;  background-image: url(/_layouts/images/zentevex_upfolder.png); FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_upfolder.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;""></span></a>&nbsp;&nbsp;<a href=""javascript:SVOnSetFlatModeServer('" + id + @"');""><span title=""" + globalResources.GetString("View.TreeTreeTableImpl.FlatMode") + @""" style=""DISPLAY: inline-block; background-image: url(/_layouts/images/zentevex_flat_mode.png); FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_flat_mode.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;""></span></a>&nbsp;&nbsp;<a href=""javascript:SVOnSetTreeModeServer('" + id + @"');""><span title=""" + globalResources.GetString("View.TreeTreeTableImpl.TreeMode") + @""" style=""DISPLAY: inline-block; background-image: url(/_layouts/images/zentevex_tree_mode.png); FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_tree_mode.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;""></span></a>&nbsp;&nbsp;&nbsp;
					<input type=""text"" id=""" + searchTextBoxId + @""" name=""" + searchTextBoxId + @""">&nbsp;&nbsp;<a href=""javascript:SVOnSearchServer();""><span title=""" + globalResources.GetString("ExplorerWebPart.Filter") + @""" style=""DISPLAY: inline-block;  background-image: url(/_layouts/images/zentevex_search.png); FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_search.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;""></span></a>&nbsp;&nbsp<a href=""javascript:SVOnResetSearchServer('" + resetSearchHiddenId + @"');""><span title=""" + globalResources.GetString("ExplorerWebPart.RemoveFilter") + @""" style=""DISPLAY: inline-block;  background-image: url(/_layouts/images/zentevex_cancel_search.png); FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_cancel_search.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;""></span></a>" 
					
					+ (this.manualNameGenerator != null && this.manualNameGenerator.Length > 0 ? "&nbsp;&nbsp<a href=\"javascript:SVOnGenerateNumber('" + SPEncode.ScriptEncode(this.manualNameGenerator) + "', '" + SPEncode.ScriptEncode(this.manualNameGeneratorDescription) + "');\"><span title=\"Generate Number\" style=\"DISPLAY: inline-block; background-image: url(/_layouts/images/zentevex_generate_number.png); FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_generate_number.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;\"></span></a>" : "") + @"<br/>
					<input type=""hidden"" id=""" + pageHiddenId + @""" name=""" + pageHiddenId + @""" value="""">
					<input type=""hidden"" id=""" + rootHiddenId + @""" name=""" + rootHiddenId + @""" value="""">
					<input type=""hidden"" id=""" + moveFolderHiddenId + @""" name=""" + moveFolderHiddenId + @""" value="""">
					<input type=""hidden"" id=""" + moveItemHiddenId + @""" name=""" + moveItemHiddenId + @""" value="""">
					<input type=""hidden"" id=""" + modeHiddenId + @""" name=""" + modeHiddenId + @""" value="""">
					<input type=""hidden"" id=""" + resetSearchHiddenId + @""" name=""" + resetSearchHiddenId + @""" value="""">
					<input type=""hidden"" id=""" + rootViewStateHiddenId + @""" name=""" + rootViewStateHiddenId + @""" value=""" + SPHttpUtility.HtmlEncode(rootFolder) + @""">
					<input type=""hidden"" id=""" + modeViewStateHiddenId + @""" name=""" + modeViewStateHiddenId + @""" value=""" + SPHttpUtility.HtmlEncode(mode) + @""">
					<input type=""hidden"" id=""" + pageViewStateHiddenId + @""" name=""" + pageViewStateHiddenId + @""" value=""" + page + @""">" + (filterValue != null && filterValue.Length > 0 ? "<input type=\"hidden\" id=\"" + filterViewStateHiddenId + "\" name=\"" + filterViewStateHiddenId + "\" value=\"" + SPHttpUtility.HtmlEncode(filterValue) + "\">" : "") + @"
					<span id=""" + id + @"_breadcrumb_span"" class=""sv-breadcrumb"">" + breadcrumb + @"</span><br/>" + filterMessage + @"
					<span id=""" + id + @"_span""></span><br/>
						<table width=""100%"">
							<tr>
								<td align=""center""><span class=""sv-pagenumber"">" + linkTags + @"</span></td>
							</tr>
							<tr>
								<td style=""border-top: #2254b1 1px solid"">
									<a href=""javascript:void(0);"" onclick=""javascript:SVLaunchAbout();"">
										<img border=""0"" src=""/_layouts/images/zentevex_footer.png"">
									</a>
								</td>
							</tr>
							<tr>
								<td>" + expirationText + @"
								</td>
							</tr>
						</table>
					<img src=""/_layouts/images/rect.gif"">
					<a class=""ms-addnew"" style=""font-size: 8pt; font-weight: normal;"" ID=""" + id + @"_newdocument"" href=""javascript:SVNavigateWithSource('" + uploadPath + @"');"" target=""_self"">" + globalResources.GetString("ExplorerWebPart.AddNewDocument") + @"</a><br/>" + searchText + @"
					<script language=""javascript"">
					SVCreateTable_" + id + @"();
";

				// Column titles and SVCreateTable arguments follow the same rules as in GetMarkup.
				if (this.columnTitles != null)
				{
					markup += "var theColumnTitles = new Array();\r\n";
					for (int i = 0; i < this.columnTitles.Length; i++)
					{
						markup += "theColumnTitles.push('" + SPEncode.ScriptEncode(this.columnTitles[i]) + "');\r\n";
					}
					markup += @"
						SVCreateTable('" + id + "' , '" + SVUtility.EscapeJavascriptString(expirationText) + "', " + int.MaxValue + ", '" + SPEncode.ScriptEncode(rootFolder) + "', " + (mode == "tree" ? "false" : "true") + ", theColumnTitles);\r\n";
				}
				else
				{
					markup += @"
						SVCreateTable('" + id + "' , '" + SVUtility.EscapeJavascriptString(expirationText) + "', " + int.MaxValue + ", '" + SPEncode.ScriptEncode(rootFolder) + "', " + (mode == "tree" ? "false" : "true") + ");\r\n";
				}
				
				markup += @"
					</script>
					</span>
	";
				
				// Script source first, so SVCreateTable_<id> is declared before it is called.
				markup = source + markup;
				
				if (timer_logger.IsDebugEnabled)
					timer_logger.Debug("Function Time: {0}", DateTime.Now.Subtract(timer));
				
				trace_logger.Exiting();
				
				return markup;
			}
		}
	}
}
