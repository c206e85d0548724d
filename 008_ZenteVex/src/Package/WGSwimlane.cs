/*
 * Plain data holder for a swimlane: a name, a description, and a vertical band given by Top and
 * Height. The values are set either through the four-argument constructor or afterwards through
 * the properties, with no checks on either path.
 */
namespace ZenteVex.Package
{
	/// <summary>
	/// Summary description for WGSwimlane.
	/// </summary>
	public class WGSwimlane
	{
		private string name;
		private string description;
		private int top;
		private int height;

		public WGSwimlane()
		{
		}

		public WGSwimlane(string theName, string theDescription, int theTop, int theHeight)
		{
			name = theName;
			description = theDescription;
			top = theTop;
			height = theHeight;
		}
		
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public string Description
		{
			get { return description; }
			set { description = value; }
		}

		public int Top
		{
			get { return top; }
			set { top = value; }
		}

		public int Height
		{
			get { return height; }
			set { height = value; }
		}
	}
}
