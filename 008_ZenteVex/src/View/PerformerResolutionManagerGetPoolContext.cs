/*
 * Bundles the inputs needed to resolve a pool of performers. These are the transaction and
 * workflow contexts, the reference id, the form XML, the process and assignment, the site and web
 * GUIDs, the current user name and an include-self flag. Values are fixed at construction and
 * exposed as read-only properties. The object can be built from explicit values or derived from a
 * PerformerResolutionManagerGetMarkupContext.
 */
using System;
using ZenteVex.Core;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;


namespace ZenteVex.View
{
	public class PerformerResolutionManagerGetPoolContext
	{
		public  PerformerResolutionManagerGetPoolContext
		(
				SVTransactionContext theTransactionContext,
				WFContext theContext,
				string theReferenceId,
				string theFormXml,
				WFProcess theProcess,
				WFAssignment theAssignment,
				Guid theSiteGuid,
				Guid theWebGuid,
				string theCurrentUserName,
				bool theIncludeSelf
				
		)
		{
			transactionContext = theTransactionContext;
			context = theContext;
			referenceId = theReferenceId;
			formXml = theFormXml;
			process = theProcess;
			assignment = theAssignment;
			siteGuid = theSiteGuid;
			webGuid = theWebGuid;
			currentUserName = theCurrentUserName;
			includeSelf = theIncludeSelf;
		}

		/// <summary>
		/// Copies most fields from the markup context. The workflow context, however, comes from
		/// the separate theWFContext argument, not from theContext.Context.
		/// </summary>
		public PerformerResolutionManagerGetPoolContext
			(
				WFContext theWFContext,
				PerformerResolutionManagerGetMarkupContext theContext
			)
		{
			context = theWFContext;
			transactionContext = theContext.TransactionContext;
			referenceId = theContext.ReferenceId;
			formXml = theContext.FormXml;
			process = theContext.Process;
			assignment = theContext.Assignment;
			// The markup context's SiteId and WebId become SiteGuid and WebGuid here.
			siteGuid = theContext.SiteId;
			webGuid = theContext.WebId;
			currentUserName = theContext.CurrentUserName;
			// If Options has no "IncludeSelf" entry, the string "true" is used. Otherwise the
			// entry's ToString() is passed to SVUtility.IsAffirmative. Options must not be null,
			// or this line throws.
			string includeSelfString = theContext.Options["IncludeSelf"] != null ? theContext.Options["IncludeSelf"].ToString() : "true";			
			includeSelf = SVUtility.IsAffirmative(includeSelfString);
		}

		public SVTransactionContext TransactionContext
		{
			get
			{
				return transactionContext;
			}
		}

		public WFContext Context
		{
			get
			{
				return context;
			}
		}


		public string ReferenceId
		{
			get
			{
				return referenceId;
			}
		}

		public string FormXml
		{
			get
			{
				return formXml;
			}
		}

		public WFProcess Process
		{
			get
			{
				return process;
			}
		}

		public WFAssignment Assignment
		{
			get
			{
				return assignment;
			}
		}

		public string CurrentUserName
		{
			get
			{
				return currentUserName;
			}
		}

		public Guid SiteGuid
		{
			get
			{
				return siteGuid;
			}
		}

		public Guid WebGuid
		{
			get
			{
				return webGuid;
			}
		}

		public bool IncludeSelf
		{
			get
			{
				return includeSelf;
			}
		}

		private SVTransactionContext transactionContext;

		private WFContext context;

		private string referenceId;

		private string formXml;

		private WFProcess process;

		private WFAssignment assignment;

		private Guid siteGuid;

		private Guid webGuid;

		private string currentUserName;

		private bool includeSelf;
	}
}
