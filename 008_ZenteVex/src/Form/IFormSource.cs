/*
 * Lists forms as an untyped IList and resolves a single IForm by identifier or by name.
 */
using System.Collections;
using ZenteVex.WorkFlow;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using Microsoft.SharePoint;

namespace ZenteVex.Form
{
	public interface IFormSource
	{
		IList GetForms();
        /// <summary>
        /// The GetForm overloads differ in which context they take: transaction plus configuration,
        /// transaction plus workflow, configuration only, or workflow only. Three of them take a
        /// flag about checking processes, and one looks the form up by name.
        /// </summary>
        IForm GetForm(SVTransactionContext theTransactionContext, SVConfigurationContext theConfigurationContext, FormIdentifier theFormId);
        IForm GetForm(SVTransactionContext theTransactionContext, WFContext theContext, FormIdentifier theFormId, bool theCheckProcesses);
        IForm GetForm(SVConfigurationContext theConfigurationContext, FormIdentifier theFormId, bool theCheckProcesses);
        IForm GetForm(SVConfigurationContext theConfigurationContext, string theName);
        IForm GetForm(WFContext theContext, FormIdentifier theFormId, bool theCheckProcesses);
	}
}
