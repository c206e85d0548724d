/*
 * Filters workflow assignment rows and builds the URLs and titles shown for the SharePoint list
 * items behind them. The rows' ReferenceId column holds a 36-character list GUID, one separator
 * character and a numeric item ID. GetValidDataRows walks the table in batches and drops rows
 * whose web, list or reference ID is already marked bad or cannot be opened. It records new
 * failures in the caller's status tables and fills a reference-ID-to-item map. The status and item
 * tables belong to the caller and are changed in place, so later calls that pass the same tables
 * reuse earlier findings. The remaining methods derive display, edit and completion links, and
 * GetListItemTitles resolves titles under elevated privileges.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Security;
using System.Text;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.SVCore;
using ZenteVex.View;

namespace ZenteVex.SharePoint.Impl {
	public partial class SVUtility {

		/// <summary>
		/// Keeps at most theMaxRows rows whose list item can be loaded and deletes the other rows
		/// it examines. A status of null or 1 means unknown or valid, and any other value means
		/// bad; this method writes 0 for each web, list or reference ID it finds bad.
		/// theReferenceIdToListItem may be null; when it is given, each confirmed row's item is
		/// stored under its reference ID. Rows past the last batch are never examined.
		/// </summary>
		public static void GetValidDataRows(
			DataTable theDataTable,
			Hashtable theWebStatuses, // Guid -> Int32
			Hashtable theListStatuses, // Guid -> Int32
			Hashtable theReferenceIdStatuses, // Guid -> Int32
			int theMaxRows,
			Hashtable theReferenceIdToListItem) // Guid -> SPListItem
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled) {
				logger.Debug("Web Statuses: {0}", LogUtility.GetString(theWebStatuses));

				logger.Debug("List Statuses: {0}", LogUtility.GetString(theListStatuses));

				logger.Debug("Reference Id Statuses: {0}", LogUtility.GetString(theReferenceIdStatuses));

				logger.Debug("Reference Ids to List Items: {0}", LogUtility.GetString(theReferenceIdToListItem));

				logger.Debug("Max Rows: {0}", theMaxRows);
			}

			if (timer_logger.IsDebugEnabled) {
				SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." +
									 MethodBase.GetCurrentMethod().Name + "(DataTable)");
			}

			if (logger.IsDebugEnabled) {
				logger.Debug("Row Count: {0}", theDataTable.Rows.Count);

				// Casting a DBNull value to string throws, and the empty catch keeps that from
				// stopping the filtering.
				try {
					for (int index2 = 0; index2 < theDataTable.Rows.Count; index2++) {
						logger.Debug("Row {0} Reference ID: {1}", index2.ToString(), (string) theDataTable.Rows[index2]["ReferenceId"]);
						logger.Debug("Row {0} Context Path: {1}", index2.ToString(), (string) theDataTable.Rows[index2]["ContextPath"]);
					}
				} catch (Exception) {
				}
			}

			// attemptStart is where the current batch begins and rowCount is where it ends;
			// currentMaxRows always equals theMaxRows minus totalCount.
			int attemptStart = 0;
			int rowCount = 0;
			int totalCount = 0;
			int currentMaxRows = theMaxRows;
			// Each pass examines only as many rows as confirmations are still missing. Example:
			// theMaxRows 10 over 25 rows; pass one takes rows 0-9 and confirms 7, so pass two
			// takes rows 10-12, and if all three are confirmed the loop stops with rows 13-24
			// untouched. A zero theMaxRows or an empty table ends after one pass that touches no
			// rows.
			do {
				int realCount = 0;
				int attemptMax = Math.Min(currentMaxRows, theDataTable.Rows.Count - attemptStart);
				rowCount += attemptMax;

				if (logger.IsDebugEnabled) {
					logger.Debug("Start Cursor: {0}", attemptStart);
					logger.Debug("End Cursor: {0}", rowCount);
					logger.Debug("Count: {0}", attemptMax);
					logger.Debug("Total Count: {0}", totalCount);
					logger.Debug("Row Countdown: {0}", currentMaxRows);
				}

				// Groups the batch's rows by Context2, then Context, then list GUID, so each
				// site/web pair and each list is opened once per batch rather than once per row.
				Hashtable webGuidToListGuidToRows = new Hashtable();
				for (int index1 = 0; index1 < attemptMax; index1++) {
					logger.Info("Beginning of for.");
					if (logger.IsDebugEnabled) {
						logger.Debug("Index: {0}", index1);
					}
					DataRow currentRow = theDataTable.Rows[index1 + attemptStart];
					String webGuid = (string) currentRow["Context"];
					String siteGuid = (string) currentRow["Context2"];
					String referenceId = (string) currentRow["ReferenceId"];

					if (logger.IsDebugEnabled) {
						logger.Debug("Web Guid: {0}", webGuid);
						logger.Debug("Site Guid: {0}", siteGuid);
						logger.Debug("Reference ID: {0}", referenceId);
					}

					// A web absent from the status table counts as valid. Any stored value other
					// than 1 deletes the row without opening anything.
					if (theWebStatuses[webGuid] == null || (int) theWebStatuses[webGuid] == 1) {
						logger.Info("Web is unknown or valid.");

						// The web's bucket is created before the list and reference checks, so it
						// may end up empty when all of its rows are deleted below.
						Hashtable listGuidToRows = (Hashtable) webGuidToListGuidToRows[siteGuid];
						if (listGuidToRows == null) {
							listGuidToRows = new Hashtable();
							webGuidToListGuidToRows[siteGuid] = listGuidToRows;
						}
						Hashtable rows = (Hashtable) listGuidToRows[webGuid];
						if (rows == null) {
							rows = new Hashtable();
							listGuidToRows[webGuid] = rows;
						}
						// A reference ID shorter than 36 characters throws here, and no handler in
						// this method catches it.
						String listGuid = referenceId.Substring(0, 36);

						if (theListStatuses[listGuid] == null || (int) theListStatuses[listGuid] == 1) {
							logger.Info("List is unknown or valid.");

							if (theReferenceIdStatuses[referenceId] == null || (int) theReferenceIdStatuses[referenceId] == 1) {
								logger.Info("Reference ID is unknown or valid.");

								ArrayList rowList = (ArrayList) rows[listGuid];
								if (rowList == null) {
									rowList = new ArrayList();
									rows[listGuid] = rowList;
								}
								// Only rows added here are looked up in SharePoint. Deleted rows
								// never count toward realCount, so the next batch reaches further
								// into the table.
								rowList.Add(currentRow);
							} else
							{
								logger.Info("Reference ID is known bad.");

								if (logger.IsDebugEnabled) {
									logger.Debug("About to delete row with reference id '{0}'.", referenceId);
								}
								currentRow.Delete();
							}
						} else {
							logger.Info("List is known bad.");
							if (logger.IsDebugEnabled) {
								logger.Debug("About to delete row with reference id '{0}'.", referenceId);
							}
							currentRow.Delete();
						}
					} else {
						logger.Info("Web is known bad.");
						if (logger.IsDebugEnabled) {
							logger.Debug("About to delete row with reference id '{0}'.", referenceId);
						}
						currentRow.Delete();
					}
				} // for index1

				logger.Info("About to determine valid list items.");
				// delete all items that have no SPListItem (list item doesn't exist)
				foreach (string siteKey in webGuidToListGuidToRows.Keys) {
					// Failures are handled at three levels. An item failure deletes one row, a
					// list failure marks the list 0 and deletes its rows, and a web failure marks
					// the web 0 and deletes its rows. Any failure outside those marks every web of
					// the site 0.
					try {
						Hashtable listGuidToRows = (Hashtable) webGuidToListGuidToRows[siteKey];
						foreach (String webKey in listGuidToRows.Keys) {
							try {
								// A failure to open the pair, or an exception thrown by Dispose in
								// the finally below, is handled by the web-level catch.
								SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(new Guid(siteKey), new Guid(webKey));
								try {
									SPSite theSite = siteWebPair.Site; // in case one tries to do something with this
									SPWeb SPTeamWeb = siteWebPair.Web;
									String spWebUrl = SPTeamWeb.Url;
									Hashtable rows = (Hashtable) listGuidToRows[webKey];
									foreach (String listKey in rows.Keys) {
										try {
											// Indexing Lists with a GUID that the web lacks
											// throws, which sends every row of that list to the
											// list-level catch.
											SPList spList = SPTeamWeb.Lists[new Guid(listKey)];
											ArrayList rowList = (ArrayList) rows[listKey];
											if (logger.IsDebugEnabled) {
												logger.Debug("About to process {0} rows.", rowList.Count);
											}
											for (int index1 = 0; index1 < rowList.Count; index1++) {
												DataRow currentRow = (DataRow) rowList[index1];
												if (logger.IsDebugEnabled) {
													try {
														logger.Debug("About to process the assignment with ID '{0}'.",
																	 (long) currentRow["AssignmentId"]);
														logger.Debug("About to process the process with ID '{0}'.",
																	 (long) currentRow["ProcessId"]);
														logger.Debug("About to get the list item with reference id: {0}",
																	 (string) currentRow["ReferenceId"]);
													} catch (Exception) {}
												}
												String theReferenceId = (string) currentRow["ReferenceId"];
												if (logger.IsDebugEnabled) {
													logger.Debug("Reference ID: {0}", theReferenceId);
												}
												// The item ID is the text after the GUID and one
												// separator; for example, a GUID, one character and
												// "42" gives 42. This parse sits outside the
												// per-item try, so a non-numeric suffix sends the
												// whole list to the list-level catch.
												int itemId = Convert.ToInt32(theReferenceId.Substring(37));
												try {
													if (logger.IsDebugEnabled) {
														logger.Debug("Web URL: {0}", spList.ParentWeb.Url);
														logger.Debug("Site GUID: {0}", spList.ParentWeb.Site.ID);
														logger.Debug("Web GUID: {0}", spList.ParentWeb.ID);
														logger.Debug("List Name: {0}", spList.Title);
														logger.Debug("Current User: {0}", spList.ParentWeb.CurrentUser);
													}
													// A null result and an exception are handled the
													// same way. Both mark the reference ID 0, so later
													// calls that pass the same status table delete the
													// row without a lookup.
													SPListItem currentListItem = GetListItemByID(spList, itemId);
													logger.Info("Got the list item.");
													if (logger.IsDebugEnabled) {
														logger.Debug("List Item: {0}", currentListItem);
													}
													if (currentListItem != null) {
														logger.Info("List item was NOT NULL.");
														if (theReferenceIdToListItem != null) {
															logger.Info("About to add the SPListItem to the Hashtable.");
															theReferenceIdToListItem[theReferenceId] = currentListItem;
															logger.Info("Added the SPListItem to the Hashtable.");
														}
														realCount++;
														totalCount++;
													} else
													{
														logger.Info("List item was NULL.");
														logger.Info("About to set the reference id as invalid.");
														theReferenceIdStatuses[theReferenceId] = 0;
														if (logger.IsDebugEnabled) {
															logger.Debug("About to delete row with reference id '{0}'.", theReferenceId);
														}
														currentRow.Delete();
													}
												} catch (Exception exception) {
													logger.Info("Exception thrown (continuing): {0}", exception.ToString());
													logger.Info("About to set the reference id as invalid.");
													theReferenceIdStatuses[theReferenceId] = 0;
													if (logger.IsDebugEnabled) {
														logger.Debug("About to delete row with reference id '{0}'.", theReferenceId);
													}
													currentRow.Delete();
												}
											} // for index1
										} catch (Exception exception) {
											logger.Info("Exception thrown (continuing): {0}", exception.ToString());
											logger.Info("About to set current list guid as invalid.");
											// Deletes every row grouped under this list, including
											// rows that were already confirmed.
											theListStatuses[listKey] = 0;
											logger.Info("About to remove the rows in the list.");
											ArrayList rowList = (ArrayList) rows[listKey];
											foreach (DataRow row in rowList) {
												row.Delete();
											}
										}
									} // foreach listKey
								} finally {
									if (siteWebPair != null) {
										siteWebPair.Dispose();
									}
								}
							} catch (Exception exception) {
								logger.Info("Exception thrown (continuing): {0}", exception.ToString());
								logger.Info("About to set current Web guid as invalid.");
								// Marks the web bad for later calls and deletes every row grouped
								// under it, across all of its lists.
								theWebStatuses[webKey] = 0;
								logger.Info("About to remove the rows from the web.");
								Hashtable rows = (Hashtable) listGuidToRows[webKey];
								foreach (string listKey in rows.Keys) {
									ArrayList rowList = (ArrayList) rows[listKey];
									foreach (DataRow row in rowList) {
										row.Delete();
									}
								}
							} // try
						} // foreach webKey
					} catch (Exception exception) {
						logger.Info("Exception thrown (continuing): {0}", exception.ToString());
						// Setting each web of this site to 0 makes later calls delete their rows
						// in the first phase.
						logger.Info("About to set all contained web guids to invalid.");
						Hashtable listGuidToRows = (Hashtable) webGuidToListGuidToRows[siteKey];
						foreach (String webKey in listGuidToRows.Keys) {
							theWebStatuses[webKey] = 0;
						}
						logger.Info("About to remove invalid rows from the site.");
						foreach (String listKey in listGuidToRows.Keys) {
							Hashtable rows = (Hashtable) listGuidToRows[listKey];
							foreach (String webKey in rows.Keys) {
								ArrayList rowList = (ArrayList) rows[webKey];
								foreach (DataRow row in rowList) {
									row.Delete();
								}
							}
						}
					} // try
				} // foreach siteKey
				// Confirmed rows shrink the next batch, which starts right after the rows just
				// examined.
				currentMaxRows -= realCount;
				attemptStart = rowCount;
			} while (totalCount < theMaxRows && attemptStart < theDataTable.Rows.Count);

			if (logger.IsDebugEnabled) {
				foreach (object webKey in theWebStatuses.Keys) {
					logger.Debug("WebStatuses[{0}] = {1}", webKey, theWebStatuses[webKey]);
				}
				foreach (object listKey in theListStatuses.Keys) {
					logger.Debug("ListStatuses[{0}] = {1}", listKey, theListStatuses[listKey]);
				}
				foreach (object referenceId in theReferenceIdStatuses.Keys) {
					logger.Debug("ReferenceIdStatuses[{0}] = {1}", referenceId, theReferenceIdStatuses[referenceId]);
				}
			}

			// Commits the Delete calls, so the caller sees only surviving rows.
			theDataTable.AcceptChanges();

			if (logger.IsDebugEnabled) {
				logger.Debug("Row Count: {0}", theDataTable.Rows.Count);

				try {
					for (int index2 = 0; index2 < theDataTable.Rows.Count; index2++) {
						logger.Debug("Row {0} Reference ID: {1}", index2.ToString(), (string) theDataTable.Rows[index2]["ReferenceId"]);
						logger.Debug("Row {0} Context Path: {1}", index2.ToString(), (string) theDataTable.Rows[index2]["ContextPath"]);
					}
				} catch (Exception) {
				}
			}

			if (timer_logger.IsDebugEnabled) {
				SVTimerManager.Stop();
			}

			trace_logger.Exiting();
		}

		/// <summary>
		/// Returns the first non-empty comma-separated segment; for example, ",b,c" gives "b".
		/// Null, empty or all-empty input such as ",," is returned unchanged.
		/// </summary>
		public static string GetSingleRequestItem(string theItem) {
			string testItem = theItem;

			if (theItem != null && theItem.Length > 0) {
				string[] itemArray = theItem.Split(',');
				for (int index = 0; index < itemArray.Length; index++) {
					if (itemArray[index].Length > 0) {
						testItem = itemArray[index];
						break;
					}
				}
			}

			return testItem;
		}


		/// <summary>
		/// Builds a display link and a completion link for an assignment's item. Items of the forms
		/// list template use fr.sv.aspx for both links, and the assignment ID is added to the
		/// completion link only when it is nonzero. Other items display their document library file
		/// if one exists, or else the list's display form with the ID taken from position 37. Their
		/// completion link is a javascript: call.
		/// </summary>
		public static void GetDisplayAndCompletionUrls(
								string theHttpRoot, SPListItem theListItem, long theAssignmentId,
								out string theDisplayUrl, out string theCompletionUrl) {
			trace_logger.Entering();

			string referenceId = GetReferenceId(theListItem);
			string layouts_dir = "/_layouts";
			// The layouts path depends on the site's compatibility level and replaces the default
			// set on the line above.
			layouts_dir = SVCoreUtility.GetLayoutsPath((int) theListItem.Web.Site.CompatibilityLevel);
			if ((int) theListItem.ParentList.BaseTemplate == SVConstants.SPLISTTYPE_FORMS) {
				logger.Info("SPList is a FormEx list.");
				theDisplayUrl = StripTrailingSlash(theListItem.ParentList.ParentWeb.ServerRelativeUrl) +
						layouts_dir + "/fr.sv.aspx?rid=" + referenceId;
				theCompletionUrl = theDisplayUrl;
				if (theAssignmentId != 0) {
					theCompletionUrl += "&aid=" + theAssignmentId.ToString();
				}
			} else {
				SPFile file = theListItem.File;
				if (file != null && file.Exists && file.InDocumentLibrary) {
					logger.Info("Item is a file.");
					theDisplayUrl = file.ServerRelativeUrl;
				} else {
					logger.Info("Item is a regular SharePoint list item.");
					theDisplayUrl = StripTrailingSlash(theListItem.ParentList.ParentWeb.ServerRelativeUrl) + "/" +
							GetDisplayForm(theListItem.ParentList) + "?ID=" + referenceId.Substring(37);
				}

				// The web path and list title are URL-encoded and then script-encoded so that they
				// can sit inside the single-quoted JavaScript argument.
				theCompletionUrl =
						"javascript:SVNavigateToZenteVexApproveRejectAspx('" + theHttpRoot + "', '" +
						"ReferenceId=" + referenceId + "&AssignmentId=" + theAssignmentId +
						"&WebPath=" + SPEncode.ScriptEncode(SPEncode.UrlEncodeAsUrl(theHttpRoot)) +
						"&ListName=" + SPEncode.ScriptEncode(SPEncode.UrlEncodeAsUrl(theListItem.ParentList.Title)) + "')";
			}

			if (logger.IsDebugEnabled) {
				logger.Debug("Display URL: {0}", theDisplayUrl);
				logger.Debug("Completion URL: {0}", theCompletionUrl);
			}

			trace_logger.Exiting();
		}

		/// <summary>
		/// Builds absolute form URLs by putting theHostName before the web's server-relative path.
		/// StripTrailingSlash keeps the slash before the form name from doubling.
		/// </summary>
		public static void GetDisplayAndEditFormUrls(string theHostName, SPListItem theListItem,
													 out string theDisplayFormUrl, out string theEditFormUrl) {
			trace_logger.Entering();
			SPWeb web = theListItem.ParentList.ParentWeb;
			SPList list = theListItem.ParentList;
			if (theListItem.File != null) // presumably in doc library
			{
				// The first and fourth parts of the parsed file URL form the RootFolder value, and
				// the fourth part is added only when it is non-empty. The parsed array must
				// therefore have at least four elements.
				string[] items = SVUtility.ParseDocumentLibraryFile(theListItem.File.Url);

				theDisplayFormUrl = theHostName +
									SVUtility.StripTrailingSlash(web.ServerRelativeUrl) + "/" +
									SVUtility.GetDisplayForm(list) + "?ID=" + theListItem.ID + "&RootFolder=" +
									SVUtility.StripTrailingSlash(web.ServerRelativeUrl) + "/" + items[0] +
									(items[3].Length > 0
										 ? "/" + items[3]
										 : "");
				theEditFormUrl = theHostName +
								 SVUtility.StripTrailingSlash(web.ServerRelativeUrl) + "/" +
								 SVUtility.GetEditForm(list) + "?ID=" + theListItem.ID + "&RootFolder=" +
								 SVUtility.StripTrailingSlash(web.ServerRelativeUrl) + "/" + items[0] +
								 (items[3].Length > 0
									  ? "/" + items[3]
									  : "");
			} else {
				theDisplayFormUrl = theHostName +
									SVUtility.StripTrailingSlash(web.ServerRelativeUrl) + "/" +
									SVUtility.GetDisplayForm(list) + "?ID=" + theListItem.ID;
				theEditFormUrl = theHostName +
								 SVUtility.StripTrailingSlash(web.ServerRelativeUrl) + "/" +
								 SVUtility.GetEditForm(list) + "?ID=" + theListItem.ID;
			}

			if (logger.IsDebugEnabled) {
				logger.Debug("Display Form URL: {0}", theDisplayFormUrl);
				logger.Debug("Edit Form URL: {0}", theEditFormUrl);
			}

			trace_logger.Exiting();
		}

		/// <summary>
		/// Files return their name, with the names of the parent folders that the loop walks up
		/// through placed in front. Other items return their Title field value, and a null item
		/// returns an empty string.
		/// </summary>
		public static string GetListItemTitle(SPListItem theListItem) {
			trace_logger.Entering();

			string retval = "";

			if (theListItem != null) {
				if (theListItem.File != null) {
					logger.Info("Item is a file.");
					retval = theListItem.File.Name;
					SPFolder folder = theListItem.File.ParentFolder;
					while (folder != null && folder.ContainingDocumentLibrary != Guid.Empty) {
						retval = folder.Name + "/" + retval;
						folder = folder.ParentFolder;
					}
				} else {
					logger.Info("Item is NOT a file.");
					retval = SVCoreUtility.GetListItemValueString(theListItem, "Title");
				}
			}

			if (logger.IsDebugEnabled) {
				logger.Debug("Returning: {0}", retval);
			}
			trace_logger.Exiting();

			return retval;
		}

		/// <summary>
		/// Runs under elevated privileges and fills theHashtable with a title for each row whose
		/// list and item can be opened. Rows that fail get no entry, and a null theHashtable skips
		/// all work.
		/// </summary>
		public static void GetListItemTitles(DataTable theDataTable, Hashtable theHashtable) {
			SPSecurity.CodeToRunElevated code = null;

			if (timer_logger.IsDebugEnabled) {
				SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." +
									 MethodBase.GetCurrentMethod().Name);
			}

			if (theHashtable != null) {
				if (code == null) {
					code = delegate() {
						// Caches opened lists and failed list GUIDs by GUID alone, so each list is
						// opened at most once per call however many rows refer to it.
						Hashtable nonExistantLists = new Hashtable();
						Hashtable listInfo = new Hashtable();
						List<SiteWebPair> openPairs = new List<SiteWebPair>();

						try {
						for (int index = 0; index < theDataTable.Rows.Count; index++) {
							String referenceId = (string) theDataTable.Rows[index]["ReferenceId"];
							String webGuid = (string) theDataTable.Rows[index]["Context"];
							String siteGuid = (string) theDataTable.Rows[index]["Context2"];
							if (logger.IsDebugEnabled) {
								logger.Debug("Reference ID: {0}", referenceId);
								logger.Debug("Context: {0}", webGuid);
								logger.Debug("Context2: {0}", siteGuid);
							}

							String listGuid = referenceId.Substring(0, 36);

							SPList spList = (SPList) listInfo[referenceId.Substring(0, 36)];
							if (spList == null && nonExistantLists[listGuid] == null) {
								try {
									SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(new Guid(siteGuid), new Guid(webGuid));
									try {
										SPSite theSite = siteWebPair.Site; // in case one tries to do something with this
										SPWeb SPTeamWeb = siteWebPair.Web;
										spList = SPTeamWeb.Lists[new Guid(listGuid)];

										listInfo[listGuid] = spList;
										// The pair stays open while its cached list is used and is
										// disposed after all rows are processed.
										openPairs.Add(siteWebPair);
										// Clearing the local hands the pair to openPairs, so the
										// finally below does not dispose a pair whose list is
										// still cached. If a step before this throws, the pair is
										// disposed there instead.
										siteWebPair = null;
									} finally {
										if (siteWebPair != null) {
											siteWebPair.Dispose();
										}
									}
								} catch (Exception exception) {
									logger.Info("Exception thrown (continuing): {0}", exception.ToString());
									if (logger.IsDebugEnabled) {
										logger.Debug("The list with guid '{0}' is invalid.", listGuid);
									}
									nonExistantLists[listGuid] = true;
								}
							}
							if (spList != null) {
								try {
									// A bad item ID or a missing item only skips this row and
									// leaves the cached list in use.
									SPListItem listItem = spList.GetItemById(Convert.ToInt32(referenceId.Substring(37)));
									theHashtable[referenceId] = GetListItemTitle(listItem);
									if (logger.IsDebugEnabled) {
										logger.Debug("List Item with reference id '{0}' title: {1}", referenceId,
													 (string) theHashtable[referenceId]);
									}
								} catch (Exception exception) {
									logger.Info("Exception thrown (continuing): {0}", exception.ToString());
									if (logger.IsDebugEnabled) {
										logger.Debug("The item with reference id '{0}' is invalid.", referenceId);
									}
								}
							}
						} // for each row
						} finally {
						foreach (SiteWebPair openPair in openPairs) {
							openPair.Dispose();
						}
						}
					};
				} // if CodeToRunElevated is null
				SVCoreUtility.RunWithElevatedPrivileges(code);
			}

			if (timer_logger.IsDebugEnabled) {
				SVTimerManager.Stop();
			}
		}

		/// <summary>
		/// Counter and Integer map to Int32, Number to float, and choice, lookup, text, note and
		/// user fields to String. DateTime maps to DateTime, while Boolean and any type not listed
		/// return null.
		/// </summary>
		public static Type GetTypeFromFieldType(SPFieldType theFieldType) {
			trace_logger.Entering();

			if (logger.IsDebugEnabled) {
				logger.Debug("Field Type: {0}", theFieldType);
			}

			Type retval = null;
			switch (theFieldType) {
				case SPFieldType.Counter:
				case SPFieldType.Integer:
					retval = typeof (Int32);
					break;
				case SPFieldType.Number:
					retval = typeof (float);
					break;
				case SPFieldType.Choice:
				case SPFieldType.Lookup:
				case SPFieldType.Text:
				case SPFieldType.Note:
				case SPFieldType.User:
					retval = typeof (String);
					break;
				case SPFieldType.DateTime:
					retval = typeof (DateTime);
					break;
				case SPFieldType.Boolean:
					break;
			}

			if (logger.IsDebugEnabled) {
				logger.Debug("Return Type: {0}", retval);
			}

			trace_logger.Exiting();

			return retval;
		}

		/// <summary>
		/// Builds an absolute completion URL from the parent web's URL. Document library items and
		/// items of most other lists go to approvereject.zentevex.aspx; FileName comes from the
		/// file URL or from a field chosen by the list template. Forms lists are checked second and
		/// delegate to GetItemUrl.
		/// </summary>
		public static string GetAssignmentCompletionUrl(SPListItem theListItem, long theAssignmentId) {
			trace_logger.Entering();

			string retval = null;
			String _layouts = "/_layouts";
			_layouts = SVCoreUtility.GetLayoutsPath((int) theListItem.Web.Site.CompatibilityLevel);
			// Because this is empty, the page name follows the layouts path directly.
			string server_relative_url = "";

			if (theListItem.ParentList is SPDocumentLibrary) {
				string theReferenceId = GetReferenceId(theListItem);
				retval =
					theListItem.ParentList.ParentWeb.Url + _layouts + server_relative_url + "/approvereject.zentevex.aspx?ReferenceId=" +
					theReferenceId + "&AssignmentId=" + theAssignmentId +
					"&WebPath=" + SPEncode.UrlEncodeAsUrl(theListItem.ParentList.ParentWeb.Url) +
					"&ListName=" + SPEncode.UrlEncode(theListItem.ParentList.Title) + "&FileName=" + SPEncode.UrlEncode(theListItem.File.Url);
			} else if (SVCoreUtility.IsFormExList(theListItem.ParentList)) {
				retval = GetItemUrl(theListItem, theAssignmentId);
			} else {
				// The display name for the list template selects the item field used as FileName.
				// Convert.ToString turns a null field value into an empty string.
				IListDisplayNameMap listMap =
						(IListDisplayNameMap)
						InstanceFactory.GetInstance().GetClassInstance(typeof (IListDisplayNameMap));
				string listType = listMap.GetDisplayName((int) theListItem.ParentList.BaseTemplate);
				string theReferenceId = GetReferenceId(theListItem);
				retval =
					theListItem.ParentList.ParentWeb.Url + _layouts + server_relative_url + "/approvereject.zentevex.aspx?ReferenceId=" +
					theReferenceId + "&AssignmentId=" + theAssignmentId +
					"&WebPath=" + SPEncode.UrlEncodeAsUrl(theListItem.ParentList.ParentWeb.Url) +
					"&ListName=" + SPEncode.UrlEncode(theListItem.ParentList.Title) + "&FileName=" + SPEncode.UrlEncode(Convert.ToString(theListItem[listType]));
			}

			trace_logger.Exiting();

			return retval;
		}

		/// <summary>
		/// Calls the three-argument overload with assignment ID 0 and false.
		/// </summary>
		public static string GetItemUrl(SPListItem theListItem) {
			return GetItemUrl(theListItem, 0, false);
		}

		/// <summary>
		/// Calls the three-argument overload with the given assignment ID and false.
		/// </summary>
		public static string GetItemUrl(SPListItem theListItem, long theAssignmentId) {
			return GetItemUrl(theListItem, theAssignmentId, false);
		}
	}


}
