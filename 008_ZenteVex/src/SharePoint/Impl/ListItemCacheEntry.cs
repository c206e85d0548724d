/*
 * Keeps raw list item XML strings for one entry, grouped by moderation status into per-status
 * tables keyed by "listId;itemId". Update parses each XML string and checks it has ID, moderation
 * status and list id attributes. It files the string under its status and deletes it from every
 * other status table, so an item sits in at most one table. GetList gathers the stored strings for
 * the requested statuses, and Remove deletes reference ids from every table.
 */
using System;
using System.Collections;

using System.Resources;
using System.Reflection;
using System.Xml;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// An internal class that represents an entry in the ListItemCache.
	/// </summary>
	internal class ListItemCacheEntry
	{
        /// <summary>
        /// The resource manager.
        /// </summary>
        static private ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        private string id;

        /// <summary>
        /// Maps a boxed int moderation status to a Hashtable of reference id to item XML string;
        /// only statuses 1 and 2 get tables, so an item with any other status is dropped from both
        /// and stored nowhere.
        /// </summary>
        private Hashtable moderationStatusToList = new Hashtable();

        internal ListItemCacheEntry( string theId )
        {
            this.id = theId;

            moderationStatusToList[1] = new Hashtable();
            moderationStatusToList[2] = new Hashtable();
        }

        /// <summary>
        /// Statuses without a table are skipped, so an empty or unknown status array gives an empty
        /// list; a repeated status adds its items twice, and order follows hashtable enumeration.
        /// </summary>
        internal ArrayList GetList( int[] theModerationStatuses )
        {
            ArrayList list = new ArrayList();
            
            for ( int i = 0; i < theModerationStatuses.Length; i++ )
            {
                Hashtable table = (Hashtable)moderationStatusToList[theModerationStatuses[i]];

                if ( table == null )
                {
                    continue;
                }
        
                list.AddRange( table.Values );
            }
           
            return list;
        }

        internal void Update( string[] theXmls )
        {
            
            for ( int i = 0; i < theXmls.Length; i++ )
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml( theXmls[i] );
                
                // The row is the first child of the first child of the root element; XML without
                // that nesting fails here, before the attribute checks.
                XmlNode row = xmlDoc.DocumentElement.ChildNodes[0].ChildNodes[0];
                if (row.Attributes["ows_ID"] == null)
                {
                    throw new Exception(rm.GetString("SharePoint.Impl.ListItemCacheEntry.IDMissing"));
                }

                if (row.Attributes["ows__ModerationStatus"] == null)
                {
                    throw new Exception(rm.GetString("SharePoint.Impl.ListItemCacheEntry.ModerationStatusMissing"));
                }
                
                if ( row.Attributes["sv_ListId"] == null )
                {
                    throw new Exception( rm.GetString( "SharePoint.Impl.ListItemCacheEntry.ListIdMissing" ) );
                }

                string listId = row.Attributes["sv_ListId"].Value;
                string id = row.Attributes["ows_ID"].Value;
                // For example, list id "L" and item id "7" give "L;7", the form Remove expects.
                string referenceId = listId + ";" + id;

                // A non-numeric status value makes Convert.ToInt32 throw.
                int moderationStatus = Convert.ToInt32(row.Attributes["ows__ModerationStatus"].Value);

                // Add this list item into the hashtable stored under its moderation status.  Remove it from
                // any other hashtables it may be stored under.
                IEnumerator enumerator = this.moderationStatusToList.Keys.GetEnumerator();
                while ( enumerator.MoveNext() )
                {
                    int currModerationStatus = (int)enumerator.Current;
                    
                    Hashtable table = (Hashtable)this.moderationStatusToList[currModerationStatus];
                
                    if ( currModerationStatus == moderationStatus )
                    {
                        // A later XML string for the same reference id replaces the earlier one.
                        table[referenceId] = theXmls[i];
                    }
                    else
                    {   
                        table.Remove( referenceId );
                    }
                }
            }
        }
        
        /// <summary>
        /// Reference ids that are not stored are ignored.
        /// </summary>
        internal void Remove( string[] theReferenceIds )
        {
            IEnumerator enumerator = this.moderationStatusToList.Keys.GetEnumerator();
            while ( enumerator.MoveNext() )
            {
                object currModerationStatus = enumerator.Current;

                Hashtable table = (Hashtable)this.moderationStatusToList[currModerationStatus];
                
                for ( int i = 0; i < theReferenceIds.Length; i++ )
                {
                    table.Remove( theReferenceIds[i] );
                }
            }
        }
    }
}
