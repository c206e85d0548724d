/*
 * Computes a Base64 MD5 signature of a SharePoint list item. GetSignature loads the item under
 * elevated privileges and gathers its editable field titles and values as pairs. It then adds the
 * salt and whatever a subclass's InsertExtras supplies, sorts the pairs by key, serializes the
 * list with BinaryFormatter and hashes the bytes. The comparer above does the sorting by the
 * string in each pair's first slot.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.Xml.Schema;
using System.Runtime.Serialization.Formatters.Binary;
using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace ZenteVex.Crypto
{
	internal class SignatureObjectComparer : IComparer
	{
		public int Compare(object x, object y)
		{
			object[] xArray = (object[]) x;
			object[] yArray = (object[]) y;
			string xKey = (string) xArray[0];
			string yKey = (string) yArray[0];
			return xKey.CompareTo( yKey );
		}
	}

	public class SignatureCalculatorCommon
	{
		/// <summary>
		/// Keeps only fields that are not read-only, not from the base type and not hidden, reading
		/// each value by the field title.
		/// </summary>
		protected ArrayList GetListItems( SPListItem theListItem )
		{
			ArrayList list = new ArrayList();
			foreach ( SPField field in theListItem.Fields )
			{
				if ( !field.ReadOnlyField
					&& !field.FromBaseType
					&& !field.Hidden )
				{
					list.Add( new object[] { field.Title, theListItem[field.Title] } );
				}
			}
			return list;
		}

        protected virtual void InsertExtras( IList theList, SPListItem theListItem )
        {
        }

        public string GetSignature( string theWebUrl, ReferenceId theReferenceId, byte[] theSalt )
        {
            string returnValue = null;
            SVCoreUtility.RunWithElevatedPrivileges( delegate
            {
                using ( SiteWebPair swp = SVCoreUtility.GetSiteWebPair( theWebUrl ) )
                {
                    SPSite site = swp.Site;
                    SPWeb web = swp.Web;

                    // The reference id supplies the list as a GUID string and the item by its id;
                    // the item is reopened inside the elevated site and web.
                    SPList list = web.Lists[new Guid( theReferenceId.GetListGuid() ) ];
                    SPListItem item = list.GetItemById( theReferenceId.GetItemId() );

                    ArrayList lst = GetListItems( item );
                    lst.Add( new object[] { "SVSalt", theSalt } );
                    InsertExtras( lst, item );

                    // Sorting by key makes the hash independent of the order in which fields and
                    // extras were added.
                    SortList( lst );

                    MemoryStream ms = new MemoryStream();
                    BinaryFormatter bf = new BinaryFormatter();
                    bf.Serialize( ms, lst );
                    ms.Close();

                    MD5 md5 = new MD5CryptoServiceProvider();
                    // MD5 gives 16 bytes, so the returned string is 24 Base64 characters; the
                    // value leaves the delegate through the captured returnValue.
                    byte[] hash = md5.ComputeHash( ms.GetBuffer() );
                    returnValue = Convert.ToBase64String( hash );
                }
            } );
            return returnValue;
        }

		private void SortList(ArrayList theList)
		{
			theList.Sort( new SignatureObjectComparer() );
		}
	}
}
