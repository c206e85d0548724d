using ZenteVex.SVCore;

namespace ZenteVex.Core
{
	public interface IConfigurationFactory
	{
		/// <summary>
		/// A null context gives the global configuration.
		/// </summary>
		IConfiguration GetConfiguration(SVConfigurationContext theConfigurationContext);
	}
}
