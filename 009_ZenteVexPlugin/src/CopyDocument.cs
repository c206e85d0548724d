/*
 * Copies the current workflow item's document to a SharePoint folder, a file-system directory or
 * both, or instead stages it on disk and queues a background conversion. OnWorkFlowEvent does all
 * of this inside a delegate run with elevated privileges. In that delegate it opens the source
 * item, records which of its fields are editable and parses the action arguments into destination
 * settings. It then takes either the conversion branch, which writes the staged file and calls
 * insertConvertDocEntry, or the copy branch. The copy branch adds the file, copies matching field
 * values, approves it, applies the permission behaviour through CopyItemPermissions and checks the
 * file in. CombineWithinDirectory checks every path written to disk, and the inherited fields
 * hostName, relativeURL, listName, itemId and arguments supply the item context.
 */
using System;
using Microsoft.SharePoint;

using System.Collections;
using System.Collections.Generic;

using System.IO;
using System.Xml;

using System.Web;
using System.Security.Principal;
using Thinktecture.Tools.Web.Services.DynamicProxy;

using ZenteVex.PluginHelper;
using ZenteVex.SVCore;
using System.Text;

namespace ZenteVex.Plugin
{
    /// <summary>
    /// This plugin copies the document of the current item into another
    /// folder, document library or file system directory, or queues its conversion.
    /// </summary>

    public class CopyDocument : PluginCommon, IWFPluginAction
    {
        /// <summary>
        /// Each of the three loggers takes the declaring type's name; trace_logger and timer_logger
        /// add the "Trace." and "Timer." prefixes so their output can be routed separately.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Supplies the localized message formats for the exceptions thrown below, looked up by
        /// keys such as "Plugin.CopyDocumentPlugin.InvalidParameter".
        /// </summary>
        private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.Plugin.DalsaLin", System.Reflection.Assembly.GetExecutingAssembly());

        #region IWFPluginAction Members


        /// <summary>
        /// Kept to satisfy the IWFPluginAction Interface
        /// </summary>
        /// <param name="theXml">Not used</param>
        /// <returns>Always true as this function is not intended to be used</returns>

        public override bool OnWorkFlowEvent(string theXml)
        {
            // This overload does nothing and reports success; all real work is in the
            // parameterless overload.
            return true;
        }
        /// <summary>
        /// Kept to satisfy the IWFPluginAction Interface. This will begin processing
        /// for a WorkFlow action
        /// </summary>

        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();

            // The guard skips building the six debug strings when debug logging is off.
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site Url: " + relativeURL);
                logger.Debug("Host: " + hostName);
                logger.Debug("Web Guid: " + webId);
                logger.Debug("List Name: " + listName);
                logger.Debug("List Guid: " + listId);
                logger.Debug("Item Id: " + itemId);
            }


            // These are declared outside the delegate so it can assign them. They point into the
            // SiteWebPair opened below and are only usable until that pair is disposed.
            SPSite site = null;
            SPWeb web = null;
            SPList list = null;
            SPListItem item = null;

            // This keeps the list argument exactly as given, after substitution. list_name is
            // later replaced by the list's root folder name, but the field copy and check-in need
            // this value to look the list up again.
            string strDestinationListName = string.Empty;

            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                // The pair is opened from host plus relative URL, which is the current item's web,
                // and disposed when the block ends.
                using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
                {

                    site = siteWebPair.Site;
                    web = siteWebPair.Web;
                    list = web.Lists[listName];
                    item = list.GetItemById(itemId);
                    // This lets later writes through this web proceed without SharePoint's form
                    // digest validation.
                    web.AllowUnsafeUpdates = true;

                    logger.Info("About to build field hashtable.");
                    // The table records the title of every source field that is editable, meaning
                    // not read-only, not from the base type and not hidden. Only its keys are used
                    // later, as the set of titles allowed to be copied. Two editable fields with
                    // the same title would make Add throw.
                    Hashtable fields = new Hashtable();
                    foreach (SPField field in list.Fields)
                    {
                        if (!field.ReadOnlyField && !field.FromBaseType && !field.Hidden)
                        {
                            fields.Add(field.Title, item[field.Title]);
                        }
                    }
                    logger.Info("Built field hashtable.");

                    logger.Info("About to process action parameters.");

                    WFParms parms = new WFParms();
                    parms.parse(arguments, false);

                    String[] keys = parms.getKeys();
                    string site_url = null;
                    string folder = null;
                    string list_name = null;
                    string directory = null;
                    bool replace = false;
                    string conversion = "";
                    string filename = null;
                    // The default "None" leaves the copy's permissions untouched unless an
                    // itempermissionbehavior argument is given.
                    string itemPermissionBeheavior = "None";

                    // Keys match case-insensitively. Folder, directory, list, replace and site
                    // values are resolved against the item with PluginUtil.getValue. Any non-empty
                    // key not listed here aborts the action, while an empty key is skipped.
                    foreach (string k in keys)
                    {
                        if (k.ToLower() == "folder")
                        {
                            folder = parms.getParm(k);
                            folder = PluginUtil.getValue(folder, item);
                            // A leading slash is removed so the folder can be appended to a list
                            // name. For example, "/Archive/Q1" becomes "Archive/Q1" and later
                            // "TeamDocs/Archive/Q1".
                            if (folder[0] == '/')
                                folder = folder.Substring(1, folder.Length - 1);
                        }
                        else if (k.ToLower() == "directory")
                        {
                            directory = parms.getParm(k);
                            directory = PluginUtil.getValue(directory, item);
                        }
                        else if (k.ToLower() == "list")
                        {
                            list_name = parms.getParm(k);
                            list_name = PluginUtil.getValue(list_name, item);

                            strDestinationListName = list_name;
                        }
                        else if (k.ToLower() == "replace")
                        {
                            string rep = parms.getParm(k);
                            rep = PluginUtil.getValue(rep, item);
                            // Parsing validates the value: anything other than true or false,
                            // ignoring case and surrounding spaces, throws FormatException and
                            // stops the action.
                            Boolean.Parse(rep);
                        }
                        else if (k.ToLower() == "site")
                        {
                            site_url = parms.getParm(k);
                            site_url = PluginUtil.getValue(site_url, item);
                        }
                        else if (k.ToLower() == "conversion")
                        {
                            // A conversion argument selects the conversion branch, because the
                            // flag tested there is replace. The conversion name also prefixes the
                            // configuration keys Source, Dest, Type and OutType.
                            conversion = parms.getParm(k);
                            replace = true;
                        }
                        else if (k.ToLower() == "name")
                        {
                            filename = parms.getParm(k);

                            if (filename != null)
                            {
                                // Unlike the other arguments, the name goes through
                                // ProcessArgumentSubstitutions instead of PluginUtil.getValue.
                                filename = ProcessArgumentSubstitutions(filename);
                            }
                        }
                        else if (k.ToLower() == "waitforprocessend")
                        {
                            continue; // already processed
                        }
                        else if (k.ToLower() == "itempermissionbehavior")
                        {
                            itemPermissionBeheavior = parms.getParm(k);
                        }
                        else if (k.Length > 0)
                        {
                            string msg = String.Format(rm.GetString("Plugin.CopyDocumentPlugin.InvalidParameter"), k);
                            throw new Exception(msg);
                        }

                    }

                    // The list argument may be a display title. It is resolved on the site
                    // argument's web, or on the current web when no site is given, and turned into
                    // the root folder's URL name that GetFolder expects. For example, a list
                    // titled "Team Docs" whose root folder is "TeamDocs" yields "TeamDocs".
                    if (!String.IsNullOrEmpty(list_name))
                    {
                        SPWeb sourceWeb = null;
                        // Only a web opened here for another site is disposed in the finally
                        // block; the current web belongs to the outer pair and must stay open.
                        SiteWebPair tmp_web = null;

                        if (site_url == null)
                        {
                            sourceWeb = web;
                        }
                        else
                        {
                            tmp_web = SVCoreUtility.GetSiteWebPair(site_url);
                            sourceWeb = tmp_web.Web;
                        }

                        try
                        {
                            SPList dest_list = sourceWeb.Lists[list_name];

                            list_name = dest_list.RootFolder.Name;
                        }
                        finally
                        {
                            if (tmp_web != null)
                                ((IDisposable)tmp_web).Dispose();
                        }
                    }

                    // If no folder was specified and a destination list was, build dest folder from dest list name
                    // Othwerise, build a 2 level path from a passed list name and partial folder
                    if (list_name != null && folder == null)
                    {
                        folder = list_name;
                    }
                    else if (list_name != null && folder != null)
                    {
                        // For example, list "TeamDocs" with folder "Archive" gives
                        // "TeamDocs/Archive", relative to the destination web.
                        folder = list_name + "/" + folder;
                    }

                    // If no site or folder and we have a filename, use current site/folder

                    if (filename != null)
                    {
                        // A name argument alone is enough for a SharePoint copy: a missing site
                        // defaults to the current web, and a missing folder to the source file's
                        // own folder.
                        if (site_url == null)
                        {
                            site_url = web.Url;
                        }

                        if (folder == null)
                        {
                            // The file URL is relative to the site, so "Shared
                            // Documents/Sub/a.docx" gives the folder "Shared Documents/Sub". A URL
                            // without a slash is kept whole.
                            String url = item.File.Url;
                            int idx = url.LastIndexOf("/");
                            if (idx != -1)
                                url = url.Substring(0, idx);
                            folder = url;
                        }
                    }

                    // Need to know where to write the file...

                    if (directory == null)
                    {

                        // If no filesystem path then we need a share point destination

                        if (site_url == null || folder == null)
                            throw new Exception(rm.GetString("Plugin.CopyDocumentPlugin.MissingSiteOrFolder"));
                    }

                    logger.Info("Processed action parameters.");

                    logger.Info("About to copy file.");
                    logger.Info("About to open file as a binary.");

                    // The whole document is read into memory once. These bytes feed the staged
                    // conversion file, the SharePoint copy and the directory copy.
                    byte[] theFile = item.File.OpenBinary();

                    // process conversion

                    if (replace)
                    {
                        logger.Info("About to create a conversion executor.");

                        // Conversion settings are read from the configuration scoped to the
                        // current item's site URL.
                        SVConfigurationContext theConfigurationContext = new SVConfigurationContext(hostName + relativeURL);
                        IGlobalConfiguration configuration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(theConfigurationContext);

                        // Read Source Folder for Conversion

                        string directoryValue = configuration.GetValue(conversion + "Source");
                        if (directoryValue == null || directoryValue.Length == 0)
                        {
                            string msg = String.Format(rm.GetString("Plugin.CopyDocumentPlugin.MissingConfigDirective"), conversion);
                            throw new Exception(msg);
                        }
                        // Staging folders are separated per list and item. For example, a Source
                        // of "C:\Conv\In" with list id G and item 7 gives "C:\Conv\In\G-7".
                        string specificSourcePath = directoryValue + "\\" + list.ID.ToString() + "-" + item.ID;

                        // Read Destination Holding Folder for Conversion

                        directoryValue = configuration.GetValue(conversion + "Dest");
                        if (directoryValue == null || directoryValue.Length == 0)
                        {
                            string msg = String.Format(rm.GetString("Plugin.CopyDocumentPlugin.MissingConfigDirective"), conversion);
                            throw new Exception(msg);
                        }
                        string specificDestPath = directoryValue + "\\" + list.ID.ToString() + "-" + item.ID;

                        // Read Source Type for Conversion. This is what we support for conversions

                        string srcTypes = configuration.GetValue(conversion + "Type");
                        // Type holds the source extensions that this conversion accepts, matched
                        // as text further down.
                        if (srcTypes == null || srcTypes.Length == 0)
                        {
                            string msg = String.Format(rm.GetString("Plugin.CopyDocumentPlugin.MissingConfigDirective"), conversion);
                            throw new Exception(msg);
                        }

                        // Read Output Type for Conversion

                        string dstTypes = configuration.GetValue(conversion + "OutType");
                        if (dstTypes == null || dstTypes.Length == 0)
                        {
                            string msg = String.Format(rm.GetString("Plugin.CopyDocumentPlugin.MissingConfigDirective"), conversion);
                            throw new Exception(msg);
                        }

                        // Get Source Name and extension

                        string sourceName = item.File.Name;

                        if (sourceName != null && sourceName.Length > 0)
                        {
                            // A name without a dot has no extension to check against Type, so it
                            // is rejected.
                            if (sourceName.LastIndexOf(".") == -1)
                            {
                                String msg = String.Format(rm.GetString("Plugin.CopyDocumentPlugin.UnsupportedConversion"), sourceName);
                                throw new Exception(msg);
                            }

                            // The extension is everything after the last dot, so "Report.v2.docx"
                            // gives "docx".
                            String sourceExtension = sourceName.Substring(sourceName.ToLower().LastIndexOf(".") + 1);

                            // This is a case-sensitive substring test. With Type "docx,pdf", both
                            // "docx" and "doc" pass, but "DOCX" fails.
                            if (srcTypes.IndexOf(sourceExtension) == -1)
                            {

                                String msg = String.Format(rm.GetString("Plugin.CopyDocumentPlugin.UnsupportedConversionType"), sourceExtension);
                                throw new Exception(msg);
                            }

                            // Both staging folders are created on demand. CreateDirectory also
                            // creates any missing parent folders.
                            DirectoryInfo myDirectoryInfo = new DirectoryInfo(specificSourcePath);

                            if (!myDirectoryInfo.Exists)
                            {
                                System.IO.Directory.CreateDirectory(specificSourcePath);
                            }

                            myDirectoryInfo = new DirectoryInfo(specificDestPath);

                            if (!myDirectoryInfo.Exists)
                            {
                                System.IO.Directory.CreateDirectory(specificDestPath);
                            }

                            // write source file from document library to file system source path

                            FileStream fs = null;

                            // CombineWithinDirectory rejects a file name that would resolve
                            // outside the staging folder. FileMode.Create overwrites an earlier
                            // staged file with the same name.
                            fs = new FileStream(CombineWithinDirectory(specificSourcePath, sourceName), FileMode.Create, FileAccess.Write);
                            fs.Write(theFile, 0, theFile.Length);
                            fs.Close();
                        }

                        // create new file with destination extension in specific destination path

                        string dest = sourceName.Substring(0, sourceName.ToLower().LastIndexOf("."));

                        // The queued entry carries the staged source path and the expected output
                        // path. For example, "a.docx" with OutType "pdf" gives "<Dest>\G-7\a.pdf".
                        // Nothing is added to SharePoint in this branch; the queued service does
                        // the conversion later.
                        insertConvertDocEntry(site_url, folder, conversion, specificSourcePath + "\\" + sourceName,
                            specificDestPath + "\\" + dest + "." + dstTypes);

                    }
                    else
                    {

                        // The target name is the name argument if it is non-empty, otherwise the
                        // last URL segment, so "Shared Documents/a.docx" gives "a.docx". The same
                        // name is used for the SharePoint copy and the directory copy.
                        string dest = null;
                        if (filename != null && filename.Length > 0)
                        {
                            dest = filename;
                        }
                        else
                        {
                            dest = item.File.Url;
                            dest = dest.Substring(dest.LastIndexOf("/") + 1);
                        }

                        // The SharePoint and file-system destinations are independent; both are
                        // written when site, folder and directory are all set.
                        if (site_url != null && folder != null)
                        {

                            using (SiteWebPair dest_web = SVCoreUtility.GetSiteWebPair(site_url))
                            {
                                SPSite dest_site = dest_web.Site;
                                SPWeb dest_spWeb = dest_web.Web;

                                // The opened web's URL must equal site_url, ignoring case. Any
                                // other result is treated as the destination site not existing.
                                if (!site_url.Equals(dest_spWeb.Url, StringComparison.CurrentCultureIgnoreCase))
                                    throw new Exception("Copy Document: Destination site '" + site_url + "' not found.");

                                dest_spWeb.AllowUnsafeUpdates = true;
                                logger.Info("About to get the destination file collection.");
                                // The folder is resolved relative to the destination web, for
                                // example "TeamDocs/Archive".
                                SPFileCollection files = dest_spWeb.GetFolder(folder).Files;
                                logger.Info("Got the destination file collection.");

                                logger.Info("About to add the file to the destination folder.");

                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Going to add '" + dest + "' to the destination folder.");
                                }

                                // The third argument, true, overwrites an existing file with the
                                // same name; the replace argument does not affect this.
                                SPFile newFile = files.Add(dest, theFile, true);

                                var destListItem = newFile.Item;
                                SPList dest_list = null;  // null says the destination is not a list

                                // Field values are copied only when a list argument was given; a
                                // copy placed through folder or name alone keeps the destination's
                                // defaults.
                                if (!string.IsNullOrEmpty(strDestinationListName))
                                {

                                    logger.Info("About to copy fields.");
                                    logger.Info("About to get the destination fields.");

                                    // This lookup uses the list argument's original value, not the
                                    // root folder name now held in list_name.
                                    dest_list = dest_spWeb.Lists[strDestinationListName];
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("Fields Retrieved: ");

                                        String fieldList = "";
                                        foreach (SPField field in dest_list.Fields)
                                        {
                                            if (fieldList.Length > 0)
                                            {
                                                fieldList += ", ";
                                            }

                                            fieldList += field.Title;
                                        }

                                        logger.Debug(fieldList);

                                    }
                                    SPFieldCollection dest_fields = dest_list.Fields;
                                    logger.Info("Got the destination fields.");

                                    bool attributeChanged = false;

                                    // A destination field is set only when it is editable, its
                                    // title is in the source snapshot and the item's current value
                                    // is not null. Values are read live from item, not from the
                                    // table.
                                    foreach (SPField dest_field in dest_fields)
                                    {
                                        if (logger.IsDebugEnabled)
                                            logger.Debug("Processing field '{0}'.", dest_field.Title);

                                        if (dest_field.ReadOnlyField || dest_field.FromBaseType || dest_field.Hidden)
                                        {
                                            logger.Info("Continuing based on field settings.");
                                        }
                                        else
                                        {
                                            if (fields.Contains(dest_field.Title))
                                            {
                                                if (logger.IsDebugEnabled)
                                                    logger.Debug("Setting field '{0}'.", dest_field.Title);
                                                if (item[dest_field.Title] != null)
                                                {
                                                    destListItem[dest_field.Title] = item[dest_field.Title];
                                                    attributeChanged = true;
                                                }
                                            }
                                        }
                                    }

                                    // Update is called only when at least one field was set, so an
                                    // unchanged item is not saved again.
                                    if (attributeChanged)
                                    {
                                        logger.Info("About to update SharePoint item.");
                                        destListItem.Update();
                                        logger.Info("Updated SharePoint item.");
                                    }

                                    logger.Info("Copied fields.");
                                }

                                // The file is fetched fresh by URL, so the approval and check-in
                                // below work on its state after the field update.
                                SPFile targetFile = dest_spWeb.GetFile(newFile.Url);

                                // approve it for good measure

                                if (Convert.ToInt32(targetFile.Item["_ModerationStatus"]) != 0)
                                {
                                    // A _ModerationStatus of 0 means approved in SharePoint
                                    // content approval. Any other status, such as pending, draft
                                    // or denied, is approved here with an empty comment.
                                    logger.Info("About to set item to approved.");
                                    targetFile.Approve("");
                                    int status = Convert.ToInt32(targetFile.Item["_ModerationStatus"]);
                                    logger.Info("Set item to approved.");
                                }


                                if (itemPermissionBeheavior != null)
                                {
                                    // Matching is case-insensitive, and values other than none,
                                    // duplicate and add change nothing. "duplicate" drops the
                                    // inherited assignments, so the copy gets only the source
                                    // item's visible roles. "add" keeps the inherited assignments
                                    // and adds the source item's roles on top.
                                    switch (itemPermissionBeheavior.ToLower())
                                    {
                                        case "none":
                                            break;
                                        case "duplicate":
                                            newFile.Item.BreakRoleInheritance(false);
                                            this.CopyItemPermissions(item, newFile.Item);
                                            break;
                                        case "add":
                                            newFile.Item.BreakRoleInheritance(true);
                                            this.CopyItemPermissions(item, newFile.Item);
                                            break;
                                    }
                                }



                                // check-in the item if the destination library forces check-out.
                                // this will prevent scheduled publish errors - ZenteVex doesn't show this 
                                // error if the library is not set to force check-out.

                                if (dest_list != null && dest_list.ForceCheckout && targetFile.Level.Equals(SPFileLevel.Checkout))
                                {
                                    // Check-in happens only when a list argument identified
                                    // dest_list, that list forces check-out and the new file is
                                    // still checked out.
                                    logger.Info("About to checkin new copied SharePoint item.");
                                    targetFile.CheckIn("File copied");
                                    logger.Info("Checkedin SharePoint item.");
                                }
                            }
                        }

                        if (directory != null)
                        {
                            if (!Directory.Exists(directory))
                                Directory.CreateDirectory(directory);

                            // The file is written under the same target name. A name that climbs
                            // out of the directory, such as "..\x.docx", is rejected before
                            // anything is written.
                            SVCoreUtility.WriteFileBinary(CombineWithinDirectory(directory, dest), theFile);
                        }
                    }
                }
            });

            trace_logger.Exiting();
            // Reaching this line means the delegate finished; failures inside it surface only as
            // exceptions.
            return true;

        }

        #endregion


        /// <summary>
        /// insertConvertDocEntry - Method creates a ConvertDocExecutor service entry for the passed in 
        /// infomation
        /// <param name="destSite">Site where file is converted to</param>
        /// <param name="destFolder">Dest folder where file is converted to</param>
        /// <param name="type">Conversion type defined in config file</param>
        /// <param name="sourceFile">Full path and file name to source file to convert</param>
        /// <param name="destFile">Full path and file name to destination file of conversion</param>
        /// </summary>

        private void insertConvertDocEntry(string destSite, string destFolder, string type,
            string sourceFile, string destFile)
        {

            trace_logger.Entering();

            // The entry is stamped with the local time at which the conversion was queued.
            DateTime dateValue = DateTime.Now;

            StringWriter theWriter = new StringWriter();
            // The document is built in memory; its root and element names form the payload handed
            // to the service type named in the insert call below.
            XmlTextWriter xmlWriter = new XmlTextWriter(theWriter);
            xmlWriter.WriteStartDocument();
            xmlWriter.WriteStartElement("ConvertDocExecutor");

            // Namespaces declarations

            xmlWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            xmlWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");

            // Write out Elements to Xml

            xmlWriter.WriteElementString("HostName", hostName);
            xmlWriter.WriteElementString("ListId", listId);
            xmlWriter.WriteElementString("WebId", webId);
            xmlWriter.WriteElementString("ListName", listName);
            xmlWriter.WriteElementString("RelativeUrl", relativeURL);
            xmlWriter.WriteElementString("DestSite", destSite);
            xmlWriter.WriteElementString("DestFolder", destFolder);
            xmlWriter.WriteElementString("ItemId", itemId.ToString());
            xmlWriter.WriteElementString("ProcessId", processId.ToString());
            xmlWriter.WriteElementString("ConvertTo", type);
            xmlWriter.WriteElementString("SourceFile", sourceFile);
            xmlWriter.WriteElementString("DestFile", destFile);

            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndDocument();
            xmlWriter.Close();

            // Closing the writer flushes the remaining XML, so ToString returns the complete
            // document including the XML declaration.
            string service_args = theWriter.ToString();

            // The entry is queued under "convertdocument" for the ConvertDocExecutor type in the
            // ZenteVex assembly, scoped to the current site URL.
            WFPluginUtil.InsertServiceEntry(dateValue, "convertdocument", service_args,
                                            SVCoreUtility.ZenteVexAssemblyName, "ZenteVex.Service.ConvertDocExecutor",
                                            hostName + relativeURL);

        }

        /// <summary>
        /// Resolves name against directory and returns the absolute path, or throws if that path is
        /// not inside directory. For example, "D:\out" with "a.pdf" gives "D:\out\a.pdf", while
        /// "..\a.pdf" resolves to "D:\a.pdf" and is rejected. A rooted name also fails, because
        /// Path.Combine then returns that name unchanged.
        /// </summary>
        private static string CombineWithinDirectory(string directory, string name)
        {
            string basePath = Path.GetFullPath(directory);
            string fullPath = Path.GetFullPath(Path.Combine(basePath, name));
            // Adding a trailing separator stops a sibling such as "D:\out2" from passing the
            // prefix test for "D:\out". The comparison ignores case.
            string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Copy Document: File name '" + name + "' is not within directory '" + directory + "'.");
            return fullPath;
        }

        /// <summary>
        /// Gives the destination item one new assignment for each source member, carrying only that
        /// member's non-hidden role definitions. A member whose bindings are all hidden gets no
        /// assignment. OnWorkFlowEvent breaks role inheritance on the destination before calling
        /// this.
        /// </summary>
        private void CopyItemPermissions(SPListItem theSourceItem, SPListItem theDestinationItem)
        {
            SPRoleAssignmentCollection roleAssignments = theSourceItem.RoleAssignments;
            foreach (SPRoleAssignment roleAssignment in roleAssignments)
            {
                bool bFound = false;
                // A fresh assignment is built for the same principal, because the source's
                // assignment belongs to the source item; bindings are added to it one by one.
                SPRoleAssignment ra = new SPRoleAssignment(roleAssignment.Member);

                foreach (SPRoleDefinition role in roleAssignment.RoleDefinitionBindings)
                {
                    if (!role.Hidden)
                    {
                        ra.RoleDefinitionBindings.Add(role);
                        bFound = true;
                    }
                }

                // bFound stays false when every binding of this member was hidden, so no empty
                // assignment is added.
                if (bFound)
                {
                    SPRoleAssignmentCollection destRoleAssignments = theDestinationItem.RoleAssignments;
                    destRoleAssignments.Add(ra);
                }
            }

        }
    }
}
