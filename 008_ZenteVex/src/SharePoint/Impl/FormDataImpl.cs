/*
 * Gives the workflow engine, through the IWFVariables interface, access to a form whose data is
 * stored as XML in a SharePoint list item's 'FormXml' field. getVariable and setVariable find the
 * item by reference ID under elevated privileges, select a node with an XPath expression, and read
 * or replace that node's text. setVariable also copies the value into a matching list column
 * unless configuration excludes it, then saves the item. The swimlane and role methods query
 * workflow performers through a WFContext, either the one given to the constructor or a temporary
 * one opened and disposed per call. The single-argument variable and approval members return fixed
 * empty results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;

using System.Windows.Forms;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

using System.Xml;
using ZenteVex.SVCore;
using ZenteVex.Core;
using ZenteVex.WorkFlow;
using ZenteVex.Form;

namespace ZenteVex.SharePoint.Impl
{
    
	public class FormDataImpl : IWFVariables
	{
        /// <summary>
        /// Three logger categories share the type name, with the trace and timer loggers prefixed
        /// 'Trace.' and 'Timer.'.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        
        /// <summary>
        /// These identify the site collection and web that each data call reopens through
        /// SVCoreUtility.GetSiteWebPair, and that role, configuration and context lookups are
        /// scoped to.
        /// </summary>
        private Guid siteGuid;
        private Guid webGuid;
        private Guid documentLibraryGuid;
        /// <summary>
        /// Optional. When null, each swimlane or role call builds its own context from siteGuid and
        /// webGuid and disposes it afterwards.
        /// </summary>
        private WFContext context;
        
        public FormDataImpl  (Guid theSiteGuid, Guid theWebGuid, Guid theDocumentLibraryGuid, WFContext theContext)
		{
		    siteGuid = theSiteGuid;
		    webGuid = theWebGuid;
		    documentLibraryGuid = theDocumentLibraryGuid;
            context = theContext;
		}

        #region IWFVariables Members

        /// <summary>
        /// Returns an empty array whatever name is passed.
        /// </summary>
        public object[] getVariables(string varName)
        {
            object[] theReturn = new Object[0];
            return theReturn;
        }

        #endregion

        #region IWFVariables Members

        /// <summary>
        /// Performs the same lookup as getVariable and returns the node text unchanged.
        /// </summary>
        public object GetNativeVariable(string theReferenceId, string theVarName)
        {
            return getVariable(theReferenceId, theVarName);
        }

        /// <summary>
        /// referenceID selects the list item through SVUtility.GetListItem, and varName is an XPath
        /// expression evaluated against that item's FormXml, with prefixes resolved by
        /// FormUtility.LoadXmlNamespace. Returns the selected node's InnerText as a string.
        /// </summary>
        public object getVariable(string referenceID, string varName)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Reference ID: {0}", referenceID);
                logger.Debug("Variable name: {0}", varName);
            }

            // this is the return and will need synchronization
            Object theReturn = null;

            SPSecurity.CodeToRunElevated codeToRunElevated = null;
            try
            {
                if (codeToRunElevated == null)
                {
                    // The anonymous method captures theReturn, referenceID and varName, so the
                    // value it assigns is visible here after RunWithElevatedPrivileges returns.
                    codeToRunElevated = delegate
                                            {
                                                // The site and web are opened in a using block, so
                                                // they are disposed before the elevated code
                                                // finishes.
                                                using (SiteWebPair theSiteWebPair =
                                                    SVCoreUtility.GetSiteWebPair(siteGuid, webGuid)
                                                    )
                                                {
                                                    SPSite theSite = theSiteWebPair.Site;
                                                    SPWeb theWeb = theSiteWebPair.Web;

                                                    logger.Info("About to get the SPListItem.");
                                                    SPListItem theListItem =
                                                        SVUtility.GetListItem(referenceID, theWeb);
                                                    logger.Info("Got the SPListItem.");

                                                    logger.Info("About to get the FormXml.");
                                                    // A null FormXml value makes ToString throw
                                                    // NullReferenceException, which the outer catch logs
                                                    // and rethrows.
                                                    string theFormXml =
                                                        theListItem["FormXml"].ToString();
                                                    logger.Info("Got the FormXml.");

                                                    XmlDocument doc =
                                                        new XmlDocument();
                                                    // With no resolver set, loading does not fetch
                                                    // external DTDs or entities that the form XML refers
                                                    // to.
                                                    doc.XmlResolver = null;
                                                    logger.Info("About to load the XML.");
                                                    doc.LoadXml(theFormXml);
                                                    logger.Info("Loaded the XML.");

                                                    XmlNamespaceManager nsmgr = FormUtility.LoadXmlNamespace(doc);

                                                    logger.Info("About to select the node.");
                                                    // Only the first matching node is used. If none
                                                    // matches, node is null and reading InnerText
                                                    // throws, and the exception reaches the caller
                                                    // through the catch below.
                                                    XmlNode node = doc.SelectSingleNode(varName, nsmgr);
                                                    logger.Info("Selected the node.");
                                                    logger.Info("About to get the inner text.");
                                                    theReturn = node.InnerText;
                                                    logger.Info("Got the inner text.");
                                                }
                                            };
                }
                // Any exception raised inside the delegate surfaces from this call into the catch
                // below.
                SVCoreUtility.RunWithElevatedPrivileges(codeToRunElevated);
            }
            catch (Exception theException)
            {
                logger.Error("Exception thrown: {0}", theException.ToString());
                
                // we need to rethrow the exception so we can handle it upstream.
                throw theException;
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", theReturn);
            }

            trace_logger.Exiting();
            return theReturn;
        }

        /// <summary>
        /// Writes val's string form into the XPath-selected node of the item's FormXml. When a list
        /// column can be matched to that node and is not excluded, it also writes the raw val to
        /// that column. Update runs in every successful case, even when no column is matched,
        /// because FormXml itself has changed.
        /// </summary>
        public void setVariable(string referenceID, string varName, object val)
        {
            SPSecurity.CodeToRunElevated codeToRunElevated = null;
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Reference ID: {0}", referenceID);
                logger.Debug("Variable Name: {0}", varName);
                logger.Debug("Value: {0}", val);
            }
            try
            {
                codeToRunElevated = delegate
                                        {
                                            using (SiteWebPair theSiteWebPair =
                                                SVCoreUtility.GetSiteWebPair(siteGuid, webGuid)
                                                )
                                            {
                                                SPSite theSite = theSiteWebPair.Site;
                                                SPWeb theWeb = theSiteWebPair.Web;
                                                // Allows the item update made later in this block to
                                                // go through without SharePoint's form digest check
                                                // on this web.
                                                theWeb.AllowUnsafeUpdates = true;

                                                logger.Info("About to get the list item.");
                                                SPListItem theListItem =
                                                    SVUtility.GetListItem(referenceID, theWeb);
                                                logger.Info("Got the list item.");

                                                logger.Info("About to get the form XML.");
                                                Object theFormXml = theListItem["FormXml"];
                                                // A missing FormXml is logged with the item ID, list
                                                // title and web URL before an explicit exception is
                                                // thrown.
                                                if (theFormXml == null)
                                                {
                                                    logger.Error(
                                                        "The FormXml field could not be retrieved for the item '{0}' in the list '{1}' on the site '{2}'.",
                                                        theListItem.ID, theListItem.ParentList.Title, theWeb.Url);
                                                    throw new Exception("The FormXml field could not be retrieved.");
                                                }
                                                string formXml = theListItem["FormXml"].ToString();
                                                logger.Info("Got the form XML.");

                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.Debug("Form XML: {0}", formXml);
                                                }

                                                XmlDocument doc =
                                                    new XmlDocument();
                                                doc.XmlResolver = null;
                                                doc.LoadXml(formXml);

                                                XmlNamespaceManager nsmgr = FormUtility.LoadXmlNamespace(doc);

                                                // assumes the node is only inner (other value is InnerHTML which uses entity refs
                                                logger.Info("About to select the node.");
                                                XmlNode node = doc.SelectSingleNode(varName, nsmgr);
                                                logger.Info("Selected the node.");
                                                // val must be non-null because its ToString is
                                                // called. Setting InnerText replaces any child
                                                // elements of the node with a single text node.
                                                node.InnerText = val.ToString();
                                                // The whole document is serialised and stored back
                                                // into FormXml; nothing is persisted until Update
                                                // below.
                                                formXml = SVUtility.GetString(doc);
                                                theListItem["FormXml"] = formXml;

                                                bool needToUpdateExportedField = false;

                                                // the data for the map fields is exported but the form xml is not updated - so we need
                                                // to make sure we export it if we are updating bit form xml

                                                logger.Info("About to update the exported field.");
                                                // Derives a column name from the XPath. '//my:Email'
                                                // loses '//' to become 'my:Email', and the text
                                                // after the last ':' gives 'Email'. A path such as
                                                // '/my:fields/my:Email' contains no '//' and still
                                                // ends up as 'Email'.
                                                string fieldName = varName.Replace("//", "");
                                                int lastIndex;
                                                if ((lastIndex = fieldName.LastIndexOf(":")) >= 0)
                                                    fieldName = fieldName.Substring(lastIndex + 1);

                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.Debug("SharePoint field: {0}", fieldName);
                                                }

                                                // When the form is found, the first element info
                                                // whose Xpath ends in ':' plus the derived name
                                                // supplies the actual column name from its Field
                                                // property. Otherwise the derived name is used as
                                                // is.
                                                IForm theForm =
                                                    FormUtility.GetForm(siteGuid.ToString(), webGuid.ToString(), referenceID);
                                                if (theForm != null)
                                                {
                                                    foreach (FormElementInfo theFormElementInfo in theForm.GetFormElementInfos())
                                                    {
                                                        // The ':' prefix is part of the test, so 'Email'
                                                        // matches an Xpath ending ':Email' but not one
                                                        // ending ':WorkEmail'.
                                                        if (theFormElementInfo.Xpath.EndsWith(":" + fieldName))
                                                        {
                                                            fieldName = theFormElementInfo.Field;
                                                            break;
                                                        }
                                                    }
                                                }

                                                // This is needed because some of the forms had non-field
                                                // elements but the same namespace (e.g. eformx11:email and 
                                                // eformx11:email1) - for example, InfoLink initiator
                                                try
                                                {
                                                    // see if the field exists - if it doesn't, it
                                                    // generates an exception and doesn't set the value
                                                    object theFieldValue = theListItem[fieldName];
                                                    // Reaching this line means the item indexer accepted
                                                    // the name. Any exception from the lookup leaves the
                                                    // export disabled instead of failing the whole call.
                                                    needToUpdateExportedField = true;
                                                }
                                                catch (Exception)
                                                {
                                                    needToUpdateExportedField = false;
                                                }

                                                // Before setting the field, check to see if it is excluded from syncs - if it is, do not perform
                                                // the update
                                                if (needToUpdateExportedField)
                                                {
                                                    logger.Info("About to check to see if the field is excluded via Configurator.");
                                                    logger.Info("About to create the configuration factory.");
                                                    // The configuration factory is resolved through
                                                    // InstanceFactory, and the setting is read for this
                                                    // site, web and list by their IDs.
                                                    IConfigurationFactory theConfigurationFactory =
                                                        (IConfigurationFactory)
                                                        InstanceFactory.GetInstance().
                                                            GetClassInstance(typeof (IConfigurationFactory));
                                                    logger.Info("Created the configuration factory.");
                                                    logger.Info("About to create the configuration context.");
                                                    SVConfigurationContext theConfigurationContext =
                                                        new SVConfigurationContext(theWeb.Url);
                                                    logger.Info("Created the configuration context.");
                                                    if (logger.IsDebugEnabled)
                                                    {
                                                        logger.Debug("Web URL: {0}", theWeb.Url);
                                                    }
                                                    IConfiguration theConfiguration =
                                                        theConfigurationFactory.GetConfiguration(theConfigurationContext);
                                                    string theExcludedFormFields =
                                                        theConfiguration.GetValue("ExcludeFormFieldSyncs", "", theWeb.Site.ID.ToString(),
                                                                                  theWeb.ID.ToString(),
                                                                                  theListItem.ParentList.ID.ToString());
                                                    // Entries are split on commas without trimming and
                                                    // compared case-sensitively, so 'Title, Email'
                                                    // excludes 'Title' but not 'Email', whose entry is '
                                                    // Email'.
                                                    foreach(string theExcludedFormField in theExcludedFormFields.Split(','))
                                                    {
                                                        if (theExcludedFormField == fieldName)
                                                        {
                                                            needToUpdateExportedField = false;
                                                        }
                                                    }
                                                }

                                                // Need to force a save because the Init Form event handler is called
                                                // after the form loads, so we need to export the values to SharePoint
                                                // and then have them get pushed to the form.
                                                if (needToUpdateExportedField)
                                                {
                                                    // The raw object is assigned here, whereas the XML
                                                    // node received val.ToString().
                                                    theListItem[fieldName] = val;
                                                }
                                                theListItem["_ModerationStatus"].ToString();
                                                // Saves FormXml and, when allowed, the exported
                                                // column in a single update.
                                                theListItem.Update();
                                            }
                                        };
                SVCoreUtility.RunWithElevatedPrivileges(codeToRunElevated);
            }
            catch (Exception theException)
            {
                logger.Error("Exception thrown: {0}", theException.ToString());
                // we need to rethrow the exception so we can handle it upstream.
                throw theException;
            }
            trace_logger.Exiting();
        }

        #endregion

        #region IWFVariables Members

        /// <summary>
        /// This member and the other single-argument variable members below keep no state: the
        /// getters return null and the setter does nothing.
        /// </summary>
        public object GetNativeVariable(string varName)
        {
            return null;
        }

        public object getVariable(string varName)
        {
            return null;
        }

        public void setVariable(string varName, object val)
        {
        }

        public IWFVariables getSubVariableInt()
        {
            return null;
        }

        /// <summary>
        /// The approval and vote queries below always answer false or zero, whatever activity name
        /// is given.
        /// </summary>
        public bool isRejected(string activityName)
        {
            return false;
        }

        

        public int getRejectedVotes(string activityName)
        {
            return 0;
        }

        public int getApprovedVotes(string activityName)
        {
            return 0;
        }

        public bool isApproved(string activityname)
        {
            return false;
        }

        public bool isAutoApproved(string activityname)
        {
            return false;
        }

        public bool isExplicitlyApproved(string activityname)
        {
            return false;
        }

        /// <summary>
        /// Returns true when the performer query for this swimlane and process yields at least one
        /// entry. A null or empty result gives false.
        /// </summary>
        public bool IsAssignmentValid(Int64 theProcessId, string theSwimLane)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Process ID: {0}", theProcessId);
                logger.Debug("Swimlane: {0}", theSwimLane);
            }

            bool theReturn = false;
            ContextWrapper theContextWrapper = null;
            try
            {
                // We only use the web for retrieving the form and the site
                // for retrieving roles, so we can grab the context from there
                // instead of having to do a query again.
                WFContext theContext = null;
                // A context passed to the constructor is used here but not disposed. Only the
                // wrapper created in the else branch is disposed in finally.
                if (context != null)
                {
                    theContext = context;
                }
                else
                {
                    SVConfigurationContext theConfigurationContext = new SVConfigurationContext(siteGuid, webGuid);
                    theContextWrapper = SVUtility.GetContextWrapper(theConfigurationContext);
                    theContext = theContextWrapper.GetContext();
                }
                // queryByPerformerName returns the performers recorded for theSwimLane in process
                // theProcessId; only the count of results matters here.
                object[] theWorkflow = WFPerformer.queryByPerformerName(theContext, theSwimLane, theProcessId);
                theReturn = theWorkflow != null && theWorkflow.Length > 0;
            }
            catch (Exception theException)
            {
                logger.Error("Exception thrown: {0}", theException.ToString());
                throw theException;
            }
            finally
            {
                // Must dispose of the context in all cases
                if (theContextWrapper != null)
                {
                    theContextWrapper.Dispose();
                }
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", theReturn);
            }
            trace_logger.Exiting();
            return theReturn;
        }

        /// <summary>
        /// Returns the swimlane's performer names, lower-cased, sorted and joined by commas with no
        /// spaces. Null entries and null or empty names are skipped, and duplicates are kept. For
        /// example, 'Bob', null and 'alice' give 'alice,bob'.
        /// </summary>
        public string SwimlaneParticipants(Int64 theProcessId, string theSwimLane)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Process ID: {0}", theProcessId);
                logger.Debug("Swimlane: {0}", theSwimLane);
            }

            string theReturn = "";
            ContextWrapper theContextWrapper = null;
            try
            {
                // We only use the web for retrieving the form and the site
                // for retrieving roles, so we can grab the context from there
                // instead of having to do a query again.
                WFContext theContext;
                if (context != null)
                {
                    theContext = context;
                }
                else
                {
                    SVConfigurationContext theConfigurationContext = new SVConfigurationContext(siteGuid, webGuid);
                    theContextWrapper = SVUtility.GetContextWrapper(theConfigurationContext);
                    theContext = theContextWrapper.GetContext();
                }

                object[] theWorkflow = WFPerformer.queryByPerformerName(theContext, theSwimLane, theProcessId);
                ArrayList theUsers = new ArrayList();
                for (int i = 0; i < theWorkflow.Length; i++)
                {
                    if (theWorkflow[i] != null && ((WFPerformer)theWorkflow[i]).Name != null && ((WFPerformer)theWorkflow[i]).Name.Length > 0)
                    {
                        theUsers.Add(((WFPerformer)theWorkflow[i]).Name.ToLower());
                    }
                }
                // ArrayList.Sort uses the default comparer, which compares strings by the current
                // culture.
                theUsers.Sort();
                System.IO.StringWriter theStringWriter = new System.IO.StringWriter();
                // The comma goes before every name except the first, so a single performer yields
                // just that name and none yields an empty string.
                for (int ii = 0, count = theUsers.Count; ii < count; ii++)
                {
                    if (ii != 0)
                    {
                        theStringWriter.Write(",");
                    }
                    theStringWriter.Write((String)theUsers[ii]);
                }
                theStringWriter.Close();

                theReturn = theStringWriter.ToString();
            }
            catch (Exception theException)
            {
                logger.Error("Exception thrown: {0}", theException.ToString());
                throw theException;
            }
            finally
            {
                // Must dispose of the context in all cases
                if (theContextWrapper != null)
                {
                    theContextWrapper.Dispose();
                }
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", theReturn);
            }
            trace_logger.Exiting();
            return theReturn;
        }

        #endregion

        #region IWFVariables Members


        /// <summary>
        /// Returns true only when the swimlane resolves to exactly one performer with a non-empty
        /// login name and that user holds a role named roleName, compared case-insensitively. Zero
        /// or several performers give false without any role lookup.
        /// </summary>
        public bool inRole(Int64 processId, string swimLane, string roleName)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Process ID: {0}", processId);
                logger.Debug("Swimlane: {0}", swimLane);
                logger.Debug("Role Name: {0}", roleName);
            }

            bool theReturn = false;
            ContextWrapper theContextWrapper = null;
            try
            {
                // We only use the web for retrieving the form and the site
                // for retrieving roles, so we can grab the context from there
                // instead of having to do a query again.
                WFContext theContext;
                if (context != null)
                {
                    theContext = context;
                }
                else
                {
                    SVConfigurationContext theConfigurationContext = new SVConfigurationContext(siteGuid, webGuid);
                    theContextWrapper = SVUtility.GetContextWrapper(theConfigurationContext);
                    theContext = theContextWrapper.GetContext();
                }

                object[] theWorkflow = WFPerformer.queryByPerformerName(theContext, swimLane, processId);
                if (theWorkflow != null && theWorkflow.Length == 1)
                {
                    WFPerformer theWorkflowPerformer = (WFPerformer) theWorkflow[0];
                    string theLoginName = theWorkflowPerformer.Name;
                    if (theLoginName != null && theLoginName.Length > 0)
                    {
                        // The delegate captures theLoginName and roleName and sets theReturn,
                        // which is read after RunWithElevatedPrivileges returns.
                        SPSecurity.CodeToRunElevated codeToRunElevated = delegate()
                                                             {
                                                                 // The factory is disposed by the using block once
                                                                 // the role list has been read.
                                                                 using(RemoteInterfaceFactory theRemoteInterfaceFactory = new RemoteInterfaceFactory())
                                                                 {
                                                                     IRemoteMethods theRemoteLoader =
                                                                     theRemoteInterfaceFactory.Loader;
                                                                     IList theRoles;
                                                                     theRoles = theRemoteLoader.GetRolesForUser(theLoginName,
                                                                                                                siteGuid,
                                                                                                                webGuid);
                                                                     // Each entry of theRoles is itself a list whose
                                                                     // element at index 1 is the role name. The first
                                                                     // match ends the loop.
                                                                     for (int ii = 0, count = theRoles.Count; ii < count; ii++)
                                                                     {
                                                                         IList theRow = (IList) theRoles[ii];
                                                                         if (((String) theRow[1]).ToLower() ==
                                                                             roleName.ToLower())
                                                                         {
                                                                             theReturn = true;
                                                                             break;
                                                                         }
                                                                     }
                                                                 }
                                                             };
                        SVCoreUtility.RunWithElevatedPrivileges(codeToRunElevated);
                    }
                }
            }
            catch (Exception theException)
            {
                logger.Error("Exception thrown: {0}", theException.ToString());
                throw theException;
            }
            finally
            {
                // Must dispose of the context in all cases
                if (theContextWrapper != null)
                {
                    theContextWrapper.Dispose();
                }
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", theReturn);
            }
            trace_logger.Exiting();
            return theReturn;
        }

        #endregion
    }
}
