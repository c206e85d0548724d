using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Xml;

namespace Talberen.Solution
{
    /// <summary>
    /// 3rd party webservice model class.
    /// </summary>
    public class ThirdPartyWebserviceModel
    {
        private ThirdPartyWebserviceCollection lstWebservices;
        private String strWSDLFilesDirectory = String.Empty;

        /// <summary>
        /// Creates an instance of the model.
        /// </summary>
        public ThirdPartyWebserviceModel()
        {
            lstWebservices = new ThirdPartyWebserviceCollection();
        }

        /// <summary>
        /// Creates an instance of the model.
        /// </summary>
        /// <param name="pstrWSDLFilesDirectory">Directory path of WSDL files</param>
        public ThirdPartyWebserviceModel(string pstrWSDLFilesDirectory)
        {
            strWSDLFilesDirectory = pstrWSDLFilesDirectory;
            lstWebservices = new ThirdPartyWebserviceCollection();
        }

        /// <summary>
        /// Gets and sets of the webservice directory;
        /// </summary>
        [XmlIgnore]
        public string WSDLFilesDirectory
        {
            get { return this.strWSDLFilesDirectory; }
            set { this.strWSDLFilesDirectory = value; }
        }

        /// <summary>
        /// Gets the list of web service.
        /// </summary>
        public List<ThirdPartyWebservice> Webservices
        {
            get
            {
                return lstWebservices.Webservices;
            }
            set
            {
                lstWebservices.Webservices = value;
            }
        }

        /// <summary>
        /// Deletes the webservice.
        /// </summary>
        /// <param name="pstrFileName">Pseudo name of the webservice.</param>
        public bool Delete(String pstrFileName)
        {
            // When nothing matches, objWebservice is null and the next line throws
            // NullReferenceException.
            IThirdPartyWebservice objWebservice = GetWebserviceByPseudoName(pstrFileName);

            String strPath = Path.Combine(strWSDLFilesDirectory, objWebservice.FileName);

            // The file is deleted before the entry leaves the list, and a missing file throws, so
            // an entry whose WSDL copy is gone cannot be removed this way.
            if (File.Exists(strPath))
            {
                File.Delete(strPath);
                bool isSuccessfull = lstWebservices.RemoveWebserviceByPseudoName(pstrFileName);

                return isSuccessfull;
            }
            else
            {
                throw new Exception("The file- '" + strPath + "' was not found.");
            }
        }

        /// <summary>
        /// Creates the webservice.
        /// </summary>
        /// <param name="strName">Name of the webservice.</param>
        /// <param name="strURL">URL of the webservice.</param>
        /// <param name="isFile">bool isFile.</param>
        /// <returns></returns>
        public IThirdPartyWebservice AddWebService(String strName, String strURL, bool isFile)
        {
            String strMessage = null;
            IThirdPartyWebservice objWebservice = null;

            try
            {
                // The original exception is rewrapped below, so callers get a plain Exception with
                // the message and the stack trace is lost.
                bool isOk = IsWebserviceWithValidName(strName, out strMessage);

                if (isOk)
                {
                    // Every service gets a new GUID file name, so two services never share a saved
                    // WSDL, whatever their names.
                    String strWSDLFileName = Guid.NewGuid().ToString() + ".wsdl";

                    // SaveWSDL either returns true or throws, so the entry is added only after the
                    // file has been copied.
                    if (SaveWSDL(strURL, strWSDLFileName))
                    {
                        objWebservice = lstWebservices.AddWebservice(strName, strWSDLFileName, strURL, isFile);
                    }
                }
                else
                {
                    throw new Exception(strMessage);
                }
            }
            catch (Exception x)
            {
                throw new Exception(x.Message.ToString());
            }

            return objWebservice;
        }

        /// <summary>
        /// Creates the webservice.
        /// </summary>
        /// <param name="strName">Name of the webservice.</param>
        /// <param name="strURL">URL of the webservice.</param>
        /// <param name="isFile">bool isFile.</param>
        /// <param name="strWSDL">WSDL of webservice</param>
        /// <param name="strUserName">Username of webservice.</param>
        /// <param name="strPassword">Password of webservice.</param>
        /// <param name="strDomain">Domain of webservice.</param>
        /// <param name="isSpecifiedAccount">User/OwnAccount of webservice.</param>
        /// <returns></returns>
        public IThirdPartyWebservice AddWebService(String strName, String strURL, bool isFile,
            String strWSDL, string strUserName, string strPassword, string strDomain, bool isSpecifiedAccount)
        {
            String strMessage = null;
            IThirdPartyWebservice objWebservice = null;
            try
            {
                bool isOk = IsWebserviceWithValidName(strName, out strMessage);
                if (isOk)
                {
                    String strWSDLFileName = Guid.NewGuid().ToString() + ".wsdl";
                    
                    if (SaveWSDLStream(strWSDL, strWSDLFileName))
                    {
                        objWebservice = lstWebservices.AddWebservice(strName, strWSDLFileName, strURL, isFile,
                                                                        strUserName, strPassword, strDomain, isSpecifiedAccount);
                    }
                }
                else
                {
                    throw new Exception(strMessage);
                }
            }
            catch (Exception x)
            {
                throw new Exception(x.Message.ToString());
            }

            return objWebservice;
        }

        /// <summary>
        /// Updates the webservice.
        /// </summary>
        /// <param name="objWebservice">Webservice object.</param>
        /// <param name="strName">Name of the webservice.</param>
        /// <param name="strURL">URL of the webservice.</param>
        /// <returns></returns>
        public bool UpdateWebService(IThirdPartyWebservice objWebservice, String strName, String strURL)
        {
            String strMessage = null;
            bool isSuccessful = false;

            try
            {
                // IsNameAllowed is used instead of the stricter IsWebserviceWithValidName, so
                // keeping the current name does not count as a duplicate.
                isSuccessful = IsNameAllowed(strName, out strMessage);

                if (isSuccessful)
                {
                    // The WSDL is saved again under the existing file name; Name and URL change
                    // only if that save succeeds.
                    if (SaveWSDL(strURL, objWebservice.FileName))
                    {
                        objWebservice.Name = strName;
                        objWebservice.URL = strURL;

                        isSuccessful = true;
                    }
                }
                else
                {
                    isSuccessful = false;
                    throw new Exception(strMessage);
                }
            }
            catch (Exception x)
            {
                isSuccessful = false;
                throw new Exception(x.Message.ToString());
            }

            return isSuccessful;
        }

        /// <summary>
        /// Updates the webservice.
        /// </summary>
        /// <param name="objWebservice">Webservice object.</param>
        /// <param name="strName">Name of the webservice.</param>
        /// <param name="strURL">URL of the webservice.</param>
        /// <param name="strWSDL">WSDL of webservice</param>
        /// <param name="strUserName">Username of webservice.</param>
        /// <param name="strPassword">Password of webservice.</param>
        /// <param name="strDomain">Domain of webservice.</param>
        /// <param name="isSpecifiedAccount">User/OwnAccount of webservice.</param>
        /// <returns></returns>
        public bool UpdateWebServiceFileStream(IThirdPartyWebservice objWebservice, String strName, 
            String strURL, String strWSDL,
            string strUserName, string strPassword, string strDomain, bool isSpecifiedAccount)
        {
            String strMessage = null;
            bool isSuccessful = false;

            try
            {
                isSuccessful = IsNameAllowed(strName, out strMessage);

                if (isSuccessful)
                {
                    // As in UpdateWebService, the file keeps its GUID name and is overwritten, and
                    // the in-memory fields change only after the write succeeds.
                    if (SaveWSDLStream(strWSDL, objWebservice.FileName))
                    {
                        objWebservice.Name = strName;
                        objWebservice.URL = strURL;

                        objWebservice.UserName = strUserName;
                        objWebservice.Password = strPassword;
                        objWebservice.Domain = strDomain;
                        objWebservice.IsSpecifiedAccount = isSpecifiedAccount;

                        isSuccessful = true;
                    }
                }
                else
                {
                    isSuccessful = false;
                    throw new Exception(strMessage);
                }
            }
            catch (Exception x)
            {
                isSuccessful = false;
                throw new Exception(x.Message.ToString());
            }

            return isSuccessful;
        }

        /// <summary>
        /// Gets the webservice by pseudo name.
        /// </summary>
        /// <param name="pstrWebserviceName">Pseudo name of webservice.</param>
        /// <returns></returns>
        public IThirdPartyWebservice GetWebserviceByPseudoName(String pstrWebserviceName)
        {         
            return lstWebservices.GetWebserviceByPseudoName(pstrWebserviceName);
        }

        /// <summary>
        /// Gets the webservice by file name.
        /// </summary>
        /// <param name="pstrWebserviceFileName">File name of the webservice.</param>
        /// <returns></returns>
        public IThirdPartyWebservice GetWebserviceByFileName(String pstrWebserviceFileName)
        {
            return lstWebservices.GetWebserviceByFileName(pstrWebserviceFileName);
        }

        /// <summary>
        /// Validates the webservice name.
        /// </summary>
        /// <param name="pstrWebserviceName">Friendly name of the webservice to validate.</param>
        /// <param name="theMessage">Error message.</param>
        /// <returns>true is name in valid otherwise false.</returns>
        public bool IsWebserviceWithValidName(String pstrWebserviceName, out string theMessage)
        {
            return lstWebservices.IsWebserviceWithValidName(pstrWebserviceName, out theMessage);
        }

        /// <summary>
        /// Checks whether the webservice added or renamed causes duplicates.
        /// </summary>
        /// <param name="pstrWebserviceName">Friendly name of the webservice to validate.</param>
        /// <param name="theMessage">Error message.</param>
        /// <returns>true is webservices name allowed otherwise false.</returns>
        public bool IsNameAllowed(String pstrWebserviceName, out string theMessage)
        {
            return lstWebservices.IsNameAllowed(pstrWebserviceName, out theMessage);
        }

        /// <summary>
        /// Check whethers the WSDL contents are modified.
        /// </summary>
        /// <param name="theWSDL">WSDL to check for changes.</param>
        /// <param name="theFileName">File name of the WSDL</param>
        public bool IsWSDLChanged(String theWSDL, String theFileName)
        {
            IThirdPartyWebservice objWebservice = GetWebserviceByFileName(theFileName);

            // Reported as changed unless a service is found by this file name and its stored file
            // matches the input.
            bool isDirty = true;

            if (objWebservice != null)
            {
                XmlDocument xmlDocInput = new XmlDocument();
                // A null resolver stops loading from resolving external resources such as DTDs.
                xmlDocInput.XmlResolver = null;
                xmlDocInput.LoadXml(theWSDL);

                // The saved files have their declaration removed, so the input loses its
                // declaration too before the two are compared.
                if (xmlDocInput.FirstChild.NodeType == XmlNodeType.XmlDeclaration)
                {
                    xmlDocInput.RemoveChild(xmlDocInput.FirstChild);
                }

                string strFileInput = File.ReadAllText(Path.Combine(WSDLFilesDirectory, objWebservice.FileName));
                XmlDocument xmlDocFile = new XmlDocument();
                xmlDocFile.XmlResolver = null;
                xmlDocFile.LoadXml(strFileInput);
                // PreserveWhitespace is set after LoadXml, so it has no effect on how this
                // document was parsed.
                xmlDocFile.PreserveWhitespace = true;

                // The comparison is an exact string compare of OuterXml, so any difference in
                // attribute order, prefix or whitespace counts as a change.
                if (xmlDocFile.OuterXml.Equals(xmlDocInput.OuterXml))
                {
                    isDirty = false;
                }
            }
            
            return isDirty;
        }

        /// <summary>
        /// Saves the WSDL.
        /// </summary>
        /// <param name="filePath">Path of WSDL file.</param>
        /// <param name="strWSDLFileName">File name of WSDL.</param>
        /// <returns>bool</returns>
        private bool SaveWSDL(string filePath, string strWSDLFileName)
        {
            bool isSuccessful = false;
            try
            {
                String strPath = Path.Combine(WSDLFilesDirectory, strWSDLFileName);

                // filePath may be a local path or a UNC path, since File.Copy only accepts file
                // paths. An existing file with the target name is overwritten.
                File.Copy(filePath, strPath, true);

                //Strip XML declaration from WSDL/Xsd
                RemoveXmlDeclaration(strPath);

                isSuccessful = true;
            }
            catch (Exception x)
            {
                throw new Exception(x.Message.ToString());
            }

            return isSuccessful;
        }

        /// <summary>
        /// Saves WSDL to file.
        /// </summary>
        /// <param name="strWSDL">WSDL definitions contents to save to file system.</param>
        /// <param name="strWSDLFileName">The file name to save to.</param>
        /// <returns>bool</returns>
        private bool SaveWSDLStream(string strWSDL, string strWSDLFileName)
        {
            bool isSuccessful = false;
            FileStream objFS = null;
            StreamWriter objWriter = null;

            try
            {
                string strPath = Path.Combine(WSDLFilesDirectory, strWSDLFileName);
                // Create then Close truncates or creates the file before the StreamWriter opens
                // it. The writer uses UTF-8 by default.
                objFS = File.Create(strPath);
                objFS.Close();

                objWriter = new StreamWriter(strPath);
                objWriter.Write(strWSDL);
                objWriter.Close();

                //Strip XML declaration from WSDL/Xsd
                RemoveXmlDeclaration(strPath);

                isSuccessful = true;
            }
            catch (Exception x)
            {
                throw new Exception(x.Message.ToString());
            }
            finally
            {
                // Close on an already closed stream or writer does nothing, so closing again here
                // after the normal path does no harm.
                if (objFS != null)
                    objFS.Close();
                if (objWriter != null)
                    objWriter.Close();
            }

            return isSuccessful;
        }

        /// <summary>
        /// Strips the xml declaration(pi target = 'xml') from wsdl file
        /// </summary>
        /// <param name="pstrFilePath"></param>
        private void RemoveXmlDeclaration(string pstrFilePath)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            // A file that is not well-formed XML makes Load throw, so the save methods fail after
            // the file has already been written.
            xmlDoc.Load(pstrFilePath);
            // The file is rewritten only when its first node is an XML declaration; otherwise it
            // is left untouched.
            if (xmlDoc.FirstChild.NodeType == XmlNodeType.XmlDeclaration)
            {
                xmlDoc.RemoveChild(xmlDoc.FirstChild);
                xmlDoc.Save(pstrFilePath);
            }
        }
    }
}
