/*
 * Holds the SAP logon settings for one server and turns them into an encrypted connection string.
 * GetConnectionString joins the values with a "<>" delimiter in fixed positions. It uses one
 * layout for a direct application server and another for a message server. It then adds the single
 * sign-on, SNC and authentication-scheme fields, plus a SiteMinder block for scheme 2, and
 * encrypts the whole text with ALFManager. It fills in a default language, and with single sign-on
 * a placeholder password, by writing them back to the properties.
 */
using System.Text;
using Talberen.Common.SapConnectorApi;
using Talberen.Common.SapConnectorApi.AutoLogon;
using log4net;

namespace Talberen.Athena.AthenaEngine.WSQueryFieldList
{
    public class LogonDetailsForServer
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(LogonDetailsForServer));
        public string SAPUser { get; set; }
        public string SAPPassword { get; set; }
        public string SAPLogonLanguage { get; set; }
        public string SAPClient { get; set; }
        public string SAPSystem { get; set; }
        public string ApplicatioServerHost { get; set; }
        public string SystemNumber { get; set; }
        public string MessageServerHost { get; set; }
        public string MsgLogonGroup { get; set; }
        public string SAPRouterString { get; set; }
        public bool UseSSO1 { get; set; }
        public string SNCPartnerName { get; set; }
        public string SNC_MyName { get; set; }
        public string EPUrl { get; set; }
        public EPLogonUsing EPLogonUsingEnum { get; set; }
        /// <summary>
        /// 1 selects EP, 2 selects SiteMinder, and any other value selects the normal scheme;
        /// GetSchemeString and GetConnectionString both follow this.
        /// </summary>
        public int EPAuthScheme { get; set; }
        public string SMUrl { get; set; }
        public string SMUser { get; set; }
        public string SMPwd { get; set; }

        /// <summary>
        /// Returns the encrypted string, or an empty string if building or encrypting it throws; in
        /// that case the error is only logged.
        /// </summary>
        public string GetConnectionString()
        {
            log.Debug("Getting encrypted connection string for server");

            string llstrEncryptedConnectionString = string.Empty;
            StringBuilder lobjSaveString = new StringBuilder();
            string lstrDelim = "<>";

            // The default is stored in the property itself, so it stays set after this call.
            if (string.IsNullOrEmpty(this.SAPLogonLanguage))
            {
                this.SAPLogonLanguage = "EN";
            }

            try
            {
                // With single sign-on, a fixed placeholder fills an empty password and stays in
                // SAPPassword afterwards.
                if (this.UseSSO1 && string.IsNullOrEmpty(this.SAPPassword))
                {
                    this.SAPPassword = "$1$1$1$1";
                }

                // Both layouts have twelve slots, so the fields after them line up. In this one,
                // slot 0 is the system, 1 the language, 2 the host, 3 the client, 4 the user, 5
                // the password, 6 the system number, 7 and 8 are empty, 9 is EPUrl, 10 the scheme
                // name and 11 "App".
                if (!string.IsNullOrEmpty(this.ApplicatioServerHost))
                {
                    lobjSaveString.Append(this.SAPSystem);
                    lobjSaveString.Append(lstrDelim);
                    lobjSaveString.Append(this.SAPLogonLanguage);
                    lobjSaveString.Append(lstrDelim);
                    lobjSaveString.Append(this.ApplicatioServerHost);
                    lobjSaveString.Append(lstrDelim);
                    lobjSaveString.Append(this.SAPClient);
                    lobjSaveString.Append(lstrDelim);
                    lobjSaveString.Append(this.SAPUser);
                    lobjSaveString.Append(lstrDelim);
                    lobjSaveString.Append(this.SAPPassword);
                    lobjSaveString.Append(lstrDelim);
                    lobjSaveString.Append(this.SystemNumber);
                    lobjSaveString.Append(lstrDelim);
                    lobjSaveString.Append(lstrDelim);
                    lobjSaveString.Append(lstrDelim);
                    lobjSaveString.Append(this.EPUrl);
                    lobjSaveString.Append(lstrDelim);
                    lobjSaveString.Append(this.GetSchemeString());
                    lobjSaveString.Append(lstrDelim);
                    lobjSaveString.Append("App");
                }
                else
                {
                    // Message-server layout: the host slot 2 and the system-number slot 6 stay
                    // empty, slot 7 holds the logon group, slot 8 the message server host, and
                    // slot 11 is "Msg".
                    lobjSaveString.Append(this.SAPSystem);
                    lobjSaveString.Append(lstrDelim);
                    lobjSaveString.Append(this.SAPLogonLanguage);
                    lobjSaveString.Append(lstrDelim);
                    lobjSaveString.Append(lstrDelim);
                    lobjSaveString.Append(this.SAPClient);
                    lobjSaveString.Append(lstrDelim);
                    lobjSaveString.Append(this.SAPUser);
                    lobjSaveString.Append(lstrDelim);
                    lobjSaveString.Append(this.SAPPassword);
                    lobjSaveString.Append(lstrDelim);
                    lobjSaveString.Append(lstrDelim);
                    lobjSaveString.Append(this.MsgLogonGroup);
                    lobjSaveString.Append(lstrDelim);
                    lobjSaveString.Append(this.MessageServerHost);
                    lobjSaveString.Append(lstrDelim);
                    lobjSaveString.Append(this.EPUrl);
                    lobjSaveString.Append(lstrDelim);
                    lobjSaveString.Append(this.GetSchemeString());
                    lobjSaveString.Append(lstrDelim);
                    lobjSaveString.Append("Msg");
                }

                // Shared tail: slot 12 is the SSO flag as "True" or "False". Slot 13 is the SNC
                // partner name, only with SSO, and 14 is empty. Slot 15 is SNC_MyName, only with
                // SSO and a non-empty value. Slot 16 is the constant 0, 17 the literal
                // "EPAuthScheme", and 18 the scheme number, for example "2".
                lobjSaveString.Append(lstrDelim);
                lobjSaveString.Append(this.UseSSO1);
                lobjSaveString.Append(lstrDelim);
                lobjSaveString.Append(this.UseSSO1 ? this.SNCPartnerName : string.Empty);
                lobjSaveString.Append(lstrDelim);
                lobjSaveString.Append(lstrDelim);
                lobjSaveString.Append((this.UseSSO1 && !string.IsNullOrEmpty(this.SNC_MyName)) ? this.SNC_MyName : string.Empty);
                lobjSaveString.Append(lstrDelim);
                lobjSaveString.Append(0); //kerberos type
                lobjSaveString.Append(lstrDelim);
                lobjSaveString.Append("EPAuthScheme"); // literal value, can be used to validate additional params
                lobjSaveString.Append(lstrDelim);
                lobjSaveString.Append(this.EPAuthScheme.ToString());

                if (this.EPAuthScheme == 2)
                {
                    // The SiteMinder text begins with its own delimiter, so it becomes slot 19.
                    lobjSaveString.Append(this.CreateSiteMinderString(this.SMUrl, this.SMUser, this.SMPwd));
                }

                //Encrypting string using ALFManager so that server will parse it properly
                ALFManager lobjALFManager = new ALFManager();
                llstrEncryptedConnectionString = lobjALFManager.GetEncryptedSaveStringV8(lobjSaveString.ToString());

                log.Debug("Encrypted connection string formed : Success");
            }
            catch (System.Exception Ex)
            {
                log.Error("Error when creating SAP connection string: ", Ex);
            }
            return llstrEncryptedConnectionString;
        }

        /// <summary>
        /// Builds a delimiter followed by an XML-style element holding the URL, user and password,
        /// concatenated exactly as given.
        /// </summary>
        private string CreateSiteMinderString(string pstrUrl, string pstrUser, string pstrPwd)
        {
            return "<>" +
                    "<Siteminder>" +
                      "<SMURL>" + pstrUrl + "</SMURL>" +
                      "<SMUSER>" + pstrUser + "</SMUSER>" +
                      "<SMPWD>" + pstrPwd + "</SMPWD>" +
                    "</Siteminder>";
        }

        /// <summary>
        /// Maps EPAuthScheme to the name placed in slot 10: 1 gives "EP", 2 gives "SITEMINDER", and
        /// anything else gives "Normal".
        /// </summary>
        private string GetSchemeString()
        {
            string llstrRet = @"Normal";
            if (this.EPAuthScheme == 1)
            {
                llstrRet = @"EP";
            }
            else if (this.EPAuthScheme == 2)
            {
                llstrRet = @"SITEMINDER";
            }
            return llstrRet;
        }

    }
}
