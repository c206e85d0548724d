/*
 * Holds the inputs for processing one performer definition within a process. These are the
 * workflow context, the process, the site and web GUIDs, the current user, the options and form
 * XML, a key/value collection, a beginning flag and an SVDateTime. Everything is set once in the
 * constructor and exposed through read-only properties, with no validation or derived values.
 */
using System;
using System.Collections;
using ZenteVex.Core;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;


namespace ZenteVex.View
{
	public class PerformerResolutionManagerProcessContext
	{

		public  PerformerResolutionManagerProcessContext
		(
			WFContext theContext,
			WFProcess theProcess,
			IWFPerformerDef thePerformerDef,
			Guid theSiteGuid,
			Guid theWebGuid,
			string theCurrentUserName,
			Hashtable theOptions,
			string theFormXml,
			IKeyValuePairCollection theKeyValuePairCollection,
			bool theIsBeginning,
			SVDateTime thesvDT
		)
		{
			context = theContext;
			process = theProcess;
			performerDef = thePerformerDef;
			siteGuid = theSiteGuid;
			webGuid = theWebGuid;
			currentUserName = theCurrentUserName;
			options = theOptions;
			formXml = theFormXml;
			keyValuePairCollection = theKeyValuePairCollection;
			isBeginning = theIsBeginning;
			_svDT = thesvDT;
		}

		/// <summary>
		/// Gives a short summary of site, web, user and the beginning flag. The process, options,
		/// form XML and key/value data are left out of the text.
		/// </summary>
		public  override string ToString()
		{
			return "Site Guid: " + siteGuid.ToString() + ", Web Guid: " + webGuid.ToString() + ", Current User Name: " + currentUserName + ", Beginning: " + isBeginning;
		}

		/// <summary>
		/// Returns the SVDateTime passed to the constructor, unchanged.
		/// </summary>
		public SVDateTime svDT
		{
			get
			{
				return _svDT;
			}
		}

		public WFContext Context
		{
			get
			{
				return context;
			}
		}

		public WFProcess Process
		{
			get
			{
				return process;
			}
		}

		public IWFPerformerDef PerformerDef
		{
			get
			{
				return performerDef;
			}
		}

		public Guid WebGuid
		{
			get
			{
				return webGuid;
			}
		}

		public Guid SiteGuid
		{
			get
			{
				return siteGuid;
			}
		}

		public string CurrentUserName
		{
			get
			{
				return currentUserName;
			}
		}


		public Hashtable Options
		{
			get
			{
				return options;
			}
		}

		public string FormXml
		{
			get
			{
				return formXml;
			}
		}

		public IKeyValuePairCollection KeyValuePairCollection
		{
			get
			{
				return keyValuePairCollection;
			}
		}

		/// <summary>
		/// Returns the theIsBeginning value given at construction.
		/// </summary>
		public bool IsBeginning
		{
			get 
			{
				return isBeginning;
			}
		}

		private WFContext context;
		private WFProcess process;
		private IWFPerformerDef performerDef;
		private Guid siteGuid;
		private Guid webGuid;
		private string currentUserName;
		private Hashtable options;
		private string formXml;
		private IKeyValuePairCollection keyValuePairCollection;
		private bool isBeginning;
		
		private SVDateTime _svDT;
	}

}
