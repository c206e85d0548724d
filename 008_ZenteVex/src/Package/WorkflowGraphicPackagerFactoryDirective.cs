/*
 * Set of options for creating a workflow graphic packager: binding, highlight and history flags,
 * graphic type, requested size and graphic URL. All of them are fixed by the constructor and
 * exposed only through getters, so the directive cannot change after creation. ToString joins
 * every field into one line for logging.
 */
using System;
using System.Drawing;

namespace ZenteVex.Package
{
	/// <summary>
	/// Summary description for WorkflowGraphicPackagerFactoryDirective.
	/// </summary>
	public class WorkflowGraphicPackagerFactoryDirective
	{
		private string binding;
		private bool highlightActiveTask;
		private bool showHistoryInTooltips;
		private bool showHistoryInLightBox;
		private int graphicType;
		private Size requestedSize;
		private string graphicUrl;

		public WorkflowGraphicPackagerFactoryDirective(string theBinding, 
			bool theHighlightActiveTask, 
			bool theShowHistoryInTooltips, 
			bool theShowHistoryInLightBox,
			int theGraphicType, 
			Size theRequestedSize,
			string theGraphicUrl)
		{
			binding = theBinding;
			highlightActiveTask = theHighlightActiveTask;
			showHistoryInTooltips = theShowHistoryInTooltips;
			showHistoryInLightBox = theShowHistoryInLightBox;
			graphicType = theGraphicType;
			requestedSize = theRequestedSize;
			graphicUrl = theGraphicUrl;
		}

		/// <summary>
		/// Size is formatted by its own ToString, and a null binding or URL shows as empty because
		/// string concatenation treats null as an empty string.
		/// </summary>
		public override string ToString()
		{
			return "Binding: " + binding +
				", Highlight Active Task: " + highlightActiveTask +
				", Show History In Tooltips: " + showHistoryInTooltips +
				", Show History In LightBox: " + showHistoryInLightBox +
				", Graphic Type: " + graphicType +
				", Requested Size: " + requestedSize +
				", Graphic URL: " + graphicUrl;
		}

		public string Binding
		{
			get { return binding; }
		}

		public bool HighlightActiveTask
		{
			get { return highlightActiveTask; }
		}

		public bool ShowHistoryInTooltips
		{
			get { return showHistoryInTooltips; }
		}

		public bool ShowHistoryInLightBox
		{
			get { return showHistoryInLightBox; }
		}

		public int GraphicType
		{
			get { return graphicType; }
		}

		public Size RequestedSize
		{
			get { return requestedSize; }
		}

		public string GraphicUrl
		{
			get { return graphicUrl; }
		}
	}
}
