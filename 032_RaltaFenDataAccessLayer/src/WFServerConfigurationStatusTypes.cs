/*
 * Two enums with explicit values: an enabled or disabled flag, and four configuration categories.
 */
namespace RaltaFen.DataAccessLayer
{
	public enum WFServerConfigurationStatusTypes
	{
		Disable = 0,
		Enable	= 1,
	}

	public enum WFServerConfigurationTypes
	{
		Plugin = 1,
		GlobalConfiguration = 2,
		ParticipantResolver = 3,
		InfoPathControl = 4,
	}
}
