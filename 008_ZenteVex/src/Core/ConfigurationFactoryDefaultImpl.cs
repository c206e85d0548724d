using System;
using System.Collections;
using StructureMap;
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
		public Hashtable GetHashtable() { return global.GetHashtable(); }
		public String GetPath() { return global.GetPath(); }
		public String GetInstallDirectory() { return global.GetInstallDirectory(); }
		public Boolean IsValid() { return global.IsValid(); }
		public void Invalidate() { global.Invalidate(); }
	}
}
