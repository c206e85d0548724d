/*
 * Four short-backed definition states numbered 1 to 4, with Draft first.
 */
using System;

namespace ZenteVex.WorkFlow
{
	public enum WFDefinitionState : 
		short
	{
		Draft = 1,
		Obsolete = 2,
		Released = 3,
        AdhocRoute = 4
    }
}
