namespace ZenteVex.Package
{
	/// <summary>
	/// Graphic types of a workflow graphic request.
	/// </summary>
	public class GraphicalReportDirective
	{
		/// <summary>
		/// The diagram is shown inline rather than behind a popup link.
		/// </summary>
		public const int NoGraphic = 0;
	}
}
