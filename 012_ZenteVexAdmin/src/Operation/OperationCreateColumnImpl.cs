/*
 * Adds one column of a chosen kind to a SharePoint list in the web resolved from a site URL.
 * Execute first finds the target list, by name when one is given or otherwise by matching its base
 * template number. It then maps the type keyword to a field type, adds the field, optionally sets
 * a default value and saves the list. If no list matches, nothing is changed.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;

using System.Collections.Specialized;


using ZenteVex.SVCore;

namespace ZenteVex.Admin.Operation
{
	/// <summary>
	/// Summary description for OperationCreateColumnImpl.
	/// </summary>
	public class OperationCreateColumnImpl : OperationCommon, IOperation
	{
		private string site;
		private string listName;
		private string name;
		private string type;
		/// <summary>
		/// Compared against the integer value of each list's BaseTemplate, and consulted only when
		/// listName is null or empty.
		/// </summary>
		private int listType;
		private string values;
		
		public OperationCreateColumnImpl(string theSite, string theListName, string theName, string theType, string theValues, int theListType)
		{
			this.site = theSite;
			this.listName = theListName;
			this.name = theName;
			this.type = theType;
			this.listType = theListType;
			this.values = theValues;
		}

        public void Execute()
		{
			using (SiteWebPair swPair = SVCoreUtility.GetSiteWebPair(this.site))
			{
				SPSite spSite = swPair.Site;
				SPWeb spWeb = swPair.Web;
	
				SPList atList = null;
				
				if (this.listName != null && this.listName.Length > 0)
				{
					atList = spWeb.Lists[this.listName];
				}
				else
				{
					// get the ar list
					foreach (SPList aList in spWeb.Lists)
					{
						// The first list in collection order whose template number equals listType
						// wins, and later matches are ignored.
						if ((int)aList.BaseTemplate == this.listType)
						{
							atList = aList;
							break;
						}
					}
				}

				if (atList != null)
				{
					SPFieldCollection fields = atList.Fields;
		
					String fieldAsXML;
		
					switch (type)
					{
						case "person":
							// Add returns the new field's internal name, which the text, bool and
							// date cases pass to GetFieldByInternalName to set a default.
							fieldAsXML = fields.Add(name, SPFieldType.User, false);
							break;
						case "single-text":
							fieldAsXML = fields.Add(name, SPFieldType.Text, false);
							if (this.values != null)
							{
								SPField f = fields.GetFieldByInternalName(fieldAsXML);               
								f.DefaultValue = values;
								f.Update();
							}
							break;
						case "multiple-text":
							fieldAsXML = fields.Add(name, SPFieldType.Note, false);
							if (this.values != null)
							{
								SPField f = fields.GetFieldByInternalName(fieldAsXML);               
								f.DefaultValue = values;
								f.Update();
							}
							break;
						case "bool":
							fieldAsXML = fields.Add(name, SPFieldType.Boolean, false);
							// Unlike the other cases, a bool column is given a default on every
							// run: "1" when values is null, otherwise values itself.
							string defaultBoolValue = "1";
							SPField boolField = fields.GetFieldByInternalName(fieldAsXML);
							if (this.values != null)
							{
								defaultBoolValue = this.values;
							}
							boolField.DefaultValue = defaultBoolValue;
							boolField.Update();
							break;
						case "date":
							fieldAsXML = fields.Add(name, SPFieldType.DateTime, false);
							if (this.values != null)
							{
								SPField f = fields.GetFieldByInternalName(fieldAsXML);
								f.DefaultValue = values;
								f.Update();
							}
							break;
						case "choice":
							StringCollection sc = new StringCollection();
							// values is split on commas with no trimming and no null check, so
							// "Red, Blue" yields the choices "Red" and " Blue", and a null values
							// throws here.
							sc.AddRange(values.Split(','));
							fields.Add(name, SPFieldType.Choice, false, false, sc);
							break;
						default:

							break;
					}
					atList.Update();
				}
			}
		}		
	}
}
