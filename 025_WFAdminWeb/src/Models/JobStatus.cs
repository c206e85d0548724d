/*
 * Job states numbered Pending 1, Completed 2, Error 3, Processing 4.
 */
namespace WFAdminWeb.Models
{
  public enum JobStatus
  {
    Completed = 2,
    Error = 3,
    Pending = 1,
    Processing = 4,
  }
}
