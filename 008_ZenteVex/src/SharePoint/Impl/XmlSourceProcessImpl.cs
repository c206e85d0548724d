/*
 * Supplies workflow process state as XML through an IWorkflowXmlDataSource obtained from
 * InstanceFactory. The process may be passed in already loaded; if it is not, it is fetched by id
 * on the first call and reused on later calls.
 */
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using ZenteVex.Model;

namespace ZenteVex.SharePoint.Impl
{
	public class XmlSourceProcessImpl : IXmlSource
	{
		private long processId;
        private WFProcess _process;

		public XmlSourceProcessImpl(long theProcessId, WFProcess theProcess) {
			processId = theProcessId;
            _process = theProcess;
		}
		public string GetXml(WFContext theContext, SVDateTime svDT) {
			string xml = "";
            IWorkflowXmlDataSource workflowSource = (IWorkflowXmlDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowXmlDataSource));
            // Fetches the process only when none was supplied, and stores the result so later
            // GetXml calls skip the fetch; the svDT argument matters only for that first fetch.
            WFProcess process = _process ?? WFProcess.fetch(theContext, processId, svDT);
            _process = process;
            xml = workflowSource.GetProcessStateXml(theContext, process.getDefinition(), process, null, null);
			return xml;
		}
	}
}
