/*
 * Runs as a scheduled service job that emails a report built from a SharePoint list. It reads the
 * list's items, either all of them or those matching the CAML query in Query after each $Date(n)
 * token is replaced by an ISO 8601 date n days from now. It then transforms the items' XML with
 * the stylesheet held in Xsl. The result is not mailed directly: it is queued as a "sendemail"
 * service entry whose XML payload carries the report as the body. The eight string properties must
 * be set, through the constructor or the setters, before Execute runs, and Execute returns the
 * next run time as now plus Interval.
 */
using System;
using System.Resources;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

using System.Runtime.Serialization.Formatters.Binary;
using System.Web.Mail;

using System.Collections.Generic;

using ZenteVex.Form;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace ZenteVex.Service
{
   ///  <summary>
   ///  This class provides the background intelligence for the form report service.
   ///  </summary>
   public class FormReportExecutor : ExecutorCommon, IServiceExecutor
   {
      ///  <summary>
      ///  Grab the logger for this class.
      ///  </summary>
      private static SVLogger logger =
         SVLogManager.GetLogger(
            MethodBase.GetCurrentMethod().DeclaringType.ToString()
         );

      ///  <summary>
      ///  Grab the logger to display routine entry and exit.
      ///  </summary>
      private static SVLogger trace_logger =
         SVLogManager.GetLogger(
            "Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString()
         );

      ///  <summary>
      ///  Grab the logger to show timing information.
      ///  </summary>
      private static SVLogger timer_logger =
         SVLogManager.GetLogger(
            "Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString()
         );

      private static ResourceManager rm =
         new ResourceManager(
            "ZenteVex.ZenteVex",
            Assembly.GetExecutingAssembly()
         );

      /// <summary>
      /// Site, web and list IDs must be GUID strings; Execute passes them to the Guid constructor
      /// and throws on anything else.
      /// </summary>
      private string siteId;
      private string webId;
      private string listId;
      /// <summary>
      /// Read with TimeSpan.Parse, so "01:00:00" means one hour and "2" means two days.
      /// </summary>
      private string interval;
      /// <summary>
      /// Holds the stylesheet text itself, not a path; Execute writes it to a temporary file for
      /// the transform.
      /// </summary>
      private string xsl;
      private string query;
      private string subject;
      private string recipient;

      public FormReportExecutor() { }

      public FormReportExecutor(
         string theSiteId,
         string theWebId,
         string theListId,
         string theInterval,
         string theXsl,
         string theQuery,
         string theSubject,
         string theRecipient) {
         siteId = theSiteId;
         webId = theWebId;
         listId = theListId;
         interval = theInterval;
         xsl = theXsl;
         query = theQuery;
         subject = theSubject;
         recipient = theRecipient;
      }

      public override string ToString() {
         return
            base.ToString() +

            ", Site ID: " + SiteId +
            ", Web ID: " + WebId +
            ", List ID: " + ListId +
            ", Interval: " + Interval +
            ", XSL: " + Xsl +
            ", Query: " + Query +
            ", Subject: " + Subject +
            ", Recipient: " + Recipient;
      }

      public string SiteId {
         get { return siteId; }
         set { siteId = value; }
      }

      public string WebId {
         get { return webId; }
         set { webId = value; }
      }

      public string ListId {
         get { return listId; }
         set { listId = value; }
      }

      public string Interval {
         get { return interval; }
         set { interval = value; }
      }

      public string Xsl {
         get { return xsl; }
         set { xsl = value; }
      }

      public string Query {
         get { return query; }
         set { query = value; }
      }

      public string Subject {
         get { return subject; }
         set { subject = value; }
      }

      public string Recipient {
         get { return recipient; }
         set { recipient = value; }
      }

      /// <summary>
      /// Group 2 holds the signed day offset, so "$Date(-7)" becomes the current local time minus
      /// seven days, formatted by SPUtility as ISO 8601. If the group is empty, the current time is
      /// used unchanged.
      /// </summary>
      private string ReplaceDate(Match m) {
         string numDaysString = m.Groups[2].ToString();
         DateTime now = DateTime.Now;
         if (numDaysString != null && numDaysString.Length > 0) {
            int numDays = Convert.ToInt32(numDaysString);
            now = now.AddDays(numDays);
         }
         return SPUtility.CreateISO8601DateTimeFromSystemDateTime(now);
      }

      /// <summary>
      /// The steps run in this order: query the list, transform the items, queue the email entry,
      /// then compute the next run time. Only disposal of the context wrapper is guarded, so any
      /// exception, including a bad Interval after the entry is queued, propagates to the caller.
      /// </summary>
      public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig) {
        trace_logger.Entering();

        //Get recipients:
        string fromAddress = Recipient;
        string subject = Subject;

        //Get the SharePoint list:
        using (SiteWebPair siteWebPair =
           SVCoreUtility.GetSiteWebPair(
              new Guid(SiteId),
              new Guid(WebId)
           )) {
          Microsoft.SharePoint.SPSite site = siteWebPair.Site;
          Microsoft.SharePoint.SPWeb web = siteWebPair.Web;
          Microsoft.SharePoint.SPList list = web.Lists[new Guid(ListId)];
          Microsoft.SharePoint.SPListItemCollection listItems = null;

          // A null or empty Query falls through to list.Items, so every item in the list goes into
          // the report.
          if (Query != null && Query.Length > 0) {
            string spQueryString = Query;

            // Whitespace is allowed inside the parentheses, so "$Date( +3 )" matches with group 2
            // equal to "+3"; text without digits, such as "$Date()", is left as is.
            string pattern = @"(\$Date\(\s*([+-]?\d+)\s*\))";
            MatchEvaluator evaluator = new MatchEvaluator(ReplaceDate);
            spQueryString = Regex.Replace(spQueryString, pattern, evaluator);

            Microsoft.SharePoint.SPQuery spQuery = new Microsoft.SharePoint.SPQuery();
            spQuery.Query = spQueryString;
            if (logger.IsDebugEnabled) logger.Debug("About to query SharePoint with: {0}", spQuery);

            listItems = list.GetItems(spQuery);
          }
          else {
            listItems = list.Items;
          }

          //Get the XML of the SharePoint list: 
          string xml = listItems.Xml;
          if (logger.IsDebugEnabled) logger.Debug("SharePoint list items XML: {0}", xml);

          //Write the XSL to disk:
          string tempFilename = Path.GetTempFileName();
          string xslFilename = tempFilename + ".xsl";
          SVUtility.WriteFile(xslFilename, Xsl);

          //Transform the XML into a report/HTML:
          string body = ZenteVex.Plugin.XslTransformationHelper.TransformToString(xml, xslFilename);

          //Delete the XSL temp file:
          File.Delete(xslFilename);
          File.Delete(tempFilename);

          //Send email:
          ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theConfig.ConfigurationContext);
          try {
            WFContext context = contextWrapper.GetContext();
            SVServiceContext svcCtx = new SVServiceContext(context.getConn(), context.getTransaction());

            // XmlTextWriter escapes the HTML body as element text. The root name and the xsd/xsi
            // attributes match the layout XmlSerializer writes for a type named SendEmailExecutor.
            System.IO.StringWriter indaSW = new System.IO.StringWriter();
            XmlTextWriter indaXtw = new XmlTextWriter(indaSW);
            indaXtw.WriteStartDocument();
            indaXtw.WriteStartElement("SendEmailExecutor");
            indaXtw.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            indaXtw.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            // The Server element is filled from the context's getPop3Server value.
            indaXtw.WriteElementString("Server", context.getPop3Server());
            indaXtw.WriteElementString("To", fromAddress);
            indaXtw.WriteElementString("From", context.getNotifySender());
            indaXtw.WriteElementString("Subject", subject);
            indaXtw.WriteElementString("Body", body);
            indaXtw.WriteElementString("Format", "");
            indaXtw.WriteEndElement();
            indaXtw.WriteEndDocument();
            indaXtw.Close();

            string indaa = indaSW.ToString();
            // The entry is stamped with the current time and names the SendEmailExecutor class in
            // the ZenteVex assembly, which then handles the queued mail.
            SVServiceUtility.InsertServiceEntry(svcCtx, DateTime.Now, "sendemail", indaa, SVCoreUtility.ZenteVexAssemblyName,"ZenteVex.Service.SendEmailExecutor", 0);

            if (logger.IsDebugEnabled) {
              logger.Debug("Server: {0}", context.getPop3Server());
              logger.Debug("To: {0}", fromAddress);
              logger.Debug("From: {0}", context.getNotifySender());
              logger.Debug("Subject: {0}", subject);
              logger.Debug("Body: {0}", body);
            }
          }
          finally {
            // Disposed in finally so the wrapper is released even if building or inserting the
            // entry throws.
            if (contextWrapper != null) contextWrapper.Dispose();
          }
        }

        //Get new time based on interval:
        DateTime nextTime = DateTime.Now;
        if (logger.IsDebugEnabled) logger.Debug("About to compose new time based on interval '{0}'.", Interval);
        TimeSpan intervalTimeSpan = TimeSpan.Parse(Interval);
        nextTime = nextTime.Add(intervalTimeSpan);
        if (logger.IsDebugEnabled) logger.Debug("About to reschedule for '{0}'.", nextTime);

        // The returned time tells the service when to run this executor again.
        ServiceExecutorReturn ret = new ServiceExecutorReturn(nextTime);

        trace_logger.Info("Exit");
        return ret;
      }
   }
}
