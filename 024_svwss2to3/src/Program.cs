/*
 * Upgrades stored workflow and form data by multiplying version numbers below 512 by 512, once for
 * each configuration file listed in the registry. Main checks the arguments and calls Process,
 * which walks the numbered ConfigFile registry values, reads each file's LocalUrl and opens a
 * workflow context for that URL. Within one transaction per file, it first collects the reference
 * ids whose referenceid2 is below 512. It then scales those values and the VersionNumber tags in
 * WFProcess, the ItemData values in SVItemProperty, and the SVVersion field of form list items
 * across the SharePoint web application. The SQL steps share the context's connection and
 * transaction, so each reader must be closed before the next command runs, and an exception
 * escaping them rolls back that file's SQL changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using System.Data;
using System.Data.SqlClient;

using Microsoft.Win32;
using ZenteVex.SVCore;
using ZenteVex.SharePoint;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;

using System.Xml;

using System.Text.RegularExpressions;

namespace svwss2to3
{
    class Program
    {

        /// <summary>
        /// MatchEvaluator.  This function takes the value we are looking for and multiples it by 512.
        /// e.g. <VersionNumber>1</VersionNumber> becomes <VersionNumber>512</VersionNumber>
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        private static string ReplaceVersionNumber(Match m)
        {
            // Groups[1] holds only the inner text, e.g. "3" from <VersionNumber>3</VersionNumber>;
            // an empty element yields "" here, which also makes the conversion below throw.
            string x = m.Groups[1].ToString();
            string theReturn = null;

            // Only the first capture group is used, so the tag text is rebuilt here. A non-numeric
            // or out-of-range value makes Convert.ToInt32 throw, which aborts the whole site's
            // transaction in Process. Example: 3 becomes 1536; a value of 512 or more is kept.
            int version = Convert.ToInt32(x);
            theReturn = @"<VersionNumber>" + (version < 512 ? version * 512 : version).ToString() + "</VersionNumber>";

            return theReturn;
        }

        /// <summary>
        /// Returns each distinct referenceid that has at least one WFProcess row with a non-empty
        /// referenceid2 below 512; the list drives both UpdateWFProcess and UpdateSVItemProperty.
        /// </summary>
        private static IList GetUpdatableReferenceIds(WFContext theContext)
        {
            ArrayList theReferenceIds = new ArrayList();

            Console.WriteLine("INFO: About to query for records that should be updated...");
            SqlConnection conn = theContext.getConn();
            SqlCommand command = conn.CreateCommand();
            command.CommandText = "select distinct referenceid from wfprocess where referenceid2 is not null and len(referenceid2) > 0 and referenceid2 < 512";
            // A command on a connection with an active transaction must be given that transaction,
            // or ADO.NET refuses to execute it.
            command.Transaction = theContext.getTransaction();
            SqlDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                int idOrdinal = reader.GetOrdinal("referenceid");
                // GetString needs referenceid to be a string column; a NULL referenceid throws
                // here and the site's transaction is rolled back in Process.
                theReferenceIds.Add(reader.GetString(idOrdinal));
            }
            // Closing the reader frees the shared connection for the commands in the methods that
            // follow.
            reader.Close();

            return theReferenceIds;
        }

        /// <summary>
        /// Works in two passes over the same reference ids: first it scales referenceid2 in place
        /// with SQL, then it rewrites the VersionNumber tags inside miscinfo in memory and writes
        /// each row back.
        /// </summary>
        private static void UpdateWFProcess(WFContext theContext, IList theReferenceIds)
        {
            Console.WriteLine("INFO: About to update the WFProcess table...");
            SqlConnection conn = theContext.getConn();
            SqlCommand command = conn.CreateCommand();
            // One command object is reused for every statement in this method, so its text and
            // parameters are reset before each use.
            command.Transaction = theContext.getTransaction();

            int count = 0;

            foreach (string referenceid in theReferenceIds)
            {
                // Like the select, this update has a "< 512" guard, so only rows of a selected
                // referenceid that are still below 512 are scaled.
                command.CommandText = "update wfprocess set referenceid2 = referenceid2 * 512 where referenceid = @referenceid and referenceid2 is not null and len(referenceid2) > 0 and referenceid2 < 512";
                // Without Clear, the reused command would collect a second @referenceid parameter
                // on the next pass and the statement would fail.
                command.Parameters.Clear();
                command.Parameters.Add("@referenceid", referenceid);

                int number = command.ExecuteNonQuery();
                count += number;
            }

            Console.WriteLine("INFO: Updated " + count + " referenceid2 rows in the WFProcess table.");

            Console.WriteLine("INFO: About to update miscinfo in the WFProcess table...");

            // Maps each row id, stored as a long, to its rewritten miscinfo text, so the writes
            // can happen after the reader is closed.
            Hashtable updateList = new Hashtable();

            foreach (string referenceid in theReferenceIds)
            {
                // Selects every row of the referenceid, not only rows with a small referenceid2,
                // so all of them are written back even when no tag changed.
                command.CommandText = "select id, miscinfo from wfprocess where referenceid = @referenceid";
                command.Parameters.Clear();
                command.Parameters.Add("@referenceid", referenceid);
                SqlDataReader reader = command.ExecuteReader();

                try
                {
                    while (reader.Read())
                    {
                        int OID;
                        long id;
                        OID = reader.GetOrdinal("id");
                        // GetInt64 requires id to be a bigint column; the key type must stay long
                        // to match the cast in the final write loop.
                        id = reader.GetInt64(OID);

                        string miscinfo;
                        OID = reader.GetOrdinal("miscinfo");
                        // A NULL miscinfo throws here, which ends this site's work through the
                        // catch in Process.
                        miscinfo = reader.GetString(OID);

                        // Find the version number
                        string SVVersionMatchPattern = @"<VersionNumber>([^<]*)</VersionNumber>";
                        // Here we initialize the matchEvaluator with our function
                        MatchEvaluator matchEvaluator = new MatchEvaluator(ReplaceVersionNumber);
                        // Every VersionNumber element below 512 is multiplied, so running this
                        // twice leaves converted values alone.
                        miscinfo = Regex.Replace(miscinfo, SVVersionMatchPattern, matchEvaluator);

                        updateList[id] = miscinfo;
                    }
                }
                finally
                {
                    reader.Close();
                }
            }

            // NOTE  The updates are done after the loop above because only one data reader may be open at a time.
            count = 0;
            // The text is set once, and the parameters are cleared for each row; Hashtable order
            // is unspecified, so rows are written in no particular order.
            command.CommandText = "update wfprocess set miscinfo = @MiscInfo where id = @ID";
            foreach (long id in updateList.Keys)
            {
                string miscinfo = (string)updateList[id];
                command.Parameters.Clear();
                command.Parameters.Add("@ID", id);
                command.Parameters.Add("@MiscInfo", miscinfo);

                int number = command.ExecuteNonQuery();
                count += number;
            }

            Console.WriteLine("INFO: Updated " + count + " miscinfo rows in the WFProcess table.");
        }

        /// <summary>
        /// Scales the ItemData values of every given referenceid with one parameterized update per
        /// id and logs the total number of affected rows.
        /// </summary>
        private static void UpdateSVItemProperty(WFContext theContext, IList theReferenceIds)
        {
            Console.WriteLine("INFO: About to update the SVItemProperty table...");
            SqlConnection conn = theContext.getConn();

            // This runs in the same transaction as the WFProcess updates, so a failure here also
            // undoes those updates. Only rows whose value is still below 512 are scaled, so a rerun
            // leaves converted values alone.
            SqlCommand command = new SqlCommand("update svitemproperty set v = v * 512 where referenceid = @referenceid and type = 'ItemData' and v is not null and len(v) != 0 and v < 512");

            Console.WriteLine("INFO: About to set the connection...");
            // Both the connection and the transaction must be set, because this command is created
            // on its own rather than through CreateCommand.
            command.Connection = conn;
            Console.WriteLine("INFO: About to set the transaction...");
            command.Transaction = theContext.getTransaction();

            Console.WriteLine("INFO: About to update values in the SVItemProperty table...");

            int count = 0;
            foreach (string referenceid in theReferenceIds)
            {
                command.Parameters.Clear();
                command.Parameters.Add("@referenceid", referenceid);

                int number = command.ExecuteNonQuery();
                count += number;
            }

            Console.WriteLine("INFO: Updated " + count + " rows in the SVItemProperty table.");
        }

        /// <summary>
        /// Multiplies the SVVersion field of every form list item by 512 where it is still below 512.
        /// </summary>
        /// <param name="theSiteCollection"></param>
        private static void InternalUpdateSVVersion(Microsoft.SharePoint.Administration.SPSiteCollection theSiteCollection)
        {
            // Counts only items actually changed, across every site collection and web visited.
            int count = 0;
            // Visits every site collection in the web application, not only the one at the
            // LocalUrl.
            for (int siteindex = 0; siteindex < theSiteCollection.Count; siteindex++)
            {
                Microsoft.SharePoint.SPSite site = theSiteCollection[siteindex];
                Microsoft.SharePoint.SPWebCollection webs = site.AllWebs;
                for (int webindex = 0; webindex < webs.Count; webindex++)
                {
                    // Each SPWeb is disposed once its lists are done, before the next web is
                    // opened.
                    using (Microsoft.SharePoint.SPWeb web = site.AllWebs[webindex])
                    {
                        web.AllowUnsafeUpdates = true;

                        Console.WriteLine("INFO: Considering lists on site '" + web.Url + "'.");

                        Microsoft.SharePoint.SPListCollection lists = web.Lists;
                        foreach (Microsoft.SharePoint.SPList list in lists)
                        {
                            // Only lists whose BaseTemplate value is 32111 are handled, matching
                            // the "form list" log message; all other lists are skipped.
                            if (((int)(list.BaseTemplate)) == 32111)
                            {
                                Console.WriteLine("INFO: Found a form list named '" + list.Title + "' on site '" + web.Url + "'.");
                                Microsoft.SharePoint.SPListItemCollection items = list.Items;
                                Console.WriteLine("INFO: SPListItemCollection returned: " + items);

                                foreach (Microsoft.SharePoint.SPListItem item in items)
                                {
                                    Console.WriteLine("INFO: About to process item with id '" + item.ID + "'.");
                                    try
                                    {
                                        // This can throw an exception
                                        int version = (int)item["SVVersion"];
                                        Console.WriteLine("INFO: Current version " + version + ".");

                                        // Example: 2 becomes 1024; 512 or more is left alone, so a
                                        // second run changes nothing.
                                        if (version < 512)
                                        {
                                            Console.WriteLine("INFO: Updating the version number on the list item entitled '" + item.Title + "'.");
                                            item["SVVersion"] = version * 512;
                                            item.Update();
                                            count++;
                                        }
                                    }
                                    catch (Exception x)
                                    {
                                        // Item failures are logged and swallowed, so one bad item
                                        // neither stops the loop nor reaches the rollback in
                                        // Process.
                                        Console.WriteLine("WARN: Processing of item with id '" + item.ID + "' threw an exception.  Continuing.");
                                        Console.WriteLine("WARN: Exception: " + x.ToString());
                                    }
                                }
                            }
                        }
                    }
                }
            }
            Console.WriteLine("INFO: Updated " + count + " SharePoint list items.");
        }

        /// <summary>
        /// Opens the site at the URL only to reach its web application; the SPSite is disposed when
        /// the update ends, including on exceptions.
        /// </summary>
        private static void UpdateSVVersion(string theUrl)
        {
            Console.WriteLine("INFO: About to update the SVVersion field in the form lists...");
            using (Microsoft.SharePoint.SPSite site = new Microsoft.SharePoint.SPSite(theUrl))
            {
                Microsoft.SharePoint.Administration.SPWebApplication webApp = site.WebApplication;
                Microsoft.SharePoint.Administration.SPSiteCollection theSiteCollection = webApp.Sites;
                InternalUpdateSVVersion(theSiteCollection);
            }
        }

        /// <summary>
        /// Returns the path stored in the value "ConfigFile" plus index (e.g. "ConfigFile2" for
        /// "2") under the subkey named by CurrentVersion, or null if either key or value is missing
        /// or CurrentVersion is empty.
        /// </summary>
        private static string GetConfigFile(string theIndex)
        {
            string theReturn = null;

            // The registry is read while the object from AssumeAppPoolIdentity is held; the using
            // block disposes it even if a read throws.
            using (ZenteVex.SVCore.RevertToAppPool revertObject = SVCoreUtility.AssumeAppPoolIdentity())
            {
                RegistryKey zenteVexParentKey = Registry.LocalMachine.OpenSubKey(@"Software\ZenteVex");
                if (zenteVexParentKey != null)
                {
                    if (zenteVexParentKey.GetValue("CurrentVersion") != null)
                    {
                        string theValue = zenteVexParentKey.GetValue("CurrentVersion").ToString();
                        if (theValue != null && theValue.Length > 0)
                        {
                            RegistryKey zenteVexVersionKey = Registry.LocalMachine.OpenSubKey(@"Software\ZenteVex" + @"\" + theValue);

                            if (zenteVexVersionKey != null)
                            {
                                if (zenteVexVersionKey.GetValue("ConfigFile" + theIndex) != null)
                                {
                                    theReturn = zenteVexVersionKey.GetValue("ConfigFile" + theIndex).ToString();
                                }
                                zenteVexVersionKey.Close();
                            }
                        }
                    }
                    zenteVexParentKey.Close();
                }
            }

            return theReturn;
        }

        private static void Process(bool processSharePointOnly)
        {
            Console.WriteLine("INFO: Opening and processing registry...");
            string configFile;
            string configIndex = "";
            // The loop stops at the first missing index, so if ConfigFile1 is absent, ConfigFile2
            // is never read.
            while ((configFile = GetConfigFile(configIndex)) != null)
            {
                Console.WriteLine("INFO: Processing configuration file at '" + configFile + "'...");

                XmlDocument theDoc = new XmlDocument();
                // Loading the file and reading the value attribute happen outside the try, so a
                // missing or malformed file, or an add element without a value attribute, throws
                // out of Process and no further files are processed.
                theDoc.Load(configFile);
                XmlNode theNode = theDoc.SelectSingleNode("/configuration/appSettings/add[@key='LocalUrl']");
                String localUrl;
                if (theNode != null)
                {
                    localUrl = theNode.Attributes["value"].Value;

                    using (ContextWrapper wrapper = SVUtility.GetContextWrapper(localUrl))
                    {
                        WFContext theContext = wrapper.GetContext();
                        try
                        {
                            // One transaction covers all SQL changes for this configuration file.
                            theContext.beginTransaction();

                            if (!processSharePointOnly)
                            {
                                // The ids must be read before UpdateWFProcess scales referenceid2,
                                // because afterwards the query no longer matches them;
                                // SVItemProperty reuses the same list.
                                IList theReferenceIds = GetUpdatableReferenceIds(theContext);
                                UpdateWFProcess(theContext, theReferenceIds);
                                UpdateSVItemProperty(theContext, theReferenceIds);
                            }

                            // This step runs even with -sharepointonly; an exception that escapes
                            // it, rather than a per-item one, rolls back the SQL updates above.
                            UpdateSVVersion(localUrl);

                            theContext.commitTransaction();
                        }
                        catch (Exception x)
                        {
                            Console.WriteLine("ERROR: Exception thrown: " + x.ToString());
                            // After the rollback, the loop continues with the next configuration
                            // index.
                            theContext.rollBackTransaction();
                        }
                    }
                }
                else
                {
                    Console.WriteLine("WARN: The 'LocalUrl' was not found in the zentevex.config file.");
                }
                // Produces the index sequence "", "1", "2", and so on, matching the registry value
                // names read by GetConfigFile.
                if (configIndex.Length == 0)
                {
                    configIndex = "1";
                }
                else
                {
                    configIndex = (Convert.ToInt32(configIndex) + 1).ToString();
                }
            }
        }

        static void Main(string[] args)
        {
            bool processSharePointOnly = false;

            bool isOkToGo = true;
            // Every argument is checked, and any unknown one blocks the run: "-sharepointonly -x"
            // prints an error and processes nothing, while a repeated flag is harmless.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-sharepointonly")
                {
                    processSharePointOnly = true;
                }
                else
                {
                    isOkToGo = false;
                    Console.WriteLine("The argument '" + args[i] + "' is invalid.  The only valid argument is '-sharepointonly'.");
                }
            }

            if (isOkToGo)
            {
                Process(processSharePointOnly);
            }
        }
    }
}
