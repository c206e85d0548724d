/*
 * Signature calculator for documents: besides the common field pairs, it adds the item's whole
 * file content under the key "SVFileContents", so a change to the file changes the signature.
 */
using System.Collections;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.Xml.Schema;
using ZenteVex.Core;
using ZenteVex.SVCore;

namespace ZenteVex.Crypto
{
	public class SignatureCalculatorDocumentImpl : SignatureCalculatorCommon, ISignatureCalculator
	{
        protected override void InsertExtras( IList theList, SPListItem theListItem)
        {
            SPFile file = theListItem.File;
            byte[] fileContents = file.OpenBinary();
            theList.Add( new object[] { "SVFileContents", fileContents } );
        }
	}
}
