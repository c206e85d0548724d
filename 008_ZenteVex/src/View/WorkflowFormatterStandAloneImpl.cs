namespace ZenteVex.View
{
	/// <summary>
	/// The history tables for pages of their own, outside SharePoint's styles.
	/// </summary>
	public class WorkflowFormatterStandAloneImpl : WorkflowFormatterSPImpl
	{
		protected override string CssClass
		{
			get { return "sv-text"; }
		}
	}
}
