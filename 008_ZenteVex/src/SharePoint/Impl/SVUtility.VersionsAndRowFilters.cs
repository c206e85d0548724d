/*
 * Provides SharePoint helpers on the partial SVUtility class: pruning file versions that no
 * workflow process or reverted-version record refers to, writing a workflow status into a
 * configured list column either on a local item or through the remote loader, and filtering
 * workflow rows by an evaluated filter expression or by Manage Lists rights. It also holds small
 * standalone helpers for hashing, random bytes, character classes, URL authority and protocol
 * rewriting, time span formatting and comment truncation. The DataTable filters delete rows and
 * then commit with AcceptChanges, while the list-based filters build a new list. Both permission
 * filters keep a per-web rights cache keyed by the concatenated site and web GUID strings.
 */
using System;
using System.Collections;

using System.Text;
using System.Data;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

using RaltaFen;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using ZenteVex.WorkFlow.Eval;
using ZenteVex.SVRemotable;
using ZenteVex.Model;
using Microsoft.SharePoint;

namespace ZenteVex.SharePoint.Impl
{
    /// <summary>
    /// This class contains utility functions specific to SharePoint.
    /// </summary>
    public partial class SVUtility
    {
        /// <summary>
        /// Keeps the file versions referenced by workflow processes or reverted-version properties,
        /// plus every version newer than the newest referenced one, and deletes the older
        /// unreferenced versions. Nothing is deleted if no version is referenced.
        /// </summary>
        public static void DeleteNonZenteVexVersions(ZenteVex.WorkFlow.WFContext theContext, Microsoft.SharePoint.SPWeb theWeb, string theReferenceId)
        {
            trace_logger.Entering();


            // Get a hash of the process IDs that exist.
            Hashtable aSeenVersions = new Hashtable();
            // One SVDateTime built from the web is reused for every process fetch below.
            ZenteVex.SVCore.SVDateTime aSVDateTime = new SVCore.SVDateTime(theWeb);
            long[] aProcessIds = GetProcessIds(theContext, theWeb, theReferenceId);
            foreach (long aProcessId in aProcessIds)
            {
                if (logger.IsDebugEnabled) logger.Debug("Getting process with id {0}.", aProcessId);
                WFProcess aProcess = ZenteVex.WorkFlow.WFProcess.fetch(theContext, aProcessId, aSVDateTime);
                // The process's second reference ID is used as a version number; a non-empty value
                // that is not an integer makes Convert.ToInt32 throw and stops the method.
                if (aProcess.getReferenceId2() != null && aProcess.getReferenceId2().Length > 0)
                    aSeenVersions[Convert.ToInt32(aProcess.getReferenceId2())] = 1;
            }

            // Get a hash of the reverted reversion number.
            ItemProperty[] someItemProperties = ItemProperty.Query(theContext, Core.Constants.ITEM_PROPERTY_ITEM_DATA_TYPE, theReferenceId, Core.Constants.REVERTED_VERSION_KEY);
            // Version numbers stored as reverted-version properties for this reference are
            // protected in the same way as process-referenced versions.
            for (int i = 0; i < someItemProperties.Length; i++)
                aSeenVersions[Convert.ToInt32(someItemProperties[i].Value)] = 1;

            // Get the file
            SPFile aFile = GetFile(theReferenceId, theWeb);
            // If GetFile finds no file, no versions are examined or deleted.
            if (aFile != null)
            {
                // Find all of the versions of this file
                ArrayList aVersions = new ArrayList();
                for (int i = 0; i < aFile.Versions.Count; i++)
                {
                    SPFileVersion aVersion = aFile.Versions[i];
                    aVersions.Add(aVersion.ID);
                }
                // SPFile.Versions holds the earlier versions, so the current UIVersion is added to
                // let it be weighed like the others.
                aVersions.Add(aFile.UIVersion);
                aVersions.Sort();
                // Sorting and then reversing puts the newest version first, which the walk below
                // depends on.
                aVersions.Reverse();

                // See which versions are not in the hash.  Delete them.
                bool foundOneSeen = false;
                // For example, with versions 5, 4, 3, 2, 1 and only 3 seen: 5 and 4 are kept
                // because nothing seen has been met yet, 3 sets foundOneSeen, and 2 and 1 are
                // deleted.
                for (int i = 0; i < aVersions.Count; i++)
                {
                    Microsoft.SharePoint.SPSecurity.CodeToRunElevated d = null;
                    // This local is declared inside the loop, so each delegate captures the
                    // version number of its own iteration.
                    int aVersion = (int)aVersions[i];
                    if (aSeenVersions[aVersion] == null)
                    {
                        // Make sure that we don't delete all versions.
                        // If there are no non-ZenteVex versions associated
                        // with it, then we stop deleting.

                        logger.Info("About to see if a ZenteVex version has been seen.");
                        // Unseen versions that come before the first seen one in the descending
                        // walk are always kept.
                        if (foundOneSeen)
                        {
                            if (logger.IsDebugEnabled) logger.Debug("Deleting version '{0}' of the file '{1}'.", aVersion, aFile.Url);

                            logger.Info("About to call DeleteByID().");

                            if (d == null){
                            d = delegate
                            {

                                // Had to elevate because authors don't have the right to delete versions (SPFile.Delete).
                                {
                                    using (RemoteInterfaceFactory aFactory = new RemoteInterfaceFactory())
                                    {
                                        // The deletion goes through the remote loader, addressed
                                        // by site ID, web ID, file URL and version number; the
                                        // factory is disposed after each call.
                                        aFactory.Loader.DeleteFileVersion(theWeb.Site.ID, theWeb.ID, aFile.Url, aVersion);
                                    }

                                }
                                return;
                            };}
                            // The delegate runs under elevated privileges because, per the comment
                            // above, authors cannot delete versions themselves.
                            ZenteVex.SVCore.SVCoreUtility.RunWithElevatedPrivileges(d);
                            logger.Info("Called DeleteByID().");
                        }
                    }
                    else
                    {
                        // Once set, this flag stays true, so every later unseen version in the
                        // walk is deleted.
                        foundOneSeen = true;
                    }
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Looks up the status column name configured for the item's site, web and list and writes
        /// the status's enum name into that field of the given item. It does nothing when no column
        /// is configured.
        /// </summary>
        public static void SetZenteVexProcessStatus(Microsoft.SharePoint.SPWeb theWeb, SPListItem theListItem, WFProcessState theProcessStatus)
        {
            trace_logger.Entering();

            Core.IConfigurationFactory aConfigurationFactory = (Core.IConfigurationFactory)Core.InstanceFactory.GetInstance().GetClassInstance(typeof(Core.IConfigurationFactory));
            SVCore.SVConfigurationContext aContext = new SVCore.SVConfigurationContext(theWeb.Url);
            Core.IConfiguration aConfiguration = aConfigurationFactory.GetConfiguration(aContext);
            // The empty-string default means an unconfigured key skips the update instead of
            // failing.
            string aProcessStatusColumn = aConfiguration.GetValue(ZenteVex.Core.Constants.PROCESS_STATUS_COLUMN_KEY, "", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), theListItem.ParentList.ID.ToString());
            if (aProcessStatusColumn != null && aProcessStatusColumn.Length > 0)
            {
                // A missing column or a failed assignment is logged as a warning and ignored. The
                // field is only set on the item object; this method makes no Update call.
                try
                {
                    // In case the deskstop workflow is not installed update the "ProcessStatus" column if it exists
                    theListItem[aProcessStatusColumn] = theProcessStatus.ToString();

                }
                catch (Exception e)
                {
                    logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Same status write as SetZenteVexProcessStatus, but for callers holding only GUIDs and a
        /// reference ID. The list GUID is taken from the reference ID and the update goes through
        /// the remote loader.
        /// </summary>
        public static void SetZenteVexProcessStatusRemote(System.Guid theSiteGuid, System.Guid theWebGuid, string theReferenceId, WFProcessState theProcessStatus)
        {
            trace_logger.Entering();

            Core.IConfigurationFactory aConfigurationFactory = (Core.IConfigurationFactory)Core.InstanceFactory.GetInstance().GetClassInstance(typeof(Core.IConfigurationFactory));
            SVCore.SVConfigurationContext aContext = new SVCore.SVConfigurationContext(theSiteGuid, theWebGuid);
            Core.IConfiguration aConfiguration = aConfigurationFactory.GetConfiguration(aContext);
            string aProcessStatusColumn = aConfiguration.GetValue(ZenteVex.Core.Constants.PROCESS_STATUS_COLUMN_KEY, "", theSiteGuid.ToString(), theWebGuid.ToString(), new ReferenceId(theReferenceId).GetListGuid());
            if (aProcessStatusColumn != null && aProcessStatusColumn.Length > 0)
            {
                // The loader takes a column-to-value table; here it holds one entry, the status
                // column mapped to the enum name.
                Hashtable aValues = new Hashtable();
                aValues[aProcessStatusColumn] = theProcessStatus.ToString();
                try
                {
                    // In case the deskstop workflow is not installed update the "ProcessStatus" column if it exists
                    using (RemoteInterfaceFactory aFactory = new RemoteInterfaceFactory())
                    {
                        // Any failure, including one from creating or disposing the factory, is
                        // logged and swallowed, so the caller gets no signal that the update
                        // failed.
                        aFactory.Loader.UpdateFieldsSimple(aValues, theReferenceId, theSiteGuid, theWebGuid);
                    }
                }
                catch (Exception e)
                {
                    logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Gets random bytes.
        /// </summary>
        /// <param name="theBuffer">The buffer to fill.</param>
        public static void GetRandomBytes(byte[] theBuffer)
        {
            // Fills the whole buffer from the class's shared rng field; a zero-length buffer is
            // left unchanged.
            rng.GetBytes(theBuffer);
        }

        /// <summary>
        /// This method takes a string and computes a hashcode value for it.
        /// </summary>
        /// <param name="s">The string to be hashed.</param>
        /// <returns>A String value containing the hashed string.</returns>
        public static String GetUniqueIdentifier(String s)
        {
            // Equal inputs always give equal identifiers. A null string throws from GetBytes.
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            MD5CryptoServiceProvider provider = new MD5CryptoServiceProvider();
            byte[] hashedSequence = provider.ComputeHash(bytes);

            // The 16-byte MD5 digest becomes a 24-character Base64 string before HtmlizeBase64
            // rewrites it.
            string id = Convert.ToBase64String(hashedSequence);

            id = ZenteVex.SVCore.SVCoreUtility.HtmlizeBase64(id);

            return id;
        }

        public static string GetSignature(byte[] theBytes)
        {
            // Passes straight through to the SVCore helper of the same name.
            return ZenteVex.SVCore.SVCoreUtility.GetSignature(theBytes);
        }

        public static bool IsAlphabetic(char theChar)
        {
            // Only ASCII letters count, so accented letters such as 'é' return false.
            return ((theChar >= 'a' && theChar <= 'z')
                    || (theChar >= 'A' && theChar <= 'Z'));
        }

        public static bool IsNumeric(char theChar)
        {
            // Only the ASCII digits '0' to '9' count; other Unicode digits return false.
            return (theChar >= '0' && theChar <= '9');
        }

        public static bool IsAlphaNumeric(char theChar)
        {
            return (IsNumeric(theChar) || IsAlphabetic(theChar));
        }

        /// <summary>
        /// Returns the host, with any non-default port, from an http or https URL. Any other string
        /// is returned as given, minus trailing slashes.
        /// </summary>
        public static string GetAuthority(string theUrl)
        {
            // Null or empty input throws ArgumentException rather than returning an empty
            // authority.
            if (theUrl == null || theUrl.Length == 0)
                throw new ArgumentException("Invalid argument to GetAuthority.");

            string authority = theUrl;
            //remove any protocol prefixes
            if (theUrl.ToLower().StartsWith("http"))
            {
                Uri anUri = new Uri(theUrl);
                authority = anUri.Authority;
            }

            // Strips every trailing slash, so a plain "server//" becomes "server".
            while (authority.EndsWith("/"))
                authority = authority.Substring(0, authority.Length - 1);

            return authority;
        }

        public static string ReplaceAuthority(string theUrl, string theNewAuthority)
        {
            trace_logger.Entering();

            // theUrl must be absolute or the Uri constructor throws.
            Uri aUri = new Uri(theUrl);
            //Remove any http: and https: prefixes
            if (theNewAuthority.ToLower().StartsWith("http:") || theNewAuthority.ToLower().StartsWith("https:"))
            {
                Uri tempUri = new Uri(theNewAuthority);
                theNewAuthority = tempUri.Authority;
            }
            // PathAndQuery does not include a fragment, so any "#..." part of the original URL is
            // lost.
            string aNewUrl = aUri.Scheme + "://" + theNewAuthority + aUri.PathAndQuery;
            if (logger.IsDebugEnabled) logger.Debug("Return: {0}", aNewUrl);

            trace_logger.Exiting();

            return aNewUrl;
        }

        public static string ReplaceProtocol(string theUrl, string theNewProtocol)
        {
            trace_logger.Entering();

            string aNewUrl = theUrl;
            if (theUrl.IndexOf("://") != -1)
            {
                aNewUrl = theNewProtocol + "://" + theUrl.Substring(theUrl.IndexOf("://") + 3);
            }
            if (logger.IsDebugEnabled) logger.Debug("Return: {0}", aNewUrl);

            trace_logger.Exiting();

            return aNewUrl;
        }

        /// <summary>
        /// This method converts a given time span into a suitable string.
        /// </summary>
        /// <param name="ts">The time span value.</param>
        /// <returns>The string representation.</returns>
        public static string GetTimeSpan(TimeSpan ts)
        {
            // Milliseconds and seconds are removed first so that the output shows only days, hours
            // and minutes.
            if (ts.Milliseconds > 0)
            {
                ts = ts.Subtract(new TimeSpan(0, 0, 0, 0, ts.Milliseconds));
            }

            if (ts.Seconds > 0)
            {
                ts = ts.Subtract(new TimeSpan(0, 0, 0, ts.Seconds, 0));
            }

            // TimeSpan.ToString gives "[d.]hh:mm:ss" with a ".fffffff" suffix when sub-millisecond
            // ticks remain.
            string str = ts.ToString();

            // Two dots means both a day part and a fraction are present, so the fraction is cut
            // off; with only one dot, the cut at the last colon below removes any fraction anyway.
            if (str.LastIndexOf(".") != str.IndexOf("."))
            {
                str = str.Substring(0, str.LastIndexOf("."));
            }

            str = str.Replace(".", " D ");

            // Drops the seconds field. For example, 1 day 2 h 3 min 4.5 s becomes "1.02:03:00",
            // then "1 D 02:03:00", then "1 D 02:03".
            str = str.Substring(0, str.LastIndexOf(":"));

            // A whole number of days loses its empty clock part, so exactly 2 days gives "2 D",
            // while 45 minutes gives "00:45".
            str = str.Replace(" 00:00", "");

            return str;
        }

        public static string GetTimeSpan(DateTime theStartDate, DateTime theEndDate)
        {
            // A start later than the end gives a negative span.
            TimeSpan aTimeSpan = theEndDate.Subtract(theStartDate);

            return GetTimeSpan(aTimeSpan);
        }

        /// <summary>
        /// Extension method that converts the comments with SafeToString and caps them at 4000
        /// characters.
        /// </summary>
        public static string TruncateComments(this string theComments)
        {
            string theString = SafeToString(theComments);
            if(theString.Length > 4000)
                theString = theString.Substring(0, 4000);
            return theString;
        }

        /// <summary>
        /// Evaluates the filter expression against each row's workflow process and deletes rows
        /// that fail it or fail to evaluate. It stops once theMaxRows rows have been kept, leaving
        /// the rest of the table unevaluated.
        /// </summary>
        public static void GetFilteredDataRows(WFContext theContext, DataTable theDataTable, string theFilter, Microsoft.SharePoint.SPUser theUser, int theMaxRows)
        {
            trace_logger.Entering();

            int aVisibleCount = 0;
            SVDateTime aSVDateTime = new SVDateTime(theUser);

            /*
             * Filter out the rows that wouldn't show on the view.
             */
            foreach (DataRow aRow in theDataTable.Rows)
            {
                try
                {
                    // This is a performance killer (fetching the data).
                    WFProcess aProcess = WFProcess.fetch(theContext, (long)aRow["ProcessId"], aSVDateTime);
                    Evaluator anEvaluator = new Evaluator(aProcess, theContext, aSVDateTime);
                    anEvaluator.LogErrors = false;
                    bool keepRow = false;

                    string aFilter = theFilter;
                    try{
                        keepRow = anEvaluator.EvaluateLogicalExp(aFilter);
                    }
                    catch (Exception ex)
                    {
                        // The first failure is only logged at debug level, because a second
                        // attempt follows.
                        logger.Debug("Exception thrown (continuing): {0}", ex.ToString());
                        /* If there is an exception, we can try again by converting the process into a variables instance. */
                        ReferenceId aRefId = new ReferenceId(aProcess.getReferenceId());
                        // The retry evaluates against a variables view built from the definition's
                        // Context2 and Context GUIDs, the list GUID in the reference ID, the
                        // reference ID and the user. An exception here reaches the outer handler
                        // and deletes the row.
                        IWFVariables aVariables = new VariablesSPImpl(theContext, new Guid(aProcess.getDefinition().getContext2()), new Guid(aProcess.getDefinition().getContext()), new Guid(aRefId.GetListGuid()), aProcess.getReferenceId(), theUser);
                        anEvaluator = new Evaluator(aVariables, theContext, aSVDateTime);
                        anEvaluator.LogErrors = false;
                        keepRow = anEvaluator.EvaluateLogicalExp(aFilter);
                    }

                    if (!keepRow)
                    {
                        aRow.Delete();
                    }
                    else
                    {
                        aVisibleCount += 1;
                        // A theMaxRows of zero or less still keeps the first passing row and then
                        // stops, since a count of 1 already meets the limit.
                        if (aVisibleCount >= theMaxRows)
                            break;
                    }
                }
                catch (Exception e)
                {
                    logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                    // A row whose process cannot be fetched or evaluated is treated as filtered
                    // out.
                    aRow.Delete();
                }
            }

            // Get what we did and persist it
            theDataTable.AcceptChanges();

            trace_logger.Exiting();
        }

        /// <summary>
        /// Returns the rows the current user may see. When manageLists is set, a row is dropped
        /// only if the user lacks Manage Lists rights on the row's web and is not its originator.
        /// </summary>
        public static IList GetPermissionFilteredRows(IList theList, string theCurrentLoginName, string theSiteGuidString, string theWebGuidString, bool manageLists)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("List Count: {0}", theList.Count);
            }

            IList aFilteredRowList = new ArrayList();
            Hashtable aHasManageRightsHash = new Hashtable();
            if (logger.IsDebugEnabled)
                logger.Debug("Inserting '{0}', '{1}' into the hashtable.", theSiteGuidString, theWebGuidString);
            // Seeds the cache with the caller's own web, so that web never triggers a
            // HasManageListsRights call.
            aHasManageRightsHash[theSiteGuidString + theWebGuidString] = manageLists;

            foreach (IWorkflowProcessDataRow aRow in theList)
            {
                bool hasManageRights;
                // Context2 holds the row's site GUID and Context its web GUID; a string that is
                // not a valid GUID makes the Guid constructor throw when the web is not cached.
                String aSiteGuidString = aRow.Context2;
                String aWebGuidString = aRow.Context;
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Process ID: {0}", aRow.ProcessId);
                    logger.Debug("Searching '{0}', '{1}' in the hashtable.", aSiteGuidString, aWebGuidString);
                }

                String aKey = aSiteGuidString + aWebGuidString;
                object anObject = null;
                // A cached false is stored as a boxed false, not null, so denied webs are also
                // served from the cache.
                if ((anObject = aHasManageRightsHash[aKey]) != null)
                {
                    logger.Info("Found in hashtable.");
                    hasManageRights = (bool)anObject;
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Manage Lists on containing web: {0}", hasManageRights);
                    }
                }
                else
                {
                    logger.Info("DID NOT find in hashtable.");
                    // The rights check runs once per distinct site and web pair, even when
                    // manageLists is false and its result cannot exclude anything.
                    hasManageRights = HasManageListsRights(theCurrentLoginName, new Guid(aSiteGuidString), new Guid(aWebGuidString));
                    aHasManageRightsHash[aKey] = hasManageRights;
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Manage Lists on containing web: {0}", hasManageRights);
                    }
                }

                // The originator comparison is ordinal and case-sensitive.
                if (manageLists && !hasManageRights && aRow.Originator != theCurrentLoginName)
                {
                    logger.Info("NOT including the current row.");
                    continue;
                }

                aFilteredRowList.Add(aRow);
            }

            trace_logger.Exiting();

            return aFilteredRowList;
        }

        /// <summary>
        /// DataTable version of the permission filter: it deletes excluded rows in place, commits
        /// them, and returns the rights cache so callers can reuse the per-web results.
        /// </summary>
        public static Hashtable GetPermissionFilteredRows(DataTable theDataTable, string theCurrentLoginName, string theSiteGuidString, string theWebGuidString, bool manageLists)
        {
            trace_logger.Entering();

            if (timer_logger.IsDebugEnabled){
                SVTimerManager.Start(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "(DataTable,String,String,String,bool)");
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Current login name: {0}", theCurrentLoginName);
                logger.Debug("Site GUID: {0}", theSiteGuidString);
                logger.Debug("Web GUID: {0}", theWebGuidString);
                logger.Debug("Manage Lists: {0}", manageLists);
                logger.Debug("Before Row Count: {0}", theDataTable.Rows.Count);
                // Debug dump of each row; a row whose ReferenceId or ContextPath does not cast to
                // string ends the dump silently.
                try
                {
                    for (int j = 0; j < theDataTable.Rows.Count; j++)
                    {
                        logger.Debug("Row {0} Reference ID: {1}", j.ToString(), (string)theDataTable.Rows[j]["ReferenceId"]);
                        logger.Debug("Row {0} Context Path: {1}", j.ToString(), (string)theDataTable.Rows[j]["ContextPath"]);
                    }
                }
                catch (Exception)
                {
                }
            }

            Hashtable aHasManageRightsHash = new Hashtable();
            if (logger.IsDebugEnabled)
                logger.Debug("Inserting '{0}', '{1}' into the hashtable.", theSiteGuidString, theWebGuidString);
            aHasManageRightsHash[theSiteGuidString + theWebGuidString] = manageLists;

            foreach (DataRow aRow in theDataTable.Rows)
            {
                bool hasManageRights;
                // These casts throw if Context2 or Context is not a string, for example DBNull.
                String aSiteGuidString = (string)aRow["Context2"];
                String aWebGuidString = (string)aRow["Context"];
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Process ID: {0}", ((long)aRow["ProcessId"]));
                    logger.Debug("Searching '{0}', '{1}' in the hashtable.", aSiteGuidString, aWebGuidString);
                }

                String aKey = aSiteGuidString + aWebGuidString;
                object anObject = null;
                if ((anObject=aHasManageRightsHash[aKey])!=null)
                {
                    logger.Info("Found in hashtable.");
                    hasManageRights = (bool) anObject;
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Manage Lists on containing web: {0}", hasManageRights);
                    }
                }
                else
                {
                    logger.Info("DID NOT find in hashtable.");
                    hasManageRights = HasManageListsRights(theCurrentLoginName, new Guid(aSiteGuidString), new Guid(aWebGuidString));
                    aHasManageRightsHash[aKey] = hasManageRights;
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Manage Lists on containing web: {0}", hasManageRights);
                    }
                }

                // Rows are only marked Deleted here; AcceptChanges below removes them from Rows.
                if (manageLists && !hasManageRights && (string)aRow["Originator"] != theCurrentLoginName)
                {
                    logger.Info("Has manage lists, is not on containing web, and is not the Originator.");
                    logger.Info("Deleting row in DataTable.");
                    aRow.Delete();
                }
            }

            theDataTable.AcceptChanges();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("After Row Count: {0}", theDataTable.Rows.Count);
                try
                {
                    for (int j = 0; j < theDataTable.Rows.Count; j++)
                    {
                        logger.Debug("Row {0} Reference ID: {1}", j.ToString(), (string)theDataTable.Rows[j]["ReferenceId"]);
                        logger.Debug("Row {0} Context Path: {1}", j.ToString(), (string)theDataTable.Rows[j]["ContextPath"]);
                    }
                }
                catch (Exception)
                {
                }
            }

            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Stop();
            }

            trace_logger.Exiting();

            return aHasManageRightsHash;
        }

        /// <summary>
        /// Convenience overload that passes no reference-ID-to-list-item table.
        /// </summary>
        public static IList GetValidDataRows(IList theRowList, Hashtable theWebStatuses, Hashtable theListStatuses, Hashtable theReferenceIdStatuses, int theMaxRows)
        {
            trace_logger.Entering();

            IList retVal = GetValidDataRows(theRowList, theWebStatuses, theListStatuses, theReferenceIdStatuses, theMaxRows, null);

            trace_logger.Exiting();

            return retVal;
        }

        /// <summary>
        /// Runs the DataTable overload on the table behind the first row, then returns, in input
        /// order, the containers whose rows survived. An empty input returns an empty list without
        /// touching any table.
        /// </summary>
        public static IList GetValidDataRows(IList theRowList, Hashtable theWebStatuses, Hashtable theListStatuses, Hashtable theReferenceIdStatuses, int theMaxRows, Hashtable theReferenceIdToListItem)
        {
            trace_logger.Entering();

            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Start(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "(IList)");
            }

            ArrayList aValidDataRowList = new ArrayList();
            if (theRowList.Count > 0)
            {
                // Every container is assumed to share the first one's DataTable, since only that
                // table is filtered.
                DataTable aDataTable = ((IDataRowContainer)theRowList[0]).Row.Table;
                GetValidDataRows(aDataTable, theWebStatuses, theListStatuses, theReferenceIdStatuses, theMaxRows, theReferenceIdToListItem);
                for (int i = 0; i < theRowList.Count; i++)
                {
                    IDataRowContainer aRowContainer = (IDataRowContainer)theRowList[i];
                    // Checking both states drops rows still marked Deleted as well as rows already
                    // removed from the table after accepted changes.
                    if ((aRowContainer.Row.RowState & DataRowState.Deleted) != DataRowState.Deleted && (aRowContainer.Row.RowState & DataRowState.Detached) != DataRowState.Detached)
                    {
                        aValidDataRowList.Add(aRowContainer);
                    }
                }
            }

            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Stop();
            }

            trace_logger.Exiting();

            return aValidDataRowList;
        }
    }
}
