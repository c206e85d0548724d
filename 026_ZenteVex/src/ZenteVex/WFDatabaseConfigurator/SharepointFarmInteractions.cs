namespace ZenteVex.WFDatabaseConfigurator
{
    using System;
    using System.Security;
    using System.Runtime.InteropServices;
    using System.Reflection;
    using Microsoft.SharePoint.Administration;
    using System.Security.Cryptography;
    using System.Text;
    using ZenteVex.SVCore;
    using Microsoft.SharePoint.Utilities;

    public class SharepointFarmInteractions
    {
        private const string EncryptionPrefix = "!~@/";
        private const string EncryptionKey = ConfigurationConstants.ENCRYPTIONKEY;

        string strWebApplicationIdentifier = string.Empty;
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
       
        public SharepointFarmInteractions(string pstrWebApplicationID)
        {
            // The leading underscore separates the ID from the property name it is appended to;
            // GetWebApplication drops it again with Substring(1) before comparing.
            this.strWebApplicationIdentifier = "_" + pstrWebApplicationID;
        }

        public SharepointFarmInteractions()
        {
        }

        /// <summary>
        /// To get farm properties using SharePoint API's.
        /// </summary>
        /// <param name="pstrPropertyName">Name of the property</param>
        /// <param name="pblnIsWebApplicationSpecificProperty">Is this property specific to the Webapplication</param>
        /// <returns>Value associated with the property</returns>
        public string GetFarmProperty(string pstrPropertyName, bool pblnIsWebApplicationSpecificProperty)
        {
            trace_logger.Entering();
            logger.Info("Property name:" + pstrPropertyName);
            logger.Info("Is Webapp specific:" + pblnIsWebApplicationSpecificProperty.ToString());

            if (pblnIsWebApplicationSpecificProperty)
            {
                pstrPropertyName = AppendWebApplicationIdentifier(pstrPropertyName);
            }   

            string strRetValue = string.Empty;
            if (SPFarm.Local != null && SPFarm.Local.Properties.Contains(pstrPropertyName))
            {
                // Decrypt returns values without the prefix unchanged, so plain entries stay
                // readable; malformed prefixed values throw out of this method.
                strRetValue = Decrypt(SPFarm.Local.Properties[pstrPropertyName].ToString());
            }  
            
            // Password properties are never logged and connection strings are masked; StartsWith
            // is used because the name may carry the web application suffix.
            if (logger.IsDebugEnabled && !pstrPropertyName.StartsWith("DatabaseImpersonationPassword"))
            {
                logger.Info("Returning:" + (pstrPropertyName.StartsWith("RaltaFenConnectionString") ? SVLogUtility.HidePasswordSQLConnection(strRetValue) : strRetValue));
            }
            trace_logger.Exiting();
            return strRetValue;
        }

        /// <summary>
        /// To save/set properties in the Sharepoint collaboration farm
        /// </summary>
        /// <param name="pstrPropertyName">Name of the property.</param>
        /// <param name="pstrPropertyValue">Value to be associated with the property</param>
        /// <param name="pblnIsWebApplicationSpecificProperty">Is this property specific to the webapplication</param>
        /// <returns>Success/Failure</returns>
        public bool SetFarmProperty(string pstrPropertyName, string pstrPropertyValue, bool pblnIsWebApplicationSpecificProperty)
        {
            trace_logger.Entering();
            bool blnReturn = false;
            logger.Info("PropertyName:" + pstrPropertyName);
            if(!pstrPropertyName.StartsWith("DatabaseImpersonationPassword"))
            {
                if (pstrPropertyName.StartsWith("RaltaFenConnectionString"))
                {
                    logger.Info("PropertyValue:" + SVLogUtility.HidePasswordSQLConnection(pstrPropertyValue));
                }
                else
                {
                    logger.Info("PropertyValue:" + pstrPropertyValue);
                }
                
            }
           
            logger.Info("Is Webapp specific:" + pblnIsWebApplicationSpecificProperty.ToString());

            // Reports success without storing anything, so callers cannot tell the value was not
            // saved.
            if (SPFarm.Local == null)
            {
                //if the local farm is null, this is a different farm type. In such cases, do not worry about saving any properties
                return true;
            }
            // Farm-wide properties are written only once and an existing value is kept;
            // web-application-specific ones are always overwritten.
            if (!pblnIsWebApplicationSpecificProperty && SPFarm.Local.Properties.Contains(pstrPropertyName))
            {
                logger.Info("Property already exists. Won't do anything.");
                blnReturn = true;
            }
            else
            {
                if (pblnIsWebApplicationSpecificProperty)
                {
                    pstrPropertyName = AppendWebApplicationIdentifier(pstrPropertyName);
                }

                try
                {
                    // Every value is encrypted, not only passwords, so GetFarmProperty always
                    // decrypts.
                    String encryptedAppPassword = Encrypt(ToSecureString(pstrPropertyValue));

                    // Hashtable.Add throws on a duplicate key, so an existing entry is removed
                    // before the new value is added.
                    if (SPFarm.Local.Properties.Contains(pstrPropertyName))
                    {
                        SPFarm.Local.Properties.Remove(pstrPropertyName);
                    }
                    SPFarm.Local.Properties.Add(pstrPropertyName, encryptedAppPassword);
                    // Persists the property bag to the farm configuration; without it the change
                    // stays only on this in-memory object.
                    SPFarm.Local.Update();
                    blnReturn = true;
                }
                catch (Exception exceptionVariable)
                {
                    // Any failure, including from Update, is logged and reported as false rather
                    // than thrown.
                    logger.Error(exceptionVariable.Message, exceptionVariable);
                    blnReturn = false;
                }
            }

            logger.Info("Returning:" + blnReturn);
            trace_logger.Exiting();
            return blnReturn;
        }

        /// <summary>
        /// To encrypt the data
        /// </summary>
        /// <param name="pobjSecureString">data to be encrypted</param>
        /// <returns>encrypted data</returns>
        public String Encrypt(SecureString pobjSecureString)
        {
            trace_logger.Entering();
            // The secure string is turned back into a plain string because the cipher works on a
            // byte array.
            String strInputString = ToInsecureString(pobjSecureString);

            byte[] plainText = Encoding.UTF8.GetBytes(strInputString);

            MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
            // The key is the 16-byte MD5 hash of the constant, which TripleDES takes as a two-part
            // key; Decrypt must derive it the same way.
            byte[] keyArray = hashmd5.ComputeHash(UTF8Encoding.UTF8.GetBytes(EncryptionKey));
            hashmd5.Clear();

            //set the secret key for the tripleDES algorithm
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = keyArray;

            //mode of operation. there are other 4 modes. We choose ECB. Electronic code Book
            tdes.Mode = CipherMode.ECB;

            //padding mode(if any extra byte is added). Always use PKCS7. This will gurantee mscorlib that latest algorithm will join
            tdes.Padding = PaddingMode.PKCS7;

            //this machine should be able to encrypt above specified data
            ICryptoTransform cTransform = tdes.CreateEncryptor();

            //this machine should transform final block of the array
            byte[] cipherText = cTransform.TransformFinalBlock(plainText, 0, plainText.Length);
            tdes.Clear();
            trace_logger.Exiting();
            // Stored form is the prefix plus Base64. For example, 5 plaintext bytes pad to one
            // 8-byte block, giving 12 Base64 characters and 16 characters in all.
            return (EncryptionPrefix + Convert.ToBase64String(cipherText, 0, cipherText.Length));
        }

        /// <summary>
        /// To decrypt the data
        /// </summary>
        /// <param name="pstrCipheredString">Encrypted string</param>
        /// <returns>decrypted string</returns>
        public string Decrypt(string pstrCipheredString)
        {
            trace_logger.Entering();
            // Only prefixed input is decrypted; bad Base64 raises FormatException and a wrong key
            // or padding raises CryptographicException, and neither is caught here.
            if (pstrCipheredString.StartsWith(EncryptionPrefix))
            {
                logger.Info("Starts with magic prefix.");
                pstrCipheredString = pstrCipheredString.Substring(EncryptionPrefix.Length);
                byte[] keyArray;
                //parse encoded 64 bit string into an array
                byte[] cipherData = Convert.FromBase64String(pstrCipheredString);

                //hash the key using md5
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                //obtain the byte array and overwrite key array
                keyArray = hashmd5.ComputeHash(UTF8Encoding.UTF8.GetBytes(EncryptionKey));
                hashmd5.Clear();

                //create an object of the triple des
                TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
                tdes.Key = keyArray;
                tdes.Mode = CipherMode.ECB;

                //mode of operation. there are other 4 modes. We choose ECB. Electronic code Book
                tdes.Padding = PaddingMode.PKCS7;

                //padding mode(if any extra byte is added)
                ICryptoTransform cTransform = tdes.CreateDecryptor();
                byte[] plainText = cTransform.TransformFinalBlock(cipherData, 0, cipherData.Length);
                tdes.Clear();

                //returning the data as UTF-8 string
                trace_logger.Exiting();
                return Encoding.UTF8.GetString(plainText);
            }
            //Else return the same string
            logger.Info("Doesn't start with magic prefix.");
            trace_logger.Exiting();
            return pstrCipheredString;
        }

        /// <summary>
        /// Reads values protected with the Windows data protection API in machine scope, so it only
        /// succeeds on the machine that protected them. It returns an empty string on any failure
        /// and unprefixed input unchanged.
        /// </summary>
        public string DecryptOld(string encryptedData)
        {
            //WIKI: One of the simplest and most effective techniques to obfuscate a piece of data is to simply use the CryptProtectData and CryptUnprotectData functions to encrypt and decrypt the contents.
            byte[] Entropy = Encoding.Unicode.GetBytes("<ENTROPY-PLACEHOLDER>");
            
            try
            {
                if (encryptedData.StartsWith(EncryptionPrefix))
                {
                    encryptedData = encryptedData.Substring(EncryptionPrefix.Length);
                    byte[] bytes = ProtectedData.Unprotect(Convert.FromBase64String(encryptedData), Entropy, DataProtectionScope.LocalMachine);
                    return Encoding.Unicode.GetString(bytes);
                }
                return encryptedData;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Converts string into secure string
        /// </summary>
        /// <param name="pstrInput">data to be converted</param>
        /// <returns>Secure string in input</returns>
        public SecureString ToSecureString(string pstrInput)
        {
            trace_logger.Entering();
            SecureString objSecureString = new SecureString();           
            foreach (char c in pstrInput)
            {
                objSecureString.AppendChar(c);
            }
            // Read-only so the returned value cannot be altered after it has been built.
            objSecureString.MakeReadOnly();
            trace_logger.Exiting();
            return objSecureString;
        }

        /// <summary>
        /// Converts secure string into insecure string
        /// </summary>
        /// <param name="pobjInput">secure string input</param>
        /// <returns>insecure string in input</returns>
        public String ToInsecureString(SecureString pobjInput)
        {
            trace_logger.Entering();
            String strReturn = String.Empty;
            IntPtr objPtrStr = Marshal.SecureStringToBSTR(pobjInput);

            try
            {
                strReturn = Marshal.PtrToStringBSTR(objPtrStr);
            }
            finally
            {
                // Zeroes the unmanaged copy before freeing it, even if the copy into a managed
                // string fails.
                Marshal.ZeroFreeBSTR(objPtrStr);
            }
            trace_logger.Exiting();
            return strReturn;
        }

        /// <summary>
        /// Strips the WebApplication Identifier
        /// </summary>
        /// <param name="pstrInputString"></param>
        /// <returns></returns>
        private string StripWebApplicationIdentifier(string pstrInputString)
        {
            trace_logger.Entering();
            if (pstrInputString.EndsWith(strWebApplicationIdentifier))
            {
                // EndsWith has already held, so the last occurrence is the suffix itself and only
                // that is removed.
                pstrInputString = pstrInputString.Substring(0, pstrInputString.LastIndexOf(strWebApplicationIdentifier));
            }
            trace_logger.Exiting();
            return pstrInputString;
        }

        /// <summary>
        /// If the identifier is not appended to the input string, then append it.
        /// </summary>
        /// <param name="pstrInputString"></param>
        /// <returns></returns>
        private string AppendWebApplicationIdentifier(string pstrInputString)
        {
            trace_logger.Entering();
            // Idempotent: with ID "abc", "Foo" becomes "Foo_abc" and a second call leaves it
            // unchanged.
            if (!pstrInputString.EndsWith(strWebApplicationIdentifier))
            {
                pstrInputString = pstrInputString + strWebApplicationIdentifier;
            }
            trace_logger.Exiting();
            return pstrInputString;
        }

        /// <summary>
        /// Retrieves a path under the 15-hive root.
        /// </summary>
        /// <param name="pstrSubDirectoryRelativePath">Subdirectory relative path</param>
        /// <returns>Path to the directory</returns>
        public string GetGenericSetupPath(string pstrSubDirectoryRelativePath)
        {
            trace_logger.Entering();
            string strRetValue = string.Empty;
            // Resolves the path under the version 15 setup folder regardless of the installed
            // version.
            strRetValue = SPUtility.GetVersionedGenericSetupPath(pstrSubDirectoryRelativePath, 15);
          
            logger.Info("Returning:" + strRetValue);
            trace_logger.Exiting();
            return strRetValue;
        }

        /// <summary>
        /// Returns the path to the wwwroot directory in the file system.
        /// </summary>
        /// <returns></returns>
        public string GetWWWRootDirectoryPath()
        {
            trace_logger.Entering();
            // Uses the Default zone settings, falling back as the API allows when that zone has
            // none.
            SPIisSettings objIISSettings = GetWebApplication().GetIisSettingsWithFallback(SPUrlZone.Default);
            string strRetValue = objIISSettings.Path.FullName;
            trace_logger.Exiting();
            return strRetValue;
        }

        /// <summary>
        /// Returns null when no web application's ID matches, and the callers below dereference the
        /// result directly.
        /// </summary>
        private SPWebApplication GetWebApplication()
        {
            trace_logger.Entering();
            SPWebApplication objWebApp = null;
            // Needs the constructor that takes an ID; with the parameterless one the identifier is
            // empty and Substring(1) throws ArgumentOutOfRangeException.
            foreach (SPService objSPService in SPFarm.Local.Services)
            {
                if (objSPService is SPWebService)
                {
                    SPWebService objWebService = (SPWebService)objSPService;
                    foreach (SPWebApplication objWebApplication in objWebService.WebApplications)
                    {
                        // Guid.ToString() gives the lower-case hyphenated form, and Equals is
                        // case-sensitive, so the ID passed to the constructor must use that same
                        // form to match.
                        if (objWebApplication.Id.ToString().Equals(strWebApplicationIdentifier.Substring(1)))
                        {
                            objWebApp = objWebApplication;
                            break;
                        }
                    }
                    // The inner break only leaves the web application loop, so this stops the
                    // outer service loop too.
                    if (objWebApp != null)
                    {
                        break;
                    }
                }
            }
            trace_logger.Exiting();
            return objWebApp;
        }

        public string GetWebapplicationURL()
        {
            return GetWebApplication().GetResponseUri(SPUrlZone.Default).AbsoluteUri;
        }
    }
}
