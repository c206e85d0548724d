/*
 * Carries a piece of generated HTML together with its JavaScript, plus an optional list and a
 * challenge flag, all readable and settable through properties; GetAll joins the two text parts
 * for output.
 */
using System.Collections;

namespace ZenteVex.Core
{
	public class MarkupInfo
	{
		private string html;
		private string javascript;
		private IList list;
		private bool challenge;

		/// <summary>
		/// Only this constructor sets both text parts to empty strings; the others keep whatever
		/// they are given and leave the list null or the flag false unless those are passed.
		/// </summary>
		public MarkupInfo()
		{
			html = "";
			javascript = "";
		}

		public MarkupInfo(string theHtml, string theJavascript)
		{
			html = theHtml;
			javascript = theJavascript;
		}

		public MarkupInfo( string theHtml, string theJavascript, bool theChallenge )
		{
			html = theHtml;
			javascript = theJavascript;
			challenge = theChallenge;
		}

		public MarkupInfo(string theHtml, string theJavascript, IList theList)
		{
			html = theHtml;
			javascript = theJavascript;
			list = theList;
		}

		public string Html
		{
			get
			{
				return html;
			}
			set
			{
				html = value;
			}
		}

		public string Javascript
		{
			get
			{
				return javascript;
			}
			set
			{
				javascript = value;
			}
		}

		public IList List
		{
			get
			{
				return list;
			}
			set
			{
				list = value;
			}
		}

		public bool Challenge
		{
			get
			{
				return challenge;
			}
			set
			{
				challenge = value;
			}
		}

		/// <summary>
		/// Html "&lt;b/&gt;" with Javascript "f();" gives "&lt;b/&gt;", a CRLF, then "f();"; a null
		/// part adds nothing, since string concatenation treats null as empty.
		/// </summary>
		public string GetAll()
		{
			return html + "\r\n" + javascript;
		}
	}
}
