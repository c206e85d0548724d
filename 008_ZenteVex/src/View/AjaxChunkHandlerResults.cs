namespace ZenteVex.View
{
	/// <summary>
	/// Used to return info from the Ajax POST upload processing and stored
	/// in the blob cache.
	/// </summary>
	public class AjaxChunkHandlerResults
	{
		private DirectiveType directive;
		private string output;

		public AjaxChunkHandlerResults(DirectiveType theDirective, string theOutput)
		{
			directive = theDirective;
			output = theOutput;
		}

		public DirectiveType Directive
		{
			get { return directive; }
			set { directive = value; }
		}

		public string Output
		{
			get { return output; }
			set { output = value; }
		}

		/// <summary>
		/// Gives both fields in a readable form for logging.
		/// </summary>
		public override string ToString()
		{
			return string.Format("AjaxChunkHandlerResults: Directive: {0}, Output: {1}", directive, output);
		}
	}
}
