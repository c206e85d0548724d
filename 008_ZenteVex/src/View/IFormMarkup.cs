/*
 * Form markup as MarkupInfo, either built for a given transaction context or read from the Markup
 * property.
 */
namespace ZenteVex.View
{
	using ZenteVex.Core;
	using ZenteVex.SVCore;
	using ZenteVex.View;
	using ZenteVex.SharePoint.Impl;

	/// <summary>
	/// Description of IFormMarkup.
	/// </summary>
	public interface IFormMarkup
	{
		MarkupInfo GetMarkup(SVTransactionContext theTransactionContext);
		MarkupInfo Markup {get;}
	}
}
