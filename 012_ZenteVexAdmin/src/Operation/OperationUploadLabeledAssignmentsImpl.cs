using System;
using System.Net;
using System.Xml;
using System.Collections;
using System.IO;
using Microsoft.SharePoint;
using ZenteVex.Core;
using ZenteVex.WFServices;
using ZenteVex.SVCore;

namespace ZenteVex.Admin.Operation
{
    /// <summary>
    /// Implementation of IOperation.
    /// </summary>
    public class OperationUploadLabeledAssignmentsImpl : OperationPublishCommon, IOperation
    {
        //Private Fields
        private string url;
        private string csv;

        private string user;
        private string password;
        private string domain;

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="theUrl">The SharePoint site to operate on.</param>
        /// <param name="theCsv">The full path to the CSV file being uploaded.</param>
        /// <param name="theUser">Name of user to log into server with; if not specified then network credentials are used.</param>
        /// <param name="thePassword">Password for user.</param>
        /// <param name="theDomain">Domain name.</param>
        public OperationUploadLabeledAssignmentsImpl(string theUrl, string theCsv, string theUser, string thePassword, string theDomain)
        {
            url = theUrl;
            csv = theCsv;
            user = theUser;
            password = thePassword;
            domain = theDomain;
        }//Constructor

        /// <summary>
        /// Each line of the file is a comma-delimited line.
        /// assuming the following order of fields:
        /// <list type="*">
        /// <item>Process Name</item>
        /// <item>List Name</item>
        /// <item>Group Name</item>
        /// <item>Role Name</item>
        /// <item>Login Name</item>
        /// </list>
        /// The first line is ignored since it is assumed to be
        /// a header line.
        /// </summary>
        /// <param name="theCsv">The file name of the CSV file.</param>
        /// <returns>The generated XML data.</returns>
        private XmlDocument ProcessCsvFile(string theCsv)
        {
            //Load CSV File
            ArrayList theLines = new ArrayList();
            // Despite its name, this flag is false only while the first line is read, so that
            // header line is skipped and every later line is kept.
            bool isFirst = false;
            string theLine;
            using (StreamReader reader = new StreamReader(theCsv))
            {
                while((theLine = reader.ReadLine()) != null)
                {
                    if (isFirst)
                    {
                        theLines.Add(theLine);
                    }
                    isFirst = true;
                }//while
            }//using

            // <Table1>
            //   <ProcessName>ItemAutomationTask</ProcessName>
            //   <ListName>Shared Documents</ListName>
            //   <GroupName>WSSGuests</GroupName>
            //   <RoleName>Contribute</RoleName>
            //   <LoginName>DOMAIN\user</LoginName>
            // </Table1>

            string[] theFields;
            using(StringWriter theWriter = new StringWriter())
            {
                theWriter.WriteLine("<NewDataSet>");
                foreach (string csvLine in theLines)
                {
                    // Blank lines are skipped. Any other line must have at least five
                    // comma-separated fields or the indexing throws; extra fields are ignored and
                    // quoted commas are not handled.
                    if (csvLine.Trim().Length == 0)
                    {
                        continue;
                    }
                    theFields = csvLine.Split(',');
                    // Each field is escaped so that characters such as &, < and > keep the
                    // generated XML well formed.
                    theWriter.WriteLine(string.Format("<Table1><ProcessName>{0}</ProcessName><ListName>{1}</ListName><GroupName>{2}</GroupName><RoleName>{3}</RoleName><LoginName>{4}</LoginName></Table1>", 
                        System.Security.SecurityElement.Escape(theFields[0]), 
                        System.Security.SecurityElement.Escape(theFields[1]), 
                        System.Security.SecurityElement.Escape(theFields[2]), 
                        System.Security.SecurityElement.Escape(theFields[3]), 
                        System.Security.SecurityElement.Escape(theFields[4])));
                }//foreach
                theWriter.WriteLine("</NewDataSet>");
                theWriter.Close();

                XmlDocument theDocument = new XmlDocument();
                theDocument.LoadXml(theWriter.ToString());

                return theDocument;
            }//using
        }//ProcessCsvFile

        private string worlflowServer = null;

        public void SetWorlflowServer(string wfServer)
        {
            worlflowServer = wfServer;
        }
        #region IMPLEMENTATION OF IOperation

        /// <summary>
        /// Upload the CSV file using the specified
        /// user name, password and domain.
        ///
        /// CSV file assumes each non-empty 
        /// line is a comma-delimited line, assuming 
        /// the following order of fields:
        /// <list type="*">
        /// <item>Process Name</item>
        /// <item>List Name</item>
        /// <item>Group Name</item>
        /// <item>Role Name</item>
        /// <item>Login Name</item>
        /// </list>
        /// The first line is ignored since it is assumed to be
        /// a header line.
        ///
        /// The List Name can be the SharePoint Title of the list or an integer
        /// identifier of a pre-defined list type (see below).
        ///
        /// <list type="*">
        /// <item>100 - Generic</item>
        /// <item>101 - Document Library</item>
        /// <item>102 - Survey</item>
        /// <item>103 - Links</item>
        /// <item>104 - Announcements</item>
        /// <item>105 - Contacts</item>
        /// <item>106 - Events</item>
        /// <item>107 - Tasks</item>
        /// <item>108 - Discussion Board</item>
        /// <item>109 - Picture Library</item>
        /// <item>110 - Data Sources</item>
        /// <item>111 - Site Templates</item>
        /// <item>112 - User Information</item>
        /// <item>113 - Web Part Gallery</item>
        /// <item>114 - List Template Gallery</item>
        /// <item>120 - BlogPosts</item>
        /// <item>130 - Two-Options Voting</item>
        /// <item>140 - Workflow Task List (in 2.0 Import)</item>
        /// <item>150 - Status List</item>
        /// <item>200 - Meeting objects or attendee list</item>
        /// <item>201 - Meeting series</item>
        /// <item>202 - Meeting agenda</item>
        /// <item>301 - Form Library</item>
        /// </list>
        /// </summary>
        public void Execute()
        {
            // Every failure, including CSV parsing and the service call, is only written to the
            // console and never rethrown.
            try
            {
                //Create Credentials
                ICredentials credentials = null;
                // Explicit credentials are used only when user, password and domain are all
                // non-empty; otherwise the process's default credentials are used.
                if (user != null && user.Length > 0 &&
                    password != null && password.Length > 0 &&
                    domain != null && domain.Length > 0)
                {
                    credentials = new NetworkCredential(user, password, domain);
                }
                else
                {
                    credentials = CredentialCache.DefaultCredentials;
                }


                //Create Service
            #region specific to upload assignments
            
                WFServices.WFServices service = new WFServices.WFServices();
                service.Credentials = credentials;
                service.Url = this.ServicesUrl(url);

                XmlDocument document = ProcessCsvFile(csv);

                using (SiteWebPair sitePair = SVCoreUtility.GetSiteWebPair(url))
                {
                    SPSite site = sitePair.Site;
                    SPWeb web = sitePair.Web;
                    XmlNodeList theNodes = document.SelectNodes("/NewDataSet/Table1/ListName");
                    // A ListName that names an existing list is kept as is. When the lookup
                    // throws, the value is read as a base template id and replaced with the title
                    // of the first list of that type.
                    foreach (XmlNode newNode in theNodes)
                    {
                        try{
                            SPList list = web.Lists[newNode.InnerText];
                        }catch(Exception){
                            // A value that is neither a list title nor a number throws here. The
                            // outer catch then logs it and the upload is skipped.
                            int theBaseTemplate = Convert.ToInt32(newNode.InnerText);
                            foreach (SPList list in web.Lists)
                            {
                                if ((int)list.BaseTemplate == theBaseTemplate)
                                {
                                    newNode.InnerText = list.Title;
                                    break;
                                }
                            }//foreach
                        }
                    }
                }//using

                // The upload happens only after every ListName has been resolved to a list title
                // while the web is open.
                service.uploadActorGroup(document);

            #endregion

            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
            }
        }//Execute

        #endregion
    }//OperationUploadLabeledAssignmentsImpl class
}//Operation namespace
