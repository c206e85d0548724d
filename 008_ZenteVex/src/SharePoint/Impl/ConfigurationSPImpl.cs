using System;
using System.Collections;
using ZenteVex.Core;
using ZenteVex.SVConfig;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// The configuration of a web application, seen from one configuration context. Scoped values
	/// are looked up from the list up through the webs to the global settings.
	/// </summary>
	public class ConfigurationSPImpl : IConfiguration
	{
		// One SVConfiguration, and so one cache of scoped values, per global configuration.
		private static Hashtable scopedConfigurations = new Hashtable();

		private IGlobalConfiguration global;
		private SVConfigurationContext configurationContext;

		/// <summary>
		/// The global configuration, with no context.
		/// </summary>
		public ConfigurationSPImpl() : this(GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(), null)
		{
		}

		public ConfigurationSPImpl(IGlobalConfiguration theGlobalConfiguration, SVConfigurationContext theConfigurationContext)
		{
			global = theGlobalConfiguration;
			configurationContext = theConfigurationContext;
		}

		public SVConfigurationContext GetConfigurationContext() { return configurationContext; }
		public string GetPValue(String theKey) { return global.GetPValue(theKey); }
		public string GetValue(String theKey) { return global.GetValue(theKey); }
		public string GetValue(String theKey, String theDefault) { return global.GetValue(theKey, theDefault); }

		public string GetValue(string theKey, string theDefault, string theSiteGuid, string theWebGuid, string theListGuid)
		{
			SVConfiguration scoped;
			lock (scopedConfigurations)
			{
				scoped = (SVConfiguration)scopedConfigurations[global];
				if (scoped == null)
				{
					scoped = new SVConfiguration(global);
					scopedConfigurations[global] = scoped;
				}
			}
			string value = scoped.getAttribute(theKey, theSiteGuid, theWebGuid, theListGuid);
			return value == null || value.Length == 0 ? theDefault : value;
		}

		public string GetValue(string theKey, string theDefault, Guid theSiteGuid, Guid theWebGuid, Guid theListGuid)
		{
			return GetValue(theKey, theDefault, theSiteGuid.ToString(), theWebGuid.ToString(), theListGuid == Guid.Empty ? null : theListGuid.ToString());
		}

		public Hashtable GetHashtable() { return global.GetHashtable(); }
		public String GetPath() { return global.GetPath(); }
		public String GetInstallDirectory() { return global.GetInstallDirectory(); }
		public Boolean IsValid() { return global.IsValid(); }
		public void Invalidate() { global.Invalidate(); }
	}
}
