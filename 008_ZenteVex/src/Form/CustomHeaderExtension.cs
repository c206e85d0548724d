/*
 * A SOAP extension that, on client calls, adds a userIdentity header holding the current
 * SharePoint user's decoded login name, unless the request opts out or the
 * "BypassDoubleHopSecurity" setting is negative. ChainStream is called first and swaps the network
 * stream for a memory buffer; ProcessMessage then copies the outgoing message from the buffer to
 * the network after serializing and the incoming one into the buffer before deserializing. The
 * attribute class attaches it to web methods.
 */
using System;
using System.Web;
using System.Web.Services.Protocols;
using System.Xml;
using System.IO;
using System.Security.Principal;
using ZenteVex.SVCore;
using Microsoft.SharePoint.WebControls;
using ZenteVex.SharePoint.Impl;

namespace ZenteVex.Form {

    public class CustomHeaderExtension : SoapExtension {

        Stream oldStream;
        Stream newStream;
        /// <summary>
        /// Both GetInitializer overloads return null, so Initialize sets this to null.
        /// </summary>
        String filename;

         public override Object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute) {
            return null;
        }

        public override Object GetInitializer(Type WebServiceType) {
            return null;
        }

        public override void Initialize(Object initializer) {
            filename = (String)initializer;
        }

        /// <summary>
        /// Hands the serializer a MemoryStream while keeping the real stream for the copies made in
        /// ProcessMessage.
        /// </summary>
        public override Stream ChainStream(Stream stream) {
            oldStream = stream;
            newStream = new MemoryStream();
            return newStream;
        }

        public override void ProcessMessage(SoapMessage message) {
            switch (message.Stage) {
                case SoapMessageStage.BeforeSerialize:
                    if (message is SoapClientMessage) {
                        AddHeader(message);
                    }
                    break;

                // The buffer must be rewound after serializing, or the copy would read from its
                // end and send nothing.
                case SoapMessageStage.AfterSerialize:
                    newStream.Position = 0;
                    // RE-USABILITY NOTE ISSUE CTP BUG FIX
                    #region RE-USABILITY NOTE ISSUE CTP BUG FIX
                    newStream.Position = 0;
                    #endregion
                    // RE-USABILITY NOTE ISSUE CTP BUG FIX
                    Copy(newStream, oldStream);

                    break;

                // The response is copied into the buffer and rewound so deserialization starts at
                // its first byte.
                case SoapMessageStage.BeforeDeserialize:
                    Copy(oldStream, newStream);
                    newStream.Position = 0;
                    break;

                case SoapMessageStage.AfterDeserialize:
                    break;
            }
        }

        private void AddHeader(SoapMessage message) {
            // Any value under this request item key turns the header off for the whole request.
            if (HttpContext.Current.Items["DoNotAddLoggedInUserInHeader"] == null) {
                IGlobalConfiguration globalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(new SVConfigurationContext(SPControl.GetContextWeb(HttpContext.Current)));
                // An unset setting counts as "true", so the header is added by default.
                bool addHeader = SVUtility.IsAffirmative(globalConfiguration.GetValue("BypassDoubleHopSecurity", "true"));
                if (addHeader) {
                    Header myHeader = new Header();
                    myHeader.username = SVCoreUtility.GetDecodedClaimsLoginName(Microsoft.SharePoint.SPContext.Current.Web.CurrentUser.LoginName);
                    myHeader.MustUnderstand = false;
                    message.Headers.Add(myHeader);
                }
            }
        }

        /// <summary>
        /// WriteLine adds a line break after the content; the writer is flushed but not closed, so
        /// the target stream stays open for later stages.
        /// </summary>
        private void Copy(Stream from, Stream to) {

            TextReader reader = new StreamReader(from);
            TextWriter writer = new StreamWriter(to);
            writer.WriteLine(reader.ReadToEnd());
            writer.Flush();
        }

    }

    /// <summary>
    /// Serialized as a userIdentity element whose text content is the user name.
    /// </summary>
    [System.Xml.Serialization.XmlRoot("userIdentity", Namespace = "http://talberen.com/server/")]
    public class Header : SoapHeader {
        private String _userName;

        [System.Xml.Serialization.XmlText]
        public String username {
            get {
                return _userName; 
            }
            set {
                _userName = value; 
            }
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CustomHeaderExtensionAttribute : SoapExtensionAttribute {

        public override Type ExtensionType {
            get { return typeof(CustomHeaderExtension); }
        }

        /// <summary>
        /// Fixed at 100; assigned values are ignored.
        /// </summary>
        public override int Priority {
            get { return 100; }
            set { }
        }
    }

}
