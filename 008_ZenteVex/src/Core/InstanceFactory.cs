using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Xml;
using StructureMap;

namespace ZenteVex.Core
{
	/// <summary>
	/// Hands out the implementation that StructureMap.config names for each interface: each
	/// PluginFamily gives the interface (Type, Assembly) and its DefaultKey names the Instance whose
	/// Type is the [Pluggable] key of the class to create. A new object is made on every call.
	/// The file is read once, from the application's base directory or, failing that, from the
	/// folder of this assembly; each class is looked up when it is first asked for.
	/// </summary>
	public class InstanceFactory
	{
		private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType.ToString() );
		private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger( "Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString() );

		public const string CONFIGURATION_FILE = "StructureMap.config";

		private static InstanceFactory instance = null;
		private static object lockObject = new object();

		// interface full name -> its default Instance element, then the concrete Type found for it
		private Hashtable plugins = new Hashtable();

		private InstanceFactory( string thePath )
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load( thePath );
			foreach ( XmlElement family in doc.SelectNodes( "/StructureMap/PluginFamily" ) )
			{
				XmlElement defaultInstance = (XmlElement) family.SelectSingleNode( "Instance[@Key='" + family.GetAttribute( "DefaultKey" ) + "']" );
				if ( defaultInstance == null )
				{
					logger.Error( "No default instance for plugin family {0}.", family.GetAttribute( "Type" ) );
					continue;
				}
				if ( ! defaultInstance.HasAttribute( "Assembly" ) )
				{
					defaultInstance.SetAttribute( "Assembly", family.GetAttribute( "Assembly" ) );
				}
				plugins[family.GetAttribute( "Type" )] = defaultInstance;
			}
		}

		private static Type FindPluggable( Assembly theAssembly, string theConcreteKey )
		{
			foreach ( Type type in theAssembly.GetTypes() )
			{
				PluggableAttribute pluggable = (PluggableAttribute) Attribute.GetCustomAttribute( type, typeof( PluggableAttribute ), false );
				if ( pluggable != null && pluggable.ConcreteKey == theConcreteKey )
				{
					return type;
				}
			}
			throw new SVException( "No [Pluggable] class '" + theConcreteKey + "' in " + theAssembly.FullName + "." );
		}

		public static InstanceFactory GetInstance()
		{
			lock ( lockObject )
			{
				if ( instance == null )
				{
					string path = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, CONFIGURATION_FILE );
					if ( ! File.Exists( path ) )
					{
						path = Path.Combine( Path.GetDirectoryName( typeof( InstanceFactory ).Assembly.Location ), CONFIGURATION_FILE );
					}
					if ( logger.IsDebugEnabled )
					{
						logger.Debug( "Reading {0}.", path );
					}
					instance = new InstanceFactory( path );
				}
			}
			return instance;
		}

		/// <summary>
		/// Creates the configured implementation of theType; an interface that the configuration
		/// does not name throws.
		/// </summary>
		public object GetClassInstance( Type theType )
		{
			trace_logger.Entering();
			Type concrete;
			lock ( plugins )
			{
				object plugin = plugins[theType.FullName];
				if ( plugin == null )
				{
					throw new SVException( "StructureMap.config names no implementation of " + theType.FullName + "." );
				}
				concrete = plugin as Type;
				if ( concrete == null )
				{
					XmlElement instance = (XmlElement) plugin;
					concrete = FindPluggable( Assembly.Load( instance.GetAttribute( "Assembly" ) ), instance.GetAttribute( "Type" ) );
					plugins[theType.FullName] = concrete;
				}
			}
			object theReturn = Activator.CreateInstance( concrete, true );
			trace_logger.Exiting();
			return theReturn;
		}
	}
}
