namespace ZenteVex.View
{
	/// <remarks>
	/// Provides a factory for IWorkflowFormatter instances.
	/// </remarks>
	public interface IWorkflowFormatterFactory
	{
		/// <summary>
		/// Returns a formatter for the named type.
		/// </summary>
		IWorkflowFormatter GetFormatter(string type);
	}
}
