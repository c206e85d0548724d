/*
 * Holds the pieces that render a form and its workflow history. FormZombie keeps the parsed form
 * data handed to its constructor: control lists, keyed tables, generated JavaScript strings and
 * display flags. It exposes that data through read-only properties and adds one helper that
 * prefixes names. HistoryMarkupGeneratorFactoryDefaultImpl reads a settings table and picks either
 * the table or the graphic history generator. The table generator builds workflow XML and runs it
 * through an XSL file; its output is wrapped in HistoryMarkupGeneratorResults. The last classes
 * are small adapters, one over a dynamic web service proxy and one over an HTTP request.
 */
using System;
using System.Collections;

namespace ZenteVex.Form
{
    /// <summary>
    /// Marked serializable, so every object stored in its ArrayList and Hashtable fields must also
    /// be serializable when an instance is serialized.
    /// </summary>
    [Serializable]
	public class FormZombie
	{
		/// <summary>
		/// Stores each argument by reference, with no null checks and no copies, so later changes
		/// to the passed collections show through the properties. The order of assignments differs
		/// from the order of parameters, so match them by name when adding one.
		/// </summary>
		public FormZombie(
			ArrayList theRepeatingSections,
			String theCalculatedFieldJavascript,
			String theActionJavascript,
			String theCustomValidationsJavascript,
			ArrayList theCurrentUserControls,
			ArrayList theFormNameControls,
			ArrayList theAssignmentControls,
			ArrayList theWorkflowParticipantControls,
			String theMyPrefix,
			string[] theNonBlankFields,
			Hashtable theLookupControls,
			Hashtable theTalberenLookupControls,
			string[] theElements,
			ArrayList theAttachmentControls,
			Hashtable theCurrencyInfo,
			ArrayList theFormHierarchyControls,
			ArrayList theFormDataExchangeControls,
			ArrayList theCommentControls,
			ArrayList theQueryControls,
			String theFieldChangeLookupJavascript,
			String theFieldChangeTalberenWebServiceJavascript,
			String theFieldChangeQueryJavascript,
            String theFieldChangePoolJavascript,
			bool theShowComments,
			bool theShowAssignments,
			bool theShowProcesses,
			bool theShowAttachments,
			string[] theDependentFields,
			Hashtable theFields,
			ArrayList theSharePointUsersControls,
			ArrayList theFormValidationControls,
			String theFormValidationJavascript,
			String theAttachmentValidationJavascript,
			Hashtable theRepeatingSectionCaptions,
			ArrayList theSharePointUserMapControls,
			ArrayList theUrlControls,
			ArrayList theHistoryControls,
			String theSolutionVersion,
			String theTemplateXml,
			ArrayList theButtonControls,
			Hashtable theFormCompletionDelegationControl,
			Hashtable pobjTalberenF4Help,
			Hashtable pobjTalberenWebServiceLookups,
            bool pbComposerForm,
            Hashtable theFieldPacks
		)
		{
			repeatingSections = theRepeatingSections;
			calculatedFieldJavascript = theCalculatedFieldJavascript;
			actionJavascript = theActionJavascript;
			customValidationsJavascript = theCustomValidationsJavascript;
			currentUserControls = theCurrentUserControls;
			formNameControls = theFormNameControls;
			assignmentControls = theAssignmentControls;
			workflowParticipantControls = theWorkflowParticipantControls;
			myPrefix = theMyPrefix;
			nonBlankFields = theNonBlankFields;
			lookupControls = theLookupControls;
			talberenLookupControls = theTalberenLookupControls;
			elements = theElements;
			attachmentControls = theAttachmentControls;
			currencyInfo = theCurrencyInfo;
			formHierarchyControls = theFormHierarchyControls;
			formDataExchangeControls = theFormDataExchangeControls;
			commentControls = theCommentControls;
			queryControls = theQueryControls;
			fieldChangeLookupJavascript = theFieldChangeLookupJavascript;
            fieldChangeTalberenWebServiceJavascript = theFieldChangeTalberenWebServiceJavascript;
			fieldChangeQueryJavascript = theFieldChangeQueryJavascript;
			fieldChangePoolJavascript = theFieldChangePoolJavascript;
			showComments = theShowComments;
			showAssignments = theShowAssignments;
			showProcesses = theShowProcesses;
			showAttachments = theShowAttachments;
			dependentFields = theDependentFields;
			fields = theFields;
			sharePointUsersControls = theSharePointUsersControls;
			urlControls = theUrlControls;
			historyControls = theHistoryControls;
			formValidationControls = theFormValidationControls;
			formValidationJavascript = theFormValidationJavascript;
			attachmentValidationJavascript = theAttachmentValidationJavascript;
			repeatingSectionCaptions = theRepeatingSectionCaptions;
			sharePointUserMapControls = theSharePointUserMapControls;
			solutionVersion = theSolutionVersion;
			templateXml = theTemplateXml;
			buttonControls = theButtonControls;
			formCompletionDelegationControl = theFormCompletionDelegationControl;
			// The F4 help table and the web service lookup table arrive as the two "pobj"
			// parameters and land in separately named fields; the web service table is stored
			// last, under webServiceLookupControls.
			objTalberenf4Help = pobjTalberenF4Help;
			isComposerForm = pbComposerForm;
	        fieldPacks = theFieldPacks;
		    webServiceLookupControls = pobjTalberenWebServiceLookups;
	     }

		/// <summary>
		/// Adds myPrefix only to names with no colon and only when a non-empty prefix is set. With
		/// prefix "my", "Amount" becomes "my:Amount" while "my:Amount" is returned unchanged. A
		/// null or empty prefix returns the name as given, and a null name throws on IndexOf.
		/// </summary>
		public String GetNameWithPrefix(String theName)
		{
			String aResult = theName;

			if (
				theName.IndexOf(":") == -1 &&
				myPrefix != null &&
				myPrefix.Length > 0
			)
			{
				aResult = myPrefix + ":" + theName;
			}

			return aResult;
		}										

		public ArrayList RepeatingSections
		{
			get { return repeatingSections; }
		}

		public String CustomValidationsJavascript
		{
			get { return customValidationsJavascript; }
		}

		public Hashtable TalberenF4Help
		{
			get { return objTalberenf4Help; }
		}

		public String CalculatedFieldJavascript
		{
			get { return calculatedFieldJavascript; }
		}
		
		public String ActionJavascript
		{
			get { return actionJavascript; }
		}

        public ArrayList CurrentUserControls
        {
            get { return currentUserControls; }
        }

		public ArrayList FormNameControls
		{
			get { return formNameControls; }
		}

		public ArrayList AssignmentControls
		{
			get { return assignmentControls; }
		}

        public ArrayList WorkflowParticipantControls
        {
            get { return workflowParticipantControls; }
        }

        public String MyPrefix
        {
            get { return myPrefix; }
        }

		public string[] NonBlankFields
		{
			get { return nonBlankFields; }
		}

		public string[] Elements
		{
			get	{ return elements; }
		}

		public Hashtable LookupControls
		{
			get { return lookupControls; }
		}

		public Hashtable TalberenLookupControls
		{
			get { return talberenLookupControls; }
		}	

		/// <summary>
		/// Builds a new list from the Hashtable values on each access and sorts it with
		/// TalberenWebServiceControlComparer, giving a fixed order that plain Hashtable enumeration
		/// does not guarantee. Changing the returned list does not change the table. It throws if
		/// the table passed to the constructor was null.
		/// </summary>
		public ArrayList TalberenLookupControlsOrderedArray
		{
            get
            {
                ArrayList result = new ArrayList();
                result.AddRange(talberenLookupControls.Values);
                result.Sort(new TalberenWebServiceControlComparer());
                return result;
            }
		}

		public Hashtable CurrencyInfo
		{
			get { return currencyInfo; }
		}

		public ArrayList FormHierarchyControls
		{
			get { return formHierarchyControls; }
		}

		public ArrayList FormDataExchangeControls
		{
			get { return formDataExchangeControls; }
		}

		public ArrayList AttachmentControls
		{
			get { return attachmentControls; }
		}

		public ArrayList HistoryControls
		{
			get { return historyControls; }
		}

		public ArrayList CommentControls
		{
			get { return commentControls; }
		}

		public ArrayList QueryControls
		{
			get { return queryControls; }
		}

		public String FieldChangeLookupJavascript
		{
			get { return fieldChangeLookupJavascript; }
		}

		public String FieldChangeTalberenWebServiceJavascript
		{
			get { return fieldChangeTalberenWebServiceJavascript; }
		}

		public String FieldChangeQueryJavascript
		{
			get { return fieldChangeQueryJavascript; }
		}

		public String FieldChangePoolJavascript
		{
			get { return fieldChangePoolJavascript; }
		}

		public bool ShowComments
		{
			get	{ return showComments;	}
		}

		public bool ShowAssignments
		{
			get	{ return showAssignments; }
		}

		public bool ShowProcesses
		{
			get	{ return showProcesses;	}
		}

		public bool ShowAttachments
		{
			get	{ return showAttachments; }
		}	

		public string[] DependentFields
		{
			get { return dependentFields; }
		}

		public Hashtable Fields
		{
			get { return fields; }
		}	
		
		public ArrayList SharePointUsersControls
		{
			get { return sharePointUsersControls; }
		}
	
		public ArrayList FormValidationControls
		{
			get { return formValidationControls; }
		}

		public String FormValidationJavascript
		{
			get { return formValidationJavascript; }
		}

		public String AttachmentValidationJavascript
		{
			get { return attachmentValidationJavascript; }
		}

		public Hashtable RepeatingSectionCaptions
		{
			get { return repeatingSectionCaptions; }
		}

		public ArrayList SharePointUserMapControls
		{
			get { return sharePointUserMapControls; }
		}

		public ArrayList UrlControls
		{
			get { return urlControls; }
		}

		public String SolutionVersion
		{
			get { return solutionVersion; }
		}

		public String TemplateXml
		{
			get { return templateXml; }
		}

		public ArrayList ButtonControls
		{
			get { return buttonControls; }
		}

		public Hashtable FormCompletionDelegationControl
		{
			get { return formCompletionDelegationControl; }
		}

		public bool IsComposerForm
		{
			get { return isComposerForm; }
		}

        /// <summary>
        /// A property despite its method-like name; it returns the theFieldPacks table as given.
        /// </summary>
        public Hashtable GetFieldPacks
        {
            get { return fieldPacks; }
        }

	    /// <summary>
	    /// Returns the table passed as pobjTalberenWebServiceLookups, which is a different table
	    /// from TalberenLookupControls.
	    /// </summary>
	    public Hashtable TalberenWebServiceLookupControls
	    {
	        get { return webServiceLookupControls; }
	    }

		private ArrayList repeatingSections;
		private String calculatedFieldJavascript;
		private String actionJavascript;
		private String fieldChangeLookupJavascript;
		private String fieldChangeTalberenWebServiceJavascript;
		private String fieldChangeQueryJavascript;
		private String fieldChangePoolJavascript;
		private String customValidationsJavascript;
        private String formValidationJavascript;
        private String attachmentValidationJavascript;
		private ArrayList currentUserControls;
        private ArrayList formNameControls;
        private ArrayList assignmentControls;
        private ArrayList workflowParticipantControls;
		private ArrayList attachmentControls;
		private ArrayList formHierarchyControls;
		private ArrayList formDataExchangeControls;
		private ArrayList commentControls;
		private ArrayList queryControls;
		private ArrayList sharePointUsersControls;
		private ArrayList formValidationControls;
		private ArrayList sharePointUserMapControls;
		private ArrayList urlControls;
		private ArrayList historyControls;
		private ArrayList buttonControls;
		private Hashtable formCompletionDelegationControl;
		private string myPrefix;
		private string[] nonBlankFields;
		private string[] elements;
		private string[] dependentFields;
		private Hashtable lookupControls;
		private Hashtable currencyInfo;

		private Hashtable objTalberenf4Help;
        private Hashtable webServiceLookupControls;
		private Hashtable talberenLookupControls;
		/// <summary>
		/// These true defaults never survive construction, because the only constructor overwrites
		/// all four flags.
		/// </summary>
		private bool showComments = true;
		private bool showAssignments = true;
		private bool showProcesses = true;
		private bool showAttachments = true;
		private Hashtable fields;
		private Hashtable repeatingSectionCaptions;
		private String solutionVersion;
		private String templateXml;
		private bool isComposerForm;
        private Hashtable fieldPacks;
	}

	[StructureMap.PluggableAttribute("ZenteVex.Form.HistoryMarkupGeneratorFactoryDefaultImpl", "")]
	public class HistoryMarkupGeneratorFactoryDefaultImpl : ZenteVex.Form.IHistoryMarkupGeneratorFactory
	{
		/// <summary>
		/// A HistoryType of exactly "0" selects the table generator. Any other value, including a
		/// missing key (null), selects the graphic generator. Each value is cast to string, so a
		/// non-string entry throws InvalidCastException.
		/// </summary>
		public IHistoryMarkupGenerator CreateGenerator
		(
			ZenteVex.SVCore.SVConfigurationContext theConfigurationContext, 
			System.Collections.Hashtable h
		)
		{
			IHistoryMarkupGenerator aResult = null;

			if((string)h["HistoryType"]=="0")
			{
				aResult = new HistoryMarkupGeneratorTableImpl(theConfigurationContext);
			}
			else
			{
				// Width and height fall back to 0 when the value cannot be parsed, for example
				// "abc" or a number too big for Int32. A missing key also gives 0, because
				// Convert.ToInt32 of a null string returns 0.
				int graphicWidth=0;
				try
				{
					graphicWidth = Convert.ToInt32((string)h["GraphicWidth"]);
				}
				catch(Exception)
				{
					graphicWidth=0;
				}

				int graphicHeight=0;
				try
				{
					graphicHeight = Convert.ToInt32((string)h["GraphicHeight"]);
				}
				catch(Exception)
				{
					graphicHeight=0;
				}

				System.Drawing.Size graphicSize = new System.Drawing.Size(graphicWidth, graphicHeight);

				// Each boolean option is true only when its setting is exactly "-1"; "1" or "true"
				// give false. GraphicType is converted with no fallback, so a non-numeric value
				// raises the conversion exception to the caller. The binding comes from the
				// "xd:binding" key and is passed through MakeIdentifier.
				aResult = new HistoryMarkupGeneratorGraphicImpl
				(
					theConfigurationContext,
					(string)h["HighlightActiveTask"]=="-1",
					(string)h["HistoryInTooltips"]=="-1",
					(string)h["HistoryInLightBox"]=="-1",
					Convert.ToInt32((string)h["GraphicType"]),
					graphicSize,
					(string)h["ImageUrl"],
					ZenteVex.SharePoint.Impl.SVUtility.MakeIdentifier((string)h["xd:binding"])
				);
			}		

			return aResult;
		}	
	}

	/// <summary>
	/// Pairs the HTML with its JavaScript. Dispose does nothing; it only lets the object sit in a
	/// using block. Javascript may be null, and the table generator always leaves it null.
	/// </summary>
	public class HistoryMarkupGeneratorResults : IDisposable
	{			
		public HistoryMarkupGeneratorResults()
		{
		}

		public HistoryMarkupGeneratorResults(string theHtml, string theJavascript)
		{
			html = theHtml;
			javascript = theJavascript;
		}

		public override string ToString()
		{
			return "HTML: " + html + ", Javascript: " + javascript;
		}

		public string Html
		{
			get { return html; }
			set { html = value; }
		}
	
		public string Javascript
		{
			get { return javascript; }
			set	{ javascript = value; }
		}

		public void Dispose()
		{
		}

		private string html;
		private string javascript;
	}

	/// <summary>
	/// Renders history as plain markup by transforming the workflow XML with an XSL file chosen
	/// from configuration.
	/// </summary>
	public class HistoryMarkupGeneratorTableImpl : IHistoryMarkupGenerator
	{
		private SVCore.SVConfigurationContext configurationContext;

		// The logger is a static member of the class.
		private static readonly SVCore.SVLogger logger = 
			SVCore.SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		private static readonly SVCore.SVLogger trace_logger = 
			SVCore.SVLogManager.GetLogger(
				"Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		private static readonly SVCore.SVLogger timer_logger = 
			SVCore.SVLogManager.GetLogger(
				"Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		public HistoryMarkupGeneratorTableImpl(ZenteVex.SVCore.SVConfigurationContext theConfigurationContext)
		{
			configurationContext = theConfigurationContext;
		}

		/// <summary>
		/// Returns null when no process is given. Otherwise it resolves configuration through the
		/// instance factory and finds the XSL path. It asks the workflow data source for the
		/// process XML and transforms that XML to a string, which becomes the Html of the result.
		/// </summary>
		public ZenteVex.Form.HistoryMarkupGeneratorResults GetMarkup(WorkFlow.WFContext theContext, WorkFlow.WFProcess theProcess)
		{
			trace_logger.Entering();

			HistoryMarkupGeneratorResults aResult = null;

			if(theProcess != null)
			{
				Core.IConfigurationFactory theConfigurationFactory = (Core.IConfigurationFactory)
					Core.InstanceFactory.GetInstance().GetClassInstance(typeof(Core.IConfigurationFactory));

				SVCore.SVConfigurationContext aConfigurationContext = this.configurationContext;
		
				Core.IConfiguration config = theConfigurationFactory.GetConfiguration(aConfigurationContext);
				// The config directory falls back to a fixed path when the setting is absent.
				string configDirectory = config.GetValue("ZenteVexConfigDirectory", @"\Program Files\ZenteVex\config");
				
				// The list GUID comes from the process reference id and narrows the two lookups
				// below to the site, web and list that own the process.
				string listGuid = new SharePoint.Impl.ReferenceId(theProcess.getReferenceId()).GetListGuid();

				string xslFilename = config.GetValue
				(
					"HistoryControlXsl", 
					"ZenteVexHistoryControl.xsl",
					aConfigurationContext.SiteGuid.ToString(),
					aConfigurationContext.WebGuid.ToString(),
					listGuid
				);

				// Need to go get the culture too!
				xslFilename = SharePoint.Impl.SVUtility.GetUICultureFilename(xslFilename);

				// The culture-adjusted file name is joined to the config directory only after the
				// culture step, so the culture change applies to the file name alone.
				xslFilename = SharePoint.Impl.SVUtility.MakePath(configDirectory, xslFilename);

				// Check if implicitly completed items will be shown.
				bool showImplicitlyCompletedItems = 
					SharePoint.Impl.SVUtility.IsAffirmative(config.GetValue
					(
						"IncludeImplicitlyCompletedHistoryItems",
						"true",
						aConfigurationContext.SiteGuid.ToString(),
						aConfigurationContext.WebGuid.ToString(),
						listGuid
					));

				logger.Info("About to generate the markup.");
				if ( logger.IsDebugEnabled )
				{
					logger.Debug("XSL Filename: {0}", xslFilename);
				}

				// The context flag must be set before GetXml, because it decides whether
				// auto-approved items are part of the XML. The earlier value is saved here and put
				// back once the transform is done, so the caller's context gets back its earlier
				// setting.
				bool oldIncludeAutoApproved = theContext.isIncludeAutoApproved();
				theContext.setIncludeAutoApproved(showImplicitlyCompletedItems);
				SharePoint.Impl.WorkflowXmlDataSourceWFImpl workflowXmlDataSource = new SharePoint.Impl.WorkflowXmlDataSourceWFImpl();
				string xml = workflowXmlDataSource.GetXml(theContext, theProcess.getId(), null, null, theProcess.svDT);
					
				string output = ZenteVex.Plugin.XslTransformationHelper.TransformToString(xml, xslFilename);

				// The full XML and HTML are logged only at debug level, since both can be large.
				if ( logger.IsDebugEnabled )
				{
					logger.Debug("XML: {0}", xml);
					logger.Debug("HTML: {0}", output);
				}

				theContext.setIncludeAutoApproved(oldIncludeAutoApproved);
				aResult = new HistoryMarkupGeneratorResults(output, null);

				logger.Info("Generated the markup.");
			}
			
			trace_logger.Exiting();

			return aResult;
		}
	}		

	/// <summary>
	/// Carries the rendered markup with the hidden field table and the XML and XSL used to produce
	/// it. The constructor is internal, so only code in this assembly creates it. Markup alone can
	/// be replaced afterwards.
	/// </summary>
	public class FormGetMarkupReturn
	{
		private string markup;
		private string xml;
		private string xsl;
		private Hashtable hiddenFields;

		internal FormGetMarkupReturn
		(
			string theMarkup, 
			Hashtable theHiddenFields, 
			string theXml, 
			string theXsl
		)
		{
			markup = theMarkup;
			hiddenFields = theHiddenFields;
			xml = theXml;
			xsl = theXsl;
		}

		public override string ToString()
		{
			// The hidden field table is formatted through LogUtility rather than
			// Hashtable.ToString, which would print only the type name.
			return "Markup: " + markup + ", Hidden Fields: " + ZenteVex.Core.LogUtility.GetString(hiddenFields) + ", XML: " + xml + ", XSL: " + xsl;
		}		

		public string Xsl
		{
			get { return xsl; }
		}

		public string Xml
		{
			get { return xml; }
		}

		public string Markup
		{
			get { return markup; }
			set { markup = value; }
		}

		public Hashtable HiddenFields
		{
			get { return hiddenFields; }
		}		
	}

	/// <summary>
	/// Adapts the dynamic web service proxy to the core instance factory interface.
	/// </summary>
	public class InstanceFactoryThinktectureImpl : SVCore.IInstanceFactory
	{
		private Thinktecture.Tools.Web.Services.DynamicProxy.DynamicWebServiceProxy wsp;
		
		public InstanceFactoryThinktectureImpl(Thinktecture.Tools.Web.Services.DynamicProxy.DynamicWebServiceProxy theWsp)
		{
			wsp = theWsp;
		}

		/// <summary>
		/// Strips everything up to the last dot, because the proxy creates types by their short
		/// name. "A.B.Customer" gives index 3 and becomes "Customer", and a name with no dot is
		/// passed unchanged. A null type name throws.
		/// </summary>
		public object CreateInstance(string theType)
		{
			// Need to get just the type name, without the namespace.

			int index = theType.LastIndexOf('.');

			if ( index != -1 )
			{
				theType = theType.Substring(index+1);
			}

			// Use the InstanceFactory from the dynamic proxy class.
			return wsp.CreateInstance(theType);
		}
	}

	/// <summary>
	/// Gives read-only keyed access to an HTTP request.
	/// </summary>
	public class KeyedCollectionWebImpl:ZenteVex.Model.IKeyedCollection
	{	
		private System.Web.HttpRequest request;

		public KeyedCollectionWebImpl(System.Web.HttpRequest theRequest)
		{
			request = theRequest;
		}
		
		/// <summary>
		/// The key is turned into a string and looked up through the HttpRequest indexer, which
		/// searches the query string, form, cookies and server variables. It returns null when the
		/// name is in none of them, and a null key throws on ToString.
		/// </summary>
		public object this[object theKey]
		{
			get{return request[theKey.ToString()];}
		}
	}
}
