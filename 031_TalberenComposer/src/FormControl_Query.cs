/*
 * Builds the query control text from the ctlQuery resource. The settings are all strings except
 * the append and clearwhenempty flags. They go into a Hashtable under placeholder keys through
 * getVariantValue under the binding; the raw binding is stored too, and the flags are written as
 * "-1" or "0". Utils.ReplaceKeys then combines the resource with the table, and ToString lists the
 * settings on one line.
 */
using System.Collections;
using ComposerFormPackager.Properties;

namespace Talberen.Composer
{
    class FormControl_Query : FormCustomControl
    {
        /// <summary>
        /// None of the connection settings is validated or combined here; each string reaches
        /// getVariantValue on its own under its own key.
        /// </summary>
        public string datasourcetype { get; set; }
        public string datasource { get; set; }
        public string connectionstring { get; set; }
        public string userprofilenamefield { get; set; }
        public string portalroot { get; set; }
        /// <summary>
        /// query and runat are strings carried without parsing, and runat is not checked against
        /// any set of values here.
        /// </summary>
        public string query { get; set; }
        public string runat { get; set; }
        /// <summary>
        /// ordinal is a string, so ordering values are never compared or converted in this class.
        /// </summary>
        public string ordinal { get; set; }
        public string setfields { get; set; }
        public string changefield { get; set; }
        /// <summary>
        /// append and clearwhenempty are the only flags. ToString uses their bool form and the
        /// table uses "-1"/"0".
        /// </summary>
        public bool append { get; set; }
        public bool clearwhenempty { get; set; }
        public string emptymessage { get; set; }
        public string userid { get; set; }
        public string password { get; set; }

        public override string ToString()
        {
            return "FormControl_Query: " +
                "binding(" + binding + ") " +
                "datasourcetype(" + datasourcetype + ") " +
                "datasource(" + datasource + ") " +
                "connectionstring(" + connectionstring + ") " +
                "userprofilenamefield(" + userprofilenamefield + ") " +
                "portalroot(" + portalroot + ") " +
                "query(" + query + ") " +
                "runat(" + runat + ") " +
                "ordinal(" + ordinal + ") " +
                "setfields(" + setfields + ") " +
                "changefield(" + changefield + ") " +
                "append(" + append + ") " +
                "clearwhenempty(" + clearwhenempty + ") " +
                "emptymessage(" + emptymessage + ") " +
                "userid(" + userid + ") " +
                "password(" + password + ")";
        }

        public override string processCustomControl()
        {
            Hashtable h = new Hashtable();
            // The binding key holds the raw binding, not Utils.getXPathName of it.
            h["binding"] = binding;
            h["DataSourceType"] = getVariantValue(binding, "DataSourceType", datasourcetype);
            h["DataSource"] = getVariantValue(binding, "DataSource", datasource);
            h["ConnectionString"] = getVariantValue(binding, "ConnectionString", connectionstring);
            h["UserProfileNameField"] = getVariantValue(binding, "UserProfileNameField", userprofilenamefield);
            h["PortalRoot"] = getVariantValue(binding, "PortalRoot", portalroot);
            h["Query"] = getVariantValue(binding, "Query", query);
            h["RunAt"] = getVariantValue(binding, "RunAt", runat);
            h["Ordinal"] = getVariantValue(binding, "Ordinal", ordinal);
            h["SetFields"] = getVariantValue(binding, "SetFields", setfields);
            h["ChangeField"] = getVariantValue(binding, "ChangeField", changefield);
            h["Append"] = getVariantValue(binding, "Append", append == true ? "-1" : "0");
            h["ClearWhenEmpty"] = getVariantValue(binding, "ClearWhenEmpty", clearwhenempty == true ? "-1" : "0");
            h["EmptyMessage"] = getVariantValue(binding, "EmptyMessage", emptymessage);
            h["UserId"] = getVariantValue(binding, "UserId", userid);
            h["Password"] = getVariantValue(binding, "Password", password);
            return Utils.ReplaceKeys(Resources.ctlQuery, h);
        }
    }
}
