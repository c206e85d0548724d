/*
 * Rewrites an InfoPath view stylesheet so it renders inside a SharePoint page, writes it to the
 * view's file, and records which form fields other form logic depends on. Calculation, rule,
 * event-handler and custom-validation sections are first gathered from the manifest as text. The
 * stylesheet is then loaded as XML to give divs ids, make links open in new windows and add
 * tooltips to dropdowns. After that, a script block and decimal formats are spliced in as text. If
 * the stylesheet contains "<html", the method extracts the head styles into the view's CSS file,
 * rewrites InfoPath-only functions and formatString calls, builds a per-view dependent-field set
 * cached in theViewToDependentFields, adds required-field markers and saves the view. It reads the
 * instance fields elements, elementTypes, nonBlankFields and compatibilityLevel, and it replaces
 * currencyInfo and dependentFields.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Net.Mail;
using System.Reflection;
using System.Diagnostics;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;

using Talberen.Solution;

using ZenteVex.SVCore;

namespace ZenteVex.Form
{
	/// <summary>
    /// Summary description for FormProcessorInfoPathImpl.
	/// </summary>
    public partial class FormProcessorInfoPathImpl : IFormProcessor
	{
        /// <summary>
        /// theMsxmlVersion picks the output file through GetViewFilename and switches the date
        /// handling between the values 6 and 3. theViewToDependentFields and theManifestFields are
        /// caller-owned tables that this method updates and shares across calls, so their contents
        /// depend on which views were processed before. theRegionalSettings may be null, in which
        /// case the separators default to "," for grouping and "." for decimals.
        /// </summary>
        private void ProcessXslStructure(int theMsxmlVersion, string theXslContents, FormView theView, XmlDocument theManifest, Hashtable theViewToDependentFields, Hashtable theManifestFields, SPRegionalSettings theRegionalSettings)
		{
            trace_logger.Entering();
            // Starts a timer named after the declaring type and this method. It is paired with
            // SVTimerManager.Stop near the end, and both calls are guarded by the same
            // IsDebugEnabled check.
            if (timer_logger.IsDebugEnabled)
                SVTimerManager.Start(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.ToString() + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name);
            
			// Start time for the checkpoint logs labelled "A" through "U", each of which reports
			// the time elapsed since this point.
			DateTime s = DateTime.Now;

            // Accumulates the outer XML of up to four manifest sections, each followed by CRLF.
            // The dependent-field search later looks for field names in this text. If none of the
            // sections exist, it stays empty and the manifest search is skipped.
            string theManifestStr = "";

            XmlNamespaceManager xnm;

            // The namespace manager must map the xsf prefix, or the queries below cannot resolve
            // it. Each query takes only the first matching element anywhere in the manifest.
            XmlNamespaceManager manifestXnm = FormUtility.LoadXmlNamespace(theManifest);
            XmlNode calcNode = theManifest.SelectSingleNode("//xsf:calculations", manifestXnm);
            if (calcNode != null)
                theManifestStr += ZenteVex.SharePoint.Impl.SVUtility.GetString(calcNode) + "\r\n";

            XmlNode ruleNode = theManifest.SelectSingleNode("//xsf:ruleSets", manifestXnm);
            if (ruleNode != null)
                theManifestStr += ZenteVex.SharePoint.Impl.SVUtility.GetString(ruleNode) + "\r\n";

            XmlNode eventNode = theManifest.SelectSingleNode("//xsf:domEventHandlers", manifestXnm);
            if (eventNode != null)
                theManifestStr += ZenteVex.SharePoint.Impl.SVUtility.GetString(eventNode) + "\r\n";

            XmlNode validationNode = theManifest.SelectSingleNode("//xsf:customValidation", manifestXnm);
            if (validationNode != null)
                theManifestStr += ZenteVex.SharePoint.Impl.SVUtility.GetString(validationNode) + "\r\n";

            if (timer_logger.IsDebugEnabled)
                timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(s), "A");

			// XmlResolver is set to null so that loading the stylesheet does not try to fetch
			// external DTDs or entities.
			XmlDocument xslDoc = new XmlDocument();
			xslDoc.XmlResolver = null;
			xslDoc.LoadXml(theXslContents);
			// This manager must map the xd prefix, which the dropdown query below uses in
			// @xd:xctname.
			xnm = FormUtility.LoadXmlNamespace(xslDoc);

            // "//div" has no prefix, so it matches only div elements in no namespace, which is how
            // the literal HTML in the stylesheet is written.
            XmlNodeList nl = xslDoc.SelectNodes("//div",xnm);
			foreach (XmlNode node in nl)
			{
				// Existing ids are kept. Each div without an id gets a new GUID in "N" form (32
				// hex digits, no hyphens), so the ids differ on every run.
				if ( node.Attributes["id"] == null )
				{
					XmlAttribute xa = xslDoc.CreateAttribute("id");
                    xa.Value = System.Guid.NewGuid().ToString("N");
					node.Attributes.Append(xa);
				}
			}

            if (timer_logger.IsDebugEnabled)
                timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(s), "B");

            // Only a direct child a of a hyperlink span is touched, and only when it has no target
            // yet. An existing target value is never overwritten.
            nl = xslDoc.SelectNodes("//span[@class='xdHyperlink']",xnm);
			foreach (XmlNode node in nl)
			{
				XmlNode anode = node.SelectSingleNode("a",xnm);
				if ( anode != null && anode.Attributes["target"] == null )
				{
					XmlAttribute xa = xslDoc.CreateAttribute("target");
					xa.Value = "_blank";
					anode.Attributes.Append(xa);
				}
			}

            if (timer_logger.IsDebugEnabled)
                timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(s), "C");

            // Rich-text spans get the same treatment as hyperlink spans: a direct child link
            // without a target is set to open in a new window.
            nl = xslDoc.SelectNodes("//span[@class='xdRichTextBox']",xnm);
			foreach (XmlNode node in nl)
			{
				XmlNode anode = node.SelectSingleNode("a",xnm);
				if ( anode != null && anode.Attributes["target"] == null )
				{
					XmlAttribute xa = xslDoc.CreateAttribute("target");
					xa.Value = "_blank";
					anode.Attributes.Append(xa);
				}
			}

            if (timer_logger.IsDebugEnabled)
                timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(s), "D");

            // Every InfoPath dropdown select gets mouse-over and mouse-out handlers that call
            // SVFormShowSelectTooltip and SVFormHideTooltip. Both functions must exist in the page
            // that hosts the rendered form.
            nl = xslDoc.SelectNodes("//select[@xd:xctname='dropdown']", xnm);
			foreach (XmlNode node in nl)
			{
				XmlAttribute xa = xslDoc.CreateAttribute("onmouseover");
				xa.Value = "javascript:SVFormShowSelectTooltip(this)";
				node.Attributes.Append(xa);
				xa = xslDoc.CreateAttribute("onmouseout");
				xa.Value = "javascript:SVFormHideTooltip()";
				node.Attributes.Append(xa);
			}

           // From here on, the stylesheet is handled as text rather than as a DOM, so the edits
           // below depend on exact spellings in the serialized output.
           theXslContents = ZenteVex.SharePoint.Impl.SVUtility.GetString(xslDoc);

			// Declares the zenteVexFormatting prefix on the root element so the script block added
			// below can bind to it. This works only if the text "<xsl:stylesheet " appears with
			// that exact spacing; otherwise no declaration is added.
			theXslContents = theXslContents.Replace("<xsl:stylesheet ", "<xsl:stylesheet xmlns:zenteVexFormatting=\"http://www.formatting.example/formatting\" ");

			// The script and decimal formats are inserted right after the first "xsl:output" tag,
			// that is, after the first ">" that follows it. If the stylesheet has no such text,
			// nothing is inserted and later references to zenteVexFormatting have no
			// implementation.
			int si = theXslContents.IndexOf("xsl:output");

			// safety
			if ( si != -1 )
			{
				si = theXslContents.IndexOf(">",si);
				if ( si != -1 )
				{
					// Adds a JavaScript msxsl:script bound to zenteVexFormatting. Its
					// getDateFromFormat returns milliseconds, or 0 when there is no match, and
					// reads two-digit years above 70 as 19xx. SVParseDate tries the general
					// formats first, then the month-first formats, then the day-first formats.
					// formatString reads the first node of either node-list style, maps "Short
					// Date" to "M/d/yyyy", converts custom MMMM/MMM/dddd patterns, and appends any
					// timeFormat. For example, "dateFormat:none;timeFormat:h:mm:ss tt;" formats as
					// "h:mm:ss tt", where tt gives AM or PM. The 'european' and 'French' decimal
					// formats are also declared here for format-number.
					theXslContents =	theXslContents.Substring(0,si+1) + "\r\n" +
										" <msxsl:script language=\"javascript\" implements-prefix=\"zenteVexFormatting\"><![CDATA[\r\n" +
											@"// HISTORY
// ------------------------------------------------------------------
// May 17, 2003: Fixed bug in parseDate() for dates <1970
// March 11, 2003: Added parseDate() function
// March 11, 2003: Added ""NNN"" formatting option. Doesn't match up
//                 perfectly with SimpleDateFormat formats, but 
//                 backwards-compatability was required.

// ------------------------------------------------------------------
// These functions use the same 'format' strings as the 
// java.text.SimpleDateFormat class, with minor exceptions.
// The format string consists of the following abbreviations:
// 
// Field        | Full Form          | Short Form
// -------------+--------------------+-----------------------
// Year         | yyyy (4 digits)    | yy (2 digits), y (2 or 4 digits)
// Month        | MMM (name or abbr.)| MM (2 digits), M (1 or 2 digits)
//              | NNN (abbr.)        |
// Day of Month | dd (2 digits)      | d (1 or 2 digits)
// Day of Week  | EE (name)          | E (abbr)
// Hour (1-12)  | hh (2 digits)      | h (1 or 2 digits)
// Hour (0-23)  | HH (2 digits)      | H (1 or 2 digits)
// Hour (0-11)  | KK (2 digits)      | K (1 or 2 digits)
// Hour (1-24)  | kk (2 digits)      | k (1 or 2 digits)
// Minute       | mm (2 digits)      | m (1 or 2 digits)
// Second       | ss (2 digits)      | s (1 or 2 digits)
// AM/PM        | a                  |
//
// NOTE THE DIFFERENCE BETWEEN MM and mm! Month=MM, not mm!
// Examples:
//  ""MMM d, y"" matches: January 01, 2000
//                      Dec 1, 1900
//                      Nov 20, 00
//  ""M/d/yy""   matches: 01/20/00
//                      9/2/00
//  ""MMM dd, yyyy hh:mm:ssa"" matches: ""January 01, 2000 12:30:45AM""
// ------------------------------------------------------------------

var MONTH_NAMES=new Array('January','February','March','April','May','June','July','August','September','October','November','December','Jan','Feb','Mar','Apr','May','Jun','Jul','Aug','Sep','Oct','Nov','Dec');
var DAY_NAMES=new Array('Sunday','Monday','Tuesday','Wednesday','Thursday','Friday','Saturday','Sun','Mon','Tue','Wed','Thu','Fri','Sat');
function LZ(x) {return(x<0||x>9?"""":""0"")+x}

// ------------------------------------------------------------------
// isDate ( date_string, format_string )
// Returns true if date string matches format of format string and
// is a valid date. Else returns false.
// It is recommended that you trim whitespace around the value before
// passing it to this function, as whitespace is NOT ignored!
// ------------------------------------------------------------------
function isDate(val,format) {
	var date=getDateFromFormat(val,format);
	if (date==0) { return false; }
	return true;
	}

// -------------------------------------------------------------------
// compareDates(date1,date1format,date2,date2format)
//   Compare two date strings to see which is greater.
//   Returns:
//   1 if date1 is greater than date2
//   0 if date2 is greater than date1 of if they are the same
//  -1 if either of the dates is in an invalid format
// -------------------------------------------------------------------
function compareDates(date1,dateformat1,date2,dateformat2) {
	var d1=getDateFromFormat(date1,dateformat1);
	var d2=getDateFromFormat(date2,dateformat2);
	if (d1==0 || d2==0) {
		return -1;
		}
	else if (d1 > d2) {
		return 1;
		}
	return 0;
	}

// ------------------------------------------------------------------
// formatDate (date_object, format)
// Returns a date in the output format specified.
// The format string uses the same abbreviations as in getDateFromFormat()
// ------------------------------------------------------------------
function formatDate(date,format) {
	format=format+"""";
	var result="""";
	var i_format=0;
	var c="""";
	var token="""";
	var y=date.getYear()+"""";
	var M=date.getMonth()+1;
	var d=date.getDate();
	var E=date.getDay();
	var H=date.getHours();
	var m=date.getMinutes();
	var s=date.getSeconds();
	var yyyy,yy,MMM,MM,dd,hh,h,mm,ss,ampm,HH,H,KK,K,kk,k;
	// Convert real date parts into formatted versions
	var value=new Object();
	if (y.length < 4) {y=""""+(y-0+1900);}
	value[""y""]=""""+y;
	value[""yyyy""]=y;
	value[""yy""]=y.substring(2,4);
	value[""M""]=M;
	value[""MM""]=LZ(M);
	value[""MMM""]=MONTH_NAMES[M-1];
	value[""NNN""]=MONTH_NAMES[M+11];
	value[""d""]=d;
	value[""dd""]=LZ(d);
	value[""E""]=DAY_NAMES[E+7];
	value[""EE""]=DAY_NAMES[E];
	value[""H""]=H;
	value[""HH""]=LZ(H);
	if (H==0){value[""h""]=12;}
	else if (H>12){value[""h""]=H-12;}
	else {value[""h""]=H;}
	value[""hh""]=LZ(value[""h""]);
	if (H>11){value[""K""]=H-12;} else {value[""K""]=H;}
	value[""k""]=H+1;
	value[""KK""]=LZ(value[""K""]);
	value[""kk""]=LZ(value[""k""]);
	if (H > 11) { value[""a""]=""PM""; }
	else { value[""a""]=""AM""; }
	value[""tt""] = value[""a""];
	value[""m""]=m;
	value[""mm""]=LZ(m);
	value[""s""]=s;
	value[""ss""]=LZ(s);
	while (i_format < format.length) {
		c=format.charAt(i_format);
		token="""";
		while ((format.charAt(i_format)==c) && (i_format < format.length)) {
			token += format.charAt(i_format++);
			}
		if (value[token] != null) { result=result + value[token]; }
		else { result=result + token; }
		}
	return result;
	}
	
// ------------------------------------------------------------------
// Utility functions for parsing in getDateFromFormat()
// ------------------------------------------------------------------
function _isInteger(val) {
	var digits=""1234567890"";
	for (var i=0; i < val.length; i++) {
		if (digits.indexOf(val.charAt(i))==-1) { return false; }
		}
	return true;
	}
function _getInt(str,i,minlength,maxlength) {
	for (var x=maxlength; x>=minlength; x--) {
		var token=str.substring(i,i+x);
		if (token.length < minlength) { return null; }
		if (_isInteger(token)) { return token; }
		}
	return null;
	}
	
// ------------------------------------------------------------------
// getDateFromFormat( date_string , format_string )
//
// This function takes a date string and a format string. It matches
// If the date string matches the format string, it returns the 
// getTime() of the date. If it does not match, it returns 0.
// ------------------------------------------------------------------
function getDateFromFormat(val,format) {
	val=val+"""";
	format=format+"""";
	var i_val=0;
	var i_format=0;
	var c="""";
	var token="""";
	var token2="""";
	var x = 0,y = 0;
	var now=new Date();
	var year=now.getYear();
	var month=now.getMonth()+1;
	var date=1;
	var hh=now.getHours();
	var mm=now.getMinutes();
	var ss=now.getSeconds();
	var ampm="""";
	
	while (i_format < format.length) {
		// Get next token from format string
		c=format.charAt(i_format);
		token="""";
		while ((format.charAt(i_format)==c) && (i_format < format.length)) {
			token += format.charAt(i_format++);
			}
		// Extract contents of value based on format token
		if (token==""yyyy"" || token==""yy"" || token==""y"") {
			if (token==""yyyy"") { x=4;y=4; }
			if (token==""yy"")   { x=2;y=2; }
			if (token==""y"")    { x=2;y=4; }
			year=_getInt(val,i_val,x,y);
			if (year==null) { return 0; }
			i_val += year.length;
			if (year.length==2) {
				if (year > 70) { year=1900+(year-0); }
				else { year=2000+(year-0); }
				}
			}
		else if (token==""MMM""||token==""NNN""){
			month=0;
			for (var i=0; i<MONTH_NAMES.length; i++) {
				var month_name=MONTH_NAMES[i];
				if (val.substring(i_val,i_val+month_name.length).toLowerCase()==month_name.toLowerCase()) {
					if (token==""MMM""||(token==""NNN""&&i>11)) {
						month=i+1;
						if (month>12) { month -= 12; }
						i_val += month_name.length;
						break;
						}
					}
				}
			if ((month < 1)||(month>12)){return 0;}
			}
		else if (token==""EE""||token==""E""){
			for (var i=0; i<DAY_NAMES.length; i++) {
				var day_name=DAY_NAMES[i];
				if (val.substring(i_val,i_val+day_name.length).toLowerCase()==day_name.toLowerCase()) {
					i_val += day_name.length;
					break;
					}
				}
			}
		else if (token==""MM""||token==""M"") {
			month=_getInt(val,i_val,token.length,2);
			if(month==null||(month<1)||(month>12)){return 0;}
			i_val+=month.length;}
		else if (token==""dd""||token==""d"") {
			date=_getInt(val,i_val,token.length,2);
			if(date==null||(date<1)||(date>31)){return 0;}
			i_val+=date.length;}
		else if (token==""hh""||token==""h"") {
			hh=_getInt(val,i_val,token.length,2);
			if(hh==null||(hh<1)||(hh>12)){return 0;}
			i_val+=hh.length;}
		else if (token==""HH""||token==""H"") {
			hh=_getInt(val,i_val,token.length,2);
			if(hh==null||(hh<0)||(hh>23)){return 0;}
			i_val+=hh.length;}
		else if (token==""KK""||token==""K"") {
			hh=_getInt(val,i_val,token.length,2);
			if(hh==null||(hh<0)||(hh>11)){return 0;}
			i_val+=hh.length;}
		else if (token==""kk""||token==""k"") {
			hh=_getInt(val,i_val,token.length,2);
			if(hh==null||(hh<1)||(hh>24)){return 0;}
			i_val+=hh.length;hh--;}
		else if (token==""mm""||token==""m"") {
			mm=_getInt(val,i_val,token.length,2);
			if(mm==null||(mm<0)||(mm>59)){return 0;}
			i_val+=mm.length;}
		else if (token==""ss""||token==""s"") {
			ss=_getInt(val,i_val,token.length,2);
			if(ss==null||(ss<0)||(ss>59)){return 0;}
			i_val+=ss.length;}
		else if (token==""a"") {
			if (val.substring(i_val,i_val+2).toLowerCase()==""am"") {ampm=""AM"";}
			else if (val.substring(i_val,i_val+2).toLowerCase()==""pm"") {ampm=""PM"";}
			else {return 0;}
			i_val+=2;}
		else {
			if (val.substring(i_val,i_val+token.length)!=token) {return 0;}
			else {i_val+=token.length;}
			}
		}
	// If there are any trailing characters left in the value, it doesn't match
	if (i_val != val.length) { return 0; }
	// Is date valid for month?
	if (month==2) {
		// Check for leap year
		if ( ( (year%4==0)&&(year%100 != 0) ) || (year%400==0) ) { // leap year
			if (date > 29){ return 0; }
			}
		else { if (date > 28) { return 0; } }
		}
	if ((month==4)||(month==6)||(month==9)||(month==11)) {
		if (date > 30) { return 0; }
		}
	// Correct hours value
	if (hh<12 && ampm==""PM"") { hh=hh-0+12; }
	else if (hh>11 && ampm==""AM"") { hh-=12; }
	var newdate=new Date(year,month-1,date,hh,mm,ss);
	return newdate.getTime();
	}

// ------------------------------------------------------------------
// parseDate( date_string [, prefer_euro_format] )
//
// This function takes a date string and tries to match it to a
// number of possible date formats to get the value. It will try to
// match against the following international formats, in this order:
// y-M-d   MMM d, y   MMM d,y   y-MMM-d   d-MMM-y  MMM d
// M/d/y   M-d-y      M.d.y     MMM-d     M/d      M-d
// d/M/y   d-M-y      d.M.y     d-MMM     d/M      d-M
// A second argument may be passed to instruct the method to search
// for formats like d/M/y (european format) before M/d/y (American).
// Returns a Date object or null if no patterns match.
// ------------------------------------------------------------------
function parseDate(val, preferEuro) {
	var generalFormats=new Array('y-M-d','MMM d, y','MMM d,y','y-MMM-d','d-MMM-y','MMM d');
	var monthFirst=new Array('M/d/y','M-d-y','M.d.y','MMM-d','M/d','M-d');
	var dateFirst =new Array('d/M/y','d-M-y','d.M.y','d-MMM','d/M','d-M');
	var checkList=new Array('generalFormats',preferEuro?'dateFirst':'monthFirst',preferEuro?'monthFirst':'dateFirst');
	var d=null;
	for (var i=0; i<checkList.length; i++) {
		var l=eval(checkList[i]);
		for (var j=0; j<l.length; j++) {
			d=getDateFromFormat(val,l[j]);
			if (d!=0) { return new Date(d); }
			}
		}
	return null;
	}

function SVParseDate(val,preferEuro)
{
	var generalFormats=new Array('y-M-d h:mm:ss a','y-M-d h:mm a','y-M-d H:mm:ss','y-M-d H:mm','y-M-d','MMM d, y','MMM d,y','y-MMM-d','d-MMM-y','MMM d');
	var monthFirst=new Array('M/d/y h:mm:ss a','M/d/y h:mm a','M/d/y H:mm:ss','M/d/y','M-d-y','M-d-y hh:mm:ss a','M-d-y hh:mm a','M-d-y HH:mm:ss','M-d-y HH:mm','M.d.y','MMM-d','M/d','M-d');
	var dateFirst =new Array('d/M/y','d-M-y','d.M.y','d-MMM','d/M','d-M');
	var checkList=new Array('generalFormats',preferEuro?'dateFirst':'monthFirst',preferEuro?'monthFirst':'dateFirst');
	var d=null;
	for (var i=0; i<checkList.length; i++)
        {
		var l=eval(checkList[i]);
		for (var j=0; j<l.length; j++)
                {
			d=getDateFromFormat(val,l[j]);
			if (d!=0)
                        {
                            return new Date(d);
                        }
		}
	}
	return null;
}

function SVReplaceString(theSource, theReplace, theWith)
{
    var arr = new Array();
    var theIndex = theSource.indexOf(theReplace);
    while(theIndex != -1)
    {
        var s = theSource.substring(0, theIndex) + theWith;
        arr.push(s);
        theSource = theSource.substring(theIndex + theReplace.length);
        theIndex = theSource.indexOf(theReplace);
    }
    return arr.join("""") + theSource;
}

    function formatString(theDateNodeList, theType, theFormat)
    {
        var theNode;
        var theDateText;
        if(typeof(theDateNodeList.MoveNext) == ""undefined"")
        {
            theNode = theDateNodeList.nextNode();
            theDateText = theNode.text;
        }
        else
        {
            theDateNodeList.MoveNext();
            theDateText = theDateNodeList.Current.Value;
        }
        var theDate = SVParseDate(theDateText,false);
        var theReturn = theDate != null ? theDate.toString() : """";
        if(theDate != null)
        {
            var theDateFormat = """";
            var theTimeFormat = """";
            if(theFormat.indexOf(""dateFormat:Short Date;"") != -1)
            {
                theDateFormat = ""M/d/yyyy"";
            }
            else if(theFormat.indexOf(""dateFormat:Long Date;"") != -1)
            {
                theDateFormat = ""EE, MMM d, yyyy"";
            }
            else if(theFormat.indexOf(""dateFormat:Year Month;"") != -1)
            {
                theDateFormat = ""MMM, yyyy"";
            }
            else if(theFormat.indexOf(""dateFormat:Year Month;"") != -1)
            {
                theDateFormat = ""MMM, yyyy"";
            }
			else if(theFormat.indexOf(""dateFormat:none;"") != -1)
            {
                theDateFormat = """";
            }
            else
            {
                var idx = theFormat.indexOf(""dateFormat:"");
                if(idx != -1)
                {
                    theFormat = theFormat.substring(idx + 11);
                    idx = theFormat.indexOf("";"");
                    if(idx == -1)
                    {
                        theDateFormat = theFormat.substring(0, theFormat.length - 1);
                    }
                    else
                    {
                        theDateFormat = theFormat.substring(0, idx);
                    }
                    theDateFormat = SVReplaceString(theDateFormat, ""MMMM"", ""XXXX"");
                    theDateFormat = SVReplaceString(theDateFormat, ""MMM"", ""NNN"");
                    theDateFormat = SVReplaceString(theDateFormat, ""XXXX"", ""MMM"");
                    theDateFormat = SVReplaceString(theDateFormat, ""dddd"", ""EE"");
                }
            }
            idx = theFormat.indexOf(""timeFormat:"");
            if(idx != -1)
            {
                theFormat = theFormat.substring(idx + 11);
                idx = theFormat.indexOf("";"");
                if(idx == -1)
                {
                    theTimeFormat = theFormat.substring(0, theFormat.length - 1);
                }
                else
                {
                    theTimeFormat = theFormat.substring(0, idx);
                }
                if(theTimeFormat == ""none"")
                {
                    theTimeFormat = """";
                }
            }
            theFormat = theDateFormat;
            if(theTimeFormat.length > 0)
            {
                if(theFormat.length > 0)
                {
                    theFormat = theFormat + "" "" + theTimeFormat;
                }
                else
                {
                    theFormat = theTimeFormat;
                }
            }
            if(theFormat.length > 0)
            {
                theReturn = formatDate(theDate, theFormat);
            }
        }
        return theReturn;
    }
" +
                                            "]]></msxsl:script>\r\n<xsl:decimal-format name='european' decimal-separator=',' grouping-separator='.' />\r\n<xsl:decimal-format name='French' decimal-separator=',' grouping-separator='&#160;' />\r\n" +
										theXslContents.Substring(si+1);
					
				}
			}

            ////////////////////////
            // Start of Wrapper
            ////////////////////////
            si = theXslContents.IndexOf("<html");
			// Everything that follows, including both file writes and theView.Update, runs only if
			// the stylesheet contains "<html" and an xsl:template. Without them, only the timing
			// log runs.
			if ( si != -1 )
			{
				// Finds the first xsl:template and its closing ">". The search runs on a
				// substring, so t adds the offset back. For example, a template at 1000 whose ">"
				// is 25 characters further on gives si = 1025.
				si = theXslContents.IndexOf("<xsl:template");
				if ( si != -1 )
				{
                    int t = si;
					si = theXslContents.Substring(si).IndexOf(">");
					if ( si != -1 )
					{
						si += t;

						// This first output keeps everything up to and including the opening
						// template tag and then turns the body element into a span.
						StringWriter resultString = new System.IO.StringWriter();

						string str = theXslContents.Substring(0, si + 1);
						resultString.Write(str);

						// Only "<span" is written here. The body's own attributes and ">" follow,
						// because the copied text starts five characters after "<body". For
						// example, "<body class=\"x\">" becomes "<span class=\"x\">".
						resultString.Write("<span");
                    
						// body is (assumed) always present
						si = theXslContents.IndexOf("<body");

                        int oldsi;

                        if ( si != -1 )
						{
							// oldsi skips exactly the five characters of "<body", so it points at
							// the body tag's attributes or its ">".
							oldsi = si + 5;

							// The last "</body>" ends the copied content. Whatever lies between it
							// and the first "</xsl:template>", such as "</html>", is left out of
							// this version.
							si = theXslContents.LastIndexOf("</body>");

							if ( si != -1 )
							{
								str = theXslContents.Substring(oldsi, si - oldsi);
								resultString.Write(str);

								resultString.Write("</span>");
								// The rest of the stylesheet, starting from the first
								// "</xsl:template>", is copied unchanged, so any later templates
								// remain as they were.
								si = theXslContents.IndexOf("</xsl:template>");
								resultString.Write(theXslContents.Substring(si));
								
								resultString.Close();

								// Writes the wrapped version to the view's file and saves the
								// view. The final write at the end of this method uses the same
								// GetViewFilename path, so it replaces this content whenever it
								// runs.
								ZenteVex.SharePoint.Impl.SVUtility.WriteFile(GetViewFilename(theMsxmlVersion, theView), resultString.ToString());

								theView.Update();
							}
						}

                        if(timer_logger.IsDebugEnabled) timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(s), "E");

                        // The head's inner content, up to the last "</head>", becomes the source
                        // of the view's CSS file. Only style elements are kept from it.
                        si = theXslContents.IndexOf("<head");
						if ( si != -1 )
						{
							// strip off <head>
							int ei = theXslContents.Substring(si).IndexOf(">") + si;
                        
							// ei has just been moved past the ">" of the head start tag, so it
							// marks where the head content begins.
							if ( ei != -1 )
							{	
								// strip off </head>
								ei++;
								si = theXslContents.LastIndexOf("</head>");

								if ( si != -1 )
								{
									// strip off head w/ <span>
									string theNewCss = "<span>" + theXslContents.Substring(ei, si - ei) + "</span>";
									
									// The head content is wrapped in a span so that several
									// sibling elements can load as one XML document. XmlResolver
									// is null again so that no external resources are fetched.
									XmlDocument cssXml = new XmlDocument();
									cssXml.XmlResolver = null;
                                    cssXml.LoadXml(theNewCss);

                                    // Child nodes are filtered by name without regard to case.
                                    // Only style elements are meant to remain, so meta, title,
                                    // script and text nodes are dropped.
                                    foreach(XmlNode childNode in cssXml.DocumentElement.ChildNodes)
                                    {
                                        if(childNode.Name.ToLower() != "style")
                                        {
                                            childNode.ParentNode.RemoveChild(childNode);
                                        }
                                    }

                                    // Removes the six-character "<span>" and the seven-character
                                    // "</span>" from the serialized wrapper, leaving only the
                                    // markup of the remaining style elements.
                                    theNewCss = cssXml.OuterXml.Substring(6, cssXml.OuterXml.Length - 6 - 7);

									// In the first ".xdDTPicker" rule, the value of the first
									// "overflow:" after the selector is replaced with visible. For
									// example, "overflow:hidden;" becomes "overflow:visible;". The
									// search is not limited to that rule, so it stops at the first
									// "overflow:" found anywhere after the selector.
									int dttpickeridx = theNewCss.IndexOf(".xdDTPicker");
									if(dttpickeridx != -1)
									{
										string o = "overflow:";
										int oidx = theNewCss.IndexOf(o, dttpickeridx);
										if(oidx != -1)
										{
											// The new text keeps everything up to and including
											// "overflow:", then "visible", then everything from
											// the next ";". Only the old value is swapped.
											string np = theNewCss.Substring(0, oidx + o.Length);
											np += "visible";
											oidx = theNewCss.IndexOf(";", oidx);
											np += theNewCss.Substring(oidx);
											theNewCss = np;
										}
									}
									
									// This rewrite runs only when compatibilityLevel is exactly
									// 15. It replaces the value of the first "margin-left:" after
									// ".xdDTButton", using the same splice as the picker rule
									// above.
									if ( compatibilityLevel == 15 )
									{
										dttpickeridx = theNewCss.IndexOf(".xdDTButton");
										if(dttpickeridx != -1)
										{
											string o = "margin-left:";

											int oidx = theNewCss.IndexOf(o, dttpickeridx);
											if(oidx != -1)
											{
												string np = theNewCss.Substring(0, oidx + o.Length);
												np += "-43px !important";
												oidx = theNewCss.IndexOf(";", oidx);
												np += theNewCss.Substring(oidx);
												theNewCss = np;
											}
										}
									}

                                    // The filtered and adjusted styles go to the view's own CSS
                                    // file, separate from the XSL file.
                                    ZenteVex.SharePoint.Impl.SVUtility.WriteFile(theView.CssFilename, theNewCss);
								}
							}
						}

                        if(timer_logger.IsDebugEnabled) timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(s), "F");

                        // hack for now!!!
						theXslContents = theXslContents.Replace("function-available('xdXDocument:GetDOM')", "true()");
						// Removes get-DOM() calls from the text entirely, and turns get-Role()
						// into an empty string literal. &quot; is used because these expressions
						// sit inside attribute values.
						theXslContents = theXslContents.Replace("xdXDocument:get-DOM()","");
						theXslContents = theXslContents.Replace("xdXDocument:get-Role()","&quot;&quot;");
						// Date-time formatString calls whose date format is none get
						// "timeFormat:h:mm:ss tt" added. This gives the script's formatString a
						// pattern, so it prints the time (for example, "3:05:09 PM") instead of
						// returning the raw date string.
						theXslContents = theXslContents.Replace("&quot;datetime&quot;,&quot;dateFormat:none;&quot;)","&quot;datetime&quot;,&quot;dateFormat:none;timeFormat:h:mm:ss tt;&quot;)");
						// Renames this availability test so that the general function-available
						// rewrite below cannot change it. It is renamed back once that rewrite is
						// done.
						theXslContents = theXslContents.Replace("function-available('xdFormatting:formatString')","function-zentevex-available('zenteVexFormatting:formatString')");

                        // Reset on every call. For each formatted field expression, this stores
                        // the currency symbol plus group separator, "euro" or "," for numbers, or
                        // "%" for percentages. A later entry for the same field replaces an
                        // earlier one.
                        currencyInfo = new Hashtable();
                        // The rebuilt text in ws is used only if at least one call was rewritten.
                        // Otherwise ws holds a partial copy and is ignored.
                        bool processedString = false;

                        StringWriter ws = new StringWriter();
                        int startIdx = 0;
                        if(timer_logger.IsDebugEnabled) timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(s), "G");
                        // Matches self-closing value-of elements whose select is an
                        // xdFormatting:formatString call. Group 1 is the field expression up to
                        // the first comma, and group 2 is the format argument up to the first ")".
                        Match m = Regex.Match(theXslContents, "<xsl:value-of select=\\\"xdFormatting:formatString\\(([^,]+),([^)]+)\\)\\\"[\\s]*/>");
                        while(m.Success)
                        {
                            // The keyword test covers the whole matched tag, including the field
                            // expression. Number-like types are checked before dates, so a tag
                            // that mentions both takes this branch.
                            if(m.Groups[0].Value.IndexOf("currency") != -1 || m.Groups[0].Value.IndexOf("number") != -1 || m.Groups[0].Value.IndexOf("percentage") != -1)
                            {
                                processedString = true;
                                // All format options are read from group 2 by plain substring or
                                // regex search. Options that are missing keep the defaults set
                                // below.
                                string theFormat = m.Groups[2].Value;
                                bool isCurrency = theFormat.IndexOf("currency") != -1;
                                bool isPercentage = theFormat.IndexOf("percentage") != -1;
                                bool isNumber = theFormat.IndexOf("number") != -1;
                                bool hasGrouping0 = theFormat.IndexOf("grouping:0") != -1;
                                // A numDigits of -1 means "not specified". Unless a currency
                                // culture supplies a value, the picture then ends in one optional
                                // decimal digit (".#").
                                int numDigits = -1;
                                Match a = Regex.Match(theFormat, "numDigits:([\\d]+)");
                                if(a.Success)
                                {
                                    string num = a.Groups[1].Value;
                                    numDigits = Convert.ToInt32(num);
                                }
                                // The default negativeOrder of 1 gives a leading minus sign.
                                // Values outside 0 to 4 produce no negative subpattern at all.
                                int negOrder = 1;
                                a = Regex.Match(theFormat, "negativeOrder:([\\d]+)");
                                if(a.Success)
                                {
                                    string num = a.Groups[1].Value;
                                    negOrder = Convert.ToInt32(num);
                                }
                                // currencyLocale is a culture id. Zero means no locale was given,
                                // and in that case the culture-specific currency settings are not
                                // applied.
                                int curCulture = 0;
                                a = Regex.Match(theFormat, "currencyLocale:([\\d]+)");
                                if(a.Success)
                                {
                                    string num = a.Groups[1].Value;
                                    curCulture = Convert.ToInt32(num);
                                }
                                // 0, 2, 3
                                int curCulturePos = 0;
                                // The defaults are no symbol, groups of three, "," for grouping
                                // and "." for decimals. Regional settings, when present, replace
                                // the two separators.
                                string curSymbol = "";
                                int curCultureGroupSize = 3;
                                string curCultureGroupSep = ",";
                                string curCultureDecSep = ".";
                                if(theRegionalSettings != null)
                                {
                                    curCultureGroupSep = theRegionalSettings.ThousandSeparator;
                                    curCultureDecSep = theRegionalSettings.DecimalSeparator;
                                }
                                // Currency defaults to "$". A currency locale, when given,
                                // replaces the symbol, separators, group size and position, and it
                                // supplies the digit count if numDigits was missing. Dots are
                                // removed from its symbol, since "." is a picture character.
                                if(isCurrency)
                                {
                                    curSymbol = "$";
                                    if(curCulture != 0)
                                    {
                                        CultureInfo ci = new CultureInfo(curCulture);
                                        curCultureGroupSep = ci.NumberFormat.CurrencyGroupSeparator;
                                        curCultureDecSep = ci.NumberFormat.CurrencyDecimalSeparator;
                                        curSymbol = ci.NumberFormat.CurrencySymbol.Replace(".", "");
                                        curCultureGroupSize = ci.NumberFormat.CurrencyGroupSizes[0];
                                        // The .NET CurrencyPositivePattern values are 0 "$n", 1
                                        // "n$", 2 "$ n" and 3 "n $". For pattern 2 a space is
                                        // added after the symbol, and for pattern 3 a space is
                                        // added before it.
                                        curCulturePos = ci.NumberFormat.CurrencyPositivePattern;
                                        if(curCulturePos.Equals(2))
                                        {
                                            curSymbol += " ";
                                        }
                                        else if(curCulturePos.Equals(3))
                                        {
                                            curSymbol = " " + curSymbol;
                                        }
                                        if(numDigits == -1)
                                        {
                                            numDigits = ci.NumberFormat.CurrencyDecimalDigits;
                                        }
                                    }
                                }
                                // Copies the text between the previous match and this one, then
                                // moves startIdx past this match so that the tag itself is not
                                // copied.
                                ws.Write(theXslContents.Substring(startIdx, m.Index - startIdx));
                                startIdx = m.Index + m.Length;
                                // Non-empty values go through format-number, and empty values are
                                // output unchanged. This avoids format-number turning an empty
                                // string into NaN.
                                ws.Write("<xsl:choose><xsl:when test=\"string-length(" + m.Groups[1].Value + ") &gt; 0\"><xsl:value-of select=\"format-number(");
                                ws.Write(m.Groups[1].Value);
                                ws.Write(", '");
                                // sw collects a copy of the positive picture so it can be repeated
                                // after ";" as the negative subpattern.
                                StringWriter sw = new StringWriter();
                                if(isCurrency)
                                {
                                    StringWriter currencyWriter = new StringWriter();
                                    currencyWriter.Write(curSymbol);
                                    currencyWriter.Write(curCultureGroupSep);
                                    currencyWriter.Close();
                                    // For prefix positions 0 and 2, the symbol is written before
                                    // the digits and then cleared, so the suffix write further
                                    // down adds nothing. For positions 1 and 3, the symbol stays
                                    // in curSymbol and is written after the digits.
                                    if(curCulturePos.Equals(0) || curCulturePos.Equals(2))
                                    {
                                        ws.Write(curSymbol);
                                        sw.Write(curSymbol);
                                        curSymbol = "";
                                    }
                                    // Records the symbol followed by the group separator for this
                                    // field. For example, with no locale this is "$,".
                                    currencyInfo[m.Groups[1].Value.ToString()] = currencyWriter.ToString();
                                }
                                // "grouping:0" gives a plain "0" integer part with no group
                                // separator. Otherwise the pattern is "#", the separator, then
                                // group-size minus one more "#", then "0"; for example, "#,##0"
                                // for groups of three.
                                if(hasGrouping0)
                                {
                                    ws.Write("0");
                                    sw.Write("0");
                                }
                                else
                                {
                                    if(isNumber)
                                    {
                                        StringWriter swt = new StringWriter();
                                        // For number formats, the stored marker is "euro" when the
                                        // decimal separator is a comma, and "," otherwise.
                                        if(curCultureDecSep.Equals(","))
                                        {
                                            swt.Write("euro");
                                        }
                                        else
                                        {
                                            swt.Write(",");
                                        }
                                        swt.Close();
                                        if (logger.IsDebugEnabled) logger.Debug("Number Format: {0}", swt.ToString());
                                        currencyInfo[m.Groups[1].Value.ToString()] = swt.ToString();
                                    }
                                    ws.Write("#" + curCultureGroupSep);
                                    sw.Write("#" + curCultureGroupSep);
                                    for(int i = 1; i < curCultureGroupSize; i++)
                                    {
                                        ws.Write("#");
                                        sw.Write("#");
                                    }
                                    ws.Write("0");
                                    sw.Write("0");
                                }
                                // Missing numDigits gives the separator plus one optional digit. A
                                // positive count gives that many fixed zeros, for example ".00"
                                // for 2. Zero gives no decimal part.
                                if(numDigits == -1)
                                {
                                    ws.Write(curCultureDecSep + "#");
                                    sw.Write(curCultureDecSep + "#");
                                }
                                else if(numDigits != 0)
                                {
                                    ws.Write(curCultureDecSep);
                                    sw.Write(curCultureDecSep);
                                    for(int i = 0; i < numDigits; i++)
                                    {
                                        ws.Write("0");
                                        sw.Write("0");
                                    }
                                }
                                // The "%" makes format-number multiply by 100. The percentage
                                // marker replaces any earlier currencyInfo entry for this field.
                                if(isPercentage)
                                {
                                    ws.Write("%");
                                    sw.Write("%");
                                    currencyInfo[m.Groups[1].Value.ToString()] = "%";
                                }
                                // For currencies, writes the suffix symbol here; prefix symbols
                                // were already written and cleared. Worked example: "$", no
                                // locale, two digits and negativeOrder 0 give
                                // '$#,##0.00;($#,##0.00)'.
                                ws.Write(curSymbol);
                                sw.Write(curSymbol);
                                sw.Close();
                                // The negative subpatterns are: 0 "(x)", 1 "-x", 2 "- x", 3 "x-",
                                // 4 "x -". Here x is the positive picture collected in sw.
                                switch(negOrder)
                                {
                                    case 0:
                                        ws.Write(";(");
                                        ws.Write(sw.ToString());
                                        ws.Write(")");
                                        break;
                                    case 1:
                                    case 2:
                                        ws.Write(";-");
                                        if(negOrder == 2)
                                        {
                                            ws.Write(" ");
                                        }
                                        ws.Write(sw.ToString());
                                        break;
                                    case 3:
                                    case 4:
                                        ws.Write(";");
                                        ws.Write(sw.ToString());
                                        if(negOrder == 4)
                                        {
                                            ws.Write(" ");
                                        }
                                        ws.Write("-");
                                        break;
                                }
                                ws.Write("'");
                                // With a comma decimal separator, format-number needs a named
                                // decimal-format declared earlier. If the group separator starts
                                // with white space, such as a non-breaking space, 'French' is
                                // used; otherwise 'european' is used.
                                if(curCultureDecSep.Equals(","))
                                {
                                    if (!hasGrouping0 && (!string.IsNullOrEmpty(curCultureGroupSep) && Char.IsWhiteSpace(curCultureGroupSep, 0)))
                                    {
                                        ws.Write(", 'French'");
                                        logger.Info("Using French decimal format");
                                    }
                                    else
                                    {
                                        ws.Write(", 'european'");
                                        logger.Info("Using european decimal format");
                                    }
                                }
                                // The otherwise branch prints the field as-is, which covers values
                                // with a string length of zero.
                                ws.Write(")\"/></xsl:when><xsl:otherwise><xsl:value-of select=\"");
                                ws.Write(m.Groups[1].Value);
                                ws.Write("\"/></xsl:otherwise></xsl:choose>");
                            }
							else if(m.Groups[0].Value.IndexOf("date") != -1 && theMsxmlVersion == 6)
							{
                                // Date rewriting happens only when theMsxmlVersion is 6. The call
                                // becomes msxsl:format-date with a pattern mapped from the
                                // InfoPath label.
                                processedString = true;
                                string theFormat = m.Groups[2].Value;
                                string theNewFormat = "";
                                if(theFormat.IndexOf("dateFormat:Short Date") != -1)
                                {
                                    theNewFormat = "M/dd/yyyy";
                                }
                                else if(theFormat.IndexOf("dateFormat:Long Date") != -1)
                                {
                                    theNewFormat = "dddd, MMMM dd, yyyy";
                                }
                                else if(theFormat.IndexOf("dateFormat:Year Month") != -1)
                                {
                                    theNewFormat = "MMMM, yyyy";
                                }
                                else if(theFormat.IndexOf("dateFormat:") != -1)
                                {
                                    // For a custom date format, the text between "dateFormat:" and
                                    // the next ";" is used as the pattern. If no ";" follows,
                                    // theNewFormat stays empty.
                                    string theLabel = "dateFormat:";
                                    int idx = theFormat.IndexOf(theLabel);
                                    int idx2 = theFormat.IndexOf(";", idx);
                                    if(idx2 != -1)
                                    {
                                        theNewFormat = theFormat.Substring(idx + theLabel.Length, idx2 - (idx + theLabel.Length));
                                    }
                                }
                                ws.Write(theXslContents.Substring(startIdx, m.Index - startIdx));
                                startIdx = m.Index + m.Length;
                                // translate swaps spaces for "T", so a value like "2001-02-03
                                // 04:05:06" takes the "yyyy-mm-ddThh:mm:ss" form that format-date
                                // reads.
                                ws.Write("<xsl:value-of select=\"msxsl:format-date(translate(" + m.Groups[1].Value + ", ' ', 'T'), '" + theNewFormat + "')\"/>");
                            }
                            m = m.NextMatch();
                        }
                        
						if(timer_logger.IsDebugEnabled) timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(s), "H");

                        // Appends the text after the last rewritten match, then replaces the
                        // stylesheet with the rebuilt text.
                        if(processedString)
                        {
                            ws.Write(theXslContents.Substring(startIdx, theXslContents.Length - startIdx));
                            ws.Close();
                            theXslContents = ws.ToString();
                        }

						if(timer_logger.IsDebugEnabled) timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(s), "I");

                        // al holds the quoted select expressions of formatString calls still left,
                        // and al2 holds their replacements at the same index. Both lists must stay
                        // the same length for the replace loop below.
                        ArrayList al = new ArrayList();
                        ArrayList al2 = new ArrayList();
                        // now let's find all other fields!!!
                        m = Regex.Match(theXslContents, "<xsl:value-of select=\\\"xdFormatting:formatString\\(([^,]+),[^>]+>");
                        while(m.Success)
                        {
                            // The regex used here is looser than the one above: it needs no
                            // self-closing tag and no closing parenthesis before ">". It therefore
                            // catches calls the first pass skipped, including dates that were not
                            // rewritten when theMsxmlVersion is not 6.
                            string q = m.Groups[0].Value;
                            Match a = Regex.Match(q, "\\\"xdFormatting:formatString[^\"]*\\\"");
                            if(a.Success)
                            {
                                al.Add(a.Groups[0].Value);
                                // When theMsxmlVersion is 3, date calls keep their arguments but
                                // switch to the zenteVexFormatting prefix, so the injected script
                                // formats them.
                                if(theMsxmlVersion == 3 && a.Groups[0].Value.IndexOf("date") != -1)
                                {
                                    string s2 = a.Groups[0].Value;
                                    s2 = s2.Replace("xdFormatting:", "zenteVexFormatting:");
                                    al2.Add(s2);
                                }
                                else
                                {
                                    // Any other call is reduced to its field expression, so the
                                    // raw value is output. For example,
                                    // select="xdFormatting:formatString(my:f,...)" becomes
                                    // select="my:f".
                                    al2.Add("\"" + m.Groups[1].Value + "\"");
                                }
                            }
                            m = m.NextMatch();
                        }

						if(timer_logger.IsDebugEnabled) timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(s), "J");

                        // Each replacement covers every identical occurrence at once. Repeated
                        // entries for the same call therefore find nothing left to replace.
                        for(int i = 0, n = al.Count; i < n; i++)
                        {
                            theXslContents = theXslContents.Replace((string) al[i], (string) al2[i]);
                        }

						if(timer_logger.IsDebugEnabled) timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(s), "K");

						// Each function-available test is handed to ReplaceFunctionAvailable, and
						// its return value replaces the test text.
						string theRE = "function-available\\('[^']+'\\)";
						theXslContents = Regex.Replace(theXslContents, theRE, new MatchEvaluator(ReplaceFunctionAvailable));

                        // Version comparisons of the form "ipApp:GetMajorVersion() op N", with
                        // single spaces around an operator token, go through the same evaluator as
                        // the availability tests.
                        theRE = "ipApp:GetMajorVersion\\(\\)[ ][^ ]+[ ][0-9]+";
                        theXslContents = Regex.Replace(theXslContents, theRE, new MatchEvaluator(ReplaceFunctionAvailable));
                        
						// Restores the test hidden above, now pointing at the injected
						// zenteVexFormatting script.
						theXslContents = theXslContents.Replace("function-zentevex-available('zenteVexFormatting:formatString')","function-available('zenteVexFormatting:formatString')");

                        if (timer_logger.IsDebugEnabled) timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(s), "L");

						// GetDOM calls are rewritten by ReplaceGetDOM for both quoting styles.
						// Group 1 carries the data source name; this first pattern handles names
						// quoted with &quot;.
						theRE = "xdXDocument:GetDOM\\(&quot;([^&]+)&quot;\\)";
						theXslContents = Regex.Replace(theXslContents, theRE, new MatchEvaluator(ReplaceGetDOM));

						if(timer_logger.IsDebugEnabled) timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(s), "M");

						// This pattern handles GetDOM names quoted with single quotes. It stops at
						// the first closing quote.
						theRE = "xdXDocument:GetDOM\\('([^']+)'\\)";
						theXslContents = Regex.Replace(theXslContents, theRE, new MatchEvaluator(ReplaceGetDOM));

						if(timer_logger.IsDebugEnabled) timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(s), "N");

                        // Each xdMath:Nz call, up to its first ")", is rewritten by
                        // ReplaceNzInXsl.
                        theRE = "xdMath:Nz\\(([^)]+)\\)";
    					theXslContents = Regex.Replace(theXslContents, theRE, new MatchEvaluator(ReplaceNzInXsl));

						if(timer_logger.IsDebugEnabled) timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(s), "O");

						// Dependent fields are computed only once per view name. On later calls
						// the cached set is reused, even if the stylesheet has changed.
						Hashtable dependentFieldHash = (Hashtable) theViewToDependentFields[theView.Viewname];
						if(dependentFieldHash == null)
						{
							dependentFieldHash = new Hashtable();

							// elements and elementTypes are parallel lists: the name and the type
							// at the same index describe one field. Every removal below removes
							// the same index from both lists to keep them aligned.
							ArrayList al1 = new ArrayList();
							al1.AddRange(elements);

                            ArrayList al1type = new ArrayList();
                            al1type.AddRange(elementTypes);

							// Added for solution arch multi-line list
							if(theManifestFields.Count > 1)
							{
								// Stepping i back after each removal ensures that the item shifted
								// into slot i is checked too.
								for(int i = 0; i < al1.Count; i++)
								{
									string s1 = (string) al1[i];
									// theManifestFields is also marked with "ZenteVex:Processed"
									// further down, so a count above one means earlier runs have
									// already recorded manifest fields. Those recorded names are
									// reused here before the manifest is searched again.
									if(theManifestFields[s1] != null)
									{
										dependentFieldHash[(string) al1[i]] = 1;
										al1type.RemoveAt(i);
										al1.RemoveAt(i);
										i--;
									}
								}
							}

							for(int i = 0; i < al1.Count; i++)
							{
								string s1 = (string) al1type[i];
								// Types beginning with "xsd:date" (which covers xsd:date and
								// xsd:dateTime) are always treated as dependent.
								if(s1.StartsWith("xsd:date"))
								{
									dependentFieldHash[(string) al1[i]] = 1;
									al1type.RemoveAt(i);
									al1.RemoveAt(i);
									i--;
								}
							}

							if(timer_logger.IsDebugEnabled) timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(s), "P");

							Hashtable fieldCountHash = new Hashtable();

							// Counts simple field references: select values that contain no "("
							// and do contain ":". The text before the first colon is dropped, so
							// "my:amount" counts as "amount".
							theRE = "select=\"([^\\\"]+)\"";
							m = Regex.Match(theXslContents, theRE);
							while(m.Success)
							{
								string sa = m.Groups[1].Value;
								if(sa.IndexOf("(") == -1)
								{
									int sai = sa.IndexOf(":");
									if(sai != -1)
									{
										sa = sa.Substring(sai + 1);
										if(fieldCountHash[sa] == null)
										{
											fieldCountHash[sa] = 1;
										}
										else
										{
											fieldCountHash[sa] = ((int) fieldCountHash[sa]) + 1;
										}
									}
								}
								m = m.NextMatch();
							}

							// A field that is selected more than once in the stylesheet is treated
							// as dependent.
							for(int i = 0; i < al1.Count; i++)
							{
								string sa = (string) al1[i];
								if(fieldCountHash[sa] != null)
								{
									if(((int) fieldCountHash[sa]) > 1)
									{
										dependentFieldHash[(string) al1[i]] = 1;
										al1type.RemoveAt(i);
										al1.RemoveAt(i);
										i--;
									}
								}
							}

							if(timer_logger.IsDebugEnabled) timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(s), "Q");

							ArrayList mtc = new ArrayList();

							// Collects every format-number call up to its first ")". These are
							// matched against the remaining fields next.
							theRE = "format-number\\([^\\)]+\\)";
							m = Regex.Match(theXslContents, theRE);
							while(m.Success)
							{
								string sa = m.Groups[0].Value;
								mtc.Add(sa);
								m = m.NextMatch();
							}

							for(int i = 0; i < al1.Count; i++)
							{
								string sa = (string) al1[i];
								string sa1 = "[a-zA-Z0-9\\-_]+:" + sa;
								// The pattern requires a prefixed name followed by a character
								// that cannot belong to a name. This way "my:amount" does not
								// match "my:amountTotal".
								string sa2 = "format-number\\(" + sa1 + "[^a-zA-Z0-9\\-_]";
								for(int j = 0; j < mtc.Count; j++)
								{
									string sb = (string) mtc[j];
									m = Regex.Match(sb, sa2);
									if(m.Success)
									{
										dependentFieldHash[(string) al1[i]] = 1;
										al1type.RemoveAt(i);
										al1.RemoveAt(i);
										i--;
										// Each format-number call is credited to at most one
										// field. The call is removed once a field matches it, and
										// the inner loop then stops.
										mtc.RemoveAt(j);
										break;
									}
								}
							}

							if(timer_logger.IsDebugEnabled) timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(s), "R");

							// search manifest! Added for CR25
							if(theManifestStr.Length > 0)
							{
								// Adds the marker that raises theManifestFields.Count above one on
								// later calls.
								theManifestFields["ZenteVex:Processed"] = 1;

								for(int i = 0; i < al1.Count; i++)
								{
									theRE = (string) al1[i];
									// A quick IndexOf check on ":" plus the name comes before the
									// stricter prefixed-name regex that matches the format-number
									// test.
									if(theManifestStr.IndexOf((":" + theRE)) != -1)
									{
										theRE = "[a-zA-Z0-9\\-_]+:" + theRE;
										string mx = theRE + "[^a-zA-Z0-9\\-_]";
										m = Regex.Match(theManifestStr, mx);
										if(m.Success)
										{
											// Manifest matches are also recorded in the shared
											// theManifestFields table. Later views then treat
											// these fields as dependent without searching the
											// manifest again.
											theManifestFields[al1[i]] = 1;
											dependentFieldHash[(string) al1[i]] = 1;
											al1type.RemoveAt(i);
											al1.RemoveAt(i);
											i--;
										}
									}
								}
							}

							// Caches the result so that later calls for this view name skip the
							// whole computation.
							theViewToDependentFields[theView.Viewname] = dependentFieldHash;
						}

						if(timer_logger.IsDebugEnabled) timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(s), "S");

                        // The keys are copied from the set, sorted with the StringComparer type
                        // used here, and stored in the dependentFields instance field.
                        ArrayList sortedDependentFieldsAL = new ArrayList();
                        foreach(string dependentField in dependentFieldHash.Keys)
                        {
                            sortedDependentFieldsAL.Add(dependentField);
                        }
                        sortedDependentFieldsAL.Sort(new StringComparer());
                        dependentFields = (string[]) sortedDependentFieldsAL.ToArray(typeof(string));

                        // Each field in nonBlankFields gets an empty-value indicator next to every
                        // control bound to it. Each pass rebuilds theXslContents, so the next
                        // field sees the previous field's output.
                        if(nonBlankFields != null)
                        {
                            for(int j = 0; j < nonBlankFields.Length; j++)
                            {
                                ArrayList alist = new ArrayList();
                                string tmpXslContents = theXslContents;
                                string nonBlankField = nonBlankFields[j];
                                if(nonBlankField != null)
                                {
                                    // Only the last path step is used. For example,
                                    // "/my:root/my:name" becomes "my:name".
                                    int mtchidx = nonBlankField.LastIndexOf("/");
                                    if(mtchidx != -1)
                                    {
                                        nonBlankField = nonBlankField.Substring(mtchidx + 1);
                                    }
                                    string bindingField = nonBlankField;
                                    // Any xd:binding value ending with the name matches. The first
                                    // match supplies bindingField, the full binding used in the
                                    // string-length tests.
                                    m = Regex.Match(tmpXslContents, "xd:binding=\\\"([^\"]*" + nonBlankField + ")\\\"");
                                    if(m.Success)
                                    {
                                        bindingField = m.Groups[1].ToString();
                                    }
                                    // alist collects the stylesheet in pieces: the text before
                                    // each bound control, its rewritten tags, and the added
                                    // markup. tmpXslContents is trimmed from the front as it goes.
                                    while(m.Success)
                                    {
                                        // everything before the found tag, not including the tag
                                        mtchidx = m.Index;
                                        // Moves back to the "<" that opens the tag holding the
                                        // binding attribute. Everything before it is kept
                                        // unchanged.
                                        mtchidx = tmpXslContents.Substring(0, mtchidx).LastIndexOf("<");
                                        alist.Add(tmpXslContents.Substring(0, mtchidx));
                                        tmpXslContents = tmpXslContents.Substring(mtchidx);
                                        mtchidx = tmpXslContents.IndexOf(" ");
                                        // The tag name is the text between "<" and the first
                                        // space. For example, "<input class" gives "input".
                                        string tagname = tmpXslContents.Substring(1, mtchidx - 1);
                                        mtchidx = tmpXslContents.IndexOf(">");
                                        string openingTag = tmpXslContents.Substring(0, mtchidx + 1);
                                        // Controls marked xd:disableEditing="yes" keep their
                                        // opening tag and get no indicator.
                                        if(openingTag.IndexOf("xd:disableEditing=\"yes\"") != -1)
                                        {
                                            alist.Add(openingTag);
                                            tmpXslContents = tmpXslContents.Substring(mtchidx + 1);
                                        }
                                        else
                                        {
                                            bool has100perc = false;
                                            // Self-closing tags are opened up so that an
                                            // xsl:attribute can be placed right after the start
                                            // tag. A matching end tag is added below.
                                            bool selfClosing = openingTag.EndsWith("/>");
                                            if(selfClosing)
                                            {
                                                openingTag = openingTag.Substring(0, openingTag.Length - 2) + ">";
                                            }
                                            // A fixed 100% width is replaced with an
                                            // xsl:attribute: 95% when the bound value is empty,
                                            // 100% otherwise. This leaves room for the asterisk
                                            // indicator.
                                            if(openingTag.IndexOf("style=\"WIDTH: 100%\"") != -1)
                                            {
                                                openingTag = openingTag.Replace("style=\"WIDTH: 100%\"", "");
                                                has100perc = true;
                                            }
                                            tmpXslContents = tmpXslContents.Substring(mtchidx + 1);
                                            alist.Add(openingTag);
                                            if(has100perc)
                                            {
                                                string style = "\r\n<xsl:attribute name=\"style\">\r\n  <xsl:choose>\r\n    <xsl:when test=\"string-length(" + bindingField + ")=0\">\r\n      <xsl:text>WIDTH: 95%</xsl:text>\r\n    </xsl:when>\r\n    <xsl:otherwise>\r\n      <xsl:text>WIDTH: 100%</xsl:text>\r\n    </xsl:otherwise>\r\n  </xsl:choose>\r\n</xsl:attribute>\r\n";
                                                alist.Add(style);
                                            }
                                            if(selfClosing)
                                            {
                                                alist.Add("</" + tagname + ">");
                                            }
                                            else
                                            {
                                                // For tags that are not self-closing, the content up
                                                // to the first matching end tag after the start tag
                                                // is copied. The indicator then follows the whole
                                                // element.
                                                mtchidx = tmpXslContents.IndexOf("</" + tagname);
                                                mtchidx = tmpXslContents.IndexOf(">", mtchidx);
                                                alist.Add(tmpXslContents.Substring(0, mtchidx + 1));
                                                tmpXslContents = tmpXslContents.Substring(mtchidx + 1);
                                            }
                                            // Outputs a "*" span with class
                                            // sv-required-field-indicator, but only while the
                                            // bound value has a string length of zero.
                                            alist.Add("\r\n<xsl:if test=\"string-length(" + bindingField + ")=0\">\r\n  <span class=\"sv-required-field-indicator\"><xsl:text>*</xsl:text></span>\r\n</xsl:if>\r\n");
                                        }
                                        // Searches only the remaining text for the next control
                                        // bound to the same name.
                                        m = Regex.Match(tmpXslContents, "xd:binding=\\\"[^\"]*" + nonBlankField + "\\\"");
                                    }
                                }
                                if(tmpXslContents.Length > 0)
                                {
                                    alist.Add(tmpXslContents);
                                }
                                // Appends the untouched tail and joins all the pieces into the new
                                // stylesheet text.
                                theXslContents = string.Join("", (string[]) alist.ToArray(typeof(string)));
                            }

                            if(timer_logger.IsDebugEnabled) timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(s), "T");
                        }

                        if(logger.IsDebugEnabled) logger.Debug("XSL Contents: {0}", theXslContents);
                        

                        // Writes the final stylesheet to the same path as the wrapped-body version
                        // written earlier, replacing it, then saves the view.
                        ZenteVex.SharePoint.Impl.SVUtility.WriteFile(GetViewFilename(theMsxmlVersion, theView), theXslContents);

						theView.Update();
					}
				}
			}

			if(timer_logger.IsDebugEnabled) timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(s), "U");

            // Stops the timer started at entry, under the same IsDebugEnabled guard.
            if(timer_logger.IsDebugEnabled) SVTimerManager.Stop();

            trace_logger.Exiting();
		}
	}
}
