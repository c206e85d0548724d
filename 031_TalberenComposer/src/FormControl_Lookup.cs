/*
 * Builds the lookup control text from the ctlLookup resource out of twenty-nine settings: ten
 * flags, with the rest strings kept exactly as set. processCustomControl stores the raw binding
 * under the binding key. It stores every setting under its own placeholder key, each through
 * getVariantValue under the binding, with flags written as "-1" for true and "0" for false. It
 * then returns what Utils.ReplaceKeys makes of the resource with that table. ToString lists the
 * same settings on one line.
 */
using System.Collections;
using ComposerFormPackager.Properties;

namespace Talberen.Composer
{
    class FormControl_Lookup : FormCustomControl
    {
        /// <summary>
        /// These first seven strings are passed on without parsing, splitting or checks, so any
        /// comma-separated value stays a single string.
        /// </summary>
        public string datasourcename { get; set; }
        public string table { get; set; }
        public string displaycolumns { get; set; }
        public string searchcolumn { get; set; }
        public string searchoperator { get; set; }
        public string searchkeyfield { get; set; }
        public string setfields { get; set; }
        /// <summary>
        /// This flag and the other bools below are bools only on the object; in the table each
        /// becomes "-1" or "0" before getVariantValue sees it.
        /// </summary>
        public bool autorunatstart { get; set; }
        public bool autorunatend { get; set; }
        public bool fieldchange { get; set; }
        public string fieldchangefield { get; set; }
        /// <summary>
        /// runqueryonly is only encoded into RunQueryOnly; nothing in this class makes it suppress
        /// SetFields or any other key.
        /// </summary>
        public bool runqueryonly { get; set; }
        public bool interactive { get; set; }
        public string interactivetype { get; set; }
        public string dropdownlist { get; set; }
        public bool autowildcardstart { get; set; }
        public bool autowildcardend { get; set; }
        /// <summary>
        /// minimumsearchkeysize, like windowwidth, windowheight and ordinal, is a string even
        /// though it reads as a number. No conversion happens, so a non-numeric value is carried
        /// through unchanged.
        /// </summary>
        public string minimumsearchkeysize { get; set; }
        public bool allowmultiple { get; set; }
        public bool append { get; set; }
        public string rawwhere { get; set; }
        public string autorunlockouts { get; set; }
        public string windowtitle { get; set; }
        public string tabletitle { get; set; }
        public string windowwidth { get; set; }
        public string windowheight { get; set; }
        public string ordinal { get; set; }
        public bool clearwhenempty { get; set; }
        public string imageurl {get; set; }

        /// <summary>
        /// ToString shows the flags in their bool text, True or False, not in the "-1"/"0" form
        /// used in the table.
        /// </summary>
        public override string ToString()
        {
            return "FormControl_Lookup: " +
                "binding(" + binding + ") " +
                "datasourcename(" + datasourcename + ") " +
                "table(" + table + ") " +
                "displaycolumns(" + displaycolumns + ") " +
                "searchcolumn(" + searchcolumn + ") " +
                "searchoperator(" + searchoperator + ") " +
                "searchkeyfield(" + searchkeyfield + ") " +
                "setfields(" + setfields + ") " +
                "autorunatstart(" + autorunatstart + ") " +
                "autorunatend(" + autorunatend + ") " +
                "fieldchange(" + fieldchange + ") " +
                "fieldchangefield(" + fieldchangefield + ") " +
                "runqueryonly(" + runqueryonly + ") " +
                "interactive(" + interactive + ") " +
                "interactivetype(" + interactivetype + ") " +
                "dropdownlist(" + dropdownlist + ") " +
                "autowildcardstart(" + autowildcardstart + ") " +
                "autowildcardend(" + autowildcardend + ") " +
                "minimumsearchkeysize(" + minimumsearchkeysize + ") " +
                "allowmultiple(" + allowmultiple + ") " +
                "append(" + append + ") " +
                "rawwhere(" + rawwhere + ") " +
                "autorunlockouts(" + autorunlockouts + ") " +
                "windowtitle(" + windowtitle + ") " +
                "tabletitle(" + tabletitle + ") " +
                "windowwidth(" + windowwidth + ") " +
                "windowheight(" + windowheight + ") " +
                "ordinal(" + ordinal + ") " +
                "clearwhenempty(" + clearwhenempty + ") " +
                "imageurl(" + imageurl + ")";
        }

        public override string processCustomControl()
        {
            Hashtable h = new Hashtable();
            // binding is stored raw under the binding key, unlike FormHierarchy and SAPLookup,
            // which store Utils.getXPathName of it.
            h["binding"] = binding;
            h["DataSourceName"] = getVariantValue(binding, "DataSourceName", datasourcename);
            h["Table"] = getVariantValue(binding, "Table", table);
            h["DisplayColumns"] = getVariantValue(binding, "DisplayColumns", displaycolumns);
            h["SearchColumn"] = getVariantValue(binding, "SearchColumn", searchcolumn);
            h["SearchOperator"] = getVariantValue(binding, "SearchOperator", searchoperator);
            h["SearchKeyField"] = getVariantValue(binding, "SearchKeyField", searchkeyfield);
            h["SetFields"] = getVariantValue(binding, "SetFields", setfields);
            // The AutoRunAtStart, AutoRunAtEnd and FieldChange flags are independent: setting one
            // does not clear the others, and FieldChangeField is sent whatever FieldChange is.
            h["AutoRunAtStart"] = getVariantValue(binding, "AutoRunAtStart", autorunatstart == true ? "-1" : "0");
            h["AutoRunAtEnd"] = getVariantValue(binding, "AutoRunAtEnd", autorunatend == true ? "-1" : "0");
            h["FieldChange"] = getVariantValue(binding, "FieldChange", fieldchange == true ? "-1" : "0");
            h["FieldChangeField"] = getVariantValue(binding, "FieldChangeField", fieldchangefield);
            h["RunQueryOnly"] = getVariantValue(binding, "RunQueryOnly", runqueryonly == true ? "-1" : "0");
            // Interactive and InteractiveType are also independent; the type string is sent even
            // when interactive is false.
            h["Interactive"] = getVariantValue(binding, "Interactive", interactive == true ? "-1" : "0");
            h["InteractiveType"] = getVariantValue(binding, "InteractiveType", interactivetype);
            h["DropDownList"] = getVariantValue(binding, "DropDownList", dropdownlist);
            // Each wildcard flag is encoded on its own, so both can be true at once.
            h["AutoWildcardStart"] = getVariantValue(binding, "AutoWildcardStart", autowildcardstart == true ? "-1" : "0");
            h["AutoWildcardEnd"] = getVariantValue(binding, "AutoWildcardEnd", autowildcardend == true ? "-1" : "0");
            h["MinimumSearchKeySize"] = getVariantValue(binding, "MinimumSearchKeySize", minimumsearchkeysize);
            h["AllowMultiple"] = getVariantValue(binding, "AllowMultiple", allowmultiple == true ? "-1" : "0");
            h["Append"] = getVariantValue(binding, "Append", append == true ? "-1" : "0");
            h["RawWhere"] = getVariantValue(binding, "RawWhere", rawwhere);
            h["AutorunLockouts"] = getVariantValue(binding, "", autorunlockouts);
            // Window and table titles and sizes are passed through as set, with the sizes still as
            // strings.
            h["WindowTitle"] = getVariantValue(binding, "WindowTitle", windowtitle);
            h["TableTitle"] = getVariantValue(binding, "TableTitle", tabletitle);
            h["WindowWidth"] = getVariantValue(binding, "WindowWidth", windowwidth);
            h["WindowHeight"] = getVariantValue(binding, "WindowHeight", windowheight);
            h["Ordinal"] = getVariantValue(binding, "Ordinal", ordinal);
            h["ClearWhenEmpty"] = getVariantValue(binding, "ClearWhenEmpty", clearwhenempty == true ? "-1" : "0");
            h["ImageUrl"] = getVariantValue(binding, "ImageUrl", imageurl);
            return Utils.ReplaceKeys(Resources.ctlLookup, h);
        }
    }
}
