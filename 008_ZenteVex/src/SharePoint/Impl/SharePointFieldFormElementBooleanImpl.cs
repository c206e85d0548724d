namespace ZenteVex.SharePoint.Impl
{
	using System;
	using System.Collections;
	using System.Reflection;
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Utilities;
	using System.Diagnostics;
	using ZenteVex.SVCore;
	using ZenteVex.Core;
	using ZenteVex.Model;
	using System.Security;

	/// <summary>
	/// Provide the methods that are specific to SharePoint field. It provides some 
	/// default implementation that should work for most fields.
	/// </summary>
	public class SharePointFieldFormElementBooleanImpl : SharePointFieldFormElementCommon, ISharePointFieldFormElement
	{
		/// <summary>
		/// Optional HTML written as is, without encoding, under the checkbox; null or empty writes
		/// nothing.
		/// </summary>
		private string auxiliary = null;
		public SharePointFieldFormElementBooleanImpl( SPField theField ) : base( theField )
		{
		}
		public SharePointFieldFormElementBooleanImpl(SPField theField, string theAuxiliary) : base ( theField)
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
			// A checkbox cannot be missing in a way that makes it invalid, so this never reports
			// an error, even for a required field.
			return null;
		}
		public string GetMarkup (IKeyValuePairCollection h )
		{
			trace_logger.Entering();
			if( logger.IsDebugEnabled )
			{
				logger.Debug("Field Name: {0}", Name);
				logger.Debug("Key Value Pair Collection: {0}", LogUtility.GetString(h));
			}
			SPFieldBoolean boolField = (SPFieldBoolean)Field;
			string theValue = null;
			// A posted or stored value takes precedence; only when the key is absent does the
			// field's default decide the initial check state.
			if (h.GetValue(Field.InternalName) != null)
			{
				theValue = h.GetValue(Field.InternalName).ToString();
			}
			else
			{
				theValue = boolField.DefaultValue;	// This method is called to decide the default value of the field originally.
			}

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
			output.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Width, "400px");
			output.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "ms-formbody");
			output.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);

			output.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Span);


			// Name and id both use the "svform_" prefix, which is the key Marshall reads back and
			// the one the script map points at.
			output.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Name, svformElement);
			output.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, svformElement);
            output.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Type, "checkbox");

            // Add the Javascript that will notify SVForm script
            output.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Onclick, "SVFireFormEvents('" + SPEncode.ScriptEncode(this.Field.Title) + "')");


			// Whatever SVUtility.IsAffirmative accepts as yes checks the box; any other value,
			// including null, leaves it unchecked.
			if (SVUtility.IsAffirmative(theValue))
			{
				output.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Checked, "checked");
			}
			output.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Input);	// Start tag
			output.RenderEndTag(); // input element
			// Auxiliary text goes inside the same span as the checkbox so it stays in the value
			// cell.
			if (auxiliary != null && auxiliary.Length>0)
			{
				output.Write("<br/>" + auxiliary);
			}
			output.RenderEndTag();  // the span element
            
			output.RenderEndTag();  // td element
			output.RenderEndTag(); // tr element

			// Output the script that marks the element to the map
			output.AddAttribute("language", "javascript");
			output.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Script);
			output.Write("SVFormFieldMap['" + SPEncode.ScriptEncode(this.Field.Title) + "'] = '" + SPEncode.ScriptEncode(svformElement) + "';" );
			output.RenderEndTag();

			textWriter.Close();
			string result = textWriter.ToString();
			
			if( logger.IsDebugEnabled )
				logger.Debug("Return: {0}", result);
			trace_logger.Exiting();
	
			return result;
		}
		/// <summary>
		/// This method uses a empty Hashtable so that we can get the initial value the default value of the field.
		/// </summary>
		/// <returns></returns>
		public string GetMarkup()
		{
			// An empty collection makes GetMarkup fall back to the field's default value.
			return GetMarkup(new KeyValuePairCollectionHashtableImpl(new Hashtable()));
		}
		public override void Marshall(IKeyValuePairCollection theKeyValuePairs, IList theKeyValuePairList)
		{
			trace_logger.Entering();
			string key = "svform_" + Field.InternalName;
			string theValue = theKeyValuePairs.GetValue(key);
			
			// The value is on or true if it is checked
			if( logger.IsDebugEnabled )
			{
				logger.Debug( "Key: {0}", key );
				logger.Debug( "Value: {0}", theValue );
			}
			// Browsers post nothing for an unchecked box, so a null value is treated as unchecked
			// and sets the field to False.
			if (theValue == null)
			{
				theValue = "False";
			}
			if (theValue != null)
			{
				// A checked box posts "on" unless it has a value attribute; "true" is also
				// accepted. Any other text becomes "False".
				if (theValue.ToLower() == "on" || theValue.ToLower() == "true")
				{
					theValue = "True";
				}
				else
				{
					theValue = "False";
				}
				SVKeyValuePair pair = new SVKeyValuePair( Field.InternalName, theValue );
				theKeyValuePairList.Add(pair);
			}
			trace_logger.Exiting();
		}

		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
    }
}
