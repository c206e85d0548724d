using System;
using System.IO;
using System.Reflection;
using Microsoft.SharePoint;
using Resources;
using ZenteVex.Admin.Operation;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace WFAdminWeb.Models
{
    /// <summary>
    /// Dumps the workflow data of every item of a document library, as svadm's dumpprocess does for one process
    /// reference ("list id;item id"): one file a item, named by its id with the extension given, in a new folder
    /// under the temporary folder. With an address, a mail (queued as the product's "sendemail" service entry)
    /// tells where the files are.
    /// </summary>
    public class WorkflowDataDump
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());

        public void Start(string strWebAppUrl, string strSiteUrl, string strDocLibName, string strEmailTo, string strExtension)
        {
            SVConfigurationContext oConfigurationContext = new SVConfigurationContext(strWebAppUrl);
            string strFolder = Path.Combine(Path.GetTempPath(), "WorkflowDump-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
            Directory.CreateDirectory(strFolder);
            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite oSite = new SPSite(strSiteUrl))
                using (SPWeb oWeb = oSite.OpenWeb())
                {
                    SPList oList = oWeb.Lists[strDocLibName];
                    foreach (SPListItem oItem in oList.Items)
                    {
                        string strFile = Path.Combine(strFolder, oItem.ID + "." + strExtension.TrimStart('.'));
                        logger.Info("Dumping item {0} to {1}.", oItem.ID, strFile);
                        new OperationDumpProcessImpl(oConfigurationContext, strFile, oList.ID.ToString() + ";" + oItem.ID).Execute();
                    }
                }
            });
            if (!string.IsNullOrEmpty(strEmailTo))
            {
                using (ContextWrapper oContextWrapper = SVUtility.GetContextWrapper(oConfigurationContext))
                {
                    SVUtility.SendEmail(oContextWrapper.GetContext(), strEmailTo, Resource.SVAdminWeb_Page_Dump_EmailSubject,
                        string.Format(Resource.SVAdminWeb_Page_Dump_EmailBody, strFolder));
                }
            }
        }
    }
}
