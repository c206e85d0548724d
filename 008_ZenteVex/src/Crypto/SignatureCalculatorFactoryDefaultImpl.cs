/*
 * Chooses the signature calculator for a SharePoint list type and is registered with StructureMap
 * under its full type name.
 */
using ZenteVex.SVCore;
using StructureMap;

namespace ZenteVex.Crypto
{
	[Pluggable( "ZenteVex.Crypto.SignatureCalculatorFactoryDefaultImpl" )]
	public class SignatureCalculatorFactoryDefaultImpl : ISignatureCalculatorFactory
	{
		public SignatureCalculatorFactoryDefaultImpl()
		{
		}

		/// <summary>
		/// The DOCEX constant and 101 get the document calculator, the forms constant gets the form
		/// calculator, and every other type gets the list-item calculator.
		/// </summary>
		public ISignatureCalculator GetSignatureCalculator( int theListType )
		{
			ISignatureCalculator returnValue = null;
			if ( theListType == SVConstants.SPLISTTYPE_DOCEX
				|| theListType == 101 )
			{
				returnValue = new SignatureCalculatorDocumentImpl();
			}
			else if ( theListType == SVConstants.SPLISTTYPE_FORMS )
			{
				returnValue = new SignatureCalculatorFormImpl();
			}
			else
			{
				returnValue = new SignatureCalculatorListItemImpl();
			}
			return returnValue;
		}
	}
}
