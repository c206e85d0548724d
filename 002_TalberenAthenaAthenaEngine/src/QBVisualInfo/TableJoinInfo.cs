using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using System.Xml;

namespace Talberen.Athena.AthenaEngine.QBVisualInfo
{
    /// <summary>
    /// This class represents one join
    /// </summary>
    public class TableJoinInfo
    {
        /// <summary>
        /// Plain backing fields for the join's table, alias and field names; the class holds no
        /// check that they agree with each other.
        /// </summary>
        private string leftTableNameField;

        private string rightTableNameField;

        private string leftTableAliasName;

        private string rightTableAliasName;

        private string leftFieldNameField;

        private string rightFieldNameField;

        private string fullyQualifiedLeftFieldNameField;

        private string fullyQualifiedRightFieldNameField;

        private JoinTypeEngine joinTypeField;

        private Operator operatorField;

        /// <summary>
        /// Name of table on Left side of Join
        /// </summary>
        public string LeftTableName
        {
            get
            {
                return this.leftTableNameField;
            }
            set
            {
                this.leftTableNameField = value;
            }
        }

        /// <summary>
        /// Name of table on right side of Join
        /// </summary>
        public string RightTableName
        {
            get
            {
                return this.rightTableNameField;
            }
            set
            {
                this.rightTableNameField = value;
            }
        }

        /// <summary>
        /// Name of Left Table Alias
        /// </summary>
        public string LeftTableAliasName
        {
            get
            {
                return leftTableAliasName;
            }
            set
            {
                leftTableAliasName = value;
            }
        }

        /// <summary>
        /// Name of Right Table Alias
        /// </summary>
        public string RightTableAliasName
        {
            get
            {
                return rightTableAliasName;
            }
            set
            {
                rightTableAliasName = value;
            }
        }

        /// <summary>
        /// Name of joining field on left side
        /// </summary>
        public string LeftFieldName
        {
            get
            {
                return this.leftFieldNameField;
            }
            set
            {
                this.leftFieldNameField = value;
            }
        }

        /// <summary>
        /// Name of joining field on right side
        /// </summary>
        public string RightFieldName
        {
            get
            {
                return this.rightFieldNameField;
            }
            set
            {
                this.rightFieldNameField = value;
            }
        }

        /// <summary>
        /// Fully Qualified name of joining field on left side
        /// </summary>
        public string FullyQualifiedLeftFieldName
        {
            get
            {
                return this.fullyQualifiedLeftFieldNameField;
            }
            set
            {
                this.fullyQualifiedLeftFieldNameField = value;
            }
        }

        /// <summary>
        /// Fully Qualified name of joining field on right side
        /// </summary>
        public string FullyQualifiedRightFieldName
        {
            get
            {
                return this.fullyQualifiedRightFieldNameField;
            }
            set
            {
                this.fullyQualifiedRightFieldNameField = value;
            }
        }

        /// <summary>
        /// Type of join - Left, Right Outer, or Inner
        /// </summary>
        public JoinTypeEngine JoinType
        {
            get
            {
                return this.joinTypeField;
            }
            set
            {
                this.joinTypeField = value;
            }
        }

        /// <summary>
        /// Relational operator in join condition
        /// </summary>
        public Operator Operator
        {
            get
            {
                return this.operatorField;
            }
            set
            {
                this.operatorField = value;
            }
        }

        /// <summary>
        /// Size of joining field on left side
        /// </summary>
        public int LeftFieldSize { get; set; }

        /// <summary>
        /// Size of joining field on right side
        /// </summary>
        public int RightFieldSize { get; set; }

        /// <summary>
        /// Is the left side of the join already created?
        /// </summary>
        public bool IsLeftSideProcessed { get; set; }

        /// <summary>
        /// Is the right side of the join already created?
        /// </summary>
        public bool IsRightSideProcessed { get; set; }

        /// <summary>
        /// Converts a string into an enumerable of join objects.
        /// </summary>
        /// <param name="pstrXMLString">An XML string to deserialize into a collection of in-memory objects.</param>
        /// <returns>IEnumerable type of TableJoinInfo</returns>
        public static IEnumerable<TableJoinInfo> FromXML(string pstrXMLString)
        {
            // XElement.Load throws on a null or malformed string; only the child elements named
            // JoinInfo directly under the root are read, and any others are skipped.
            XElement lobjRoot = XElement.Load(XmlReader.Create(new StringReader(pstrXMLString)));

            // The query runs lazily, so missing elements or bad enum names only throw when the
            // result is enumerated, not on return from this method.
            IEnumerable<TableJoinInfo> lobjJoinInfoCollection = from rootNode in lobjRoot.Elements("JoinInfo")
                                                                select new TableJoinInfo
                                                                {
                                                                    LeftFieldName = (string)rootNode.Element("LeftFieldName"),
                                                                    RightFieldName = (string)rootNode.Element("RightFieldName"),
                                                                    LeftTableAliasName = (string)rootNode.Element("LeftTableAliasName"),
                                                                    RightTableAliasName = (string)rootNode.Element("RightTableAliasName"),
                                                                    LeftTableName = (string)rootNode.Element("LeftTableName"),
                                                                    RightTableName = (string)rootNode.Element("RightTableName"),
                                                                    FullyQualifiedLeftFieldName = (string)rootNode.Element("FullyQualifiedLeftFieldName"),
                                                                    FullyQualifiedRightFieldName = (string)rootNode.Element("FullyQualifiedRightFieldName"),
                                                                    LeftFieldSize = (int)rootNode.Element("LeftFieldSize"),
                                                                    RightFieldSize = (int)rootNode.Element("RightFieldSize"),
                                                                    JoinType = (JoinTypeEngine)Enum.Parse(typeof(JoinTypeEngine), (string)rootNode.Element("JoinType")),
                                                                    Operator = (Operator)Enum.Parse(typeof(Operator), (string)rootNode.Element("Operator"))
                                                                };
            return lobjJoinInfoCollection;
        }

        /// <summary>
        /// Serializes the current collection of join objects into their correspoding XML structure.
        /// </summary>
        /// <param name="pobjJoinInfo"></param>
        /// <returns>An array of XElement to reset the visual info of the query</returns>
        public static XElement[] ToXML(List<TableJoinInfo> pobjJoinInfo)
        {
            // One element per join, in list order; a null list throws here and an empty list gives
            // an empty array.
            XElement[] lobjJoins = new XElement[pobjJoinInfo.Count];

            for (int lintLoop = 0; lintLoop < pobjJoinInfo.Count; lintLoop++)
            {
                TableJoinInfo tableJoinInfo = pobjJoinInfo[lintLoop];

                // Element order differs from FromXML, which is fine because FromXML looks elements
                // up by name, not by position.
                lobjJoins[lintLoop] = new XElement("JoinInfo",
                    new XElement("LeftFieldName", tableJoinInfo.LeftFieldName),
                    new XElement("RightFieldName", tableJoinInfo.RightFieldName),
                    new XElement("RightTableAliasName", tableJoinInfo.RightTableAliasName),
                    new XElement("LeftTableAliasName", tableJoinInfo.LeftTableAliasName),
                    new XElement("LeftTableName", tableJoinInfo.LeftTableName),
                    new XElement("RightTableName", tableJoinInfo.RightTableName),
                    new XElement("FullyQualifiedLeftFieldName", tableJoinInfo.FullyQualifiedLeftFieldName),
                    new XElement("FullyQualifiedRightFieldName", tableJoinInfo.FullyQualifiedRightFieldName),
                    new XElement("LeftFieldSize", tableJoinInfo.LeftFieldSize),
                    new XElement("RightFieldSize", tableJoinInfo.RightFieldSize),
                    new XElement("JoinType", tableJoinInfo.JoinType),
                    new XElement("Operator", tableJoinInfo.Operator)
                );
            }
            return lobjJoins;
        }
    }
}
