namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// How one field, named by its display name, shows on a SharePoint field form.
	/// </summary>
	public class SharePointFieldFormDirective
	{
		private SharePointFieldFormDirectiveType type;
		private string name;

		public SharePointFieldFormDirective(SharePointFieldFormDirectiveType theType, string theName)
		{
			type = theType;
			name = theName;
		}

		public SharePointFieldFormDirectiveType Type { get { return type; } }

		public string Name { get { return name; } }
	}
}
