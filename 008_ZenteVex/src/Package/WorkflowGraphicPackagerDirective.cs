using System.Drawing;

namespace ZenteVex.Package
{
	/// <summary>
	/// What one workflow diagram image is drawn with: the activities to highlight and the size
	/// asked for (an empty size keeps the drawn size).
	/// </summary>
	public class WorkflowGraphicPackagerDirective
	{
		private string[] highlightedNodes;
		private Size requestedSize = Size.Empty;

		public WorkflowGraphicPackagerDirective(string[] theHighlightedNodes)
		{
			highlightedNodes = theHighlightedNodes;
		}

		public WorkflowGraphicPackagerDirective(Size theRequestedSize)
		{
			requestedSize = theRequestedSize;
		}

		public string[] HighlightedNodes
		{
			get { return highlightedNodes; }
		}

		public Size RequestedSize
		{
			get { return requestedSize; }
			set { requestedSize = value; }
		}
	}
}
