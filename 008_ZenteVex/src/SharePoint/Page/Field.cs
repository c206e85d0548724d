/*
 * Holds serializable settings for one field (a name, description, type text, length, mandatory
 * flag and comparison operator), each exposed as a get/set property over a private backing field
 * with a default value.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.Services;

using System.Runtime.Serialization.Formatters.Binary;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.ServiceModel;
using System.Web.Configuration;

namespace ZenteVex.SharePoint.Page
{
	[Serializable]
	public class Field
	{
		private string strFieldWsdlName = string.Empty;
		public string FieldWsdlName
		{
			get{ return strFieldWsdlName; }
			set{ strFieldWsdlName = value; }
		}
		private string strDescription = string.Empty;
		public string Description
		{
			get{ return strDescription; }
			set{ strDescription = value; }
		}
		private string strType = string.Empty;
		public string Type
		{
			get{ return strType; }
			set{ strType = value; }
		}
		/// <summary>
		/// Defaults to 100; the setter does no range check, so zero or negative lengths are stored
		/// as given.
		/// </summary>
		private int intLength = 100;
		public int Length
		{
			get{ return intLength; }
			set{ intLength = value; }
		}
		/// <summary>
		/// New instances count as mandatory until this is set to false.
		/// </summary>
		private bool blnIsMandatory = true;
		public bool IsMandatory
		{
			get{ return blnIsMandatory; }
			set{ blnIsMandatory = value; }
		}
		/// <summary>
		/// Defaults to "Equals"; any string is accepted without a check.
		/// </summary>
		private string strOperator = "Equals";
		public string Operator
		{
			get{ return this.strOperator;}
			set{ this.strOperator = value;}
		}

	}
}
