/*
 * Turns the workflow participant controls of the current form view into swimlane performers for a
 * running process. For each control bound to form data, it reads login names, emails and full
 * names from the submitted form XML. It reads them either per repeating-section row that names a
 * swimlane, or from whole-document XPath queries. It then matches each entry to a site user by
 * login, then email, then full name. Values not already in the swimlane are stored as new
 * performers, and when a value falls in the assignment's own swimlane the method can hand back a
 * reassign or add-to-team request.
 */
using System;
using System.Collections;
using System.Xml;
using Microsoft.SharePoint;
using ZenteVex.Core;
using ZenteVex.Form;
using ZenteVex.Model;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Page
{
    public partial class FillOutFormPage : AssignmentPageCommon
    {
        #region Shared Methods
        /// <summary>
        /// Returns null unless some control with DisplayType "2" or "3" produces a complete user
        /// for the assignment's current swimlane who differs from the assignment's actor; a later
        /// such match replaces an earlier one. theHashtable must hold the form XML under "FormXml"
        /// whenever a control has UseAt set, and its "xd:binding" entry is only used in a warning.
        /// Performer records are written through context as a side effect, so they are stored even
        /// when the return value is null.
        /// </summary>
        private WorkflowParticipantInfo ProcessWorkflowParticipantControlsPre5(SPWeb theWeb, WFContext context, WFProcess theProcess, WFAssignment theAssignment, IForm theForm, Hashtable theHashtable)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
                logger.Debug("Hashtable: {0}", LogUtility.GetString(theHashtable));
            
            // Assigned only inside the delegate below and read after it, so it is the one channel
            // through which the elevated work reports a reassign or add-to-team request.
            WorkflowParticipantInfo theReturn = null;

            // Everything up to the end of the delegate runs through
            // SVCoreUtility.RunWithElevatedPrivileges. The inconsistent-length and
            // unknown-swimlane exceptions thrown further down are outside the inner try block, so
            // this method does not catch them.
            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                logger.Info("About to get the form zombie.");
                // The zombie comes from the page's form and viewName fields. Its
                // WorkflowParticipantControls list holds one Hashtable of string settings per
                // control, as the loop below casts each item that way.
                FormZombie z = form.GetFormZombie(viewName);
                logger.Info("Got the form zombie.");

                logger.Info("About to get the Workflow Participant Controls.");
                ArrayList aWorkflowParticipantControls = z.WorkflowParticipantControls;
                logger.Info("Got the Workflow Participant Controls.");

                XmlDocument aFormXml = null;
                XmlNamespaceManager aFormXmlNSManager = null;
                Hashtable aParticipantTable = null;
                WFActivityDef aActivityDef = null;
                string aCurrentSwimlane = null;

                // The participant table and current swimlane are loaded only when there is at
                // least one control; with none, the loop below never runs, so aParticipantTable
                // staying null does no harm.
                if (aWorkflowParticipantControls.Count > 0)
                {
                    logger.Info("Workflow Participant Controls number more than 0.");

                    logger.Info("About to get the Workflow Participants.");
                    // Maps a swimlane name to an object[] of IPerformer values already assigned in
                    // this process. Later steps cast entries that way and treat a missing or
                    // zero-length entry as a swimlane that is still open.
                    aParticipantTable = SVUtility.GetWorkflowParticipants(context, theProcess);
                    logger.Info("Got the Workflow Participants.");

                    if (logger.IsDebugEnabled)
                        logger.Debug("Workflow Participant Table: {0}", LogUtility.GetString(aParticipantTable));

                    if (theAssignment != null)
                    {
                        logger.Info("Assignment is non-null.");

                        // The current swimlane is the performer name of the activity behind this
                        // assignment. Without an assignment or an activity definition it stays
                        // null, which keeps every later comparison with it false.
                        aActivityDef = SVUtility.GetActivityDef(context, theAssignment.getId(), configurationContext.svDT);
                        if (aActivityDef != null)
                        {
                            aCurrentSwimlane = aActivityDef.getPerformer();
                            if (logger.IsDebugEnabled)
                                logger.Debug("Current Swimlane: {0}", aCurrentSwimlane);
                        }
                    }
                }

                logger.Info("About to iterate through the Workflow Participant Controls.");
                // Controls are handled one after another and independently, except that the parsed
                // form document, once loaded, is shared by all of them.
                foreach (Hashtable aWFParticipant in aWorkflowParticipantControls)
                {
                    // Settings are compared as strings: "-1" turns ReassignSwimLane and
                    // CommaSeparated on, and DisplayType "2" or "3" selects reassign or
                    // add-to-team. A missing key compares unequal and leaves the flag off.
                    bool aReassignSwimLane = (string)aWFParticipant["ReassignSwimLane"] == ("-1");
                    bool aReassign = (string)aWFParticipant["DisplayType"] == ("2");
                    bool aAddToTeam = (string)aWFParticipant["DisplayType"] == ("3");
                    // When set, the current swimlane may be refilled from the form even when it
                    // already has performers.
                    bool aRetrieveUserData = aReassign || aAddToTeam;
                    bool aCommaSeparated = aWFParticipant["CommaSeparated"] != null && ((string)aWFParticipant["CommaSeparated"]) == ("-1");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Should Reassign: {0}", aReassign);
                        logger.Debug("Should Reassign Swimlane: {0}", aReassignSwimLane);
                        logger.Debug("Should Add To Team: {0}", aAddToTeam);
                        logger.Debug("Should Retrieve User Data: {0}", aRetrieveUserData);
                        logger.Debug("Comma Separated: {0}", aCommaSeparated);
                        logger.Debug("Swimlane: {0}", (string)aWFParticipant["SwimLane"]);
                    }

                    // Only controls whose UseAt setting is "-1" read values from form data; every
                    // other control just logs a warning at the end of the loop body.
                    if ((string)aWFParticipant["UseAt"] == ("-1"))
                    {
                        logger.Info("UseAt is true.");

                        // The form XML is parsed on the first control that needs it and reused by
                        // later ones. LoadXml throws an XmlException for malformed text, and that
                        // happens before the try block below, so that block does not catch it.
                        if (aFormXml == null)
                        {
                            logger.Info("Form Document is null.");

                            logger.Info("About to get the form document.");
                            string aFormXmlStr = (string)theHashtable["FormXml"];
                            if (logger.IsDebugEnabled)
                                logger.Debug("Form XML: {0}", aFormXmlStr);

                            aFormXml = new XmlDocument();
                            aFormXml.LoadXml(aFormXmlStr);
                            // The namespace manager lets the prefixed element names in the XPath
                            // queries below resolve against the form's namespaces.
                            aFormXmlNSManager = FormUtility.LoadXmlNamespace(aFormXml);
                            logger.Info("Got the form document.");
                        }

                        // Empty arrays rather than null, so the Length checks further down still
                        // work when a path is not configured or nothing is found.
                        string[] aLoginNames = new string[0];
                        string[] aEmails = new string[0];
                        string[] aFullNames = new string[0];

                        // The three field paths and the swimlane come from the control's settings
                        // and are trimmed. An empty path means that field is not read at all.
                        string aLoginNamePath = SVUtility.SafeToString((string)aWFParticipant["LoginName"]).Trim();
                        string aFullNamePath = SVUtility.SafeToString((string)aWFParticipant["FullName"]).Trim();
                        string aEmailPath = SVUtility.SafeToString((string)aWFParticipant["Email"]).Trim();
                        string aSwimLane = SVUtility.SafeToString((string)aWFParticipant["SwimLane"]).Trim();

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Login Name: {0}", aLoginNamePath);
                            logger.Debug("Full Name: {0}", aFullNamePath);
                            logger.Debug("Email: {0}", aEmailPath);
                            logger.Debug("Swimlane: {0}", aSwimLane);
                        }

                        // A control with no swimlane configured does nothing more.
                        if (aSwimLane.Length > 0)
                        {
                            logger.Info("Swimlane is non-null.");

                            XmlNodeList aFormNodeList = null;

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Participant Hashtable: {0}", LogUtility.GetString(aParticipantTable));
                                logger.Debug("Should Retrieve User Data: {0}", aRetrieveUserData);
                                logger.Debug("Current Swimlane: {0}", aCurrentSwimlane);
                            }

                            // Maps a swimlane name to an ArrayList with exactly three entries in
                            // the order login names, emails, full names. Each entry starts as an
                            // ArrayList and is later replaced by a string[].
                            Hashtable aFormSwimlaneList = new Hashtable();

                            #region See if swimlane is referencing the form repeating sections.

                            try
                            {
                                // The configured swimlane is first tried as a form field name, and
                                // the XPath selects that element anywhere in the document. Each
                                // match is taken as one row whose text names a swimlane and whose
                                // child fields hold the user data. If nothing matches, the
                                // fallback below treats the swimlane as a literal name.
                                string aSwimlaneXPath = "//" + z.GetNameWithPrefix(aSwimLane);
                                if (logger.IsDebugEnabled)
                                    logger.Debug("Swimlane XPath: {0}", aSwimlaneXPath);

                                logger.Info("About to retrieve the swimlanes from the form.");
                                XmlNodeList aSwimlaneNodeList = aFormXml.SelectNodes(aSwimlaneXPath, aFormXmlNSManager);
                                logger.Info("Retrieved the swimlanes from the form.");

                                //  Found a swimlane that references the form, retrieve the values.
                                if (aSwimlaneNodeList != null && aSwimlaneNodeList.Count > 0)
                                {
                                    logger.Info("Swimlane lookup in the form was successful.");

                                    //  Strip Front Slashes if They Exist
                                    string aLoginNamePath2 = aLoginNamePath;
                                    // FindNode is given paths relative to the row node, so leading
                                    // slashes are removed. For example, "//Login" becomes "Login".
                                    // An empty path stays empty, and that field is then filled
                                    // with blanks.
                                    while (aLoginNamePath2.StartsWith("/"))
                                        aLoginNamePath2 = aLoginNamePath2.Substring(1);

                                    string aEmailPath2 = aEmailPath;
                                    while (aEmailPath2.StartsWith("/"))
                                        aEmailPath2 = aEmailPath2.Substring(1);

                                    string aFullNamePath2 = aFullNamePath;
                                    while (aFullNamePath2.StartsWith("/"))
                                        aFullNamePath2 = aFullNamePath2.Substring(1);

                                    // Records lower-cased swimlane-plus-login keys across all rows
                                    // of this control, so the same person is not listed twice for
                                    // one swimlane regardless of case.
                                    Hashtable aUsedUserTable = new Hashtable();

                                    foreach (XmlNode aNode in aSwimlaneNodeList)
                                    {
                                        // Rows with an empty swimlane field are skipped. aSwimLane
                                        // is overwritten with each row's text and keeps the last
                                        // one after the loop.
                                        if (aNode.InnerText != null && aNode.InnerText.Length > 0)
                                        {
                                            aSwimLane = aNode.InnerText;

                                            // A row's swimlane is collected only if it has no
                                            // performers yet, if this control may refill the
                                            // current swimlane, or if ReassignSwimLane is on.
                                            // Swimlanes that already have performers are otherwise
                                            // left alone.
                                            if (aParticipantTable[aSwimLane] == null
                                                    || ((object[])aParticipantTable[aSwimLane]).Length == 0
                                                    || (aRetrieveUserData && aSwimLane == (aCurrentSwimlane))
                                                    || aReassignSwimLane)
                                            {
                                                // The three lists for a swimlane are created on its
                                                // first row, and later rows naming the same swimlane
                                                // append to them.
                                                ArrayList aList = (ArrayList)aFormSwimlaneList[aNode.InnerText];
                                                if (aList == null)
                                                {
                                                    aList = new ArrayList();
                                                    aFormSwimlaneList[aNode.InnerText] = aList;

                                                    aList.Add(new ArrayList());
                                                    aList.Add(new ArrayList());
                                                    aList.Add(new ArrayList());
                                                }

                                                bool aFound = false;

                                                ArrayList aItems = (ArrayList)aList[0];
                                                if (aLoginNamePath2.Length > 0)
                                                {
                                                    XmlNode aField = FormUtility.FindNode(aNode, aFormXmlNSManager, aLoginNamePath2);
                                                    if (aField != null && aField.InnerText.Length > 0)
                                                    {
                                                        // A duplicate login skips the whole row through
                                                        // continue, before anything is added to any list, so
                                                        // the three lists stay aligned by index. Example:
                                                        // rows with logins "Ann" and "ann" for the same
                                                        // swimlane give a single entry.
                                                        if (aUsedUserTable[aSwimLane.ToLower() + aField.InnerText.ToLower()] != null)
                                                            continue;

                                                        aItems.Add(aField.InnerText);
                                                        aFound = true;

                                                        aUsedUserTable[aSwimLane.ToLower() + aField.InnerText.ToLower()] = true;
                                                    }
                                                }
                                                // A blank string, not null, keeps each row at the
                                                // same index in all three lists even when a field is
                                                // missing. Email and full name below follow the same
                                                // rule.
                                                if (!aFound)
                                                    aItems.Add("");

                                                aFound = false;

                                                // Emails and full names are not checked for
                                                // duplicates here; only the login decides whether a
                                                // row is skipped.
                                                aItems = (ArrayList)aList[1];
                                                if (aEmailPath2.Length > 0)
                                                {
                                                    XmlNode aField = FormUtility.FindNode(aNode, aFormXmlNSManager, aEmailPath2);
                                                    if (aField != null && aField.InnerText.Length > 0)
                                                    {
                                                        aItems.Add(aField.InnerText);
                                                        aFound = true;
                                                    }
                                                }
                                                if (!aFound)
                                                    aItems.Add("");

                                                aFound = false;

                                                aItems = (ArrayList)aList[2];
                                                if (aFullNamePath2.Length > 0)
                                                {
                                                    XmlNode aField = FormUtility.FindNode(aNode, aFormXmlNSManager, aFullNamePath2);
                                                    if (aField != null && aField.InnerText.Length > 0)
                                                    {
                                                        aItems.Add(aField.InnerText);
                                                        aFound = true;
                                                    }
                                                }
                                                if (!aFound)
                                                    aItems.Add("");
                                            }
                                        }
                                    }

                                    // Each swimlane's three lists are converted to string arrays
                                    // and written back into the same ArrayList, because the
                                    // processing loop later casts them to string[].
                                    foreach (string aSwimlaneName in aFormSwimlaneList.Keys)
                                    {
                                        ArrayList aAValues = (ArrayList)aFormSwimlaneList[aSwimlaneName];

                                        for (int aX = 0; aX < 3; aX++)
                                        {
                                            ArrayList aTemp = (ArrayList)aAValues[aX];
                                            aAValues[aX] = (string[])aTemp.ToArray(typeof(string));
                                        }

                                        // These locals now reference the arrays held in the table,
                                        // so the user lookup below updates the stored values in
                                        // place.
                                        aLoginNames = (string[])aAValues[0];
                                        aEmails = (string[])aAValues[1];
                                        aFullNames = (string[])aAValues[2];

                                        // User lookups run inside an impersonator scope obtained
                                        // from SVCoreUtility, which is disposed when the block
                                        // ends.
                                        using (ISVCoreImpersonator p = SVCoreUtility.GetSharePointImpersonator())
                                        {
                                            // Each row's site user is looked up by login name,
                                            // then by email, then by full name, stopping at the
                                            // first hit. A found user overwrites all three values
                                            // with the site's stored ones; for example, a row with
                                            // only an email that matches a user gets its login and
                                            // full name filled in. Rows with no match keep their
                                            // form values, blanks included.
                                            for (int aX = 0; aX < aLoginNames.Length; aX++)
                                            {
                                                SVUserCollection aCollection = SVUtility.GetUserCollection(theWeb);
                                                ISVUser aUser = null;
                                                aLoginNamePath = aLoginNames[aX];
                                                if (aLoginNamePath != null && aLoginNamePath.Length > 0)
                                                    aUser = aCollection.GetByUserName(aLoginNamePath);
                                                aEmailPath = aEmails[aX];
                                                if (aEmailPath != null && aEmailPath.Length > 0 && aUser == null)
                                                    aUser = aCollection.GetByEmail(aEmailPath);
                                                aFullNamePath = aFullNames[aX];
                                                if (aFullNamePath != null && aFullNamePath.Length > 0 && aUser == null)
                                                    aUser = aCollection.GetByFullName(aFullNamePath);

                                                if (aUser != null)
                                                {
                                                    aLoginNames[aX] = aUser.LoginName;
                                                    aEmails[aX] = aUser.Email;
                                                    aFullNames[aX] = aUser.Name;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                    aFormSwimlaneList = null;

                            }
                            catch (Exception aEx)
                            {
                                // Any failure while reading rows is logged at debug level and the
                                // partial table is dropped, so the control falls back to treating
                                // the swimlane as a literal name.
                                logger.Debug("Exception thrown (continuing): {0}", aEx.ToString());

                                //  Unable to figure out how the node information is structured, retrieve the values directly
                                aFormSwimlaneList = null;
                            }

                            #endregion

                            // Reached when no row node matched or an exception occurred. aSwimLane
                            // is used directly as the swimlane name, and each configured field
                            // path is run as an XPath over the whole form.
                            if (aFormSwimlaneList == null)
                            {
                                aFormSwimlaneList = new Hashtable();

                                // Uses the same open-swimlane test as the row-based path, so an
                                // already filled swimlane is left alone unless it may be refilled
                                // or reassigned.
                                if (aParticipantTable[aSwimLane] == null
                                        || ((object[])aParticipantTable[aSwimLane]).Length == 0
                                        || (aRetrieveUserData && aSwimLane == (aCurrentSwimlane))
                                        || aReassignSwimLane)
                                {
                                    #region See if swimlane is not referencing form repeating sections and process accordingly.

                                    // One table is shared by login, email and full name, keyed on
                                    // lower-cased swimlane plus value. A text already taken under
                                    // one field is therefore skipped under the others.
                                    Hashtable aUsedUserTable = new Hashtable();
                                    // When at least one path is empty, values are de-duplicated
                                    // and matched to site users. When all three paths are set, the
                                    // else branch reads them directly and does neither.
                                    if (aLoginNamePath.Length == 0 || aEmailPath.Length == 0 || aFullNamePath.Length == 0)
                                    {
                                        if (aLoginNamePath.Length > 0)
                                        {
                                            aFormNodeList = aFormXml.SelectNodes(aLoginNamePath, aFormXmlNSManager);
                                            if (aFormNodeList != null)
                                            {
                                                // A single matching node that contains a comma is
                                                // split into several values only when CommaSeparated
                                                // is on. Example: "ann, bob,ann" splits into three
                                                // parts, is trimmed, and keeps "ann" and "bob",
                                                // giving an array of length 3 whose last slot stays
                                                // null.
                                                if (aFormNodeList.Count == 1 
                                                        && aFormNodeList[0].InnerText.IndexOf(",") > -1
                                                        && aCommaSeparated != (false))
                                                {
                                                    string[] aLoginNamesTemp = aFormNodeList[0].InnerText.Split(new Char[] { ',' });

                                                    aLoginNames = new string[aLoginNamesTemp.Length];

                                                    int aLoginNameCount = 0;
                                                    for (int aX = 0; aX < aLoginNamesTemp.Length; aX++)
                                                    {
                                                        aLoginNamesTemp[aX] = aLoginNamesTemp[aX].Trim();

                                                        if (aLoginNamesTemp[aX].Length > 0
                                                                && aUsedUserTable[aSwimLane.ToLower() + aLoginNamesTemp[aX].ToLower()] == null)
                                                        {
                                                            // The count advances only for kept values, so kept
                                                            // values stay packed at the front and any skipped
                                                            // ones leave null slots at the end.
                                                            aLoginNames[aLoginNameCount++] = aLoginNamesTemp[aX];
                                                            aUsedUserTable[aSwimLane.ToLower() + aLoginNamesTemp[aX].ToLower()] = true;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // Otherwise each matched node gives one value, and
                                                    // the array is sized to the node count. Empty or
                                                    // duplicate values are dropped, leaving null slots
                                                    // at the end.
                                                    aLoginNames = new string[aFormNodeList.Count];
                                                    int aLoginNameCount = 0;

                                                    foreach (XmlNode aNode in aFormNodeList)
                                                    {
                                                        String aTest = SVUtility.SafeToString(aNode.InnerText);
                                                        if (aTest.Length > 0                                                                 
                                                                && aUsedUserTable[aSwimLane.ToLower() + aTest.ToLower()] == null)
                                                        {
                                                            aLoginNames[aLoginNameCount++] = SVUtility.SafeToString(aNode.InnerText);
                                                            aUsedUserTable[aSwimLane.ToLower() + aTest.ToLower()] = true;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // Emails follow the same split-or-per-node rules as login
                                        // names and share the same duplicate table.
                                        if (aEmailPath.Length > 0)
                                        {
                                            aFormNodeList = aFormXml.SelectNodes(aEmailPath, aFormXmlNSManager);
                                            if (aFormNodeList != null)
                                            {
                                                if (aFormNodeList.Count == 1
                                                        && aFormNodeList[0].InnerText.IndexOf(",") > -1
                                                        && aCommaSeparated != (false))
                                                {
                                                    string[] aEmailsTemp = aFormNodeList[0].InnerText.Split(new Char[] { ',' });
                                                    aEmails = new string[aEmailsTemp.Length];
                                                    int aEmailsCount = 0;
                                                    for (int aX = 0; aX < aEmailsTemp.Length; aX++)
                                                    {
                                                        aEmailsTemp[aX] = aEmailsTemp[aX].Trim();

                                                        if (aEmailsTemp[aX].Length > 0
                                                                && aUsedUserTable[aSwimLane.ToLower() + aEmailsTemp[aX].ToLower()] == null)
                                                        {
                                                            aEmails[aEmailsCount++] = aEmailsTemp[aX];
                                                            aUsedUserTable[aSwimLane.ToLower() + aEmailsTemp[aX].ToLower()] = true;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    aEmails = new string[aFormNodeList.Count];
                                                    int aEmailCount = 0;

                                                    foreach (XmlNode aNode in aFormNodeList)
                                                    {
                                                        String aTest = SVUtility.SafeToString(aNode.InnerText);
                                                        if (aTest.Length > 0
                                                                && aUsedUserTable[aSwimLane.ToLower() + aTest.ToLower()] == null)
                                                        {
                                                            aEmails[aEmailCount++] = SVUtility.SafeToString(aNode.InnerText);
                                                            aUsedUserTable[aSwimLane.ToLower() + aTest.ToLower()] = true;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // Full names follow the same rules again, still sharing
                                        // the duplicate table, so a full name spelled exactly like
                                        // an earlier login or email is dropped.
                                        if (aFullNamePath.Length > 0)
                                        {
                                            aFormNodeList = aFormXml.SelectNodes(aFullNamePath, aFormXmlNSManager);
                                            if (aFormNodeList != null)
                                            {
                                                if (aFormNodeList.Count == 1
                                                        && aFormNodeList[0].InnerText.IndexOf(",") > -1
                                                        && aCommaSeparated != (false))
                                                {
                                                    string[] aFullNamesTemp = aFormNodeList[0].InnerText.Split(new Char[] { ',' });
                                                    aFullNames = new string[aFullNamesTemp.Length];
                                                    int aFullNamesCount = 0;
                                                    for (int aX = 0; aX < aFullNamesTemp.Length; aX++)
                                                    {
                                                        aFullNamesTemp[aX] = aFullNamesTemp[aX].Trim();

                                                        if (aFullNamesTemp[aX].Length > 0
                                                                && aUsedUserTable[aSwimLane.ToLower() + aFullNamesTemp[aX].ToLower()] == null)
                                                        {
                                                            aFullNames[aFullNamesCount++] = aFullNamesTemp[aX];
                                                            aUsedUserTable[aSwimLane.ToLower() + aFullNamesTemp[aX].ToLower()] = true;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    aFullNames = new string[aFormNodeList.Count];
                                                    int aFullNamesCount = 0;
                                                    foreach (XmlNode aNode in aFormNodeList)
                                                    {
                                                        String aTest = SVUtility.SafeToString(aNode.InnerText);
                                                        if (aTest.Length > 0
                                                                && aUsedUserTable[aSwimLane.ToLower() + aTest.ToLower()] == null)
                                                        {
                                                            aFullNames[aFullNamesCount++] = SVUtility.SafeToString(aNode.InnerText);
                                                            aUsedUserTable[aSwimLane.ToLower() + aTest.ToLower()] = true;
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // The longest of the three arrays sets how many users are
                                        // looked up. Example: two login nodes and no email or
                                        // full-name path give aMaxNums 2, and the two empty arrays
                                        // are replaced below by two-slot arrays of nulls.
                                        int aMaxNums = Math.Max(aFullNames.Length, aEmails.Length);
                                        aMaxNums = Math.Max(aLoginNames.Length, aMaxNums);

                                        if (aMaxNums > 0)
                                        {
                                            // Only arrays that came back empty are widened; an
                                            // array holding some values keeps its own length.
                                            if (aFullNames.Length == 0)
                                                aFullNames = new string[aMaxNums];
                                            if (aEmails.Length == 0)
                                                aEmails = new string[aMaxNums];
                                            if (aLoginNames.Length == 0)
                                                aLoginNames = new string[aMaxNums];

                                            using (ISVCoreImpersonator p = SVCoreUtility.GetSharePointImpersonator())
                                            {
                                                // Uses the same lookup order as the row-based path:
                                                // login, then email, then full name. Null slots are
                                                // passed over by the null checks.
                                                for (int aX = 0; aX < aMaxNums; aX++)
                                                {
                                                    SVUserCollection aCollection = SVUtility.GetUserCollection(theWeb);
                                                    ISVUser aUser = null;
                                                    aLoginNamePath = aLoginNames[aX];
                                                    if (aLoginNamePath != null && aLoginNamePath.Length > 0)
                                                        aUser = aCollection.GetByUserName(aLoginNamePath);
                                                    aEmailPath = aEmails[aX];
                                                    if (aEmailPath != null && aEmailPath.Length > 0 && aUser == null)
                                                        aUser = aCollection.GetByEmail(aEmailPath);
                                                    aFullNamePath = aFullNames[aX];
                                                    if (aFullNamePath != null && aFullNamePath.Length > 0 && aUser == null)
                                                        aUser = aCollection.GetByFullName(aFullNamePath);

                                                    if (aUser != null)
                                                    {
                                                        aLoginNames[aX] = aUser.LoginName;
                                                        aEmails[aX] = aUser.Email;
                                                        aFullNames[aX] = aUser.Name;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // All three paths are set here, so each node's text is
                                        // copied as is, with no comma splitting, no duplicate
                                        // check and no user lookup. The arrays keep their own node
                                        // counts, which may differ and are checked below.
                                        aFormNodeList = aFormXml.SelectNodes(aLoginNamePath, aFormXmlNSManager);
                                        if (aFormNodeList != null)
                                        {
                                            aLoginNames = new string[aFormNodeList.Count];
                                            int aLoginNameCount = 0;

                                            foreach (XmlNode aNode in aFormNodeList)
                                                aLoginNames[aLoginNameCount++] = SVUtility.SafeToString(aNode.InnerText);
                                        }

                                        aFormNodeList = aFormXml.SelectNodes(aEmailPath, aFormXmlNSManager);
                                        if (aFormNodeList != null)
                                        {
                                            aEmails = new string[aFormNodeList.Count];
                                            int aEmailCount = 0;

                                            foreach (XmlNode aNode in aFormNodeList)
                                                aEmails[aEmailCount++] = SVUtility.SafeToString(aNode.InnerText);
                                        }

                                        aFormNodeList = aFormXml.SelectNodes(aFullNamePath, aFormXmlNSManager);
                                        if (aFormNodeList != null)
                                        {
                                            aFullNames = new string[aFormNodeList.Count];
                                            int aFullNamesCount = 0;

                                            foreach (XmlNode aNode in aFormNodeList)
                                                aFullNames[aFullNamesCount++] = SVUtility.SafeToString(aNode.InnerText);
                                        }
                                    }

                                    #endregion

                                    // The three arrays are stored under the literal swimlane name
                                    // in the same login, email, full-name order as the row-based
                                    // path, so the loop below handles both paths the same way.
                                    ArrayList aFinalValues = new ArrayList();
                                    aFinalValues.Add(aLoginNames);
                                    aFinalValues.Add(aEmails);
                                    aFinalValues.Add(aFullNames);

                                    aFormSwimlaneList[aSwimLane] = aFinalValues;
                                }
                            }

                            // Processes every collected swimlane. The table is empty when the
                            // swimlane was not open for this control.
                            if (aFormSwimlaneList != null && aFormSwimlaneList.Count > 0)
                            {
                                logger.Info("Swimlane hashtable is non-null and length is greater than 0.");

                                foreach (string aKey in aFormSwimlaneList.Keys)
                                {
                                    if (logger.IsDebugEnabled)
                                        logger.Debug("Swimlane key: {0}", aKey);

                                    // From here on, aSwimLane is the swimlane being written, which
                                    // in the row-based path can differ from the control's
                                    // configured one.
                                    aSwimLane = aKey;

                                    ArrayList aValues = (ArrayList)aFormSwimlaneList[aKey];

                                    aLoginNames = (string[])aValues[0];
                                    aEmails = (string[])aValues[1];
                                    aFullNames = (string[])aValues[2];


                                    //  The checks that happen here make the assumption that the arrays will be of equal 
                                    //  length and empty entries are denoted by blank entries (ie "", not null) if there is
                                    //  a gap need to fill the gap.
                                    int aMax = Math.Max(aFullNames.Length, aEmails.Length);
                                    aMax = Math.Max(aLoginNames.Length, aMax);

                                    // Any array that has values must be as long as the longest
                                    // one. Example: 2 logins, 1 email and 2 full names throw the
                                    // inconsistent-repeating-sections error; 2, 0 and 2 do not
                                    // throw, but the empty email array stops this swimlane at the
                                    // next check.
                                    if ((aFullNames.Length > 0 && aFullNames.Length < aMax)
                                            || (aEmails.Length > 0 && aEmails.Length < aMax)
                                            || (aLoginNames.Length > 0 && aLoginNames.Length < aMax))
                                        throw new Exception(rm.GetString("SharePoint.Page.FillOutFormPage.InconsistentRepeatingSections"));

                                    if (logger.IsDebugEnabled)
                                        logger.Debug("Count: {0}", aMax);


                                    // A swimlane is written only when all three arrays have
                                    // entries; otherwise it is passed over without a message.
                                    if (aLoginNames.Length > 0 && aFullNames.Length > 0 && aEmails.Length > 0)
                                    {
                                        logger.Info("Item lengths are greater than 0.");

                                        IWFPerformerDef aDef = null;
                                        // The swimlane must equal a performer definition name of
                                        // the process, compared case-sensitively; an unknown
                                        // swimlane throws with its name in the message.
                                        IList aDefs = theProcess.getDefinition().getPerformerDefs(context);
                                        foreach (IWFPerformerDef aTempDef in aDefs)
                                        {
                                            if (logger.IsDebugEnabled)
                                                logger.Debug("Performer: {0}", aTempDef.getName());

                                            if (aTempDef.getName() == aSwimLane)
                                            {
                                                logger.Info("Found the swimlane definition.");
                                                aDef = aTempDef;
                                                break;
                                            }
                                        }

                                        if (aDef == null)
                                        {
                                            string anTemp = string.Format(rm.GetString("SharePoint.Page.FillOutFormPage.UnknownSwimLane"), aSwimLane);

                                            throw new Exception(anTemp);
                                        }


                                        // Walks the rows by index. Slots may hold null or blank
                                        // values from the earlier steps, so every use below checks
                                        // for them.
                                        for (int aX = 0; aX < aMax; aX++)
                                        {
                                            logger.Info("About to iterate through the items.");

                                            aLoginNamePath = aLoginNames[aX];
                                            aEmailPath = aEmails[aX];
                                            aFullNamePath = aFullNames[aX];

                                            if (!String.IsNullOrEmpty(aLoginNamePath))
                                            {
                                                // An existing login name is rewritten with the
                                                // stored casing and format of the site user. If no
                                                // user is found, the form value is kept as it is.
                                                SVUserCollection aCollection2 = SVUtility.GetUserCollection(theWeb);
                                                ISVUser aUser = aCollection2.GetByUserName(aLoginNamePath);
                                                if (aUser != null)
                                                    aLoginNamePath = aUser.LoginName;
                                            }


                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.Debug("Login Name: {0}", aLoginNamePath);
                                                logger.Debug("Email: {0}", aEmailPath);
                                                logger.Debug("Full Name: {0}", aFullNamePath);
                                            }

                                            logger.Info("About to check if the user is already in the swimlane.");


                                            // Existing performers for this swimlane come from the
                                            // table loaded at the start of the method.
                                            Object[] aPerformers = (Object[])aParticipantTable[aSwimLane];

                                            bool aShouldWrite = true;

                                            if (aPerformers != null)
                                            {
                                                foreach (IPerformer aPerformer in aPerformers)
                                                {
                                                    if (logger.IsDebugEnabled)
                                                        logger.Debug("Considering name: {0}", aPerformer.Name);

                                                    // A login equal to an existing performer's Name,
                                                    // ignoring case, is not stored again, but the
                                                    // request logic below still runs for it.
                                                    if (aLoginNamePath != null && aLoginNamePath.ToLower() == aPerformer.Name.ToLower())
                                                    {
                                                        logger.Info("Name is already in the swimlane.");
                                                        aShouldWrite = false;
                                                        break;
                                                    }
                                                }
                                            }

                                            bool aEvaluteParallel = false;

                                            if (aShouldWrite)
                                            {
                                                logger.Info("Should write is true.");

                                                // A performer is stored only when login, email and
                                                // full name are all non-empty. Otherwise a warning
                                                // names the control's binding and the values it had.
                                                if (aLoginNamePath != null && aLoginNamePath.Length > 0 && aEmailPath != null && aEmailPath.Length > 0 && aFullNamePath != null && aFullNamePath.Length > 0)
                                                {
                                                    logger.Info("Storing a new workflow participant from the form in the swimlane.");

                                                    if (logger.IsDebugEnabled)
                                                    {
                                                        logger.Debug("Process ID: {0}", theProcess.getId());
                                                        logger.Debug("Swimlane: {0}", aSwimLane);
                                                        logger.Debug("Login Name: {0}", aLoginNamePath);
                                                        logger.Debug("Email: {0}", aEmailPath);
                                                        logger.Debug("Full Name: {0}", aFullNamePath);
                                                    }

                                                    // The new performer takes the process ID, the
                                                    // swimlane and the three values; the login is passed
                                                    // both as the third and as the sixth argument.
                                                    WFPerformer aPerformer = new WFPerformer(theProcess.getId(), aSwimLane, aLoginNamePath, aEmailPath, aFullNamePath, aLoginNamePath);
                                                    
                                                    aPerformer.store(context);

                                                    // Marks that this row added a performer. This mark
                                                    // gates both the swimlane reassignment below and the
                                                    // early exit at the end of the loop.
                                                    aEvaluteParallel = true;
                                                }
                                                else
                                                    logger.Warn("The Workflow Participant Control '"
                                                        + (string)theHashtable["xd:binding"]
                                                        + "' did not have all required arguments to assign the workflow participant.  Login Name: '" + aLoginNamePath + "', Full Name: '" + aFullNamePath + "', Email: '" + aEmailPath + "', Swimlane: '" + aSwimLane + "'");
                                            }

                                            // The decisions below need a complete row, whether or
                                            // not it was just stored.
                                            if (aLoginNamePath != null && aLoginNamePath.Length > 0 && aEmailPath != null && aEmailPath.Length > 0 && aFullNamePath != null && aFullNamePath.Length > 0)
                                            {
                                                // aCurrentSwimlane is non-null only when
                                                // theAssignment is, so getActor is called only on an
                                                // existing assignment. A user equal to the current
                                                // actor, ignoring case, produces no request.
                                                if (aSwimLane == (aCurrentSwimlane))
                                                {
                                                    if (aLoginNamePath.ToLower() != theAssignment.getActor().ToLower())
                                                    {
                                                        // DisplayType "2" gives a Reassign result and "3" an
                                                        // AddToTeam result, each with a one-element list of
                                                        // ActorInfo built from the row. A later qualifying
                                                        // row overwrites theReturn.
                                                        if (aReassign)
                                                        {
                                                            logger.Info("Formulating a return for a reassignment.");

                                                            ArrayList aReassignees = new ArrayList();
                                                            aReassignees.Add(new ActorInfo(
                                                                0,
                                                                SVUtility.GetLoginNameHash(aLoginNamePath),
                                                                aLoginNamePath,
                                                                aFullNamePath,
                                                                aEmailPath));

                                                            theReturn = new WorkflowParticipantInfo(WorkflowParticipantInfo.ActionType.Reassign, aReassignees);
                                                        }
                                                        else if (aAddToTeam)
                                                        {
                                                            logger.Info("Formulating a return for an add to team.");

                                                            ArrayList aReassignees = new ArrayList();
                                                            aReassignees.Add(new ActorInfo(
                                                                0,
                                                                SVUtility.GetLoginNameHash(aLoginNamePath),
                                                                aLoginNamePath,
                                                                aFullNamePath,
                                                                aEmailPath));

                                                            theReturn = new WorkflowParticipantInfo(WorkflowParticipantInfo.ActionType.AddToTeam, aReassignees);
                                                        }
                                                    }
                                                }
                                                else if (aReassignSwimLane)
                                                {
                                                    // With ReassignSwimLane on, a swimlane other than
                                                    // the current one and a performer just stored, the
                                                    // record of the first earlier performer is updated
                                                    // with ProcId 0, which the log calls disabling it.
                                                    // Nothing changes when the swimlane had no earlier
                                                    // performers.
                                                    if (aEvaluteParallel)
                                                    {
                                                        logger.Info("Reassign swimlane is set and the current swimlane is different from the referenced.");

                                                        if (aPerformers != null && aPerformers.Length > 0)
                                                        {
                                                            logger.Info("Performers is non-null.");

                                                            if (logger.IsDebugEnabled)
                                                                logger.Debug("Performer Length: {0}", aPerformers.Length);

                                                            IPerformer aPerformer = (IPerformer)aPerformers[0];

                                                            if (logger.IsDebugEnabled)
                                                                logger.Debug("Performer Name: {0}", aPerformer.Name);

                                                            logger.Info("About to query the old swimlane.");
                                                            // The old record is found by swimlane, process ID
                                                            // and the first earlier performer's name; if none is
                                                            // found, nothing is updated.
                                                            WFPerformer aOldSwimlaneUser = WFPerformer.queryByPerformerNameAndKey(context, aSwimLane, theProcess.getId(), aPerformer.Name);
                                                            logger.Info("Queried the old swimlane.");

                                                            if (aOldSwimlaneUser != null)
                                                            {
                                                                logger.Info("The old swimlane is about to be disabled.");
                                                                aOldSwimlaneUser.ProcId = 0;
                                                                aOldSwimlaneUser.Update(context);
                                                                logger.Info("The old swimlane was disabled.");
                                                            }
                                                        }
                                                    }
                                                }
                                            }


                                            // After the first stored performer the loop stops,
                                            // unless the swimlane's definition is of type
                                            // TeamFromRole. Other swimlane types therefore get at
                                            // most one new performer per control, while
                                            // TeamFromRole ones take every complete row.
                                            if (aEvaluteParallel && aDef.getType() != WFPerformerType.TeamFromRole)
                                                break;

                                            logger.Info("Iterated through the items.");
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                        logger.Warn("UseAt was false, indicating a system control is used, so no action was taken in assigning the swimlane '{0}'.",
                               (string)aWFParticipant["SwimLane"]);
                }

                logger.Info("Iterated through the Workflow Participant Controls.");
            });

            trace_logger.Exiting();
            // theReturn is still null here unless some row formed a reassign or add-to-team
            // request inside the delegate.
            return theReturn;
        }
        #endregion Shared Methods
    }
}
