using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Globalization;
using System.ComponentModel;
using System.Reflection;
using System.Collections.Generic;


namespace Talberen.Solution {

/// <summary>
/// Solution class. A very complicated class.
/// </summary>
[XmlInclude(typeof(DeploymentVariantExecutorWorkflowParticipantImpl))]
[XmlInclude(typeof(DeploymentVariantExecutorWorkflowPluginImpl))]
[XmlInclude(typeof(DeploymentVariantExecutorFormDataConnectionImpl))]
[XmlInclude(typeof(DeploymentVariantExecutorXPathUpdateImpl))]
[XmlInclude(typeof(DeploymentVariantExecutorWorkflowUrlImpl))]
[XmlInclude(typeof(DeploymentVariantExecutorWorkflowSwimlaneImpl))]
[XmlInclude(typeof(DeploymentVariantExecutorWorkflowTalberenWebServiceImpl))]
[XmlInclude(typeof(Talberen.Solution.DeploymentProfile))]
[XmlInclude(typeof(Talberen.Solution.DeploymentVariant))]
public class SolutionModel : System.IDisposable, ISolutionModel
{
	// constants for various filenames
	public const string SOLUTION_FILENAME = "solution.xml";
	public const string WORKFLOW_FILENAME = "workflow.svp";
	public const string MANIFEST_FILENAME = "manifest.xsf";
	public const string MYSCHEMA_FILENAME = "myschema.xsd";
	public const string SCRIPT_FILENAME = "script.js";
	public const string SAMPLE_DATA_FILENAME = "sampledata.xml";
	public const string TEMPLATE_FILENAME = "template.xml";
	public const string VIEW1_FILENAME = "view1.xsl";

	public const string JAVASCRIPT_PREFIX = "==ZenteVexBeginScript==";
	public const string JAVASCRIPT_SUFFIX = "==ZenteVexEndScript==";
	// xsf namespace used for solution manifest.
	private static string XSF_NAMESPACE = "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition";

	public bool _isDirty = false;

	// some core bits of the solution
	private SolutionVersion version = null;
	private FormModel form = null;
	private WorkflowModel workflow = null;
	// New parts for shared self service
	private TransactionScriptModel transactionScripts = null;
	private QueryScriptModel queryScripts = null;
	private NameTemplateModel nameTemplates = null;
	private ThirdPartyWebserviceModel objWebservices = null;
   
	// collections for automatically figured and user defined deployment profiles and variants
	private ArrayList deploymentProfiles = new ArrayList();
	private Hashtable idsToDeploymentProfiles = new Hashtable();
	private ArrayList deploymentVariants = new ArrayList();
	private Hashtable signaturesToDeploymentVariants = new Hashtable();
	private Guid _activeDeploymentProfileGuid = SolutionConstants.DEFAULT_DEPLOYMENT_PROFILE_GUID;

	// root path
	private string solutionDirectory;
	private bool _isServerFile = false;
	private SolutionType _solutionType;
	private LogonType _sapLogonType;
	private string _pluginVariantNames = null;
	private string _formControlVariantNames = null;
	private string _participantResolverVariantNames = null;
	private string _strCentralFileTitle = string.Empty;

    public event delegateRefreshSolution SolutionFilesUpdated;

	public SolutionModel()
	{
	}

	/// <summary>
	/// Instantiates a new SolutionModel object.
	/// </summary>
	public SolutionModel(SolutionVersion theVersion, string theSolutionDirectory, Hashtable theReplacements)
	{
		SolutionDirectory = theSolutionDirectory;
		version = theVersion;

		// create the workflow
		string workflow = this.ReplaceKeys( Talberen.Solution.Properties.Resources.Workflow, theReplacements );
		// Only this file receives the caller's replacements. The form files below use their own
		// table, so a key such as PublishUrl in the caller's table never reaches them.
		File.WriteAllText( Path.Combine(GetWorkflowDirectory().FullName, WORKFLOW_FILENAME), workflow );

		// create the form
		Hashtable replacements = new Hashtable();
		string manifestFile = new FileInfo(Path.Combine(GetFormDirectory().FullName, MANIFEST_FILENAME)).FullName;
		replacements["PublishUrl"] = manifestFile;
		// One UTC timestamp feeds both date formats, so every form file created here carries the
		// same date.
		DateTime now = DateTime.UtcNow;
		string hyphenDate = SolutionUtility.GetHyphenDateString(now);
		replacements["HyphenDate"] = hyphenDate;
		string colonDate = SolutionUtility.GetColonDateString(now);
		replacements["ColonDate"] = colonDate;

		// The manifest records its own absolute path as PublishUrl, so moving the solution
		// directory leaves the manifest pointing at the old place.
		File.WriteAllText( manifestFile, this.ReplaceKeys( Talberen.Solution.Properties.Resources.Manifest, replacements )  );
		File.WriteAllText( Path.Combine(GetFormDirectory().FullName, MYSCHEMA_FILENAME ), this.ReplaceKeys( Talberen.Solution.Properties.Resources.Myschema, replacements ) );
		File.WriteAllText( Path.Combine(GetFormDirectory().FullName, SAMPLE_DATA_FILENAME ), this.ReplaceKeys( Talberen.Solution.Properties.Resources.Sampledata, replacements ) );
		File.WriteAllText( Path.Combine(GetFormDirectory().FullName, TEMPLATE_FILENAME ), this.ReplaceKeys( Talberen.Solution.Properties.Resources.Template, replacements ) );
		File.WriteAllText( Path.Combine(GetFormDirectory().FullName, SCRIPT_FILENAME ), Talberen.Solution.Properties.Resources.script );

		// create our form
		form = new FormModel( GetFormDirectory().FullName );

		// fill in the form view data from that form
		IFormViewModel defaultFormView = form.GetDefaultFormView();
		// FormViewId and the locale and form-factor keys are added after the other files are
		// written. They reach only view1.xsl, which must therefore be written last.
		replacements["FormViewId"] = defaultFormView.Id.ToString();

		FormViewIndexerValueCollection defaultIndexers = form.GetInitialIndexers();
		replacements["Layout"] = defaultIndexers.GetDisplayName();
		replacements[ SolutionConstants.FORM_VIEW_INDEXER_LOCALE.Name ] = SolutionUtility.GetLocaleDisplayTextFromCode( CultureInfo.CurrentCulture.LCID.ToString() );
		replacements[ SolutionConstants.FORM_VIEW_INDEXER_FORM_FACTOR.Name ] = SolutionConstants.FormFactor.Large.ToString();

		File.WriteAllText( Path.Combine(GetFormDirectory().FullName, VIEW1_FILENAME ), this.ReplaceKeys( Talberen.Solution.Properties.Resources.View1, replacements ) );

		// create our deployment profiles
		DeploymentProfile defaultDeploymentProfile = (DeploymentProfile)CreateDeploymentProfile( Talberen.Solution.Properties.Resources.DefaultDeploymentProfileName, Talberen.Solution.Properties.Resources.DefaultDeploymentProfileDescription );
		// The profile is stored under the random id it was created with, so that entry is removed
		// before the id is replaced with the fixed default GUID and stored again. Without this the
		// table would hold one profile under two keys.
		idsToDeploymentProfiles.Remove( defaultDeploymentProfile.Id );
		defaultDeploymentProfile.Id = SolutionConstants.DEFAULT_DEPLOYMENT_PROFILE_GUID;
		idsToDeploymentProfiles.Add( defaultDeploymentProfile.Id, defaultDeploymentProfile );

		// These three names go through the same validity and duplicate-name checks as user-created
		// profiles. If one of them matched the default profile's resource name,
		// case-insensitively, construction would throw.
		DeploymentProfile developmentDeploymentProfile = (DeploymentProfile)CreateDeploymentProfile( "Development", string.Empty );
		DeploymentProfile stagingDeploymentProfile = (DeploymentProfile)CreateDeploymentProfile( "Staging", string.Empty );
		DeploymentProfile productionDeploymentProfile = (DeploymentProfile)CreateDeploymentProfile( "Production", string.Empty );

		// create new objects to store the script data
		this.transactionScripts = new TransactionScriptModel( GetTransactionDirectory().FullName );
		this.queryScripts = new QueryScriptModel( GetQueryDirectory().FullName );

		// create node templates and node templates
		this.nameTemplates = new NameTemplateModel();

		// Create Webservices object
		this.objWebservices = new ThirdPartyWebserviceModel( GetWSDLDirectory().FullName );

		// The first solution.xml is written only after every part exists, so the serialized model
		// has no null parts.
		UpdateSolutionXml();
	}

	#region OLD CODE

	/// <summary>
	/// Updates our auto discovered deployment variants and then our deployment script mapping. Needs to be called anytime our solution structure changes.
	/// </summary>
	public void Update()
	{
		// Variants must be rebuilt before the script mapping, and both before solution.xml is
		// written, so the saved file reflects the current structure.
		UpdateDeploymentVariants();

		// The mapping of scripts to variants must be done after the variants have been created.
		UpdateDeploymentScriptMapping();
		UpdateSolutionXml();
	}

	/// <summary>
	/// Adds a deployment variant to our current collection of deployment variants.
	/// </summary>
	private void AddDeploymentVariant( DeploymentVariant dvNew, Hashtable theOldDeploymentVariantsHashtable )
	{
		DeploymentVariant dvFinal = dvNew;

		// Since default value can only be edited by the developer through solution.xml,
		// it makes sense to use the actual default value  regenerated and not the one saved in Solution.xml
		// check to see if this variant matches an existing variant
		DeploymentVariant dv = (DeploymentVariant)theOldDeploymentVariantsHashtable[ dvNew.GetSignature() ];
		if ( dv !=null )
		{
			// switch to the original variant
			dvFinal = dv;
			// copy the data from the new variant into the old variant
			// since the signatures match, we know we don't have to worry about
			// type differences here, just the default value
			if ( dvFinal.GetDefaultValue() != dvNew.GetDefaultValue() )
			{
				dvFinal.DefaultValue = dvNew.GetDefaultValue();
			}
		}

		deploymentVariants.Add( dvFinal );
		// A later variant with the same signature replaces the earlier one in this table, but both
		// stay in the list.
		signaturesToDeploymentVariants[ dvFinal.GetSignature() ] = dvFinal;

		// This runs on every rescan, including the one during deserialization, so loading a
		// solution leaves it marked dirty.
		isDirty = true;
	}
	
	/// <summary>
	/// Sets the names of the plugins used in the solution.
	/// </summary>
	/// <param name="thePluginVariantNames">Comma separated list of the form-control plugins used in the solution.</param>
	public void SetPluginVariantNames( string thePluginVariantNames )
	{
		_pluginVariantNames = thePluginVariantNames;
	}

	/// <summary>
	/// Sets the names of the form-control plugins used in the solution.
	/// </summary>
	/// <param name="theFormControlVariantNames">Comma separated list of the form-control plugins used in the solution.</param>
	public void SetFormControlVariantNames( string theFormControlVariantNames )
	{
		_formControlVariantNames = theFormControlVariantNames;
	}

	/// <summary>
	/// Sets the names of the participant resolvers used in the solution.
	/// </summary>
	/// <param name="theParticipantResolverVariantNames">Comma separated list of the participant resolvers used in the solution.</param>
	public void SetParticipantResolverVariantNames( string theParticipantResolverVariantNames )
	{
		_participantResolverVariantNames = theParticipantResolverVariantNames;
	}

	/// <summary>
	/// Updates our deployment variants.
	/// </summary>
	private void UpdateDeploymentVariants()
	{
		// add deployment variants
		IDeploymentVariantScanner[] scanners = new IDeploymentVariantScanner[] { 
			new DeploymentVariantScannerWorkflowUrlImpl(),
			new DeploymentVariantScannerWorkflowTalberenWebServiceImpl(),
			new DeploymentVariantScannerWorkflowSwimlaneImpl(),
			new DeploymentVariantScannerWorkflowParticipantImpl(_participantResolverVariantNames ),
			new DeploymentVariantScannerWorkflowPluginImpl(_pluginVariantNames),
			new DeploymentVariantScannerFormControlsImpl(_formControlVariantNames),
			new DeploymentVariantScannerFormDataConnectionImpl()
		};

		// save the old variants for reuse
		Hashtable hashOldSigToVariant = this.signaturesToDeploymentVariants;

		// remove all of our deployment variants
		deploymentVariants = new ArrayList();
		signaturesToDeploymentVariants = new Hashtable();

		// scan our solution for deployment variants
		ArrayList variants = new ArrayList();
		// Scanner order sets the order of the variant list, which is the order shown to the user
		// and pushed out.
		foreach ( IDeploymentVariantScanner scanner in scanners )
		{
			// The participant, plugin and form-control scanners take the name lists set through
			// the setters above. Those setters must be called before Update, or the scanners
			// receive null.
			scanner.Scan( this, variants );
		}

		// add our variants to the deployment profiles
		foreach ( IDeploymentVariant iDeploymentVariant in variants )
		{
			DeploymentVariant variant = (DeploymentVariant)iDeploymentVariant;
			AddDeploymentVariant( variant, hashOldSigToVariant );
		}
	}

	/// <summary>
	/// Updates our deployment script mapping with the current deployment profiles and scripts.
	/// </summary>
	private void UpdateDeploymentScriptMapping()
	{
		// add scripts to our deployment profiles
		foreach ( TransactionScript transactionScript in this.TransactionScripts.TransactionScripts )
		{
			foreach ( DeploymentProfile deploymentProfile in DeploymentProfiles )
			{
				if ( !deploymentProfile.IsScriptExist( transactionScript.ScriptName ) )
				{
					DeploymentProfileScript s = new DeploymentProfileScript( transactionScript.ScriptName, DeploymentVariantSource.Transaction );
					// add newScript's info to deploymentVariants' scriptCollections[if any transaction script does not exists in Developer mode deploymentVariants]
					deploymentProfile.ScriptCollections.Add( s );
				}
			}
		}

		foreach ( QueryScript queryScript in this.QueryScripts.QueryScripts )
		{
			foreach ( DeploymentProfile deploymentProfile in DeploymentProfiles )
			{
				if ( !deploymentProfile.IsScriptExist( queryScript.ScriptName ) )
				{
					DeploymentProfileScript s = new DeploymentProfileScript( queryScript.ScriptName, DeploymentVariantSource.Query );
					deploymentProfile.ScriptCollections.Add( s );
				}
			}
		}

		foreach( DeploymentProfile dProfile in this.DeploymentProfiles )
		{
			// Entries are removed from ScriptCollections while iterating GetScripts. This works
			// only if GetScripts returns a separate copy.
			foreach( DeploymentProfileScript theScript in dProfile.GetScripts() )
			{
				// A script is kept if its name matches a script of either kind, so a transaction
				// and a query script that share a name count as one.
				if( transactionScripts.GetScriptByName( theScript.ScriptName ) == null &&
					queryScripts.GetScriptByName( theScript.ScriptName) == null )
				{
					dProfile.ScriptCollections.Remove( theScript );
				}
			}
		}
	}
	#endregion

	/// <summary>
	/// Updates our solution xml.
	/// </summary>
	private void UpdateSolutionXml()
	{
		string solutionXml = SolutionUtility.Serialize( typeof( SolutionModel ), this );
		File.WriteAllText( Path.Combine(solutionDirectory, SOLUTION_FILENAME), solutionXml );
	}

	/// <summary>
	/// Replace keys all keys in teh form {{Foo}} with their value in theReplacements.
	/// </summary>
	private string ReplaceKeys( string theOriginal, Hashtable theReplacements )
	{
		string working = theOriginal;

		foreach ( string key in theReplacements.Keys )
		{
			// Keys are replaced one at a time in hashtable order, so a value that itself contains
			// "{{Key}}" may or may not be replaced again. Placeholders with no matching key are
			// left in the text unchanged.
			working = working.Replace( "{{" + key + "}}", (string)theReplacements[key] );
		}

		return working;
	}

	/// <summary>
	/// Synchronizes the mappings of the active deployment profile with the variants.
	/// </summary>
	public void SyncActiveDeploymentProfile()
	{
		// they don't want to mess with the default profile.
		if ( ActiveDeploymentProfileId != SolutionConstants.DEFAULT_DEPLOYMENT_PROFILE_GUID )
		{
			// update first in case our structure has changed
			this.Update();

			DeploymentProfile deploymentProfile = (DeploymentProfile)GetDeploymentProfileById( ActiveDeploymentProfileId );

			// check and make sure that the values in the variants match the profile
			bool didChange = false;
			foreach ( IDeploymentVariant iVariant in GetDeploymentVariants() )
			{
				DeploymentVariant variant = (DeploymentVariant)iVariant;
				DeploymentProfileEntry deploymentProfileEntry = (DeploymentProfileEntry)deploymentProfile.GetEntry( variant );
				if ( deploymentProfileEntry != null )
				{
					string valueFromProfile = deploymentProfileEntry.GetValue();
					string valueFromVariant = variant.GetDefaultValue();
					// This throws if a profile entry holds a null value.
					if ( !(valueFromProfile.Equals( valueFromVariant ) ) )
					{
						didChange = true;
						deploymentProfileEntry.Value = valueFromVariant;
					}
				}
			}

			// update if we had to change
			if ( didChange )
			{
				// The second Update runs only when an entry changed, so that solution.xml is
				// rewritten with the new values.
				Update();
			}
		}
	}
	/// <summary>
	/// Getter/Setter for the solution directory.
	/// </summary>
	[Browsable(false)]
	[XmlIgnore]
	public string SolutionDirectory
	{
		get
		{
			return solutionDirectory;
		}
		set
		{
			// Setting the directory creates it on disk as a side effect. This is why
			// deserialization can restore it without a separate create step.
			solutionDirectory = value;
			
			// make the directory if it doesn't exist
			DirectoryInfo di = new DirectoryInfo(solutionDirectory);

			if( !di.Exists )
			{
				di.Create();
			}
		}
	}

	/// <summary>
	/// Gets the version.
	/// </summary>
	[Browsable(false)]
	public SolutionVersion Version
	{
		get { return version; }
		set { version = value; }
	}

	/// <summary>
	/// Gets the form.
	/// </summary>
	[Browsable(false)]
	public FormModel Form
	{
		get { return form; }
		set { form = value; }
	}

	/// <summary>
	/// Gets the workflow.
	/// </summary>
	[Browsable(false)]
	public WorkflowModel Workflow
	{
		get { return workflow; }
		set { workflow = value; }
	}

	/// <summary>
	/// Gets the transaction scripts model.
	/// </summary>
	[Browsable(false)]
	public TransactionScriptModel TransactionScripts
	{
		get { return this.transactionScripts; }
		set { this.transactionScripts = value; }
	}

	/// <summary>
	/// Gets the query scripts model.
	/// </summary>
	[Browsable(false)]
	public QueryScriptModel QueryScripts
	{
		get { return this.queryScripts; }
		set { this.queryScripts = value; }	
	}

	/// <summary>
	/// Gets the node templates and node template model
	/// </summary>
	[Browsable(false)]
	public NameTemplateModel NameTemplates
	{
		get { return this.nameTemplates; }
		set { this.nameTemplates = value; }
	}

	/// <summary>
	/// Get Set Method for 3rd Party Webservices
	/// </summary>
	[Browsable(false)]
	public ThirdPartyWebserviceModel Webservices
	{
		get { return this.objWebservices; }
		set { this.objWebservices = value; }
	}

    /// <summary>
    /// Get Set Method for Main central file Title
    /// </summary>
	public string CentralFileTitle
	{
		get { return this._strCentralFileTitle; }
		set { this._strCentralFileTitle = value; }
	}

	/// <summary>
	/// Gets the javascript.
	/// </summary>
	/// <returns></returns>
	public string GetJavaScript()
	{
		return CleanJavaScript( File.ReadAllText(Path.Combine( GetFormDirectory().FullName, SCRIPT_FILENAME )), false );
	}

	/// <summary>
	/// Sets the javascript.
	/// </summary>
	/// <param name="theJavaScript">The javascript.</param>
	public void SetJavaScript( string theJavaScript )
	{
		File.WriteAllText( Path.Combine( GetFormDirectory().FullName, SCRIPT_FILENAME ), CleanJavaScript( theJavaScript, true ) );
	}

	/// <summary>
	/// Cleans up any user injected junk out of the javascript.
	/// </summary>
	/// <param name="theJavaScript">The java script.</param>
	/// <param name="Encapulate">if set to <c>true</c> [encapulate].</param>
	/// <returns></returns>
	private string CleanJavaScript( string theJavaScript, bool Encapulate )
	{
		// The last prefix marks the start of the real script, so any text before it is dropped,
		// including earlier copies of the markers. For example, "x==ZenteVexBeginScript== a
		// ==ZenteVexEndScript==y" becomes "a".
		int flagStart = theJavaScript.LastIndexOf( JAVASCRIPT_PREFIX );
		if ( flagStart >= 0 )
		{
			theJavaScript = theJavaScript.Substring( flagStart + JAVASCRIPT_PREFIX.Length );
		}

		// The suffix is searched for only after the prefix has been cut off, so a suffix that
		// appears before the last prefix is ignored.
		int flagEnd = theJavaScript.IndexOf( JAVASCRIPT_SUFFIX );
		if ( flagEnd >= 0 )
		{
			theJavaScript = theJavaScript.Substring( 0, flagEnd );
		}

		theJavaScript = theJavaScript.Trim();

		if ( Encapulate )
		{
			// Reading strips the markers and writing adds them back with blank lines, so a read
			// followed by a write gives the same file.
			theJavaScript = JAVASCRIPT_PREFIX + "\r\n\r\n" + theJavaScript + "\r\n\r\n" + JAVASCRIPT_SUFFIX; 
		}

		return theJavaScript;
	}

	/// <summary>
	/// Gets the deployment profiles.
	/// </summary>
	[Browsable(false)]
	public ArrayList DeploymentProfiles
	{
		get
		{
			return deploymentProfiles;
		}
		set
		{
			this.deploymentProfiles = value;
		}
	}

	/// <summary>
	/// Gets the deployment variants.
	/// </summary>
	[Browsable(false)]
	public ArrayList DeploymentVariants
	{
		get
		{
			return deploymentVariants;
		}
		set
		{
			this.deploymentVariants = value;
		}
	}

	/// <summary>
	/// Writes the specified the path.
	/// </summary>
	/// <param name="thePath">The path.</param>
	public void Write( string thePath )
	{
		string theSolution = SolutionUtility.Serialize( typeof( SolutionModel ), this );
		SolutionUtility.WriteFile( thePath, theSolution );
	}

	/// <summary>
	/// Gets the directory.
	/// </summary>
	/// <param name="theSub">The sub.</param>
	/// <returns></returns>
	private DirectoryInfo GetDirectory( string theSub )
	{
		// Every directory getter creates its folder if it is missing, so even a read-only call
		// such as GetSolutionFormPath can create folders.
		DirectoryInfo di = new DirectoryInfo( Path.Combine( solutionDirectory, theSub ) );

		if ( !di.Exists )
		{
			di.Create();
		}

		return di;
	}

	/// <summary>
	/// Gets the form directory.
	/// </summary>
	/// <returns></returns>
	private DirectoryInfo GetFormDirectory()
	{
		return GetDirectory("form");
	}

	/// <summary>
	/// Gets the workflow directory.
	/// </summary>
	/// <returns></returns>
	private DirectoryInfo GetWorkflowDirectory()
	{
		return GetDirectory("workflow");
	}

	/// <summary>
	/// Gets the transaction directory.
	/// </summary>
	/// <returns></returns>
	private DirectoryInfo GetTransactionDirectory()
	{
		return GetDirectory("transaction");
	}

	/// <summary>
	/// Gets the query directory.
	/// </summary>
	/// <returns></returns>
	private DirectoryInfo GetQueryDirectory()
	{
		return GetDirectory("query");
	}

	/// <summary>
	/// Gets the WSDL directory
	/// </summary>
	/// <returns></returns>
	private DirectoryInfo GetWSDLDirectory()
	{
		return GetDirectory("wsdl");
	}

	/// <summary>
	/// Gets the path to the workflow files.
	/// </summary>
	/// <returns>Workflow FileInfo.</returns>
	internal FileInfo GetWorkflowPath()
	{
		return new FileInfo( Path.Combine( GetWorkflowDirectory().FullName, WORKFLOW_FILENAME ) );
	}

	/// <summary>
	/// Gets the path to the manifest file.
	/// </summary>
	/// <returns>Manifest path.</returns>
	internal FileInfo GetManifestPath()
	{
		return new FileInfo( Path.Combine( GetFormDirectory().FullName, MANIFEST_FILENAME ) );
	}

	/// <summary>
	/// Gets the path to a form's xsl file.
	/// </summary>
	/// <param name="theFilename">The filename.</param>
	/// <returns></returns>
	internal FileInfo GetFormViewLayoutXslPath( string theFilename )
	{
		return new FileInfo( Path.Combine( GetFormDirectory().FullName, theFilename ) );
	}

	/// <summary>
	/// Gets the complete directory.
	/// </summary>
	/// <returns></returns>
	private DirectoryInfo GetCompleteDirectory()
	{
		return GetDirectory( "complete" );
	}

	/// <summary>
	/// Gets the expanded directory.
	/// </summary>
	/// <returns></returns>
	private DirectoryInfo GetExpandedDirectory()
	{
		return GetDirectory( "expanded" );
	}

	/// <summary>
	/// Gets the temp directory.
	/// </summary>
	/// <returns></returns>
	private DirectoryInfo GetTempDirectory()
	{
		return GetDirectory( "temp" );
	}

	/// <summary>
	/// Gets the temp workflow path.
	/// </summary>
	/// <returns></returns>
	internal FileInfo GetTempWorkflowPath()
	{
		return new FileInfo( Path.Combine( Path.Combine( GetTempDirectory().FullName, "workflow" ), WORKFLOW_FILENAME ) );
	}

	/// <summary>
	/// Gets the temp form manifest path.
	/// </summary>
	/// <returns></returns>
	internal FileInfo GetTempFormManifestPath()
	{
		return new FileInfo( Path.Combine( Path.Combine( GetTempDirectory().FullName, "form" ), MANIFEST_FILENAME ) );
	}

	/// <summary>
	/// Gets the temp form's view's xsl path.
	/// </summary>
	/// <param name="theFilename">The filename.</param>
	/// <returns></returns>
	internal FileInfo GetTempFormViewLayoutXslPath( string theFilename )
	{
		return new FileInfo( Path.Combine( Path.Combine( GetTempDirectory().FullName, "form" ), theFilename ) );
	}

	/// <summary>
	/// Disposes this instance.
	/// </summary>
	public void Dispose()
	{
		// delete the directory
		DirectoryInfo di = new DirectoryInfo( solutionDirectory );
		if ( di.Exists )
		{
			di.Delete( true );
		}
	}

	/// <summary>
	/// Internal Create Form View Layout
	/// </summary>
	/// <param name="theFormViewId"></param>
	/// <param name="theIndexers"></param>
	/// <param name="theContents"></param>
	/// <returns></returns>
	private IFormViewLayoutModel InternalCreateFormViewLayout( Guid theFormViewId, FormViewIndexerValue[] theIndexers, string theContents )
	{
		string strMessage = null;
		if( ! IsFormViewLayoutCreatable( theFormViewId, theIndexers, out strMessage ) )
			throw new Exception(strMessage);

		FormViewModel formViewModel = (FormViewModel)form.GetFormViewById( theFormViewId );
		FormViewIndexerValueCollection indexers = new FormViewIndexerValueCollection( theIndexers );
		string strSignature = indexers.GetSignature();

		// Create File
		string strBase = formViewModel.Name;
		// A manifest view is named "<view>_<signature>". RenameFormView and SetDefaultFormView
		// rebuild the name the same way, so all three must stay in step.
		string strNewName = strBase + "_" + strSignature;
		string strNewCaption = strBase + ", " + indexers.GetDisplayName();
		// The file name is a hash of the view GUID, with no hyphens, and the layout signature. The
		// same view with the same indexers always maps to the same file name.
		string strFileHash = SolutionUtility.GetHexSignature( theFormViewId.ToString( "N" ) + strSignature );
		string strNewFilename = strFileHash + ".xsl";

		// The XSL file and its manifest entry are written before the layout is added to the model.
		// If creation fails partway, the manifest can list a view the model lacks.
		CreateInfoPathView(theContents, strNewFilename, strNewName, strNewCaption);

		FormViewLayoutModel fvl = new FormViewLayoutModel( strNewFilename );

		// Add to solution
		formViewModel.AddLayout( indexers, fvl );
		UpdateSolutionXml();

		return fvl;
	}

	/// <summary>
	/// Creates a form view layout.
	/// </summary>
	/// <param name="theFormViewId">The form view id.</param>
	/// <param name="theFormViewLayoutId">The form view layout id.</param>
	/// <param name="theIndexers">The indexers.</param>
	/// <returns></returns>
	public IFormViewLayoutModel CreateFormViewLayout( Guid theFormViewId, Guid theFormViewLayoutId, FormViewIndexerValue[] theIndexers )
	{
		IFormViewLayoutModel formViewLayoutModel = null;
        
		string strMessage = null;
		if( ! IsFormViewLayoutCreatable( theFormViewId, theIndexers, out strMessage ) )
			throw new Exception(strMessage);

		FormViewModel formViewModel = (FormViewModel)form.GetFormViewById( theFormViewId );
		FormViewLayoutModel formViewLayoutModelSrc = (FormViewLayoutModel)form.FormViews.GetFormViewLayoutById( theFormViewLayoutId );

        // The source layout is found across all form views and its XSL is copied as it is, so the
        // new layout can start from another view's design.
        string srcFile = System.IO.Path.Combine(GetFormDirectory().FullName, formViewLayoutModelSrc.InfoPathName);
        string contents = System.IO.File.ReadAllText(srcFile);
        formViewLayoutModel = InternalCreateFormViewLayout(theFormViewId, theIndexers, contents);		
		isDirty = true;
		
		return formViewLayoutModel;
	}

	/// <summary>
	/// Creates the form view layout.
	/// </summary>
	/// <param name="theFormViewId">The form view id.</param>
	/// <param name="theIndexers">The indexers.</param>
	/// <returns></returns>
	public IFormViewLayoutModel CreateFormViewLayout( Guid theFormViewId, FormViewIndexerValue[] theIndexers )
	{
		// Set Tokens
		Hashtable h = new Hashtable();
		h["FormViewId"] = theFormViewId.ToString();
		FormViewIndexerValueCollection indexers = new FormViewIndexerValueCollection( theIndexers );
		h["Layout"] = indexers.GetDisplayName();

		// Create New Layout
		IFormViewLayoutModel fvlm = InternalCreateFormViewLayout( theFormViewId, theIndexers, ReplaceKeys(Talberen.Solution.Properties.Resources.BlankView, h) );

		isDirty = true;

		return fvlm;
	}

	/// <summary>
	/// Determines whether a form view is deletable.
	/// </summary>
	/// <param name="theId">The id.</param>
	/// <param name="theMessage">The message.</param>
	/// <returns></returns>
	public bool IsFormViewDeletable( Guid theId, out string theMessage )
	{
		// default to yes
		bool bIsDeletable = true;
		theMessage = null;

		if ( theId == form.DefaultFormViewId )
		{
			bIsDeletable = false;
			theMessage = Talberen.Solution.Properties.Resources.DefaultViewCannotBeDeleted;
		}
		return bIsDeletable;
	}

	/// <summary>
	/// Deletes a form view.
	/// </summary>
	/// <param name="theId">The id.</param>
	public void DeleteFormView( Guid theId )
	{
		string strMessage;
		if ( !IsFormViewDeletable( theId, out strMessage ) )
			throw new Exception( strMessage );

		// Get Layouts
		FormViewModel formViewModel = (FormViewModel)form.GetFormViewById( theId );
		// Remove Default Layout Just To Make Sure
		formViewModel.DefaultFormViewLayoutId = Guid.Empty;
		// Now Remove The Layouts
		IFormViewLayoutModel[] layouts = formViewModel.GetLayouts();
		foreach ( IFormViewLayoutModel layout in layouts )
		{
			// The file and the manifest entries of each layout are removed before its model entry,
			// so the manifest never names a view whose file was deleted.
			DeleteInfoPathView( layout.InfoPathName );
			formViewModel.DeleteFormViewLayout( layout.Id );
		}

		form.DeleteFormView( theId );

		UpdateSolutionXml();

		isDirty = true;
	}

	/// <summary>
	/// Renames a form view.
	/// </summary>
	/// <param name="theId">The id.</param>
	/// <param name="theNewName">The new name.</param>
	public void RenameFormView( Guid theId, string theNewName )
	{
		// check to see if the default line is getting renamed
		bool bIsDefault = ((FormViewModel)form.GetDefaultFormView()).Id.Equals( theId );
		bool bIsDefaultLayout = false;
		// update the form view
		FormViewModel formViewModel = (FormViewModel)form.GetFormViewById( theId );
		// save the old name
		string oldName = formViewModel.Name;
        string newName = theNewName;
		string oldBase = oldName; 
		
		formViewModel.Name = newName;
		IFormViewLayoutModel[] layouts = formViewModel.GetLayouts();
		foreach ( IFormViewLayoutModel layout in layouts )
		{
			FormViewIndexerValueCollection f_indexers = formViewModel.Layouts.GetFormViewIndexerValueCollection( (FormViewLayoutModel)layout );
			string strNewCaption = newName + ", " + f_indexers.GetDisplayName();

			bIsDefaultLayout = false;
			if ( bIsDefault == true )
			{
				if ( formViewModel.GetDefaultLayout().Id.Equals( layout.Id ) )
				{
					bIsDefaultLayout = true;
				}
			}

			// view1.xsl is the layout created with the solution, and its manifest view carries the
			// bare view name with no signature suffix.
			if ( !layout.InfoPathName.Equals( VIEW1_FILENAME ) )
			{
				string strSignature = f_indexers.GetSignature();
				oldBase = oldName + "_" + strSignature;
				// theNewName is reused here as a working variable for each layout, so after the
				// loop it no longer holds the caller's value.
				theNewName = newName + "_" + strSignature;
			}
			else
			{
				oldBase = oldName;
				theNewName = newName;
			}

			// The old manifest name is built from the current signature. If the indexers changed
			// after the view was made, the lookup finds no node and the rename fails.
			RenameInfoPathView( oldBase, theNewName, strNewCaption, bIsDefaultLayout );
		}

		isDirty = true;
	}

	/// <summary>
	/// Determines whether a form view layout is deletable.
	/// </summary>
	/// <param name="theFormViewLayoutId">The form view layout id.</param>
	/// <param name="theMessage">The message.</param>
	/// <returns></returns>
	public bool IsFormViewLayoutDeletable( Guid theFormViewLayoutId, out string theMessage )
	{
		// default to yes
		bool bIsDeletable = true;
		theMessage = null;

		FormViewModel FVM = form.FormViews.GetFormViewModelByLayoutId( theFormViewLayoutId );

		// This throws if no form view owns the layout id, because the lookup returns nothing to
		// compare against.
		if ( theFormViewLayoutId == FVM.DefaultFormViewLayoutId )
		{
			bIsDeletable = false;
			theMessage = Talberen.Solution.Properties.Resources.DefaultViewLayoutCannotBeDeleted;
		}
		return bIsDeletable;
	}

	/// <summary>
	/// Deletes the form view layout.
	/// </summary>
	/// <param name="theFormViewLayoutId">The form view layout id.</param>
	public void DeleteFormViewLayout( Guid theFormViewLayoutId )
	{
		string strMessage;
		if ( !IsFormViewLayoutDeletable( theFormViewLayoutId, out strMessage ) )
			throw new Exception( strMessage );

		FormViewModel FVM = form.FormViews.GetFormViewModelByLayoutId( theFormViewLayoutId );
		// Get Layout's Name
		FormViewLayoutModel FVLM = (FormViewLayoutModel)FVM.GetFormViewLayoutById( theFormViewLayoutId );

		DeleteInfoPathView( FVLM.InfoPathName );
		FVM.DeleteFormViewLayout( theFormViewLayoutId );

		UpdateSolutionXml();

		isDirty = true;
	}

	/// <summary>
	/// Gets the launchable form path.
	/// </summary>
	/// <param name="theFormViewLayoutId">The form view layout id.</param>
	/// <returns></returns>
	public string GetLaunchableFormPath( Guid theFormViewLayoutId )
	{
		string strManifestFile = Path.Combine( GetFormDirectory().FullName, MANIFEST_FILENAME );

		// Set the manifest file to open a particular view
		if ( theFormViewLayoutId != Guid.Empty )
		{
			// Load Manifest XML
			XmlDocument fm = new XmlDocument();
			fm.Load( strManifestFile );

			XmlNamespaceManager fmNamespaces = SolutionUtility.LoadXmlNamespace( fm );

			// Only the design-mode solution properties are changed. Setting lastOpenView makes
			// InfoPath open the chosen layout when the returned manifest is launched.
			XmlNode aNode = fm.SelectSingleNode( "/xsf:xDocumentClass/xsf:applicationParameters[@application='InfoPath Design Mode']/xsf:solutionProperties", fmNamespaces );
			if ( aNode != null )
			{
				// Get Form Layout
				FormViewLayoutModel FVLM = form.FormViews.GetFormViewLayoutById( theFormViewLayoutId );

				// Change Open View
				if ( aNode.Attributes["lastOpenView"] == null )
				{
					XmlAttribute lOVattr = fm.CreateAttribute( "lastOpenView" );
					aNode.Attributes.Append( lOVattr );
				}
				aNode.Attributes["lastOpenView"].Value = FVLM.InfoPathName;

				string fmContents = SolutionUtility.GetString( fm, false );
				File.WriteAllText( strManifestFile, fmContents );
			}
		}
		return strManifestFile;
	}

	public void CreateInfoPathFile( string theXSNFile )
	{
		// we need to make a temporary directory
		string strTempDir = Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString() );
		string strFilename = Path.GetFileName( theXSNFile );

		string strDDFFile = SolutionUtility.MakeDDFFile( strTempDir, GetFormDirectory().FullName, strFilename );

		// Now make the cab
		Process p = new Process();
		// Packing relies on MAKECAB.EXE being found on the PATH. The cab lands in the temp
		// directory under the target's file name, as the DDF file sets up.
		p.StartInfo = new ProcessStartInfo( "MAKECAB.EXE", "/F \"" + strDDFFile + "\"" );
		p.StartInfo.CreateNoWindow = true;
		p.StartInfo.UseShellExecute = false;
		p.StartInfo.WorkingDirectory = strTempDir;
		p.Start();
		// There is no exit-code check. If makecab fails, File.Move throws because the cab is
		// missing, and the temp directory is left behind.
		p.WaitForExit();

		// This is where the cab is created.
		string strCabPath = strTempDir + @"/" + strFilename;
		// Now move it to its new location
		File.Move( strCabPath, theXSNFile );

		// Remove the temporary directory
		Directory.Delete( strTempDir, true );
	}
    
    /// <summary>
	/// Gets the solution XML path.
	/// </summary>
	/// <returns></returns>
	public string GetSolutionXMLPath()
	{
		return Path.Combine(solutionDirectory, SOLUTION_FILENAME);
	}

	/// <summary>
	/// Gets the solution form path.
	/// </summary>
	/// <returns></returns>
	public string GetSolutionFormPath()
	{
		return GetFormDirectory().FullName;
	}

	/// <summary>
	/// Gets the launchable workflow path.
	/// </summary>
	/// <returns></returns>
	public string GetLaunchableWorkflowPath()
	{
		return Path.Combine( GetWorkflowDirectory().FullName, WORKFLOW_FILENAME );
	}

	/// <summary>
	/// Gets the form.
	/// </summary>
	/// <returns></returns>
	public IFormModel GetForm()
	{
		return form;
	}

	/// <summary>
	/// Creates the form view.
	/// </summary>
	/// <param name="theName">The name.</param>
	/// <returns></returns>
	public IFormViewModel CreateFormView( string theName )
	{
		IFormViewModel newFormView = form.CreateFormView( theName );
		UpdateSolutionXml();

		isDirty = true;
		return newFormView;
	}

	/// <summary>
	/// Adds the definition.
	/// </summary>
	/// <param name="theIndexers">The indexers.</param>
	/// <returns></returns>
	public IFormViewLayoutModel AddDefinition( FormViewIndexerValueCollection theIndexers )
	{
		throw new Exception("The method or operation is not implemented.");
	}

	/// <summary>
	/// Determines whether [is form view creatable] [the specified name].
	/// </summary>
	/// <param name="theName">The name.</param>
	/// <param name="theMessage">The message.</param>
	/// <param name="CheckForDuplicates">if set to <c>true</c> [check for duplicates].</param>
	/// <returns>
	/// 	<c>true</c> if [is form view creatable] [the specified the name]; otherwise, <c>false</c>.
	/// </returns>
	public bool IsFormViewCreatable( string theName, out string theMessage, bool CheckForDuplicates )
	{
		return form.IsFormViewCreatable( theName, out theMessage, CheckForDuplicates );
	}

	/// <summary>
	/// Fasts the deserialization setup.
	/// </summary>
	internal void FastDeserializationSetup()
	{
		// be sure to call first
		form.DeserializationSetup();

		// map the deployment profile ids to the deployment profiles
		foreach ( IDeploymentProfile iDeploymentProfile in deploymentProfiles )
		{
			DeploymentProfile deploymentProfile = (DeploymentProfile)iDeploymentProfile;
			// The id table is not serialized and is rebuilt here from the deserialized list.
			// GetDeploymentProfileById returns null until this has run.
			idsToDeploymentProfiles[ deploymentProfile.Id ] = deploymentProfile;
		}

		// set up our deployment profiles
		foreach ( DeploymentProfile deploymentProfile in deploymentProfiles )
		{
			deploymentProfile.DeserializationSetup();
		}
	}

	/// <summary>
	/// Deserializations the setup.
	/// </summary>
	internal void DeserializationSetup()
	{
		// This rescan also reapplies defaults and marks the solution dirty.
		// FastDeserializationSetup alone skips the scan.
		FastDeserializationSetup();
		// update will fix up the rest and update variants
		UpdateDeploymentVariants();
	}

	/// <summary>
	/// Deletes the info path view.
	/// </summary>
	/// <param name="theFilename">The filename.</param>
	private void DeleteInfoPathView( string theFilename )
	{
		// Delete File
		string strFormFolder = GetFormDirectory().FullName;
		File.Delete( Path.Combine( strFormFolder, theFilename ) );

		// Update manifest
		string strManifestXML = Path.Combine( strFormFolder, MANIFEST_FILENAME );

		XmlDocument mDoc = new XmlDocument();
		mDoc.Load( strManifestXML );

		XmlNamespaceManager nsMgr = SolutionUtility.LoadXmlNamespace( mDoc );


		// remove the file name node
		XmlNode pFile = mDoc.SelectSingleNode( "//xsf:file[@name='" + theFilename + "']", nsMgr );
		if ( pFile != null )
		{
			pFile.ParentNode.RemoveChild( pFile );
		}

		// remove the view node
		XmlNode pView = mDoc.SelectSingleNode( "//xsf:mainpane[@transform='" + theFilename + "']", nsMgr );
		if ( pView != null )
		{
			XmlNode view = pView.ParentNode;
			view.RemoveChild( pView );

			// get the name of this view
			string deletedViewName = view.Attributes["name"].Value.ToString();

			// test to see if we're the default view, and then appoint another view as default if we are
			XmlNode views = mDoc.SelectSingleNode( "//xsf:views[@default='" + deletedViewName + "']", nsMgr );
			// If the removed view was the manifest default, the default passes to the model's
			// default layout. The model must already point at a layout other than the deleted one,
			// or no new default is found.
			if ( views != null )
			{
				FormViewModel defaultView = (FormViewModel)form.GetDefaultFormView();
				FormViewLayoutModel defaultLayout = (FormViewLayoutModel)defaultView.GetDefaultLayout(); 
				
				XmlNode aView = mDoc.SelectSingleNode( "//xsf:mainpane[@transform='" + defaultLayout.InfoPathName + "']", nsMgr );
                if (aView != null)
                {
                    XmlNode newDefaultViewNode = aView.ParentNode;
                    string newDefaultViewName = newDefaultViewNode.Attributes["name"].Value.ToString();
                    views.Attributes["default"].Value = newDefaultViewName;
                }
			}

			// remove the view node
			view.ParentNode.RemoveChild( view );
		}

		// remove the view entry
		XmlNode lOV = mDoc.SelectSingleNode( "//xsf:solutionProperties[@lastOpenView='" + theFilename + "']", nsMgr );
		if ( lOV != null )
		{
			XmlAttribute attribToRemove = (XmlAttribute)lOV.Attributes["lastOpenView"];
			lOV.Attributes.Remove( attribToRemove );
		}

		// save the document 
		string mContents = SolutionUtility.GetString( mDoc, false );
		File.WriteAllText( strManifestXML, mContents );
	}

	/// <summary>
	/// Creates the info path view.
	/// </summary>
	/// <param name="theXslContents">The XSL contents.</param>
	/// <param name="theFilename">The filename.</param>
	/// <param name="theName">Name of the view.</param>
	/// <param name="theCaption">The caption.</param>
	private void CreateInfoPathView( string theXslContents, string theFilename, string theName, string theCaption )
	{
		// Copy File To Solution Folder
		string strFormFolder = GetFormDirectory().FullName;
		File.WriteAllText( Path.Combine( strFormFolder, theFilename ), theXslContents );


		// Update manifest
		string strManifestXML = Path.Combine( strFormFolder, MANIFEST_FILENAME );

		XmlDocument mDoc = new XmlDocument();
		mDoc.Load( strManifestXML );

		XmlNamespaceManager nsMgr = SolutionUtility.LoadXmlNamespace( mDoc );

		#region Views
		// Create The View Element
		XmlNode pViews = mDoc.SelectSingleNode( "//xsf:views", nsMgr );
		// Nodes are created in the xsf namespace so that the manifest's namespace lookups can find
		// them later. A view lacks a mainpane only if its creation was skipped here.
		XmlNode pView = mDoc.CreateElement( "xsf:view", XSF_NAMESPACE );

		XmlAttribute vAttr = mDoc.CreateAttribute( "name" );
		vAttr.Value = theName;
		pView.Attributes.Append( vAttr );

		vAttr = mDoc.CreateAttribute( "caption" );
		vAttr.Value = theCaption;
		pView.Attributes.Append( vAttr );

		XmlNode pMainPane = mDoc.CreateElement( "xsf:mainpane", XSF_NAMESPACE );

		vAttr = mDoc.CreateAttribute( "transform" );
		vAttr.Value = theFilename;
		pMainPane.Attributes.Append( vAttr );

		pView.AppendChild( pMainPane );
		pViews.AppendChild( pView );
		#endregion


		#region Files
		//Create The File Element
		XmlNode pFiles = mDoc.SelectSingleNode( "//xsf:files", nsMgr );
		XmlNode pFile = mDoc.CreateElement( "xsf:file", XSF_NAMESPACE );

		vAttr = mDoc.CreateAttribute( "name" );
		vAttr.Value = theFilename;
		pFile.Attributes.Append(vAttr);	

		XmlNode pFileProps = mDoc.CreateElement( "xsf:fileProperties", XSF_NAMESPACE );

		XmlNode pProp = mDoc.CreateElement( "xsf:property", XSF_NAMESPACE );
		vAttr = mDoc.CreateAttribute( "name" );
		vAttr.Value = "lang";
		pProp.Attributes.Append( vAttr );

		vAttr = mDoc.CreateAttribute( "type" );
		vAttr.Value = "string";
		pProp.Attributes.Append( vAttr );

		vAttr = mDoc.CreateAttribute( "value" );
		// The lang property records the current UI culture's LCID. A file created on a machine
		// with a different locale gets a different value.
		vAttr.Value = CultureInfo.CurrentCulture.LCID.ToString();
		pProp.Attributes.Append( vAttr );

		pFileProps.AppendChild( pProp );

		pProp = mDoc.CreateElement( "xsf:property", XSF_NAMESPACE );
		vAttr = mDoc.CreateAttribute( "name" );
		vAttr.Value = "mode";
		pProp.Attributes.Append( vAttr );

		vAttr = mDoc.CreateAttribute( "type" );
		vAttr.Value = "string";
		pProp.Attributes.Append( vAttr );

		vAttr = mDoc.CreateAttribute( "value" );
		vAttr.Value = "1" ;
		pProp.Attributes.Append( vAttr );

		pFileProps.AppendChild( pProp );

		pProp = mDoc.CreateElement( "xsf:property", XSF_NAMESPACE );
		vAttr = mDoc.CreateAttribute( "name" );
		vAttr.Value = "componentId";
		pProp.Attributes.Append( vAttr );

		vAttr = mDoc.CreateAttribute( "type" );
		vAttr.Value = "string";
		pProp.Attributes.Append( vAttr );

		vAttr = mDoc.CreateAttribute( "value" );
		vAttr.Value = "1";
		pProp.Attributes.Append( vAttr );

		pFileProps.AppendChild( pProp );
		pFile.AppendChild( pFileProps );
		pFiles.AppendChild( pFile );
		#endregion


		// save the document
		string mContents = SolutionUtility.GetString( mDoc, false );
		File.WriteAllText( strManifestXML, mContents );
	}

	/// <summary>
	/// Renames the info path view.
	/// </summary>
	/// <param name="theOldName">Old name of the view.</param>
	/// <param name="theNewName">New name of the view.</param>
	/// <param name="theNewCaption">The new caption.</param>
	private void RenameInfoPathView( string theOldName, string theNewName, string theNewCaption, bool IsDefaultLayout )
	{
		// Update manifest
		string strManifestXML = Path.Combine( GetFormDirectory().FullName, MANIFEST_FILENAME );

		XmlDocument mDoc = new XmlDocument();
		mDoc.Load( strManifestXML );

		XmlNamespaceManager nsMgr = SolutionUtility.LoadXmlNamespace( mDoc );

		// This throws a null reference if no view has the old name.
		XmlNode pView = mDoc.SelectSingleNode( "//xsf:views/xsf:view[@name='" + theOldName + "']", nsMgr );
		XmlAttribute vAttr = (XmlAttribute)pView.Attributes["name"];
		vAttr.Value = theNewName;

		vAttr = (XmlAttribute)pView.Attributes["caption"];
		vAttr.Value = theNewCaption;


		// The manifest default is renamed only for the default layout of the default view, so it
		// keeps pointing at the renamed node.
		if ( IsDefaultLayout == true )
		{
			XmlNode pViews = mDoc.SelectSingleNode( "//xsf:views", nsMgr );
			vAttr = (XmlAttribute)pViews.Attributes["default"];
			vAttr.Value = theNewName;
		}

		// save the document
		string mContents = SolutionUtility.GetString( mDoc, false );
		File.WriteAllText( strManifestXML, mContents );
	}

	/// <summary>
	/// Gets the deployment profile by id.
	/// </summary>
	/// <param name="theId">The id.</param>
	/// <returns></returns>
	public IDeploymentProfile GetDeploymentProfileById( Guid theId )
	{
		return (IDeploymentProfile)this.idsToDeploymentProfiles[ theId ];
	}

	/// <summary>
	/// Gets the form view by id.
	/// </summary>
	/// <param name="theFormViewId">The form view id.</param>
	/// <returns></returns>
	public IFormViewModel GetFormViewById( Guid theFormViewId )
	{
		return form.GetFormViewById( theFormViewId );
	}

	/// <summary>
	/// Determines whether [is deployment profile creatable] [the specified name].
	/// </summary>
	/// <param name="theName">The name.</param>
	/// <param name="theMessage">The message.</param>
	/// <returns>
	/// 	<c>true</c> if [is deployment profile creatable] [the specified name]; otherwise, <c>false</c>.
	/// </returns>
	public bool IsDeploymentProfileCreatable( string theName, out string theMessage )
	{
		// The trim applies only to this check. CreateDeploymentProfile stores the name as given,
		// so " Dev" is accepted when "Dev" is free and is then saved with its leading space.
		theName= theName.Trim();
		// default to yes
		bool bIsCreatable = SolutionUtility.IsNameValid( theName );
		theMessage = null;

		if ( !bIsCreatable )
		{
			theMessage = Talberen.Solution.Properties.Resources.InvalidDeploymentName;
		}
		else
		{
			// check for duplicate
			foreach ( IDeploymentProfile iDeploymentProfile in deploymentProfiles )
			{
				DeploymentProfile deploymentProfile = (DeploymentProfile)iDeploymentProfile;
				// The duplicate check ignores case, so "dev" and "Dev" count as the same name.
				if ( theName.ToLower() == deploymentProfile.GetName().ToLower() )
				{
					theMessage = Talberen.Solution.Properties.Resources.DuplicateName;
					bIsCreatable = false;
				}
			}
		}

		return bIsCreatable;
	}

	/// <summary>
	/// Creates a new deployment profile with the given name.
	/// </summary>
	/// <param name="theName">Name of the deployment profile to create.</param>
	/// <returns></returns>
	public IDeploymentProfile CreateDeploymentProfile( string theName, string theDescription )
	{
		string strMessage = null;
		// check for a valid name first
		if ( !IsDeploymentProfileCreatable( theName, out strMessage ) )
			throw new Exception( strMessage );

		DeploymentProfile deploymentProfile = new DeploymentProfile( theName, theDescription );
		deploymentProfiles.Add( deploymentProfile );
		// The list and the id table must always change together, since lookups use the table and
		// serialization uses the list.
		idsToDeploymentProfiles[ deploymentProfile.Id ] = deploymentProfile;

		UpdateSolutionXml();

		isDirty = true;
		return deploymentProfile;
	}

	/// <summary>
	/// Gets all the deployment profiles of this solution.
	/// </summary>
	public IDeploymentProfile[] GetDeploymentProfiles()
	{
		return (IDeploymentProfile[])deploymentProfiles.ToArray( typeof( IDeploymentProfile ) );
	}

	/// <summary>
	/// Gets all of the deployment variants of this solution.
	/// </summary>
	/// <returns>Collection of the deployment variants of this solution.</returns>
	public IDeploymentVariant[] GetDeploymentVariants()
	{
		return (IDeploymentVariant[])deploymentVariants.ToArray( typeof( IDeploymentVariant ) );
	}

	/// <summary>
	/// Loads the deployment profile with the specified given id and creates it on a transient area until the profile is 
	/// saved.
	/// </summary>
	/// <param name="theDeploymentProfileId">The deployment profile id.</param>
	/// <param name="theVariants">The variants.</param>
	public void LoadDeploymentProfile( Guid theDeploymentProfileId, IDeploymentVariant[] theVariants )
	{
		DeploymentProfile deploymentProfile = (DeploymentProfile)idsToDeploymentProfiles[ theDeploymentProfileId ];
		if ( deploymentProfile != null )
		{
			deploymentProfile.Load( theVariants );
		}

		Update();
	}

	/// <summary>
	/// Commits the deployment profile by moving all the new's to current's.
	/// </summary>
	/// <param name="theDeploymentProfileId">The deployment profile id.</param>
	public void CommitDeploymentProfile( Guid theDeploymentProfileId )
	{
		DeploymentProfile deploymentProfile = (DeploymentProfile)idsToDeploymentProfiles[ theDeploymentProfileId ];
		if ( deploymentProfile != null )
		{
			IDeploymentVariant[] theDeploymentVariants = this.GetDeploymentVariants();
			for ( int i=0, pIDeploymentVariantsCount=theDeploymentVariants.Length; i < pIDeploymentVariantsCount; i++ )
			{
				IDeploymentVariant iDeploymentVariant = theDeploymentVariants[i];
				DeploymentProfileEntry deploymentProfileEntry = (DeploymentProfileEntry)deploymentProfile.GetEntry( iDeploymentVariant );
				if ( deploymentProfileEntry != null )
				{
					// Deleted entries are removed and New entries become Current. Entries for
					// variants no longer present are not touched.
					if ( deploymentProfileEntry.GetDisposition() == DeploymentProfileEntryDisposition.Deleted )
					{
						deploymentProfile.DeleteEntry( iDeploymentVariant );
					}
					else if ( deploymentProfileEntry.GetDisposition() == DeploymentProfileEntryDisposition.New ) 
					{
						deploymentProfileEntry.Disposition = DeploymentProfileEntryDisposition.Current;
					}
				}
			}
			this.UpdateSolutionXml();
		}
	}

	/// <summary>
	/// Determines whether deployment profile is deletable.
	/// </summary>
	/// <param name="theDeploymentProfileId">The deployment profile id.</param>
	/// <param name="theMessage">The message.</param>
	/// <returns>
	/// 	<c>true</c> if [is deployment profile deletable] [the specified the deployment profile id]; otherwise, <c>false</c>.
	/// </returns>
	public bool IsDeploymentProfileDeletable( Guid theDeploymentProfileId, out string theMessage )
	{
		// default to yes
		bool bIsDeletable = true;
		theMessage = null;

		// The default profile and the active profile can never be deleted.
		if ( theDeploymentProfileId == SolutionConstants.DEFAULT_DEPLOYMENT_PROFILE_GUID )
		{
			bIsDeletable = false;
			theMessage = Talberen.Solution.Properties.Resources.DefaultDeploymentProfileCannotBeDeleted;
		}
		else if ( theDeploymentProfileId == this._activeDeploymentProfileGuid)
		{
			bIsDeletable = false;
			theMessage = Talberen.Solution.Properties.Resources.ActiveDeploymentProfileCannotBeDeleted;
		}
		return bIsDeletable;
	}

	/// <summary>
	/// Deletes the deployment profile.
	/// </summary>
	/// <param name="theDeploymentProfileId">The deployment profile id.</param>
	public void DeleteDeploymentProfile( Guid theDeploymentProfileId )
	{
		// check for deletable
		string strMessage;
		if ( !IsDeploymentProfileDeletable( theDeploymentProfileId, out strMessage ) )
			throw new Exception( strMessage );

		IDeploymentProfile deploymentProfile = (IDeploymentProfile)idsToDeploymentProfiles[ theDeploymentProfileId ];
		if ( deploymentProfile != null )
		{
			idsToDeploymentProfiles.Remove( deploymentProfile.Id );
			deploymentProfiles.Remove( deploymentProfile );

			Update();
		}
		isDirty = true;
	}

	# region Save Code

	//copy directory utility code
	private static void CopyDirectory( string theSource, string theDestination )
	{
		if ( !Directory.Exists( theDestination ) )
		{
			Directory.CreateDirectory( theDestination );
		}

		string[] files = Directory.GetFiles( theSource );
		foreach ( string file in files ) 
		{
			string name = Path.GetFileName( file );
			string dest= Path.Combine( theDestination, name );
			// File.Copy does not overwrite, so the destination tree is expected to be empty, as
			// the freshly recreated temp directory is.
			File.Copy( file, dest );
		}

        string sDirName;
        string[] folders = Directory.GetDirectories(theSource);
		foreach ( string folder in folders )
		{
			sDirName = Path.Combine( theDestination,Path.GetFileName( folder ));
            CopyDirectory(folder, sDirName);
        }
	}

	/// <summary>
	/// Recursive routine to get column names from source xml file
	/// </summary>
	/// <param name="parentName">Top level Column name</param>
	/// <param name="columnNames">List of all column names as "Top/Child/Grandchild", etc</param>
	/// <param name="theNode">XmlNode to use for recursive scanning of child elements</param>
	/// <returns></returns>
	private void getFormColumns( string parentName, List<string> columnNames, XmlNode theNode, XmlNamespaceManager theNamespaceManager )
	{
		XmlNodeList children = theNode.ChildNodes;
		string childName;

		foreach ( XmlNode childNode in theNode.ChildNodes )
		{
			if( childNode.NodeType == XmlNodeType.Element )
			{
				childName = childNode.Name;
				// Top-level elements are recursed into but never added, so for <a><b><c/></b></a>
				// the list is "a/b" and "a/b/c", without "a".
				if ( parentName != null && parentName.Length > 0 )
				{
					childName = parentName + "/" + childName;
					// Add child column name
					columnNames.Add( childName );
				}
				if ( childNode.HasChildNodes )
				{
					getFormColumns( childName, columnNames, childNode, theNamespaceManager );
				}
			}
		}
	}

	/// <summary>
	/// Saves the specified deployment profile guid.
	/// </summary>
	/// <param name="theDeploymentProfileGuid">The deployment profile GUID.</param>
	/// <param name="theFilename">The filename.</param>
	public void Save( Guid theDeploymentProfileGuid, string theFilename )
	{
		// Any temp directory left over from a save that failed is cleared before the copy.
		DirectoryInfo tempDirectory = GetTempDirectory();
		tempDirectory.Delete( true );
		tempDirectory = GetTempDirectory();

		// Update the solution version
		string solutionXmlPath = Path.Combine(solutionDirectory, SOLUTION_FILENAME);
		string solutionXMLContents = File.ReadAllText( solutionXmlPath );
		XmlDocument solutionXmlDoc = new XmlDocument();
		solutionXmlDoc.LoadXml( solutionXMLContents );

		XmlNode majorVersionNode = solutionXmlDoc.SelectSingleNode( "/SolutionModel/Version/MajorVersion" );
		string solutionVersionMajor = majorVersionNode.InnerText;
		XmlNode minorVersionNode = solutionXmlDoc.SelectSingleNode( "/SolutionModel/Version/MinorVersion" );
		string solutionVersionMinor = minorVersionNode.InnerText;
		XmlNode buildNode = solutionXmlDoc.SelectSingleNode( "/SolutionModel/Version/Build" );
		string solutionVersionBuild = buildNode.InnerText;

		// The version string joins minor and build with no separator, so major 1, minor 2, build
		// 34 gives "1.234", and the assembly string is built the same way so the two compare like
		// for like. Because of this, minor 23 with build 4 also gives "1.234" and counts as a
		// match.
		string solutionVersion = solutionVersionMajor + "." + solutionVersionMinor + solutionVersionBuild;
		// This is the version of the assembly that called Save, not of this one, so the stamped
		// number depends on the caller.
		Version thisBuildVerision = Assembly.GetCallingAssembly().GetName().Version;
		string assemblyVersion = thisBuildVerision.Major+"."+thisBuildVerision.Minor+thisBuildVerision.Build;
		
		// The version nodes are rewritten and solution.xml is saved only when the numbers differ.
		// This must happen before the copy below so the packed solution.xml carries the stamped
		// version.
		if( !String.Equals(solutionVersion,assemblyVersion,StringComparison.InvariantCultureIgnoreCase) )
		{
			majorVersionNode = solutionXmlDoc.SelectSingleNode( "/SolutionModel/Version/MajorVersion" );
			majorVersionNode.InnerText = thisBuildVerision.Major.ToString();
			minorVersionNode = solutionXmlDoc.SelectSingleNode( "/SolutionModel/Version/MinorVersion" );
			minorVersionNode.InnerText = thisBuildVerision.Minor.ToString();
			buildNode = solutionXmlDoc.SelectSingleNode( "/SolutionModel/Version/Build" );
			buildNode.InnerText = thisBuildVerision.Build.ToString();

			solutionXmlDoc.Save( solutionXmlPath );
		}

		// Copy the solution xml to the temp directory
		File.Copy(Path.Combine(solutionDirectory, SOLUTION_FILENAME), Path.Combine(tempDirectory.FullName,SOLUTION_FILENAME  ));

		// copy our subdirectories
		CopyDirectory( GetFormDirectory().FullName, Path.Combine( tempDirectory.FullName, "form" ) );
		CopyDirectory( GetWorkflowDirectory().FullName, Path.Combine( tempDirectory.FullName, "workflow" ) );
		CopyDirectory( GetTransactionDirectory().FullName, Path.Combine( tempDirectory.FullName, "transaction" ) );
		CopyDirectory( GetQueryDirectory().FullName, Path.Combine( tempDirectory.FullName, "query" ) );
		// Copy the WSDL directory
		CopyDirectory( GetWSDLDirectory().FullName, Path.Combine( tempDirectory.FullName, "wsdl" ) );

		// modify our solution with the variants in the specified deployment profile
		if ( theDeploymentProfileGuid != SolutionConstants.DEFAULT_DEPLOYMENT_PROFILE_GUID )
		{
			DeploymentProfile deploymentProfile = (DeploymentProfile)GetDeploymentProfileById( theDeploymentProfileGuid );

			// Only entries whose disposition is New are applied, and they are applied to the
			// copies in the temp directory. Current entries are taken to be already present in the
			// working files.
			foreach ( string signature in deploymentProfile.Variants )
			{
				DeploymentProfileEntry deploymentProfileEntry = (DeploymentProfileEntry)deploymentProfile.GetEntry( signature );

				// only change new items, because the current ones are already matched
				if ( deploymentProfileEntry.Disposition == DeploymentProfileEntryDisposition.New )
				{
					// Get the variant and update it here too
					DeploymentVariantExecutor variant = (DeploymentVariantExecutor)signaturesToDeploymentVariants[ signature ];
					if ( variant != null )
					{
						variant.SetValue( this, deploymentProfileEntry.Value, true );
					}
				}
			}
		}

		// create the cab!
		string filename = new FileInfo(theFilename).Name;
        SolutionUtility.MakeCab(tempDirectory.FullName, filename);

		// move the cab file to the expected location
		File.Copy( Path.Combine(tempDirectory.FullName,@"CAB\" + filename ), theFilename, true);

		// kill the temporary cab
		Directory.Delete( tempDirectory.FullName, true );

		// Only a completed save clears the dirty flag. An exception anywhere above leaves it set
		// and may leave the temp directory behind.
		isDirty = false;
	}
	#endregion

	/// <summary>
	/// Sets the default form view.
	/// </summary>
	/// <param name="theId">The id.</param>
	public void SetDefaultFormView( Guid theId )
	{
		form.DefaultFormViewId = theId;
		isDirty = true;

		FormViewModel formView = (FormViewModel)form.GetFormViewById( theId );
		string manifestName = formView.GetName();
		FormViewLayoutModel layout = (FormViewLayoutModel)formView.GetDefaultLayout();
		// The manifest name of the default layout follows the same naming rule as view creation:
		// view1.xsl uses the bare view name and every other layout adds "_<signature>".
		if ( !layout.InfoPathName.Equals( VIEW1_FILENAME ) )
		{
			string signature = formView.Layouts.GetFormViewIndexerValueCollection( layout ).GetSignature();
			manifestName = manifestName + "_" + signature;
		}
		SetDefaultLayoutInManifest( manifestName );
	}

	/// <summary>
	/// Sets the default name of the layout in manifest.
	/// </summary>
	/// <param name="strName">Name of the STR.</param>
	public void SetDefaultLayoutInManifest( string strName )
	{
		// Update manifest
		string strManifestXML = Path.Combine( GetFormDirectory().FullName, MANIFEST_FILENAME );

		XmlDocument mDoc = new XmlDocument();
		mDoc.Load( strManifestXML );

		XmlNamespaceManager nsMgr = SolutionUtility.LoadXmlNamespace( mDoc );
		XmlNode pViews = mDoc.SelectSingleNode( "//xsf:views", nsMgr );
		XmlAttribute vAttr = (XmlAttribute)pViews.Attributes["default"];
		// Appending an attribute with an existing name replaces the old one, so this both sets and
		// overwrites the default.
		vAttr = (XmlAttribute)pViews.Attributes.Append( mDoc.CreateAttribute( "default" ) );
		vAttr.Value = strName;

		// save the document
		string mContents = SolutionUtility.GetString( mDoc, false );
		File.WriteAllText( strManifestXML, mContents );
	}

	/// <summary>
	/// Queries the form view layout, and if not exact match, returns the default layout.
	/// </summary>
	/// <param name="theFormViewId">The form view id.</param>
	/// <param name="theIndexers">The indexers.</param>
	/// <returns></returns>
	public IFormViewLayoutModel QueryFormViewLayout( Guid theFormViewId, FormViewIndexerValue[] theIndexers )
	{
		IFormViewLayoutModel formViewLayoutModel = null;
		FormViewIndexerValueCollection indexers = new FormViewIndexerValueCollection( theIndexers );
		string strSignature = indexers.GetSignature();
		FormViewModel formViewModel = (FormViewModel)form.GetFormViewById( theFormViewId );
		formViewLayoutModel = formViewModel.GetFormViewLayoutBySignature( strSignature );
		if ( formViewLayoutModel == null )
		{
			// Falls back to the default layout when no layout matches the indexers, so the caller
			// always receives a layout whenever the view has a default.
			formViewLayoutModel = formViewModel.GetDefaultLayout();
		}
		return formViewLayoutModel;
	}

	/// <summary>
	/// Determines whether [is form view layout creatable] [the specified form view id].
	/// </summary>
	/// <param name="theFormViewId">The form view id.</param>
	/// <param name="theIndexers">The indexers.</param>
	/// <returns>
	/// 	<c>true</c> if [is form view layout creatable] [the specified form view id]; otherwise, <c>false</c>.
	/// </returns>
	public bool IsFormViewLayoutCreatable( Guid theFormViewId, FormViewIndexerValue[] theIndexers, out string theMessage )
	{
		theMessage = null;
		bool bIsCreatable = true;
		FormViewIndexerValueCollection indexers = new FormViewIndexerValueCollection( theIndexers );
		string strSignature = indexers.GetSignature();
		FormViewModel formViewModel = (FormViewModel)form.GetFormViewById( theFormViewId );
		IFormViewLayoutModel formViewLayoutModel = formViewModel.GetFormViewLayoutBySignature( strSignature );

		bIsCreatable = (formViewLayoutModel == null);
		if ( !bIsCreatable )
		{
			theMessage = Talberen.Solution.Properties.Resources.DuplicateFormViewLayoutIndexers;
		}
		return bIsCreatable;
	}

	/// <summary>
	/// Gets the form view display name.
	/// </summary>
	/// <param name="theFormViewId">The form view id.</param>
	/// <param name="theFormViewLayoutId">The form view layout id.</param>
	/// <returns></returns>
	public string GetFormViewLayoutDisplayName( Guid theFormViewId, Guid theFormViewLayoutId )
	{
		FormViewModel formViewModel = (FormViewModel)form.GetFormViewById( theFormViewId );
		FormViewLayoutModel formViewLayoutModel = form.FormViews.GetFormViewLayoutById( theFormViewLayoutId );
		return formViewModel.Layouts.GetFormViewIndexerValueCollection( formViewLayoutModel ).GetDisplayName();
	}

	/// <summary>
	/// Gets the form view layout indexer value.
	/// </summary>
	/// <param name="theFormViewId">The form view id.</param>
	/// <param name="theFormViewLayoutId">The form view layout id.</param>
	/// <param name="theIndexId">The index id.</param>
	/// <returns></returns>
	public string GetFormViewLayoutIndexerValue( Guid theFormViewId, Guid theFormViewLayoutId, Guid theIndexId )
	{
		FormViewModel formViewModel = (FormViewModel)form.GetFormViewById( theFormViewId );
		FormViewLayoutModel formViewLayoutModel = form.FormViews.GetFormViewLayoutById( theFormViewLayoutId );
		return formViewModel.Layouts.GetFormViewIndexerValueCollection( formViewLayoutModel ).GetIndexerValue( theIndexId );
	}


	/// <summary>
	/// Sets the default form view layout.
	/// </summary>
	/// <param name="theFormViewId">The form view id.</param>
	/// <param name="theFormViewLayoutId">The form view layout id.</param>
	public void SetDefaultFormViewLayout( Guid theFormViewId, Guid theFormViewLayoutId )
	{
		FormViewModel formViewModel = (FormViewModel)form.GetFormViewById( theFormViewId );
		formViewModel.DefaultFormViewLayoutId = theFormViewLayoutId;

		bool bIsDefault = ((FormViewModel)form.GetDefaultFormView()).Id.Equals( theFormViewId );

		if ( bIsDefault == true )
		{
			string manifestName = formViewModel.GetName();
			FormViewLayoutModel defaultLayout = (FormViewLayoutModel)formViewModel.GetDefaultLayout(); 
			if ( !defaultLayout.InfoPathName.Equals( VIEW1_FILENAME ) )
			{
				string signature = formViewModel.Layouts.GetFormViewIndexerValueCollection( defaultLayout ).GetSignature();
				manifestName = manifestName + "_" + signature;
			}
			SetDefaultLayoutInManifest( manifestName );
		}

		isDirty = true;
	}

	/// <summary>
	/// To get the transaction script model.
	/// </summary>
	/// <returns></returns>
	public TransactionScriptModel GetTransactionScriptModel()
	{
		return this.transactionScripts;
	}

	/// <summary>
	/// To get the query script model.
	/// </summary>
	/// <returns></returns>
	public QueryScriptModel GetQueryScriptModel()
	{
		return this.queryScripts;
	}

	/// <summary>
	/// Gets the node templates model.
	/// </summary>
	/// <returns></returns>
	public NameTemplateModel GetNameTemplateModel()
	{
		if ( this.nameTemplates == null )
		{
			this.nameTemplates = new NameTemplateModel();
		}
		return this.nameTemplates;
	}

	/// <summary>
	/// To get the Webservices model.
	/// </summary>
	/// <returns></returns>
	public ThirdPartyWebserviceModel GetThirdPartyWebservicesModel()
	{
		if ( this.objWebservices == null )
		{
			this.objWebservices = new ThirdPartyWebserviceModel();
		}
		return this.objWebservices;
	}

	/// <summary>
	/// Getter/Setter for the dirty flag.
	/// </summary>
	[Browsable(false)]
	public bool isDirty
	{
		get
		{
			return _isDirty;
		}
		set
		{
			_isDirty = value;
		}
	}

	/// <summary>
	/// Getter/Setter for the isServerFile flag.
	/// </summary>
	[XmlIgnore]
	[Browsable(false)]
	public bool isServerFile
	{
		get
		{
			return _isServerFile;
		}
		set
		{
			_isServerFile = value;
		}
	}

	/// <summary>
	/// Get/Set the SAP Logon Type.
	/// </summary>
	[Category("Talberen Solution")]
	[Description("The SAP logon type.")]
	public LogonType SAPLogonType
	{
		get { return _sapLogonType; }
		set { _sapLogonType = value;}
	}

	/// <summary>
	/// Getter/Setter for active deployment GUID.
	/// </summary>
	[Browsable(false)]
	public Guid ActiveDeploymentProfileId
	{
		get { return _activeDeploymentProfileGuid; }
		set { _activeDeploymentProfileGuid = value; }
	}

	/// <summary>
	/// Get/Set the solution type.
	/// </summary>
	[Category("Talberen Solution")]
	[ReadOnly(true)]
	[Description("The Solution type- Solution for Forms or Solution for Documents")]
	public SolutionType SolutionType
	{
		get { return _solutionType; }
		set { _solutionType = value; }
	}

	/// <summary>
	/// Checks if active deployment profile exists and if it is valid
	/// </summary>
	/// <param name="pstrErrorList"></param>
	/// <returns>False if some errors observed</returns>
	public bool Validate( out List<string> pstrErrorList , bool pblnIsEnterpriseMode)
	{
		pstrErrorList = new List<string>();

		// The id table must already be filled, either by the constructor or by deserialization
		// setup, or this always reports that no profile exists.
		if( !idsToDeploymentProfiles.ContainsKey( this.ActiveDeploymentProfileId ) )
		{
			pstrErrorList.Add( "Solution: No active deployment profile exist" );
		}
		else
		{
			List<string> strDepProErrList;
			if( !GetDeploymentProfileById( this.ActiveDeploymentProfileId ).Validate( out strDepProErrList, pblnIsEnterpriseMode, GetDeploymentVariants()) )
				pstrErrorList.AddRange( strDepProErrList );
		}

		return ( pstrErrorList.Count == 0 );
	}

	/// <summary>
	/// Ensures a single view exists with this name in this form.
	/// </summary>
	/// <param name="theViewName"></param>
	public FormViewModel EnsureView( string theViewName )
	{
		FormViewModel[] views = (FormViewModel[])this.GetForm().GetViews();

		// Names are compared without regard to case, which matches the check used for duplicate
		// profile names.
		string find = theViewName.ToLower();
		for ( int i=0, iTot=views.Length; i<iTot; i++ )
		{
			if ( find == views[i].GetName().ToLower() )
			{
				return views[i];
			}
		}

		return (FormViewModel)CreateFormView( theViewName );
	}

	/// <summary>
	/// Ensures that a view layout exists with these indexers.
	/// </summary>
	/// <param name="formViewModel"></param>
	/// <param name="viv"></param>
	public FormViewLayoutModel EnsureViewLayout( IFormViewModel formViewModel, FormViewIndexerValue[] viv )
	{
		FormViewIndexerValueCollection indexers = new FormViewIndexerValueCollection( viv );
		string strSignature = indexers.GetSignature();

		// Does this one exist?
		FormViewModel fvm = (FormViewModel)formViewModel;
		IFormViewLayoutModel fvlm = fvm.GetFormViewLayoutBySignature( strSignature );
		if ( fvlm != null )
		{
			return (FormViewLayoutModel)fvlm;
		}
		
		// Needs vivifiying, so do that now. Cheeky.
		return (FormViewLayoutModel)CreateFormViewLayout( formViewModel.Id, viv );
	}

	/// <summary>
	/// Injects the dreaded view header. Alas even now, no more about this piece of code than is known.
	/// </summary>
	/// <param name="theViewFileContents"></param>
	/// <returns></returns>
	public string InjectViewHeader( string theViewFileContents, string theViewName, Guid theViewID )
	{
		// The header is injected only when its control CLSID is absent, so repeated calls do not
		// stack headers.
		if ( !theViewFileContents.Contains( SolutionConstants.VIEW_HEADER_CONTROL_CLSID ) )
		{
			System.Collections.Hashtable ht = new System.Collections.Hashtable();
			ht["FormViewId"] = theViewID.ToString();
			ht["Layout"] = theViewName;

			string header = ReplaceKeys( Talberen.Solution.Properties.Resources.ViewHeader, ht );

			// IndexOf returns -1 when there is no "<body", and the +1 turns that into 0. The
			// header then goes after the first ">" in the text.
			int pos = theViewFileContents.IndexOf( "<body", StringComparison.OrdinalIgnoreCase ) + 1;
			pos = theViewFileContents.IndexOf( ">", pos ) + 1;

			theViewFileContents = theViewFileContents.Substring( 0, pos ) + header + theViewFileContents.Substring( pos );
		}
		return theViewFileContents;
	}

	/// <summary>
	/// Get a list of form fields from the <form>/template.xml file.
	/// This list is used for MS-Excel workbook designer autoload.
	/// </summary>
	public string[] GetFormFields()
	{
		// Save to a string list
		List<string> lstColumns = new List<string>();

		// Determine form xml path from solution
		string formPath = GetFormDirectory().FullName;

		// Create XML document from template.xml
		XmlDocument xmlDoc = new XmlDocument();

		// Work on a copy of the template in a new temporary directory
		string tmpPath = System.IO.Path.Combine( System.IO.Path.GetTempPath(), System.Guid.NewGuid().ToString() );
		if ( !System.IO.Directory.Exists( tmpPath ) )
		{
			System.IO.Directory.CreateDirectory( tmpPath );
		}

		// Parsing works on a copy in a unique temp folder, so the form's own template.xml is never
		// held open.
		File.Copy( Path.Combine( formPath, TEMPLATE_FILENAME ), System.IO.Path.Combine( tmpPath, "CopyOftemplate.xml" ), true );

		xmlDoc.Load( System.IO.Path.Combine( tmpPath, "CopyOftemplate.xml" ) );
		XmlNamespaceManager nsMgr = SolutionUtility.LoadXmlNamespace( xmlDoc );

		// Recursively search the xmlDoc structure
		// - if the node has child nodes, then add Parent/Child to the name list
		// - if the node has no child nodes, then add Parent to the name list
		getFormColumns( string.Empty, lstColumns, xmlDoc, nsMgr );

		try
		{
			// Failure to remove the temp folder is ignored, because the fields have already been
			// read.
			System.IO.Directory.Delete( tmpPath, true );
		}
		catch
		{
		}

		// Return a string array 
		return lstColumns.ToArray();
	}

	/// <summary>
	/// Pushes the variant values to workflow.
	/// </summary>
	/// <param name="activeDeploymentProfileGuid">The active deployment profile GUID.</param>
	public bool PushVariantValuesToWorkflow( Guid activeDeploymentProfileGuid )
	{
		bool ret = false;
		if ( activeDeploymentProfileGuid != SolutionConstants.DEFAULT_DEPLOYMENT_PROFILE_GUID )
		{
			IDeploymentVariant[] ts = this.GetDeploymentVariants();
			foreach ( IDeploymentVariant iDeploymentVariant in ts )
			{
                string strSource = ((DeploymentVariantSource) iDeploymentVariant.GetSource()).ToString();
				// A locked manifest is checked only when some variant writes to form or data
				// files, and the check runs at most once.
				if ( strSource.Equals( "Form" ) || strSource.Equals("Data") )
				{
					string manifestPath = System.IO.Path.Combine( this.GetSolutionFormPath(), MANIFEST_FILENAME );
					if ( SolutionUtility.IsFileLocked( manifestPath ) )
					{
						throw new Exception( Talberen.Solution.Properties.Resources.InfoPathOpened );
					}
					break;
				}
			}

			bool attemptTransactionalIntegiryFileWrite = false;
			bool attemptFormEndpointFileWrite = false;

			DeploymentProfile theProfile = (DeploymentProfile)this.idsToDeploymentProfiles[ activeDeploymentProfileGuid ];
			foreach ( IDeploymentVariant iDeploymentVariant in ts )
			{
				// get the deployment profile entry for the solution
				DeploymentProfileEntry dpe = (DeploymentProfileEntry)theProfile.GetEntry( iDeploymentVariant );
				if ( dpe != null )
				{
					// check if the de profile entry needs to be changed
					string valueInSolution = dpe.Value.TrimEnd( new char[] { '/' } );
					if ( valueInSolution != iDeploymentVariant.GetDefaultValue() )
					{
						// update the variant
						DeploymentVariantExecutor dpex = iDeploymentVariant as DeploymentVariantExecutor;
						if ( dpex != null )
						{
                            dpex.SetValue(this, dpe.Value, false);
							// Data-connection and XPath variants change only form files. The other
							// kinds ask the listener to rewrite more files, and workflow URLs also
							// ask for the form endpoint.
							if ( dpex.GetType() != typeof(DeploymentVariantExecutorFormDataConnectionImpl) &&
								dpex.GetType() != typeof( DeploymentVariantExecutorXPathUpdateImpl ) )
							{
								// set the defaults for the other deployment variants
								attemptTransactionalIntegiryFileWrite = true;
								if ( dpex.GetType() == typeof( DeploymentVariantExecutorWorkflowUrlImpl ) )
								{
									attemptFormEndpointFileWrite = true;
								}
							}
							ret = true;
						}
					}
				}
			}

			if ( SolutionFilesUpdated != null )
			{
				// The event is raised even when nothing changed, with both flags false.
				SolutionFilesUpdated( attemptTransactionalIntegiryFileWrite, attemptFormEndpointFileWrite );
			}
		}

		// Returns true only when at least one variant was rewritten. The default profile always
		// returns false.
		return ret;
	}
}

}
