using System;
using System.Reflection;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.SharePoint;


namespace ZenteVex.SVCore
{
	/// <summary>
	/// Converts UTC dates to a user's local time, optionally skewed by the offset between the
	/// server's and the user's SharePoint time zone.
	/// </summary>
	public class SVDateTime
	{		
		private string _siteUrl;
		private Guid _siteGuid;
		private Guid _webGuid;
		private SPRegionalSettings _regionalSettings;
		private WindowsIdentity _wi;
		
		/// <summary>
		/// Tri-state cache: -1 means not yet read from the global configuration, 1 means true and 0
		/// means false.
		/// </summary>
		private int _useUserRegionalSettings = -1;
		/// <summary>
		/// MinValue means no client offset was computed, so GetLocalizedTime applies none.
		/// </summary>
		private TimeSpan _clientOffset = TimeSpan.MinValue;

		public SVDateTime(SPUser CurrentUser)
		{
			Init(CurrentUser);
		}

		public SVDateTime(string siteUrl)
		{
			_siteUrl = siteUrl;
			
			// Captures the caller's identity so that a later lazy load can impersonate it.
			_wi = WindowsIdentity.GetCurrent();			
		}

		public SVDateTime(Guid siteGuid, Guid webGuid)
		{
			_siteGuid = siteGuid;
			_webGuid = webGuid;			

			_wi = WindowsIdentity.GetCurrent();
		}

		/// <summary>
		/// Any failure here leaves the settings null; they are then loaded lazily through
		/// RegionalSettings.
		/// </summary>
		public SVDateTime(SPWeb theWeb)
		{			
			// Try to get the regional settings and DateTime modifications from the SPUser object
			// associated with the web.
			try
			{
				Init(theWeb.CurrentUser);				
			}
			catch
			{
			}
		}

		public void Init(SPUser CurrentUser)
		{
			trace_logger.Entering();

			if (CurrentUser != null && CurrentUser.RegionalSettings != null)
			{
				logger.Info("BRANCH: Using User regional settings.");			
				_regionalSettings = CurrentUser.RegionalSettings;
			}
			else
			{
				logger.Info("BRANCH: CurrentUser regional settings are null.");
				// When CurrentUser is null, web is also null, so neither settings source is used.
				SPWeb web = CurrentUser != null ? CurrentUser.ParentWeb : null;
				if (web != null && web.RegionalSettings != null)
				{
					logger.Info("BRANCH: Using Web regional settings.");					
					_regionalSettings = web.RegionalSettings;
				}
				else
				{
					logger.Info("BRANCH: Web regional settings are null.");					
				}
			}
			if (_regionalSettings != null)
			{
				logger.Info("Regional settings LocaleId: {0}", _regionalSettings.LocaleId.ToString());

				if (UseUserRegionalSettings == true)
				{
					logger.Info("BRANCH: UseUserRegionalSettingsForDates is true.");
					// This information is in the Preferences dialog.
					// It determines if we should base are DateTime offset on the Client or Server's timezone.
					if (_regionalSettings.TimeZone != null)
					{
						logger.Info("BRANCH: Timezone set.");
						// SPRegionalSettings are based on the timezone of the client.
						// Determine the difference between the server's timezone and the client's timezone.
						// This is used to skew the DateTime information so that it appears in the correct time	
						// in the browser.
						DateTime utcTime = DateTime.UtcNow;
						DateTime client = _regionalSettings.TimeZone.UTCToLocalTime(utcTime);
						// The offset is UTC minus client time, so it is negative for zones east of
						// UTC. For UTC+2 it is -2 hours.
						_clientOffset = (utcTime - client);
					}
				}
			}
			trace_logger.Exiting();
		}

		private TimeSpan ClientOffset
		{
			get
			{
				// Reading RegionalSettings may trigger LoadRegionalSettings, which calls Init and
				// sets _clientOffset as a side effect.
				SPRegionalSettings settings = RegionalSettings;
				return _clientOffset;							
			}			
		}

		private bool UseUserRegionalSettings
		{
			get
			{				
				if (_useUserRegionalSettings.Equals(-1))
				{
					IGlobalConfiguration gc = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
					_useUserRegionalSettings = ((SVCoreUtility.IsAffirmative(gc.GetValue("UseUserRegionalSettingsForDates", "false")) ? 1 : 0));
				}
				return _useUserRegionalSettings.Equals(1);
			}			
		}

		public SPRegionalSettings RegionalSettings
		{
			get
			{
				if (_regionalSettings == null)
				{
					LoadRegionalSettings();
				}
				return _regionalSettings;
			}
		}

		private void LoadRegionalSettings()
		{
			trace_logger.Entering();
			WindowsImpersonationContext imp = null;
			try
			{
				// Impersonate only when the captured identity differs from the current thread's
				// identity.
				if (_wi != null && _wi.Name.Equals(WindowsIdentity.GetCurrent().Name) == false)
				{
					// Only try to impersonate if _wi is not the same as the current Windows identity.
					// This is to prevent setting imp when we're already operating as the correct user.
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Impersonating '{0}'", _wi.Name);
					}
					imp = _wi.Impersonate();
				}

				if (_siteUrl != null && _siteUrl.Length > 0)
				{
					// The site URL takes precedence over the GUID pair whenever it is non-empty.
					using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(_siteUrl))
					{
						Init(swp.Web.CurrentUser);
					}					
				}
				else
				{
					using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(_siteGuid, _webGuid))
					{
						Init(swp.Web.CurrentUser);
					}					
				}

			}
			catch
			{
				// Any exception is swallowed and the settings stay null.
			}
			finally
			{
				// Undo runs on every path.
				if (imp != null)
				{
					imp.Undo();
				}
			}
			trace_logger.Exiting();
		}

		public string GetLocalizedTime(DateTime UniversalTime, string DefaultResult)
		{
			trace_logger.Entering();
			string result = DefaultResult;
			// Conversion runs even for MinValue, whose result is then discarded in favour of
			// DefaultResult.
			DateTime localTime = GetLocalizedTime(UniversalTime);
			if (UniversalTime.Equals(DateTime.MinValue) == false)
			{
				result = localTime.ToString();
			}

			trace_logger.Exiting();
			return result;
		}

		public string GetLocalizedTime(DateTime UniversalTime, string DefaultResult, string DateFormatString)
		{
			trace_logger.Entering();
			string result = DefaultResult;
			DateTime localTime = GetLocalizedTime(UniversalTime);
			if (UniversalTime.Equals(DateTime.MinValue) == false)
			{
				if (DateFormatString == null || DateFormatString.Length.Equals(0))
				{
					logger.Info("BRANCH: Using ToString().");					
					result = localTime.ToString();
				}
				else
				{
					try
					{
						logger.Info("BRANCH: Using ToString({0}).", DateFormatString);
						result = localTime.ToString(DateFormatString);
					}
					catch (Exception e)
					{
						// An invalid format string leaves DefaultResult as the returned value.
						logger.Warn("Exception thrown (continuing): {0}",e.ToString());
					}
				}
			}

			trace_logger.Exiting();
			return result;
		}

		public DateTime GetLocalizedTime(DateTime UniversalTime)
		{
			trace_logger.Entering();
			DateTime result = DateTime.MinValue;
			
			if (UniversalTime.Equals(DateTime.MinValue) == false)
			{				
				logger.Info("BRANCH: Date is valid");
				// Converts to the server's local time first; when a client offset is available, the
				// client time is derived from UTC instead.
				result = UniversalTime.ToLocalTime();
				if (UseUserRegionalSettings == true)
				{
					logger.Info("BRANCH: UseUserRegionalSettings is true.");
					TimeSpan ts = ClientOffset;
					if (ts.Equals(TimeSpan.MinValue) == false)
					{
						result = UniversalTime.Subtract(ts);
						logger.Info("BRANCH: Added ClientOffset.");
					}
				}
			}
			else
			{
				logger.Info("BRANCH: Date is not valid.");
			}

			trace_logger.Exiting();
			return result;
		}
		
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

	}
}
