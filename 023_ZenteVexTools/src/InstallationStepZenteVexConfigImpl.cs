/*
 * Install builds zentevex.config in wwwRoot and then StructureMap.config, and the two
 * authentication flags carry decisions from the first step into the second. If zentevex.config
 * already exists, it merges in missing keys from the local prototype and prefixes long password
 * values. In that case it also reads both authentication modes back from the installed
 * StructureMap.config, replacing the constructor values. Otherwise it loads a prototype and fills
 * in the connection string, impersonation credentials and admin address. Path keys are rewritten
 * and the file saved only when something changed. StructureMap.config is rebuilt on every run from
 * the local copy, and a dry run logs both files instead of writing them.
 */
using System;
using System.IO;
using System.Security;
using System.Xml;
using ZenteVex.SVCore;

namespace ZenteVex.Tools {
	/// <summary>
	/// Writes zentevex.config into wwwRoot and copies StructureMap.config to every folder listed in
	/// Install. The constructor with fewer arguments sets only paths, so Install on that instance
	/// builds no credentials.
	/// </summary>
	public class InstallationStepZenteVexConfigImpl : IInstallationStepCommon, IInstallationStep {

		/// <summary>
		/// Set by the full constructor but overwritten from the installed StructureMap.config when
		/// zentevex.config already exists. They then pick the SQL connection string, which
		/// impersonation keys are filled, and the impersonator types written to
		/// StructureMap.config.
		/// </summary>
		private bool sqlServerWindowsAuthentication;
		private bool sharePointWindowsAuthentication;
		/// <summary>
		/// When false, a new zentevex.config gets EnableZenteVexOnNonZenteVexItems set to "false";
		/// a merged file is not touched by it.
		/// </summary>
		private bool enableForStandard;

		/// <summary>
		/// Credentials, database name, admin address and prototype path are read only while
		/// building a new zentevex.config.
		/// </summary>
		private string databaseServer;
		private string sqlServerUsername;
		private string sqlServerPassword;
		private string sqlServerDomain;
		private string sharePointUsername;
		private string sharePointPassword;
		private string sharePointDomain;
		/// <summary>
		/// The four roots and localUrl are the only fields both constructors set; they locate every
		/// file Install writes and Uninstall deletes.
		/// </summary>
		private string webServerExtensionsRoot;
		private string zenteVexRoot;
		private string adminEmailReturnAddress;
		private string wwwRoot;
		private string inetSrvRoot;
		private string localUrl;
		private string zenteVexDatabaseName;
		private string prototypePath;

		/// <summary>
		/// When true, both passwords are written as given; when false, each is passed through
		/// Protect first.
		/// </summary>
		private bool passwordsEncrypted;

		/// <summary>
		/// Set by every Install call, dry runs included, and read only by Uninstall.
		/// </summary>
		private bool executed;
		/// <summary>
		/// A dry run still reads every input file and builds both documents; it writes nothing but
		/// the log.
		/// </summary>
		private bool dryRun;

		public InstallationStepZenteVexConfigImpl() {
		}

		public InstallationStepZenteVexConfigImpl(
				 string theWebServerExtensionsRoot
				,string theZenteVexRoot
				,string theWwwRoot
				,string theInetSrvRoot
				,string theLocalUrl
				) {
			webServerExtensionsRoot = theWebServerExtensionsRoot;
			zenteVexRoot = theZenteVexRoot;
			wwwRoot = theWwwRoot;
			inetSrvRoot = theInetSrvRoot;
			localUrl = theLocalUrl;
		}

		public InstallationStepZenteVexConfigImpl(
				 bool theSqlServerWindowsAuthentication
				,bool theSharePointWindowsAuthentication
				,string theDatabaseServer
				,string theSqlServerUsername
				,string theSqlServerPassword
				,string theSqlServerDomain
				,string theSharePointUsername
				,string theSharePointPassword
				,string theSharePointDomain
				,string theWebServerExtensionsRoot
				,string theZenteVexRoot
				,string theAdminEmailReturnAddress
				,string theWwwRoot
				,string theInetSrvRoot
				,string theLocalUrl
				,string theZenteVexDatabaseName
				,string thePrototypePath
				,bool theEnableForStandard
				,bool thePasswordsEncrypted
				,bool isDryRun
				) {
			sqlServerWindowsAuthentication = theSqlServerWindowsAuthentication;
			sharePointWindowsAuthentication = theSharePointWindowsAuthentication;
			databaseServer = theDatabaseServer;
			sqlServerUsername = theSqlServerUsername;
			sqlServerPassword = theSqlServerPassword;
			sqlServerDomain = theSqlServerDomain;
			sharePointUsername = theSharePointUsername;
			sharePointPassword = theSharePointPassword;
			sharePointDomain = theSharePointDomain;
			webServerExtensionsRoot = theWebServerExtensionsRoot;
			zenteVexRoot = theZenteVexRoot;
			adminEmailReturnAddress = theAdminEmailReturnAddress;
			wwwRoot = theWwwRoot;
			inetSrvRoot = theInetSrvRoot;
			localUrl = theLocalUrl;
			zenteVexDatabaseName = theZenteVexDatabaseName;
			prototypePath = thePrototypePath;
			enableForStandard = theEnableForStandard;
			passwordsEncrypted = thePasswordsEncrypted;
			dryRun = isDryRun;
		}

		/// <summary>
		/// Lets a caller that used the path-only constructor mark the step as done, so Uninstall
		/// deletes the files without Install having run on this instance.
		/// </summary>
		public bool Executed {
			get { return executed;  }
			set { executed = value; }
		}

		public string WwwRoot {
			get { return wwwRoot;  }
			set { wwwRoot = value; }
		}

		public string InetSrvRoot {
			get { return inetSrvRoot;  }
			set { inetSrvRoot = value; }
		}


		public string WebServerExtensionsRoot {
			get { return webServerExtensionsRoot;  }
			set { webServerExtensionsRoot = value; }
		}

		public string ZenteVexRoot {
			get { return zenteVexRoot;  }
			set { zenteVexRoot = value; }
		}

		public void Install(TextWriter theLog) {
			FileStream fs;
			XmlDocument doc;
			XmlNode node;
			XmlAttribute attTool;

			bool zentevexConfigChanged = false;
			bool configExisted = false;

			// An existing zentevex.config is merged, not replaced: only keys absent from it are
			// added, and existing values are kept, apart from the password prefix and path keys
			// below.
			if ( File.Exists( wwwRoot + "\\zentevex.config" ) ) {

				executed = true;
				theLog.WriteLine( wwwRoot + "\\zentevex.config already exists." );
				configExisted = true;

				XmlDocument existingZentevexConfig = new XmlDocument();
				StreamReader file = new StreamReader( wwwRoot + "\\zentevex.config" );
				existingZentevexConfig.Load( file );
				file.Close();

				XmlDocument newZentevexConfig = new XmlDocument();
				// The prototype for a merge is always "zentevex.config" in the working directory;
				// prototypePath is used only for a new file.
				file = new StreamReader( "zentevex.config" );
				newZentevexConfig.Load( file );
				file.Close();

				XmlNode existingParentNode = existingZentevexConfig.SelectSingleNode( "/configuration/appSettings" );
				XmlNodeList newAppSettings = newZentevexConfig.SelectNodes( "/configuration/appSettings/add" );

				// Only keys absent from the existing file are imported, so a value already present
				// is never replaced; any import marks the file changed.
				foreach ( XmlNode newNode in newAppSettings ) {
					string key = newNode.Attributes["key"].Value;
					XmlNode existingNode = existingZentevexConfig.SelectSingleNode( "/configuration/appSettings/add[@key='" + key + "']" );
					if ( existingNode == null ) {
						XmlNode importedNode = existingZentevexConfig.ImportNode( newNode, true );
						existingParentNode.AppendChild( importedNode );
						zentevexConfigChanged = true;
					}
				}

				doc = existingZentevexConfig;

				node = doc.SelectSingleNode( "/configuration/appSettings/add[@key='" + @"LocalUrl" + "']" );
				// A differing LocalUrl is logged and marks the file changed, but its value is
				// kept, because LocalUrl is written below only into a new file.
				if ( node != null
				&&   node.Attributes[ "value" ] != null
				&&   node.Attributes[ "value" ].Value != null
				&&   node.Attributes[ "value" ].Value != localUrl ) {
					theLog.WriteLine( "LocalUrl is different in zentevex.config.");
					theLog.WriteLine( "zentevex.config value: " + node.Attributes[ "value" ].Value);
					theLog.WriteLine( "Retrieved value: " + localUrl);
					zentevexConfigChanged = true;
				}

				node = doc.SelectSingleNode( "/configuration/appSettings/add[@key='" + @"SharePointImpersonationPassword" + "']" );
				if ( node != null ) {
					string existingValue = node.Attributes.GetNamedItem( "value" ).Value;
					// A value longer than 100 characters without the "!~@/" prefix gets it
					// prepended, so a 120-character value becomes 124 characters. Shorter or
					// already prefixed values are left alone.
					if ( ! existingValue.StartsWith( "!~@/" ) && existingValue.Length > 100 ) {
						theLog.WriteLine( "Updating SharePointImpersonationPassword with Magic Prefix." );
						node.Attributes.RemoveNamedItem( "value" );
						attTool = doc.CreateAttribute( "value" );
						attTool.Value = "!~@/" + existingValue;
						node.Attributes.Append( attTool );
						zentevexConfigChanged = true;
					}
				}

				node = doc.SelectSingleNode( "/configuration/appSettings/add[@key='" + @"DatabaseImpersonationPassword" + "']" );
				if ( node != null ) {
					string existingValue = node.Attributes.GetNamedItem( "value" ).Value;
					if ( ! existingValue.StartsWith( "!~@/" )  && existingValue.Length > 100 ) {
						theLog.WriteLine( "Updating DatabaseImpersonationPassword with Magic Prefix." );
						node.Attributes.RemoveNamedItem( "value" );
						attTool = doc.CreateAttribute( "value" );
						attTool.Value = "!~@/" + existingValue;
						node.Attributes.Append( attTool );
						zentevexConfigChanged = true;
					}
				}

				// StructureMap.config must exist in wwwRoot here. Its impersonator types decide
				// both authentication flags, so an existing install keeps its current mode
				// whatever the constructor was given.
				fs = new FileStream ( wwwRoot + "\\StructureMap.config", FileMode.Open, FileAccess.Read, FileShare.Read );
				XmlDocument docStructureMap = new XmlDocument();
				docStructureMap.Load( fs );
				fs.Close();

				node = docStructureMap.SelectSingleNode("/StructureMap/PluginFamily/Instance[@Key='SharePointImpersonator']"); 
				if ( node != null ) {
					// Any type other than the Windows one sets the flag false; a missing node
					// leaves the constructor value and logs an error.
					if ( node.Attributes["Type"].Value == "ZenteVex.Core.SharePointImpersonatorWindowsImpl" ) {
						sharePointWindowsAuthentication = true;
						theLog.Write("SharePoint Windows authentication is true.");
					}
					else {
						sharePointWindowsAuthentication = false;
						theLog.Write("SharePoint Windows authentication is false.");
					}
				}
				else {
					theLog.WriteLine("Error: The node /StructureMap/PluginFamily/Instance[@Key='SharePointImpersonator'] could not be found in StructureMap.config.");
				}

				node = docStructureMap.SelectSingleNode("/StructureMap/PluginFamily/Instance[@Key='DatabaseImpersonator']"); 
				if ( node != null ) {
					if ( node.Attributes["Type"].Value == "ZenteVex.Core.DatabaseImpersonatorWindowsImpl" ) {
						sqlServerWindowsAuthentication = true;
					}
					else {
						sqlServerWindowsAuthentication = false;
					}
				}
				else { 
					theLog.WriteLine("Error: The node /StructureMap/PluginFamily/Instance[@Key='DatabaseImpersonator'] could not be found in StructureMap.config.");
				}
			}
			else {
				theLog.WriteLine( wwwRoot + "\\zentevex.config DOES NOT exist." );
				executed = true;
				zentevexConfigChanged = true;

				// A non-empty prototypePath replaces the default prototype in the working
				// directory.
				if ( prototypePath != null && prototypePath.Length > 0 ) {
					theLog.WriteLine("About to open " + prototypePath + " as zentevex.config prototype.");
					fs = new FileStream ( prototypePath, FileMode.Open, FileAccess.Read, FileShare.Read );
				}
				else {
					theLog.WriteLine("About to open zentevex.config as prototype.");
					fs = new FileStream ( "zentevex.config", FileMode.Open, FileAccess.Read, FileShare.Read );
				}

				doc = new XmlDocument();
				doc.Load( fs );
				fs.Close();

				if ( ! enableForStandard ) {
					node = doc.SelectSingleNode( "/configuration/appSettings/add[@key='" + "EnableZenteVexOnNonZenteVexItems" + "']" );
					if ( node != null ) {
						node.Attributes["value"].Value = "false";
					}
				}

				// The prototype must hold every key looked up in this branch, since these results
				// are used without a null check. With Windows authentication, database "ZV" and
				// server "S", the value becomes "Persist Security Info=False;Integrated
				// Security=SSPI;database=ZV;server=S;Connect Timeout=30".
				node = doc.SelectSingleNode("/configuration/appSettings/add[@key='" + @"SqlConnection" + "']" );

				string sqlValue = "";
				if ( sqlServerWindowsAuthentication )
					sqlValue = "Persist Security Info=False;Integrated Security=SSPI;database=" + zenteVexDatabaseName + ";server=" + databaseServer + ";Connect Timeout=30";
				else
					sqlValue = "Persist Security Info=False;Trusted_Connection=false;User Id=" + sqlServerUsername + ";Password=" + sqlServerPassword + ";database="+  zenteVexDatabaseName + ";server=" + databaseServer + ";Connect Timeout=30";

				// Removing the value attribute and appending a new one also works when the
				// prototype's element has no value attribute yet.
				node.Attributes.RemoveNamedItem( "value" );
				attTool = doc.CreateAttribute( "value" );
				attTool.Value = sqlValue;
				node.Attributes.Append( attTool );

				if ( sharePointWindowsAuthentication ) {
					node = doc.SelectSingleNode("/configuration/appSettings/add[@key='" + @"SharePointImpersonationUsername" + "']" );
					node.Attributes.RemoveNamedItem( "value" );
					attTool = doc.CreateAttribute( "value" );
					attTool.Value = sharePointUsername;
					node.Attributes.Append( attTool );

					node = doc.SelectSingleNode("/configuration/appSettings/add[@key='" + @"SharePointImpersonationPassword" + "']" );
					node.Attributes.RemoveNamedItem( "value" );
					attTool = doc.CreateAttribute( "value" );
					if ( ! passwordsEncrypted ) {
						theLog.WriteLine( "Passwords are not encrypted for SharePoint Admin." );
						// Only a password of at most 64 characters is turned into a secure string
						// and encrypted into the value.
						if ( sharePointPassword.Length <= 64 ) {
							theLog.WriteLine( "Password length test passed." );
							theLog.WriteLine( "About to encrypt the password." );
							attTool.Value = Protect.EncryptSring( Protect.ToSecureString( sharePointPassword ) );
							theLog.WriteLine( "Encrypted the password." );
						}
					}
					else {
						theLog.WriteLine( "Passwords are already encrypted for SharePoint Admin." );
						attTool.Value = sharePointPassword;
					}
					node.Attributes.Append( attTool );

					node = doc.SelectSingleNode("/configuration/appSettings/add[@key='" + @"SharePointImpersonationDomain" + "']" );
					node.Attributes.RemoveNamedItem( "value" );
					attTool = doc.CreateAttribute( "value" );
					attTool.Value = sharePointDomain;
					node.Attributes.Append( attTool );
				}
				else {
					// Without SharePoint Windows authentication, the three SharePoint
					// impersonation keys are deleted from the new file instead of being left
					// empty.
					node = doc.SelectSingleNode("/configuration/appSettings/add[@key='" + @"SharePointImpersonationUsername" + "']" );
					node.ParentNode.RemoveChild( node );
					node = doc.SelectSingleNode("/configuration/appSettings/add[@key='" + @"SharePointImpersonationPassword" + "']" );
					node.ParentNode.RemoveChild( node );
					node = doc.SelectSingleNode("/configuration/appSettings/add[@key='" + @"SharePointImpersonationDomain" + "']" );
					node.ParentNode.RemoveChild( node );
				}

				// Without SQL Windows authentication the database impersonation keys keep the
				// prototype's values; the SQL credentials then go only into the connection string.
				if ( sqlServerWindowsAuthentication ) {
					node = doc.SelectSingleNode("/configuration/appSettings/add[@key='" + @"DatabaseImpersonationUsername" + "']" );
					node.Attributes.RemoveNamedItem( "value" );
					attTool = doc.CreateAttribute( "value" );
					attTool.Value = sqlServerUsername;
					node.Attributes.Append( attTool );

					node = doc.SelectSingleNode("/configuration/appSettings/add[@key='" + @"DatabaseImpersonationPassword" + "']" );
					node.Attributes.RemoveNamedItem( "value" );
					attTool = doc.CreateAttribute( "value" );
					if ( ! passwordsEncrypted ) {
						theLog.WriteLine( "Passwords are not encrypted for database." );
						if ( sqlServerPassword.Length <= 64 ) {
							theLog.WriteLine( "Password length test passed." );
							theLog.WriteLine( "About to encrypt the password." );
							attTool.Value = Protect.EncryptSring( Protect.ToSecureString( sqlServerPassword ) );
							theLog.WriteLine( "Encrypted the password." );
						}
					}
					else {
						theLog.WriteLine( "Passwords are already encrypted for database." );
						attTool.Value = sqlServerPassword;
					}
					node.Attributes.Append( attTool );

					node = doc.SelectSingleNode("/configuration/appSettings/add[@key='" + @"DatabaseImpersonationDomain" + "']" );
					node.Attributes.RemoveNamedItem( "value" );
					attTool = doc.CreateAttribute( "value" );
					attTool.Value = sqlServerDomain;
					node.Attributes.Append( attTool );
				}

				node = doc.SelectSingleNode("/configuration/appSettings/add[@key='" + @"AdminEmailReturnAddress" + "']" );
				node.Attributes.RemoveNamedItem( "value" );
				attTool = doc.CreateAttribute( "value" );
				attTool.Value = adminEmailReturnAddress;
				node.Attributes.Append( attTool );
			}

			{

				// The path keys are rewritten on every changed run, even for an existing file.
				// They always follow the current roots. Example: zenteVexRoot "C:\Z" gives
				// ZenteVexConfigDirectory "C:\Z\config" and ReportXml
				// "C:\Z\config\ReportTemplates.xml".
				if ( zentevexConfigChanged ) {
					// For a merged file this block runs only if a key was imported, LocalUrl
					// differed or a password got the prefix; otherwise the existing file is
					// neither rewritten nor logged.
					node = doc.SelectSingleNode( "/configuration/appSettings/add[@key='" + @"SharePointRoot" + "']" );
					node.Attributes.RemoveNamedItem( "value" );
					attTool = doc.CreateAttribute( "value" );
					attTool.Value = webServerExtensionsRoot;
					node.Attributes.Append( attTool );

					node = doc.SelectSingleNode( "/configuration/appSettings/add[@key='" + @"ZenteVexConfigDirectory" + "']" );
					node.Attributes.RemoveNamedItem( "value" );
					attTool = doc.CreateAttribute( "value" );
					string scd = zenteVexRoot + "\\config";
					attTool.Value = scd;
					node.Attributes.Append( attTool );

					// ReportXml is the only optional key in this block; the other path keys must
					// exist or the lookup result throws.
					node = doc.SelectSingleNode( "/configuration/appSettings/add[@key='" + @"ReportXml" + "']" );
					if ( node != null ) {
						node.Attributes.RemoveNamedItem( "value" );
						attTool = doc.CreateAttribute( "value" );
						attTool.Value = scd + "\\ReportTemplates.xml";
						node.Attributes.Append( attTool );
					}
					
					node = doc.SelectSingleNode( "/configuration/appSettings/add[@key='" + @"TempDirectory" + "']" );
					node.Attributes.RemoveNamedItem( "value" );
					attTool = doc.CreateAttribute( "value" );
					attTool.Value = zenteVexRoot + "\\temp";
					node.Attributes.Append( attTool );

					node = doc.SelectSingleNode( "/configuration/appSettings/add[@key='" + @"PublicTempDirectory" + "']" );
					node.Attributes.RemoveNamedItem( "value" );
					attTool = doc.CreateAttribute( "value" );
					attTool.Value = wwwRoot + "\\zentevex"; 
					node.Attributes.Append( attTool );

					node = doc.SelectSingleNode( "/configuration/appSettings/add[@key='" + @"PluginDirectory" + "']" );
					node.Attributes.RemoveNamedItem( "value" );
					attTool = doc.CreateAttribute( "value" );
					attTool.Value = zenteVexRoot + "\\plugin";
					node.Attributes.Append( attTool );

					if ( ! configExisted ) {
						theLog.WriteLine("zentevex.config is new, so writing LocalUrl.");
						node = doc.SelectSingleNode( "/configuration/appSettings/add[@key='" + @"LocalUrl" + "']" );
						if ( node != null ) {
							theLog.WriteLine("New LocalUrl value: " + localUrl + ".");
							node.Attributes.RemoveNamedItem( "value" );
							attTool = doc.CreateAttribute( "value" );
							attTool.Value = localUrl;
							node.Attributes.Append( attTool );
						}
					}

					string xmlCode = InstallationUtility.GetString(doc);

					if ( ! dryRun ) {
						StreamWriter innerFile = File.CreateText( wwwRoot + "\\" + "zentevex.config" );
						innerFile.Write( xmlCode );
						innerFile.Close();
						theLog.WriteLine("Wrote the modified zentevex.config.");
					}
					else {
						theLog.WriteLine( "ZenteVex Configuration Dry Run: zentevex.config contents:\r\n" + xmlCode );
					}
				}
			}

			{

				// Runs on every Install, whether or not zentevex.config changed, and always starts
				// from StructureMap.config in the working directory, not the installed copy.
				fs = new FileStream ( "StructureMap.config", FileMode.Open, FileAccess.Read, FileShare.Read );
				doc = new XmlDocument();
				doc.Load( fs );
				fs.Close();

				// Without SharePoint Windows authentication, the SharePointImpersonator type stays
				// as in the local file. The database impersonator type is always set, to the
				// Windows or the trivial implementation.
				if ( sharePointWindowsAuthentication ) {
					node = doc.SelectSingleNode("/StructureMap/PluginFamily/Instance[@Key='SharePointImpersonator']"); 
					if ( node != null && node.Attributes != null ) {
						node.Attributes.RemoveNamedItem( "Type" );
						attTool = doc.CreateAttribute( "Type" );
						attTool.Value = "ZenteVex.Core.SharePointImpersonatorWindowsImpl"; 
						node.Attributes.Append( attTool );
					}
				}
					
				if ( sqlServerWindowsAuthentication ) {
					node = doc.SelectSingleNode("/StructureMap/PluginFamily/Instance[@Key='DatabaseImpersonator']"); 
					if ( node != null && node.Attributes != null ) {
						node.Attributes.RemoveNamedItem( "Type" );
						attTool = doc.CreateAttribute( "Type" );
						attTool.Value = "ZenteVex.Core.DatabaseImpersonatorWindowsImpl"; 
						node.Attributes.Append( attTool );
					}
				}
				else {
					node = doc.SelectSingleNode("/StructureMap/PluginFamily/Instance[@Key='DatabaseImpersonator']"); 
					if ( node != null && node.Attributes != null ) {
						node.Attributes.RemoveNamedItem( "Type" );
						attTool = doc.CreateAttribute( "Type" );
						attTool.Value = "ZenteVex.Core.DatabaseImpersonatorTrivialImpl"; 
						node.Attributes.Append( attTool );
					}
				}

				string xmlCode = InstallationUtility.GetString(doc);

				// The same text goes to seven places: wwwRoot, inetSrvRoot, the LAYOUTS, ISAPI and
				// BIN folders under webServerExtensionsRoot, and the admin and bin folders under
				// zenteVexRoot. Each target folder must already exist for CreateText to succeed.
				if ( ! dryRun ) {
					StreamWriter innerFile = File.CreateText( wwwRoot + "\\" + "StructureMap.config" );
					innerFile.Write( xmlCode );
					innerFile.Close();

					innerFile = File.CreateText( inetSrvRoot + "\\" + "StructureMap.config" );
					innerFile.Write( xmlCode );
					innerFile.Close();

					innerFile = File.CreateText( webServerExtensionsRoot + "\\TEMPLATE\\LAYOUTS\\" + "StructureMap.config" );
					innerFile.Write( xmlCode );
					innerFile.Close();

					innerFile = File.CreateText( webServerExtensionsRoot + "\\ISAPI\\" + "StructureMap.config" );
					innerFile.Write( xmlCode );
					innerFile.Close();

					innerFile = File.CreateText( webServerExtensionsRoot + "\\BIN\\" + "StructureMap.config" );
					innerFile.Write( xmlCode );
					innerFile.Close();

					innerFile = File.CreateText( zenteVexRoot + "\\admin\\" + "StructureMap.config" );
					innerFile.Write( xmlCode );
					innerFile.Close();

					innerFile = File.CreateText( zenteVexRoot + "\\bin\\" + "StructureMap.config" );
					innerFile.Write( xmlCode );
					innerFile.Close();

					theLog.WriteLine( "Wrote 'zentevex.config' and 'StructureMap.config' to the proper locations." );
				}
				else {
					theLog.WriteLine( "ZenteVex Configuration Dry Run: StructureMap.config contents:\r\n" + xmlCode );
				}
			}
		}

		public void Uninstall(TextWriter theLog) {
			// Uninstall acts only if Install ran in this instance, or Executed was set. Every file
			// is deleted, including a zentevex.config that existed before Install.
			if ( executed ) {

				// These paths mirror the seven copies Install writes, so a change to either list
				// must be made in the other as well.
				InstallationUtility.DeleteFileIfExists( webServerExtensionsRoot + "\\TEMPLATE\\LAYOUTS\\StructureMap.config" );
				InstallationUtility.DeleteFileIfExists( webServerExtensionsRoot + "\\ISAPI\\StructureMap.config" );
				InstallationUtility.DeleteFileIfExists( webServerExtensionsRoot + "\\BIN\\StructureMap.config" );
				InstallationUtility.DeleteFileIfExists( inetSrvRoot + "\\StructureMap.config" );
				InstallationUtility.DeleteFileIfExists( wwwRoot + "\\StructureMap.config" );
				InstallationUtility.DeleteFileIfExists( zenteVexRoot + "\\bin\\StructureMap.config" );
				InstallationUtility.DeleteFileIfExists( zenteVexRoot + "\\admin\\StructureMap.config" );
				InstallationUtility.DeleteFileIfExists( wwwRoot + "\\zentevex.config" );

				theLog.WriteLine( "Removed 'zentevex.config' and 'StructureMap.config' files." );
			}
		}
	}
}
