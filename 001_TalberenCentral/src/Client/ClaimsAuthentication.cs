/*
 * Holds the site URL, user name, authenticated flag and cookies of a claims-based sign-in, and
 * builds WCF service clients that carry those cookies. GetServiceClient reads ApplicationUrl and
 * CookieCollection, so both must be set before it is called.
 */
using Talberen.Central.Client.Common;
using Talberen.Central.Client.Helpers;
using System;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace Talberen.Central.Client
{
    /// <summary>
    /// Claims Based Authentication
    /// </summary>
    class ClaimsAuthentication : IClaimsAuthentication
    {
        [Required(ErrorMessage = "ApplicationUrlRequired")]
        public Uri ApplicationUrl { get; set; }

        public string UserName { get; set; }

        public bool IsAuthenticated { get; set; }

        [Required(ErrorMessage = "CookieRequired")]
        public CookieCollection CookieCollection { get; set; }

        internal TClient GetServiceClient<TClient, TInterface>(string address)
           where TClient : class
            where TInterface : class
        {
            BasicHttpBinding binding = null;
            // The security mode follows the scheme of ApplicationUrl, not of the address passed
            // in. An https site gets Transport (TLS); any other gets TransportCredentialOnly,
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
            // The client's MTOM message encoding has to match the service binding, or calls fail.
            binding.MessageEncoding = WSMessageEncoding.Mtom;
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
            // TClient must have a public constructor taking exactly (BasicHttpBinding,
            // EndpointAddress), as generated ClientBase proxies do. Otherwise GetConstructor
            // returns null and Invoke throws.
            var constructor = type.GetConstructor(argTypes);
            TClient client = null;
            ClientBase<TInterface> serviceClient = null;
            client = (TClient)constructor.Invoke(arg);
            // TClient must derive from ClientBase<TInterface>. Otherwise the as-cast gives null
            // and the first Behaviors.Add throws.
            serviceClient = client as ClientBase<TInterface>;
            CookieBehavior cookieBehavior = null;
            // One CookieBehavior, built from the cookie's string form, is added per cookie. An
            // empty collection adds none.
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
