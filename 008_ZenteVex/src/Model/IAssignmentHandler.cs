/*
 * Processes one assignment and exposes a read-only reference id string.
 */
using ZenteVex.WorkFlow;
using Microsoft.SharePoint;
using System.Security;



namespace ZenteVex.Model
{
	public interface IAssignmentHandler
	{
		void ProcessAssignment();

        string ReferenceId
        {
            get;
        }
	}
}
