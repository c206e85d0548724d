/*
 * Turns on debugging for one web application by passing a fixed set of settings and the given
 * address to the inherited ModifyWebConfig.
 */
namespace ZenteVex.Admin.Operation
{
	using System;

	/// <summary>
	/// Summary description for OperationInstallDebugImpl.
	/// </summary>
	public class OperationInstallDebugImpl : OperationDebugCommon, IOperation
	{
		private String webAppUrl;

		public OperationInstallDebugImpl(String theConfigUrl)
		{
			webAppUrl = theConfigUrl;
		}

		public void Execute()
		{
			ModifyWebConfig("true", "Off", "true", "Full", webAppUrl);
		}
	}
}
