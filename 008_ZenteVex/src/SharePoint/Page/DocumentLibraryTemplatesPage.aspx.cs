/*
 * Shows the items of a configured template document library in a DataGrid, with one filter box and
 * one sortable header for each configured column. Page_Load reads four settings scoped to the
 * site, web and list named by the List query value: the library URL, the library name, the
 * comma-separated column titles and the name-template column title. It then calls PopulateGrid,
 * which rebuilds the grid columns from the list's fields and binds a filtered, sorted DataTable
 * from GetDataTable. Filter text and the sort choice live in ViewState, so SortChanged,
 * FilterChanged and paging only update that state and call PopulateGrid again.
 */
namespace ZenteVex.SharePoint.Page
{
	using System;
	using System.Collections;
	using System.Data;
	using System.Diagnostics;
	using System.Drawing;
	using System.IO;
	using System.Reflection;
	using System.Resources;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;

	using Microsoft.SharePoint;
	using Microsoft.SharePoint.WebControls;

	using ZenteVex.Core;
	using ZenteVex.SharePoint.Impl;
	using ZenteVex.SVCore;
	using ZenteVex.View;
	using ZenteVex.WorkFlow;

	public class DocumentLibraryTemplatesPage : WorkflowPageBase
	{
		#region Core Logic
		/// <summary>
		/// Prefixes for control IDs and ViewState keys, followed by a numeric column index, as in
		/// SVFilter_0 or SVSort_2; PopulateGrid parses that suffix back with Convert.ToInt32.
		/// </summary>
		public const string FILTER_NAME = "SVFilter_";
		public const string SORT_NAME = "SVSort_";

		private static SVLogger logger = SVLogManager.GetLogger(
			MethodBase.GetCurrentMethod().DeclaringType.ToString()
			);
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		static private ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

		/// <summary>
		/// Set in Page_Load for the current request only and read by PopulateGrid, so
		/// templateColumns must be filled before PopulateGrid runs.
		/// </summary>
		private string templateDocumentUrl;
		private string templateDocumentLibrary;
		private string templateNameTemplate;
		private string[] templateColumns;

		protected Control RecursiveFindControl(string theId)
		{
			return RecursiveFindControl(theId, (Control) this);
		}

		/// <summary>
		/// Depth-first search that checks the root, then each child's ID, then that child's
		/// subtree, and stops at the first match. Returns null when no control in the tree has the
		/// ID.
		/// </summary>
		protected Control RecursiveFindControl(string theId, Control theRoot)
		{
			trace_logger.Entering();

			Control ctl = null;
			if (theRoot.ID == theId)
			{
				ctl = theRoot;
			}
			else
			{
				ControlCollection cc = theRoot.Controls;
				for (int i = 0; i < cc.Count; ++i)
				{
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Considering control with ID: {0}", cc[i].ID);
						logger.Debug("Control type: {0}", cc[i].GetType().ToString());
					}

					if (cc[i].ID == theId)
					{
						ctl = cc[i];
						break;
					}
					else
					{
						ctl = RecursiveFindControl(theId, cc[i]);
						if (ctl != null)
						{
							break;
						}
					}
				}
			}

			trace_logger.Exiting();

			return ctl;
		}

		/// <summary>
		/// Uses the configured template URL when it is non-empty, otherwise the URL of the web in
		/// the current SharePoint context.
		/// </summary>
		private string GetUrl()
		{
			trace_logger.Entering();

			string retVal = null;
			if (templateDocumentUrl != null
				&&
				templateDocumentUrl.Length > 0)
			{
				retVal = templateDocumentUrl;
			}
			else
			{
				retVal = SPControl.GetContextWeb(this.Context).Url;
			}

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Return: {0}", retVal);
			}

			trace_logger.Exiting();

			return retVal;
		}

		/// <summary>
		/// Each value is looked up for this site, web and list ID with an empty string as the
		/// default, so an unset setting comes back empty rather than null.
		/// </summary>
		private void GetTemplateLibraryInfo(SPWeb theWeb, SPList theList,
			out string theUrl, out string theDocumentLibrary, out string theDocumentLibraryColumns, out string theNameTemplate)
		{
			trace_logger.Entering();

			IConfigurationFactory configurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
			SVConfigurationContext context = new SVConfigurationContext(theWeb);
			IConfiguration config = configurationFactory.GetConfiguration(context);
			theUrl = config.GetValue("TemplateDocumentUrl", "", theWeb.Site.ID, theWeb.ID, theList.ID);
			theDocumentLibrary = config.GetValue("TemplateDocumentLibrary", "", theWeb.Site.ID, theWeb.ID, theList.ID);
			theDocumentLibraryColumns = config.GetValue("TemplateDocumentColumns", "", theWeb.Site.ID, theWeb.ID, theList.ID);
			theNameTemplate = config.GetValue("TemplateDocumentNameTemplateColumn", "", theWeb.Site.ID, theWeb.ID, theList.ID);

			trace_logger.Exiting();
		}

		/// <summary>
		/// Clicking the header that is already sorted flips the direction between "1" and "-1"; any
		/// other header becomes the sort column, ascending. The link button ID must have the
		/// SVSort_n form because PopulateGrid parses n from it.
		/// </summary>
		public void SortChanged(LinkButton theLinkButton)
		{
			trace_logger.Entering();

			if ((string)ViewState["SVSortColumn"] == theLinkButton.ID)
			{
				ViewState["SVSortDirection"] = (-Convert.ToInt32(ViewState["SVSortDirection"])).ToString();
			}
			else
			{
				ViewState["SVSortColumn"] = theLinkButton.ID;
				ViewState["SVSortDirection"] = "1";
			}

			PopulateGrid();

			trace_logger.Exiting();
		}
		#endregion Core Logic

		/// <summary>
		/// Sets the new page before PopulateGrid binds, so DataBind shows that page of the filtered
		/// and sorted rows.
		/// </summary>
		protected void PageIndexChanged_OnClick(object sender, DataGridPageChangedEventArgs e)
		{
			trace_logger.Entering();

			// For some reason the DataGrid object returned by FindControl does not work with PageIndexChanged.
			DataGrid grid = (DataGrid)RecursiveFindControl("TemplateGrid");
			grid.CurrentPageIndex = e.NewPageIndex;
			PopulateGrid();

			trace_logger.Exiting();
		}

		/// <summary>
		/// Stores the text under the text box's own ID; PopulateGrid only picks up IDs starting
		/// with SVFilter_, and the suffix gives the column index.
		/// </summary>
		public void FilterChanged(TextBox theTextBox)
		{
			trace_logger.Entering();

			ViewState[theTextBox.ID] = theTextBox.Text;
			PopulateGrid();

			trace_logger.Exiting();
		}

		/// <summary>
		/// Wraps each LIKE wildcard or bracket character in brackets so that DataTable.Select
		/// matches it literally. For example, 50% becomes 50[%] and a[1] becomes a[[]1[]]. The
		/// caller doubles single quotes afterwards.
		/// </summary>
		private static string EscapeLikeValue(string theValue)
		{
			StringWriter escaped = new StringWriter();
			foreach (char c in theValue)
			{
				if (c == '*' || c == '%' || c == '[' || c == ']')
				{
					escaped.Write("[" + c + "]");
				}
				else
				{
					escaped.Write(c);
				}
			}
			return escaped.ToString();
		}

		/// <summary>
		/// theFilters and theInternalColumnNames are parallel arrays: filter i applies to column i.
		/// Returns the list's full item table when no filter is set, a copy holding only the
		/// matching rows otherwise, and null if the list yields no table.
		/// </summary>
		private DataTable GetDataTable(
			string theUrl
			, string theDocumentLibrary
			, string[] theInternalColumnNames
			, string[] theFilters
			, string theSortColumn
			, string theSortDirection
			)
		{
			trace_logger.Entering();

			DataTable retVal = null;

			using (SiteWebPair swPair = SVCoreUtility.GetSiteWebPair(theUrl))
			{
				SPSite site = swPair.Site;
				SPWeb web = swPair.Web;

				SPList list = web.Lists[theDocumentLibrary];
				DataTable table = list.Items.GetDataTable();
				retVal = table;
				if (table != null)
				{
					StringWriter sw = new StringWriter();
					bool haveFilter = false;
					// Joins each non-empty filter with "and". For example, filters ['ab', null,
					// "O'K"] over columns [Title, X, Code] give: Title like '%ab%' and Code like
					// '%O''K%'.
					for (int i = 0; i < theFilters.Length; ++i)
					{
						if (theFilters[i] != null && theFilters[i].Length > 0)
						{
							if (haveFilter)
							{
								sw.Write(" and ");
							}
							sw.Write(theInternalColumnNames[i]);
							sw.Write(" like '%");
							sw.Write(EscapeLikeValue(theFilters[i]).Replace("'", "''"));
							sw.Write("%'");

							haveFilter = true;
						}
					}
					sw.Close();

					string filterString = sw.ToString();
					if (filterString.Length > 0)
					{
						DataRow[] rows = retVal.Select(filterString);
						// Clone copies only the schema, so each matched row is imported into an
						// empty table of the same shape.
						DataTable filteredTable = table.Clone();
						for (int i = 0; i < rows.Length; ++i)
						{
							filteredTable.ImportRow(rows[i]);
						}
						retVal = filteredTable;
					}

					if (
						theSortColumn != null
						&&
						theSortColumn.Length > 0
						&&
						theSortDirection != null
						&&
						theSortDirection.Length > 0
						)
					{
						// The sort is set on DefaultView, the view a DataTable binds through, as
						// in "Title desc"; the rows themselves keep their order.
						retVal.DefaultView.Sort = theSortColumn + " " + theSortDirection;
					}
				}
			}

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Return: {0}", retVal);
			}

			trace_logger.Exiting();

			return retVal;
		}

		/// <summary>
		/// Rebuilds the grid from scratch: clears its columns, recreates them from the list fields
		/// under elevated privileges, then fetches and binds the data. documentLibrary,
		/// internalColumnNames and filters are assigned inside the delegate and read after it
		/// returns.
		/// </summary>
		private void PopulateGrid()
		{
			trace_logger.Entering();

			// Gathers every ViewState entry whose key starts with SVFilter_, keeping the key and
			// storing the value as a string.
			Hashtable filterHashtable = new Hashtable();
			if (this.ViewState != null)
			{
				ICollection viewStateKeys = this.ViewState.Keys;
				foreach (object key in viewStateKeys)
				{
					if (key != null
						&& key is string
						&& key.ToString().StartsWith(FILTER_NAME))
					{
						filterHashtable[key.ToString()] = this.ViewState[key.ToString()].ToString();
					}
				}
			}

			DataGrid grid = (DataGrid) RecursiveFindControl("TemplateGrid");
			string documentLibrary = null;

			// Columns are recreated on every call, so their count and order follow the current
			// fields and configuration.
			grid.Columns.Clear();

			string[] filters = null;
			string[] internalColumnNames = null;

			// This is necessary because Url may not have sufficient security to view list items, creating columns, etc.
			SVCoreUtility.RunWithElevatedPrivileges(delegate() { 
				logger.Info("About to open the SPSite and SPWeb.");
				// Process all SharePoint specific things within a using clause.
				// This will ensure that the SPSite and SPWeb objects created
				// are properly disposed.
				using (SiteWebPair swPair = SVCoreUtility.GetSiteWebPair(GetUrl()))
				{
					SPSite site = swPair.Site;
					SPWeb web = swPair.Web;

					documentLibrary = templateDocumentLibrary;

					if (documentLibrary != null
						&&
						documentLibrary.Length > 0)
					{
						logger.Info("The document library is NON-NULL.");

						logger.Info("About to get the SPList.");
						if (logger.IsDebugEnabled)
						{
							logger.Debug("Document Library: {0}", documentLibrary);
						}
						// Columns appear in list.Fields order, not in the order of the configured
						// titles. A configured title with no matching field produces no column.
						SPList list = web.Lists[documentLibrary];
						logger.Info("Got the SPList.");

						ArrayList columnNames = new ArrayList();
						int columnIndex = 0;

						string nameTemplate = templateNameTemplate;
						if (logger.IsDebugEnabled)
						{
							logger.Debug("Name Template: {0}", nameTemplate);
						}
						logger.Info("About to process SPFields.");
						foreach (SPField field in list.Fields)
						{
							if (logger.IsDebugEnabled)
							{
								logger.Debug("Considering SPField with title '{0}'.", field.Title);
							}

							// The name-template field never becomes a column; instead its internal
							// name replaces the configured title in nameTemplate. Until the loop
							// reaches that field, nameTemplate still holds the title.
							if (field.Title == templateNameTemplate)
							{
								logger.Info("Field is the name template field.");
								nameTemplate = field.InternalName;
							}
							else
							{
								logger.Info("Field is NOT the name template field.");
								string image = "";
								int sortColumnIndex = -1;
								// Direction "1" shows the up arrow and any other value shows the
								// down arrow. SVSort_2 yields sortColumnIndex 2.
								string sortColumn = (string)ViewState["SVSortColumn"];
								if (sortColumn != null && sortColumn.Length > 0)
								{
									logger.Info("Sort column is non-null.");
									if (logger.IsDebugEnabled)
									{
										logger.Debug("Sort column: {0}", sortColumn);
									}
									if ((string)ViewState["SVSortDirection"] == "1")
									{
										logger.Info("Source is up.");
										image = "images/arrupa.gif";
									}
									else
									{
										logger.Info("Source is down.");
										image = "images/arrdowna.gif";
									}
									sortColumnIndex = Convert.ToInt32(sortColumn.Substring(SORT_NAME.Length));
								}

								logger.Info("About to iterate through the template columns.");
								for (int i = 0; i < templateColumns.Length; ++i)
								{
									if (logger.IsDebugEnabled)
									{
										logger.Debug("Considering column '{0}'.", templateColumns[i]);
									}
									// Titles are compared exactly, so a column list of "A, B"
									// splits to " B", which matches no field titled B.
									if (templateColumns[i] == field.Title)
									{
										logger.Info("Template column matched.");
										logger.Info("About to create the TemplateColumn.");

										TemplateColumn column = new TemplateColumn();
										column.HeaderText = field.Title;

										// index counts the columns created so far, so it is also
										// this field's position in internalColumnNames and
										// filters. SVFilter_index and SVSort_index tie the header
										// controls to that position.
										int index = columnIndex++;
										string filterName = FILTER_NAME + index.ToString();
										string sortName = SORT_NAME + index.ToString();

										// The arrow image is passed only when the parsed sort
										// index equals i, the field's position in templateColumns.
										if (sortColumnIndex == i)
										{
											if (logger.IsDebugEnabled)
											{
												logger.Debug("About to create an SVItemTitle with the following arguments:");
												logger.Debug("Field Title: {0}", field.Title);
												logger.Debug("ID: {0}", filterName);
												logger.Debug("Text ID: {0}", filterHashtable[filterName]);
												logger.Debug("Link ID: {0}", sortName);
												logger.Debug("Image: {0}", image);
											}

											column.HeaderTemplate = new SVItemTitle(this, field.Title,
												filterName, (string)filterHashtable[filterName], sortName, image);
										}
										else
										{
											if (logger.IsDebugEnabled)
											{
												logger.Debug("About to create an SVItemTitle with the following arguments:");
												logger.Debug("Field Title: {0}", field.Title);
												logger.Debug("ID: {0}", filterName);
												logger.Debug("Text ID: {0}", filterHashtable[filterName]);
												logger.Debug("Link ID: {0}", sortName);
											}

											column.HeaderTemplate = new SVItemTitle(this, field.Title,
												filterName, (string)filterHashtable[filterName], sortName);
										}

										// Only the first created column gets an SVItemLinkColumn,
										// built from the web URL, the library and the current
										// nameTemplate value; every other column gets a plain
										// SVItemColumn.
										if (index == 0)
										{
											if (logger.IsDebugEnabled)
											{
												logger.Debug("About to create an SVItemLinkColumn with the following arguments:");
												logger.Debug("Field Internal Name: {0}", field.InternalName);
												logger.Debug("Web URL: {0}", web.Url);
												logger.Debug("Document Library: {0}", documentLibrary);
												logger.Debug("Template Name Template: {0}", nameTemplate);
											}
											column.ItemTemplate = new SVItemLinkColumn(field.InternalName,
												web.Url, documentLibrary, nameTemplate);
										}
										else
										{
											if (logger.IsDebugEnabled)
											{
												logger.Debug("About to create an SVItemLinkColumn with the following arguments:");
												logger.Debug("Field Internal Name: {0}", field.InternalName);
											}
											column.ItemTemplate = new SVItemColumn(field.InternalName);
										}

										grid.Columns.Add(column);
										columnNames.Add(field.InternalName);

										logger.Info("Created the TemplateColumn.");

										break;
									}
								}
							}
						}

						internalColumnNames = (string[])columnNames.ToArray(typeof(string));
						// filters is sized to the created columns and filled from SVFilter_n keys,
						// so SVFilter_1 with value 'x' sets filters[1] to 'x'. Columns without a
						// stored filter stay null, and GetDataTable skips them.
						filters = new string[internalColumnNames.Length];
						foreach (string key in filterHashtable.Keys)
						{
							if (key.StartsWith(FILTER_NAME))
							{
								int index = Convert.ToInt32(key.Substring(FILTER_NAME.Length));
								filters[index] = (string)filterHashtable[key];
							}
						}
					}
				}
			});

			string theUrl = GetUrl();
			{
				if (documentLibrary != null
					&&
					documentLibrary.Length > 0)
				{
					string sortColumn = (string)ViewState["SVSortColumn"];
					string sortDirection = (string)ViewState["SVSortDirection"];
					if (sortColumn != null && sortColumn.Length > 0)
					{
						// Turns SVSort_n into the internal name of column n, and the stored
						// direction into asc for "1" or desc for anything else, the form
						// DataView.Sort expects.
						int index = Convert.ToInt32(sortColumn.Substring(SORT_NAME.Length));
						sortColumn = internalColumnNames[index];
						sortDirection = (sortDirection == "1" ? "asc" : "desc");
					}

					DataTable dataTable = null;
					// The data is also read under elevated privileges, through GetDataTable
					// opening its own site and web from the URL.
					SVCoreUtility.RunWithElevatedPrivileges(delegate() {
						dataTable = GetDataTable(theUrl, documentLibrary, internalColumnNames, filters, sortColumn, sortDirection);
					});

					if (dataTable != null)
					{
						if (logger.IsDebugEnabled)
						{
							logger.Debug(LogUtility.GetString(dataTable));
						}

						// Binding happens only when a library is configured and a table came back;
						// otherwise the grid keeps the columns just built and is not bound.
						grid.DataSource = dataTable;
						grid.DataBind();
					}
				}

				trace_logger.Exiting();
			}
		}

		private void Page_Load(object sender, System.EventArgs ev)
		{
			trace_logger.Entering();

			try
			{
				logger.Info("About to retrieve the Configurator document library template values.");
				SPWeb web = SPControl.GetContextWeb(Context);
				// The List query value must be the GUID of a list in the context web; the
				// configuration is looked up for that list.
				SPList list = web.Lists[new Guid(Request["List"])];
                
				string url;
				string documentLibrary;
				string documentLibraryColumns;
				string nameTemplate;
				GetTemplateLibraryInfo(web, list, out url, out documentLibrary, out documentLibraryColumns, out nameTemplate);
				// Splits the configured titles on commas without trimming, so an empty setting
				// gives a single empty entry.
				templateColumns = documentLibraryColumns.Split(new char []{ ',' });

				templateDocumentUrl = url;
				templateDocumentLibrary = documentLibrary;
				templateNameTemplate = nameTemplate;
				logger.Info("Retrieved the Configurator document library template values.");

				// The fields are set before PopulateGrid because it reads them. Any exception is
				// logged in full and rethrown.
				PopulateGrid();
			}
			catch (Exception ex)
			{
				logger.Error("Exception thrown: {0}", ex.ToString());
				throw;
			}

			trace_logger.Exiting();
		}
	}
}
