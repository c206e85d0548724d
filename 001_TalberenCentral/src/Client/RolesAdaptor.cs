/*
 * Stores the authentication it is given, as IAuthentication without any cast, and declares the
 * class logger; it defines no other members.
 */
using AutoMapper;
using Talberen.Central.WebProxy;
using Talberen.Central.Client;
using System.Reflection;
using Talberen.Central.Client.Common;
using log4net;


namespace Talberen.Central.Client
{
    public class RolesAdaptor
    {
        #region "Constructors"
        private IAuthentication mauthentication;
        public RolesAdaptor(IAuthentication authentication)
        {
            mauthentication = authentication;
        }
        #endregion

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
