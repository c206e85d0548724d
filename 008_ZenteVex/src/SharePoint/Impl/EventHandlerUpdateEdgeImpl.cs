/*
 * When a workflow process is approved or completed, this handler marks the reference as obsolete
 * on a remote Edge web service and then queues a service entry that asks a synchronize executor to
 * refresh it. Server, reference id and URL are set through the constructor or the properties
 * before ProcessApproved or ProcessCompleted is called. Both of those calls go through
 * ProcessApprovedOrCompleted to ProcessItem, and rejection does nothing. If the configuration
 * holds no credentials for the server, nothing is sent or queued.
 */
using System;
using System.Reflection;
using System.Xml;
using System.Net;
using System.IO;

using ZenteVex.SVCore;
using ZenteVex.EdgeSupport;
using ZenteVex.WorkFlow;
using ZenteVex.Edge;
using ZenteVex.Service;
using ZenteVex.Model;
using ZenteVex.Core;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace ZenteVex.SharePoint.Impl
{
    /// <summary>
    /// Synchronize EdgeControler.
    /// </summary>
    public class EventHandlerUpdateEdgeImpl : IEventHandler
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// ProcessItem reads all three values, and Server is both the credential lookup key and the
        /// base of the service URL.
        /// </summary>
        private string server, referenceId, url;

        public EventHandlerUpdateEdgeImpl()
        {
        }

        public EventHandlerUpdateEdgeImpl(string theServer, string theReferenceId, string theUrl)
        {
            server = theServer;
            referenceId = theReferenceId;
            url = theUrl;
        }

        public string Server
        {
            get { return server; }
            set { server = value; }
        }

        public string ReferenceId
        {
            get { return referenceId; }
            set { referenceId = value; }
        }

        public string Url
        {
            get { return url; }
            set { url = value; }
        }

        public void ProcessItem(WFContext theContext)
        {
            trace_logger.Entering();

            string referenceIdValue = this.ReferenceId;
            EdgeService svc = new EdgeService();
            ZenteVex.EdgeSupport.IEdgeConfiguration config = (ZenteVex.EdgeSupport.IEdgeConfiguration)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.EdgeSupport.IEdgeConfiguration));
            // A null result skips the whole step; otherwise elements 0, 1 and 2 are passed to
            // NetworkCredential as user name, password and domain.
            string[] userCredentials = config.GetCredentials(Server);
            if (userCredentials != null)
            {
                svc.Credentials = new NetworkCredential(userCredentials[0], userCredentials[1], userCredentials[2]);
                // The endpoint path is appended to Server as given, so a Server value ending in a
                // slash produces a doubled slash.
                svc.Url = Server + "/Server/EdgeService.asmx";
                try
                {
                    // Don't care about result
                    svc.SetObsolete(referenceIdValue, 0, true);
                }
                catch (Exception e)
                {
                    // A failed obsolete call is only logged, and the synchronization entry is
                    // still queued.
                    logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                }

                DateTime when = DateTime.Now;
                StringWriter sw = new StringWriter();
                // The XML payload has root element EdgeSynchronizeExecutor with Url, ReferenceId
                // and Server as child elements, the same three values this handler holds.
                XmlTextWriter xw = new XmlTextWriter(sw);
                xw.WriteStartDocument();
                xw.WriteStartElement("EdgeSynchronizeExecutor");
                xw.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                xw.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                xw.WriteElementString("Url", Url);
                xw.WriteElementString("ReferenceId", ReferenceId);
                xw.WriteElementString("Server", Server);
                xw.WriteEndElement();
                xw.WriteEndDocument();
                // Closing the writer flushes it into the StringWriter, so the string read on the
                // next line is complete.
                xw.Close();
                String data = sw.ToString();
                // The entry is written with the caller's connection and transaction, so it commits
                // or rolls back together with the workflow step that raised the event.
                SVServiceContext serviceContext = new SVServiceContext(theContext.getConn(), theContext.getTransaction());
                SVServiceUtility.InsertServiceEntry(serviceContext, when, "edgesynchronize", data, ZenteVex.SVCore.SVCoreUtility.ZenteVexAssemblyName, "ZenteVex.Service.EdgeSynchronizeExecutor", 0);
            }

            trace_logger.Exiting();
        }

        private void ProcessApprovedOrCompleted(WFContext theContext)
        {
            trace_logger.Entering();
            ProcessItem(theContext);
            trace_logger.Exiting();
        }

        public void ProcessApproved(WFContext theContext, WFProcess theProcess)
        {
            trace_logger.Entering();
            ProcessApprovedOrCompleted(theContext);
            trace_logger.Exiting();
        }

        /// <summary>
        /// Rejection neither marks the reference obsolete nor queues a synchronization.
        /// </summary>
        public void ProcessRejected(WFContext theContext, WFProcess theProcess)
        {
        }

        public void ProcessCompleted(WFContext theContext, WFProcess theProcess)
        {
            trace_logger.Entering();
            ProcessApprovedOrCompleted(theContext);
            trace_logger.Exiting();
        }
    }
}
