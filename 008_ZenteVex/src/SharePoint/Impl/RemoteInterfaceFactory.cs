/*
 * Creates one secondary AppDomain per hosting domain when the type is first used. The new domain
 * shares the current base directory and adds "bin" as a private path. It then builds a
 * RemoteMethods instance inside it and keeps the unwrapped IRemoteMethods proxy in a static field.
 * Every factory instance returns that same proxy through Loader. An exception in the static
 * constructor surfaces as TypeInitializationException and leaves the type unusable in that domain.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Runtime.Remoting;

using ZenteVex.SVCore;
using ZenteVex.Core;


namespace ZenteVex.SharePoint.Impl
{
	public class RemoteInterfaceFactory : IDisposable
	{
		// The instance.
		private static System.AppDomain appDomain = null;
		private static IRemoteMethods remoteInterface = null;

		// The debug logger.
		private static SVLogger logger = SVLogManager.GetLogger(
			MethodInfo.GetCurrentMethod().DeclaringType.ToString() );

		// The trace logger.
		private static SVLogger trace_logger = SVLogManager.GetLogger(
			"Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString() );

		// The timer logger.
		private static SVLogger timer_logger = SVLogManager.GetLogger(
			"Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString() );

		static RemoteInterfaceFactory()
		{
			trace_logger.Entering();

			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;

			if ( logger.IsDebugEnabled )
			{
				logger.Debug( "Application Base: {0}", setup.ApplicationBase );
			}

			System.Security.Policy.Evidence evidence = AppDomain.CurrentDomain.Evidence;

			bool internallyTrusted = false;

			// The host evidence is scanned for a Zone whose type name matches exactly; if no
			// MyComputer zone is found, one is added before the new domain is created with this
			// evidence.
			System.Collections.IEnumerator enumerator = evidence.GetHostEnumerator();

			while ( enumerator.MoveNext() )
			{
				if ( String.Compare( enumerator.Current.GetType().ToString(), "System.Security.Policy.Zone" ) == 0 )
				{
					System.Security.Policy.Zone zone = (System.Security.Policy.Zone) enumerator.Current;
					if ( zone.SecurityZone == System.Security.SecurityZone.MyComputer )
					{
						internallyTrusted = true;
						break;
					}
				}
			}

			if ( ! internallyTrusted )
			{
				evidence.AddHost( new System.Security.Policy.Zone( System.Security.SecurityZone.MyComputer ) );
			}

			// The new domain needs the current domain's evidence and the setup built above, and
			// both must be complete at this point.
			appDomain = AppDomain.CreateDomain( "SecondaryAppDomain", evidence, setup );
			appDomain.AppendPrivatePath( "bin" );

			String assemblyName = Assembly.GetExecutingAssembly().GetName().FullName;
			if ( logger.IsDebugEnabled )
			{
				logger.Debug( "Assembly Name: {0}", assemblyName );
			}
			String implementationName = typeof( RemoteMethods ).FullName;
			if ( logger.IsDebugEnabled )
			{
				logger.Debug( "Implementation Name: {0}", implementationName );
			}

			// The call returns a proxy to the object living in the secondary domain, and calls
			// through Loader cross the domain boundary.
			remoteInterface = ( IRemoteMethods ) appDomain.CreateInstanceAndUnwrap( assemblyName, implementationName );
			if ( logger.IsDebugEnabled )
			{
				logger.Debug( "Remote Interface: {0}", remoteInterface );
			}

			trace_logger.Exiting();
		}

		public IRemoteMethods Loader
		{
			get { return remoteInterface; }
		}

		/// <summary>
		/// Disposing leaves the shared domain and proxy in place, so wrapping a factory in a using
		/// block does not unload them.
		/// </summary>
		public void Dispose()
		{
			// Do nothing.
		}
	}
}
