namespace ZenteVex.SharePoint.Impl
{
	using System;
	using System.Web;
	using Microsoft.SharePoint;
	using ZenteVex.SVCore;
	using ZenteVex.Core;

	/// <summary>
	/// Reads form and query values from the current request, trying the plain key first and then
	/// the "svform_"-prefixed key that the rendered inputs use.
	/// </summary>
	internal class KeyValuePairCollectionWebImpl: IKeyValuePairCollection
	{
		private	HttpRequest	request = null;
        public KeyValuePairCollectionWebImpl(HttpRequest theRequest)
		{
			request = theRequest;
		}
		public string[] GetValues(string theKey)
		{
			string[] values = request.Form.GetValues(theKey);
			// An empty array counts as missing too, so the prefixed key is tried; the result is
			// never null.
			if (values == null || values.Length == 0)
			{
				// Get the values from the form since ZenteVex field name is used by default.
				values = request.Form.GetValues("svform_" + theKey);
			}
			if (values == null)
				values = new string[0];
			return values;
		}
		public string GetValue(string theKey)
		{
			// The request indexer also searches query string, cookies and server variables, so a
			// value here may not come from the form.
			string value = request[theKey];
			if (value == null)
			{
				value = request["svform_" + theKey];
			}
			return value;
		}
		/// <summary>
		/// Get the value in a formatted string. There could be more than one value.
		/// </summary>
		/// <param name="theKey"></param>
		/// <returns></returns>
		public string GetFormattedValue(string theKey)
		{
			return GetValue( theKey );

		}
		public string[] GetKeys()
		{
			// Form keys come first, then query keys; a key in both appears twice, and a null key
			// from a nameless value is copied as is.
			string[] keys = new String[request.Form.AllKeys.Length + request.QueryString.AllKeys.Length];
			Array.Copy( request.Form.AllKeys, keys, request.Form.AllKeys.Length );
			Array.Copy( request.QueryString.AllKeys, 0, keys, request.Form.AllKeys.Length, request.QueryString.AllKeys.Length );
			return keys;
		}
	}
}
