using System;
using System.Collections;
using System.Xml.Serialization;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Impl
{
    /// <summary>
    /// A custom class to deserialize the list map configuration into.
    /// </summary>
    /// <remarks>
    /// This class serves as a table of list types to column name strings.
    /// </remarks>
    public class ListMap
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger
            ( "ZenteVex.SharePoint.Impl.ListMap");

        /// <summary>
        /// The backing pairs.
        /// </summary>
        private ListMapPair[] data;

        /// <summary>
        /// A table mapping list types to column names.
        /// </summary>
        private Hashtable table;
        
        /// <summary>
        /// A no-arg constructor.
        /// </summary>
        public ListMap()
        {
            // The table is filled only by the Data setter, so GetDisplayName returns "Title" for
            // every type until Data is set.
            table = new Hashtable();
        }

        /// <summary>
        /// Gets or Sets the pairs.
        /// </summary>
        public ListMapPair[] Data
        {
            get
            {
                return data;
            }
            set
            {
                // Pairs are added on top of any earlier ones. Setting Data twice, or giving a
                // duplicate list type, makes Hashtable.Add throw, and a null array throws in the
                // foreach.
                data = value;
                foreach (ListMapPair pair in data)
                { 
                    table.Add(pair.ListType, pair.ColumnName);
                
                }   
            }
        }

        /// <summary>
        /// Gets the column name associated with the specified list type.
        /// </summary>
        /// <param name="theListType">
        /// the list type.
        /// </param>
        public string GetDisplayName(int theListType)
        {
            // The boxed int key matches the boxed int keys added from ListMapPair.ListType.
            String displayName = (String)table[theListType];
            

            if (displayName == null)
            {
                logger.Info("ZenteVex.SharePoint.Impl.ListMap did not find a value for list type '" + theListType + 
                    "'.");
                // Any type that is not in the table uses "Title", so a list type missing from the
                // configuration does not stop the lookup.
                displayName = "Title";                
            }

            return displayName;
        }
    }
}
