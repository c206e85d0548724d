using System;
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

		/// <summary>
		/// The value set for the list, else for the web or one of its parents, else the global
		/// one, else theDefault.
		/// </summary>
		string GetValue(string theKey, string theDefault, string theSiteGuid, string theWebGuid, string theListGuid);

		string GetValue(string theKey, string theDefault, Guid theSiteGuid, Guid theWebGuid, Guid theListGuid);
	}
}
