using System;

namespace ZenteVex.View
{
	/// <summary>
	/// The moderation states a document library tree shows, combined as bit flags.
	/// </summary>
	[Flags]
	public enum ZenteVexDocLibDisplayTypes
	{
		Published = 1,
		Pending = 2,
		Rejected = 4
	}
}
