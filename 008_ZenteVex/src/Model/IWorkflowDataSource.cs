/*
 * Queries workflow assignments and processes and returns them as wrapped row collections. It also
 * offers single-row lookups, performer definitions, designs, and last-version or last-process data
 * for a reference id. Most methods take either an SVConfigurationContext or a WFContext, and many
 * also take a SharePoint web. Sorting and filtering use a WorkflowConstants column, an order
 * direction and an IWorkflowFilter. ApplyCriteria applies the same three to a collection already
 * fetched, and Wrap and WrapAssignments turn a plain IList into the collection types.
 */
using System;
using System.Collections;
using ZenteVex.WorkFlow;
using ZenteVex.SVCore;
using Microsoft.SharePoint;

namespace ZenteVex.Model
{
	public interface IWorkflowDataSource
	{
        /// <summary>
        /// Has no actor argument; the next overload adds an actor string before the same sort and
        /// filter arguments.
        /// </summary>
        IWorkflowAssignmentDataRowCollection QueryAssignments(WorkflowConstants.Column theOrderBy, WorkflowConstants.OrderDirection theOrderDirection, IWorkflowFilter theFilter, SVConfigurationContext theConfigurationContext);

		IWorkflowAssignmentDataRowCollection QueryAssignments(string theActor, WorkflowConstants.Column theOrderBy, WorkflowConstants.OrderDirection theOrderDirection, IWorkflowFilter theFilter, SVConfigurationContext theConfigurationContext);

		/// <summary>
		/// Takes clauses as a raw string instead of a typed column, direction and filter.
		/// </summary>
		IWorkflowAssignmentDataRowCollection QueryAssignments(string theClauses, SVConfigurationContext theConfigurationContext);

		/// <summary>
		/// Fetches specific assignments by an IList of ids within a given web.
		/// </summary>
		IWorkflowAssignmentDataRowCollection QueryAssignments(IList theAssignmentIds, SPWeb theWeb, SVConfigurationContext theConfigurationContext);

        /// <summary>
        /// The second overload of QueryProcessAssignments adds a list Guid after the same
        /// arguments.
        /// </summary>
        IWorkflowAssignmentDataRowCollection QueryProcessAssignments(long theProcessId, WorkflowConstants.Column theOrderBy, WorkflowConstants.OrderDirection theOrderDirection, IWorkflowFilter theFilter, SVConfigurationContext theConfigurationContext);
        IWorkflowAssignmentDataRowCollection QueryProcessAssignments(long theProcessId, WorkflowConstants.Column theOrderBy, WorkflowConstants.OrderDirection theOrderDirection, IWorkflowFilter theFilter, SVConfigurationContext theConfigurationContext, Guid theListId);

        /// <summary>
        /// QueryProcesses comes in a WFContext form and a configuration-context form. Each form has
        /// a sort-and-filter variant and a variant that takes an IList of process ids.
        /// </summary>
        IWorkflowProcessDataRowCollection QueryProcesses(WFContext theContext, SPWeb theWeb, WorkflowConstants.Column theOrderBy, WorkflowConstants.OrderDirection theOrderDirection, IWorkflowFilter theFilter);

        IWorkflowProcessDataRowCollection QueryProcesses(WFContext theContext, SPWeb theWeb, IList theProcessIds);

        IWorkflowProcessDataRowCollection QueryProcesses(SPWeb theWeb, WorkflowConstants.Column theOrderBy, WorkflowConstants.OrderDirection theOrderDirection, IWorkflowFilter theFilter, SVConfigurationContext theConfigurationContext);

		IWorkflowProcessDataRowCollection QueryProcesses(SPWeb theWeb, IList theProcessIds, SVConfigurationContext theConfigurationContext);

		IWorkflowProcessDataRowCollection ApplyCriteria(IWorkflowProcessDataRowCollection theRowCollection, WorkflowConstants.Column theOrderBy, WorkflowConstants.OrderDirection theOrderDirection, IWorkflowFilter theFilter);

		IWorkflowProcessDataRowCollection Wrap(IList theList);

		IWorkflowAssignmentDataRowCollection WrapAssignments(IList theList);

		IWorkflowAssignmentDataRow QueryAssignment(long theAssignmentId, SPWeb theWeb, SVConfigurationContext theConfigurationContext);

		/// <summary>
		/// theAssignmentTag is an int, theProcessId a long and isOpen a bool; the result is an
		/// untyped IList.
		/// </summary>
		IList QueryAssignmentActors(WFContext theContext, int theAssignmentTag, long theProcessId, bool isOpen);

		IList QueryAssignmentActors(int theAssignmentTag, long theProcessId, bool isOpen, SVConfigurationContext theConfigurationContext);

		IWorkflowProcessDataRow QueryProcess(SPWeb theWeb, long theProcessId, SVConfigurationContext theConfigurationContext);

		IWorkflowProcessDataRow QueryProcess(WFContext theContext, SPWeb theWeb, long theProcessId);

		IWorkflowProcessPerformerDefDataRowCollection QueryProcessPerformerDef(WFProcessState theState, string theLookupKey, string thePerformerDefName, SVConfigurationContext theConfigurationContext);

		string GetDesign(string theContext, long theProcessId, SVConfigurationContext theConfigurationContext);

		/// <summary>
		/// Both version getters return an int for a reference id.
		/// </summary>
		int GetLastApprovedVersion(string theReferenceId, SVConfigurationContext theConfigurationContext);

		int GetLastRejectedVersion(string theReferenceId, SVConfigurationContext theConfigurationContext);

		/// <summary>
		/// theStatus is an int, while the status enums in this namespace are short-backed, so
		/// passing one needs a cast.
		/// </summary>
		IWorkflowProcessDataRow GetLastProcess(string theReferenceId, int theStatus, SVConfigurationContext theConfigurationContext);

		/// <summary>
		/// The three GetLastProcessId overloads each resolve a reference id to a long process id
		/// and differ only in which contexts they take.
		/// </summary>
		long GetLastProcessId(string theReferenceId, SVConfigurationContext theConfigurationContext);
        long GetLastProcessId(WFContext theContext, string theReferenceId);

		long GetLastProcessId(SVTransactionContext theTransactionContext, string theReferenceId, SVConfigurationContext theConfigurationContext);

		/// <summary>
		/// Returns an array of longs rather than a single id.
		/// </summary>
		long[] GetLastProcessData(string theReferenceId, SVConfigurationContext theConfigurationContext);
	}
}
