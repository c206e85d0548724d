/*
 * Groups an array of SVKeyValuePair entries into a Hashtable that maps each key to an ArrayList of
 * its values. A key repeated in the input keeps all of its values, in input order. The table is
 * built once in the constructor, and the IKeyValuePairCollection members only read it.
 */
using System.Collections;

using System.Web;
using System.Web.UI;

using Microsoft;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.ServiceModel;

using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// Summary description for KeyValuePairCollectionSVKeyValuePairImpl.
	/// </summary>
	internal class KeyValuePairCollectionSVKeyValuePairImpl : IKeyValuePairCollection
	{
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		private Hashtable hashtable;
		public KeyValuePairCollectionSVKeyValuePairImpl(SVKeyValuePair[] theKeyValuePairs)
		{
			hashtable = new Hashtable();

			for (int i = 0; i < theKeyValuePairs.Length; i++)
			{
				// Fetches the list for this key, or creates and stores an empty one the first time
				// the key appears.
				ArrayList temp = (ArrayList) hashtable[theKeyValuePairs[i].Key];
				if (temp == null)
				{
					temp = new ArrayList();
					hashtable[theKeyValuePairs[i].Key] = temp;
				}
				temp.Add(theKeyValuePairs[i].Value);
			}
		}

		#region IKeyValuePairCollection Members

		/// <summary>
		/// A key that was never added gives an empty array, never null.
		/// </summary>
		public string[] GetValues(string theKey)
		{
			string[] returnValue = new string[0];
			ArrayList temp = (ArrayList) hashtable[theKey];
			if (temp != null)
			{
				returnValue = (string[]) temp.ToArray(typeof(string));
			}

			return returnValue;
		}

		/// <summary>
		/// Returns the first value in input order, or null for an unknown key. For example, pairs
		/// (k,"a") and (k,"b") give "a".
		/// </summary>
		public string GetValue(string theKey)
		{
			string returnValue = null;
			string[] values = GetValues(theKey);
			if (values != null && values.Length > 0)
			{
				returnValue = values[0];
			}
			return returnValue;
		}

		/// <summary>
		/// Applies no formatting and returns the same result as GetValue.
		/// </summary>
		public string GetFormattedValue(string theKey)
		{
			return GetValue(theKey);
		}


		/// <summary>
		/// Each distinct key appears once. Their order follows Hashtable enumeration, not input
		/// order.
		/// </summary>
		public string[] GetKeys()
		{
			string[] returnValue = new string[hashtable.Keys.Count];
			int count = 0;
			foreach (object o in hashtable.Keys)
			{
				returnValue[count++] = o.ToString();
			}

			return returnValue;
		}


		#endregion
	}
}
