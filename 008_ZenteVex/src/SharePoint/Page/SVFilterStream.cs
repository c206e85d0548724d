/*
 * Buffers the UTF-8 text written to it and rewrites a SharePoint document library page in one pass
 * once the closing html tag has arrived, then passes the result to the wrapped stream. The rewrite
 * moves a cursor through the markup with StringManipulator. It first looks up every Url attribute
 * in the SPWeb to collect list and item ids, then walks the items in page order: it points links
 * at a launch-file page and swaps their event handlers for SV script calls. Later passes repair
 * upload links, add or remove menu items according to manageLists, add filter and sort header
 * markup for moderated library views, and localize the sv.js path.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;

using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.SharePoint;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;

namespace ZenteVex.SharePoint.Page
{
	/// <summary>
	/// Summary description for SVFilterStream.
	/// </summary>
	public class SVFilterStream : Stream
	{
		/// <summary>
		/// Wrapped output stream; it receives the rewritten page only once, from Write.
		/// </summary>
		private Stream stream;
		/// <summary>
		/// Accumulates the decoded, unmodified page text; Markup exposes it.
		/// </summary>
		private StringWriter stringWriter;
		/// <summary>
		/// A single stateful decoder keeps the bytes of a multi-byte UTF-8 character split across
		/// two Write calls, so the character is still decoded correctly.
		/// </summary>
		private Decoder utf8Decoder = Encoding.UTF8.GetDecoder();
		/// <summary>
		/// Cleared after the rewritten page has been written; from then on Write ignores incoming
		/// bytes.
		/// </summary>
		private bool capture = true;
		private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// The Trace. and Timer. prefixes give separate loggers for entry/exit tracing and for
		/// timing data.
		/// </summary>
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
		#region AddOn Stream Properties & Methods

		private int userId;
		private string loginName;
		private bool manageLists;
		private bool deleteItems;
		private SPWeb web;

		/// <summary>
		/// Stores the wrapped stream and the user's context; web is used by ModifyMarkup for file
		/// and list lookups, absolute URLs and the layouts path.
		/// </summary>
		public SVFilterStream(Stream s, int theUserId, string theLoginName, bool theManageLists, bool theDeleteItems, SPWeb theWeb)
		{
			this.stream = s;
			this.stringWriter = new StringWriter();
			userId = theUserId;
			loginName = theLoginName;
			manageLists = theManageLists;
			deleteItems = theDeleteItems;
			web = theWeb;
		}


		/// <summary>
		/// Returns the captured page as received, before ModifyMarkup changed it.
		/// </summary>
		public string Markup
		{
			get
			{
				return this.stringWriter.ToString();
			}
		}

		public override bool CanRead
		{
			get { return false; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return true; }
		}

		public override long Length
		{
			get { return 0; }
		}

		public override long Position
		{
			get { return 0; }
			set { }
		}

		/// <summary>
		/// Seeking is not supported; this and SetLength are no-ops that report zero.
		/// </summary>
		public override long Seek(long l, SeekOrigin so)
		{
			return 0;
		}

		public override void SetLength(long l) { }

		/// <summary>
		/// Does nothing; the wrapped stream gets output only from Write once the closing tag has
		/// been seen.
		/// </summary>
		public override void Flush() { }

		public override int Read(byte[] buffer, int offset, int count)
		{
			return stream.Read(buffer, offset, count);
		}

		public override void Write(Byte[] buffer, int offset, int count)
		{
			trace_logger.Entering();
			if(capture)
			{
				// The decoder reports the exact char count first, so the array fits this chunk
				// plus any bytes it held over from the previous call.
				char[] chars = new char[utf8Decoder.GetCharCount(buffer, offset, count)];
				int charCount = utf8Decoder.GetChars(buffer, offset, count, chars, 0);
				string buffAsString = new string(chars, 0, charCount);
				stringWriter.Write(buffAsString);
				if(logger.IsDebugEnabled)
				{
					// The whole accumulated text is searched, not only this chunk, so a "</html>"
					// split across two writes is still found.
					stringWriter.Flush();
					if (stringWriter.ToString().ToLower().IndexOf("</html>") != -1)
						logger.Debug("Captured HTML: {0}", stringWriter.ToString());
				}

				// Lowercasing makes the match case-insensitive. If the tag never arrives, nothing
				// is written to the wrapped stream.
				if (stringWriter.ToString().ToLower().IndexOf("</html>") != -1)
				{
					string s = ModifyMarkup(stringWriter.ToString());
					if(logger.IsDebugEnabled)
						logger.Debug("Modified HTML: {0}",s);
					byte[] bytes = Encoding.UTF8.GetBytes(s);
					stream.Write(bytes, 0, bytes.Length);
					// Stops capture so the page is rewritten and sent only once.
					capture = false;
				}
			}
			trace_logger.Exiting();
		}

		//Remove the top menu item that contains the specified fragment
		private void RemoveMenuItems(StringManipulator sm, string theFragment)
		{
			trace_logger.Entering();
			// Searches from the start, so each call removes only the first menu item containing
			// the fragment.
			sm.Position = 0;
			sm.Find(theFragment,StringManipulator.FindType.CaseSensitive,StringManipulator.PositionType.PositionAtStart);
			if(sm.Position != -1)
			{
				// From the fragment it moves back to the enclosing menu item's opening tag, then
				// deletes up to the end tag and the end tag itself.
				sm.ReverseFind("<ie:menuitem",
					StringManipulator.FindType.CaseSensitive,
					StringManipulator.PositionType.PositionAtStart);
				string menuItemEndTag = "</ie:menuitem>";
				sm.ReplaceUntil(string.Empty, menuItemEndTag);
				sm.Replace(string.Empty, menuItemEndTag.Length);
			}
			trace_logger.Exiting();
		}

		/// <summary>
		/// Applies all page rewrites to the full captured markup in a fixed order and returns the
		/// new text. Each later pass resets or reuses the cursor position left by the step before
		/// it.
		/// </summary>
		private string ModifyMarkup(string theMarkup)
		{
			trace_logger.Entering();


			if (timer_logger.IsDebugEnabled)
			{
				SVTimerManager.Initialize();
				SVTimerManager.Start(MethodInfo.GetCurrentMethod().DeclaringType.ToString() + "." + MethodInfo.GetCurrentMethod().Name);
			}

			StringManipulator sm = new StringManipulator(theMarkup);

			logger.Info("About to search URLs.");
			// Group 1 captures the attribute value, so Matches holds only the URL strings, in page
			// order.
			sm.FindRegex(" Url=\\\"([^\\\"]+)\\\"",1);
			logger.Info("Searched URLs.");
			string[] sURLs = sm.Matches;
			if (logger.IsDebugEnabled)
				logger.Debug("URL count: {0}",sURLs.Length);

			/* The pattern matching for document url is,
			 * Url="?" ;? where  ? is some string, relative to site
			 * Task: get the documents */
			SPWeb web = this.web;
			// Parallel lists: entry n of each belongs to the n-th file, as a "listGuid;itemId"
			// reference id and as the bare item id. Folders are left out.
			ArrayList fileidarray = new ArrayList();
			ArrayList itemidarray = new ArrayList();
			for (int i = 0; i < sURLs.Length; ++i)
			{
				if (logger.IsDebugEnabled)
					logger.Debug("About to retrieve file with URL: {0}",sURLs[i]);
				SPFile file = web.GetFile(sURLs[i]);
				//Check whether the item has been deleted.
				//if the file is deleted then it won't be retrived,
				//in this case you cannot find the 'ReferenceId'
				SPListItem item = file.Item;
				if (item.FileSystemObjectType == SPFileSystemObjectType.File)
				{
					logger.Info("BRANCH: File system object is a file.");
					fileidarray.Add(item.ParentList.ID.ToString() + ";" + item.ID.ToString());
					//Changed for Web Part Item Id retrieving schema
					itemidarray.Add(item.ID);
				}
			}
			string extraHTML_SVDisableCopyAndMove = string.Empty;
			int lastKnownCursorPosition = 0;
			int currPositionInArray = 0;

			// Each pass of the loop handles one item and resumes from lastKnownCursorPosition. It
			// stops when no further Url attribute is found.
			sm.Position = 0;
			if (sURLs.Length > 0)
				do
				{
					sm.Position = lastKnownCursorPosition;
					sm.Find(" Url=\"",
						StringManipulator.FindType.CaseSensitive,
						StringManipulator.PositionType.PositionAtEnd);
					if (sm.Position == -1)
						break;
					// The OType value after the Url attribute gives the item's type. "1" items are
					// skipped by moving the resume point past them.
					sm.Find("OType=\"", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtEnd);
					string objectType = sm.SubstringUntil("\"").Result;
					if (objectType == "1") // 1 = Folder
					{
						logger.Info("BRANCH: FSType is 1.");
						lastKnownCursorPosition = sm.Position;
						continue;
					}
					else
					{
						// Rewrites the href that comes before the Url attribute so it opens the
						// launch-file page for this item's reference id in a new window.
						sm.ReverseFind(" HREF=\"",StringManipulator.FindType.CaseSensitive,StringManipulator.PositionType.PositionAtEnd);
						// Indexed by the shared counter, which advances only in the file branch
						// below. The file rows must therefore appear in the same order as the
						// files collected above.
						var refIdEntry = fileidarray[currPositionInArray];
						string refId = (string)refIdEntry;
						//according to 2.0 generator in V2008sp1 this path should be changed to /_layouts/15/LaunchFile.zentevex.aspx for V2013 support
						string layoutsPath = "/_layouts";
						layoutsPath = SVCoreUtility.GetLayoutsPath(web.Site.CompatibilityLevel);
						string launchFileUrl = web.Url + layoutsPath + "/launch_file.zentevex.aspx?ReferenceId=" + refId;
						sm.ReplaceUntil(launchFileUrl, "\"");
						sm.Forward(1);
						sm.Insert(" target=\"_blank\"");

						// The next HREF after the Url attribute gets the same launch URL plus the
						// anchor mouse handlers. The position of this Url match becomes the resume
						// point.
						sm.Find(" Url=\"",
							StringManipulator.FindType.CaseSensitive,
							StringManipulator.PositionType.PositionAtEnd);
						lastKnownCursorPosition = sm.Position;
						sm.Find(" HREF=\"",
							StringManipulator.FindType.CaseSensitive,
							StringManipulator.PositionType.PositionAtEnd);
						sm.ReplaceUntil(launchFileUrl, "\"");
						sm.Forward(1);
						sm.Insert(" onmouseup=\"javascript:SVOnAnchorUp();\" onmousedown=\"javacript:SVOnAnchorDown();\" onmouseout=\"javascript:SVOnAnchorOut();\" target=\"_blank\"");
						
						// Goes back to the saved point so the file and non-file branches both
						// start from the same place.
						sm.Position = lastKnownCursorPosition;
						if (objectType == "0") // 0 = File
						{
							sm.ReverseFind(" Id=\"",
								StringManipulator.FindType.CaseSensitive,
								StringManipulator.PositionType.PositionAtEnd);
							if (sm.Position == -1)
								break;
							string domItemTableTdId = sm.SubstringUntil("\"").Result;
							// The existing id value is only measured to move back to its start. It
							// is then overwritten with "root-<itemId>_table", for example
							// "root-42_table" for item 42.
							sm.Back(domItemTableTdId.Length);
							//Changed for Web Part Item Id retrieving schema
							domItemTableTdId = itemidarray[currPositionInArray].ToString();
							
							string domItemTableId = "root-" + domItemTableTdId + "_table";
							
							sm.ReplaceUntil(domItemTableId,
								"\"");
							sm.Forward(1);

							string referenceIdAttribute = " ReferenceId=\"" + refId + "\"";
							sm.Insert(referenceIdAttribute);

							// Each ReplaceUntil/Replace pair clears text up to a quote and then
							// the quote. Two pairs remove the whole onmouseover attribute, name
							// and value.
							sm.ReverseFind(" onmouseover=\"",
							              StringManipulator.FindType.CaseSensitive,
							              StringManipulator.PositionType.PositionAtStart);
							sm.ReplaceUntil(string.Empty, "\"");
							sm.Replace(string.Empty, 1);
							sm.ReplaceUntil(string.Empty, "\"");
							sm.Replace(string.Empty, 1);

							string buildMenuHandler = " onmousedown=\"javascript:SVOnMouseDownBuildMenu(this, event, '" + refId + "', 'root-" + domItemTableTdId + "', '" + web.Url + "');\"";
							// The counter advances here, after the last use of this row's
							// reference id.
							currPositionInArray++;
							sm.Insert(buildMenuHandler);

							string hiddenStyle = " style=\"visibility:hidden\"";
							// Removes the first hidden style after the cursor. The image before it
							// is given the id "root-<itemId>_img" so the scripts can find it.
							sm.Find(hiddenStyle,
							        StringManipulator.FindType.CaseSensitive,
							        StringManipulator.PositionType.PositionAtStart);
							sm.Replace(string.Empty, hiddenStyle.Length);
							sm.ReverseFind("<img ",
							              StringManipulator.FindType.CaseSensitive,
							              StringManipulator.PositionType.PositionAtEnd);
							sm.Insert("id=\"root-" + domItemTableTdId + "_img\" ");
							// Moves back to the enclosing table and then to the cell before it,
							// and puts the hover handlers on that cell.
							sm.ReverseFind("<table",
							              StringManipulator.FindType.CaseSensitive,
							              StringManipulator.PositionType.PositionAtStart);
							sm.ReverseFind("<TD",
							              StringManipulator.FindType.CaseSensitive,
							              StringManipulator.PositionType.PositionAtEnd);
							string mouseOverHandlers = " onmouseover=\"javascript:SVOnMouseOver(this, 'root-" + domItemTableTdId + "');\" onmouseout=\"javascript:SVOnMouseOut(this, 'root-" + domItemTableTdId + "');\"";
							sm.Insert(mouseOverHandlers);

							sm.Find(" Url=\"",
							        StringManipulator.FindType.CaseSensitive,
							        StringManipulator.PositionType.PositionAtEnd);
							// Clears the next onfocus and onclick attributes and the onclick
							// before them, using the same two-pair removal as above.
							sm.Find("onfocus=\"",
							        StringManipulator.FindType.CaseSensitive,
							        StringManipulator.PositionType.PositionAtStart);
							sm.ReplaceUntil(string.Empty, "\"");
							sm.Replace(string.Empty, 1);
							sm.ReplaceUntil(string.Empty, "\"");
							sm.Replace(string.Empty, 1);
							sm.Find("onclick=\"",
							        StringManipulator.FindType.CaseSensitive,
							        StringManipulator.PositionType.PositionAtStart);
							sm.ReplaceUntil(string.Empty, "\"");
							sm.Replace(string.Empty, 1);
							sm.ReplaceUntil(string.Empty, "\"");
							sm.Replace(string.Empty, 1);
							sm.ReverseFind("onclick=\"",
							              StringManipulator.FindType.CaseSensitive,
							              StringManipulator.PositionType.PositionAtStart);
							sm.ReplaceUntil(string.Empty, "\"");
							sm.Replace(string.Empty, 1);
							sm.ReplaceUntil(string.Empty, "\"");
							sm.Replace(string.Empty, 1);

							// Resume point for the next item. If no further Url attribute exists,
							// Position becomes -1 and the next pass ends the loop.
							sm.Find(" Url=\"",
							        StringManipulator.FindType.CaseSensitive,
							        StringManipulator.PositionType.PositionAtEnd);
							lastKnownCursorPosition = sm.Position;
						}
						else if (!manageLists)
						{
							// For item types other than 0 and 1, and only when the user cannot
							// manage lists, the hover and focus attributes are removed. The id and
							// array counter stay as they are.
							sm.ReverseFind(" onmouseover=\"",
							              StringManipulator.FindType.CaseSensitive,
							              StringManipulator.PositionType.PositionAtStart);
							sm.ReplaceUntil(string.Empty, "\"");
							sm.Replace(string.Empty, 1);
							sm.ReplaceUntil(string.Empty, "\"");
							sm.Replace(string.Empty, 1);

							sm.Find(" onfocus=\"",
								StringManipulator.FindType.CaseSensitive,
								StringManipulator.PositionType.PositionAtStart); 
							sm.ReplaceUntil(string.Empty, "\"");
							sm.Replace(string.Empty, 1);
							sm.ReplaceUntil(string.Empty, "\"");
							sm.Replace(string.Empty, 1);
						}
					}
				}
				while(true);

			//START TASK (UDX-3167): 
			//SV 2.0 Generator add "Upgrade to ZenteVex 8.9" action to be able to 
			//upgrade zentevex upload.aspx to upload.zentevex.aspx
			//we need to repair /_layouts/Upload.aspx links generated by V2008
			sm.Position = 0;
			// Group 0 returns the full match, and Positions[0] is where the first "_Upload" id
			// starts.
			sm.FindRegex("id=\".{1,10}_Upload", 0);
			if (sm.Positions != null && sm.Positions.Length > 0)
			{
				int tdUploadIndex = sm.Positions[0];
				sm.Position = tdUploadIndex;
				sm.SubstringUntil("</td>");
				if (sm.Result != null)
				{
					string tdUploadContent = sm.Result;
					int tdUploadContentLenOrigin = tdUploadContent.Length;
					tdUploadContent = tdUploadContent.Replace("Upload.aspx", "upload.zentevex.aspx");
					sm.Position = tdUploadIndex;
					// Overwrites exactly the original cell length with the edited text, so only
					// the old content is replaced even though the new text is longer.
					sm.Replace(tdUploadContent, tdUploadContentLenOrigin);
				}
			}
			//END ************************************************************************

			if (manageLists)
			{
				//increase perfomance for excessive lists (more the 150 in our case)
				sm.Position = 0;
				// The list identifier is read from the arguments of the ExportHailStorm call. The
				// menu item inserted below passes it to the import page.
				sm.Find("javaScript:ExportHailStorm",StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtEnd);
				if (sm.Position != -1)
				{
					//inplace of : javaScript:ExportHailStorm('addmenu_7544543b44604a5bab72f379ace44d0b','','201')
					String sListNamed = string.Empty;
					// Moves past nine single quotes; the text up to the next quote is taken as the
					// list identifier.
					for (int i = 0; i < 9; i++)
						sm.Find("'", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtEnd);
					//inplace of 201
					sListNamed = sm.SubstringUntil("'").Result;
				
					sm.Position = 0;
					string path = "/_layouts";
					path = SVCoreUtility.GetLayoutsPath(web.Site.CompatibilityLevel);
					sm.Find(path + "/upload.zentevex.aspx",StringManipulator.FindType.CaseSensitive,StringManipulator.PositionType.PositionAtStart);
					if (sm.Position != -1)
					{
						// The finds continue from each other, so the new menu item goes right
						// after the first closing menuitem tag that follows the multiple-upload
						// check, after the upload link.
						sm.Find("!GetMultipleUploadEnabled()",StringManipulator.FindType.CaseSensitive,StringManipulator.PositionType.PositionAtStart);
						if (sm.Position != -1)
						{
							//task: UDX-1182
							//add ZenteVex 8.8 menuitem for importing DocumentLibrary
							sm.Find("</ie:menuitem>",StringManipulator.FindType.CaseSensitive,StringManipulator.PositionType.PositionAtEnd);
							if (sm.Position != -1)
							{
								// Script-encoded because the URL is embedded in a JavaScript
								// string inside the onMenuClick attribute.
								String urlImportDocumentLibrary = SPEncode.ScriptEncode(web.Url + path + "/import_document_library.zentevex.aspx");
								sm.Insert("<ie:menuitem id=\"SVImportLibrary\" type=\"option\" " +
									"onMenuClick=\"javascript:SVNavigateToImportDocumentLibraryAspx('" 
									+ urlImportDocumentLibrary
									+ "', '" + sListNamed + "');\" " +
									"text=\"Import Document Library\" " +
									"description=\"Import an existing Document Library into a Process Controlled Document Library.\" " +
									"menuGroupId=\"2147483647\"></ie:menuitem>");
							}
						}
					}
					
				}
			}

			//Remove from menus: File > New > Folder, Actions > Create Folder
			RemoveMenuItems(sm,"/Forms/WebFldr.aspx';");
			//Remove from menus: File > New > Document, Actions > Add Document,
			//Workflow > Set A Workflow, Alert List
			//Send To > Download a copy, Sync > Edit in Datasheet
			if (!manageLists)
			{
				// Users without list management also lose the upload and new-document entries.
				RemoveMenuItems(sm,"NavigateHttpFolder('http:");
				RemoveMenuItems(sm,"GetMultipleUploadEnabled()");
			}

			sm.Position = 0;
			// The header rewrite runs only when the page has both a DRef attribute and
			// ctx.isModerated. The DRef value names the library that is looked up.
			sm.Find("DRef=\"", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtEnd);
			if (sm.Position != -1)
			{
				int posDRef = sm.Position;
				sm.Position = 0;
				sm.Find("ctx.isModerated", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtStart);
				if (sm.Position != -1)
				{
					sm.Position = posDRef;	
					string libName = sm.SubstringUntil("\"").Result;
					SPList SPList = web.GetList(libName);
					sm.Position = 0;
					// Base link used by the hidden filter frame; the current query or a View
					// parameter is appended below.
					string lnkFilter = SPList.DefaultViewUrl + "?Filter=1&amp;";//Filter filter link group part
					sm.FindRegex(@"<div WebPartID=\""([^\""]+)\""", 1);
					string [] formName = sm.Matches;
					string formNameStr = "";
					string viewParam = "";
					for (int i = 0; i < formName.Length; i++)
					{
						// Web part ids starting with eight zeros are skipped. The first other id
						// becomes the view id, with braces and hyphens URL-encoded: "ab-cd"
						// becomes "%7bAB%2dCD%7d". If none is found, the view id stays empty.
						if (!formName[i].StartsWith("00000000"))
						{
							formNameStr = formName[i].ToUpper();
							viewParam = "%7b" + formNameStr.Replace("-", "%2d") + "%7d";
							break;
						}
					}
					sm.Find("ctx.listUrlDir", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtStart);
					// Inserted before ctx.listUrlDir and ctx.isModerated in the page script, so
					// the context and view counter map name this view.
					sm.Insert("ctx.view = \"{" + formNameStr + "}\";\r\n");
					sm.Find("ctx.isModerated", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtStart);
					sm.Insert("g_ViewIdToViewCounterMap[ \"{" + formNameStr + "}\" ]= 1;\r\n");

					//start for all
					sm.Find("<TABLE ID=\"onetidDoclibViewTbl0\"", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtEnd);
					sm.Find("rules=rows", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtStart);
					// Replaces the table attributes from "rules=rows" up to the next ">" with list
					// view class and dir attributes.
					sm.ReplaceUntil("class=\"ms-listviewtable\" dir=\"None\"", ">");

					sm.Find("<TR VALIGN=TOP", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtEnd);
					sm.Insert(" class=\"ms-viewheadertr\"");
					//end for all
					sm.Position = 0;

					string action = "";
					string lnkFilterFiller = "";
					string[] sortFilterFieldPair = null;
					string[] sortFilterDirPair = null;
					sm.Find("<form ", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtEnd);
					// When the form posts back to AllItems.aspx with a query, that query feeds the
					// filter link and the current sort state. Otherwise only the view id is
					// appended.
					sm.Find(" action=\"AllItems.aspx?", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtEnd);
					if (sm.Position != -1)
					{	
						action = sm.SubstringUntil("\"").Result;
						lnkFilter += action.Replace("-", "%2d");
						// Splits on the encoded ampersand. Filter parts are kept and rejoined with
						// "&amp;", and SortField and SortDir are split into name and value.
						string[] filter = action.Split(new string[]{"&amp;"}, StringSplitOptions.RemoveEmptyEntries);
						for (int i = 0; i < filter.Length; i++)
						{
							if (filter[i].StartsWith("Filter"))
							{
								lnkFilterFiller += (lnkFilterFiller != "") ? "&amp;" + filter[i] : filter[i];
							}
							else if (filter[i].StartsWith("SortField"))
							{
								sortFilterFieldPair = filter[i].Split(new Char [] {'='}, StringSplitOptions.RemoveEmptyEntries);
							}
							else if (filter[i].StartsWith("SortDir"))
							{
								sortFilterDirPair = filter[i].Split(new Char [] {'='}, StringSplitOptions.RemoveEmptyEntries);
							}
						}
					}
					else
					{
						lnkFilter += "View=" + viewParam;
					}
					sm.Find("<TH nowrap", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtStart);
					// Hidden frame inserted before the first header cell. Its FilterLink carries
					// the filter URL with underscores encoded as %5f.
					sm.Insert("<IFRAME src=\"javascript:false;\" id=\"FilterIframe1\" " +
						"name=\"FilterIframe1\" " + 
						"style=\"display:none\" height=\"0\" width=\"0\" title=\"Hidden frame to filter list\" " +
						"FilterLink=\"" + lnkFilter.Replace("_","%5f") + "\">" +
						"</IFRAME>");
					// Group 1 gives the field name from each sortable column's anchor id, in
					// header order.
					sm.FindRegex("<A ID=\\\"diidSort([^\\\"]+)\\\"", 1);
					string [] sortedFields = sm.Matches;
					for (int j = 0; j < sortedFields.Length; j++)
					{
						string fieldName = sortedFields[j];
						action = "";
						sm.Find("<A ID=\"diidSort" + sortedFields[j], StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtStart);
						// Builds the column's sort query: kept filters, then SortField, SortDir
						// and View.
						action += (lnkFilterFiller != "") ? lnkFilterFiller + "&amp;" : lnkFilterFiller;
						action += "SortField=" + fieldName + "&amp;SortDir=";
						// Clicking the column the page is already sorted by flips its direction,
						// so Title sorted Asc gets Desc. Every other column gets Asc.
						if (sortFilterFieldPair != null && fieldName == sortFilterFieldPair[1])
							action += sortFilterDirPair[1] != "Asc" ? "Asc" : "Desc";
						else
							action += "Asc";
					    action += "&amp;View=" + viewParam;
						sm.Find("SORTINGFIELDS=\"", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtEnd);
						sm.ReplaceUntil(action, "\"");
						sm.Find(">", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtEnd);
						string title = sm.SubstringUntil("<").Result;

						//start for all
						sm.ReverseFind("<TH nowrap ", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtEnd);
						sm.Insert("scope=\"col\" ");

						//temp decision for FileLeafName only, replace on code below,
						//which typed field has in it's filed list required "Filterable" == TRUE property
						sm.Find(">", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtEnd);
						// Only the document file name field is marked not filterable; every other
						// column gets an empty Filterable value.
						string filterable = (fieldName == SVConstants.SPFIELD_DOCLIBFILENAME) ? "FALSE" : "";
						string insertTypedFilter = "<div style=\"width:100%;position:relative;left:0;top:0;\">" +
							"<TABLE style=\"width:100%;\" Sortable=\"\" " +
							"SortDisable=\"\" FilterDisable=\"\" Filterable=\"" +
							filterable +
							"\" Name=\"" +
							fieldName +
							"\" CtxNum=\"1\" DisplayName=\"" +
							title +
							"\" FieldType=\"\" ResultType=\"\" SortFields=\"" +
							action +
							"\" height=\"100%\" cellspacing=1 cellpadding=0 class=\"ms-unselectedtitle\" onmouseover=\"OnMouseOverFilter(this)\"" +
							"><TR><TD width=\"100%\" Class=\"ms-vb\" nowrap>";
						sm.Insert(insertTypedFilter);
						
						sm.Find("</TH>", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtStart);
						// Closes the wrapper opened after the header tag, just before "</TH>",
						// with a hidden spacer image cell.
						string insertTableClosure = "</TD><TD style=\"position:absolute;\">" +
							"<IMG src=\"/_layouts/images/blank.gif\" width=13px style=\"visibility: hidden\" alt=\"\">" +
							"</TD></TR></TABLE>" +
							"</div>";
						sm.Insert(insertTableClosure);
					}
				}
			}

			//start for all, rarely used
			sm.Position = 0;
			// Inserted before the first "</BODY>".
			sm.Find("</BODY>",StringManipulator.FindType.CaseSensitive,StringManipulator.PositionType.PositionAtStart);
			sm.Insert("\r\n" + extraHTML_SVDisableCopyAndMove + "\r\n");
			//end for all
			string replaced_result = sm.Value;
			// For UI cultures other than 1033, the sv.js reference is pointed at the current
			// LCID's folder. For example, LCID 1031 gives "/_layouts/15/1031/sv.js" when the page
			// uses the 15 layouts path.
			if (Thread.CurrentThread.CurrentUICulture.LCID.ToString() != "1033")
			{
				if (replaced_result.Contains("/_layouts/15/"))
				{
					replaced_result = replaced_result.Replace(
						"/_layouts/15/1033/sv.js",
						"/_layouts/15/" + Thread.CurrentThread.CurrentUICulture.LCID.ToString() + "/sv.js");
				}
				else
				{
					replaced_result = replaced_result.Replace(
						"/_layouts/1033/sv.js",
						"/_layouts/" + Thread.CurrentThread.CurrentUICulture.LCID.ToString() + "/sv.js");
				}
			}

			// Pairs with the timer started at the top of this method; both run only when timer
			// debugging is on.
			if (timer_logger.IsDebugEnabled)
			{
				SVTimerManager.Stop();
				timer_logger.Debug("Performance Data: {0}",SVTimerManager.GetPerformanceData());
			}

			trace_logger.Exiting();
			return replaced_result;
		}

		#endregion
	}
}
