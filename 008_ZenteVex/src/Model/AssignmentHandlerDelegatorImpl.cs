/*
 * Moves a SharePoint list item to a fresh item in the same list. It copies the title, FormXml,
 * attachment XML, version, description and every attachment into a new item, then deletes the
 * original. The four fields locate the item and must be set, through the constructor or the
 * setters, before ProcessAssignment runs. Reading and deleting the original run with elevated
 * privileges, while the new item is added under the caller's own identity. After the call, ItemId
 * and therefore ReferenceId name the new item instead of the old one.
 */
using System;
using System.Collections;
using System.IO;
using System.Resources;
using System.Data.SqlClient;
using Microsoft.SharePoint;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;

namespace ZenteVex.Model{
    /// <summary>
    /// Class that implements the IAssignmentHandler interface.
    /// Processes an assignment by re-creating the referenced list item.
    /// </summary>
    public class AssignmentHandlerDelegatorImpl : IAssignmentHandler{

        //
        // Variables.
        //

        //
        // The site guid.
        //
        private string siteGuid;

        //
        // The web guid.
        //
        private string webGuid;

        //
        // The list guid.
        //
        private string listGuid;

        //
        // The list item id.
        //
        private int itemId;

        /// <summary>
        /// Constructor.
        /// </summary>
        public AssignmentHandlerDelegatorImpl(){
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public AssignmentHandlerDelegatorImpl(string theSiteGuid, string theWebGuid, string theListGuid, int theItemId){
            siteGuid = theSiteGuid;
            webGuid = theWebGuid;
            listGuid = theListGuid;
            itemId = theItemId;
        }

        #region Public Properties

        /// <summary>
        /// GUID of the site.
        /// </summary>
        public string SiteGuid{
            get{
                return siteGuid;
            }
            set{
                siteGuid = value;
            }
        }

        /// <summary>
        /// GUID of the web.
        /// </summary>
        public string WebGuid{
            get{
                return webGuid;
            }
            set{
                webGuid = value;
            }
        }

        /// <summary>
        /// GUID of the list.
        /// </summary>
        public string ListGuid{
            get{
                return listGuid;
            }
            set{
                listGuid = value;
            }
        }

        /// <summary>
        /// ID of the list item.
        /// </summary>
        public int ItemId{
            get{
                return itemId;
            }
            set{
                itemId = value;
            }
        }

        /// <summary>
        /// Reference to the item.
        /// </summary>
        public string ReferenceId{
            get{
                // Joins the list GUID and the item ID with a semicolon, so item 7 gives the list
                // GUID followed by ";7". The value changes after ProcessAssignment because itemId
                // is replaced.
                return ListGuid + ";" + ItemId;
            }
        }

        //
        // Method to process an assignment.
        //
        public void ProcessAssignment(){

            //
            // Create a new list item and move all values
            // from the original list item.
            //
            int version = 0;
            // These locals are filled inside the elevated delegate and read after it, carrying the
            // original item's data out of that block; files maps each attachment name to its
            // bytes.
            Hashtable files = new Hashtable();
            string title = null;
            string formXml = null;
            string attachmentXml = null;
            string description = null;
            // new Guid throws a FormatException if any of the three GUID strings is malformed,
            // before anything is read.
            SVCoreUtility.RunWithElevatedPrivileges((SPSecurity.CodeToRunElevated)delegate(){
                using(SiteWebPair spair = SVCoreUtility.GetSiteWebPair(new Guid(siteGuid), new Guid(webGuid))){
                    SPSite site = spair.Site;
                    SPWeb web = spair.Web;
                    SPList list = web.Lists[new Guid(listGuid)];
                    SPListItem listItem = list.GetItemById(itemId);
                    title = SVCoreUtility.GetListItemValueString(listItem, "Title");
                    formXml = (string)listItem["FormXml"];
                    attachmentXml = SVCoreUtility.GetValidatedAttachmentXML(listItem);
                    // The unboxing casts require SVVersion to hold an int and SVDescription a
                    // string or null; any other stored type throws.
                    version = (int)listItem["SVVersion"];
                    description = (string)listItem["SVDescription"];

                    //    
                    // Copy the attachments.
                    //

                    // Impersonate Credentials
                    IConfigurationFactory configFac = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                    SVConfigurationContext configContext = new SVConfigurationContext(web.Url);
                    IConfiguration cfg = configFac.GetConfiguration(configContext);
                    // The impersonation credentials come from the configuration for the web's URL.
                    // User name and domain default to empty strings, and the password is read
                    // through GetPValue.
                    string usrName = cfg.GetValue(Constants.ZENTEVEX_IMPERSONATION_USERNAME_KEY, "");
                    string userPass = cfg.GetPValue(Constants.ZENTEVEX_IMPERSONATION_PASSWORD_KEY);
                    string domain = cfg.GetValue(Constants.ZENTEVEX_IMPERSONATION_DOMAIN_KEY, "");

                    using (ISVCoreImpersonator impersonator = SVCoreUtility.GetSharePointImpersonator())
                    using (RemoteInterfaceFactory factory = new RemoteInterfaceFactory())
                    {
                        String urlFileSystem = null;
                        // The attachment URL prefix is read from a second copy of the item, opened
                        // by the IDs of the item already in hand, while the impersonator is in
                        // scope.
                        using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(listItem.ParentList.ParentWeb.Site.ID, listItem.ParentList.ParentWeb.ID))
                        {
                            SPSite spSite = pair.Site;
                            SPWeb spWeb = pair.Web;
                            SPList spList = spWeb.Lists[listItem.ParentList.ID];
                            SPListItem item = spList.GetItemById(listItem.ID);
                            urlFileSystem = item.Attachments.UrlPrefix;
                        }
                        // Strip any hostname if embedded in the url (IFilter does not like it)
                        urlFileSystem = SVUtility.GetUrlForRequest(urlFileSystem);
                        for (int i = 0, len = listItem.Attachments.Count; i < len; i++)
                        {
                            string att = listItem.Attachments[i];
                            string urlAttachment = urlFileSystem + att;
                            // The remote loader saves each attachment to a file, which is read
                            // into memory and deleted at once, so only the bytes kept in files
                            // outlive the loop.
                            String filePath = factory.Loader.SaveAttachment(listItem.ParentList.ParentWeb.Site.ID, listItem.ParentList.ParentWeb.ID, urlAttachment, usrName, userPass, domain);
                            Byte[] temp = SVUtility.ReadFileBinary(filePath);
                            File.Delete(filePath);
                            files[att] = temp;
                        }
                    }
                }
            });

            //
            // Cache the old list item ID.
            //
            int theOldItemId = itemId;

            //
            // Perform the actual add of the new list item.
            //
            using(SiteWebPair spair = SVCoreUtility.GetSiteWebPair(new Guid(siteGuid), new Guid(webGuid))){

                SPSite site = spair.Site;
                SPWeb web = spair.Web;

                //
                // Allow unsafe updates.
                //
                web.AllowUnsafeUpdates = true;

                SPList list = web.Lists[new Guid(listGuid)];
                // The new item is added outside the elevated block, so this step runs with the
                // current user's own rights.
                SPListItem item = list.Items.Add();

                //
                // Copy all necessary properties.
                //
                SVCoreUtility.SetListItemValue(item, "Title", title);
                item["FormXml"] = formXml;
                // AttachmentXml receives the validated XML taken from the original item, not its
                // raw field value.
                item["AttachmentXml"] = attachmentXml;
                item["SVVersion"] = version;
                item["SVDescription"] = description;

                //
                // Copy the attachments.
                //
                foreach(string filename in files.Keys){
                    // Attachments are added again under their original file names from the bytes
                    // gathered earlier.
                    item.Attachments.Add(filename, (byte[])files[filename]);
                }

                //
                // Update the item.
                //
                item.Update();

                //
                // Cache the new item id.
                //
                itemId = item.ID;

            }

            //
            // Delete the original list item.
            //
            SVCoreUtility.RunWithElevatedPrivileges((SPSecurity.CodeToRunElevated)delegate(){
                // Deletion comes last, so a failure while adding leaves the original in place. It
                // uses the cached old ID because itemId already names the new item.
                using(SiteWebPair spair = SVCoreUtility.GetSiteWebPair(new Guid(siteGuid), new Guid(webGuid))){
                    SPSite site = spair.Site;
                    SPWeb web = spair.Web;

                    //
                    // Allow unsafe updates.
                    //
                    web.AllowUnsafeUpdates = true;

                    SPList list = web.Lists[new Guid(listGuid)];
                    list.Items.DeleteItemById(theOldItemId);
                }
            });

        }

        #endregion
            


    }

}
