/*
 * Creates one item in a named SharePoint list from a comma-separated string of Name=Value pairs
 * and saves it with a single Update.
 */
using System;
using System.Collections;
using ZenteVex.SVCore;
using Microsoft.SharePoint;

namespace ZenteVex.Admin.Operation

{
    public class OperationCreateListItemImpl : OperationCommon, IOperation {
        string site;
        string listName;
        string fieldData;

        public OperationCreateListItemImpl(string theSite,
            string theListName, string theFieldData) {

            this.site = theSite;
            this.listName = theListName;
            this.fieldData = theFieldData;
        }

        public void Execute() {

            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(site)) 

            {
                SPSite _site = siteWebPair.Site;    
                SPWeb _web = siteWebPair.Web;

                Hashtable fields = new Hashtable();
                // An entry without '=' throws IndexOutOfRangeException. Text after a second '=' is
                // dropped, so a=b=c sets a to b, and a repeated name keeps its last value.
                string[] fieldData = this.fieldData.Split(',');

                foreach (string field in fieldData) 
                {
                    string[] fieldAssignment = field.Split('=');
                    fields[fieldAssignment[0]] = fieldAssignment[1];
                }

                SPList list = _web.Lists[this.listName];
                SPListItem item = list.Items.Add();

                foreach (string fieldName in fields.Keys) 
                {
                    // An ArgumentException, for example from an unknown field name, skips that
                    // field, and the item is still saved with the remaining fields.
                    try 
                    {
                        SPField field = list.Fields[fieldName];
                        Object value = fields[fieldName];

                        // For user fields the text is used as a key into the web's AllUsers, and
                        // the SPUser found is stored instead of the string.
                        if (field.Type == SPFieldType.User) 
                        {
                            SPUser user = _web.AllUsers[(string)fields[fieldName]];
                            value = user;
                        }

                        item[field.Id] = value ; 
                    } 
                    catch (ArgumentException) 
                    {

                    }

                }
                item.Update() ;
            }
        }
    }
}
