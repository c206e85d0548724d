/*
 * SendEmail sends a mail through an HTTP form service rather than over SMTP. Each setter encodes
 * its value as Base64 of the UTF-8 bytes and then URL-encodes it. Send posts all the stored fields
 * to EmailComponentURL and returns the response body as text. Cc and bcc have no setter here, so
 * they are posted as empty strings. The URL and any fields in use must be set before Send is
 * called.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Web;
using log4net;
using Talberen.Athena.AthenaEngine.Resource;

namespace Talberen.Athena.AthenaEngine.Component
{
    class SendEmail
    {
        #region member variables

        /// <summary>
        /// Each field holds its value already encoded by its setter, ready to drop into the form
        /// body, or an empty string if it was never set.
        /// </summary>
        private string _toAddress = string.Empty;
        private string _fromAddress = string.Empty;
        private string _ccAddress = string.Empty;
        private string _bccAddress = string.Empty;
        private string _subject = string.Empty;
        private string _body = string.Empty;
        private string _emailComponentURL = string.Empty;
        private static readonly ILog log = LogManager.GetLogger(typeof(SendEmail));

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public SendEmail()
        {
        }

        /// <summary>
        /// Set the value of To Address variable
        /// </summary>
        public string ToAddress
        {
            set
            {
                // Example: "a@b" gives the UTF-8 bytes 61 40 62 and the Base64 "YUBi", which
                // UrlEncode leaves unchanged. A Base64 '+', '/' or '=' becomes %2b, %2f or %3d, so
                // it survives form decoding. A null value throws here, in the setter, not in Send.
                byte[] encData_byte = System.Text.Encoding.UTF8.GetBytes(value);
                string encodedData = Convert.ToBase64String(encData_byte);
                _toAddress = HttpUtility.UrlEncode(encodedData);
            }
        }

        /// <summary>
        /// Set the value of From Address variable
        /// </summary>
        public string FromAddress
        {
            set
            {
                byte[] encData_byte = System.Text.Encoding.UTF8.GetBytes(value);
                string encodedData = Convert.ToBase64String(encData_byte);
                _fromAddress = HttpUtility.UrlEncode(encodedData);
            }
        }


        /// <summary>
        /// Set the value of Subject variable
        /// </summary>
        public string Subject
        {
            set
            {
                byte[] encData_byte = System.Text.Encoding.UTF8.GetBytes(value);
                string encodedData = Convert.ToBase64String(encData_byte);
                _subject = HttpUtility.UrlEncode(encodedData);
            }
        }

        /// <summary>
        /// Set the value of Body variable
        /// </summary>
        public string Body
        {
            set
            {
                byte[] encData_byte = System.Text.Encoding.UTF8.GetBytes(value);
                string encodedData = Convert.ToBase64String(encData_byte);
                _body = HttpUtility.UrlEncode(encodedData);
            }
        }

        /// <summary>
        /// Set the value of Email Component URL variable
        /// </summary>
        public string EmailComponentURL
        {
            set
            {
                // The URL is kept as given, without encoding, because it is the request target and
                // not a form field.
                _emailComponentURL = value;
            }

            get
            {
                return (_emailComponentURL);
            }
        }

        /// <summary>
        /// Call the web service for sending the mail
        /// </summary>
        /// <returns></returns>
        public string Send()
        {
            try
            {
                string result;
                // A null or malformed URL throws here, and the catch below turns that into the
                // resource message.
                HttpWebRequest objrequest = (HttpWebRequest)WebRequest.Create(EmailComponentURL);

                // NoCacheNoStore makes every send reach the service instead of being answered from
                // a cache.
                System.Net.Cache.HttpRequestCachePolicy noCachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
                objrequest.CachePolicy = noCachePolicy;

                objrequest.Method = "POST";
                objrequest.KeepAlive = false;

                objrequest.Proxy.Credentials = CredentialCache.DefaultCredentials;

                // The base64 flag marks the posted values as Base64-encoded.
                string PostData = "to=" + _toAddress + "&from=" + _fromAddress + " &subject=" + _subject + "&body=" + _body + "&cc=" + _ccAddress + "&bcc=" + _bccAddress + "&base64=" + HttpUtility.UrlEncode("true");
                objrequest.ContentType = "application/x-www-form-urlencoded";
                objrequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; InfoPath.2; .NET CLR 2.0.50727)";

                byte[] postBytes = Encoding.UTF8.GetBytes(PostData);
                // ContentLength must equal the encoded byte count and must be set before
                // GetRequestStream is called.
                objrequest.ContentLength = postBytes.Length;
                Stream requestStream = objrequest.GetRequestStream();
                requestStream.Write(postBytes, 0, postBytes.Length);
                requestStream.Close();

                // An error HTTP status throws a WebException here, which the catch handles.
                HttpWebResponse objresponse = (HttpWebResponse)objrequest.GetResponse();
                StreamReader sr = new StreamReader(objresponse.GetResponseStream());
                result = sr.ReadToEnd();

                objresponse.Close();
                return (result);
            }
            catch (Exception ex)
            {
                // Every failure is logged and returned as the resource string. A caller can tell
                // it from a real service reply only by comparing against that string.
                log.Error("Exception occur while sending mail", ex);
                return Talberen.Athena.AthenaEngine.Resource.AthenaEngineResource.MAIL_IDM_ServerNotResponding;
            }
        }
    }
}
