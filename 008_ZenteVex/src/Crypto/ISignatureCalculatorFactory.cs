namespace ZenteVex.Crypto
{
	/// <summary>
	/// Picks the signature calculator for a list's base template.
	/// </summary>
	public interface ISignatureCalculatorFactory
	{
		ISignatureCalculator GetSignatureCalculator( int theListType );
	}
}
