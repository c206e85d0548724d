/*
 * Creates a secondary AppDomain and an instance of RemoteMethods inside it, and hands callers a
 * proxy to it through Loader, so the SharePoint calls run in that domain. The two constructors
 * differ only in the domain's base directory. Dispose releases the remote object first and then
 * unloads the domain, so Loader must not be used after that.
 */
using System;
using System.Reflection;
using ZenteVex.SVCore;

namespace ZenteVex.PluginHelper
{
    public class RemoteInterfaceFactory : IDisposable
	{
		/// <summary>
		/// theBaseDirectory becomes the new domain's ApplicationBase, so assemblies are resolved
		/// from there and from its bin subfolder.
		/// </summary>
		public RemoteInterfaceFactory(String theBaseDirectory)
		{
			trace_logger.Entering();

			AppDomainSetup appDomainSetup = new AppDomainSetup();
			appDomainSetup.ApplicationBase = theBaseDirectory;
			if (logger.IsDebugEnabled)
				logger.Debug("ApplicationBase: {0}", appDomainSetup.ApplicationBase);
			
			// Evidence is taken from the current domain, so the new domain is created with the
			// same evidence.
			appDomain = AppDomain.CreateDomain("SecondaryAppDomain", AppDomain.CurrentDomain.Evidence, appDomainSetup);
			appDomain.AppendPrivatePath("bin");

			String assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName().FullName;
			String implementationName = typeof(RemoteMethods).FullName;

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Assembly Name: {0}", assemblyName);
				logger.Debug("Implementation Name: {0}", implementationName);
			}

			// The assembly named here is the one holding this class, so the secondary domain must
			// be able to load it from its base or bin path. Because RemoteMethods derives from
			// MarshalByRefObject, the unwrapped object is a proxy and its methods execute in the
			// secondary domain.
			Object remote = appDomain.CreateInstanceAndUnwrap(assemblyName, implementationName);

			if (logger.IsDebugEnabled)
				logger.Debug("RemoteMethods type: {0}", remote.GetType().ToString());

			remoteInterface = (IRemoteMethods)remote;

			trace_logger.Exiting();
		} // RemoteInterfaceFactory() constructor

		/// <summary>
		/// Same steps as the other constructor, but using the current domain's base directory.
		/// </summary>
		public RemoteInterfaceFactory()
		{
			trace_logger.Entering();

			AppDomainSetup appDomainSetup = new AppDomainSetup();
			appDomainSetup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
			if (logger.IsDebugEnabled)
				logger.Debug("ApplicationBase: {0}", appDomainSetup.ApplicationBase);
			
			appDomain = AppDomain.CreateDomain("SecondaryAppDomain", AppDomain.CurrentDomain.Evidence, appDomainSetup);
			appDomain.AppendPrivatePath("bin");

			String assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName().FullName;
			String implementationName = typeof(RemoteMethods).FullName;

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Assembly Name: {0}", assemblyName);
				logger.Debug("Implementation Name: {0}", implementationName);
			}

			Object remote = appDomain.CreateInstanceAndUnwrap(assemblyName, implementationName);

			if (logger.IsDebugEnabled)
				logger.Debug("RemoteMethods type: {0}", remote.GetType().ToString());

			remoteInterface = (IRemoteMethods)remote;

			trace_logger.Exiting();
		} // RemoteInterfaceFactory() constructor

        public IRemoteMethods Loader
        {
            get { return remoteInterface; }
        }

		/// <summary>
		/// The remote Dispose must run before Unload, since the proxy points into the domain being
		/// unloaded. Nulling both fields makes repeat calls do nothing.
		/// </summary>
		public void Dispose()
		{
			if (remoteInterface != null)
			{
				remoteInterface.Dispose();
				remoteInterface = null;
			}

			if (appDomain != null)
			{
				AppDomain.Unload(appDomain);
				appDomain = null;
			}
		} // Dispose()

		private AppDomain appDomain;
		private IRemoteMethods remoteInterface;

		/// <summary>
		/// logger
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Entering and Exiting calls go to this logger, whose name puts "Trace." ahead of the type
		/// name.
		/// </summary>
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
    } // RemoteInterfaceFactory

} // ZenteVex.PluginHelper
