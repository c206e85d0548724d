/*
 * Command contract whose execute method takes no arguments and returns nothing.
 */
using System.Security;
using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint;
using Microsoft.SharePoint;
using System.Web;
using ZenteVex.SVCore;

namespace ZenteVex.Model
{
	public interface IAction
	{
		// Methods
		void execute();
	}
}
