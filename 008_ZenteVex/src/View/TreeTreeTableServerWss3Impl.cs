/*
 * Renders a folder tree of INode items as HTML with embedded JavaScript for a SharePoint page,
 * including toolbar, breadcrumbs, paging footer, hidden state fields and an add-new-document link.
 * ProcessNode walks the tree recursively and writes one JavaScript statement per folder and file
 * into a StringWriter. It also opens a SharePoint site/web pair for each folder it visits. Both
 * GetMarkup and the Markup property wrap that script in a generated function, append the same
 * surrounding markup, and end with a script that calls the function and then SVCreateTable. The
 * instance counter keeps generated variable names unique, so names keep growing if markup is built
 * more than once on one instance. GetMarkup differs from Markup in that it honours
 * overflowBehavior and inserts caller-supplied contents into the table span.
 */
using System;
using System.IO;
using System.Windows.Forms;
using RaltaFen.SQL;

using System.Reflection;
using System.Resources;
using System.Collections;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using ZenteVex.Core;
using ZenteVex.SharePoint;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace ZenteVex.View
{
	/// <summary>
	/// TreeTreeTableServerWss3Impl implements ExplorerView for representing INodes
	/// server-side using a tree-like html markup.
	/// </summary>
	public class TreeTreeTableServerWss3Impl : TreeTreeTableServerImpl
	{
		/// <summary>
		/// Three loggers share the declaring type's name: logger is used for warnings and errors,
		/// trace_logger (prefixed "Trace.") for entry and exit, and timer_logger (prefixed
		/// "Timer.") for elapsed times at lettered checkpoints, which are logged only when its
		/// debug level is on.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger =
			SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger =
			SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		private const bool ENABLE_DEBUGGING_TEXTAREA = false;

        /// <summary>
        /// Every ProcessNode call takes the next two values, so the generated JavaScript variables
        /// never collide. For example, the root gets folder1 and contents2, and the first subfolder
        /// gets folder3 and contents4. The counter is never reset.
        /// </summary>
        private int counter = 1;
        private string manualNameGenerator = "";

		/// <summary>
		/// The constructor copies its arguments into these fields, and this class reads them rather
		/// than anything held by the base class.
		/// </summary>
		private INode root;
		private string name;
		private string tableId;
		private string httpRoot;
		private string documentLibraryName;
		private string listName;
		private string rootFolder;
		private string mode;
		private string webUrl;
		private string listGuid;
		private int maxDisplay;
		private int page;
		private string[] filters;
		private int processingType;
		private bool showExtensions;
		private string[] columnTitles;
		private string[] columnIndexes;
        private string manualNameGeneratorDescription;
		private OverflowBehaviorType overflowBehavior;
        private string dateFormat;

		/// <summary>
		/// Passes its arguments to the base constructor, with two empty strings and true in the
		/// positions this class does not take, and keeps its own copy of each value for the
		/// rendering methods below.
		/// </summary>
		public TreeTreeTableServerWss3Impl( string theName,
											INode theRoot,
											string theTableId,
											string theHttpRoot,
											string theDocumentLibraryName,
											string theListName,
											int theMaxDisplay,
											int thePage,
											string[] theFilters,
											int theProcessingType,
											string theRootFolder,
											string theMode,
											string theWebUrl,
											string[] theColumnTitles, 
											string[] theColumnIndexes,
											string theManualNameGenerator,
											string theManualNameGeneratorDescription,
											string theListGuid,
											bool theShowExtensions,
											OverflowBehaviorType theOverflowBehavior,
											string theDateFormat)
			: base( theName,
					theRoot, 
					theTableId, 
					theHttpRoot, 
					theDocumentLibraryName,
					theListName,
					"",
					"",
					theMaxDisplay, 
					thePage,
					theFilters, 
					theProcessingType,
					theRootFolder,
					theMode,
					theWebUrl,
                    true,
					theColumnTitles,
					theColumnIndexes,
					theManualNameGenerator,
					theManualNameGeneratorDescription,
					theListGuid,
					theShowExtensions,
					theOverflowBehavior,
					theDateFormat)
		{
			name = theName;
			root = theRoot;
			tableId = theTableId;
			httpRoot = theHttpRoot;
			documentLibraryName = theDocumentLibraryName;
			listName = theListName;
			maxDisplay = theMaxDisplay;
			page = thePage;
			filters = theFilters;
			processingType = theProcessingType;
			rootFolder = theRootFolder;
			mode = theMode;
			webUrl = theWebUrl;
			columnTitles = theColumnTitles;
			columnIndexes = theColumnIndexes;
			manualNameGenerator = theManualNameGenerator;
			manualNameGeneratorDescription = theManualNameGeneratorDescription;
			listGuid = theListGuid;
			showExtensions = theShowExtensions;
			overflowBehavior = theOverflowBehavior;
			dateFormat = theDateFormat;
		}
		/// <summary>
		/// Always reports no overflow, whatever the item count or overflowBehavior.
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
		/// <summary>
		/// Counts the node itself plus every descendant at any depth, whether folder or file. For
		/// example, a root with two files and one folder holding three files gives 1 + 1 + 1 + (1 +
		/// 3) = 7. Both branches start from 1, so a leaf returns 1.
		/// </summary>
		private int GetCount( INode theNode )
		{
			int result = 0;
			if( theNode.ChildCount == 0 )
			{
				result = 1;
			}
			else
			{
				result = 1;
				foreach( INode n in theNode.Children )
				{
					result += GetCount( n );
				}
			}
			return result;
		}
		/// <summary>
		/// Total for the whole tree including the root node itself, which the page-count formulas
		/// below compensate for by subtracting one.
		/// </summary>
		public int GetCount()
		{
			return GetCount( root );
		}
		/// <summary>
		/// Writes JavaScript that builds a contents array for theNode, pushes one entry per
		/// displayed child, and then declares a folder variable wrapping that array. It returns the
		/// folder variable's name so the caller can push it. Because a subfolder's script is
		/// written in full before the parent writes its push, every folder variable exists before
		/// it is referenced. Paging applies only at level 0. Every level, nested folders included,
		/// shows at most maxDisplay children.
		/// </summary>
		private string ProcessNode( INode theNode, StringWriter sw, int theLevel )
		{
			trace_logger.Entering();

            DateTime startTime = DateTime.Now;

			// Both names are taken before any recursion, so a folder's names are always
			// lower-numbered than those of its descendants.
			string child = "folder" + counter++;
			string contents = "contents" + counter++;
			// Write out the contents.
			sw.WriteLine( "var " + contents + " = new Array();" );

			// Write out the array of contents for this INode.

			// Skip to the current page.
			IEnumerator e = theNode.Children.GetEnumerator();
			// Only the root's children are paged. For example, page 3 with maxDisplay 10 skips the
			// first 20 children. Deeper levels always start at their first child.
			int toSkip = ( theLevel == 0 ) ? ( page - 1 ) * maxDisplay : 0;
			for( int i = 0 ; i < toSkip ; i++ )
			{
				e.MoveNext();
			}

            if (timer_logger.IsDebugEnabled)
            {
                timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(startTime), "A");
            }

			// The pair is opened from httpRoot once per folder visited and disposed in the finally
			// block, even if writing a child throws.
			int displayed = 0;
            SiteWebPair pair = SVCoreUtility.GetSiteWebPair(httpRoot);
            try
            {
                SPSite me = pair.Site;
                SPWeb myWeb = pair.Web;

				// Find out how many items to display and only display them.
                if (timer_logger.IsDebugEnabled)
                {
                    timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(startTime), "B");
                }
                while (e.MoveNext())
                {
                    if (timer_logger.IsDebugEnabled)
                    {
                        timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(startTime), "B-a");
                    }
                    // The post-increment lets exactly maxDisplay children through. With maxDisplay
                    // 10, displayed values 0 through 9 pass and the eleventh child breaks the
                    // loop.
                    if (displayed++ >= maxDisplay)
                    {
                        break;
                    }

                    INode current = (INode)e.Current;
                    // Folders recurse one level deeper and are pushed by the returned variable
                    // name. Anything else is written as a file entry.
                    if (current.Type == INode_Fields.FOLDER_TYPE)
                    {
                        string newFolder = ProcessNode(current, sw, theLevel + 1);
                        sw.WriteLine(contents + ".push(" + newFolder + ");");
                    }
                    else
                    {
                        string relativeContainerDir = "";
                        // In tree mode the container directory is rootFolder without its first
                        // segment, plus a trailing slash. For example, "Docs/A/B" gives "A/B/",
                        // and a rootFolder with no slash gives "".
                        if (mode == "tree")
                        {
                            int loc = rootFolder.IndexOf("/");
                            if (loc != -1)
                            {
                                relativeContainerDir = rootFolder.Substring(loc + 1) + "/";
                            }
                        }
                        else
                        {
                            // In flat mode the directory comes from the item's ServerUrl. The code
                            // removes the leading webUrl and its separator, then the library name
                            // and its separator, and keeps everything up to the last slash. For
                            // example, with webUrl "/sites/x" and library "Docs",
                            // "/sites/x/Docs/A/f.doc" becomes "Docs/A/f.doc", then "A/f.doc", then
                            // "A/". When any step does not match, a warning is logged and the
                            // directory stays "".
                            string relativeContainerDirArgument = (string)current["ServerUrl"];
                            if (relativeContainerDirArgument != null)
                            {
                                int loc = relativeContainerDirArgument.IndexOf(webUrl);
                                if (loc == 0)
                                {
                                    relativeContainerDirArgument = relativeContainerDirArgument.Substring(loc + SVUtility.StripTrailingSlash(webUrl).Length + 1);
                                    loc = relativeContainerDirArgument.IndexOf(documentLibraryName);
                                    if (loc == 0)
                                    {
                                        relativeContainerDirArgument = relativeContainerDirArgument.Substring(loc + documentLibraryName.Length + 1);
                                        loc = relativeContainerDirArgument.LastIndexOf("/");
                                        if (loc != -1)
                                        {
                                            relativeContainerDir = relativeContainerDirArgument.Substring(0, loc + 1);
                                        }
                                        else
                                        {
                        					logger.Warn("Did not find the final '/' in the URL ({0}).  This is not expected.", relativeContainerDirArgument);
                                        }
                                    }
                                    else
                                    {
                                        logger.Warn("Did not find the document library's name ({0}) in the file URL ({1}).  This is not expected.",
                        										  documentLibraryName,
                        										  relativeContainerDirArgument);
                                    }
                                }
                                else
                                {
                                    logger.Warn("Did not find the Web's URL ({0}) at the beginning of the file URL ({1}).  This is not expected.",
                    										  webUrl,
                    										  relativeContainerDirArgument);
                                }
                            }
                            else
                            {
                                logger.Warn("ServerUrl has not been set.  This is not expected.");
                            }
                        }

                        // The title is read once and used as one of the file entry's arguments.
                        string t = SVUtility.SafeToString(current["Title"]);

                        // When column indexes are configured, each file gets its own
                        // theColumnValues array holding one string per column in columnIndexes
                        // order. The final argument then names that array instead of null.
                        string theColumnValuesConstructor = ", null";
                        if (columnIndexes != null &&
                            columnIndexes.Length > 0)
                        {
                            sw.WriteLine("var theColumnValues = new Array();");
                            foreach (string col in columnIndexes)
                            {
                                string val = "";
                                try
                                {
                                    // These two display names are special-cased. "Checked Out To"
                                    // reads the CheckedOutBy field instead of a field with that
                                    // name.
                                    if (col == "Checked Out To")
                                    {
                                        val = current["CheckedOutBy"].ToString();
                                    }
                                    else if (col == "Approval Status")
                                    {
                                        // The approval value is converted to an integer and shown
                                        // as the SPModerationStatusType enum member name rather
                                        // than the raw number.
                                        val = ((SPModerationStatusType)Convert.ToInt32(current[col])).ToString();
                                    }
                                    else if (current[col] != null)
                                    {
                                        bool parsedDate = false;
                                        // With a non-empty dateFormat, every non-null value is
                                        // first tried as a date. If it parses, it is reformatted
                                        // with dateFormat. Otherwise the exception is logged at
                                        // info level and the raw string below is used, so non-date
                                        // columns pass through unchanged.
                                        if (dateFormat != null && dateFormat.Length > 0)
                                        {
                                            logger.Info("Date format is non-null.");
                                            try
                                            {
                                                val = SVUtility.StripId(SVUtility.SafeToString(current[col].ToString()));
                                                DateTime theDate = DateTime.Parse(val);
                                                val = theDate.ToString(dateFormat);
                                                parsedDate = true;
                                            }
                                            catch (Exception e2)
                                            {
                                                logger.Info("Exception thrown - assuming not a date: {0}", e2.ToString());
                                                parsedDate = false;
                                            }
                                        }
                                        if (!parsedDate)
                                        {
                                            val = SVUtility.StripId(SVUtility.SafeToString(current[col].ToString()));
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any failure reading a column, such as a missing field,
                                    // leaves that column empty instead of dropping the file, so
                                    // the array keeps one entry per configured column.
                                    logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                                    val = "";
                                }
                                // Values are script-encoded and pushed inside single quotes, so
                                // the array always holds strings.
                                sw.WriteLine("theColumnValues.push('" + SPEncode.ScriptEncode(val) + "');");
                            }
                            theColumnValuesConstructor = ", theColumnValues";
                        }
                        if (timer_logger.IsDebugEnabled)
                        {
                            timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(startTime), "B-d");
                        }

                        // With extensions hidden, everything from the last dot is removed. For
                        // example, "plan.v2.docx" becomes "plan.v2", a name without a dot is
                        // unchanged, and ".profile" becomes "".
                        string baseName = current.Name;
                        if (!showExtensions)
                        {
                            int lastDot = baseName.LastIndexOf(".");
                            if (lastDot != -1)
                            {
                                baseName = baseName.Substring(0, lastDot);
                            }
                        }
                        // Write out the SVFile.
                        string currentFile = contents + ".push(SVCreateFileAjaxMenu(" + current["IndexId"] +
                            ", \"" + SPEncode.ScriptEncode(baseName) +
                            "\", \"" + SPEncode.ScriptEncode(relativeContainerDir) +
                            "\", \"" + SPEncode.ScriptEncode((string)current["ModifiedBy"]) +
                            "\", \"" + SPEncode.ScriptEncode((string)current["CheckedOutBy"]) +
                            "\", \"" + listName +
                            "\", \"" + (string)current["IconUrl"] +
                            "\", \"" + SPEncode.ScriptEncode(t) +
                            "\", \"" + httpRoot +
                            "\", " + current["ApprovalStatus"] +
                            ", " + ((bool)current["ProcessRunning"]).ToString().ToLower() + theColumnValuesConstructor +
                            "));";
                        // The file entry passes IndexId and ApprovalStatus as bare script literals
                        // and ProcessRunning as a lower-case true or false. Each string argument
                        // is written inside double quotes. Name, directory, modifier, checkout
                        // user and title are script-encoded, while listName, IconUrl and httpRoot
                        // are inserted as they are.
                        sw.WriteLine(currentFile);

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Line: {0}", currentFile);
                        }
                    }
                }

                if (timer_logger.IsDebugEnabled)
                {
                    timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(startTime), "C");
                }
            }
            finally
            {
                // The pair is cast to IDisposable to release the SharePoint site and web it holds.
                if (pair != null)
                {
                    ((IDisposable)pair).Dispose();
                }
            }

			// Written after all children, so the contents array is already filled when the folder
			// is created. The two middle arguments are always empty strings.
			sw.WriteLine( "var " + child + " = SVCreateFolder(\"" +
												   SPEncode.ScriptEncode( theNode.Name ) + "\", \"" +
												   "" + "\", \"" +
												   "" + "\", " +
												   processingType + ", " +
												   contents + ");" );
            trace_logger.Exiting();
            return child;
		}

		/// <summary>
		/// Builds the full control markup around caller-supplied contents. Under Scrolling
		/// overflow, no tree script is generated, the final script only closes, and the page count
		/// is fixed at 1. Every other behavior writes the SVCreateTable_ function and calls it at
		/// the end. The page footer depends on overflowBehavior.
		/// </summary>
		public override string GetMarkup( string theContents )
		{
			trace_logger.Entering();

            // Converts the caller's contents with SafeToString before they are placed inside the
            // table span.
            theContents = SVUtility.SafeToString(theContents);

			ResourceManager rManager = new ResourceManager( "ZenteVex.ZenteVex", Assembly.GetExecutingAssembly() );
			StringWriter sw = new StringWriter();
            // The generated function is named after tableId so several controls on one page get
            // distinct functions and distinct entries in document.svExplorerInfos.
            if (overflowBehavior != OverflowBehaviorType.Scrolling)
            {
                sw.WriteLine("<script language=\"javascript\">");
                sw.WriteLine("function SVCreateTable_" + tableId + "()");
                sw.WriteLine("{");
                string rootName = ProcessNode(root, sw, 0);
                // Passes the root folder variable together with the id "<tableId>-1" to
                // SVFixHierarchy.
                sw.WriteLine("SVFixHierarchy(" + rootName + ", \"" + tableId + "-1\");");

                // Activate the ajax context code.
                sw.WriteLine("var currentMap = SVCreateMap(" + rootName + ");");
                sw.WriteLine("var explorerInfo = new Object();");
                sw.WriteLine("var nodeInfo = new Object();");
                sw.WriteLine("nodeInfo.current = " + rootName + ";");
                sw.WriteLine("nodeInfo.root = " + rootName + ";");
                sw.WriteLine("nodeInfo.map = currentMap;");
                sw.WriteLine("explorerInfo.nodeInfoStack = new Array();");
                sw.WriteLine("explorerInfo.nodeInfoStack.push(nodeInfo);");
                // Registers a navigation stack whose first entry points at the root folder and its
                // map, stored under tableId.
                sw.WriteLine("document.svExplorerInfos[\"" + tableId + "\"] = explorerInfo;");

                sw.WriteLine("}");
                sw.WriteLine("</script>");
            }
			// StringWriter still returns its text from ToString after Close, so the script is read
			// further down.
			sw.Close();

			string id = tableId;

			string expiration = "";
			// A non-empty license message is wrapped as a table row for the footer. The same
			// wrapped text is later escaped and passed to SVCreateTable.
			string r = ZenteVex.Core.SVLicenseManager.GetInstance().Results.Message;
			if( r != null && r.Length > 0 )
			{
				r = "<tr><td class=\"sv-expiration-notice\">" + r + "</td></tr>";
			}

			// Scrolling lifts the per-page limit to Int32.MaxValue. Scrolling also fixes numPages
			// at 1, so that value never reaches the division below.
			int maxShowing = maxDisplay;
			if( overflowBehavior == OverflowBehaviorType.Scrolling )
			{
				maxShowing = Int32.MaxValue;
			}

			string httpRootPlusRelative = SPEncode.UrlEncodeAsUrl( httpRoot + "/" + documentLibraryName );

			string source = sw.ToString();
			
			int numPages = 0;
			if( overflowBehavior == OverflowBehaviorType.Scrolling )
			{
				numPages = 1;
			}
			else
			{
				// GetCount includes the root, so this is the ceiling of (count - 1) / maxShowing.
				// For example, 21 nodes with maxShowing 10 give (21 + 8) / 10 = 2 pages. Every
				// descendant is counted, not only the root's direct children that paging skips
				// over. A maxShowing of zero would throw on division.
				numPages = ( GetCount() + maxShowing - 2 ) / maxShowing;
			}

			string switchPageJavascriptFunction = "SVPage_" + tableId;
			string onResetSearchServerJavascriptFunction = "SVResetSearch_" + tableId;

			string footerString = "";
			// A footer is produced only when there is more than one page. Its form depends on
			// overflowBehavior, and any other behavior leaves it empty.
			if( numPages > 1 )
			{
				if( overflowBehavior == OverflowBehaviorType.AllPages )
				{
					for( int i = 0 ; i < numPages ; i++ )
					{
						if( i == ( page - 1 ) )
						{
							footerString += "<span class=\"sv-pagenumber-selected\">" + ( i + 1 ) + "</span>&nbsp;&nbsp;";
						}
						else
						{
							footerString = footerString + 
										   "<a href=\"javascript:SVTurnPage('" +
										   switchPageJavascriptFunction +
										   "', " +
										   ( i + 1 ) +
										   ");\">" +
										   ( i + 1 ) +
										   "</a>&nbsp;&nbsp;";
						}
						// Starting after the 26th page number, a line break follows every 25 more.
						// For example, i = 25 puts the break after page 26, and i = 50 after page
						// 51.
						if( ( i > 0 ) && ( ( i % 25 ) == 0 ) )
						{
							footerString += "<br>";
						}
					}
				}
				else if( overflowBehavior == OverflowBehaviorType.PreviousAndNext )
				{
					// Shows the item range of the current page from the resource format. For
					// example, page 2 with maxDisplay 10 and a count of 35 gives "11" and min(20,
					// 35) = "20". Previous links appear only after page 1.
					footerString += "<div align=\"right\">&nbsp;&nbsp;" + 
									String.Format( rManager.GetString( "WebPart.CurrentItems" ),
												   ( ( ( page - 1 ) * maxDisplay ) + 1 ).ToString(),
												   Math.Min( ( page * maxDisplay ), GetCount() ).ToString() ) + "&nbsp;&nbsp;";
					if( page > 1 )
					{
						footerString += "<a href=\"javascript:SVTurnPage('" +
										switchPageJavascriptFunction +
										"', " +
										( page - 1 ) +
										");\"><img border=\"0\" src=\"/_layouts/images/prev.gif\"></a>&nbsp;&nbsp;<a href=\"javascript:SVTurnPage('" +
										switchPageJavascriptFunction +
										"', " +
										( page - 1 ) +
										");\">" +
										rManager.GetString( "WebPart.Previous" ) +
										"</a>&nbsp;&nbsp;";
										 
					}
					// Next links appear only before the last page. The text link targets page + 1,
					// while the image link passes the current page.
					if( page < numPages )
					{
						footerString += "<a href=\"javascript:SVTurnPage('" +
										switchPageJavascriptFunction +
										"', " +
										( page + 1 ) +
										");\">" +
										rManager.GetString( "WebPart.Next" ) +
										"</a>&nbsp;&nbsp;<a href=\"javascript:SVTurnPage('" +
										switchPageJavascriptFunction +
										"', " +
										( page ) +
										");\"><img border=\"0\" src=\"/_layouts/images/next.gif\"></a>";
					}
					footerString += "</div>";
				}
				else if( overflowBehavior == OverflowBehaviorType.DetailView )
				{
					// Instead of page links, DetailView offers a single link to the library's
					// AllItems view.
					footerString += "<div align=\"right\"><a href=\"" + httpRootPlusRelative + "/Forms/AllItems.aspx\">" +
								rManager.GetString("Common.MoreItems") + "</a></div>";
				}
			}

			string searchSpanId = id + "_search_text";
			string filterText = "";
			string filterList = null;
			// Filters are shown HTML-encoded, quoted and joined with " AND ". They are also kept
			// comma-joined for the hidden filter field. An empty array produces neither, so
			// filterList stays null and that field is omitted.
			if( filters != null )
			{
				string filterDisplayList = "";
				foreach( string s in filters )
				{
					if( filterDisplayList.Length > 0 )
					{
						filterDisplayList += " AND ";
					}
					filterDisplayList += "'" + SPEncode.HtmlEncode( s ) + "'";
				}
				if( filterDisplayList.Length > 0 )
				{
					filterText = "<table width=\"100%\" style=\"border: 1pt solid black\"><tr><td>Filtering on:&nbsp;" +
								 filterDisplayList +
								 "</td></tr></table>";
					filterList = String.Join( ",", filters );
				}
			}
			string breadCrumbs = "";
            string parentFolder = "";
			// rootFolder must not be null here. For "Docs/A/B", the up-level target is "Docs/A"
			// and the breadcrumbs are links for "Docs" and "Docs/A" followed by plain "B". A
			// rootFolder with no slash yields no breadcrumbs, and the up-level link does nothing.
			if( rootFolder.IndexOf( "/" ) != -1 )
			{
                parentFolder = SPEncode.HtmlEncode( SPEncode.ScriptEncode( rootFolder.Substring( 0, rootFolder.LastIndexOf( "/" ) ) ) );

                string[] parts = rootFolder.Split( '/' );
                string soFar = "";
                string linkString = "<a href=\"javascript:SVOnMakeRootServer('" + id + "', '{0}');\">{1}</a>";
                for( int i = 0 ; i < parts.Length ; i++ )
                {
                    if( breadCrumbs.Length > 0 )
                    {
                        breadCrumbs += "&nbsp;>&nbsp;";
                    }
                    {
                        if( soFar.Length > 0 )
                        {
                            soFar += "/";
						}
						soFar += parts[ i ];
						if( i < ( parts.Length - 1 ) )
						{
							breadCrumbs += String.Format( linkString, SPEncode.HtmlEncode( SPEncode.ScriptEncode( soFar ) ), SPEncode.HtmlEncode( parts[ i ] ) );
						}
						else
						{
							breadCrumbs += SPEncode.HtmlEncode( parts[ i ] );
						}
                    }
                }
			}

			string modeViewStateId = "SVMode_" + id;
			string modeHolderId = "SVModeViewState_" + id;
			string pageHolderId = "SVPageViewState_" + id;
			string filterHolderId = "SVFilterViewState_" + id;
			string rootHolderId = "SVRootViewState_" + id;
			string rootId = "SVRoot_" + id;
			string moveFolderId = "SVMoveFolder_" + id;
			string moveItemId = "SVMoveItem_" + id;
            string parentFolderForNewItem = "";
            // Only a nested rootFolder becomes a RootFolder argument for new documents, prefixed
            // by webUrl. At the top level the parameter stays empty.
            if (rootFolder.IndexOf("/") != -1)
            {
                parentFolderForNewItem = webUrl + "/" + rootFolder;
            }
			string layoutsPath = "/_layouts";
            // Falls back to "/_layouts" when the site cannot be opened or asked for its
            // compatibility level. The error is logged and rendering continues. The SPSite is
            // disposed by the using block.
            try
            {
                using (SPSite site = new SPSite(httpRoot))
                {
                    layoutsPath = SVCoreUtility.GetLayoutsPath(site.CompatibilityLevel);
                }
            }
            catch (Exception ex)
            {
				logger.Error( ex.Message, ex );
            }
			
			// The upload page is addressed under the resolved layouts path with the list GUID as
			// given and the folder URL-encoded.
			string addNewDocumentLink = httpRoot + layoutsPath + "/upload.zentevex.aspx?List=" + listGuid + "&RootFolder=" + SPEncode.UrlEncode( parentFolderForNewItem );

			// The toolbar holds up-level, flat-mode, tree-mode, search, clear-search and
			// optionally generate-number actions, each with a Netscape image fallback. Below come
			// hidden inputs whose ids are built from tableId, where only root folder, mode, page
			// and filter carry values, then breadcrumbs, filter text, the contents span, footer,
			// license row and add-new link. The markup ends inside an open script block.
			string result =
@"<span>
					<br/><br/>
					<a href=""" + ( parentFolder.Length > 0 ? "javascript:SVOnMakeRootServer('" + tableId + "', '" + parentFolder + "');" : "javascript:void(0)" ) + "\"><span title=\"" + rManager.GetString( "View.TreeTreeTableImpl.UpOneLevel" ) + "\" style=\"DISPLAY: inline-block; background-image: url(/_layouts/images/zentevex_upfolder.png); FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_upfolder.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;\"><script>if(navigator.appName == \"Netscape\"){document.write(\"<img border=\\\"0\\\" src=\\\"/_layouts/images/zentevex_upfolder.png\\\">\");}</script></span></a>&nbsp;&nbsp;<a href=\"javascript:SVOnSetFlatModeServer('" +
					tableId + "');\"><span title=\"" + rManager.GetString( "View.TreeTreeTableImpl.FlatMode" ) + "\" style=\"DISPLAY: inline-block;  background-image: url(/_layouts/images/zentevex_flat_mode.png); FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_flat_mode.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;\"><script>if(navigator.appName == \"Netscape\"){document.write(\"<img border=\\\"0\\\" src=\\\"/_layouts/images/zentevex_flat_mode.png\\\">\");}</script></span></a>&nbsp;&nbsp;<a href=\"javascript:SVOnSetTreeModeServer('" +
					tableId + "');\"><span title=\"" + rManager.GetString( "View.TreeTreeTableImpl.TreeMode" ) + "\" style=\"DISPLAY: inline-block; background-image: url(/_layouts/images/zentevex_tree_mode.png); FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_tree_mode.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;\"><script>if(navigator.appName == \"Netscape\"){document.write(\"<img border=\\\"0\\\" src=\\\"/_layouts/images/zentevex_tree_mode.png\\\">\");}</script></span></a>&nbsp;&nbsp;&nbsp;" + @"
					<input accesskey=""R"" type=""text"" id=""" + searchSpanId + @""" name=""" + searchSpanId + "\">&nbsp;&nbsp;<a href=\"javascript:SVOnSearchServer();\"><span title=\"" + rManager.GetString( "ExplorerWebPart.Filter" ) + "\" style=\"DISPLAY: inline-block; background-image: url(/_layouts/images/zentevex_search.png); FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_search.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;\"><script>if(navigator.appName == \"Netscape\"){document.write(\"<img border=\\\"0\\\" src=\\\"/_layouts/images/zentevex_search.png\\\">\");}</script></span></a>&nbsp;&nbsp<a href=\"javascript:SVOnResetSearchServer('" +
					onResetSearchServerJavascriptFunction + "');\"><span title=\"" + rManager.GetString( "ExplorerWebPart.RemoveFilter" ) + "\" style=\"DISPLAY: inline-block;  background-image: url(/_layouts/images/zentevex_cancel_search.png); FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_cancel_search.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;\"><script>if(navigator.appName == \"Netscape\"){document.write(\"<img border=\\\"0\\\" src=\\\"/_layouts/images/zentevex_cancel_search.png\\\">\");}</script></span></a>" +
					( ( manualNameGenerator != null && manualNameGenerator.Length > 0 ) ? "&nbsp;&nbsp<a href=\"javascript:SVOnGenerateNumber('" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode( manualNameGenerator ) + "', '" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode( manualNameGeneratorDescription ) + "');\"><span title=\"Generate Number\" style=\"DISPLAY: inline-block; background-image: url(/_layouts/images/zentevex_generate_number.png); FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_generate_number.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;\"><script>if(navigator.appName == \"Netscape\"){document.write(\"<img border=\\\"0\\\" src=\\\"/_layouts/images/zentevex_generate_number.png\\\">\");}</script></span></a>" : "") + @"<br/>
					<input type=""hidden"" id=""" + switchPageJavascriptFunction + @""" name=""" + switchPageJavascriptFunction + @""" value="""">
					<input type=""hidden"" id=""" + rootId + @""" name=""" + rootId + @""" value="""">
					<input type=""hidden"" id=""" + moveFolderId + @""" name=""" + moveFolderId + @""" value="""">
					<input type=""hidden"" id=""" + moveItemId + @""" name=""" + moveItemId + @""" value="""">
					<input type=""hidden"" id=""" + modeViewStateId + @""" name=""" + modeViewStateId + @""" value="""">
					<input type=""hidden"" id=""" + onResetSearchServerJavascriptFunction + @""" name=""" + onResetSearchServerJavascriptFunction + @""" value="""">
					<input type=""hidden"" id=""" + rootHolderId + @""" name=""" + rootHolderId + @""" value=""" + SPEncode.HtmlEncode( rootFolder ) + @""">
					<input type=""hidden"" id=""" + modeHolderId + @""" name=""" + modeHolderId + @""" value=""" + SPEncode.HtmlEncode( mode ) + @""">
					<input type=""hidden"" id=""" + pageHolderId + @""" name=""" + pageHolderId + @""" value=""" + page + @""">" +
					( ( filterList != null && filterList.Length > 0 ) ? "<input type=\"hidden\" id=\"" + filterHolderId + "\" name=\"" + filterHolderId + "\" value=\"" + SPEncode.HtmlEncode( filterList ) + "\">" : "" ) + @"
					<span id=""" + tableId + @"_breadcrumb_span"" class=""sv-breadcrumb"">" + breadCrumbs + @"</span><br/>" + filterText + @"
					<span id=""" + tableId + @"_span"">" + theContents + @"</span><br/>
						<table width=""100%"">
							<tr>
								<td align=""center""><span class=""sv-pagenumber"">" + footerString + @"</span></td>
							</tr>
							<tr>
								<td style=""border-top: #2254b1 1px solid"">
									<a href=""javascript:void(0);"" onclick=""javascript:SVLaunchAbout();"">
										<img border=""0"" src=""/_layouts/images/zentevex_footer.png"">
									</a>
								</td>
							</tr>
							<tr>
								<td>" + r + @"
								</td>
							</tr>
						</table>
					<img src=""/_layouts/images/rect.gif"">
					<a accesskey=""A"" class=""ms-addnew"" style=""font-size: 8pt; font-weight: normal;"" ID=""" + tableId + @"_newdocument"" href=""javascript:SVNavigateWithSource('" + addNewDocumentLink + @"');"" target=""_self"">" + rManager.GetString( "ExplorerWebPart.AddNewDocument" ) + @"</a><br/>" +
					expiration + @"
					<script language=""javascript"">
					";
            // Under Scrolling the script block is left empty. Otherwise it first runs the
            // generated function, then calls SVCreateTable with the escaped license text,
            // Int32.MaxValue, the root folder and a flag that is false only in tree mode.
            if (overflowBehavior != OverflowBehaviorType.Scrolling)
            {
                result += "SVCreateTable_" + tableId + "();\r\n";

                // When column titles are configured, they are collected into theColumnTitles and
                // passed as an extra SVCreateTable argument. An empty array still takes this
                // branch.
                if (columnTitles != null)
                {
                    result += "var theColumnTitles = new Array();\r\n";
                    for (int i = 0; i < columnTitles.Length; i++)
                    {
                        result += "theColumnTitles.push('" + SPEncode.ScriptEncode(columnTitles[i]) + "');\r\n";
                    }
                    result += @"
						SVCreateTable('" + tableId + "' , '" + SVUtility.EscapeJavascriptString(r) + "', " + System.Int32.MaxValue + ", '" + SPEncode.ScriptEncode(rootFolder) + "', " + ( mode == "tree" ? "false" : "true" ) + @", theColumnTitles);
";
                }
                else
                {
                    result += @"
						SVCreateTable('" + tableId + "' , '" + SVUtility.EscapeJavascriptString(r) + "', " + System.Int32.MaxValue + ", '" + SPEncode.ScriptEncode(rootFolder) + "', " + ( mode == "tree" ? "false" : "true" ) + @");
";
                }
            }
			result += @"
					</script>
					</span>
	";

			// The tree script is placed before the markup, so the function is defined before the
			// closing script calls it.
			string markup =  source + result;

			trace_logger.Exiting();
			return markup;
            
        }

		/// <summary>
		/// Builds the same markup as GetMarkup but always generates the tree script, leaves the
		/// contents span empty for the script to fill, and always uses numbered page links whatever
		/// overflowBehavior is set. Timing checkpoints A to E and a total are logged when timer
		/// debugging is on.
		/// </summary>
		public override string Markup
		{
			get
			{
				trace_logger.Entering();

				ResourceManager rManager = new ResourceManager( "ZenteVex.ZenteVex", Assembly.GetExecutingAssembly() );
				DateTime startTime = DateTime.Now;
				StringWriter sw = new StringWriter();
				sw.WriteLine("<script language=\"javascript\">");
				sw.WriteLine("function SVCreateTable_" + tableId + "()");
				sw.WriteLine("{");

				if (timer_logger.IsDebugEnabled)
				{
					timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(startTime), "A");
				}

				// Each read of this property runs ProcessNode again, opening SharePoint objects
				// for every folder and advancing the shared counter.
				string rootName = ProcessNode(root, sw, 0);

				if (timer_logger.IsDebugEnabled)
				{
					timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(startTime), "B");
				}

				sw.WriteLine("SVFixHierarchy(" + rootName + ", \"" + tableId + "-1\");");

				// Activate the ajax context code.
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
				sw.Flush();

				if (timer_logger.IsDebugEnabled)
				{
					timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(startTime), "C");
				}

				string id = tableId;

				string expiration = "";
				string r = ZenteVex.Core.SVLicenseManager.GetInstance().Results.Message;
				if( r != null && r.Length > 0 )
				{
					r = "<tr><td class=\"sv-expiration-notice\">" + r + "</td></tr>";
				}

				int maxShowing = maxDisplay;

				string httpRootPlusRelative = SPEncode.UrlEncodeAsUrl( httpRoot + "/" + documentLibraryName );

				string source = sw.ToString();

				if (timer_logger.IsDebugEnabled)
				{
					timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(startTime), "D");
				}

				// Same formula as in GetMarkup without the Scrolling case. For example, 31 nodes
				// with maxDisplay 10 give (31 + 8) / 10 = 3 pages.
				int numPages = ( GetCount() + maxShowing - 2 ) / maxShowing;

				string switchPageJavascriptFunction = "SVPage_" + tableId;
				string onResetSearchServerJavascriptFunction = "SVResetSearch_" + tableId;

				string footerString = "";
				// Page links are emitted for any multi-page result, with a break after page 26 and
				// every 25 pages after that.
				if( numPages > 1 )
				{
					for( int i = 0 ; i < numPages ; i++ )
					{
						if( i == ( page - 1 ) )
						{
							footerString += "<span class=\"sv-pagenumber-selected\">" + ( i + 1 ) + "</span>&nbsp;&nbsp;";
						}
						else
						{
							footerString = footerString +
										   "<a href=\"javascript:SVTurnPage('" +
										   switchPageJavascriptFunction +
										   "', " +
										   ( i + 1 ) +
										   ");\">" +
										   ( i + 1 ) +
										   "</a>&nbsp;&nbsp;";
						}
						if( ( i > 0 ) && ( ( i % 25 ) == 0 ) )
						{
							footerString += "<br>";
						}
					}
				}

				string searchSpanId = id + "_search_text";
				string filterText = "";
				string filterList = null;
				if( filters != null )
				{
					string filterDisplayList = "";
					foreach( string s in filters )
					{
						if( filterDisplayList.Length > 0 )
						{
							filterDisplayList += " AND ";
						}
						filterDisplayList += "'" + SPEncode.HtmlEncode( s ) + "'";
					}
					if( filterDisplayList.Length > 0 )
					{
						filterText = "<table width=\"100%\" style=\"border: 1pt solid black\"><tr><td>Filtering on:&nbsp;" +
									 filterDisplayList +
									 "</td></tr></table>";
						filterList = String.Join( ",", filters );
					}
				}
				string breadCrumbs = "";
				string parentFolder = "";
				// Breadcrumbs and the up-level target are built exactly as in GetMarkup, and
				// rootFolder must not be null.
				if( rootFolder.IndexOf( "/" ) != -1 )
				{
					parentFolder = SPEncode.HtmlEncode( SPEncode.ScriptEncode( rootFolder.Substring( 0, rootFolder.LastIndexOf( "/" ) ) ) );

					string[] parts = rootFolder.Split( '/' );
					string soFar = "";
					string linkString = "<a href=\"javascript:SVOnMakeRootServer('" + id + "', '{0}');\">{1}</a>";
					for( int i = 0 ; i < parts.Length ; i++ )
					{
						if( breadCrumbs.Length > 0 )
						{
							breadCrumbs += "&nbsp;>&nbsp;";
						}
						if( soFar.Length > 0 )
						{
							soFar += "/";
						}
						soFar += parts[ i ];
						if( i < ( parts.Length - 1 ) )
						{
							breadCrumbs += String.Format( linkString, SPEncode.HtmlEncode( SPEncode.ScriptEncode( soFar ) ), SPEncode.HtmlEncode( parts[ i ] ) );
						}
						else
						{
							breadCrumbs += SPEncode.HtmlEncode( parts[ i ] );
						}
					}
				}

				if (timer_logger.IsDebugEnabled)
				{
					timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(startTime), "E");
				}

				string modeViewStateId = "SVMode_" + id;
				string modeHolderId = "SVModeViewState_" + id;
				string pageHolderId = "SVPageViewState_" + id;
				string filterHolderId = "SVFilterViewState_" + id;
				string rootHolderId = "SVRootViewState_" + id;
				string rootId = "SVRoot_" + id;
				string moveFolderId = "SVMoveFolder_" + id;
				string moveItemId = "SVMoveItem_" + id;
				string parentFolderForNewItem = "";
				if (rootFolder.IndexOf("/") != -1)
				{
					parentFolderForNewItem = webUrl + "/" + rootFolder;
				}
				string layoutsPath = "/_layouts";
				try
				{
					using (SPSite site = new SPSite(httpRoot))
					{
						layoutsPath = SVCoreUtility.GetLayoutsPath(site.CompatibilityLevel);
					}
				}
				catch (Exception ex)
				{
					logger.Error( ex.Message, ex );
				}

				string addNewDocumentLink = httpRoot + layoutsPath + "/upload.zentevex.aspx?List=" + listGuid + "&RootFolder=" + SPEncode.UrlEncode( parentFolderForNewItem );

				// The trailing script always calls the generated SVCreateTable_ function, because
				// this property never skips the tree script.
				string result =
@"<span>
					<br/><br/>
					<a href=""" + ( parentFolder.Length > 0 ? "javascript:SVOnMakeRootServer('" + tableId + "', '" + parentFolder + "');" : "javascript:void(0)" ) + "\"><span title=\"" + rManager.GetString( "View.TreeTreeTableImpl.UpOneLevel" ) + "\" style=\"DISPLAY: inline-block;  background-image: url(/_layouts/images/zentevex_upfolder.png); FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_upfolder.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;\"><script>if(navigator.appName == \"Netscape\"){document.write(\"<img border=\\\"0\\\" src=\\\"/_layouts/images/zentevex_upfolder.png\\\">\");}</script></span></a>&nbsp;&nbsp;<a href=\"javascript:SVOnSetFlatModeServer('" +
					tableId + "');\"><span title=\"" + rManager.GetString( "View.TreeTreeTableImpl.FlatMode" ) + "\" style=\"DISPLAY: inline-block;  background-image: url(/_layouts/images/zentevex_flat_mode.png); FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_flat_mode.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;\"><script>if(navigator.appName == \"Netscape\"){document.write(\"<img border=\\\"0\\\" src=\\\"/_layouts/images/zentevex_flat_mode.png\\\">\");}</script></span></a>&nbsp;&nbsp;<a href=\"javascript:SVOnSetTreeModeServer('" +
					tableId + "');\"><span title=\"" + rManager.GetString( "View.TreeTreeTableImpl.TreeMode" ) + "\" style=\"DISPLAY: inline-block; background-image: url(/_layouts/images/zentevex_tree_mode.png); FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_tree_mode.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;\"><script>if(navigator.appName == \"Netscape\"){document.write(\"<img border=\\\"0\\\" src=\\\"/_layouts/images/zentevex_tree_mode.png\\\">\");}</script></span></a>&nbsp;&nbsp;&nbsp;" + @"
					<input accesskey=""R"" type=""text"" id=""" + searchSpanId + @""" name=""" + searchSpanId + "\">&nbsp;&nbsp;<a href=\"javascript:SVOnSearchServer();\"><span title=\"" + rManager.GetString( "ExplorerWebPart.Filter" ) + "\" style=\"DISPLAY: inline-block;  background-image: url(/_layouts/images/zentevex_search.png); FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_search.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;\"><script>if(navigator.appName == \"Netscape\"){document.write(\"<img border=\\\"0\\\" src=\\\"/_layouts/images/zentevex_search.png\\\">\");}</script></span></a>&nbsp;&nbsp<a href=\"javascript:SVOnResetSearchServer('" +
					onResetSearchServerJavascriptFunction + "');\"><span title=\"" + rManager.GetString( "ExplorerWebPart.RemoveFilter" ) + "\" style=\"DISPLAY: inline-block; background-image: url(/_layouts/images/zentevex_cancel_search.png);  FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_cancel_search.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;\"><script>if(navigator.appName == \"Netscape\"){document.write(\"<img border=\\\"0\\\" src=\\\"/_layouts/images/zentevex_cancel_search.png\\\">\");}</script></span></a>" +
					( ( manualNameGenerator != null && manualNameGenerator.Length > 0 ) ? "&nbsp;&nbsp<a href=\"javascript:SVOnGenerateNumber('" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode( manualNameGenerator ) + "', '" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode( manualNameGeneratorDescription ) + "');\"><span title=\"Generate Number\" style=\"DISPLAY: inline-block;  background-image: url(/_layouts/images/zentevex_generate_number.png);  FILTER: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_generate_number.png', sizingMethod='scale'); WIDTH: 24px; HEIGHT: 24px; CURSOR: hand;\"><script>if(navigator.appName == \"Netscape\"){document.write(\"<img border=\\\"0\\\" src=\\\"/_layouts/images/zentevex_generate_number.png\\\">\");}</script></span></a>" : "") + @"<br/>
					<input type=""hidden"" id=""" + switchPageJavascriptFunction + @""" name=""" + switchPageJavascriptFunction + @""" value="""">
					<input type=""hidden"" id=""" + rootId + @""" name=""" + rootId + @""" value="""">
					<input type=""hidden"" id=""" + moveFolderId + @""" name=""" + moveFolderId + @""" value="""">
					<input type=""hidden"" id=""" + moveItemId + @""" name=""" + moveItemId + @""" value="""">
					<input type=""hidden"" id=""" + modeViewStateId + @""" name=""" + modeViewStateId + @""" value="""">
					<input type=""hidden"" id=""" + onResetSearchServerJavascriptFunction + @""" name=""" + onResetSearchServerJavascriptFunction + @""" value="""">
					<input type=""hidden"" id=""" + rootHolderId + @""" name=""" + rootHolderId + @""" value=""" + SPEncode.HtmlEncode( rootFolder ) + @""">
					<input type=""hidden"" id=""" + modeHolderId + @""" name=""" + modeHolderId + @""" value=""" + SPEncode.HtmlEncode( mode ) + @""">
					<input type=""hidden"" id=""" + pageHolderId + @""" name=""" + pageHolderId + @""" value=""" + page + @""">" +
					( ( filterList != null && filterList.Length > 0 ) ? "<input type=\"hidden\" id=\"" + filterHolderId + "\" name=\"" + filterHolderId + "\" value=\"" + SPEncode.HtmlEncode( filterList ) + "\">" : "" ) + @"
					<span id=""" + tableId + @"_breadcrumb_span"" class=""sv-breadcrumb"">" + breadCrumbs + @"</span><br/>" + filterText + @"
					<span id=""" + tableId + @"_span""></span><br/>
						<table width=""100%"">
							<tr>
								<td align=""center""><span class=""sv-pagenumber"">" + footerString + @"</span></td>
							</tr>
							<tr>
								<td style=""border-top: #2254b1 1px solid"">
									<a href=""javascript:void(0);"" onclick=""javascript:SVLaunchAbout();"">
										<img border=""0"" src=""/_layouts/images/zentevex_footer.png"">
									</a>
								</td>
							</tr>
							<tr>
								<td>" + r + @"
								</td>
							</tr>
						</table>
					<img src=""/_layouts/images/rect.gif"">
					<a class=""ms-addnew"" style=""font-size: 8pt; font-weight: normal;"" ID=""" + tableId + @"_newdocument"" href=""javascript:SVNavigateWithSource('" + addNewDocumentLink + @"');"" target=""_self"">" + rManager.GetString( "ExplorerWebPart.AddNewDocument" ) + @"</a><br/>" +
					expiration + @"
					<script language=""javascript"">
					SVCreateTable_" + tableId + "();\r\n";

				// A non-null titles array adds theColumnTitles as the last SVCreateTable argument.
				// A null one omits it.
				if (columnTitles != null)
				{
					result += "var theColumnTitles = new Array();\r\n";
					for (int i = 0; i < columnTitles.Length; i++)
					{
						result += "theColumnTitles.push('" + SPEncode.ScriptEncode(columnTitles[i]) + "');\r\n";
					}
					result += @"
						SVCreateTable('" + tableId + "' , '" + SVUtility.EscapeJavascriptString(r) + "', " + System.Int32.MaxValue + ", '" + SPEncode.ScriptEncode(rootFolder) + "', " + ( mode == "tree" ? "false" : "true" ) + @", theColumnTitles);
";
				}
				else
				{
					result += @"
						SVCreateTable('" + tableId + "' , '" + SVUtility.EscapeJavascriptString(r) + "', " + System.Int32.MaxValue + ", '" + SPEncode.ScriptEncode(rootFolder) + "', " + ( mode == "tree" ? "false" : "true" ) + @");
";
				}
				result += @"
					</script>
					</span>
	";

				// The script defining SVCreateTable_ precedes the markup whose closing script
				// calls it.
				string markup = source + result;

				if (timer_logger.IsDebugEnabled)
				{
					timer_logger.Debug("Function Time: {0}", DateTime.Now.Subtract( startTime ) );
				}
				trace_logger.Exiting();
				return markup;
			}
		}
	}
}
