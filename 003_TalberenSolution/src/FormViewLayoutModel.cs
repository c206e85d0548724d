/*
 * Layout record holding a single name string, with its Id supplied by the base class it inherits
 * from.
 */
namespace Talberen.Solution
{
	public class FormViewLayoutModel: GuidIdentifiableCommon, IFormViewLayoutModel
	{
		private string infoPathName;

		public FormViewLayoutModel()
		{
		}

		public FormViewLayoutModel(string theInfoPathName) : this()
		{
			infoPathName = theInfoPathName;
		}

		public string InfoPathName
		{
			get
			{
				return infoPathName;
			}
			set
			{
				infoPathName = value;
			}
		}

	}
}
