using ZenteVex.SVCore;

namespace ZenteVex.Core
{
	/// <summary>
	/// The configuration seen from one site and web: the global settings plus the context they were
	/// read for.
	/// </summary>
	public interface IConfiguration : IGlobalConfiguration
	{
		SVConfigurationContext GetConfigurationContext();
	}
}
