/*
 * Receives one of three workflow outcomes, approved, rejected or completed; each call is given the
 * workflow context and the process.
 */
using ZenteVex.SharePoint;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint.Impl;
using System.Security;
using ZenteVex.SVCore;


namespace ZenteVex.Model
{
	public interface IEventHandler
	{
        void ProcessApproved(WFContext theContext, WFProcess theProcess);
        void ProcessRejected(WFContext theContext, WFProcess theProcess);
        void ProcessCompleted(WFContext theContext, WFProcess theProcess);
	}
}
