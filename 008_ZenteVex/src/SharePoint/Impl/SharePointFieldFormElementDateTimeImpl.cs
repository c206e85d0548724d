/*
 * Renders, validates and collects a SharePoint date/time field as an HTML table row in a form: a
 * date text box with a calendar pop-up and, when the field's display format includes time, hour
 * and minute drop-downs. GetMarkup picks an initial value from the key/value collection or the
 * field default, writes the controls under names built from "svform_" plus the internal name and
 * fixed suffixes, and registers the field title in the client-side SVFormFieldMap. Validate and
 * Marshall later read the posted values back under those same names, so the suffixes must stay in
 * step across all three methods. The parameterless GetMarkup renders with an empty collection so
 * the field's default value is shown.
 */
namespace ZenteVex.SharePoint.Impl
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Reflection;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using ZenteVex.Core;
    using ZenteVex.Model;
    using ZenteVex.SVCore;
    using System.Web.UI;

	/// <summary>
	/// Provide the methods that are specific to SharePoint field. It provides some 
	/// default implementation that should work for most fields.
	/// </summary>
	public class SharePointFieldFormElementDateTimeImpl : SharePointFieldFormElementCommon, ISharePointFieldFormElement
	{
		/// <summary>
		/// Optional extra HTML written inside the value cell after the control table; it is written
		/// as given, without encoding, and skipped when null or empty.
		/// </summary>
		private string auxiliary = null;
		public SharePointFieldFormElementDateTimeImpl( SPField theField ) : base( theField )
		{
		}
		public SharePointFieldFormElementDateTimeImpl(SPField theField, string theAuxiliary) : base ( theField)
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

			// Only the date text box is checked, under the same suffixed name GetMarkup gives the
			// date input; the hour and minute selects are not checked.
			string theDate	= h.GetValue("svform_" + Field.InternalName + "_DateTimeFieldDate");
			if (this.Field.Required )
			{
				if (theDate == null || theDate.Length == 0 )
				{
					// The required message comes from the shared resource text, formatted with the
					// field title; a non-required field, or a required one with a non-empty date,
					// returns null.
					result = String.Format(rm.GetString("SharePoint.Impl.SharePointField.Required"), Field.Title);
				}
			}

			if( logger.IsDebugEnabled )
				logger.Debug("Return: {0}", result);
			trace_logger.Exiting();

			return result;
		}
		public string GetMarkup (IKeyValuePairCollection h )
		{
			trace_logger.Entering();

			if( logger.IsDebugEnabled )
			{
				logger.Debug("Field Name: {0}", Name);
				logger.Debug("Key Value Pair Collection: {0}", LogUtility.GetString(h));
			}
			StringWriter sw=new StringWriter();
			System.Web.UI.HtmlTextWriter htmlWriter=new System.Web.UI.HtmlTextWriter(sw);
			
			htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Tr);
			
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Nowrap, "true");
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Valign, "top");
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Width, "190px");
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "ms-formlabel");
			htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
			
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class , "ms-standardheader");
			htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.H3);
			htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Nobr);
			
			htmlWriter.Write(System.Web.HttpUtility.HtmlEncode(Name));
			if (Field.Required) 
			{
				htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class , "ms-formvalidation");
				htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Span);
				htmlWriter.Write(" *");
				htmlWriter.RenderEndTag(); // span
			}
			
			htmlWriter.RenderEndTag(); //nobr
			htmlWriter.RenderEndTag(); //h3
			htmlWriter.RenderEndTag(); //td


            // Get the selected value. We will make it null if it is not valid, which basically that it is 
            // not happened yet. The result is always in local time and the DateTime that we 
            // get from the form is the local time too.
			SPFieldDateTime dateTimeField=(SPFieldDateTime)Field;
			// The value is looked up under the bare internal name, not the "svform_" input names,
			// and falls back to the field's DefaultValue when the collection has none.
			object theValue = null;
			string theDate = "";
			if (h.GetValue(Field.InternalName) !=null)
			{
				theValue = h.GetValue(Field.InternalName);
			}
			else
			{
				theValue = dateTimeField.DefaultValue;
			}

			int hourValue = 0;
			int minuteValue = 0;
			// Only string values are interpreted; null or any other type leaves theDate empty and
			// the time at hour 0 and minute 0, so "12 AM" and "00" are selected.
			if (theValue!=null && theValue.GetType() == typeof(String))
			{
				DateTime dateResult = DateTime.MinValue;
				// "[today]" is a literal token meaning the current local time; an empty string
				// keeps DateTime.MinValue, which the test below treats as no date.
				if( (string)theValue == "[today]")
				{
					dateResult = DateTime.Now;
				}
				else if( ((string)theValue).Length > 0)
				{
					// DateTime.Parse uses the current culture and throws FormatException for text
					// it cannot read, and that exception leaves GetMarkup.
					dateResult = DateTime.Parse((string)theValue);
					// The form shows and posts local time, so the parsed value
					// is kept as local time here.
				}
				if (dateResult != DateTime.MinValue) 
				{
					// "d" writes the current culture's short date pattern, the same text the user
					// edits and Marshall posts back; hours and minutes are kept only when the
					// field shows time, since a date-only field renders no selects.
					theDate = dateResult.ToString("d");
					if (dateTimeField.DisplayFormat == SPDateTimeFieldFormatType.DateTime)
					{
						hourValue = dateResult.Hour;
						minuteValue = dateResult.Minute;
					}
				}
			}
			
			string svformElement = "svform_" + InternalName;
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "ms-formbody");
			htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
			
			
			htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Table);
			htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Tr);
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Valign, "top");
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "ms-dtinput");
			htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
			htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Span);

            // The input's name carries the "_DateTimeFieldDate" suffix that Validate and Marshall
            // read, while its id is the bare svformElement that clickDatePicker and SVFormFieldMap
            // use.
            htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Name, svformElement + "_DateTimeFieldDate");
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Type, "text");
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Value, theDate);
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Maxlength, "45");
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, svformElement);
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Title, Name);
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "ms-input");
			// Changes notify the form script by field title, script-encoded so quotes in the title
			// cannot end the JavaScript string.
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Onchange, "SVFireFormEvents('" + SPEncode.ScriptEncode(Field.Title) + "')");


			htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Input);
            htmlWriter.RenderEndTag(); //input
			htmlWriter.RenderEndTag(); //span
			htmlWriter.RenderEndTag(); //td

			string theUrl = Field.ParentList.ParentWeb.ServerRelativeUrl;
			// The UTC offset sent to the calendar page as tz is measured at a fixed January 2000
			// date rather than the current date, so its text (for example "-05:00:00" for five
			// hours behind UTC) does not move with daylight saving.
			TimeZone theTimeZone = TimeZone.CurrentTimeZone;
			DateTime baseDate = new DateTime(2000, 1, 1);
			DateTime localTime = theTimeZone.ToLocalTime(baseDate);
			TimeSpan utcOffset = theTimeZone.GetUtcOffset(localTime);


			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Valign, "top");
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "ms-dtinput");
			htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);

			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Href, "#");
			// The picker receives the date box's id and the calendar page under the current web's
			// server-relative URL; the current UI culture's LCID is sent as both lcid and langid,
			// and returning false keeps the "#" link from navigating.
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Onclick,
				"clickDatePicker('" + svformElement + "', '" + SPEncode.ScriptEncode(theUrl + "/_layouts/iframe.aspx") +
				"?cal=1&lcid=" +
				System.Threading.Thread.CurrentThread.CurrentUICulture.LCID +
				"&langid=" +
				System.Threading.Thread.CurrentThread.CurrentUICulture.LCID +
				"&tz=" +
				utcOffset.ToString() + "&ww=0111110&fdow=0&fwoy=0&hj=0&swn=False&minjday=109207&maxjday=2666269&date=', ''); return false;");
           
			htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.A);

			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Src, "/_layouts/images/calendar.gif");
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Border, "0");
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Alt, rm.GetString("SharePoint.Impl.SharePointFieldFormElementDateTimeImpl.SelectDate"));
			// The image and iframe ids extend the same svformElement prefix, keeping each field's
			// picker parts distinct when a form holds several date fields.
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, svformElement + "DatePickerImage");
            htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Img);
            htmlWriter.RenderEndTag(); //img

			// Closes the link and the picker cell.
			htmlWriter.RenderEndTag();
			htmlWriter.RenderEndTag();

			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, svformElement + "DatePickerFrame");
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Src, "/_layouts/images/blank.gif");
			htmlWriter.AddAttribute("frameborder", "0");
			htmlWriter.AddAttribute("scrolling", "no");
			// The frame starts hidden (DISPLAY:none) and absolutely positioned above the page
			// content.
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Style, "DISPLAY:none;POSITION:absolute;width:200px;Z-INDEX:101;");
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Title, rm.GetString("SharePoint.Impl.SharePointFieldFormElementDateTimeImpl.SelectDate"));
			htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Iframe);
            htmlWriter.RenderEndTag();

			if (dateTimeField.DisplayFormat == SPDateTimeFieldFormatType.DateTime)
			{

				htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "ms-dttimeinput");
				htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Nowrap, "nowrap");
				htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);

				// Hour options map a 0–23 hour to 12-hour text: 0 gives "12 AM", 1–11 give "1 AM"
				// to "11 AM", 12 gives "12 PM", and 13–23 match j + 12, so hour 15 selects "3 PM".
				// The option values carry this AM/PM text, which Marshall joins into the posted
				// value.
				htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, svformElement + "_DateTimeFieldDateHours");
				htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Name, svformElement + "_DateTimeFieldDateHours");
				htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Select);

				if (hourValue == 0)
				{
					// AddAttribute queues attributes until the next RenderBeginTag, so selected
					// must be added before the option tag is opened or it would land on the wrong
					// element.
					htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Selected, "selected" );
				}
				htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Value, "12 AM");
				htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Option);
				htmlWriter.Write("12 AM");
				htmlWriter.RenderEndTag();

				for( int i = 1; i <= 11; i++ )
				{
					if (hourValue == i )
					{
						htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Selected, "selected" );
					}
					htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Value, (i + " AM") );
					htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Option);
					htmlWriter.Write( i + " AM" );
					htmlWriter.RenderEndTag();
				}

				if (hourValue == 12)
				{
					htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Selected, "selected" );
				}
				htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Value, "12 PM" );
				htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Option);
				htmlWriter.Write("12 PM" );
				htmlWriter.RenderEndTag();

				for (int j = 1; j <= 11; j++)
				{
					if (hourValue == (j + 12))
					{
						htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Selected, "selected" );
					}
					htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Value, j + " PM" );
					htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Option);
					htmlWriter.Write( j + " PM");
					htmlWriter.RenderEndTag();
				}

				htmlWriter.RenderEndTag(); // Select

				htmlWriter.Write("&nbsp;");

				bool match = false;

				htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, svformElement + "_DateTimeFieldDateMinutes");
				htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Name, svformElement + "_DateTimeFieldDateMinutes");
				htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Select);
                // Minutes are offered in steps of five, 00 to 55, zero-padded to two digits so the
                // values match the padded minute text.
                for (int k = 0; k < 60; k += 5)
				{
					string minuteString = k.ToString();
					if (minuteString.Length == 1)
					{
						minuteString = "0" + minuteString;
					}
					if (minuteValue == k)
					{
						htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Selected, "selected");
						match = true;
					}
					htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Value, minuteString);
					htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Option);
					htmlWriter.Write( minuteString );
					htmlWriter.RenderEndTag();
				}

				// When the minute is not a multiple of five, for example 7, none of the twelve
				// options was selected, so an extra selected option "07" is appended after "55" to
				// keep the exact minute.
				if (!match)
				{
					string minuteString = minuteValue.ToString();
					if (minuteString.Length == 1)
					{
						minuteString = "0" + minuteString;
					}
					htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Selected, "selected");
					htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Value, minuteString);
					htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Option);
                    htmlWriter.Write( minuteString );
					htmlWriter.RenderEndTag();
				}

				// Closes the minutes select and the time cell.
				htmlWriter.RenderEndTag();
                htmlWriter.RenderEndTag();
            }
			htmlWriter.RenderEndTag(); //TR
			htmlWriter.RenderEndTag(); //TABLE

			if (auxiliary != null && auxiliary.Length>0)
			{
				// Auxiliary text is written raw inside the outer value cell, below the control
				// table.
				htmlWriter.Write( auxiliary );
			}
			
			htmlWriter.RenderEndTag();   //td
			htmlWriter.RenderEndTag();  //tr

			
			// References the date picker script from the layouts folder, emitted after the row.
			htmlWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Src, "/_layouts/datepicker.js");
			htmlWriter.AddAttribute("language", "javascript");
			htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Script);
            htmlWriter.RenderEndTag();

			
			htmlWriter.AddAttribute("language", "javascript");
            htmlWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Script);
			// Maps the field title to the date box's id, the same id passed to clickDatePicker.
			htmlWriter.Write("SVFormFieldMap['" + SPEncode.ScriptEncode(this.Field.Title) + "'] = '" + SPEncode.ScriptEncode(svformElement) + "';" );
			htmlWriter.RenderEndTag();

			sw.Close();
			string result = sw.ToString();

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
			IKeyValuePairCollection h = new KeyValuePairCollectionHashtableImpl(new Hashtable());
			return GetMarkup(h);
		}
		/// <summary>
		/// Marshal the content in the KeyValuePairCollection to a KeyValuePairList object and 
		/// and return it. The content in the theKeyValuePairs should already be validated. In
		/// other words, the required field should not be missing.
		/// </summary>
		/// <param name="theKeyValuePairs"></param>
		/// <param name="theKeyValuePairList"></param>
		/// <returns></returns>
		public override void Marshall(IKeyValuePairCollection theKeyValuePairs, IList theKeyValuePairList)
		{
			trace_logger.Entering();

			// Rebuilds the value from the three posted inputs; when hours are present the text
			// becomes date, space, hour text, colon and minutes, so a date with "3 PM" and "05"
			// gives the date text followed by " 3 PM:05".
			string key = "svform_" + Field.InternalName + "_DateTimeFieldDate";
			string theDateValue = theKeyValuePairs.GetValue(key);
			key = "svform_" + Field.InternalName + "_DateTimeFieldDateHours";
			string theHoursValue = theKeyValuePairs.GetValue(key);
			
			if (theHoursValue != null && theHoursValue.Length > 0)
			{
				theDateValue += (" " +
					theHoursValue + ":" + theKeyValuePairs.GetValue("svform_" + Field.InternalName + "_DateTimeFieldDateMinutes"));
			}
			if( logger.IsDebugEnabled )
			{
				logger.Debug( "Key: {0}", key );
				logger.Debug( "Value: {0}", theDateValue );
			}
			// Nothing is added only when the combined value is null, which happens when the date
			// input is absent and no hours were posted; an empty date text is still added.
			if (theDateValue != null)
			{
				SVKeyValuePair pair = new SVKeyValuePair( Field.InternalName, theDateValue );
				theKeyValuePairList.Add(pair);
			}
			trace_logger.Exiting();
		}

		/// <summary>
		/// Loggers are named after this class: the plain one for debug output and the "Trace." one
		/// for entry and exit tracing.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Resource texts, such as the required message and the select-date label, are read from
		/// the ZenteVex.ZenteVex resources of this assembly.
		/// </summary>
		private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
    }
}
