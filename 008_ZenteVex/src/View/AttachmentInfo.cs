namespace ZenteVex.View
{
	/// <summary>
	/// One attachment of an assignment, by file name.
	/// </summary>
	public class AttachmentInfo
	{
		private string name;

		public AttachmentInfo(string theName)
		{
			name = theName;
		}

		public string Name
		{
			get { return name; }
		}
	}
}
