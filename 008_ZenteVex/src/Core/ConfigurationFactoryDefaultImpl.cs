using StructureMap;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace ZenteVex.Core
{
	/// <summary>
	/// Hands out the configuration of the context's web application, tied to the context.
	/// </summary>
	[Pluggable("ZenteVex.Core.ConfigurationFactoryDefaultImpl", "")]
	public class ConfigurationFactoryDefaultImpl : IConfigurationFactory
	{
		public IConfiguration GetConfiguration(SVConfigurationContext theConfigurationContext)
		{
			IGlobalConfiguration global = theConfigurationContext == null
				? GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration()
				: GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(theConfigurationContext);
			return new ConfigurationSPImpl(global, theConfigurationContext);
		}
	}
}
