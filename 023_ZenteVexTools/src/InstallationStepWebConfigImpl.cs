/*
 * Edits a SharePoint web.config so the ZenteVex assemblies can load, and reverses those edits on
 * uninstall. Install reads the file into an XmlDocument and adds SafeControl entries, a custom
 * trust level with its own policy file, HTTP modules, an appSettings trace key, a compilation
 * assembly and binding redirects, and changes several debugging settings. Unless dryRun is set, it
 * then writes the text back. While doing this it records in fields which entries it created and
 * which old values it replaced. Uninstall reloads the file and uses those fields to remove the
 * created entries and put the saved values back. It therefore depends on Install having run on the
 * same instance, or on a caller setting the matching properties first.
 */
using System;
using System.Data;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections;

namespace ZenteVex.Tools
{
	/// <summary>
	/// Implements IInstallationStep for one web.config file. Every edit is an XPath lookup followed
	/// by node creation or attribute changes on an in-memory XmlDocument, and the paths assume the
	/// configuration/SharePoint, system.web, system.webServer and runtime layout.
	/// </summary>
	public class InstallationStepWebConfigImpl:IInstallationStep
	{
        #region Constants

        private const bool DEBUG_INSTALLER_VERSION = false;

        #endregion Constants

        #region Variables
        /// <summary>
        /// Full path of the web.config being edited; both Install and Uninstall read this file,
        /// delete it and recreate it with the new text.
        /// </summary>
        private string filename=null;
		/// <summary>
		/// Folder whose CONFIG subfolder holds wss_zentevex.config; Install builds the policy file
		/// path by appending backslash-separated parts to this value, and the trustLevel entry
		/// points at the same place.
		/// </summary>
		private string webServerExtensionsPath=null;
		/// <summary>
		/// Set from InstallationUtility.BackupFile on a real run only, so it stays null, or
		/// whatever a caller set, after a dry run.
		/// </summary>
		private string backupFilename=null;
        /// <summary>
        /// Root folder whose temp and plugin subfolders receive FullTrust code groups in the policy
        /// file; Path.Combine is applied to it, so it must not be null when the trust step runs.
        /// </summary>
        private string zenteVexRoot = null;

        /// <summary>
        /// Outer text of system.web/compilation captured before Install changes it; Uninstall
        /// parses this text and swaps it in for the whole current element.
        /// </summary>
        private string oldCompilationNode=null;
		/// <summary>
		/// Saved text of the trust element, captured only after the policy file has been rewritten;
		/// Uninstall restores it only when alreadyInstalled is false.
		/// </summary>
		private string oldTrustNode=null;
		/// <summary>
		/// Previous customErrors mode; Uninstall writes it back only when it is non-empty.
		/// </summary>
		private string oldCustomErrorsValue=null;
		/// <summary>
		/// Previous SafeMode CallStack value, restored by Uninstall under the same non-empty rule.
		/// </summary>
		private string oldCallStackValue=null;
        /// <summary>
        /// Previous pages enableSessionState value, restored by Uninstall under the same non-empty
        /// rule.
        /// </summary>
        private string oldEnableSessionStateValue = null;

        private string asbConnectionString = null;

        /// <summary>
        /// Starts as true, and Install ORs the AddSafeControls results into it, so Uninstall
        /// removes ZenteVex SafeControl entries unless a caller clears it through SafeControlAdded.
        /// </summary>
        private bool safeControlAdded = true;
        /// <summary>
        /// Set only when Install appends a new WSS_ZenteVex trustLevel; Uninstall removes that
        /// trustLevel only when this is true, so a trustLevel that existed before Install survives.
        /// </summary>
        private bool securityPolicyAdded = false;
        /// <summary>
        /// Set only when Install inserts a new BelraTor module; updating or reordering an existing
        /// one leaves it false.
        /// </summary>
        private bool errorModuleAdded = false;
        /// <summary>
        /// Set only when Install appends the Session module to system.web/httpModules.
        /// </summary>
        private bool sessionModuleAdded = false;
        /// <summary>
        /// Set only when Install creates the SVTraceLevel key; resetting the value of an existing
        /// key leaves it false.
        /// </summary>
        private bool traceLevelAdded = false;

        /// <summary>
        /// Holds the result of EnsureBindingRedirect for ZenteVex; the other RedirectAdded fields
        /// below do the same for one assembly name each. Uninstall removes the redirects by name
        /// and does not read these flags.
        /// </summary>
        private bool zenteVexRedirectAdded = false;
        private bool evvoVoWorkFlowRedirectAdded = false;
        private bool pluginHelperRedirectAdded = false;
        private bool dalsaLinRedirectAdded = false;
        private bool selroBexRedirectAdded = false;
        private bool svConfigRedirectAdded = false;
        private bool svDevRedirectAdded = false;
        private bool svNameGenRedirectAdded = false;
        private bool svPortalSupportRedirectAdded = false;
        private bool svProcessRedirectAdded = false;
        private bool wfWebServicesRedirectAdded = false;

        /// <summary>
        /// Supplied by the caller. Together with doesCurrentVersionHaveErrorhandler it decides
        /// whether a missing BelraTor module is added again, and when true it makes Uninstall leave
        /// the trust element as it is.
        /// </summary>
        private bool alreadyInstalled;
        private bool doesCurrentVersionHaveErrorhandler;
        /// <summary>
        /// When true, Install neither adds the trustLevel entry nor changes the trust level or the
        /// policy file.
        /// </summary>
        private bool manualPolicy;
        /// <summary>
        /// When true, Install skips the backup and the final web.config write and logs the
        /// resulting XML instead.
        /// </summary>
        private bool dryRun;
        #endregion Variables

        /// <summary>
        /// Leaves every path field null, so Filename, and for the trust step the other paths, must
        /// be set through properties before Install or Uninstall runs; a null filename makes the
        /// FileStream constructor throw.
        /// </summary>
        public InstallationStepWebConfigImpl()
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="theFilename"></param>
		/// <param name="theWebServerExtensionsPath"></param>
        public InstallationStepWebConfigImpl(
            string theFilename, 
            string theWebServerExtensionsPath,
            bool theAlreadyInstalled, 
            bool theDoesCurrentVersionHaveErrorhandler, 
            string theZenteVexRoot, 
            bool theManualPolicy,
            bool isDryRun)
		{
			// The constructor only stores the arguments; no file is opened until Install or
			// Uninstall runs.
			this.filename=theFilename;
			this.webServerExtensionsPath=theWebServerExtensionsPath;
            this.alreadyInstalled = theAlreadyInstalled;
            this.doesCurrentVersionHaveErrorhandler = theDoesCurrentVersionHaveErrorhandler;
            this.zenteVexRoot = theZenteVexRoot;
            this.manualPolicy = theManualPolicy;
            this.dryRun = isDryRun;
		}

		/// <summary>
		/// These public properties read and write the same fields that Install fills and Uninstall
		/// reads, which lets a caller set the recorded state on an instance before calling
		/// Uninstall.
		/// </summary>
		public string OldEnableSessionStateValue
		{
			get
			{
				return this.oldEnableSessionStateValue;
			}
			set
			{
				this.oldEnableSessionStateValue=value;
			}
		}
        
		/// <summary>
		/// Uninstall removes the BelraTor module only when this is true.
		/// </summary>
		public bool ErrorModuleAdded
		{
			get
			{
				return this.errorModuleAdded;
			}
			set
			{
				this.errorModuleAdded = value;
			}
		}

		public bool SessionModuleAdded
		{
			get
			{
				return this.sessionModuleAdded;
			}
			set
			{
				this.sessionModuleAdded = value;
			}
		}

		public bool TraceLevelAdded
		{
			get
			{
				return this.traceLevelAdded;
			}
			set
			{
				this.traceLevelAdded = value;
			}
		}
        		
		public string OldCallStackValue
		{
			get
			{
				return this.oldCallStackValue;
			}
			set
			{
				this.oldCallStackValue=value;
			}
		}

		public string OldCustomErrorsValue
		{
			get
			{
				return this.oldCustomErrorsValue;
			}
			set
			{
				this.oldCustomErrorsValue=value;
			}
		}

		/// <summary>
		/// Only written by Install; nothing in this class reads it back.
		/// </summary>
		public string BackupFilename
		{
			get
			{
				return this.backupFilename;
			}
			set
			{
				this.backupFilename=value;
			}
		}

		public string Filename
		{
			get
			{
				return this.filename;
			}
			set
			{
				this.filename=value;
			}
		}

		public bool SafeControlAdded 
		{
			get
			{
				return this.safeControlAdded;
			}
			set
			{
				this.safeControlAdded=value;
			}
		}

		public bool SecurityPolicyAdded 
		{
			get
			{
				return this.securityPolicyAdded;
			}
			set
			{
				this.securityPolicyAdded=value;
			}
		}

		public string OldCompilationNode 
		{
			get
			{
				return this.oldCompilationNode;
			}
			set
			{
				this.oldCompilationNode=value;
			}
		}

		public string OldTrustNode 
		{
			get
			{
				return this.oldTrustNode;
			}
			set
			{
				this.oldTrustNode=value;
			}
		}

		/// <summary>
		/// Read by Install for the error module decision and by Uninstall for the trust restore.
		/// </summary>
		public bool AlreadyInstalled 
		{
			get
			{
				return this.alreadyInstalled;
			}
			set
			{
				this.alreadyInstalled=value;
			}
		}

        /// <summary>
        /// True whenever EnsureBindingRedirect found no matching redirect, even when the file had
        /// no assemblyBinding element to add one to.
        /// </summary>
        public bool ZenteVexRedirectAdded
        {
            get
            {
                return this.zenteVexRedirectAdded;
            }
            set
            {
                this.zenteVexRedirectAdded = value;
            }
        }

        public bool EvvoVoWorkFlowRedirectAdded
        {
            get
            {
                return this.evvoVoWorkFlowRedirectAdded;
            }
            set
            {
                this.evvoVoWorkFlowRedirectAdded = value;
            }
        }

        public bool PluginHelperRedirectAdded
        {
            get
            {
                return this.pluginHelperRedirectAdded;
            }
            set
            {
                this.pluginHelperRedirectAdded = value;
            }
        }

        public bool DalsaLinRedirectAdded
        {
            get
            {
                return this.dalsaLinRedirectAdded;
            }
            set
            {
                this.dalsaLinRedirectAdded = value;
            }
        }

        public bool SelroBexRedirectAdded
        {
            get
            {
                return this.selroBexRedirectAdded;
            }
            set
            {
                this.selroBexRedirectAdded = value;
            }
        }

        public bool SVConfigRedirectAdded
        {
            get
            {
                return this.svConfigRedirectAdded;
            }
            set
            {
                this.svConfigRedirectAdded = value;
            }
        }

        public bool SVDevRedirectAdded
        {
            get
            {
                return this.svDevRedirectAdded;
            }
            set
            {
                this.svDevRedirectAdded = value;
            }
        }

        public bool SVNameGenRedirectAdded
        {
            get
            {
                return this.svNameGenRedirectAdded;
            }
            set
            {
                this.svNameGenRedirectAdded = value;
            }
        }

        public bool SVPortalSupportRedirectAdded
        {
            get
            {
                return this.svPortalSupportRedirectAdded;
            }
            set
            {
                this.svPortalSupportRedirectAdded = value;
            }
        }

        public bool SVProcessRedirectAdded
        {
            get
            {
                return this.svProcessRedirectAdded;
            }
            set
            {
                this.svProcessRedirectAdded = value;
            }
        }

        public bool WFWebServicesRedirectAdded
        {
            get
            {
                return this.wfWebServicesRedirectAdded;
            }
            set
            {
                this.wfWebServicesRedirectAdded = value;
            }
        }

        /// <summary>
        /// Adds necessary security permission sets and policies to an XmlDocument
        /// </summary>
        /// <param name="theXmlDocument">The XmlDocument to modify</param>
        private void AddZenteVexPolicies(XmlDocument theXmlDocument)
        {
            //retrieve the security classes node
            //  Even if there are no Url entries we should always have the Evvovo entry
            XmlNode wssSecurityClassesNode = theXmlDocument.SelectSingleNode(@"/configuration/mscorlib/security/policy/PolicyLevel/SecurityClasses");
            //add the missing SecurityClass entries
            //  Note: We add the SecurityClass entries whether we need to or not.  This DOES NOT hurt.
            AddSecurityClass(theXmlDocument, wssSecurityClassesNode, @"DnsPermission",                          @"System.Net.DnsPermission, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            // AddSecurityClass skips names that are already present, so running these calls again
            // on a processed file adds nothing. wssSecurityClassesNode must exist, otherwise the
            // lookup inside AddSecurityClass throws.
            AddSecurityClass(theXmlDocument, wssSecurityClassesNode, @"EnvironmentPermission",                  @"System.Security.Permissions.EnvironmentPermission, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            AddSecurityClass(theXmlDocument, wssSecurityClassesNode, @"FileIOPermission",                       @"System.Security.Permissions.FileIOPermission, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            AddSecurityClass(theXmlDocument, wssSecurityClassesNode, @"IsolatedStorageFilePermission",          @"System.Security.Permissions.IsolatedStorageFilePermission, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            AddSecurityClass(theXmlDocument, wssSecurityClassesNode, @"PrintingPermission",                     @"System.Drawing.Printing.PrintingPermission, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
            AddSecurityClass(theXmlDocument, wssSecurityClassesNode, @"SharePointPermission",                   @"Microsoft.SharePoint.Security.SharePointPermission, Microsoft.SharePoint.Security, Version=12.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c");
            AddSecurityClass(theXmlDocument, wssSecurityClassesNode, @"SmtpPermission",                         @"System.Net.Mail.SmtpPermission, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            AddSecurityClass(theXmlDocument, wssSecurityClassesNode, @"SqlClientPermission",                    @"System.Data.SqlClient.SqlClientPermission, System.Data, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            AddSecurityClass(theXmlDocument, wssSecurityClassesNode, @"UIPermission",                           @"System.Security.Permissions.UIPermission, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            AddSecurityClass(theXmlDocument, wssSecurityClassesNode, @"WebPermission",                          @"System.Net.WebPermission, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

            //retrieve the permission set node
            XmlNode wssPermissionSetsNode = theXmlDocument.SelectSingleNode(@"/configuration/mscorlib/security/policy/PolicyLevel/NamedPermissionSets");
			//add ZenteVexCustomTrust permission set
			XmlNode zenteVexPermissionSetNode = wssPermissionSetsNode.SelectSingleNode(@"PermissionSet[@Name='ZenteVexCustomTrust']");
			// The check uses the Name alone, so an existing ZenteVexCustomTrust set keeps whatever
			// permissions it already has. If the policy file has no NamedPermissionSets element,
			// the select above returns null and this lookup throws.
			if(zenteVexPermissionSetNode==null)
			{
				// Builds a NamedPermissionSet named ZenteVexCustomTrust holding a
				// SecurityPermission and an unrestricted EnvironmentPermission. The code groups
				// added later in this method refer to it by that Name.
				XmlNode wssPermissionSet=theXmlDocument.CreateElement(@"PermissionSet");
				XmlAttribute wssPermissionSetAttrib=theXmlDocument.CreateAttribute(@"class");
				wssPermissionSetAttrib.Value = @"NamedPermissionSet";
				wssPermissionSet.Attributes.Append(wssPermissionSetAttrib);
				wssPermissionSetAttrib=theXmlDocument.CreateAttribute(@"version");
				wssPermissionSetAttrib.Value = @"1";
				wssPermissionSet.Attributes.Append(wssPermissionSetAttrib);
				wssPermissionSetAttrib=theXmlDocument.CreateAttribute(@"Name");
                wssPermissionSetAttrib.Value = @"ZenteVexCustomTrust";
				wssPermissionSet.Attributes.Append(wssPermissionSetAttrib);
            
				XmlNode wssPermissionSecurity=theXmlDocument.CreateElement(@"IPermission");
				wssPermissionSetAttrib=theXmlDocument.CreateAttribute(@"class");
				wssPermissionSetAttrib.Value = "SecurityPermission";
				wssPermissionSecurity.Attributes.Append(wssPermissionSetAttrib);
				wssPermissionSetAttrib=theXmlDocument.CreateAttribute(@"version");
				wssPermissionSetAttrib.Value = @"1";
				wssPermissionSecurity.Attributes.Append(wssPermissionSetAttrib);
				wssPermissionSetAttrib=theXmlDocument.CreateAttribute(@"Flags");
				wssPermissionSetAttrib.Value = @"Execution,UnmanagedCode,ControlPrincipal";
				wssPermissionSecurity.Attributes.Append(wssPermissionSetAttrib);
				wssPermissionSet.AppendChild(wssPermissionSecurity);

				XmlNode wssPermissionEnvironment=theXmlDocument.CreateElement(@"IPermission");
				wssPermissionSetAttrib=theXmlDocument.CreateAttribute(@"class");
				wssPermissionSetAttrib.Value = "EnvironmentPermission";
				wssPermissionEnvironment.Attributes.Append(wssPermissionSetAttrib);
				wssPermissionSetAttrib=theXmlDocument.CreateAttribute(@"version");
				wssPermissionSetAttrib.Value = @"1";
				wssPermissionEnvironment.Attributes.Append(wssPermissionSetAttrib);
				wssPermissionSetAttrib=theXmlDocument.CreateAttribute(@"Unrestricted");
				wssPermissionSetAttrib.Value = @"true";
				wssPermissionEnvironment.Attributes.Append(wssPermissionSetAttrib);
				wssPermissionSet.AppendChild(wssPermissionEnvironment);

				// The new set is appended last among the named permission sets.
				wssPermissionSetsNode.AppendChild(wssPermissionSet);
			}

            //set AspNetHostingPermission to Medium
            XmlNode aspNetHostingPermissionNode = theXmlDocument.SelectSingleNode(@"/configuration/mscorlib/security/policy/PolicyLevel/NamedPermissionSets/PermissionSet[@class='NamedPermissionSet' and @Name='SPRestricted']/IPermission[@class='AspNetHostingPermission']");
            // Only an existing Level attribute is rewritten; if SPRestricted has no
            // AspNetHostingPermission, or that permission has no Level, nothing is added here.
            if (aspNetHostingPermissionNode != null && aspNetHostingPermissionNode.Attributes["Level"] != null && aspNetHostingPermissionNode.Attributes["Level"].Value != "Medium")
            {
                aspNetHostingPermissionNode.Attributes["Level"].Value = "Medium";
            }
            
			//retrieve the permission set node
			XmlNode wssPermissionSet2Node = theXmlDocument.SelectSingleNode(@"/configuration/mscorlib/security/policy/PolicyLevel/NamedPermissionSets/PermissionSet[@class='NamedPermissionSet' and @Name='SPRestricted']");
			//add dnsPermission, if required
			XmlNode permissionNode = wssPermissionSet2Node.SelectSingleNode("IPermission[@class='DnsPermission']");
			// From here on the SPRestricted set is edited in place; wssPermissionSet2Node is null,
			// and the next select throws, when the policy file has no such set. Each permission
			// below is added only when no IPermission of that class exists, and most existing ones
			// are left unchanged.
			XmlAttribute wssXmlAttribute=null;
			// An existing DnsPermission is switched to Unrestricted only if it already carries
			// that attribute; one without the attribute is kept as it is.
			if(permissionNode==null)
			{
                XmlNode dnsPermissionNode = theXmlDocument.CreateElement(@"IPermission");
                wssXmlAttribute = theXmlDocument.CreateAttribute(@"class");
                wssXmlAttribute.Value = "DnsPermission";
                dnsPermissionNode.Attributes.Append(wssXmlAttribute);
                wssXmlAttribute = theXmlDocument.CreateAttribute(@"version");
                wssXmlAttribute.Value = @"1";
                dnsPermissionNode.Attributes.Append(wssXmlAttribute);
                wssXmlAttribute = theXmlDocument.CreateAttribute(@"Unrestricted");
                wssXmlAttribute.Value = @"true";
                dnsPermissionNode.Attributes.Append(wssXmlAttribute);
                wssPermissionSet2Node.AppendChild(dnsPermissionNode);
			}
            else if (permissionNode.Attributes["Unrestricted"] != null && permissionNode.Attributes["Unrestricted"].Value != "true")
            {
                permissionNode.Attributes["Unrestricted"].Value = "true";
            }
            //add environmentPermission for ASP.NET version number
            permissionNode = wssPermissionSet2Node.SelectSingleNode("IPermission[@class='EnvironmentPermission']");
            //asp.net versions 2.x require
            //      <IPermission class="EnvironmentPermission" version="1" Read="USERNAME;OS;COMPUTERNAME"/>
            //asp.net version 3.x requires the following too
            //      <IPermission class="EnvironmentPermission" version="1" Read="TEMP;TMP;USERNAME;OS;COMPUTERNAME"/>
            if (permissionNode == null)
            {
                // The new EnvironmentPermission receives the full read list at once, so the merge
                // branch below is only needed for files that already had an entry.
                XmlNode environmentPermissionNode = theXmlDocument.CreateElement(@"IPermission");
                wssXmlAttribute = theXmlDocument.CreateAttribute(@"class");
                wssXmlAttribute.Value = "EnvironmentPermission";
                environmentPermissionNode.Attributes.Append(wssXmlAttribute);
                wssXmlAttribute = theXmlDocument.CreateAttribute(@"version");
                wssXmlAttribute.Value = @"1";
                environmentPermissionNode.Attributes.Append(wssXmlAttribute);
                wssXmlAttribute = theXmlDocument.CreateAttribute(@"Read");
                wssXmlAttribute.Value = @"TEMP;TMP;USERNAME;OS;COMPUTERNAME";
                environmentPermissionNode.Attributes.Append(wssXmlAttribute);
                wssPermissionSet2Node.AppendChild(environmentPermissionNode);
            }
            else
            {
                // An existing EnvironmentPermission must have a Read attribute, otherwise this
                // Value access throws. Each missing variable is appended with a separator.
                // Example: USERNAME;OS lacks TEMP, TMP and COMPUTERNAME, so it becomes
                // USERNAME;OS;TEMP;TMP;COMPUTERNAME, and because changedReadValue is then true the
                // attribute is rewritten.
                string readValue = permissionNode.Attributes["Read"].Value;
                // Contains compares whole tokens from the split, so only an exact name counts as
                // present; a trailing ; produces an empty token that matches nothing.
                string[] readValues = readValue.Split(';');
                ArrayList readValueArray = new ArrayList(readValues);
                readValueArray.Sort();
                bool changedReadValue = false;
                if (!readValueArray.Contains("TEMP"))
                {
                    // The separator is skipped when the text is empty or already ends in ;, so
                    // USERNAME; becomes USERNAME;TEMP rather than USERNAME;;TEMP. The same test
                    // guards each of the following appends.
                    if (readValue.Length > 0 && readValue[readValue.Length - 1] != ';')
                    {
                        readValue += ";";
                    }
                    readValue += "TEMP";
                    changedReadValue = true;
                }
                if (!readValueArray.Contains("TMP"))
                {
                    if (readValue.Length > 0 && readValue[readValue.Length - 1] != ';')
                    {
                        readValue += ";";
                    }
                    readValue += "TMP";
                    changedReadValue = true;
                }
                if (!readValueArray.Contains("OS"))
                {
                    if (readValue.Length > 0 && readValue[readValue.Length - 1] != ';')
                    {
                        readValue += ";";
                    }
                    readValue += "OS";
                    changedReadValue = true;
                }
                if (!readValueArray.Contains("COMPUTERNAME"))
                {
                    if (readValue.Length > 0 && readValue[readValue.Length - 1] != ';')
                    {
                        readValue += ";";
                    }
                    readValue += "COMPUTERNAME";
                    changedReadValue = true;
                }
                // Writing only on change leaves the attribute untouched when all four names were
                // already present.
                if (changedReadValue)
                {
                    permissionNode.Attributes["Read"].Value = readValue;
                }
            }
			//add fileIOPermission, if required
			permissionNode = wssPermissionSet2Node.SelectSingleNode("IPermission[@class='FileIOPermission']");
			if(permissionNode==null)
			{
                // $AppDir$ is written as literal text in Read, Write, Append and PathDiscovery;
                // ASP.NET expands such tokens when it loads the policy file.
                XmlNode ioPermissionNode = theXmlDocument.CreateElement(@"IPermission");
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"class");
				wssXmlAttribute.Value = "FileIOPermission";
				ioPermissionNode.Attributes.Append(wssXmlAttribute);
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"version");
				wssXmlAttribute.Value = @"1";
				ioPermissionNode.Attributes.Append(wssXmlAttribute);
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"Read");
				wssXmlAttribute.Value = @"$AppDir$";
				ioPermissionNode.Attributes.Append(wssXmlAttribute);
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"Write");
				wssXmlAttribute.Value = @"$AppDir$";
				ioPermissionNode.Attributes.Append(wssXmlAttribute);
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"Append");
				wssXmlAttribute.Value = @"$AppDir$";
				ioPermissionNode.Attributes.Append(wssXmlAttribute);
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"PathDiscovery");
				wssXmlAttribute.Value = @"$AppDir$";
                ioPermissionNode.Attributes.Append(wssXmlAttribute);
                wssPermissionSet2Node.AppendChild(ioPermissionNode);
			}
			permissionNode = wssPermissionSet2Node.SelectSingleNode("IPermission[@class='IsolatedStorageFilePermission']");
			if(permissionNode==null)
			{
				// UserQuota 9223372036854775807 is the largest signed 64-bit value.
				XmlNode isolatedStorageFilePermissionNode = theXmlDocument.CreateElement(@"IPermission");
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"class");
				wssXmlAttribute.Value = "IsolatedStorageFilePermission";
				isolatedStorageFilePermissionNode.Attributes.Append(wssXmlAttribute);
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"version");
				wssXmlAttribute.Value = @"1";
                isolatedStorageFilePermissionNode.Attributes.Append(wssXmlAttribute);
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"Allowed");
				wssXmlAttribute.Value = @"AssemblyIsolationByUser";
                isolatedStorageFilePermissionNode.Attributes.Append(wssXmlAttribute);
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"UserQuota");
				wssXmlAttribute.Value = @"9223372036854775807";
				isolatedStorageFilePermissionNode.Attributes.Append(wssXmlAttribute);
				wssPermissionSet2Node.AppendChild(isolatedStorageFilePermissionNode);
			}
			permissionNode = wssPermissionSet2Node.SelectSingleNode("IPermission[@class='PrintingPermission']");
			if(permissionNode==null)
			{
                XmlNode printingPermissionNode = theXmlDocument.CreateElement(@"IPermission");
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"class");
				wssXmlAttribute.Value = "PrintingPermission";
				printingPermissionNode.Attributes.Append(wssXmlAttribute);
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"version");
				wssXmlAttribute.Value = @"1";
				printingPermissionNode.Attributes.Append(wssXmlAttribute);
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"Level");
				wssXmlAttribute.Value = @"DefaultPrinting";
				printingPermissionNode.Attributes.Append(wssXmlAttribute);
				wssPermissionSet2Node.AppendChild(printingPermissionNode);
			}
			//ensure securityPermission flags
			permissionNode = wssPermissionSet2Node.SelectSingleNode("IPermission[@class='SecurityPermission']");
			// A new SecurityPermission receives all five flags at once; an existing one is merged
			// in the else branch.
			if(permissionNode==null)
			{
                XmlNode securityPermissionNode = theXmlDocument.CreateElement(@"IPermission");
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"class");
				wssXmlAttribute.Value = "SecurityPermission";
				securityPermissionNode.Attributes.Append(wssXmlAttribute);
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"version");
				wssXmlAttribute.Value = @"1";
				securityPermissionNode.Attributes.Append(wssXmlAttribute);
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"Flags");
				wssXmlAttribute.Value = @"Assertion, Execution, ControlThread, ControlPrincipal, RemotingConfiguration";
                securityPermissionNode.Attributes.Append(wssXmlAttribute);
                wssPermissionSet2Node.AppendChild(securityPermissionNode);
			}
			else
			{
				// An existing SecurityPermission must carry Flags. Each needed flag is looked up
				// as a substring and appended when absent. Example: Execution, ControlThread lacks
				// Assertion, ControlPrincipal and RemotingConfiguration and becomes Execution,
				// ControlThread, Assertion, ControlPrincipal, RemotingConfiguration, so existing
				// flags keep their order and new ones go at the end.
				string permissionFlagValue = permissionNode.Attributes["Flags"].Value;
                bool doingUpdate = false;
                if (permissionFlagValue.IndexOf(@"Assertion") == -1)
				{
                    // The comma and space are skipped only for an empty Flags string, so the first
                    // flag added to an empty value has no leading separator.
                    if (permissionFlagValue.Length > 0)
					{
                        permissionFlagValue += @", ";
                    } 
					permissionFlagValue += @"Assertion";
                    doingUpdate = true;
                }
                if (permissionFlagValue.IndexOf(@"Execution") == -1)
				{
                    if (permissionFlagValue.Length > 0)
					{
                        permissionFlagValue += @", ";
                    } 
					permissionFlagValue += @"Execution";
                    doingUpdate = true;
                }
                if (permissionFlagValue.IndexOf(@"ControlThread") == -1)
				{
                    if (permissionFlagValue.Length > 0)
					{
                        permissionFlagValue += @", ";
                    } 
					permissionFlagValue += @"ControlThread";
                    doingUpdate = true;
                }
                if (permissionFlagValue.IndexOf(@"ControlPrincipal") == -1)
				{
                    if (permissionFlagValue.Length > 0)
					{
                        permissionFlagValue += @", ";
                    } 
					permissionFlagValue += @"ControlPrincipal";
                    doingUpdate = true;
                }
                if (permissionFlagValue.IndexOf(@"RemotingConfiguration") == -1)
				{
                    if (permissionFlagValue.Length > 0)
					{
                        permissionFlagValue += @", ";
                    } 
					permissionFlagValue += @"RemotingConfiguration";
                    doingUpdate = true;
                }
                // The attribute is rewritten only when at least one flag was added.
                if (doingUpdate)
				{
                    permissionNode.Attributes["Flags"].Value = permissionFlagValue;
                }
			}
			// Adds SharePointPermission with ObjectModel True when the set has none; an existing
			// one is not changed.
			permissionNode = wssPermissionSet2Node.SelectSingleNode("IPermission[@class='SharePointPermission']");
			if(permissionNode==null)
			{
                XmlNode spPermissionNode = theXmlDocument.CreateElement(@"IPermission");
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"class");
				wssXmlAttribute.Value = "SharePointPermission";
				spPermissionNode.Attributes.Append(wssXmlAttribute);
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"version");
				wssXmlAttribute.Value = @"1";
				spPermissionNode.Attributes.Append(wssXmlAttribute);
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"ObjectModel");
				wssXmlAttribute.Value = @"True";
                spPermissionNode.Attributes.Append(wssXmlAttribute);
                wssPermissionSet2Node.AppendChild(spPermissionNode);
			}
			permissionNode = wssPermissionSet2Node.SelectSingleNode("IPermission[@class='SmtpPermission']");
			if(permissionNode==null)
			{
                XmlNode smtpPermissionNode = theXmlDocument.CreateElement(@"IPermission");
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"class");
				wssXmlAttribute.Value = "SmtpPermission";
				smtpPermissionNode.Attributes.Append(wssXmlAttribute);
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"version");
				wssXmlAttribute.Value = @"1";
				smtpPermissionNode.Attributes.Append(wssXmlAttribute);
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"Access");
				wssXmlAttribute.Value = @"Connect";
                smtpPermissionNode.Attributes.Append(wssXmlAttribute);
                wssPermissionSet2Node.AppendChild(smtpPermissionNode);
			}
			permissionNode = wssPermissionSet2Node.SelectSingleNode("IPermission[@class='SqlClientPermission']");
			if(permissionNode==null)
			{
                XmlNode sqlClientPermissionNode = theXmlDocument.CreateElement(@"IPermission");
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"class");
				wssXmlAttribute.Value = "SqlClientPermission";
				sqlClientPermissionNode.Attributes.Append(wssXmlAttribute);
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"version");
				wssXmlAttribute.Value = @"1";
				sqlClientPermissionNode.Attributes.Append(wssXmlAttribute);
				wssXmlAttribute=theXmlDocument.CreateAttribute(@"Unrestricted");
				wssXmlAttribute.Value = @"true";
                sqlClientPermissionNode.Attributes.Append(wssXmlAttribute);
                wssPermissionSet2Node.AppendChild(sqlClientPermissionNode);
			}
            // A new WebPermission allows connections only to $OriginHost$; an existing
            // WebPermission, whatever its ConnectAccess list, is not changed.
            permissionNode = wssPermissionSet2Node.SelectSingleNode("IPermission[@class='WebPermission']");
            if (permissionNode == null)
            {
                XmlNode webPermissionNode = theXmlDocument.CreateElement(@"IPermission");
                wssXmlAttribute = theXmlDocument.CreateAttribute(@"class");
                wssXmlAttribute.Value = "WebPermission";
                webPermissionNode.Attributes.Append(wssXmlAttribute);
                wssXmlAttribute = theXmlDocument.CreateAttribute(@"version");
                wssXmlAttribute.Value = @"1";
                webPermissionNode.Attributes.Append(wssXmlAttribute);

                XmlNode webPermissionConnectAccessNode = theXmlDocument.CreateElement(@"ConnectAccess");
                XmlNode webPermissionConnectAccessURINode = theXmlDocument.CreateElement(@"URI");
                wssXmlAttribute = theXmlDocument.CreateAttribute(@"uri");
                wssXmlAttribute.Value = @"$OriginHost$";
                webPermissionConnectAccessURINode.Attributes.Append(wssXmlAttribute);
                webPermissionConnectAccessNode.AppendChild(webPermissionConnectAccessURINode);
                webPermissionNode.AppendChild(webPermissionConnectAccessNode);

                wssPermissionSet2Node.AppendChild(webPermissionNode);
            }

            //add the codegroup entry so wss can use our new trust level
            XmlNode codeGroup = theXmlDocument.SelectSingleNode(@"/configuration/mscorlib/security/policy/PolicyLevel/CodeGroup");
            // Without a root CodeGroup none of the code-group entries below are added, and only
            // the permission-set edits above remain.
            if (codeGroup != null)
            {
                // The lookup requires both the ZenteVexCustomTrust set and this exact Url, so an
                // entry for ZenteVex.dll with a different Url or set does not stop a new group
                // from being appended.
                XmlNode localZenteVexDllCondition = codeGroup.SelectSingleNode(@"CodeGroup[@PermissionSetName='ZenteVexCustomTrust']/IMembershipCondition[@Url='$AppDirUrl$/bin/ZenteVex.dll']");
                if (localZenteVexDllCondition == null)
                {
                    XmlNode zenteVexNcgrNode = theXmlDocument.CreateElement(@"CodeGroup");
                    XmlAttribute zenteVexNcgrAttrib = theXmlDocument.CreateAttribute(@"class");
                    zenteVexNcgrAttrib.Value = @"UnionCodeGroup";
                    zenteVexNcgrNode.Attributes.Append(zenteVexNcgrAttrib);
                    zenteVexNcgrAttrib = theXmlDocument.CreateAttribute(@"version");
                    zenteVexNcgrAttrib.Value = @"1";
                    zenteVexNcgrNode.Attributes.Append(zenteVexNcgrAttrib);
                    zenteVexNcgrAttrib = theXmlDocument.CreateAttribute(@"PermissionSetName");
                    zenteVexNcgrAttrib.Value = @"ZenteVexCustomTrust";
                    zenteVexNcgrNode.Attributes.Append(zenteVexNcgrAttrib);
                    XmlNode zenteVexImcrNode = theXmlDocument.CreateElement(@"IMembershipCondition");
                    XmlAttribute zenteVexImcrAttribClass = theXmlDocument.CreateAttribute(@"class");
                    zenteVexImcrAttribClass.Value = @"UrlMembershipCondition";
                    zenteVexImcrNode.Attributes.Append(zenteVexImcrAttribClass);
                    XmlAttribute zenteVexImcrAttribVersion = theXmlDocument.CreateAttribute(@"version");
                    zenteVexImcrAttribVersion.Value = @"1";
                    zenteVexImcrNode.Attributes.Append(zenteVexImcrAttribVersion);
                    XmlAttribute zenteVexImcrAttribUrl = theXmlDocument.CreateAttribute(@"Url");
                    zenteVexImcrAttribUrl.Value = @"$AppDirUrl$/bin/ZenteVex.dll";
                    zenteVexImcrNode.Attributes.Append(zenteVexImcrAttribUrl);
                    zenteVexNcgrNode.AppendChild(zenteVexImcrNode);
                    codeGroup.AppendChild(zenteVexNcgrNode);
                }

                string tempDir = Path.Combine(this.zenteVexRoot, "temp");
                tempDir += @"\*";
                tempDir = @"file://" + tempDir;
                tempDir = tempDir.Replace("\\", "/");
                XmlNode fileCodeGroup = codeGroup.SelectSingleNode(@"CodeGroup[@PermissionSetName='FullTrust']/IMembershipCondition[@Url='" + tempDir + "']");
                if (fileCodeGroup == null)
                {
                    XmlNode fileNode = theXmlDocument.CreateElement(@"CodeGroup");
                    XmlAttribute fileAttrib = theXmlDocument.CreateAttribute(@"class");
                    fileAttrib.Value = @"UnionCodeGroup";
                    fileNode.Attributes.Append(fileAttrib);
                    fileAttrib = theXmlDocument.CreateAttribute(@"version");
                    fileAttrib.Value = @"1";
                    fileNode.Attributes.Append(fileAttrib);
                    fileAttrib = theXmlDocument.CreateAttribute(@"PermissionSetName");
                    fileAttrib.Value = @"FullTrust";
                    fileNode.Attributes.Append(fileAttrib);
                    XmlNode fileMembershipNode = theXmlDocument.CreateElement(@"IMembershipCondition");
                    XmlAttribute fileMembershipAttribClass = theXmlDocument.CreateAttribute(@"class");
                    fileMembershipAttribClass.Value = @"UrlMembershipCondition";
                    fileMembershipNode.Attributes.Append(fileMembershipAttribClass);
                    XmlAttribute fileMembershipAttribVersion = theXmlDocument.CreateAttribute(@"version");
                    fileMembershipAttribVersion.Value = @"1";
                    fileMembershipNode.Attributes.Append(fileMembershipAttribVersion);
                    XmlAttribute fileMembershipAttribUrl = theXmlDocument.CreateAttribute(@"Url");
                    fileMembershipAttribUrl.Value = tempDir;
                    fileMembershipNode.Attributes.Append(fileMembershipAttribUrl);
                    fileNode.AppendChild(fileMembershipNode);
                    XmlNode bindirCodeGroup = codeGroup.SelectSingleNode(@"CodeGroup/IMembershipCondition[@Url='$AppDirUrl$/_app_bin/*']");
                    if (bindirCodeGroup != null)
                    {
                        bindirCodeGroup = bindirCodeGroup.ParentNode;
                        codeGroup.InsertAfter(fileNode, bindirCodeGroup);
                    }
                    else
                    {
                        codeGroup.InsertAfter(fileNode, codeGroup.FirstChild);
                    }
                }

                tempDir = Path.Combine(this.zenteVexRoot, "plugin");
                tempDir += @"\*";
                tempDir = @"file://" + tempDir;
                tempDir = tempDir.Replace("\\", "/");
                fileCodeGroup = codeGroup.SelectSingleNode(@"CodeGroup[@PermissionSetName='FullTrust']/IMembershipCondition[@Url='" + tempDir + "']");
                if (fileCodeGroup == null)
                {
                    XmlNode fileNode = theXmlDocument.CreateElement(@"CodeGroup");
                    XmlAttribute fileAttrib = theXmlDocument.CreateAttribute(@"class");
                    fileAttrib.Value = @"UnionCodeGroup";
                    fileNode.Attributes.Append(fileAttrib);
                    fileAttrib = theXmlDocument.CreateAttribute(@"version");
                    fileAttrib.Value = @"1";
                    fileNode.Attributes.Append(fileAttrib);
                    fileAttrib = theXmlDocument.CreateAttribute(@"PermissionSetName");
                    fileAttrib.Value = @"FullTrust";
                    fileNode.Attributes.Append(fileAttrib);
                    XmlNode fileMembershipNode = theXmlDocument.CreateElement(@"IMembershipCondition");
                    XmlAttribute fileMembershipAttribClass = theXmlDocument.CreateAttribute(@"class");
                    fileMembershipAttribClass.Value = @"UrlMembershipCondition";
                    fileMembershipNode.Attributes.Append(fileMembershipAttribClass);
                    XmlAttribute fileMembershipAttribVersion = theXmlDocument.CreateAttribute(@"version");
                    fileMembershipAttribVersion.Value = @"1";
                    fileMembershipNode.Attributes.Append(fileMembershipAttribVersion);
                    XmlAttribute fileMembershipAttribUrl = theXmlDocument.CreateAttribute(@"Url");
                    fileMembershipAttribUrl.Value = tempDir;
                    fileMembershipNode.Attributes.Append(fileMembershipAttribUrl);
                    fileNode.AppendChild(fileMembershipNode);
                    XmlNode bindirCodeGroup = codeGroup.SelectSingleNode(@"CodeGroup/IMembershipCondition[@Url='$AppDirUrl$/_app_bin/*']");
                    if (bindirCodeGroup != null)
                    {
                        bindirCodeGroup = bindirCodeGroup.ParentNode;
                        codeGroup.InsertAfter(fileNode, bindirCodeGroup);
                    }
                    else
                    {
                        codeGroup.InsertAfter(fileNode, codeGroup.FirstChild);
                    }
                }

                // The match uses both the permission set and the Name, so a My_Computer_Zone group
                // granting another set does not block this one. The new group grants
                // ZenteVexCustomTrust to code in the MyComputer zone and is appended last.
                XmlNode myComputerCondition = codeGroup.SelectSingleNode(@"CodeGroup[@PermissionSetName='ZenteVexCustomTrust' and @Name='My_Computer_Zone']");
                if (myComputerCondition == null)
                {
                    XmlNode zenteVexNcgrNode = theXmlDocument.CreateElement(@"CodeGroup");
                    XmlAttribute zenteVexNcgrAttrib = theXmlDocument.CreateAttribute(@"class");
                    zenteVexNcgrAttrib.Value = @"UnionCodeGroup";
                    zenteVexNcgrNode.Attributes.Append(zenteVexNcgrAttrib);
                    zenteVexNcgrAttrib = theXmlDocument.CreateAttribute(@"version");
                    zenteVexNcgrAttrib.Value = @"1";
                    zenteVexNcgrNode.Attributes.Append(zenteVexNcgrAttrib);
                    zenteVexNcgrAttrib = theXmlDocument.CreateAttribute(@"PermissionSetName");
                    zenteVexNcgrAttrib.Value = @"ZenteVexCustomTrust";
                    zenteVexNcgrNode.Attributes.Append(zenteVexNcgrAttrib);
                    zenteVexNcgrAttrib = theXmlDocument.CreateAttribute(@"Name");
                    zenteVexNcgrAttrib.Value = @"My_Computer_Zone";
                    zenteVexNcgrNode.Attributes.Append(zenteVexNcgrAttrib);
                    zenteVexNcgrAttrib = theXmlDocument.CreateAttribute(@"Description");
                    zenteVexNcgrAttrib.Value = @"Code group grants ZenteVex trust to code originating on the local computer";
                    zenteVexNcgrNode.Attributes.Append(zenteVexNcgrAttrib);

                    XmlNode zenteVexImcrNode = theXmlDocument.CreateElement(@"IMembershipCondition");
                    XmlAttribute zenteVexImcrAttribClass = theXmlDocument.CreateAttribute(@"class");
                    zenteVexImcrAttribClass.Value = @"ZoneMembershipCondition";
                    zenteVexImcrNode.Attributes.Append(zenteVexImcrAttribClass);
                    XmlAttribute zenteVexImcrAttribVersion = theXmlDocument.CreateAttribute(@"version");
                    zenteVexImcrAttribVersion.Value = @"1";
                    zenteVexImcrNode.Attributes.Append(zenteVexImcrAttribVersion);
                    XmlAttribute zenteVexImcrAttribZone = theXmlDocument.CreateAttribute(@"Zone");
                    zenteVexImcrAttribZone.Value = @"MyComputer";
                    zenteVexImcrNode.Attributes.Append(zenteVexImcrAttribZone);
                    zenteVexNcgrNode.AppendChild(zenteVexImcrNode);
                    codeGroup.AppendChild(zenteVexNcgrNode);
                }
                XmlNode sharePointRedirectorCodeGroup = codeGroup.SelectSingleNode(@"CodeGroup/IMembershipCondition[@Url='$AppDirUrl$/*']");
                if (sharePointRedirectorCodeGroup != null)
                {
                    sharePointRedirectorCodeGroup = sharePointRedirectorCodeGroup.ParentNode;
                    if (sharePointRedirectorCodeGroup.Attributes["PermissionSetName"].Value != @"FullTrust")
                    {
                        sharePointRedirectorCodeGroup.Attributes["PermissionSetName"].Value = @"FullTrust";
                    }
                }
            }

        }
		/// <summary>
		/// Appends a SecurityClass with the given Name and Description unless one with that Name
		/// exists; an existing entry's Description is never updated.
		/// </summary>
		private void AddSecurityClass(XmlDocument theXmlDocument,XmlNode theXmlNode,string theName,string theDescription)
		{
			XmlNode node=theXmlNode.SelectSingleNode(@"SecurityClass[@Name='" + theName + "']");
			if(node==null)
			{
                XmlNode securityClassNode=theXmlDocument.CreateElement(@"SecurityClass");
                XmlAttribute securityClassAttrib=theXmlDocument.CreateAttribute(@"Name");
				securityClassAttrib.Value = theName;
				securityClassNode.Attributes.Append(securityClassAttrib);
				securityClassAttrib=theXmlDocument.CreateAttribute(@"Description");
				securityClassAttrib.Value = theDescription;
				securityClassNode.Attributes.Append(securityClassAttrib);
                theXmlNode.AppendChild(securityClassNode);
			}
		}
		/// <summary>
		/// Appends a new SafeControl for the ZenteVex assembly at theVersion with TypeName *, Safe
		/// True and SafeAgainstScript True, without looking for duplicates, which AddSafeControls
		/// does before calling it. versionWarning only adds the SafeAgainstScript note to the log
		/// line.
		/// </summary>
		private void AddSafeControlSection(TextWriter theLog,XmlDocument theXmlDocument, XmlNode theSafeControlsNode, string theNamespace,string theVersion)
		{
			string versionWarning="";
			XmlNode newNode=null;
			newNode=theXmlDocument.CreateElement(@"SafeControl");
			XmlAttribute nodeAttribute=theXmlDocument.CreateAttribute(@"Assembly");
			nodeAttribute.Value = @"ZenteVex, Version=" + theVersion + @", Culture=neutral, PublicKeyToken=404db1d4cac98e68";
			newNode.Attributes.Append(nodeAttribute);
			nodeAttribute=theXmlDocument.CreateAttribute(@"Namespace");
			nodeAttribute.Value = theNamespace;
			newNode.Attributes.Append(nodeAttribute);
			nodeAttribute=theXmlDocument.CreateAttribute(@"TypeName");
			nodeAttribute.Value = @"*";
			newNode.Attributes.Append(nodeAttribute);
			nodeAttribute=theXmlDocument.CreateAttribute(@"Safe");
			nodeAttribute.Value = @"True";
			newNode.Attributes.Append(nodeAttribute);
			versionWarning=" SafeAgainstScript=true";
			nodeAttribute=theXmlDocument.CreateAttribute(@"SafeAgainstScript");
			nodeAttribute.Value = @"True";
			newNode.Attributes.Append(nodeAttribute);
			theSafeControlsNode.AppendChild(newNode);
			theLog.WriteLine(@"Added SafeControl entry: " + theNamespace + @" " + theVersion + versionWarning);
		}
		private bool AddSafeControls(TextWriter theLog,XmlDocument theXmlDocument,XmlNode theSafeControlsNode,string theNamespace)
		{
			bool returnValue=false;
			// The query starts from the document root rather than theSafeControlsNode and filters
			// on Namespace alone. An entry from another assembly with the same Namespace is
			// therefore also counted and also receives SafeAgainstScript.
			XmlNodeList safeControlNodeList=theXmlDocument.SelectNodes(@"/configuration/SharePoint/SafeControls/SafeControl[@Namespace='" + theNamespace + @"']");
            bool safeVersion30NotFound = true;
            bool safeVersion40NotFound = true;
            bool safeVersion50NotFound = true;
            if (safeControlNodeList != null && safeControlNodeList.Count > 0)
            {
                theLog.WriteLine("SafeControl " + theNamespace +  " loaded (" + safeControlNodeList.Count + ")");
				for (int index=0;index<safeControlNodeList.Count;index++)
				{
					XmlNode childNode=safeControlNodeList[index];
					if (childNode != null && childNode.Attributes != null && childNode.Attributes["Assembly"] != null && childNode.Attributes["Assembly"].Value!=null)
					{
						string assemblyValue = childNode.Attributes["Assembly"].Value;
						theLog.WriteLine("SafeControl Version: " + assemblyValue);
                        if (assemblyValue.IndexOf("3.0.0.0") != -1)
                        {
                            safeVersion30NotFound = false;
                        }
                        else if (assemblyValue.IndexOf("4.0.0.0") != -1)
                        {
                            safeVersion40NotFound = false;
                        }
                        else if (assemblyValue.IndexOf("5.0.0.0") != -1)
                        {
                            safeVersion50NotFound = false;
                        }
						// Both branches end with SafeAgainstScript set to True; they differ only
						// in whether the attribute had to be created, and in the log text.
						if (childNode.Attributes["SafeAgainstScript"]==null)
						{
							XmlAttribute newAttribute=theXmlDocument.CreateAttribute(@"SafeAgainstScript");
							newAttribute.Value = "True";
							childNode.Attributes.Append(newAttribute);
							theLog.WriteLine("Added SafeAgainstScript=True: " + theNamespace +  " " + assemblyValue);
						}
						else
						{
							XmlAttribute newAttribute=childNode.Attributes["SafeAgainstScript"];
							newAttribute.Value = "True";
							theLog.WriteLine("Set SafeAgainstScript=True: " + theNamespace +  " " + assemblyValue);
						}
					}
				}
			}
			else
            {
                theLog.WriteLine("SafeControl " + theNamespace + " not found");
            }
            // Missing versions are appended at the end of theSafeControlsNode, after any existing
            // entries for the namespace.
            if (safeVersion30NotFound)
            {
                AddSafeControlSection(theLog, theXmlDocument, theSafeControlsNode, theNamespace, "3.0.0.0");
            }
            if (safeVersion40NotFound)
            {
                AddSafeControlSection(theLog, theXmlDocument, theSafeControlsNode, theNamespace, "4.0.0.0");
            }
            if (safeVersion50NotFound)
            {
                AddSafeControlSection(theLog, theXmlDocument, theSafeControlsNode, theNamespace, "5.0.0.0");
            }
			return returnValue;
		}

        /// <summary>
        /// Adds a dependentAssembly with an assemblyIdentity and a bindingRedirect for theName,
        /// unless a redirect with exactly theOldVersion and theNewVersion already follows an
        /// assemblyIdentity of that name. It returns true whenever no such redirect was found.
        /// </summary>
        private bool EnsureBindingRedirect(TextWriter theLog, XmlDocument theXmlDocument, string theName, string thePublicKeyToken, string theOldVersion, string theNewVersion)
        {
            bool returnValue=false;
            //First try and match the docment with a namespace manager
            XmlNode bindingAssemblyNode = null;
            XmlNode assemblyNode = null;
            // assemblyBinding and its children are in the urn:schemas-microsoft-com:asm.v1
            // namespace and can only be matched through a prefix bound in a namespace manager; tns
            // exists only here and need not appear in the file.
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(theXmlDocument.NameTable);
            nsmgr.AddNamespace("tns", "urn:schemas-microsoft-com:asm.v1");
            XmlNodeList bindingAssemblyNodeList = theXmlDocument.SelectNodes(@"/configuration/runtime/tns:assemblyBinding/tns:dependentAssembly/tns:assemblyIdentity[@name='" + theName + "']", nsmgr);
            bool safeVersionNotFound=true;
            if (bindingAssemblyNodeList!=null)
            {
				for (int index=0;index<bindingAssemblyNodeList.Count;index++)
				{
					bindingAssemblyNode=bindingAssemblyNodeList[index];
					// Only the node directly after the assemblyIdentity is checked, and the
					// versions are compared as whole strings. publicKeyToken and culture are not
					// compared.
					bindingAssemblyNode=bindingAssemblyNode.NextSibling;
					if (bindingAssemblyNode.Name=="bindingRedirect" && bindingAssemblyNode.Attributes!=null && bindingAssemblyNode.Attributes["oldVersion"]!=null && bindingAssemblyNode.Attributes["oldVersion"].Value==theOldVersion && bindingAssemblyNode.Attributes["newVersion"]!=null && bindingAssemblyNode.Attributes["newVersion"].Value==theNewVersion)
						safeVersionNotFound=false;
				}
			}
			if (safeVersionNotFound)
			{
				theLog.WriteLine("About to add '" + theName + "' entry.");
				returnValue=true;
				// The new entry goes into the first assemblyBinding found; if there is none,
				// nothing is created, although returnValue is already true.
				bindingAssemblyNode = theXmlDocument.SelectSingleNode(@"/configuration/runtime/tns:assemblyBinding", nsmgr);
				if(bindingAssemblyNode!=null)
				{
					theLog.WriteLine("About to create entries.");
					// These elements are created with no namespace, so when they are written under
					// the asm.v1 parent they carry xmlns="". Install removes that text before
					// saving so that, when the file is read again, they inherit the parent's
					// namespace.
					assemblyNode=theXmlDocument.CreateElement(@"dependentAssembly");
					XmlNode identityNode=theXmlDocument.CreateElement(@"assemblyIdentity");
					XmlAttribute identityAttribute=theXmlDocument.CreateAttribute(@"name");
					identityAttribute.Value = theName;
					identityNode.Attributes.Append(identityAttribute);
					identityAttribute=theXmlDocument.CreateAttribute(@"publicKeyToken");
					identityAttribute.Value = thePublicKeyToken;
					identityNode.Attributes.Append(identityAttribute);
					identityAttribute=theXmlDocument.CreateAttribute(@"culture");
					identityAttribute.Value = "neutral";
					identityNode.Attributes.Append(identityAttribute);
					assemblyNode.AppendChild(identityNode);
					XmlNode redirectionNode=theXmlDocument.CreateElement(@"bindingRedirect");
					identityAttribute=theXmlDocument.CreateAttribute(@"oldVersion");
					identityAttribute.Value = theOldVersion;
					redirectionNode.Attributes.Append(identityAttribute);
					identityAttribute=theXmlDocument.CreateAttribute(@"newVersion");
					identityAttribute.Value = theNewVersion;
					redirectionNode.Attributes.Append(identityAttribute);
					assemblyNode.AppendChild(redirectionNode);
					bindingAssemblyNode.AppendChild(assemblyNode);
				}
			}
			return returnValue;
        }
		/// <summary>
		/// Installs ZenteVex.
		/// </summary>
		/// <param name="theLog">TextWriter to write operation log</param>
		public void Install(TextWriter theLog)
		{
            //new installation, new backup file name
            //Note: We aren't using the return value because it might not have what we want anymore
            if (!this.dryRun)
            {
                // Only the backup and the final web.config write check dryRun; the trust step
                // below still rewrites wss_zentevex.config whenever its conditions hold.
                this.backupFilename = InstallationUtility.BackupFile(this.filename);
            }

			// The file is opened with shared read access and closed right after loading, so no
			// handle is held when the same path is later deleted and recreated. A missing file
			// makes the constructor throw; Install has no catch, so the exception reaches the
			// caller with web.config unchanged.
			FileStream fileStream=new FileStream(this.filename,FileMode.Open,FileAccess.Read,FileShare.Read);

			XmlDocument doc = new XmlDocument();
			doc.Load(fileStream);
			fileStream.Close();

			XmlNode node=null;

			//add safe controls
			XmlNode safeControlsNode=doc.SelectSingleNode(@"/configuration/SharePoint/SafeControls");
			if(safeControlsNode!=null)
			{
				theLog.WriteLine("About to edit SafeControls.");
				// Each namespace gets its own pass; because the field starts true and is ORed with
				// each result, it stays true after these calls.
				this.safeControlAdded=AddSafeControls(theLog,doc,safeControlsNode,@"ZenteVex.SharePoint.WebPart") || this.safeControlAdded;
				this.safeControlAdded=AddSafeControls(theLog,doc,safeControlsNode,@"ZenteVex.SharePoint.Control") || this.safeControlAdded;
				this.safeControlAdded=AddSafeControls(theLog,doc,safeControlsNode,@"ZenteVex.SharePoint.Page") || this.safeControlAdded;
			}
			else
			{
				theLog.WriteLine("No SafeControls section found.");
			}

			//add security policy reference
			if(!this.manualPolicy)
			{
				theLog.WriteLine("About to edit securityPolicy.");
				// Nothing is added if system.web has no securityPolicy element, and
				// securityPolicyAdded then stays false.
				XmlNode securityPolicyNode = doc.SelectSingleNode(@"/configuration/system.web/securityPolicy");
				if (securityPolicyNode != null)
				{
					// The match uses the name alone, so an existing WSS_ZenteVex entry keeps its
					// policyFile and securityPolicyAdded stays false. Uninstall then does not
					// remove that entry.
					XmlNode wssTrustLevelNode = doc.SelectSingleNode(@"/configuration/system.web/securityPolicy/trustLevel[@name='WSS_ZenteVex']");
					if (wssTrustLevelNode == null)
					{
						node = doc.CreateElement(@"trustLevel");
						XmlAttribute securityAttribute = doc.CreateAttribute(@"name");
						securityAttribute.Value = @"WSS_ZenteVex";
						node.Attributes.Append(securityAttribute);
						securityAttribute = doc.CreateAttribute(@"policyFile");
						// This path must name the file that the trust step writes under
						// webServerExtensionsPath; Windows file paths ignore case, so config and
						// CONFIG refer to the same folder.
						securityAttribute.Value = this.webServerExtensionsPath + @"\config\wss_zentevex.config";
						node.Attributes.Append(securityAttribute);
						securityPolicyNode.AppendChild(node);
						this.securityPolicyAdded = true;
                    }
				}
			}
			else
			{
				theLog.WriteLine("Not editing securityPolicy because ManualPolicy is set.");
			}


			//add ZenteVex error module
			string xpath = @"/configuration/system.webServer/modules";
			theLog.WriteLine("About to add the error module.");
            // The BelraTor module is kept as the first add under system.webServer/modules. If it
            // is present but not first, it is removed and re-added at the front. If it is absent
            // on a fresh install, or the installed version had no error handler, it is added.
            // Otherwise it stays absent.
            XmlNode moduleNode = doc.SelectSingleNode(xpath + @"/add[@name='BelraTor']");
            string newModuleValue = "BelraTor.ObdaRix,BelraTor,Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68";
            bool shouldAdd = false;
            if (moduleNode != null)
            {
                //check if it is first node else re-add it
                XmlNode secondNode = doc.SelectSingleNode(xpath + @"/add");
                // SelectSingleNode returns the first add in document order, so this reference
                // comparison tells whether BelraTor already leads the list.
                if (moduleNode != secondNode)
                {
                    theLog.WriteLine("Node is not the first node. Going to remove it.");
                    //remove it
                    moduleNode.ParentNode.RemoveChild(moduleNode);
                    theLog.WriteLine("Removed node.Will add again at first place.");
                    //adding again not possible because attributes will be removed. So populating the flag and creating node again in below block.
                    shouldAdd = true;
                }
            }
            else if (!this.alreadyInstalled || !this.doesCurrentVersionHaveErrorhandler)
            {
                theLog.WriteLine("Fresh installation or previous version did not have error handler. So node will be added.");
                shouldAdd = true;
            }
            else
            {
                theLog.WriteLine("User manually deleted it. So won't add again.");
            }
            // The new add is inserted before the first existing add. If system.webServer/modules
            // is missing, nothing is inserted and errorModuleAdded stays false.
            if (shouldAdd == true)
            {
                node = doc.CreateElement(@"add");
                XmlAttribute moduleAttrib = doc.CreateAttribute(@"name");
                moduleAttrib.Value = "BelraTor";
                node.Attributes.Append(moduleAttrib);
                moduleAttrib = doc.CreateAttribute(@"type");
                moduleAttrib.Value = newModuleValue;
                node.Attributes.Append(moduleAttrib);
                moduleNode = doc.SelectSingleNode(xpath);
                if (moduleNode != null)
                {
                    XmlNode firstNode = doc.SelectSingleNode(xpath + @"/add");
                    if (firstNode != null)
                    {
                        moduleNode.InsertBefore(node, firstNode);
                    }
                    else
                    {
                        //probably there were no modules in the tree
                        moduleNode.AppendChild(node);
                    }
                    theLog.WriteLine(@"Created entry.");
                    this.errorModuleAdded = true;
                }
            }
            else
            {
                //in case of upgrade , we have to remove old entry and add new one
                //so updating version
                XmlNode higherNode = doc.SelectSingleNode(xpath + @"/add[@name='BelraTor']");
                // Reached when BelraTor was already first or was deliberately left out. In the
                // first case only its type changes to the version 5 string; in the second,
                // higherNode is null and nothing happens. errorModuleAdded stays false on this
                // path, so Uninstall keeps a module it did not add.
                if (higherNode != null)
                {
                    XmlAttribute moduleAttrib = higherNode.Attributes["type"];
                    if (moduleAttrib != null)
                    {
                        moduleAttrib.Value = newModuleValue;
                    }
                }
            }

            //add ZenteVex session module
            theLog.WriteLine("About to add the session module.");
            // The Session module is looked up only in system.web/httpModules; when that section is
            // missing nothing is added and sessionModuleAdded stays false.
            XmlNode sessionNode = doc.SelectSingleNode(@"/configuration/system.web/httpModules/add[@name='Session']");
            if (sessionNode == null)
            {
                node = doc.CreateElement(@"add");
                XmlAttribute sessionAttribute = doc.CreateAttribute(@"name");
                sessionAttribute.Value = @"Session";
                node.Attributes.Append(sessionAttribute);
                sessionAttribute = doc.CreateAttribute(@"type");
                sessionAttribute.Value = @"System.Web.SessionState.SessionStateModule";
                node.Attributes.Append(sessionAttribute);
                sessionNode = doc.SelectSingleNode(@"/configuration/system.web/httpModules");
                if (sessionNode != null)
                {
                    sessionNode.AppendChild(node);
                    this.sessionModuleAdded = true;
                }
            }

            //make sure appSettings section is present
            theLog.WriteLine("About to add the appSettings section.");
            XmlNode appSettingNode = doc.SelectSingleNode(@"/configuration/appSettings");
            if (appSettingNode == null)
            {
                // A missing appSettings is created and appended at the end of configuration so
                // that the trace key below has a parent; it is not removed again by Uninstall.
                appSettingNode = doc.CreateElement(@"appSettings");
                XmlNode configNode = doc.SelectSingleNode(@"/configuration");
                if (configNode != null)
                {
                    configNode.AppendChild(appSettingNode);
                }
            }

            theLog.WriteLine("About to add the trace level.");
            XmlNode appSettingsTraceNode = doc.SelectSingleNode(@"/configuration/appSettings/add[@key='SVTraceLevel']");
            // Install always leaves SVTraceLevel at 0. Only a newly created key sets
            // traceLevelAdded, so Uninstall keeps a key that existed before even if its value was
            // reset here.
            if (appSettingsTraceNode == null && appSettingNode != null)
            {
                appSettingsTraceNode = doc.CreateElement(@"add");
                XmlAttribute appSettingsTraceAttribute = doc.CreateAttribute(@"key");
                appSettingsTraceAttribute.Value = @"SVTraceLevel";
                appSettingsTraceNode.Attributes.Append(appSettingsTraceAttribute);
                appSettingsTraceAttribute = doc.CreateAttribute(@"value");
                appSettingsTraceAttribute.Value = @"0";
                appSettingsTraceNode.Attributes.Append(appSettingsTraceAttribute);
                appSettingNode.AppendChild(appSettingsTraceNode);
                this.traceLevelAdded = true;
            }
            else if (appSettingsTraceNode != null)
            {
                XmlAttribute traceLevelAttribute = appSettingsTraceNode.Attributes["value"];
                if (traceLevelAttribute != null)
                {
                    string traceLevelValue = traceLevelAttribute.Value;
                    // An empty value, or any value other than 0 such as 3, is reset to 0.
                    if (string.IsNullOrEmpty(traceLevelValue) || !traceLevelValue.Equals(@"0", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        theLog.WriteLine("Trace level was already there but with a different value. Setting it to 0 again.");
                        traceLevelAttribute.Value = @"0";
                    }
                    else
                    {
                        theLog.WriteLine("Trace Level was already 0.");
                    }
                }
            }

            //Make sure Session is enabled
            theLog.WriteLine("About to modify enableSessionState.");
            XmlNode pagesNode = doc.SelectSingleNode(@"/configuration/system.web/pages");
            if (pagesNode != null)
            {
                // The pages element must carry enableSessionState, otherwise this Value access
                // throws. The old value is stored before being forced to true so Uninstall can
                // restore it.
                this.oldEnableSessionStateValue = pagesNode.Attributes["enableSessionState"].Value;
                pagesNode.Attributes["enableSessionState"].Value = @"true";
            }

            //Disable debug compilation
            theLog.WriteLine("About to modify compilation.");
            XmlNode compNode = doc.SelectSingleNode(@"/configuration/system.web/compilation");
            if (compNode != null)
            {
                // The whole element is saved as text before any change, so Uninstall's restore
                // also drops the assemblies entry added below.
                this.oldCompilationNode = InstallationUtility.GetString(compNode);
                // Removing and recreating the attribute sets debug to false whether or not it
                // existed before; RemoveNamedItem returns null without error when there is nothing
                // to remove.
                compNode.Attributes.RemoveNamedItem(@"debug");
                XmlAttribute modifiedAttrib = doc.CreateAttribute(@"debug");
                modifiedAttrib.Value = @"false";
                compNode.Attributes.Append(modifiedAttrib);
                bool assemblyFound = false;
                XmlNodeList assemblies = compNode.SelectNodes(@"assemblies/add");
                if (assemblies != null)
                {
                    foreach (XmlNode childNode in assemblies)
                    {
                        XmlAttribute assemblyAttrib = childNode.Attributes[@"assembly"];
                        modifiedAttrib = assemblyAttrib;
                        // Only an exact match of the version 5 string counts; an add for an older
                        // ZenteVex version leaves assemblyFound false, so the version 5 entry is
                        // added next to it.
                        if (assemblyAttrib != null && modifiedAttrib.Value == @"ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68")
                        {
                            assemblyFound = true;
                        }
                    }
                }
                if (!assemblyFound)
                {
                    // An assemblies element is created under compilation when none exists, so the
                    // add always has a parent.
                    XmlNode assemblyNode = compNode.SelectSingleNode(@"assemblies");
                    if (assemblyNode == null)
                    {
                        assemblyNode = doc.CreateElement(@"assemblies");
                        compNode.AppendChild(assemblyNode);
                    }
                    XmlNode addAssembly = doc.CreateElement(@"add");
                    modifiedAttrib = doc.CreateAttribute(@"assembly");
                    modifiedAttrib.Value = @"ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68";
                    addAssembly.Attributes.Append(modifiedAttrib);
                    assemblyNode.AppendChild(addAssembly);
                }
            }

            if (!manualPolicy)
            {
                //Disable trust level
                theLog.WriteLine("About to modify trust.");
                XmlNode trustNode = doc.SelectSingleNode(@"/configuration/system.web/trust");
                if (trustNode != null)
                {
                    // A trust element without a level attribute is treated as an empty level,
                    // which is neither Full nor WSS_ZenteVex, so it goes through the policy
                    // update.
                    string trustLevelValue = trustNode.Attributes["level"] != null ? trustNode.Attributes["level"].Value : "";
                    // The comparison ignores case. Full trust and a level that is already
                    // WSS_ZenteVex are left alone, so a second install does not overwrite the
                    // policy or oldTrustNode.
                    if (trustLevelValue.ToLower() != @"full" && trustLevelValue.ToLower() != @"wss_zentevex")
                    {
                        // The current level's policy file is copied to wss_zentevex.config as the
                        // base that the custom permissions are merged into. If the level is not
                        // found, the load below reads whatever wss_zentevex.config is already
                        // there and throws if it is missing.
                        XmlNode trustLevelNode = doc.SelectSingleNode(@"/configuration/system.web/securityPolicy/trustLevel[@name='" + trustLevelValue + @"']");
                        if (trustLevelNode != null)
                        {
                            // The trustLevel must carry policyFile. The value is passed to
                            // StreamReader as it is, so a relative path resolves against the
                            // process's current directory, and a missing file throws out of
                            // Install.
                            string trustLevelPolicyFile = trustLevelNode.Attributes["policyFile"].Value;
                            string trustLevelContents = null;
                            using (StreamReader policyFileStream = new StreamReader(trustLevelPolicyFile))
                            {
                                trustLevelContents = policyFileStream.ReadToEnd();
                            }
                            if (trustLevelContents != null)
                            {
                                if (File.Exists(this.webServerExtensionsPath + "\\CONFIG\\wss_zentevex.config"))
                                {
                                    File.Delete(this.webServerExtensionsPath + "\\CONFIG\\wss_zentevex.config");
                                }
                                using (StreamWriter zenteVexTrustLevelFileStream = new StreamWriter(this.webServerExtensionsPath + "\\CONFIG\\wss_zentevex.config"))
                                {
                                    zenteVexTrustLevelFileStream.Write(trustLevelContents);
                                }
                            }
                        }
                        // The base policy is loaded from disk, extended by AddZenteVexPolicies,
                        // written out as indented XML text, and then stored in place of the old
                        // file.
                        XmlDocument wssXmlDocument = new XmlDocument();
                        wssXmlDocument.Load(this.webServerExtensionsPath + "\\CONFIG\\wss_zentevex.config");
                        AddZenteVexPolicies(wssXmlDocument);
                        StringWriter wssStringWriter = new StringWriter();
                        XmlTextWriter wssXmlTextWriter = new XmlTextWriter(wssStringWriter);
                        wssXmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                        wssXmlDocument.WriteTo(wssXmlTextWriter);
                        wssXmlTextWriter.Close();
                        string wssXml = wssStringWriter.ToString();
                        if (File.Exists(this.webServerExtensionsPath + "\\CONFIG\\wss_zentevex.config"))
                        {
                            File.Delete(this.webServerExtensionsPath + "\\CONFIG\\wss_zentevex.config");
                        }
                        using (StreamWriter zenteVexTrustLevelFileStream = new StreamWriter(this.webServerExtensionsPath + "\\CONFIG\\wss_zentevex.config"))
                        {
                            zenteVexTrustLevelFileStream.Write(wssXml);
                        }
                        // oldTrustNode is captured only after the policy file has been written, so
                        // it is set only when the policy update completed; the level attribute is
                        // then recreated with WSS_ZenteVex.
                        this.oldTrustNode = InstallationUtility.GetString(trustNode);
                        trustNode.Attributes.RemoveNamedItem(@"level");
                        XmlAttribute customAttrib = doc.CreateAttribute(@"level");
                        customAttrib.Value = @"WSS_ZenteVex";
                        trustNode.Attributes.Append(customAttrib);
                    }
                }
            }
            else
            {
                theLog.WriteLine("Skipping the modify trust because ManualPolicy is set.");
            }

            //Disable callstack
            theLog.WriteLine("About to modify debugging items.");
			node=doc.SelectSingleNode(@"/configuration/SharePoint/SafeMode");
			if(node!=null)
			{
				// SafeMode must carry CallStack, otherwise this throws. The old value is kept for
				// Uninstall and CallStack is set to false.
				this.oldCallStackValue=node.Attributes["CallStack"].Value.ToString();
				node.Attributes.RemoveNamedItem(@"CallStack");
				XmlAttribute modifiedAttrib=doc.CreateAttribute(@"CallStack");
				modifiedAttrib.Value=@"false";
				node.Attributes.Append(modifiedAttrib);
			}

			//Disable custom errors
			node=doc.SelectSingleNode(@"/configuration/system.web/customErrors");
			if(node!=null)
			{
				// customErrors must carry mode. The old value is kept for Uninstall and mode is
				// set to On.
				this.oldCustomErrorsValue=node.Attributes["mode"].Value.ToString();
				node.Attributes.RemoveNamedItem(@"mode");
				XmlAttribute modifiedAttrib=doc.CreateAttribute(@"mode");
				modifiedAttrib.Value=@"On";
				node.Attributes.Append(modifiedAttrib);
			}

            theLog.WriteLine("About to modify assembly bindings.");

            this.zenteVexRedirectAdded = EnsureBindingRedirect(theLog, doc, @"ZenteVex", @"404db1d4cac98e68", @"3.0.0.0-4.0.0.0", @"5.0.0.0");

            this.evvoVoWorkFlowRedirectAdded = EnsureBindingRedirect(theLog, doc, @"EvvoVoWorkFlow", @"056dca577d1658e8", @"3.0.0.0-4.0.0.0", @"5.0.0.0");

            this.pluginHelperRedirectAdded = EnsureBindingRedirect(theLog, doc, @"PluginHelper", @"404db1d4cac98e68", @"3.0.0.0-4.0.0.0", @"5.0.0.0");

            this.dalsaLinRedirectAdded = EnsureBindingRedirect(theLog, doc, @"DalsaLin", @"404db1d4cac98e68", @"3.0.0.0-4.0.0.0", @"5.0.0.0");

            this.selroBexRedirectAdded = EnsureBindingRedirect(theLog, doc, @"SelroBex", @"404db1d4cac98e68", @"3.0.0.0-4.0.0.0", @"5.0.0.0");

            this.svConfigRedirectAdded = EnsureBindingRedirect(theLog, doc, @"SVConfig", @"404db1d4cac98e68", @"3.0.0.0-4.0.0.0", @"5.0.0.0");

            this.svDevRedirectAdded = EnsureBindingRedirect(theLog, doc, @"SVDev", @"404db1d4cac98e68", @"3.0.0.0-4.0.0.0", @"5.0.0.0");

            this.svNameGenRedirectAdded = EnsureBindingRedirect(theLog, doc, @"SVNameGen", @"404db1d4cac98e68", @"3.0.0.0-4.0.0.0", @"5.0.0.0");

            this.svPortalSupportRedirectAdded = EnsureBindingRedirect(theLog, doc, @"SVPortalSupport", @"404db1d4cac98e68", @"3.0.0.0-4.0.0.0", @"5.0.0.0");

            this.svProcessRedirectAdded = EnsureBindingRedirect(theLog, doc, @"SVProcess", @"404db1d4cac98e68", @"3.0.0.0-4.0.0.0", @"5.0.0.0");

            this.wfWebServicesRedirectAdded = EnsureBindingRedirect(theLog, doc, @"WFWebServices", @"404db1d4cac98e68", @"3.0.0.0-4.0.0.0", @"5.0.0.0");

            //save modified web.config
			string xml=InstallationUtility.GetString(doc);
            //remove empty namespace declarations
            xml = xml.Replace(" xmlns=\"\"", "");
           

            // The Replace above removes every xmlns="" in the text, including those on the
            // elements EnsureBindingRedirect creates. On a dry run the whole resulting XML goes to
            // the log instead of the file.
            if (!this.dryRun)
            {
                theLog.WriteLine("About to write the new web.config.");
                // The old file is deleted and recreated rather than overwritten in place; the
                // backup taken at the start holds the earlier contents.
                InstallationUtility.DeleteFileIfExists(filename);
                StreamWriter streamWriter = File.CreateText(filename);
                streamWriter.Write(xml);
                streamWriter.Flush();
                streamWriter.Close();

                theLog.WriteLine("Modified '" + this.filename + "' with the required ZenteVex entries.");
            }
            else
            {
                theLog.WriteLine("Web Config Dry Run: contents =\r\n" + xml);
            }
		}


		/// <summary>
		/// Uninstalls ZenteVex.
		/// </summary>
		/// <param name="theLog">TextWriter to write operation log</param>
        public void Uninstall(TextWriter theLog)
		{
            // All work happens inside one try block, and any exception is written to theLog and
            // swallowed. Because the file is rewritten only at the end, an exception before that
            // leaves web.config unchanged. Unlike Install, no backup is made and dryRun is not
            // checked.
            try
            {
                //Load web.config
                FileStream fileStream = new FileStream(this.filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                XmlDocument doc = new XmlDocument();
                doc.Load(fileStream);
                fileStream.Close();

                XmlNode node = null;

                //Set custom errors back
                node = doc.SelectSingleNode(@"/configuration/system.web/customErrors");
                // Each restore is skipped when no old value was recorded or it is empty, so an
                // Uninstall without a preceding Install leaves these settings as they are.
                if (node != null && this.oldCustomErrorsValue != null && this.oldCustomErrorsValue.Length > 0)
                {
                    node.Attributes.RemoveNamedItem("mode");
                    XmlAttribute modifiedAttrib = doc.CreateAttribute("mode");
                    modifiedAttrib.Value = oldCustomErrorsValue;
                    node.Attributes.Append(modifiedAttrib);
                }

                //Set callstack back
                node = doc.SelectSingleNode(@"/configuration/SharePoint/SafeMode");
                if (node != null && this.oldCallStackValue != null && this.oldCallStackValue.Length > 0)
                {
                    node.Attributes.RemoveNamedItem("CallStack");
                    XmlAttribute modifiedAttrib = doc.CreateAttribute("CallStack");
                    modifiedAttrib.Value = oldCallStackValue;
                    node.Attributes.Append(modifiedAttrib);
                }

                //Set compilation debug back
                node = doc.SelectSingleNode(@"/configuration/system.web/compilation");
                // The saved element is parsed in a separate document and imported, because a node
                // from one XmlDocument cannot be appended to another. The restored element is
                // appended after its parent's other children rather than at its former position.
                if (node != null && this.oldCompilationNode != null && this.oldCompilationNode.Length > 0)
                {
                    XmlNode parent = node.ParentNode;
                    parent.RemoveChild(node);
                    XmlDocument temp = new XmlDocument();
                    temp.LoadXml(this.oldCompilationNode);
                    XmlElement root = temp.DocumentElement;
                    XmlNode newNode = doc.ImportNode(root, true);
                    parent.AppendChild(newNode);
                }

                //Remove trust level
                if (this.securityPolicyAdded)
                {
                    // Removes the WSS_ZenteVex trustLevel only when Install added it;
                    // wss_zentevex.config itself is not deleted.
                    node = doc.SelectSingleNode(@"/configuration/system.web/securityPolicy/trustLevel[@name='WSS_ZenteVex']");
                    if (node != null)
                    {
                        node.ParentNode.RemoveChild(node);
                    }
                }

                //Remove SafeControls
                XmlNodeList nodeList = null;
                if (this.safeControlAdded)
                {
                    nodeList = doc.SelectNodes(@"/configuration/SharePoint/SafeControls/SafeControl[@Assembly='ZenteVex, Version=1.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68']");
                    if (nodeList != null)
                    {
                        foreach (XmlNode childNode in nodeList)
                        {
                            childNode.ParentNode.RemoveChild(childNode);
                        }
                    }
                    nodeList = doc.SelectNodes(@"/configuration/SharePoint/SafeControls/SafeControl[@Assembly='ZenteVex, Version=3.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68']");
                    if (nodeList != null)
                    {
                        foreach (XmlNode childNode in nodeList)
                        {
                            childNode.ParentNode.RemoveChild(childNode);
                        }
                    }
                    nodeList = doc.SelectNodes(@"/configuration/SharePoint/SafeControls/SafeControl[@Assembly='ZenteVex, Version=4.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68']");
                    if (nodeList != null)
                    {
                        foreach (XmlNode childNode in nodeList)
                        {
                            childNode.ParentNode.RemoveChild(childNode);
                        }
                    }
                    nodeList = doc.SelectNodes(@"/configuration/SharePoint/SafeControls/SafeControl[@Assembly='ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68']");
                    if (nodeList != null)
                    {
                        foreach (XmlNode childNode in nodeList)
                        {
                            childNode.ParentNode.RemoveChild(childNode);
                        }
                    }
                }

                //Remove error module
                if (this.errorModuleAdded)
                {
                    string xpath = @"/configuration/system.webServer/modules";
                    // Only the first BelraTor add is removed, and only when errorModuleAdded is
                    // true.
                    node = doc.SelectSingleNode(xpath + @"/add[@name='BelraTor']");
                    if (node != null)
                    {
                        node.ParentNode.RemoveChild(node);
                    }
                }

                //Remove session module
                if (this.sessionModuleAdded)
                {
                    node = doc.SelectSingleNode(@"/configuration/system.web/httpModules/add[@name='Session']");
                    if (node != null)
                    {
                        node.ParentNode.RemoveChild(node);
                    }
                }

                //Remove trace level
                if (this.traceLevelAdded)
                {
                    node = doc.SelectSingleNode(@"/configuration/appSettings/add[@key='SVTraceLevel']");
                    if (node != null)
                    {
                        node.ParentNode.RemoveChild(node);
                    }
                }

                //Restore enableSessionState
                if (this.oldEnableSessionStateValue != null && this.oldEnableSessionStateValue.Length > 0)
                {
                    node = doc.SelectSingleNode(@"/configuration/system.web/pages");
                    if (node != null)
                    {
                        // The pages element must still have enableSessionState, otherwise this
                        // throws and the catch below logs it without saving.
                        node.Attributes["enableSessionState"].Value = this.oldEnableSessionStateValue;
                    }
                }

                //Set trust back
                if (!this.alreadyInstalled && this.oldTrustNode != null && this.oldTrustNode.Length > 0)
                {
                    // Trust is restored only when oldTrustNode was recorded and alreadyInstalled
                    // is false; on an upgrade the trust element keeps WSS_ZenteVex. The restore
                    // replaces the whole element the same way as compilation above.
                    node = doc.SelectSingleNode(@"/configuration/system.web/trust");
                    if (node != null)
                    {
                        XmlNode parent = node.ParentNode;
                        parent.RemoveChild(node);
                        XmlDocument temp = new XmlDocument();
                        temp.LoadXml(this.oldTrustNode);
                        XmlElement root = temp.DocumentElement;
                        XmlNode newNode = doc.ImportNode(root, true);
                        parent.AppendChild(newNode);
                    }
                }

                //Remove assembly bindings
                string[] assemblyNames = {
                                @"ZenteVex",
                                @"EvvoVoWorkFlow",
                                @"PluginHelper",
                                @"DalsaLin",
                                @"SelroBex",
                                @"SVConfig",
                                @"SVDev",
                                @"SVNameGen",
                                @"SVPortalSupport",
                                @"SVProcess",
                                @"WFWebServices"
                            };

                // .//runtime finds the first runtime element anywhere in the document; if none
                // exists, runtime is null, the loop throws, and the catch logs it without saving.
                // The RedirectAdded flags are not read, so every dependentAssembly naming a listed
                // assembly is removed, whatever its versions.
                XmlNode runtime = doc.SelectSingleNode(".//runtime");
                foreach (XmlNode childNode in runtime.ChildNodes)
                {
                    // index advances only when nothing was removed, because RemoveChild shifts
                    // later children down one place. Example with children A (ZenteVex), B (other)
                    // and C (SVDev): the first pass removes A, leaving B at index 0; the second
                    // keeps B and moves to 1; the third removes C. The loop runs as many times as
                    // the original child count.
                    int index = 0;
                    int length = childNode.ChildNodes.Count;
                    theLog.WriteLine("Childs for Assembly Binding Node: {0}", length);
                    for (int childLoopCounter = 0; childLoopCounter < length; childLoopCounter++)
                    {
                        bool itemWasRemoved = false;
                        XmlNode assemblyIdentityNode = childNode.ChildNodes[index];
                        if (assemblyIdentityNode != null && assemblyIdentityNode.FirstChild != null)
                        {
                            // The name comes from the first child's name attribute, which for an
                            // entry written by EnsureBindingRedirect is its assemblyIdentity.
                            XmlAttribute at = assemblyIdentityNode.FirstChild.Attributes["name"];
                            if (at != null)
                            {
                                string value = at.Value;
                                if (Array.IndexOf(assemblyNames, value) != -1)
                                {
                                    assemblyIdentityNode.ParentNode.RemoveChild(assemblyIdentityNode);
                                    theLog.WriteLine(string.Format("Entry for Assembly:{0} successfully removed.", value));
                                    itemWasRemoved = true;
                                }
                            }
                        }

                        if (itemWasRemoved == false)
                        {
                            index++;
                        }
                    }
                }
                //save modified web.config
                string xml = InstallationUtility.GetString(doc);

                // As in Install, the file is deleted and then recreated with the new text.
                InstallationUtility.DeleteFileIfExists(filename);
                StreamWriter streamWriter = File.CreateText(filename);
                streamWriter.Write(xml);
                streamWriter.Flush();
                streamWriter.Close();

                theLog.WriteLine(@"Removed from '" + this.filename + "' the ZenteVex entries.");
            }
            catch (Exception ex)
            {
                // Only the exception text is logged; Uninstall returns normally, so a caller
                // cannot tell from its return that it failed.
                theLog.WriteLine(string.Format(@"Exception thrown: {0}", ex.ToString()));
            }
		}
	}
}
