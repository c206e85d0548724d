/*
 * Shared string constants: MIME type values for responses, with octet-stream used for attachments,
 * and the key names for license fields such as host name, process count, expiration and status.
 */
namespace WFAdminWeb.Models
{
  public static class ContentType
  {
    public static readonly string Json = "application/json";
    public static readonly string Text = "text/plain";
    public static readonly string Csv = "application/csv";
    public static readonly string Html = "text/html";
    public static readonly string Attachment = "application/octet-stream";
  }

  public static class LicenseConstant
  {
    public const string HOSTNAME = "HostName";
    public const string PROCESSES = "Processes";
    public const string EXPIRATION = "Expiration";
    public const string COMPANY = "Company";
    public const string ENVIRONMENT = "Environment";
    public const string KEY = "Key";
    public const string STATUS = "Status";
  }
}
