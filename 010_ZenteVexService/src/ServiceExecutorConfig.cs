using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Collections;
using System.Xml.Serialization;
using System.Data.SqlClient;

using ZenteVex.SVCore;

namespace ZenteVex.Service
{
	/// <remarks>
	/// Wrapper for all the configuration info we need for a WFWorkflow
	/// </remarks>
	public class ServiceExecutorConfig
	{
		/// <summary>
		/// The values are set once in the constructor and are read-only afterwards. The options
		/// table is handed out as it is, so callers can change its contents.
		/// </summary>
		private long id;
		private string xml;
		private Hashtable options;
		private IGlobalConfiguration configuration;
		private SVConfigurationContext configurationContext;

		/// <summary>
		/// Constructs an instance
		/// </summary>
		/// <param name="theID">ID of service</param>
		/// <param name="theXml">XML response for service (if customer uses own web service)</param>
		/// <param name="theOptions">Hashtable of options (part of IServiceExecutor interface)</param>
		/// <param name="theConfiguration">The runtime configuration</param>
		/// <param name="theConfigurationContext">Used to initialize Linq context with proper connection string</param>
		public ServiceExecutorConfig(long theID, string theXml, Hashtable theOptions, 
												IGlobalConfiguration theConfiguration, 
												SVConfigurationContext theConfigurationContext)
		{
			id = theID;
			xml = theXml;
			options = theOptions;
			configuration = theConfiguration;
			// This context goes with the other values so an executor can build its Linq context on
			// the same connection string.
			configurationContext = theConfigurationContext;
		}	// constructor

		#region Accessors
		/// <summary>
		/// Property for ID
		/// </summary>
		public long ID
		{
			get{return id;}
		}	// ID

		/// <summary>
		/// Property for Xml
		/// </summary>
		public string Xml
		{
			get{return xml;}
		}	// Xml

		/// <summary>
		/// Property for Options
		/// </summary>
		public Hashtable Options
		{
			get{return options;}
		}	// Options

		/// <summary>
		/// Gives access to the config values
		/// </summary>
		public IGlobalConfiguration Configuration
		{
			get{return configuration;}
		}	// Configuration

		/// <summary>
		/// Property for Linq ConfigurationContext
		/// </summary>
		public SVConfigurationContext ConfigurationContext
		{
			get{return configurationContext;}
		}	// ConfigurationContext
		#endregion
	}	// ServiceExecutorConfig
}	// ZenteVex.Service
