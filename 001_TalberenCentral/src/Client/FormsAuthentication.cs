/*
 * Holds the site URL, user name, authenticated flag and cookies of a forms-based sign-in, and
 * builds WCF service clients that carry those cookies on their endpoint. GetServiceClient reads
 * ApplicationUrl and CookieCollection, so both must be set before the first call. The Required
 * attributes mark those two properties for data-annotation validation.
 */
using Talberen.Central.Client.Common;
using Talberen.Central.Client.Helpers;
using System;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Configuration;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.ServiceModel.Security;


namespace Talberen.Central.Client
{
    /// <summary>
    /// Forms Based Authentication
    /// </summary>
    class FormsAuthentication : IFormsAuthentication
    {
        [Required(ErrorMessage = "ApplicationUrlRequired")]
        public Uri ApplicationUrl { get; set; }


        public string UserName { get; set; }

        public bool IsAuthenticated { get; set; }

        [Required(ErrorMessage = "CookieRequired")]
        public CookieCollection CookieCollection { get; set; }

        /// <summary>
        /// Get Service Client
        /// </summary>
        /// <typeparam name="TClient"></typeparam>
        /// <typeparam name="TInterface"></typeparam>
        /// <param name="address"></param>
        /// <returns></returns>
        internal TClient GetServiceClient<TClient, TInterface>(string address)
           where TClient : class
            where TInterface : class
        {

            BasicHttpBinding binding = null;
            // The security mode comes from ApplicationUrl's scheme, not from the address argument.
            // For an https site it is Transport (TLS); otherwise it is TransportCredentialOnly,
            // which sends credentials over plain HTTP.
            if (CommonFunctions.IsHttpsURL(this.ApplicationUrl.ToString()))
            {
                binding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);

            }
            else
            {
                binding = new BasicHttpBinding(BasicHttpSecurityMode.TransportCredentialOnly);

            }
            binding.Security.Message.ClientCredentialType = BasicHttpMessageCredentialType.UserName;
            // The client uses MTOM encoding, so the service endpoint must use the same message
            // encoding or calls fail.
            binding.MessageEncoding = WSMessageEncoding.Mtom;
            // The address is the full endpoint URL of the service; it is used as given, without
            // combining it with ApplicationUrl.
            var endpoint = new EndpointAddress(address);

            Type[] argTypes = new Type[] { 
                typeof(BasicHttpBinding),
                typeof(EndpointAddress)
            };

            object[] arg = new object[]{
                binding,
                endpoint
            };
            Type type = typeof(TClient);
            // Reflection needs a public constructor on TClient with exactly the parameter types
            // (BasicHttpBinding, EndpointAddress), as generated ClientBase proxies have. Otherwise
            // GetConstructor returns null and Invoke throws.
            var constructor = type.GetConstructor(argTypes);
            TClient client = null;
            ClientBase<TInterface> serviceClient = null;
            client = (TClient)constructor.Invoke(arg);
            // TClient has to derive from ClientBase<TInterface>, because the loop below reaches
            // its Endpoint through this cast.
            serviceClient = client as ClientBase<TInterface>;
            CookieBehavior cookieBehavior = null;
            // One CookieBehavior, made from the cookie's string form, goes onto the endpoint for
            // each cookie. An empty collection leaves the client without cookie behaviors.
            foreach(Cookie c in this.CookieCollection)
            {
                cookieBehavior = new CookieBehavior(c.ToString());
                serviceClient.Endpoint.Behaviors.Add(cookieBehavior);
                cookieBehavior = null;
            }
            return client;
        }
    }
}
