/*
 * Renders and validates a SharePoint lookup field as a form row holding a drop-down of every item
 * in the list the field points to. GetMarkup loads that list's items, prepends a none entry with
 * id 0, and marks the option whose item ID text equals the incoming value, using "0" when the
 * collection has none. Validate treats the same "0" as no selection, so a required field left on
 * the none entry gets the required message. The select is named and identified by "svform_" plus
 * the internal name, and the field title is registered in SVFormFieldMap for the form script.
 */
namespace ZenteVex.SharePoint.Impl
{
	using System;
	using System.Collections;
	using System.Reflection;
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Utilities;
	using ZenteVex.Core;
	using ZenteVex.SVCore;
	using ZenteVex.Model;

	public class SharePointFieldFormElementLookupImpl : SharePointFieldFormElementCommon, ISharePointFieldFormElement
	{
		/// <summary>
		/// Optional extra HTML appended after the select behind a line break, written without
		/// encoding and skipped when null or empty.
		/// </summary>
		private string auxiliary = null;

		public SharePointFieldFormElementLookupImpl( SPField theField ) : base( theField )
		{
		}
		public SharePointFieldFormElementLookupImpl(SPField theField, string theAuxiliary) : base ( theField)
		{
			this.auxiliary = theAuxiliary;
		}
		/// <summary>
		/// Method to validate the field.
		/// </summary>
		/// <param name="h"></param>
		/// <returns>null if it is valid, otherwise, it return a message explains why it is not valid.</returns>
		public string Validate(IKeyValuePairCollection h )
		{
			trace_logger.Entering();
			string result = null;

			// The value is read under the bare internal name; only the exact text "0", the id
			// GetMarkup gives the none option, fails a required field.
			string theValue = SVUtility.SafeToString(h.GetValue(Field.InternalName));
			/*
			 * The lookup will give you the selected item and the 
			 * return value is an item ID in form of a string. If something
			 * is selected, it will be positive. 
			 */
 			if (Field.Required && theValue=="0")
			{
				// The required message is the shared resource text formatted with the field title.
				result = String.Format(rm.GetString("SharePoint.Impl.SharePointField.Required"), Field.Title);
			}
			trace_logger.Exiting();

			return result;
		}
		public string GetMarkup( IKeyValuePairCollection h )
		{
			trace_logger.Entering();

			if( logger.IsDebugEnabled )
			{
				logger.Debug( "Field Name: {0}",  Name );
				logger.Debug( "Key Value Pair Collection: {0}",  LogUtility.GetString(h));
			}
			SPFieldLookup lookupField = (SPFieldLookup)Field;
			// Starts at "0" so the none option is selected when the collection has no value, as in
			// the parameterless GetMarkup.
			string theValue = "0";
			if (h.GetValue(Field.InternalName) != null)
			{
				theValue = h.GetValue(Field.InternalName).ToString();
				theValue = SVUtility.StripName( theValue );
			}

			// LookupList holds the target list's id as text, so new Guid throws FormatException if
			// it is not a valid GUID; the list is found in the field's own parent web.
			SPList aList = Field.ParentList.ParentWeb.Lists[new Guid(lookupField.LookupList)];
			// Every item of the target list becomes an option, with no filtering or paging.
			SPListItemCollection items = aList.Items;
			ArrayList listNames = new ArrayList();
			ArrayList listIds = new ArrayList();
			// listNames and listIds are parallel lists: index 0 is the none entry with id 0, and
			// each item adds its shown column value and its ID at the same index.
			listNames.Add(rm.GetString("Common.NoneSelection"));
			listIds.Add(0);
			String theLookupFieldName = lookupField.LookupField;
			if( logger.IsDebugEnabled )
				logger.Debug("Field Name: {0}", theLookupFieldName );
			foreach(SPListItem item in items)
			{
				// The shown column value may be null; it is stored as an empty string so writing
				// options can call ToString on it.
				listNames.Add(Convert.ToString(item[theLookupFieldName]));
				listIds.Add(item.ID);
			}
			{
				System.IO.StringWriter textWriter=new System.IO.StringWriter();
				System.Web.UI.HtmlTextWriter output=new System.Web.UI.HtmlTextWriter(textWriter);
			
				output.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Tr);
			
				output.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Nowrap, "true");
				output.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Valign, "top");
				output.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Width, "190px");
				output.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "ms-formlabel");
				output.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
			
				output.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class , "ms-standardheader");
				output.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.H3);
				output.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Nobr);
			
				output.Write(System.Web.HttpUtility.HtmlEncode(Name));
				if (Field.Required) 
				{
					output.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class , "ms-formvalidation");
					output.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Span);
					output.Write(" *");
					output.RenderEndTag(); // span
				}
			
				output.RenderEndTag(); //nobr
				output.RenderEndTag(); //h3
				output.RenderEndTag(); //td

				// Start the status text attributes
				string svformElement = "svform_" + InternalName;
				output.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Valign, "top");
				output.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "ms-formbody");
				output.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);

				output.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Style, "vertical-align:middle;");
				output.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Span);

				output.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Name, svformElement);
				output.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, svformElement);
				output.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Title, Name );
				output.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Select);

				for (int i = 0; i < listNames.Count; i++)
				{
					// An option is selected when its ID text equals theValue, so a value of "7"
					// selects the item with ID 7; the i == 0 test selects the none entry when
					// theValue is null.
					if ((i == 0 && theValue == null) || listIds[i].ToString() == theValue)
					{
						output.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Selected, "selected");
					}
					output.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Value, listIds[i].ToString() );
					output.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Option);
					// Item texts are HTML-encoded for display, while the option value is the
					// numeric item ID, which is what the form posts back.
					output.Write( System.Web.HttpUtility.HtmlEncode(listNames[i].ToString()) );
					output.RenderEndTag(); // option
				}
				output.RenderEndTag(); // select
				
				if (auxiliary != null && auxiliary.Length>0)
				{
					output.Write("<br/>" + auxiliary);
				}
            				
				output.RenderEndTag(); 	// span
				output.RenderEndTag(); 	// td
				output.RenderEndTag(); 	// tr

				// Output the script that marks the element to the map
				output.AddAttribute("language", "javascript");
				output.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Script);
				// Maps the field title to the select's id so the form script can find this field
				// by title.
				output.Write("SVFormFieldMap['" + SPEncode.ScriptEncode(this.Field.Title) + "'] = '" + SPEncode.ScriptEncode(svformElement) + "';" );
				output.RenderEndTag();

				textWriter.Close();
				string result = textWriter.ToString();

				if( logger.IsDebugEnabled )
					logger.Debug("Return: {0}", result);
				
				trace_logger.Exiting();
				return result;
			}
		}

		public string GetMarkup()
		{
			return GetMarkup(new KeyValuePairCollectionHashtableImpl(new Hashtable()));
		}

		/// <summary>
		/// Resource texts, such as the none label and the required message, come from the
		/// ZenteVex.ZenteVex resources of this assembly.
		/// </summary>
		private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
	}
}
