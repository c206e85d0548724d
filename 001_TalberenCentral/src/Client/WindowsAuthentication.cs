using Talberen.Central.Client.Common;
using Talberen.Central.Client.Helpers;
using System;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.ServiceModel;


namespace Talberen.Central.Client
{
    /// <summary>
    /// HTTP schemes the site may ask Windows credentials to be sent with.
    /// </summary>
    public enum WindowsAuthenticationType
    {
        Ntlm = 0,
        Basic = 1,
        Kerberose = 2
    }

    /// <summary>
    /// Windows sign-in: the credentials go with every service call, by the scheme the site
    /// asks for (NTLM until a call tells otherwise).
    /// </summary>
    public class WindowsAuthentication : IWindowsAuthentication
    {
        [Required(ErrorMessage = "ApplicationUrlRequired")]
        public Uri ApplicationUrl { get; set; }

        public string UserName { get; set; }

        public bool IsAuthenticated { get; set; }

        [Required(ErrorMessage = "CredentialsRequired")]
        public NetworkCredential ClientCredentials { get; set; }

        public WindowsAuthenticationType WindowsAuthticationType { get; set; }

        internal TClient GetServiceClient<TClient, TInterface>(string address)
            where TClient : class
            where TInterface : class
        {
            BasicHttpBinding binding = null;
            // As for the other sign-ins, the security mode follows the scheme of ApplicationUrl.
            if (CommonFunctions.IsHttpsURL(this.ApplicationUrl.ToString()))
            {
                binding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            }
            else
            {
                binding = new BasicHttpBinding(BasicHttpSecurityMode.TransportCredentialOnly);
            }
            switch (this.WindowsAuthticationType)
            {
                case WindowsAuthenticationType.Basic:
                    binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
                    break;
                case WindowsAuthenticationType.Kerberose:
                    binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Windows;
                    break;
                default:
                    binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Ntlm;
                    break;
            }
            binding.MessageEncoding = WSMessageEncoding.Mtom;
            var endpoint = new EndpointAddress(address);

            // TClient needs a public constructor taking (BasicHttpBinding, EndpointAddress).
            var constructor = typeof(TClient).GetConstructor(new Type[] { typeof(BasicHttpBinding), typeof(EndpointAddress) });
            TClient client = (TClient)constructor.Invoke(new object[] { binding, endpoint });
            ClientBase<TInterface> serviceClient = client as ClientBase<TInterface>;
            serviceClient.ClientCredentials.Windows.ClientCredential = this.ClientCredentials;
            serviceClient.ClientCredentials.UserName.UserName = this.ClientCredentials.UserName;
            serviceClient.ClientCredentials.UserName.Password = this.ClientCredentials.Password;
            return client;
        }
    }
}
