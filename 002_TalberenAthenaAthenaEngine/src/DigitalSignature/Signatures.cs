using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using log4net;

namespace Talberen.Athena.AthenaEngine.DigitalSignature
{
    /// <summary>
    /// Signs and checks XML files in place with an RSA key held in a named CSP key container. Both
    /// methods must use the same container name, provider type, key number, canonicalization and
    /// reference transform, or the check recomputes under different settings and fails.
    /// </summary>
    public class Signatures
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Signatures));

        #region Public Methods
        /// <summary>
        /// To SignXML file.
        /// </summary>
        /// <param name="pstrQueryFilePath">FilePath to be signed.</param>
        public static bool SigningXML(string pstrQueryFilePath)
        {
            // Returns false when the file is missing or any step throws; errors are logged, not
            // rethrown. On success the file is rewritten in place as UTF-16, with the Signature
            // element appended to the root.
            try
            {
                if (!File.Exists(pstrQueryFilePath))
                {
                    return false;
                }

                // Create a new XML document.
                XmlDocument xmlDocument = new XmlDocument();

                // Load the xml from File.
                xmlDocument.Load(pstrQueryFilePath);

                // Obtain the key from the key container.  
                CspParameters cspParameters = new CspParameters(1);
                cspParameters.KeyContainerName = "AthenaKeyContainer";  
                cspParameters.KeyNumber = 2;
                cspParameters.Flags = CspProviderFlags.NoFlags;
                
                // Start by creating a new RSA key pair.
                RSACryptoServiceProvider rsaCryptoProvider = null;
                try
                {
                    // Opening a named container creates the key pair on first use, so later runs
                    // sign with the same stored key.
                    rsaCryptoProvider = new RSACryptoServiceProvider(cspParameters);
                }
                catch (Exception exp)
                {
                    // A failure with the per-user key store is logged and retried with the machine
                    // store; if the retry throws too, the outer catch returns false.
                    log.Error("Exception occure while trying to sign xml file - " + pstrQueryFilePath, exp);

                    // In case of multi user scenario try to set for machine with CspProviderFlags.UseMachineKeyStore flags.
                    cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
                    rsaCryptoProvider = new RSACryptoServiceProvider(cspParameters);
                }
                

                // To sign a file, create a SignedXml object, and pass it
                // the document to sign
                SignedXml signedXml = new SignedXml(xmlDocument);

                // Set SigningKey with the RSA key pair that 
                // was just created.
                signedXml.SigningKey = rsaCryptoProvider;
                
                // SignedInfo is a property that represents the  
                // signature element, as described by the and 
                // signatures methods. The Reference object in the 
                // SignedInfo governs the signature and provides the 
                // path to the element being signed.
                // Set the CanonicalizationMethod to Canonical XML
                signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigCanonicalizationUrl;

                // Create a reference to be signed.
                Reference xmlReference = new Reference(string.Empty);

                // Add an enveloped transformation to the reference.
                xmlReference.AddTransform(new XmlDsigEnvelopedSignatureTransform());


                // Add the reference to the SignedXml object.
                signedXml.AddReference(xmlReference);

                // Compute the signature.
                signedXml.ComputeSignature();

                // Get the XML representation of the signature
                XmlElement xmlElement = signedXml.GetXml();

                // Remove Signature value 
                xmlElement.RemoveChild(xmlElement.GetElementsByTagName("SignatureValue")[0]);

                // Append the element to the xmlDocument.
                xmlDocument.DocumentElement.AppendChild(xmlElement);

                // Creating new UTF-16 XMLTextWriter class instance for formatting the xml file
                XmlTextWriter xmlwriter = new XmlTextWriter(pstrQueryFilePath, Encoding.Unicode);
                xmlwriter.Formatting = Formatting.Indented;

                // Save the signed XML document to a file specified using the XmlTextWriter
                try
                {
                    xmlDocument.WriteTo(xmlwriter); 
                }
                finally
                {
                    // Flushed and closed even if writing throws, so the file handle is released
                    // before the outer catch runs.
                    xmlwriter.Flush();
                    xmlwriter.Close();
                }
            }
            catch (Exception exp)
            {
                log.Error("Error in signing the file: " + exp.Message);
                log.Error(exp.StackTrace);
                return false;
            }
            log.Info("Successfully Signed the file: " + pstrQueryFilePath);
            return true;
        }

        // Verify the signature of an XML file and return the result.
        /// <summary>
        /// To verify the signed XML doucment. 
        /// </summary>
        /// <param name="pstrQueryFilePath">XML file path to be verified.</param>
        /// <returns></returns>
        public static bool VerifySignXML(string pstrQueryFilePath)
        {
            // Returns true only when a Signature element exists and the recomputed SignedInfo text
            // matches the stored one. A missing file, a missing signature or any exception gives
            // false.
            try
            {
                if (!File.Exists(pstrQueryFilePath))
                {
                    return false;
                }


                // Create a new XML document.
                XmlDocument xmlDocument = new XmlDocument();

                // Load the xml from the file.
                xmlDocument.Load(pstrQueryFilePath);

                // Get the element containing the signature.
                XmlNode nodeSignature = xmlDocument.GetElementsByTagName("Signature")[0];

                // GetElementsByTagName matches by name anywhere in the document, so the first
                // element named Signature in document order is taken; the indexer gives null when
                // there is none. RemoveChild below throws if that element is not a direct child of
                // the root, which ends in the outer catch. Removing it makes the digest cover the
                // document as it was before the signature was appended.
                if (nodeSignature != null)
                {
                    // Remove Signature node to compute the signature
                    xmlDocument.DocumentElement.RemoveChild(nodeSignature);


                    // Obtain the key from the key container.  
                    CspParameters cspParameters = new CspParameters(1);
                    cspParameters.KeyContainerName = "AthenaKeyContainer";
                    cspParameters.KeyNumber = 2;
                    cspParameters.Flags = CspProviderFlags.NoFlags;

                    
                    

                    // Create a new RSA signing key.
                    RSACryptoServiceProvider rsaCyptoKey = null;
                    try
                    {
                        rsaCyptoKey = new RSACryptoServiceProvider(cspParameters);
                    }
                    catch (Exception exp)
                    {
                        // Same fallback to the machine key store as in SigningXML; both must end
                        // on the same store to use the same key.
                        log.Error("Exception occure while trying to verify signed xml file - " + pstrQueryFilePath, exp);

                        // In case of multi user scenario try to set for machine with CspProviderFlags.UseMachineKeyStore flags.
                        cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
                        rsaCyptoKey = new RSACryptoServiceProvider(cspParameters);
                    }

                    // Create a SignedXml object.
                    SignedXml signedXml = new SignedXml(xmlDocument);
                    
                    // To verify the signedXML signature we require the Signature's SigningKey
                    signedXml.SigningKey = rsaCyptoKey;
                    
                    // Implicit format must be mentioned
                    signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigCanonicalizationUrl;

                    Reference xmlReference = new Reference(string.Empty);

                    // Add an enveloped transformation to the reference.
                    xmlReference.AddTransform(new XmlDsigEnvelopedSignatureTransform());

                    // Add the reference to the SignedXml object.
                    signedXml.AddReference(xmlReference);

                    // Recomputed with the local key over the document without its Signature
                    // element; only the resulting SignedInfo is used below.
                    signedXml.ComputeSignature();

                    // Get the XML representation of the signature
                    XmlElement xmlNewElement = signedXml.GetXml();

                    // FirstChild of both Signature elements is SignedInfo. Its inner text joins
                    // the text of its children, which here is the digest value, so any change to
                    // the document body gives a different string.
                    if (nodeSignature.FirstChild.InnerText.Equals(xmlNewElement.FirstChild.InnerText))
                    {
                        log.Info("Signatures are verified successfully for the file: " + pstrQueryFilePath);
                        return true;
                    }
                    else
                    {
                        log.Info("Signatures verification failed for the file: " + pstrQueryFilePath);
                        return false;
                    }

                }
                else
                {
                    log.Info ("Error on Verify Signature. File doesn't contains Signatures : " + pstrQueryFilePath);
                    return false;
                }

                
            }
            catch (Exception exp)
            {
                log.Error("Exception during verifing signature: " + exp.Message);
                log.Error(exp.StackTrace);
                return false;
            }
        }

        #endregion    
    }

    /// <summary>
    /// To handle SignaturesException during XML signing.
    /// </summary>
    class SignaturesException : ApplicationException 
    {        
        public SignaturesException() { }
    } 
}
