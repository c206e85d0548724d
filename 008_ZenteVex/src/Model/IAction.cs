using System.Security;
using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Core.DataAccessLayer.Client;
using ZenteVex.WorkFlow;
using ZenteVex.Config;
using ZenteVex.SharePoint;
using ZenteVex.Core.Xml;
using Microsoft.SharePoint;
using System.Web;
using ZenteVex.Provider;
using ZenteVex.SVCore;

namespace ZenteVex.Model
{
	/// <summary>
	/// A unit of work run through execute with no arguments or result.
	/// </summary>
	public interface IAction
	{
		// Methods
		void execute();
	}
}
