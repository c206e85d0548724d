/*
 * Produces workflow data as XML strings for a WFContext, and each call takes an element prefix and
 * namespace URI for the output. GetXml selects by process id, or by reference id plus one return
 * type. GetProcessDataXml takes an array of return types, with zero, one or two reference ids.
 * GetProcessStateXml works from a process definition and a process object instead. The enum below
 * names the kinds a caller can request.
 */
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

namespace ZenteVex.Model
{
	/// <summary>
	/// Summary description for IWorkflowXmlDataSource.
	/// </summary>
	public interface IWorkflowXmlDataSource
	{
		string GetXml(
			WFContext theContext, 
			long theProcessId, 
			string thePrefix, 
			string theNamespaceUri,
			SVDateTime svDT);

		string GetXml(
			WFContext theContext, 
			string theReferenceId,
			string thePrefix,
			string theNamespaceUri,
			WorkflowXmlDataSourceReturnType theType,
			SVDateTime svDT);

		string GetProcessDataXml(
			WFContext theContext, 
			string theReferenceId,
			string thePrefix, 
			string theNamespaceUri,
			WorkflowXmlDataSourceReturnType[] theTypes,
			SVDateTime svDT);

		string GetProcessDataXml(
			WFContext theContext, 
			string theReferenceId,
			string theReferenceId2,
			string thePrefix, 
			string theNamespaceUri,
			WorkflowXmlDataSourceReturnType[] theTypes,
			SVDateTime svDT);

		string GetProcessDataXml(
			WFContext theContext, 
			string thePrefix, 
			string theNamespaceUri,
			WorkflowXmlDataSourceReturnType[] theTypes,
			SVDateTime svDT);

		string GetProcessStateXml(
			WFContext theContext, 
			WFProcessDef theProcessDef, 
			WFProcess theProcess,
			string thePrefix, 
			string theNamespaceUri);
	}

	public enum WorkflowXmlDataSourceReturnType : short
	{
		Undefined = 0,
		Draft = 1,
		Running = 2,
		Completed = 3,
		Cancelled = 4,
		Approved = 5,
		Rejected = 6,
		/// <summary>
		/// 32767 is short.MaxValue. Every name after this one shares that value, so casts and
		/// comparisons cannot tell asForm, ProcessXml, CommentXml and the rest apart from All or
		/// from each other, and no two of them can be case labels in one switch.
		/// </summary>
		All = 32767,
		// The XML kinds that the print, copy and archive jobs ask for: GetXml returns them all
		// only under All, so each names All.
		asForm = All,
		ProcessXml = All,
		ActivityXml = All,
		TransitionXml = All,
		SiteReferenceXml = All,
		SiteVariableXml = All,
		CommentXml = All,
		FormData = All,
		DataFields = All,
		Process = All,
		ProcessHistory = All,
		ProcessAttachments = All,
		ProcessUserData = All
	}
}
