/*
 * Returns a workflow design as a PNG image in which activities with open assignments are marked by
 * how close they are to their due date. Under elevated privileges, the design XML and the process
 * assignments are read through an IWorkflowDataSource. Existing per-node FillColor values are
 * removed, and the default node's value is reset. A FillColor is then written for each activity
 * whose assignment has status code 1. The edited XML goes by XML-RPC to a local service, and its
 * byte-array reply becomes the response body. XPathLiteral quotes names for the XPath queries, and
 * configurationContext comes from OnInit.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Windows.Forms;
using Talberen.Solution;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using ZenteVex.Model;
using ZenteVex.Core;
using RaltaFen;
using System.Net.Sockets;
using System.Threading;
using System.Resources;
using System.Reflection;

using System.Xml.Xsl;

// Windows Workflow
using System.Workflow.ComponentModel;

using Nwc.XmlRpc;

namespace ZenteVex.SharePoint.Page
{
    public class ProcessViewPage : WorkflowPageBase
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private SVConfigurationContext configurationContext;

        private static string XPathLiteral(string value)
        {
            // Builds an XPath string literal for any text. Text without a single quote is wrapped
            // in single quotes. Text without a double quote is wrapped in double quotes. Text with
            // both is split into concat pieces: a'b"c becomes concat('a',"'",'b"c').
            if (value.IndexOf('\'') < 0) return "'" + value + "'";
            if (value.IndexOf('"') < 0) return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        private void Page_Load(object sender, System.EventArgs ev)
        {
            // A missing processId becomes 0 through Convert.ToInt64.
            long theProcessId = Convert.ToInt64(Request["processId"]);

            SVCoreUtility.RunWithElevatedPrivileges(delegate()
			{
                IWorkflowDataSource workflowDataSource = (IWorkflowDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowDataSource));

                // webGuid must be present. Request returns null for a missing key, and calling
                // ToString on that null throws.
                string designXml = workflowDataSource.GetDesign(Request["webGuid"].ToString(), theProcessId, configurationContext);
                XmlDocument designXmlDoc = new XmlDocument();
                designXmlDoc.LoadXml(designXml);

                // Assignments come back sorted ascending by activity name.
                IWorkflowAssignmentDataRowCollection cols = workflowDataSource.QueryProcessAssignments(theProcessId, WorkflowConstants.Column.ActivityName, WorkflowConstants.OrderDirection.Ascending, null, configurationContext);

                // Every per-node FillColor is removed, so only nodes marked in the loop below end
                // up with one.
                XmlNodeList nList = designXmlDoc.SelectNodes("/HomeNet/Node/FillColor");
                if (nList != null)
                {
                    for (int i = 0; i < nList.Count; i++)
                    {
                        XmlNode node = nList[i];
                        node.ParentNode.RemoveChild(node);
                    }
                }

                // The default node's fill value is replaced with a fixed constant. If there is no
                // default node, this step is skipped.
                XmlNode defaultFillColorNode = designXmlDoc.SelectSingleNode("/HomeNet/DefaultNode/FillColor");
                if (defaultFillColorNode != null)
                {
                    defaultFillColorNode.RemoveAll();
                    XmlText iFillColorTextNode = designXmlDoc.CreateTextNode("-4144960");
                    defaultFillColorNode.AppendChild(iFillColorTextNode);
                }

                for (int i = 0; i < cols.Count; i++)
                {
                    IWorkflowAssignmentDataRow row = cols[i];
                    // Only rows with status code 1 are marked. The activities of other rows keep
                    // no FillColor.
                    if (row.AssignmentStatusCode == "1")
                    {
                        //get the activity name
                        string activityName = row.ActivityName;
                        //grab the fillnode element based off the activity name
                        //create one if it doesn't exist.
                        XmlNode fillNode = designXmlDoc.SelectSingleNode("/HomeNet/Node/Activity[@Name=" + XPathLiteral(activityName) + "]/parent::node()/FillColor");
                        if (fillNode == null)
                        {
                            // When the node holding the named activity has no FillColor, a new
                            // FillColor element is appended to that node.
                            XmlNode mParentNode = designXmlDoc.SelectSingleNode("/HomeNet/Node/Activity[@Name=" + XPathLiteral(activityName) + "]/parent::node()");
                            fillNode = designXmlDoc.CreateElement("FillColor");
                            mParentNode.AppendChild(fillNode);
                        }

                        fillNode.RemoveAll();
                        
                        DateTime presentTime = DateTime.Now;
                        // The time left until the due date picks the value. Past due gives the
                        // first override, under seven days the second, and anything else keeps the
                        // default. Due in three days gives TotalDays 3, so the second value
                        // applies.
                        TimeSpan ts = row.DueDate.Subtract(presentTime);
                        string stringToWrite = "-16711936";
                        
                        if (ts.TotalMilliseconds < 0)
                        {
                            stringToWrite = "-65536";
                        }
                        else if (ts.TotalDays < 7)
                        {
                            stringToWrite = "-256";
                        }

                        XmlText iFillColorTextNode = designXmlDoc.CreateTextNode(stringToWrite);
                        fillNode.AppendChild(iFillColorTextNode);
                    }
                }

                XmlDeclaration xmldecl;
                // A UTF-8 XML declaration is placed before the root element before the document is
                // serialized.
                xmldecl = designXmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                XmlElement root = designXmlDoc.DocumentElement;
                designXmlDoc.InsertBefore(xmldecl, root);

                designXml = designXmlDoc.OuterXml;

                XmlRpcRequest iRpcRequest = new XmlRpcRequest();
                iRpcRequest.MethodName = "WFDesigner.GetImage";
                iRpcRequest.Params.Add(designXml);
                // Sent to a fixed local port. On a fault reply nothing is written by this method.
                XmlRpcResponse iRpcResponse = iRpcRequest.Send("http://localhost:8321");
                if (!iRpcResponse.IsFault)
                {
                    byte[] imageByteArray = (byte[])iRpcResponse.Value;

                    Response.ClearContent();
                    Response.ContentType = "image/png";
                    Response.BinaryWrite(imageByteArray);
                    // Response.End stops the request after the image bytes, so no page markup is
                    // added.
                    Response.End();

                }
            });
        }

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			// Set before base.OnInit so the field exists when Page_Load runs.
			this.configurationContext = new SVConfigurationContext(SPControl.GetContextWeb(Context).Url);
			base.OnInit(e);
		}
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
