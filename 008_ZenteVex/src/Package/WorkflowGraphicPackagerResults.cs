/*
 * Carries the HTML and JavaScript produced for a workflow graphic, both read-only after
 * construction.
 */
using System;

namespace ZenteVex.Package
{
	public class WorkflowGraphicPackagerResults : IDisposable
	{
		private string html;
		private string javascript;

		public WorkflowGraphicPackagerResults(string theHtml, string theJavascript)
		{
			html = theHtml;
			javascript = theJavascript;
		}

		public override string ToString()
		{
			return "HTML: " + html + ", Javascript: " + javascript;
		}

		public string Html
		{
			get { return html; }
		}

		public string Javascript
		{
			get { return javascript; }
		}
		
		#region IDisposable Members

		/// <summary>
		/// Holds no resources, so Dispose has nothing to release; implementing IDisposable lets
		/// callers still place results in a using block.
		/// </summary>
		public void Dispose()
		{
		}

		#endregion
	}
}
