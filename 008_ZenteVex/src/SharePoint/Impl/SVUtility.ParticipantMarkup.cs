/*
 * Builds the HTML and client script that let a user pick a workflow process definition, enter
 * comments and assign participants to its swimlanes, for a new item or for the unfilled swimlanes
 * of a running process. The public and internal overloads without a WFContext open one through
 * GetContextWrapper and pass it, with a null transaction context, to the overloads that take one.
 * The main builder writes a per-definition SVLoadWF<id>(groupName) script function whose body
 * comes from GetGroupJavascript for each actor group plus a default group. Page scripts then pick
 * the function through SVChangeGroup (from GetGroupMarkup), SVOnChangeProcessDef or
 * SVLoadContainer. ReplaceExtendedAttributes separately swaps "[.name]" tokens for attribute
 * defaults.
 */
namespace ZenteVex.SharePoint.Impl {
    using System;
    using System.Collections;
    using System.IO;
    using System.Reflection;
    using System.Security;
    using System.Resources;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Utilities;
    using ZenteVex.Core;
    using ZenteVex.WorkFlow;
    using ZenteVex.SVCore;
    using ZenteVex.SVRemotable;
    using HTMLConverter;

    public partial class SVUtility {
        /// <summary>
        /// Convenience entry that opens a workflow context for the site and web, disposes it after
        /// the call, and delegates to the full overload with no transaction context.
        /// </summary>
        internal static MarkupInfo GetWorkflowParticipantMarkup(object[] theProcessDefs, string theReferenceId, Guid theSiteId, Guid theWebId, bool theGenerateServerUpdates, long theProcessDefinitionId, string theCurrentUserName, WFProcess theProcess, bool theDynamicUpdate, IList theExclusionFields, bool isRoute, bool showComments, bool showAssignments, bool allowNone, bool theDeferLoading, bool theReassignSwimLane, string theBinding, Hashtable theSelectedUsers, bool theShowProcesses, SVDateTime svDT) {
            trace_logger.Entering();
            MarkupInfo theInfo = null;
            SVConfigurationContext svcc = new SVConfigurationContext(theSiteId, theWebId);
            using (ContextWrapper wrapper = GetContextWrapper(svcc)) {
                WFContext wfContext = wrapper.GetContext();
                theInfo = GetWorkflowParticipantMarkup(null, wfContext, theProcessDefs, theReferenceId, theSiteId, theWebId, theGenerateServerUpdates, theProcessDefinitionId, theCurrentUserName, theProcess, theDynamicUpdate, theExclusionFields, isRoute, showComments, showAssignments, allowNone, theDeferLoading, theReassignSwimLane, theBinding, theSelectedUsers, theShowProcesses, svDT);
            }
            trace_logger.Exiting();
            return theInfo;
        }

        /// <summary>
        /// Returns a MarkupInfo whose Html holds the visible controls and whose Javascript holds
        /// the loader functions plus an init block; when there is nothing to assign, the MarkupInfo
        /// comes back with neither set.
        /// </summary>
        internal static MarkupInfo GetWorkflowParticipantMarkup(SVTransactionContext theTransactionContext, WFContext context, object[] theProcessDefs, string theReferenceId, Guid theSiteId, Guid theWebId, bool theGenerateServerUpdates, long theProcessDefinitionId, string theCurrentUserName, WFProcess theProcess, bool theDynamicUpdate, IList theExclusionFields, bool isRoute, bool showComments, bool showAssignments, bool allowNone, bool theDeferLoading, bool theReassignSwimLane, string theBinding, Hashtable theSelectedUsers, bool theShowProcesses, SVDateTime svDT) {
            trace_logger.Entering();
            if (logger.IsDebugEnabled) {
                logger.Debug("Show Comments: {0}", showComments);
                logger.Debug("Show Assignments: {0}", showAssignments);
                logger.Debug("Show Processes: {0}", theShowProcesses);
            }
            // IncludeSelf is read once per call from the site/web configuration, defaults to
            // "true", and is passed unchanged into every GetGroupJavascript call below.
            IConfigurationFactory factory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            SVConfigurationContext svcc = new SVConfigurationContext(theSiteId, theWebId);
            IConfiguration config = factory.GetConfiguration(svcc);
            String includeSelfString = config.GetValue("IncludeSelf", "true");
            Boolean globalIncludeSelf = IsAffirmative(includeSelfString);
            // The caller's exclusion fields are copied and sorted because the per-definition check
            // further down uses BinarySearch, which only gives correct answers on a sorted list.
            ArrayList exclusionFieldsArray = new ArrayList();
            if (theExclusionFields != null) {
                exclusionFieldsArray.AddRange(theExclusionFields);
                exclusionFieldsArray.Sort();
            }
            MarkupInfo theInfo = new MarkupInfo();
            ArrayList peformerDefArray = null;
            // For an existing process, only swimlanes that still have no performers are offered,
            // and only that process's own definition replaces whatever definitions were passed in.
            if (theProcess != null) {
                peformerDefArray = new ArrayList();
                WFProcessDef definition = theProcess.getDefinition();
                IList pDefs = definition.getPerformerDefs(context);
                if (logger.IsDebugEnabled && pDefs != null) {
                    logger.Debug("Got back {0} WFPerformerDefs from the process with id {1}.", pDefs.Count, definition.getId());
                    foreach (WFPerformerDef pDef in pDefs) {
                        logger.Debug("Performer Def Name: {0}", pDef.getName());
                        logger.Debug("Performer Def Role: {0}", pDef.getRole());
                    }
                }
                foreach (WFPerformerDef pDef in pDefs) {
                    Object[] lActors = theProcess.getPerformers(context, pDef.getName());
                    if (lActors == null || lActors.Length == 0) {
                        if (logger.IsDebugEnabled) {
                            logger.Debug("Missing workflow participant for swimlane '{0}'.", pDef.getName());
                        }
                        // Each missing performer definition is linked back to its process
                        // definition before it is collected, so later group rendering can reach
                        // the definition from the performer def.
                        pDef.setProcessDef(definition);
                        peformerDefArray.Add(pDef);
                    }
                }
                // When every swimlane already has performers, theProcessDefs becomes null and the
                // method skips all markup, returning the empty MarkupInfo.
                if (peformerDefArray.Count == 0) {
                    theProcessDefs = null;
                }
                else {
                    theProcessDefs = new Object[]{definition};
                }
            }
            if (theProcessDefs != null && theProcessDefs.Length > 0) {
                StringWriter outputBuffer = new StringWriter();
                StringWriter scriptBuffer = new StringWriter();
                // The hidden Action field is what SVOnChangeProcessDef sets to "UpdateProcess"
                // before posting the form, so it is written only in server-update mode.
                if (theGenerateServerUpdates) {
                    outputBuffer.WriteLine("<input type=\"hidden\" id=\"Action\" name=\"Action\" value=\"\">");
                }
                scriptBuffer.WriteLine("<script language=\"javascript\">");
                // In dynamic mode the whole control is built client side: SVLoadContainer fills
                // the svcontrolcontainer element, and it does nothing if that element is absent.
                if (theDynamicUpdate) {
                    scriptBuffer.WriteLine("function SVLoadContainer(processDefinitionId)");
                    scriptBuffer.WriteLine("{");
                    scriptBuffer.WriteLine("if(document.getElementById(\"svcontrolcontainer\") != null) {");
                    scriptBuffer.WriteLine("var html = \"\";");
                    scriptBuffer.WriteLine("html += \"<table width=\\\"100%\\\" border=\\\"1\\\" cellspacing=\\\"0\\\" cellpadding=\\\"5\\\"><tr><td>\";");
                    // The header depends on which sections are shown and whether there is a choice
                    // of process. For example, comments on, assignments off and two definitions
                    // selects EnterCommentsProcessSelection; neither section shown with one
                    // definition leaves the header empty.
                    string headerText = "";
                    if (showComments && showAssignments != false) {
                        if (theProcessDefs.Length > 1) {
                            headerText = rm.GetString("SharePoint.Impl.SVUtility.EnterCommentsProcessSelectionWorkflowParticipants");
                        }
                        else {
                            headerText = rm.GetString("SharePoint.Impl.SVUtility.EnterCommentsWorkflowParticipants");
                        }
                    }
                    else if (showComments) {
                        if (theProcessDefs.Length > 1) {
                            headerText = rm.GetString("SharePoint.Impl.SVUtility.EnterCommentsProcessSelection");
                        }
                        else {
                            headerText = rm.GetString("SharePoint.Impl.SVUtility.EnterComments");
                        }
                    }
                    else if (showAssignments) {
                        if (theProcessDefs.Length > 1) {
                            headerText = rm.GetString("SharePoint.Impl.SVUtility.EnterProcessSelectionWorkflowParticipants");
                        }
                        else {
                            headerText = rm.GetString("SharePoint.Impl.SVUtility.EnterWorkflowParticipants");
                        }
                    }
                    else if (theProcessDefs.Length > 1) {
                        headerText = rm.GetString("SharePoint.Impl.SVUtility.EnterProcessSelection");
                    }
                    scriptBuffer.WriteLine("html += \"<span class=\\\"sv-text\\\">" + headerText + "</span><br/><br/><br/>\";");
                    if (showComments) {
                        // The countdown label and the textarea's onkeyup handler work as a pair:
                        // SVCountdownChars updates the svcountdown span against a 4000-character
                        // limit.
                        scriptBuffer.WriteLine("html += \"<span class=\\\"sv-formlabel\\\">" + rm.GetString("FormMarkupSPImpl.Comments") + "&nbsp;&nbsp;&nbsp;-&nbsp;&nbsp;&nbsp;<span id=\\\"svcountdown\\\">" + rm.GetString("FormMarkupSPImpl.CharsLeft") + "</span><br/>\";");
                        scriptBuffer.WriteLine("html += \"<textarea accesskey=\\\"2\\\" id=\\\"SVComments\\\" rows=\\\"5\\\" style=\\\"width: 100%; padding:0px;\\\" title=\\\"Comments\\\" name=\\\"SVComments\\\" onkeyup=\\\"javascript:SVCountdownChars(this, 'svcountdown', 4000);\\\"></textarea><br/><br/><br/>\";");
                    }
                    if (theShowProcesses) {
                        scriptBuffer.WriteLine("html += \"<span class=\\\"sv-formlabel\\\"><big>" + rm.GetString("FormMarkupSPImpl.Process") + "</big>&nbsp;&nbsp;</span>\";");
                    }
                    // A select list is written only when there are several definitions and
                    // processes are shown. Otherwise the first definition's id goes into a hidden
                    // ProcessDefinitionId input, so the field is always posted.
                    if (theProcessDefs.Length > 1 && theShowProcesses != false) {
                        scriptBuffer.WriteLine("html += \"<select id=\\\"ProcessDefinitionId\\\" name=\\\"ProcessDefinitionId\\\" onchange=\\\"javascript:SVOnChangeProcessDef(this)\\\">\";");
                        foreach (WFProcessDef theProcessDef in theProcessDefs) {
                            scriptBuffer.WriteLine("html += \"<option value=\\\"" + theProcessDef.getId().ToString() + "\\\"\";");
                            if (theProcessDef.getId() == theProcessDefinitionId) {
                                scriptBuffer.WriteLine("html += \" selected\";");
                            }
                            scriptBuffer.WriteLine("html += \">" + theProcessDef.getName() + "</option>\";");
                        }
                        scriptBuffer.WriteLine("html += \"</select>\";");
                    }
                    else {
                        if (theShowProcesses) {
                            scriptBuffer.WriteLine("html += \"<span class=\\\"sv-text\\\">" + ((WFProcessDef)theProcessDefs[0]).getName() + "</span>\";");
                        }
                        scriptBuffer.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"ProcessDefinitionId\\\" name=\\\"ProcessDefinitionId\\\" value=\\\"" + ((WFProcessDef)theProcessDefs[0]).getId() + "\\\">\";");
                    }
                    if (showAssignments) {
                        // Placeholder that every SVLoadWF<id> function later fills with the
                        // participant HTML it builds.
                        scriptBuffer.WriteLine("html += \"<span id=\\\"svperformeractorspan\\\"></span>\";");
                    }
                    scriptBuffer.WriteLine("html += \"</td></tr></table>\";");
                    scriptBuffer.WriteLine("document.getElementById(\"svcontrolcontainer\").innerHTML = html;");
                    // After the container is rendered, SVChangeGroup is tried first. If it throws,
                    // the group name is read from the XML form node named by the definition's
                    // labeled assignment column, and SVLoadWF<id> is called with that name.
                    scriptBuffer.WriteLine("try { SVChangeGroup(); } catch(ex) { ");
                    scriptBuffer.WriteLine("var theGroupName = null;");
                    scriptBuffer.WriteLine("if(typeof(\"SVLabeledAssignmentColumn_\" + processDefinitionId) != \"undefined\") {");
                    scriptBuffer.WriteLine("var theField = eval(\"SVLabeledAssignmentColumn_\" + processDefinitionId);");
                    scriptBuffer.WriteLine("if(theField != null && theField.length > 0) {");
                    scriptBuffer.WriteLine("theField = '//' + SVMyPrefix + ':' + theField;");
                    scriptBuffer.WriteLine("var theXmlDocument = SVFormInternalGetXmlNode(SVFormInternalGetFormId());");
                    scriptBuffer.WriteLine("var theNode = theXmlDocument.selectSingleNode(theField);");
                    scriptBuffer.WriteLine("if(theNode != null) {");
                    scriptBuffer.WriteLine("if(theNode.getNodeType() == NODE_ATTRIBUTE) { theGroupName = theNode.value; }");
                    scriptBuffer.WriteLine("else { theGroupName = theNode.text; }");
                    scriptBuffer.WriteLine("}}}");
                    scriptBuffer.WriteLine("var f = eval(\"SVLoadWF\" + processDefinitionId);");
                    scriptBuffer.WriteLine("f(theGroupName);");
                    scriptBuffer.WriteLine("}");
                    scriptBuffer.WriteLine("}");
                    scriptBuffer.WriteLine("}");
                }
                // SVOnChangeProcessDef is written in every mode, but its body follows the modes in
                // priority order: server updates, then dynamic update, then the plain client
                // reload.
                scriptBuffer.WriteLine("function SVOnChangeProcessDef(theElement)");
                scriptBuffer.WriteLine("{");
                // Server-update mode posts the page back. It marks Action, captures form values
                // while leaving out the process and recipient fields, and removes the onetidIOFile
                // element before submitting the first form.
                if (theGenerateServerUpdates) {
                    scriptBuffer.WriteLine("var o = document.getElementById(\"Action\");");
                    scriptBuffer.WriteLine("o.value = \"UpdateProcess\";");
                    scriptBuffer.WriteLine("var excludes = new Array();");
                    scriptBuffer.WriteLine("excludes.push(\"ProcessDefinitionId\");");
                    scriptBuffer.WriteLine("excludes.push(\"RecipientId\");");
                    scriptBuffer.WriteLine("excludes.push(\"Users_RecipientId\");");
                    scriptBuffer.WriteLine("excludes.push(\"Team_RecipientId\");");
                    scriptBuffer.WriteLine("SVCaptureFormValues(document.forms[0], excludes);");
                    scriptBuffer.WriteLine("o = document.getElementById(\"onetidIOFile\");");
                    scriptBuffer.WriteLine("if(o != null) { o.parentNode.removeChild(o); }");
                    scriptBuffer.WriteLine("document.forms[0].submit();");
                }
                else if (theDynamicUpdate) {
                    // When the page defines SVFormLoadWorkflowParticipantsControl, that function
                    // takes over. Otherwise the group name is looked up as in SVLoadContainer and
                    // the matching SVLoadWF<id> is called.
                    scriptBuffer.WriteLine("var theProcessDefId = theElement.options[theElement.options.selectedIndex].value;");
                    scriptBuffer.WriteLine("if(typeof(SVFormLoadWorkflowParticipantsControl) == \"function\") {");
                    scriptBuffer.WriteLine("SVFormLoadWorkflowParticipantsControl(theProcessDefId);");
                    scriptBuffer.WriteLine("} else {");
                    scriptBuffer.WriteLine("var theGroupName = null;");
                    scriptBuffer.WriteLine("if(typeof(\"SVLabeledAssignmentColumn_\" + theProcessDefId) != \"undefined\") {");
                    scriptBuffer.WriteLine("var theField = eval(\"SVLabeledAssignmentColumn_\" + theProcessDefId);");
                    scriptBuffer.WriteLine("if(theField != null && theField.length > 0) {");
                    scriptBuffer.WriteLine("theField = '//' + SVMyPrefix + ':' + theField;");
                    scriptBuffer.WriteLine("var theXmlDocument = SVFormInternalGetXmlNode(SVFormInternalGetFormId());");
                    scriptBuffer.WriteLine("var theNode = theXmlDocument.selectSingleNode(theField);");
                    scriptBuffer.WriteLine("if(theNode != null) {");
                    scriptBuffer.WriteLine("if(theNode.getNodeType() == NODE_ATTRIBUTE) { theGroupName = theNode.value; }");
                    scriptBuffer.WriteLine("else { theGroupName = theNode.text; }");
                    scriptBuffer.WriteLine("}");
                    scriptBuffer.WriteLine("}");
                    scriptBuffer.WriteLine("}");
                    scriptBuffer.WriteLine("var f = eval(\"SVLoadWF\" + theProcessDefId);");
                    scriptBuffer.WriteLine("f(theGroupName);");
                    scriptBuffer.WriteLine("}");
                }
                else {
                    // Plain mode tries SVChangeGroup and, if it throws, calls the chosen
                    // definition's SVLoadWF function with no group name, which falls to its
                    // default branch.
                    scriptBuffer.WriteLine("try { SVChangeGroup(); } catch(ex) { ");
                    scriptBuffer.WriteLine("var val = theElement.options[theElement.selectedIndex].value;");
                    scriptBuffer.WriteLine("var f = eval(\"SVLoadWF\" + val);");
                    scriptBuffer.WriteLine("f();");
                    scriptBuffer.WriteLine("}");
                }
                scriptBuffer.WriteLine("}");
                // In non-dynamic mode the process label and control go straight into Html. With
                // several definitions only the opening select tag is written here, and its options
                // are appended further down.
                if (!theDynamicUpdate) {
                    outputBuffer.Write("<span style=\"font-family: verdana;font-size: 8pt;color: #808080;\">" + rm.GetString("FormMarkupSPImpl.Process") + "&nbsp;&nbsp;</span>");
                    if (theProcessDefs.Length > 1) {
                        outputBuffer.WriteLine("<select id=\"ProcessDefinitionId\" name=\"ProcessDefinitionId\" onchange=\"javascript:SVOnChangeProcessDef(this)\">");
                    }
                    else {
                        outputBuffer.WriteLine("<span class=\"sv-text\">" + ((WFProcessDef)theProcessDefs[0]).getName() + "</span>");
                        outputBuffer.WriteLine("<input type=\"hidden\" id=\"ProcessDefinitionId\" name=\"ProcessDefinitionId\" value=\"" + ((WFProcessDef) theProcessDefs[0]).getId() + "\">");
                    }
                }
                String initFirstFunction = "";
                // A zero definition id means none was chosen, so the first definition becomes the
                // selected one for option marking and for the initial load.
                if (theProcessDefinitionId == 0) {
                    theProcessDefinitionId = ((WFProcessDef)theProcessDefs[0]).getId();
                }
                // Dynamic mode always starts through SVLoadProcessControl, which calls
                // SVLoadContainer with the selected id. In other modes initFirstFunction stays
                // empty until the first SVLoadWF function is generated.
                if (theDynamicUpdate) {
                    initFirstFunction = "SVLoadContainer(" + theProcessDefinitionId + ")";
                    scriptBuffer.WriteLine("function SVLoadProcessControl() { " + initFirstFunction + "; }");
                    initFirstFunction = "SVLoadProcessControl()";
                }
                else if (theProcessDefs.Length > 1) {
                    // Options close the select opened above. An option is marked selected only in
                    // server-update mode, so after a post-back the submitted choice stays shown.
                    foreach (WFProcessDef theProcessDef in theProcessDefs) {
                        outputBuffer.Write("<option value=\"" + theProcessDef.getId().ToString() + "\"");
                        if (theGenerateServerUpdates && theProcessDef.getId() == theProcessDefinitionId) {
                            outputBuffer.Write(" selected");
                        }
                        outputBuffer.WriteLine(">" + theProcessDef.getName() + "</option>");
                    }
                    outputBuffer.WriteLine("</select>");
                }
                // One table is shared across every GetGroupJavascript call in this request and
                // passed to each of them.
                Hashtable itemIdToFieldName = new Hashtable();
                WFContext wfContext = context;
                foreach (WFProcessDef theProcessDef in theProcessDefs) {
                    string theGroup = null;
                    // The group is fixed from the item itself when this is a route or when the
                    // definition's actor group column is among the excluded fields, and only for
                    // predefined assignment with a non-empty group column.
                    if (isRoute || exclusionFieldsArray.BinarySearch(theProcessDef.getActorGroupName()) >= 0) {
                        if (theProcessDef.getAssignmentStyle() == WFAssignmentStyle.Predefined && theProcessDef.getActorGroupName() != null && theProcessDef.getActorGroupName().Length > 0) {
                            SPSecurity.CodeToRunElevated theDelegate = null;
                            {
                                logger.Info("About to set the group name to a constant value because either the user cannot edit the group name or this is a route.");
                                string theGroupColumnName = theProcessDef.getActorGroupName();
                                // Without a reference id there is no item to read, so theGroup
                                // stays null and the script keeps the group name it is called
                                // with.
                                if (theReferenceId != null) {
                                    if (theDelegate == null) {
                                        // Runs under elevated privileges: it reads the group
                                        // column of the referenced item through the remote loader
                                        // and sets theGroup only when a non-empty string comes
                                        // back.
                                        theDelegate = delegate() {
                                            using (RemoteInterfaceFactory factory = new RemoteInterfaceFactory()) {
                                                ArrayList itemIds = new ArrayList();
                                                itemIds.Add(theReferenceId);
                                                Object[] theRows = factory.Loader.GetFieldValues(itemIds, theSiteId, theWebId, theGroupColumnName);
                                                if (theRows != null && theRows.Length > 0) {
                                                    Object[] row = (Object[])theRows[1];
                                                    if (row[1] != null && ((String)row[1]).Length > 0) {
                                                        theGroup = (String)row[1];
                                                    }
                                                }
                                            }
                                        };
                                    }
                                    SVCoreUtility.RunWithElevatedPrivileges(theDelegate);
                                }
                            }
                            if (logger.IsDebugEnabled) {
                                logger.Debug("Setting the group name to the constant '" + theGroup + "'.");
                            }
                        }
                    }
                    // In server-update mode only the selected definition gets a loader function;
                    // the others are skipped after the group lookup above.
                    if (theGenerateServerUpdates && theProcessDef.getId() != theProcessDefinitionId) {
                        continue;
                    }
                    String functionName = "SVLoadWF" + theProcessDef.getId().ToString();
                    // The first generated function name becomes the initial loader, e.g.
                    // "SVLoadWF12()" for definition 12, unless dynamic mode already set one.
                    if (initFirstFunction.Length == 0) {
                        initFirstFunction = functionName + "()";
                    }
                    // SVLabeledAssignmentColumn_<id> tells the client scripts which form column
                    // holds the group name; an empty string means the definition has no labeled
                    // group column.
                    if (theProcessDef.getAssignmentStyle() == WFAssignmentStyle.Predefined && theProcessDef.getActorGroupName() != null && theProcessDef.getActorGroupName().Length > 0) {
                        scriptBuffer.WriteLine("var SVLabeledAssignmentColumn_" + theProcessDef.getId().ToString() + " = '" + theProcessDef.getActorGroupName() + "';");
                    }
                    else {
                        scriptBuffer.WriteLine("var SVLabeledAssignmentColumn_" + theProcessDef.getId().ToString() + " = '';");
                    }
                    scriptBuffer.WriteLine("function " + functionName + "(groupName)");
                    scriptBuffer.WriteLine("{");
                    // Each load clears earlier form event handlers and resets SVValidators, so
                    // switching process or group does not leave validators from the previous
                    // participant controls.
                    scriptBuffer.WriteLine("SVClearFormEventHandlers();");
                    scriptBuffer.WriteLine("if(document.getElementById(\"svperformeractorspan\") != null) {");
                    scriptBuffer.WriteLine("SVValidators = new Array();");
                    scriptBuffer.WriteLine("var html = \"\";");
                    // A group fixed on the server overrides whatever groupName the caller passes
                    // in; it is encoded as an ECMAScript string literal before it is embedded.
                    if (theGroup != null && theGroup.Length > 0) {
                        scriptBuffer.WriteLine("groupName = '" + SPHttpUtility.EcmaScriptStringLiteralEncode(theGroup) + "';");
                    }
                    /** Need to generate new group info here. */
                    IList aPerformerDefs = null;
                    // Unfilled swimlanes of the existing process are used when present; otherwise
                    // all performer definitions of this process definition are rendered.
                    if (peformerDefArray != null) {
                        aPerformerDefs = peformerDefArray;
                    }
                    else {
                        aPerformerDefs = theProcessDef.getPerformerDefs();
                    }
                    // Despite its name, firstTime becomes true after the first group branch is
                    // written, and it then prefixes "else". For groups A and B the output is if A
                    // {...} else if B {...} else {default}.
                    Boolean firstTime = false;
                    IList theGroupNames = GetGroupNames(wfContext, theProcessDef);
                    foreach (String aGroupName in theGroupNames) {
                        logger.Info("About to write group markup.");
                        if (logger.IsDebugEnabled) {
                            logger.Debug("Writing group '" + aGroupName + "'.");
                        }
                        if (firstTime) {
                            scriptBuffer.WriteLine("else");
                        }
                        scriptBuffer.WriteLine("if(groupName == '" + aGroupName + "') {");
                        // Named group branches are built without the transaction context; only the
                        // default branch below receives it.
                        MarkupInfo groupInfo = GetGroupJavascript(null, context, theProcessDef, aGroupName, theSiteId, theWebId, globalIncludeSelf, theCurrentUserName, theReferenceId, aPerformerDefs, allowNone, theDeferLoading, theReassignSwimLane, theBinding, theSelectedUsers, itemIdToFieldName, svDT);
                        scriptBuffer.WriteLine(groupInfo.Javascript);
                        scriptBuffer.WriteLine("}");
                        firstTime = true;
                        logger.Info("Wrote group markup.");
                    }
                    if (firstTime) {
                        scriptBuffer.WriteLine("else {");
                    }
                    /** Write out the default case, regardless. */
                    MarkupInfo theDefaultGroupInfo = GetGroupJavascript(theTransactionContext, context, theProcessDef, "", theSiteId, theWebId, globalIncludeSelf, theCurrentUserName, theReferenceId, aPerformerDefs, allowNone, theDeferLoading, theReassignSwimLane, theBinding, theSelectedUsers, itemIdToFieldName, svDT);
                    // For an existing process, a default group that produces no entries aborts the
                    // whole markup and returns an empty MarkupInfo, even if earlier definitions
                    // produced script.
                    if (peformerDefArray != null && theDefaultGroupInfo.List.Count == 0) {
                        return new MarkupInfo();
                    }
                    scriptBuffer.WriteLine(theDefaultGroupInfo.Javascript);
                    if (firstTime) {
                        scriptBuffer.WriteLine("}");
                    }
                    scriptBuffer.WriteLine("if(document.getElementById(\"svperformeractorspan\") != null) { document.getElementById(\"svperformeractorspan\").innerHTML = html; }");
                    scriptBuffer.WriteLine("}");
                    // When the SVDynamicFrame element exists, form events are fired again after
                    // the participant HTML has been replaced.
                    scriptBuffer.WriteLine("if(document.getElementById(\"SVDynamicFrame\")) { SVFireFormEvents(null); }");
                    scriptBuffer.WriteLine("}");
                }
                scriptBuffer.WriteLine("</script>");
                // Outside dynamic mode the participant placeholder lives in Html rather than in
                // the script-built container, and it appears only when assignments are shown.
                if (!theDynamicUpdate) {
                    if (showAssignments) {
                        outputBuffer.WriteLine("<span id=\"svperformeractorspan\"></span>");
                    }
                }
                if (initFirstFunction.Length > 0) {
                    // The hidden svfirstfunction value is the initial loader name with its
                    // parentheses removed, e.g. "SVLoadWF12()" becomes "SVLoadWF12" and
                    // "SVLoadProcessControl()" becomes "SVLoadProcessControl".
                    outputBuffer.WriteLine("<input type=\"hidden\" id=\"svfirstfunction\" name=\"svfirstfunction\" value=\"" + Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(initFirstFunction.Replace("(", "").Replace(")", "")) + "\">");
                }
                scriptBuffer.Close();
                outputBuffer.Close();
                theInfo.Html = outputBuffer.ToString();
                // The init block tries SVChangeGroup and falls back to the initial loader. It is
                // queued on SVInits when that array exists, otherwise it runs at once; with no
                // initial loader the fallback does nothing.
                theInfo.Javascript = scriptBuffer.ToString() + "\n\n<script>\nvar o = new Object(); o.SVInit = function() { try { SVChangeGroup(); } catch(ex) { " + initFirstFunction + ";} }; if(typeof(SVInits) != \"undefined\") { SVInits.push(o); } else { o.SVInit(); }\n</script>";
            }
            trace_logger.Exiting();
            return theInfo;
        }

        /// <summary>
        /// Public entry that opens and disposes its own workflow context and delegates with a null
        /// transaction context; theCache is passed through as the shared item-to-field table.
        /// </summary>
        public static MarkupInfo GetGroupJavascript(WFProcessDef theProcessDef, String theGroup, Guid theSiteId, Guid theWebId, Boolean theGlobalIncludeSelf, String theCurrentUserName, String theReferenceId, IList thePerformerDefs, Boolean theAllowNone, Boolean theDeferLoading, Boolean theReassignSwimLane, String theBinding, Hashtable theSelectedUsers, Hashtable theCache, SVDateTime svDT) {
            trace_logger.Entering();
            MarkupInfo theInfo = null;
            SVConfigurationContext svcc = new SVConfigurationContext(theSiteId, theWebId);
            using (ContextWrapper wrapper = GetContextWrapper(svcc)) {
                WFContext wfContext = wrapper.GetContext();
                theInfo = GetGroupJavascript(null, wfContext, theProcessDef, theGroup, theSiteId, theWebId, theGlobalIncludeSelf, theCurrentUserName, theReferenceId, thePerformerDefs, theAllowNone, theDeferLoading, theReassignSwimLane, theBinding, theSelectedUsers, theCache, svDT);
            }
            trace_logger.Exiting();
            return theInfo;
        }

        /// <summary>
        /// Replaces each "[.name]" token in theSource with the default of the process definition's
        /// attribute called name. Tokens with no matching attribute are left in place, and a null
        /// source or definition returns theSource unchanged.
        /// </summary>
        public static String ReplaceExtendedAttributes(String theSource, WFProcessDef theProcessDef) {
            trace_logger.Entering();
            String theReturn = theSource;
            if (theSource != null && theProcessDef != null) {
                StringManipulator buf = new StringManipulator(theSource);
                // Find places the cursor after "[."; stepping back two characters gives the token
                // start. For "a [.Amt] b" the cursor goes to the "[" and the name read up to "]"
                // is "Amt".
                while (buf.Find("[.", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtEnd).Position != -1) {
                    int aPosition = buf.Position - 2;
                    if (buf.SubstringUntil("]").Result != null) {
                        String aColumnName = buf.Result;
                        WFAttributeDef attrib = theProcessDef.getAttributeDef(aColumnName);
                        if (attrib != null) {
                            String theDefault = attrib.getDefault();
                            // The cursor is rewound to the "[" so that ReplaceUntil overwrites
                            // "[.Amt" with the default; the following Replace then deletes the
                            // remaining "]".
                            buf.Position = aPosition;
                            buf.ReplaceUntil(theDefault, "]");
                            buf.Replace("", 1);
                        }
                    }
                }
                theReturn = buf.Value;
            }
            if (logger.IsDebugEnabled) {
                // The result is passed through HidePassword before it is logged.
                logger.Debug("Return: {0}", HidePassword(theReturn));
            }
            trace_logger.Exiting();
            return theReturn;
        }

        /// <summary>
        /// The SVChangeGroup script that the participant markup tries first (SVInit and a change
        /// of process): it loads the participants of the chosen process definition for the group
        /// named by the value of its labeled assignment column (SVLabeledAssignmentColumn_id) in
        /// the page's field form (svform_column). Without a process choice on the page it throws,
        /// and the participant markup loads the default group itself. theUrl is the page's web
        /// and query, logged.
        /// </summary>
        public static string GetGroupMarkup(string theUrl) {
            trace_logger.Entering();
            if (logger.IsDebugEnabled) {
                logger.Debug("URL: {0}", theUrl);
            }
            // The script reads the selected definition id from the select list when
            // ProcessDefinitionId has options, or from the hidden input's value when it does not;
            // the group name stays null when the column variable is empty or the svform_ element
            // is absent.
            string theReturn = @"<script language=""javascript"">
function SVChangeGroup()
{
var o = document.getElementById(""ProcessDefinitionId"");
var theProcessDefId = (o.options != null) ? o.options[o.selectedIndex].value : o.value;
var theGroupName = null;
var theColumn = eval(""SVLabeledAssignmentColumn_"" + theProcessDefId);
if(theColumn != null && theColumn.length > 0) {
var e = document.getElementById(""svform_"" + theColumn);
if(e != null) { theGroupName = e.value; }
}
var f = eval(""SVLoadWF"" + theProcessDefId);
f(theGroupName);
}
</script>";
            trace_logger.Exiting();
            return theReturn;
        }
    }
}
