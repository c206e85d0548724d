/*
 * Holds the version accessor, loggers and resource manager of the form implementation, together
 * with the small data types used to describe forms. FormIdentifier turns a four-part key of site,
 * web, item and version into text and back, and works as a hashtable key through matching Equals
 * and GetHashCode. FormInfo bundles an identifier with its element descriptions, and FormMaster
 * and FormFieldMap carry lists and tables built elsewhere. Two IComparer types sort plain strings
 * and hashtables that carry an "Ordinal" entry. A modifier gives history controls an id attribute
 * derived from their binding.
 */
using System;
using System.Web;
using System.Collections;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using System.Resources;


using ZenteVex.SVCore;

using Microsoft.SharePoint;

using ZenteVex.Core;
using ZenteVex.Model;

using ZenteVex.SharePoint.Impl;

using ZenteVex.WorkFlow;

using ZenteVex.NameGen;


namespace ZenteVex.Form
{
	/// <summary> This class process both view and edit forms.
	/// </summary>
	public partial class FormDefaultImpl : IForm
	{
        /// <summary>
        /// Returns the form version number held by this instance.
        /// </summary>
        public int GetVersion()
        {
            return version;
        }

		/// <summary>
		/// MethodBase.GetCurrentMethod() in a static field initializer is the type's static
		/// constructor, so DeclaringType yields the full name of FormDefaultImpl and the logger is
		/// named after the class.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// The "Trace." and "Timer." prefixes give two more logger names for the same class,
		/// distinct from the plain one.
		/// </summary>
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// Resources are read from the "ZenteVex.ZenteVex" base name inside this assembly.
		/// </summary>
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
    }

    /// <summary>
    /// Immutable description of one form element: the field name, the XPath that locates it, and
    /// its type and aggregation strings, all fixed by the constructor.
    /// </summary>
    public class FormElementInfo
    {
        private string field;
        private string xpath;
        private string type;
        private string aggregation;

        public FormElementInfo(string theField, string theXpath, string theType, string theAggregation)
        {
            this.field = theField;
            this.xpath = theXpath;
            this.type = theType;
            this.aggregation = theAggregation;
        }

        public string Field
        {
            get { return field; }
        }

        public string Xpath
        {
            get { return xpath; }
        }

        public string Type
        {
            get { return type; }
        }

        public string Aggregation
        {
            get { return aggregation; }
        }
    }

    /// <summary>
    /// Keeps the list and table passed in as references rather than copies, so later changes by the
    /// caller show through the properties.
    /// </summary>
    public class FormFieldMap
    {
        private ArrayList copyNodes;
        private Hashtable sourceToDestinationHashtable;

        public FormFieldMap(ArrayList theCopyNodes, Hashtable theSourceToDestinationHashtable)
        {
            copyNodes = theCopyNodes;
            sourceToDestinationHashtable = theSourceToDestinationHashtable;
        }

        public ArrayList CopyNodes
        {
            get { return copyNodes; }
        }

        public Hashtable SourceToDestinationHashtable
        {
            get { return sourceToDestinationHashtable; }
        }
    }

    /// <summary>
    /// Identifies a form by site, web, item and version strings, which can be written with ';', '\'
    /// or '/' separators.
    /// </summary>
    public class FormIdentifier
    {
        private string siteGuid;
        private string webGuid;
        private string itemId;
        private string version;

        /// <summary>
        /// Splits on ';' when the text contains one and on '\' otherwise, so "s;w;i;3" and
        /// "s\w\i\3" both give siteGuid "s" and version "3". Text with fewer than four parts throws
        /// IndexOutOfRangeException, parts beyond the fourth are ignored, and the '/' form from
        /// GetUrlPath cannot be read back here.
        /// </summary>
        public FormIdentifier(string theFormId)
        {
            char[] delims = null;

            if (theFormId.IndexOf(";") != -1 )
            {
                delims = new char[1]{';'};
            }
            else
            {
                delims = new char[1]{'\\'};
            }

            string[] chunks = theFormId.Split(delims);

            this.siteGuid = chunks[0];
            this.webGuid = chunks[1];
            this.itemId = chunks[2];
            this.version = chunks[3];
        }

        public FormIdentifier(string theSiteGuid, string theWebGuid, string theItemId, string theVersion)
        {
            this.siteGuid = theSiteGuid;
            this.webGuid = theWebGuid;
            this.itemId = theItemId;
            this.version = theVersion;
        }

        /// <summary>
        /// XORs the hash codes of the non-null parts, and null parts add nothing. Equal identifiers
        /// give equal hashes, but XOR ignores order, so swapping two parts gives the same hash
        /// without the identifiers being equal.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 0;

            if (siteGuid != null)
            {
                hashCode = hashCode ^ siteGuid.GetHashCode();
            }

            if (webGuid != null)
            {
                hashCode = hashCode ^ webGuid.GetHashCode();
            }

            if (itemId != null)
            {
                hashCode = hashCode ^ itemId.GetHashCode();
            }

            if (version != null)
            {
                hashCode = hashCode ^ version.GetHashCode();
            }

            return hashCode;
        }
        
        /// <summary>
        /// String == compares by value, so two identifiers are equal when all four parts hold the
        /// same text, with null matching only null. The is test already fails for null, so null or
        /// any other type gives false.
        /// </summary>
        public override bool Equals(object o)
        {
            bool toReturn = false;
            if (o != null && o is FormIdentifier)
            {
                FormIdentifier item = (FormIdentifier)o;
                toReturn = (this.siteGuid == item.SiteGuid && 
                    this.webGuid == item.WebGuid && 
                    this.itemId == item.ItemId && 
                    this.version == item.Version);
                
            }

            return toReturn;
        }

        public override string ToString()
        {
            return GetStringIdentifier();
        }

        /// <summary>
        /// Writes the ';' form that the string constructor parses back. A null part becomes an
        /// empty string in the result.
        /// </summary>
        public string GetStringIdentifier()
        {
            return SiteGuid + ";" +
                WebGuid + ";" +
                ItemId + ";" +
                Version;
        }

        public string SiteGuid
        {
            get { return siteGuid; }
        }

        public string WebGuid
        {
            get { return webGuid; }
        }

        public string ItemId
        {
            get { return itemId; }
        }

        /// <summary>
        /// Version is the only part that can change after construction. Changing it alters the
        /// hash, so it must not change while the instance is a key in a hashtable.
        /// </summary>
        public string Version
        {
            get { return version; }
            set { version = value; }
        }

        /// <summary>
        /// The '\' form can be parsed by the string constructor, so ids kept as relative file paths
        /// can be turned back into identifiers.
        /// </summary>
        public string GetFileSystemPath()
        {
            return siteGuid + @"\" +
                webGuid + @"\" +
                itemId + @"\" +
                version;
        }

        /// <summary>
        /// Uses '/' as the separator, which the parsing constructor does not split on.
        /// </summary>
        public string GetUrlPath()
        {
            return siteGuid + @"/" +
                webGuid + @"/" +
                itemId + @"/" +
                version;
        }
    }

    public class FormInfo
    {
        private string name;
        private string description;
        private FormIdentifier id;
        private FormElementInfo[] formElementInfos;
        private int lastFormVersion;
        private int sortOrder;
        private bool active;

        public FormInfo(FormIdentifier theId, string theName, string theDescription, 
            FormElementInfo[] theFormElementInfos, int theLastFormVersion, int theSortOrder, bool isActive)
        {
            this.id = theId;
            this.name = theName;
            this.description = theDescription;
            this.formElementInfos = theFormElementInfos;
            this.lastFormVersion = theLastFormVersion;
            this.sortOrder = theSortOrder;
            this.active = isActive;
        }

        /// <summary>
        /// Same as the full constructor except that SortOrder is set to 0.
        /// </summary>
        public FormInfo(FormIdentifier theId, string theName, string theDescription,
            FormElementInfo[] theFormElementInfos, int theLastFormVersion, bool isActive)
        {
            this.id = theId;
            this.name = theName;
            this.description = theDescription;
            this.formElementInfos = theFormElementInfos;
            this.lastFormVersion = theLastFormVersion;
            this.sortOrder = 0;
            this.active = isActive;
        }

        public FormIdentifier Id
        {
            get { return id; }
        }

        public int LastFormVersion
        {
            get { return lastFormVersion; }
        }

        public string Name
        {
            get { return name; }
        }

        public string Description
        {
            get { return description; }
        }

        public FormElementInfo[] FormElementInfos
        {
            get { return formElementInfos; }
        }

        public int SortOrder
        {
            get { return sortOrder; }
        }

        public bool Active
        {
            get { return active; }
        }
    }

    /// <summary>
    /// Binary serialization also serializes both lists, so every element they hold must itself be
    /// serializable.
    /// </summary>
    [Serializable]
    public class FormMaster
    {
        private ArrayList formHierarchyControls;
        private ArrayList formDataExchangeControls;

        public FormMaster(ArrayList theFormHierarchyControls, ArrayList theFormDataExchangeControls)
        {
            this.formHierarchyControls = theFormHierarchyControls;
            this.formDataExchangeControls = theFormDataExchangeControls;
        }

        public ArrayList FormHierarchyControls
        {
            get { return formHierarchyControls; }
        }

        public ArrayList FormDataExchangeControls
        {
            get { return formDataExchangeControls; }
        }
    }

    /// <summary>
    /// Declared in this namespace, so code here that names StringComparer gets this class instead
    /// of System.StringComparer.
    /// </summary>
    class StringComparer : IComparer
    {
        /// <summary>
        /// Compares character codes ordinally and returns the difference at the first mismatch, for
        /// example "abc" against "abd" gives 'c' - 'd' = -1. When one string is a prefix of the
        /// other, the shorter sorts first ("ab" against "abc" gives -1). Equal strings give 0, and
        /// a single null argument throws on Length.
        /// </summary>
        public int Compare(Object x, Object y)  
        {
            string innerX = (string)x;
            string innerY = (string)y;

            int value = 0;

            if (innerX != innerY)
            {
                for(int i = 0, n = Math.Min(innerX.Length, innerY.Length); i < n; i++)
                {
                    char charX = innerX[i];
                    char charY = innerY[i];
                    value = charX - charY;
                    if (value != 0)
                    {
                        break;
                    }
                }
                
                if (value == 0)
                {
                    if (innerX.Length < innerY.Length)
                    {
                        value = -1;
                    }
                    else
                    {
                        value = 1;
                    }
                }
            }

            return value;
        }
    }
    
    class OrdinalComparer : IComparer
    {
        /// <summary>
        /// Orders hashtables by their "Ordinal" string parsed as an integer, with a missing or
        /// empty value counting as 0. For example "3" against "10" returns -7, while a non-numeric
        /// value throws FormatException.
        /// </summary>
        public int Compare(Object x, Object y)  
        {
            Hashtable xItem = (Hashtable)x;
            Hashtable yItem = (Hashtable)y;

            int value = 0;
            if (xItem["Ordinal"] != null && ((string)xItem["Ordinal"]).Length > 0)
            {
                value = Convert.ToInt32((string)xItem["Ordinal"]);
            }

            int otherValue = 0;
            if (yItem["Ordinal"] != null && ((string)yItem["Ordinal"]).Length > 0)
            {
                otherValue = Convert.ToInt32((string)yItem["Ordinal"]);
            }

            return value - otherValue;
        }
    }

    /// <summary>
    /// Used for history controls: it marks the control's XML node with an id built from its
    /// binding.
    /// </summary>
    class CustomControlObjectReplacementModifierHistoryImpl : CustomControlObjectReplacementModifier
    {
        #region CustomControlObjectReplacementModifier Members

        /// <summary>
        /// A missing or empty "xd:binding" throws. Otherwise the id becomes "history_" plus
        /// MakeIdentifier of the binding plus "_span". XmlAttributeCollection.Append replaces any
        /// existing id attribute on the node instead of adding a second one.
        /// </summary>
        public void Modify(XmlNode theNode, Hashtable theItem)
        {
            string binding = (string)theItem["xd:binding"];

            if (binding == null || binding.Length == 0)
            {
                throw new Exception(
                    "You have a History Control without a binding.  All custom controls must be bound to unique fields.");
            }

            binding = "history_" + SVUtility.MakeIdentifier(binding) + "_span";

            XmlAttribute att = theNode.OwnerDocument.CreateAttribute("id");
            att.Value = binding;
            theNode.Attributes.Append(att);
        }

        #endregion
    }
}
