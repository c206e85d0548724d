/*
 * Returns a bare HTTP status code with a text message from an MVC action, and adds small helpers
 * for controllers and JSON results. A controller calls HttpStatusResult to build the result, and
 * MVC later calls ExecuteResult to write it to the response.
 */
using System.Net;
using System.Web;
using System.Web.Mvc;
using WFAdminWeb.Models;

namespace WFAdminWeb
{
    /// <summary>
    /// Being used for HttpBasicAuthenticator to response Http401 to client.
    /// </summary>
    public class HttpStatusCodeResult : ActionResult
    {
        private HttpStatusCode m_oHttpStatusCode;
        private string m_strStatusDescription;

        public HttpStatusCodeResult(HttpStatusCode statusCode, string description)
        {
            m_oHttpStatusCode = statusCode;
            m_strStatusDescription = description;
        }

        public override string ToString()
        {
            return "Status Code: " + m_oHttpStatusCode.ToString() +
              ", Status Description: " + m_strStatusDescription;
        }

        /// <summary>
        /// Sets the numeric status, writes the description as the response body, and also uses it
        /// as the status line's reason phrase, so the client sees the same text in both places.
        /// </summary>
        public override void ExecuteResult(ControllerContext context)
        {
            context.HttpContext.Response.StatusCode = (int)m_oHttpStatusCode;
            context.HttpContext.Response.Write(m_strStatusDescription);

            context.HttpContext.Response.StatusDescription = m_strStatusDescription;
        }
    }

    public static class ControllerExtensions
    {
        public static HttpStatusCodeResult HttpStatusResult(this Controller controller, HttpStatusCode statusCode, string description)
        {
            return new HttpStatusCodeResult(statusCode, description);
        }

        /// <summary>
        /// Builds a one-line description of a JSON result, serializing its Data to JSON text.
        /// </summary>
        public static string GetString(this JsonResult theObject)
        {
            return "JsonRequestBehavior: " + theObject.JsonRequestBehavior + ", " +
                "JsonData: " + Utility.SerializeObjectToJson(theObject.Data)
            ;
        }
    }
}
