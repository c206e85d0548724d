/*
 * Copies field data from a child workflow's form into its parent workflow's form when the child is
 * approved or completed. ProcessApproved and ProcessCompleted both route to
 * ProcessApprovedOrCompleted; ProcessRejected does nothing, so a rejected child leaves the
 * parent's form as it was. The shared method finds the child's form and the FormZombie of a
 * resolved view, and loads both processes' FormXml through the remote loader under elevated
 * privileges. It then applies each data exchange control's "Push" field map to copy values from
 * the child document into the parent document, and writes the parent XML back.
 */
using System;
using System.Collections;
using System.Xml;
using RaltaFen.DataAccessLayer;
using ZenteVex.Form;
using ZenteVex.Model;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;


namespace ZenteVex.Form
{

    /// <summary>
    /// Holds no instance fields; its only state is the static loggers and resource manager.
    /// </summary>
    public class EventHandlerCopyFormDataImpl : IEventHandler
    {
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Supplies localized exception text, such as the missing-FormZombie message below.
        /// </summary>
        private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());

        public EventHandlerCopyFormDataImpl()
        {
        }

        /// <summary>
        /// Works only for a child process. A parent id of zero or less, a form that GetForm cannot
        /// find, or a parent that fetch cannot load each ends the method with nothing changed.
        /// </summary>
        private void ProcessApprovedOrCompleted(WFContext theContext, WFProcess theProcess)
        {
            trace_logger.Entering();

            IForm lobjCurrentForm = null;

            if (theProcess.getParentProcessId() > 0)
            {
                // The child's form is found from the definition's getContext2 and getContext
                // values plus the child's reference id.
                lobjCurrentForm = FormUtility.GetForm(theProcess.getDefinition().getContext2(), theProcess.getDefinition().getContext(), theProcess.getReferenceId());
            }

            if (lobjCurrentForm != null)
            {
                // The parent is fetched using the child's svDT value.
                WFProcess theParentProcess = WFProcess.fetch(theContext, theProcess.getParentProcessId(), theProcess.svDT);

                if (theParentProcess != null)
                {

                    string theParentReferenceId = theParentProcess.getReferenceId();
                    string theReferenceId = theProcess.getReferenceId();

                    // The view is resolved for the login of the user in the current HTTP request
                    // and for the current site and web ids.
                    SPWeb lobjWeb = SPControl.GetContextWeb(System.Web.HttpContext.Current);
                    string lstrUserName = lobjWeb.CurrentUser.LoginName;
                    FormView lobjSubmitView = lobjCurrentForm.GetViewCollection().GetView("ZenteVexPreProcessView", lstrUserName, lobjWeb.Site.ID, lobjWeb.ID, true, "CopyFormData");


                    // The FormZombie is keyed by the resolved view's name. Without it there is no
                    // list of data exchange controls, so the method throws a localized error
                    // naming the view.
                    FormZombie fzSubmitZ = lobjCurrentForm.GetFormZombie(lobjSubmitView.Viewname);
                    if (fzSubmitZ == null)
                    {
                        string lstrExceptionMessage = String.Format(rm.GetString("Form.EventHandlerCopyFormDataImpl.FormZombieError"), lobjSubmitView.Viewname);
                        throw new Exception(lstrExceptionMessage);
                    }

                    // Each entry is a Hashtable whose "Push" value names the field map applied
                    // below.
                    ArrayList theDataExchangeControls = fzSubmitZ.FormDataExchangeControls;


                    SVCoreUtility.RunWithElevatedPrivileges(delegate
                    {

                        using (RemoteInterfaceFactory lobjRemoteInterfaceFactory =
                            new RemoteInterfaceFactory())
                        {
                            // Holds one id for GetFieldValues. The list is reused for the child's
                            // id once the parent's XML has been read.
                            ArrayList lobjReferenceIds = new ArrayList();
                            lobjReferenceIds.Add(theParentReferenceId);

                            object[] lt1Result =
                                lobjRemoteInterfaceFactory.Loader.GetFieldValues(
                                    lobjReferenceIds,
                                    new Guid(theParentProcess.getDefinition().getContext2()),
                                    new Guid(theParentProcess.getDefinition().getContext()),
                                    "FormXml"
                                    );


                            // The XML string is item 1 of the list held at index 1 of the result.
                            // A null or empty result skips the copy, and nothing is written.
                            if (lt1Result != null
                                && lt1Result.Length > 0)
                            {
                                IList t2List =
                                    (IList)lt1Result[1];

                                string t1Xml = (string)t2List[1];

                                // Clearing the list first keeps the second query to the child's
                                // reference id alone.
                                lobjReferenceIds.Clear();
                                lobjReferenceIds.Add(theReferenceId);

                                lt1Result =
                                    lobjRemoteInterfaceFactory.Loader.GetFieldValues(
                                        lobjReferenceIds,
                                        new Guid(theProcess.getDefinition().getContext2()),
                                        new Guid(theProcess.getDefinition().getContext()),
                                        "FormXml"
                                        );


                                if (lt1Result != null
                                    && lt1Result.Length > 0)
                                {
                                    t2List =
                                        (IList)lt1Result[1];

                                    string t2Xml = (string)t2List[1];

                                    XmlDocument t2Document = new XmlDocument();
                                    t2Document.LoadXml(t2Xml);

                                    // Strips leading processing instructions from the parent XML
                                    // before it is parsed. For "<?a?>\n<?b?><root/>" the first
                                    // pass leaves "<?b?><root/>" and the second leaves "<root/>";
                                    // the loop then stops because no "?>" remains. Text that does
                                    // not start with "<?" is left alone. Only the parent XML gets
                                    // this treatment; the child XML is parsed as loaded.
                                    int lintStartIndex = t1Xml.IndexOf("?>");
                                    while (lintStartIndex >= 0 && t1Xml.StartsWith("<?"))
                                    {
                                        t1Xml = t1Xml.Substring(lintStartIndex + 2).TrimStart();
                                        lintStartIndex = t1Xml.IndexOf("?>");
                                    }

                                    XmlDocument t1Document = new XmlDocument();
                                    t1Document.LoadXml(t1Xml);

                                    // Each document gets its own namespace manager, so prefixes
                                    // resolve against the document they are used on.
                                    XmlNamespaceManager lobjT2XmlNamespaceManager =
                                        FormUtility.LoadXmlNamespace(t2Document);

                                    XmlNamespaceManager lobjT1XmlNamespaceManager =
                                        FormUtility.LoadXmlNamespace(t1Document);

                                    // Controls are applied in list order, each copying from the
                                    // child document (t2) into the parent document (t1).
                                    foreach (Hashtable lobjDataExchangeControl in theDataExchangeControls)
                                    {
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("About to process push '{0}'.", (string)lobjDataExchangeControl["Push"]);
                                        }

                                        // The field map is built from the child document, the
                                        // control's "Push" name and the FormZombie.
                                        FormFieldMap lobjFormFieldMap =
                                            FormUtility.GetFormFieldMap(t2Document, lobjT2XmlNamespaceManager, (string)lobjDataExchangeControl["Push"], fzSubmitZ);

                                        FormUtility.CopyXml(t2Document, lobjT2XmlNamespaceManager, t1Document, lobjT1XmlNamespaceManager, lobjFormFieldMap);

                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("Processed push '{0}'.", (string)lobjDataExchangeControl["Push"]);
                                        }
                                    }

                                    // The modified parent document is serialized and written only
                                    // to the parent item's FormXml field; the child item is not
                                    // updated.
                                    Hashtable lobjHashTable = new Hashtable();
                                    lobjHashTable["FormXml"] = SVUtility.GetString(t1Document);

                                    lobjRemoteInterfaceFactory.Loader.UpdateFieldsSimple(
                                        lobjHashTable,
                                        theParentReferenceId,
                                        new Guid(theParentProcess.getDefinition().getContext2()),
                                        new Guid(theParentProcess.getDefinition().getContext()));

                                }
                            }
                        }
                    });
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Approving a child runs the copy to its parent.
        /// </summary>
        public void ProcessApproved(
            WFContext theContext,
            WFProcess theProcess)
        {
            trace_logger.Entering();

            ProcessApprovedOrCompleted(
                theContext,
                theProcess);

            trace_logger.Exiting();
        } // ProcessApproved(WFContext theContext, WFProcess theProcess)

        /// <summary>
        /// No copy happens on rejection.
        /// </summary>
        public void ProcessRejected(
            WFContext theContext,
            WFProcess theProcess)
        {
        } // ProcessRejected(WFContext theContext, WFProcess theProcess)

        /// <summary>
        /// Completion runs the same copy as approval.
        /// </summary>
        public void ProcessCompleted(
            WFContext theContext,
            WFProcess theProcess)
        {
            trace_logger.Entering();

            ProcessApprovedOrCompleted(
                theContext,
                theProcess);

            trace_logger.Exiting();

        } // ProcessCompleted(WFContext theContext, WFProcess theProcess)      
    }
}
