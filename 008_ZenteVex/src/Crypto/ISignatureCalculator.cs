using ZenteVex.SharePoint.Impl;

namespace ZenteVex.Crypto
{
	/// <summary>
	/// Computes the tamper signature of the item that a reference id names.
	/// </summary>
	public interface ISignatureCalculator
	{
		string GetSignature( string theWebUrl, ReferenceId theReferenceId, byte[] theSalt );
	}
}
