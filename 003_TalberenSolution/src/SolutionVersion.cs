using System;
namespace Talberen.Solution
{
	/// <summary>
	/// Summary description for Version.
	/// </summary>
	public class SolutionVersion
	{

		/// <summary>
		/// The three numeric parts and the version string are stored separately; ToString returns
		/// only the string.
		/// </summary>
		private int majorVersion;
		private int minorVersion;
		private int build;
		string version;

		public SolutionVersion(int theMajorVersion,int theMinorVersion,int theBuild)
		{
			this.majorVersion = theMajorVersion;
			this.minorVersion = theMinorVersion;
			this.build = theBuild;
			// The string is built from the arguments, so (1, 2, 30) gives "1.2.30".
			this.version = theMajorVersion+"."+theMinorVersion+"."+theBuild;
		}

		/// <summary>
		/// This constructor expects the version number in the following format: 
		/// majorVersion.minorVersion.buildVersion
		/// Exception will be thrown otherwise.
		/// </summary>
		public SolutionVersion(string theVersion)
		{
			string[] strArr = theVersion.Split('.');
			this.version = theVersion;
			try
			{
				this.majorVersion = int.Parse(strArr[0]);
				this.minorVersion = int.Parse(strArr[1]);
				this.build = int.Parse(strArr[2]);
			}
			catch (System.Exception e)
			{
				throw e;
			}
		}


		/// <summary>
		/// This constructor leaves every field at its default, so the version string is null.
		/// </summary>
		public SolutionVersion()
		{
		}


		/*******************************************************************/
		// Methods and Properties available for SAPTalberenSolutionVersion
		/*******************************************************************/
		
		public override string ToString()
		{
			return version;
		}

		/// <summary>
		/// MajorVersion Property. 
		/// </summary>
		public int MajorVersion
		{
			set
			{
				this.majorVersion = value;
			}
			get
			{
				return this.majorVersion;
			}
		}


		/// <summary>
		/// MinorVersion Property
		/// </summary>
		public int MinorVersion
		{
			set
			{
				this.minorVersion = value;
			}
			get
			{
				return this.minorVersion;
			}
		}

		/// <summary>
		/// Build Property
		/// </summary>
		public int Build
		{
			set
			{
				build = value;
			}
			get
			{
				return build;
			}
		}
	}
}
