using Microsoft.SharePoint;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// What SVUtility.GetVersionHistoryFieldsMarkup returns: the header cells of the version
	/// history table and the fields they stand for, in the same order.
	/// </summary>
	public class VersionHistoryFieldsReturn
	{
		private string markup;
		private SPField[] fields;

		public VersionHistoryFieldsReturn(string theMarkup, SPField[] theFields)
		{
			markup = theMarkup;
			fields = theFields;
		}

		public string Markup { get { return markup; } }

		public SPField[] Fields { get { return fields; } }
	}
}
