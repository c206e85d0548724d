/*
 * Creates a SharePoint subweb for a phase-gate project and loads its workflow processes into it. A
 * caller fills the public properties, most of them arrays indexed by step, and then calls Execute.
 * Execute builds a variable table from Title, Description, Site, StartDate and the Keys/Values
 * pairs. Under elevated privileges it then creates the web, copies the variables into web
 * properties, builds a Phases list and publishes each step's forms through PublishForm. Last, it
 * passes each step's process XML through ReplaceVariables and LoadProcess into a workflow context
 * opened on the new web. Any exception is logged and returned inside the ServiceExecutorReturn
 * rather than thrown.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Xsl;
using NWWorkFlow = RaltaFen;
using Microsoft.SharePoint;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;
using ZenteVex.Package;

namespace ZenteVex.Service
{
	//Executor for creating Phase Gate Sites and processes.
	public class PhaseGateCreateExecutor : ExecutorCommon, IServiceExecutor
	{
	    /// <summary>
	    /// Each logger is named after the declaring type's full name; the trace and timer loggers
	    /// add a "Trace." or "Timer." prefix, so each gets its own logger category.
	    /// </summary>
	    private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    	private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    	private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager ("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly ());

		private string site = null;
		private string title = null;
		private string description = null;
		private string startDate = null;
		private string nameTemplates = null;
		private string nameTemplatesFilename = null;
		/// <summary>
		/// Per-step arrays: Execute reads the same index i from stepNames, processes,
		/// linkDescriptions, forms, formNames and formFilenames, so each one that is set needs an
		/// entry for every step.
		/// </summary>
		private string[] stepNames = null;
		private string[] processes = null;
		private string[] processFilenames = null;
		/// <summary>
		/// Jagged support arrays: entry [i][j] is the j-th support item of step i, and a null row i
		/// means step i has no support items.
		/// </summary>
		private string[][] supportProcesses = null;
		private string[][] supportProcessFilenames = null;
		/// <summary>
		/// Form templates are carried as raw bytes; PublishForm writes them into the Forms library
		/// as they are.
		/// </summary>
		private byte[][] forms = null;
		private byte[][][] supportForms = null;
		private string[] formNames = null;
		private string[][] supportFormNames = null;
		private string[][] supportFormFilenames = null;
		/// <summary>
		/// keys and values are parallel arrays: keys[i] pairs with values[i], and a key with no
		/// matching value becomes an empty string in Execute.
		/// </summary>
		private string[] keys = null;
		private string[] values = null;
		private bool[] isIncludeInSummarys = null;
		private bool[] isIncludePhaseKeyInWebPart = null;
		private int[] itemTypes = null;
		private int[] itemDataTypes = null;
		/// <summary>
		/// phaseKeyItemTypes runs parallel to phaseKeys, and GetFieldType turns each of its codes
		/// into the column type of the matching phase key.
		/// </summary>
		private int[] phaseKeyItemTypes = null;
		private string[] phaseKeys = null;
		private string[] linkDescriptions = null;
		private string[][] supportLinkDescriptions = null;
		private string[] formFilenames = null;
		private string[][] formMapKeys = null;
		private string[][] formMapValues = null;
		private string[][][] supportFormMapKeys = null;
		private string[][][] supportFormMapValues = null;
		private int[][] supportDisplays = null;

		public PhaseGateCreateExecutor ()
		{
		}

		/// <summary>
		/// Site must be a URL whose last path segment names the new web; Execute trims trailing
		/// slashes and splits it at the last remaining slash.
		/// </summary>
		public string Site {
			get {
				return site;
			}

			set {
				this.site = value;
			}
		}

		public string Title {
			get {
				return title;
			}

			set {
				this.title = value;
			}
		}

		public string Description {
			get {
				return description;
			}

			set {
				this.description = value;
			}
		}

		public string[] StepNames {
			get {
				return stepNames;
			}

			set {
				this.stepNames = value;
			}
		}

		public string[] Processes {
			get {
				return processes;
			}

			set {
				this.processes = value;
			}
		}

		public string[] ProcessFilenames {
			get {
				return processFilenames;
			}

			set {
				this.processFilenames = value;
			}
		}

		public int[][] SupportDisplays {
			get {
				return supportDisplays;
			}

			set {
				this.supportDisplays = value;
			}
		}

		public string[][] SupportProcesses {
			get {
				return supportProcesses;
			}

			set {
				this.supportProcesses = value;
			}
		}

		public string[][] SupportProcessFilenames {
			get {
				return supportProcessFilenames;
			}

			set {
				this.supportProcessFilenames = value;
			}
		}

		public string[] FormNames {
			get {
				return formNames;
			}

			set {
				this.formNames = value;
			}
		}

		public string[] FormFilenames {
			get {
				return formFilenames;
			}

			set {
				formFilenames = value;
			}
		}

		public string[][] FormMapKeys {
			get {
				return formMapKeys;
			}

			set {
				formMapKeys = value;
			}
		}

		public string[][] FormMapValues {
			get {
				return formMapValues;
			}

			set {
				formMapValues = value;
			}
		}

		public string[][][] SupportFormMapKeys {
			get {
				return supportFormMapKeys;
			}

			set {
				supportFormMapKeys = value;
			}
		}

		public string[][][] SupportFormMapValues {
			get {
				return supportFormMapValues;
			}

			set {
				supportFormMapValues = value;
			}
		}

		public byte[][] Forms {
			get {
				return forms;
			}

			set {
				this.forms = value;
			}
		}

		public string[][] SupportFormNames {
			get {
				return supportFormNames;
			}

			set {
				this.supportFormNames = value;
			}
		}

		public string[][] SupportFormFilenames {
			get {
				return supportFormFilenames;
			}

			set {
				this.supportFormFilenames = value;
			}
		}

		public byte[][][] SupportForms {
			get {
				return supportForms;
			}

			set {
				this.supportForms = value;
			}
		}

		public string StartDate {
			get {
				return startDate;
			}

			set {
				this.startDate = value;
			}
		}

		public string NameTemplates {
			get {
				return nameTemplates;
			}

			set {
				this.nameTemplates = value;
			}
		}

		public string NameTemplatesFilename {
			get {
				return nameTemplatesFilename;
			}

			set {
				this.nameTemplatesFilename = value;
			}
		}

		public string[] Keys {
			get {
				return keys;
			}

			set {
				this.keys = value;
			}
		}

		public string[] Values {
			get {
				return values;
			}

			set {
				this.values = value;
			}
		}

		public bool[] IsIncludeInSummarys {
			get {
				return isIncludeInSummarys;
			}

			set {
				this.isIncludeInSummarys = value;
			}
		}

		public bool[] IsIncludePhaseKeyInWebPart {
			get {
				return isIncludePhaseKeyInWebPart;
			}

			set {
				this.isIncludePhaseKeyInWebPart = value;
			}
		}

		public int[] ItemTypes {
			get {
				return itemTypes;
			}

			set {
				this.itemTypes = value;
			}
		}

		public int[] ItemDataTypes {
			get {
				return itemDataTypes;
			}

			set {
				this.itemDataTypes = value;
			}
		}

		public string[] PhaseKeys {
			get {
				return phaseKeys;
			}

			set {
				this.phaseKeys = value;
			}
		}

		public int[] PhaseKeyItemTypes {
			get {
				return phaseKeyItemTypes;
			}

			set {
				this.phaseKeyItemTypes = value;
			}
		}

		public string[] LinkDescriptions {
			get {
				return linkDescriptions;
			}

			set {
				this.linkDescriptions = value;
			}
		}

		public string[][] SupportLinkDescriptions {
			get {
				return supportLinkDescriptions;
			}

			set {
				this.supportLinkDescriptions = value;
			}
		}

		/// <summary>
		/// Builds the project: a web at Site (created under its parent, named by Title), the
		/// project items in the web's properties, a Phases list with one item per step (its
		/// phase-key columns typed by PhaseKeyItemTypes), each step's form and support forms in the
		/// Forms library with a form list of their names, and each step's process and support
		/// processes loaded into the workflow database after their [$PhaseGate.Name] tokens are
		/// filled from the project items, Title, Description, Site and StartDate.
		/// </summary>
		public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
		{
			trace_logger.Entering();
			ServiceExecutorReturn theReturn = null;
			try
			{
				// The loop over keys runs after the four built-in entries, so a key equal to
				// "Title", "Description", "Site" or "StartDate" overwrites that built-in value;
				// the Hashtable's default comparer makes keys case-sensitive.
				Hashtable variables = new Hashtable();
				variables["Title"] = Title;
				variables["Description"] = Description;
				variables["Site"] = Site;
				variables["StartDate"] = StartDate;
				for (int i = 0; keys != null && i < keys.Length; i++)
				{
					variables[keys[i]] = values != null && i < values.Length ? values[i] : "";
				}

				// Example: Site "/projects/alpha/" trims to "/projects/alpha", giving parentUrl
				// "/projects" and leafName "alpha". A Site with no slash makes LastIndexOf return
				// -1, Substring throws, and the catch turns that into an error return.
				string siteUrl = Site.TrimEnd('/');
				string parentUrl = siteUrl.Substring(0, siteUrl.LastIndexOf('/'));
				string leafName = siteUrl.Substring(siteUrl.LastIndexOf('/') + 1);

				// Everything inside the delegate runs under SharePoint's elevated privileges, so
				// creating the web and its lists does not depend on the caller's own rights.
				SVCoreUtility.RunWithElevatedPrivileges(delegate()
				{
					using (SiteWebPair parentPair = SVCoreUtility.GetSiteWebPair(parentUrl))
					{
						SPWeb parent = parentPair.Web;
						// AllowUnsafeUpdates is set on both the parent and the new web so that the
						// updates below are accepted outside a form post.
						parent.AllowUnsafeUpdates = true;
						// The web is created with locale 1033 and the STS#0 template, without
						// unique permissions and without converting an existing folder; the using
						// block disposes it once the processes are loaded.
						using (SPWeb web = parent.Webs.Add(leafName, Title, Description, 1033, "STS#0", false, false))
						{
							web.AllowUnsafeUpdates = true;
							// Each variable becomes the web property "PhaseGate." plus its key, so
							// "Title" is stored as "PhaseGate.Title"; web.Update persists them
							// before any list is added.
							foreach (string key in variables.Keys)
							{
								web.AllProperties["PhaseGate." + key] = variables[key];
							}
							web.Update();

							// The Phases list takes Description as its list description. It gets
							// an optional multi-line LinkDescription column and one optional
							// column per phase key, whose type comes from the same index of
							// phaseKeyItemTypes, so that array must be at least as long as
							// phaseKeys.
							Guid phasesId = web.Lists.Add("Phases", Description, SPListTemplateType.GenericList);
							SPList phases = web.Lists[phasesId];
							phases.Fields.Add("LinkDescription", SPFieldType.Note, false);
							for (int k = 0; phaseKeys != null && k < phaseKeys.Length; k++)
							{
								phases.Fields.Add(phaseKeys[k], GetFieldType(phaseKeyItemTypes[k]), false);
							}
							phases.Update();

							// stepNames must be set, because its Length is read without a null
							// check; each step adds one Phases item that sets only Title and
							// LinkDescription.
							for (int i = 0; i < stepNames.Length; i++)
							{
								SPListItem phase = phases.Items.Add();
								phase["Title"] = stepNames[i];
								phase["LinkDescription"] = linkDescriptions != null ? linkDescriptions[i] : null;
								phase.Update();

								// A step's main form is published only when its byte array is
								// non-null and non-empty; otherwise the step simply has no main
								// form.
								if (forms != null && forms[i] != null && forms[i].Length > 0)
								{
									PublishForm(web, formNames[i], formFilenames[i], forms[i]);
								}
								// Support forms are checked one by one, so an empty entry is
								// skipped while the other support forms of the same step are still
								// published.
								for (int j = 0; supportForms != null && supportForms[i] != null && j < supportForms[i].Length; j++)
								{
									if (supportForms[i][j] != null && supportForms[i][j].Length > 0)
									{
										PublishForm(web, supportFormNames[i][j], supportFormFilenames[i][j], supportForms[i][j]);
									}
								}
							}

							// Processes are loaded only after every phase and form exists, through
							// a workflow context opened on the new web's URL.
							using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(web.Url))
							{
								WFContext context = contextWrapper.GetContext();
								for (int i = 0; i < stepNames.Length; i++)
								{
									// The process of each step is loaded first and then its
									// support processes; a null or empty process string is skipped
									// inside LoadProcess.
									LoadProcess(context, web.ServerRelativeUrl, processes[i], variables, theConfig);
									for (int j = 0; supportProcesses != null && supportProcesses[i] != null && j < supportProcesses[i].Length; j++)
									{
										LoadProcess(context, web.ServerRelativeUrl, supportProcesses[i][j], variables, theConfig);
									}
								}
							}
						}
					}
				});
				// OK is reached only when the whole delegate ran without throwing. A failure
				// part-way leaves in place any web, lists and forms that were already created.
				theReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
			}
			catch (Exception e)
			{
				logger.Error("Exception thrown: {0}", e.ToString());
				theReturn = new ServiceExecutorReturn(e);
			}
			trace_logger.Exiting();
			return theReturn;
		}

		/// <summary>
		/// Puts the form template into the web's Forms library (made if missing) and makes the
		/// form list that takes its name.
		/// </summary>
		private void PublishForm(SPWeb theWeb, string theFormName, string theFilename, byte[] theForm)
		{
			// The Forms library is found by exact title match; if several lists share that title,
			// the last one in the collection wins.
			SPList library = null;
			foreach (SPList list in theWeb.Lists)
			{
				if (list.Title == SVConstants.FORMSLIBRARY_NAME)
				{
					library = list;
				}
			}
			if (library == null)
			{
				// Lists.Add returns the new list's Guid, and that Guid is used to fetch the
				// library it just created.
				library = theWeb.Lists[theWeb.Lists.Add(SVConstants.FORMSLIBRARY_NAME, "", SPListTemplateType.DocumentLibrary)];
			}
			// The overwrite flag is true, so a template with the same filename replaces the
			// earlier file.
			library.RootFolder.Files.Add(theFilename, theForm, true);
			// A list titled theFormName is added on every call, using the template id from
			// SVConstants.SPLISTTYPE_FORMS cast to SPListTemplateType.
			theWeb.Lists.Add(theFormName, "", (SPListTemplateType)SVConstants.SPLISTTYPE_FORMS);
		}

		private void LoadProcess(WFContext theContext, string theWebUrl, string theProcess, Hashtable theVariables, ServiceExecutorConfig theConfig)
		{
			// A null or empty process string means the step has no process, so nothing is loaded.
			if (theProcess == null || theProcess.Length == 0)
			{
				return;
			}
			// After variable substitution the design XML is encoded as UTF-8 and streamed to
			// WFXML.loadFromDesignXML, together with the web's server-relative URL and the
			// configuration's svDT.
			using (System.IO.MemoryStream stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(ReplaceVariables(theProcess, theVariables))))
			{
				WFXML.loadFromDesignXML(theContext, stream, null, theWebUrl, null, theConfig.ConfigurationContext.svDT);
			}
		}

		private SPFieldType GetFieldType (int theDataType)
		{
			// Codes not listed fall back to Text. Example: 1 gives DateTime, 3 gives URL, and 0, 2
			// or 7 each give Text.
			SPFieldType fieldType = SPFieldType.Text;
			switch (theDataType) {
				case 0:
					fieldType = SPFieldType.Text;
					break;
				case 1:
					fieldType = SPFieldType.DateTime;
					break;
				case 2:
					fieldType = SPFieldType.Text;
					break;
				case 3:
					fieldType = SPFieldType.URL;
					break;
			}
			return fieldType;
		}

		private string ReplaceVariables (string theProcess, Hashtable theVariables)
		{

			//Search for replacable variables
			string replacableRegEx = "\\[\\$PhaseGate\\.([^\\]]+)\\]";
			// The pattern matches tokens of the form [$PhaseGate.Name] and captures Name, which is
			// everything up to the first closing bracket.
			MatchCollection replacableMatches = Regex.Matches (theProcess, replacableRegEx);

			//Handle any replacable variables
			for (int i = 0; i < replacableMatches.Count; i++) {
				Match match = replacableMatches [i];
				string key = match.Groups [1].ToString ();
				// Example: with Title "Alpha", the text "[$PhaseGate.Title] plan" becomes "Alpha
				// plan", while an unknown token such as [$PhaseGate.Foo] becomes an empty string.
				// String.Replace swaps every occurrence of a token at once, so later matches of
				// the same token find nothing left to change.
				string replacement = (string)theVariables [key];
				replacement = (replacement == null) ? "" : replacement;
				theProcess = theProcess.Replace (match.Groups [0].ToString (), replacement);
			}

			return theProcess;
		}

	}

}
