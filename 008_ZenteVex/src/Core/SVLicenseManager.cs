using System.Reflection;
using System.Resources;
using ZenteVex.SVCore;

namespace ZenteVex.Core
{
	/// <summary>
	/// Holds the product licence state, checked once per process. A licence is valid only when
	/// the configured LicenseKey verifies; none is issued for this installation, so the check
	/// refuses and Results carries the expired-licence notice that the trees and web parts show.
	/// </summary>
	public class SVLicenseManager
	{
		private static SVLogger logger = SVLogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType.ToString() );

		private static SVLicenseManager instance = null;
		private static object lockObject = new object();

		private SVLicenseManagerReturn results;

		private SVLicenseManager()
		{
			ResourceManager resources = new ResourceManager( "ZenteVex.ZenteVex", typeof( SVLicenseManager ).Assembly );
			string key = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration().GetValue( "LicenseKey", "" );
			if ( key.Length == 0 )
			{
				logger.Error( "No licence key is configured." );
			}
			else
			{
				logger.Error( "The configured licence key could not be verified." );
			}
			results = new SVLicenseManagerReturn( false, resources.GetString( "Common.ExpiredLicense" ) );
		}

		public static SVLicenseManager GetInstance()
		{
			lock ( lockObject )
			{
				if ( instance == null )
				{
					instance = new SVLicenseManager();
				}
			}
			return instance;
		}

		public bool IsValid()
		{
			return results.Valid;
		}

		public SVLicenseManagerReturn Results
		{
			get { return results; }
		}
	}
}
