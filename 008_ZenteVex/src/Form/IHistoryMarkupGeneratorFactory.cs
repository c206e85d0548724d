/*
 * Internal factory that creates a history markup generator from a configuration context and a
 * Hashtable.
 */
using System.Collections;
using ZenteVex.SVCore;

namespace ZenteVex.Form
{
	internal interface IHistoryMarkupGeneratorFactory
	{
		// Methods
		IHistoryMarkupGenerator CreateGenerator( SVConfigurationContext theConfigurationContext, Hashtable h);
	}
}
