/*
 * Report kinds stored as short codes, numbered 0 to 6.
 */
namespace ZenteVex.Report
{
	public enum ReportType : short
	{
		ProcessReport = 0,
		TaskReport = 1,
		ActorReport = 2,
		ProcessTasksReport = 3,
		ProcessActorsReport = 4,
      SiteProcessReport = 5,
		ACTOR_OVERDUE = 6
	};
}
