/*
 * Builds the form-validation control text from the ctlFormValidation resource. It carries three
 * regular-expression slots with messages, three comparison slots with messages, nine field
 * strings, and the assembly, vclass and ordinal strings. All of these are held as strings, with no
 * parsing or checks. processCustomControl maps each to a placeholder key, passes it through
 * getVariantValue under the binding, and returns what Utils.ReplaceKeys makes of the resource with
 * the table. ToString lists the same values on one line.
 */
using System.Collections;
using ComposerFormPackager.Properties;

namespace Talberen.Composer
{
    class FormControl_FormValidation : FormCustomControl
    {
        /// <summary>
        /// The digit suffix ties each regexpN to regexpmessageN and to the RegExpN and
        /// RegExpMessageN keys; only slots 0 to 2 exist.
        /// </summary>
        public string regexp0 { get; set; }
        public string regexp1 { get; set; }
        public string regexp2 { get; set; }
        public string regexpmessage0 { get; set; }
        public string regexpmessage1 { get; set; }
        public string regexpmessage2 { get; set; }
        /// <summary>
        /// comparisonN and comparisonmessageN pair up the same way, feeding the ComparisonN and
        /// ComparisonMessageN keys.
        /// </summary>
        public string comparison0 { get; set; }
        public string comparison1 { get; set; }
        public string comparison2 { get; set; }
        public string comparisonmessage0 { get; set; }
        public string comparisonmessage1 { get; set; }
        public string comparisonmessage2 { get; set; }
        /// <summary>
        /// The nine field properties come in three runs, 0-2, 10-12 and 20-22. Each feeds the Field
        /// key with the same digits; for example, field12 fills Field12.
        /// </summary>
        public string field0 { get; set; }
        public string field1 { get; set; }
        public string field2 { get; set; }
        public string field10 { get; set; }
        public string field11 { get; set; }
        public string field12 { get; set; }
        public string field20 { get; set; }
        public string field21 { get; set; }
        public string field22 { get; set; }
        public string assembly { get; set; }
        public string vclass { get; set; }
        /// <summary>
        /// ordinal stays a string and reaches the Ordinal key as given, with no numeric conversion
        /// or check.
        /// </summary>
        public string ordinal { get; set; }

        public override string ToString()
        {
            return "FormControl_FormValidation: " +
                "binding(" + binding + ") " +
                "regexp0(" + regexp0 + ") " +
                "regexp1(" + regexp1 + ") " +
                "regexp2(" + regexp2 + ") " +
                "regexpmessage0(" + regexpmessage0 + ") " +
                "regexpmessage1(" + regexpmessage1 + ") " +
                "regexpmessage2(" + regexpmessage2 + ") " +
                "comparison0(" + comparison0 + ") " +
                "comparison1(" + comparison1 + ") " +
                "comparison2(" + comparison2 + ") " +
                "comparisonmessage0(" + comparisonmessage0 + ") " +
                "comparisonmessage1(" + comparisonmessage1 + ") " +
                "comparisonmessage2(" + comparisonmessage2 + ") " +
                "field0(" + field0 + ") " +
                "field1(" + field1 + ") " +
                "field2(" + field2 + ") " +
                "field10(" + field10 + ") " +
                "field11(" + field11 + ") " +
                "field12(" + field12 + ") " +
                "field20(" + field20 + ") " +
                "field21(" + field21 + ") " +
                "field22(" + field22 + ") " +
                "assembly(" + assembly + ") " +
                "vclass(" + vclass + ") " +
                "ordinal(" + ordinal + ")";
        }

        public override string processCustomControl()
        {
            Hashtable h = new Hashtable();
            // Every line follows one pattern: the key name, the same key passed to
            // getVariantValue, and the matching property. Adding a slot means adding a property, a
            // line here and a ToString entry.
            h["RegExp0"] = getVariantValue(binding, "RegExp0", regexp0);
            h["RegExp1"] = getVariantValue(binding, "RegExp1", regexp1);
            h["RegExp2"] = getVariantValue(binding, "RegExp2", regexp2);
            h["RegExpMessage0"] = getVariantValue(binding, "RegExpMessage0", regexpmessage0);
            h["RegExpMessage1"] = getVariantValue(binding, "RegExpMessage1", regexpmessage1);
            h["RegExpMessage2"] = getVariantValue(binding, "RegExpMessage2", regexpmessage2);
            h["Comparison0"] = getVariantValue(binding, "Comparison0", comparison0);
            h["Comparison1"] = getVariantValue(binding, "Comparison1", comparison1);
            h["Comparison2"] = getVariantValue(binding, "Comparison2", comparison2);
            h["ComparisonMessage0"] = getVariantValue(binding, "ComparisonMessage0", comparisonmessage0);
            h["ComparisonMessage1"] = getVariantValue(binding, "ComparisonMessage1", comparisonmessage1);
            h["ComparisonMessage2"] = getVariantValue(binding, "ComparisonMessage2", comparisonmessage2);
            h["Field0"] = getVariantValue(binding, "Field0", field0);
            h["Field1"] = getVariantValue(binding, "Field1", field1);
            h["Field2"] = getVariantValue(binding, "Field2", field2);
            h["Field10"] = getVariantValue(binding, "Field10", field10);
            h["Field11"] = getVariantValue(binding, "Field11", field11);
            h["Field12"] = getVariantValue(binding, "Field12", field12);
            h["Field20"] = getVariantValue(binding, "Field20", field20);
            h["Field21"] = getVariantValue(binding, "Field21", field21);
            h["Field22"] = getVariantValue(binding, "Field22", field22);
            h["Assembly"] = getVariantValue(binding, "Assembly", assembly);
            // The property is vclass, but both the table key and the name passed to
            // getVariantValue are Class.
            h["Class"] = getVariantValue(binding, "Class", vclass);
            h["Ordinal"] = getVariantValue(binding, "Ordinal", ordinal);
            return Utils.ReplaceKeys(Resources.ctlFormValidation, h);
        }

    }
}
