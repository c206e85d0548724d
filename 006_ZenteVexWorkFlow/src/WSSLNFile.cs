namespace ZenteVex.WorkFlow
{
	#region WSSLNFile
	/// <summary>
	/// class that represents a .sln File for a WorkflowSolutionMaker. 
	///
	/// This class stores the file's name and the contents as a byte array.
	/// </summary>
	public class WSSLNFile
	{
		/// <summary>
		/// The array is held as passed in, and SolutionBytes hands back that same array, so changes
		/// made by either side are seen by both.
		/// </summary>
		private byte [] arrSolutionBytes;
		private string strSolutionName = string.Empty;
		/// <summary>
		/// A constructor that allows you to manually create a WSSLNFile object.
		/// </summary>
		/// <param name="pstrSolutioName">The name of the SLN File</param>
		/// <param name="parrSolutionBytes">A byte array containing the sln file</param>
		public WSSLNFile(string pstrSolutioName,byte[] parrSolutionBytes)
		{
			this.strSolutionName = pstrSolutioName;
			this.arrSolutionBytes = parrSolutionBytes;
		}
		public string SolutionName
		{
			get
			{
				return this.strSolutionName;
			}
		}
		public byte[] SolutionBytes
		{
			get
			{
				return this.arrSolutionBytes;
			}
		}
	}
	#endregion
}
