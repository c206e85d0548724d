/*
 * Describes one form: its identity, location and template, the markup and XML it produces, and
 * per-view script fragments and display flags. Most per-view queries take a view name and return a
 * string. A caller therefore picks a view first, for example from GetDefaultViewName or
 * GetViewCollection, and then asks for each piece. GetMarkup and UpdateXml each come in two
 * overloads. In each pair, the fuller overload also takes a transaction context and a key-value
 * pair collection.
 */
using System;
using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using System.Collections;
using ZenteVex.WorkFlow;
using System.Xml;
using Microsoft.SharePoint;

namespace ZenteVex.Form
{	
	public interface IForm
	{
        FormIdentifier GetFormIdentifier();

		// Methods
		string GetName();

		string GetDirectory();

		string GetServerRelativeUrl();

		string GetTemplateFile();

		/// <summary>
		/// This is the fuller overload: it adds a transaction context and key-value pairs to the
		/// other overload's parameters. The parent process id is a long, and three flags choose
		/// external data sources, copying and resubmission.
		/// </summary>
		FormGetMarkupReturn GetMarkup( SVTransactionContext theTransactionContext, string theFormReferenceId, string theReferenceId, string theLibraryName, string theAssignmentId, string theWebUrl, string theViewName, long theParentProcessId, string theFormUpdateType, string theFormMsxmlType, string theInternalDateFormat, bool includeExternalDataSources, bool copyForm, bool resubmit, SVConfigurationContext theConfigurationContext, IKeyValuePairCollection theKeyValuePairs );
       
        FormGetMarkupReturn GetMarkup(string theFormReferenceId, string theReferenceId, string theLibraryName, string theAssignmentId, string theWebUrl, string theViewName, long theParentProcessId, string theFormUpdateType, string theFormMsxmlType, string theInternalDateFormat, bool includeExternalDataSources, bool copyForm, bool resubmit, SVConfigurationContext theConfigurationContext);

		/// <summary>
		/// Attachment XML is looked up by reference id and web URL rather than by view name.
		/// </summary>
		string GetAttachmentXml( string theReferenceId, string theWebUrl );
        
		string GetDefaultViewName();
		
		FormElementInfo[] GetFormElementInfos();
		
		FormViewCollection GetViewCollection();

		/// <summary>
		/// Takes the form XML as a string and returns a string. The assignment id here is a long
		/// while the user id is an int, so callers holding other types must convert.
		/// </summary>
		string UpdateXml(SVTransactionContext theTransactionContext, string theSiteUrl, string theXml, string theFormReferenceId, string theReferenceId, string theUserName, string theLoginName, string theEmail, int theUserId, string theViewName, long theParentProcessId, bool processAutoRunLookups, bool isBeginning, bool includeExternalDataSources, long theAssignmentId, SVConfigurationContext theConfigurationContext, IKeyValuePairCollection theKeys);
       
		/// <summary>
		/// Same parameters as the fuller overload, without the transaction context and key
		/// collection.
		/// </summary>
		string UpdateXml(string theSiteUrl, string theXml, string theFormReferenceId, string theReferenceId, string theUserName, string theLoginName, string theEmail, int theUserId, string theViewName, long theParentProcessId, bool processAutoRunLookups, bool isBeginning, bool includeExternalDataSources, long theAssignmentId, SVConfigurationContext theConfigurationContext);

		/// <summary>
		/// Receives an already loaded XmlDocument and its namespace manager rather than an XML
		/// string, together with the web, workflow context and process.
		/// </summary>
		bool UpdateAssignmentControls(SPWeb theWeb, WFContext theContext, WFProcess theProcess, XmlDocument theXmlDocument, XmlNamespaceManager theNamespaceManager);

		string GetFormXml( string theNewXml );

		/// <summary>
		/// Each getter from here through GetActions takes only a view name and returns a string, so
		/// results are asked for per view.
		/// </summary>
		string GetRepeatingSections(string theViewName);

		string GetCalculatedFields(string theViewName);

		string GetCustomValidations(string theViewName);

		string GetDependentFields( string theViewName );

		string GetFieldChangeLookups(string theViewName);

		String GetFieldChangeTalberenWebServices(string theViewName);

        /// <summary>
        /// Unlike the name-only getters, this method and the next also need site and web Guids, a
        /// reference id and both contexts.
        /// </summary>
        string GetPasswordXPathsJavascript(string theViewName, Guid theSiteId, Guid theWebId, string theReferenceId, SVTransactionContext theTransactionContext, SVConfigurationContext theConfigurationContext);
        
		string GetSensitiveDataErasersJavaScript(string theViewName, Guid theSiteId, Guid theWebId, string theReferenceId, SVTransactionContext theTransactionContext, SVConfigurationContext theConfigurationContext);
        
		string GetFileUploadRequiredMap(string theViewName, SVTransactionContext theTransactionContext, SVConfigurationContext theConfigurationContext);

		string GetHistoryControls(string theViewName);

		string GetFieldChangeQueries(string theViewName);

		string GetFieldChangePools(string theViewName);

		string GetFormValidations(string theViewName);

		string GetAttachmentValidations(string theViewName);

		string GetActions(string theViewName);

		string GetFormName(string theXml, string theViewName);

		string GetFormDescription(string theXml, string theViewName);

		/// <summary>
		/// The four IsShow flags are each asked for per view name.
		/// </summary>
		bool IsShowComments(string theViewName);

		bool IsShowAssignments(string theViewName);

		bool IsShowProcesses(string theViewName);

		bool IsShowAttachments(string theViewName);

		FormZombie GetFormZombie(string theViewName);

		FormMaster GetFormMaster();

		int GetVersion();

		FormDataObjectCollection GetDataObjects();

		/// <summary>
		/// Needs a view name as well as a field name to find the data object.
		/// </summary>
		IFormDataObject GetDataObjectByFieldName(string theViewName, string theFieldName);

		IList GetUpdatedXPaths();

		/// <summary>
		/// Takes about two dozen inputs. theCurrentIndex is passed by ref, so the callee can change
		/// it and the caller sees the new value after the call. theCache is a Hashtable supplied by
		/// the caller, and the result is a string array.
		/// </summary>
		string[] GetPerformerDefMarkup(SVTransactionContext theTransactionContext, string thePerformerName, object[] thePerformers, WFProcessDef theProcessDef, Guid theSiteId, Guid theWebId, string theCurrentUserName, string theReferenceId, string theFormXml, bool theAllowNone, bool theDeferLoading, bool theReassignSwimLane, int theDisplayType, int theSwimlaneBehavior, bool theComplete, IList theActorInfos, WFProcess theProcess, WFAssignment theAssignment, string theCurrentSwimLane, string theControlSwimLane, string theBinding, ref int theCurrentIndex, Hashtable theCache, SVDateTime svDT, WFContext theContext);
	}
}
