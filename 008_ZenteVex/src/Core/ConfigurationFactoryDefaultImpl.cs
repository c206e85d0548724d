using System;
using System.Collections;
using StructureMap;
using ZenteVex.SVConfig;
using ZenteVex.SVCore;

namespace ZenteVex.Core
{
	/// <summary>
	/// Hands out the global configuration of the context's web application, tied to the context.
	/// </summary>
	[Pluggable("ZenteVex.Core.ConfigurationFactoryDefaultImpl", "")]
	public class ConfigurationFactoryDefaultImpl : IConfigurationFactory
	{
		public IConfiguration GetConfiguration(SVConfigurationContext theConfigurationContext)
		{
			IGlobalConfiguration global = theConfigurationContext == null
				? GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration()
				: GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(theConfigurationContext);
			return new ConfigurationDefaultImpl(global, theConfigurationContext);
		}
	}

	internal class ConfigurationDefaultImpl : IConfiguration
	{
		// One SVConfiguration, and so one cache of scoped values, per global configuration.
		private static Hashtable scopedConfigurations = new Hashtable();

		private IGlobalConfiguration global;
		private SVConfigurationContext configurationContext;

		internal ConfigurationDefaultImpl(IGlobalConfiguration theGlobalConfiguration, SVConfigurationContext theConfigurationContext)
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
		public Hashtable GetHashtable() { return global.GetHashtable(); }
		public String GetPath() { return global.GetPath(); }
		public String GetInstallDirectory() { return global.GetInstallDirectory(); }
		public Boolean IsValid() { return global.IsValid(); }
		public void Invalidate() { global.Invalidate(); }
	}
}
