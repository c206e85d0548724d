/*
 * Reads and writes workflow variables, each accessor optionally scoped by a reference id, and
 * answers queries on activity approval state, vote counts, swimlane roles and participants.
 */
using ZenteVex.WorkFlow.Eval;

namespace ZenteVex.WorkFlow
{
	public interface IWFVariables
	{

        object getVariable(string varName);

        object getVariable(string referenceID, string varName);

        object GetNativeVariable(string varName);

        object GetNativeVariable(string referenceID, string varName);

        /// <summary>
        /// Returns an array of objects for one name, unlike getVariable's single object.
        /// </summary>
        object[] getVariables(string varName);

        void setVariable(string varName, object val);

        void setVariable(string referenceID, string varName, object val);

        bool isApproved(string activityname);

        bool isAutoApproved(string activityname);

        bool isExplicitlyApproved(string activityname);

        bool isRejected(string activityName);

        /// <summary>
        /// Role checks take a process id and swimlane as well as the role name.
        /// </summary>
        bool inRole(long procId, string swimLane, string roleName);

        bool IsAssignmentValid(long theProcessId, string theSwimLane);

        string SwimlaneParticipants(long theProcessId, string theSwimlane);

		int getApprovedVotes(string activityName);

        int getRejectedVotes(string activityName);
		
		/// <summary>
		/// Returns another object of this same interface type.
		/// </summary>
		IWFVariables getSubVariableInt();
	}
}
