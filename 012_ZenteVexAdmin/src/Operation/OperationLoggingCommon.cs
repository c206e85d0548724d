using System;
using System.Collections;
using System.IO;
using System.Resources;
using System.Reflection;
using System.Xml;
using Microsoft.Win32;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

/// <summary>
/// Utility code for addlogging and removelogging
/// </summary>
namespace ZenteVex.Admin.Operation
{
	/// <summary>
	/// Shared code for addlogging and removelogging. It writes NLog configuration files next to
	/// each process that reads them and removes the logger rules from those files again.
	/// </summary>
	public class OperationLoggingCommon : OperationCommon
	{
		/// <summary>
        /// resource manager ties into the logging strings defined in resx files.
        /// </summary>
		private static ResourceManager rm = new ResourceManager("SVAdmin.SVAdm", 
			Assembly.GetExecutingAssembly());


		// variables that are set in initialize
        /// <summary>
        /// location of where SharePoint was installed
        /// </summary>
		private string installPath;

        /// <summary>
        /// location of where zenteVex is installed
        /// </summary>
		private string installDirectory;

        /// <summary>
        /// the physical locations where the web applications are installed...
        /// </summary>
		private string[] webRoots;

        /// <summary>
        /// location of SharePoint Server (applies to Microsoft Office Server Instillation)
        /// </summary>
		private string location;

		/// <summary>
		/// Every directive uses {...} placeholders that EnableLogging fills with string.Replace.
		/// {async_directive} must be replaced in each one, or the literal placeholder stays inside
		/// the appenders tag.
		/// </summary>
		private readonly string MASTER_LOG_DIRECTIVE = @"
  <nlog xmlns=""http://www.nlog-project.org/schemas/NLog.xsd"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" autoReload=""true"">
    <appenders {async_directive}>
      <appender name=""svtimerlogfile"" type=""File"" layout=""${longdate}|${level}|${threadid}|${mdc:item=loginname}|${mdc:item=ip}|${callsite}|${message}"" filename=""{timer_filename_placeholder}"" />
      <appender name=""svlogfile"" type=""File"" layout=""${longdate}|${level}|${threadid}|${mdc:item=loginname}|${mdc:item=ip}|${callsite}|${message}"" filename=""{filename_placeholder}"" />
    </appenders>
    <rules>
      <logger name=""*"" minlevel=""{web_level}"" appendTo=""svlogfile"" />
      <logger name=""*Timer*"" minlevel=""{timer_level}"" appendTo=""svtimerlogfile"" />
    </rules>
  </nlog>
";

		private readonly string SVSERVICE_MASTER_LOG_DIRECTIVE = @"
  <nlog xmlns=""http://www.nlog-project.org/schemas/NLog.xsd"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" autoReload=""true"">
    <appenders {async_directive}>
      <appender name=""svservicelogfile"" type=""File"" layout=""${longdate}|${level}|${threadid}|${mdc:item=loginname}|${mdc:item=ip}|${callsite}|${message}"" filename=""{svservice_filename_placeholder}"" />
    </appenders>
    <rules>
      <logger name=""*"" minlevel=""{svservice_level}"" appendTo=""svservicelogfile"" />
    </rules>
  </nlog>
";

		private readonly string SVADM_MASTER_LOG_DIRECTIVE = @"
  <nlog xmlns=""http://www.nlog-project.org/schemas/NLog.xsd"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" autoReload=""true"">
    <appenders {async_directive}>
      <appender name=""svadmlogfile"" type=""File"" layout=""${longdate}|${level}|${threadid}|${mdc:item=loginname}|${mdc:item=ip}|${callsite}|${message}"" filename=""{svadm_filename_placeholder}"" />
    </appenders>
    <rules>
      <logger name=""*"" minlevel=""{svadm_level}"" appendTo=""svadmlogfile"" />
    </rules>
  </nlog>
";

		private readonly string BOTH_LOG_DIRECTIVE = @"
  <nlog xmlns=""http://www.nlog-project.org/schemas/NLog.xsd"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" autoReload=""true"">
    <appenders {async_directive}>
      <appender name=""svtimerlogfile"" type=""File"" layout=""${longdate}|${level}|${threadid}|${mdc:item=loginname}|${mdc:item=ip}|${callsite}|${message}"" filename=""{timer_filename_placeholder}"" />
      <appender name=""svlogfile"" type=""File"" layout=""${longdate}|${level}|${threadid}|${mdc:item=loginname}|${mdc:item=ip}|${callsite}|${message}"" filename=""{filename_placeholder}"" />
    </appenders>
    <rules>
      <logger name=""*"" minlevel=""Debug"" appendTo=""svlogfile"" />
      <logger name=""*Timer*"" minlevel=""Debug"" appendTo=""svtimerlogfile"" />
    </rules>
  </nlog>
";

		private readonly string LOG_DIRECTIVE = @"
  <nlog xmlns=""http://www.nlog-project.org/schemas/NLog.xsd"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" autoReload=""true"">
    <appenders {async_directive}>
      <appender name=""svlogfile"" type=""File"" layout=""${longdate}|${level}|${threadid}|${mdc:item=loginname}|${mdc:item=ip}|${callsite}|${message}"" filename=""{filename_placeholder}"" />
    </appenders>
    <rules>
      <logger name=""*"" minlevel=""{web_level}"" appendTo=""svlogfile"" />
    </rules>
  </nlog>
";

		private readonly string TIMER_LOG_DIRECTIVE = @"
  <nlog xmlns=""http://www.nlog-project.org/schemas/NLog.xsd"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" autoReload=""true"">
    <appenders {async_directive}>
      <appender name=""svtimerlogfile"" type=""File"" layout=""${longdate}|${level}|${threadid}|${mdc:item=loginname}|${mdc:item=ip}|${callsite}|${message}"" filename=""{timer_filename_placeholder}"" />
    </appenders>
    <rules>
      <logger name=""*Timer*"" minlevel=""{timer_level}"" appendTo=""svtimerlogfile"" />
    </rules>
  </nlog>
";

		private readonly string SVSERVICE_LOG_DIRECTIVE = @"
  <nlog xmlns=""http://www.nlog-project.org/schemas/NLog.xsd"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" autoReload=""true"">
    <appenders {async_directive}>
      <appender name=""svservicelogfile"" type=""File"" layout=""${longdate}|${level}|${threadid}|${mdc:item=loginname}|${mdc:item=ip}|${callsite}|${message}"" filename=""{filename_placeholder}"" />
    </appenders>
    <rules>
      <logger name=""*"" minlevel=""Debug"" appendTo=""svservicelogfile"" />
    </rules>
  </nlog>
";
		
		private readonly string CA_LOG_DIRECTIVE = @"
  <nlog xmlns=""http://www.nlog-project.org/schemas/NLog.xsd"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" autoReload=""true"">
    <appenders {async_directive}>
      <appender name=""calogfile"" type=""File"" layout=""${longdate}|${level}|${threadid}|${mdc:item=loginname}|${mdc:item=ip}|${callsite}|${message}"" filename=""{ca_filename_placeholder}"" />
    </appenders>
    <rules>
      <logger name=""*"" minlevel=""{ca_level}"" appendTo=""calogfile"" />
    </rules>
  </nlog>
";
		
        /// <summary>
        /// Constructor for the OperationLogginCommon
        /// </summary>
        public OperationLoggingCommon()
		{
		}

        /// <summary>
        /// set the permissions on a file so that the user gets read privilidges...
        /// this is neccesary because we write everything as admin with no restrictions
        /// on the read.. but the web app needs to be able to write files without admin access
        /// its only the .log and not the .nlog that matters
        /// </summary>
        /// <param name="theFileName">the file to change permissions on</param>
        private void ChangePermission(string theFileName)
		{
			// Runs cacls so that BUILTIN\Users gets read access to the file. /E edits the existing
			// ACL instead of replacing it.
			System.Diagnostics.Process process = new System.Diagnostics.Process();
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.FileName = "cacls";
            process.StartInfo.Arguments = "\"" + theFileName + "\" /E /G builtin\\users:R";
			process.StartInfo.CreateNoWindow = true;
			process.Start();
			// Standard output is read to the end before WaitForExit. If the redirected pipe filled
			// up, the child could block while this process waits on it.
			process.StandardOutput.ReadToEnd();
			process.WaitForExit();
		}		

        /// <summary>
        /// Utility function to set all of the variables needed for the addlogin and removelogging options
        /// </summary>
        /// <param name="verbose">verbosity on</param>
        /// <param name="configUrl">override website</param>
        /// <param name="all">use ThisUrl for this have it true...empty string and attempt to use all urls and false get the default url</param>
        /// <param name="pstrInstallationDirectory">installation directory</param>
		private void Initialize(bool verbose, string configUrl, bool all, string pstrInstallationDirectory)
		{
			// find out what web apps to use
			ArrayList webs = new ArrayList();
			// An explicit configUrl takes priority. Otherwise all is true selects every
			// workflow-configured web app, and all is false selects only the default web app.
			if(configUrl==null||configUrl.Equals(""))
			{
				if(all)
				{
					// add all web apps
					foreach(string guid in SVCoreUtility.GetWorkflowConfiguredWebAppsGuids())
					{
						webs.Add(SVCoreUtility.GetWebAppDirectory(guid));
					}
				} 
				else 
				{
                    // add only the default web app
					webs.Add(SVCoreUtility.GetWebAppDirectory(SVCoreUtility.GetDefaultWebAppGuid()));
				}
			} 
			else
			{
                // only use the web that was specifically requested
				webs.Add(SVCoreUtility.GetWebAppDirectory(new Uri(configUrl)));
			}

            // figure out where the product was installed
			string installationDirectory = SVCoreUtility.GetInstallationDirectory();

            // The directory returned by SVCoreUtility is preferred. The caller's
            // pstrInstallationDirectory is used only when that lookup returns null or empty.
            string strInstallationDir = null;
            if (!string.IsNullOrEmpty(installationDirectory))
            {
                strInstallationDir = installationDirectory;
            }
            else if (!string.IsNullOrEmpty(pstrInstallationDirectory))
                strInstallationDir = pstrInstallationDirectory;

			// With neither source available there is no place to put logs or client configuration
			// files, so initialization stops here.
			if(strInstallationDir == null)
			{
				if(verbose)
				{
					Console.WriteLine(rm.GetString("svadm.OperationLoggingCommon.InstallationDirectoryConsoleError"));
				}
				throw new Exception(rm.GetString("svadm.OperationLoggingCommon.InstallationDirectoryError"));
			}
			// create this directory if it doesn't exist.
			if(!Directory.Exists(strInstallationDir))
			{
				Directory.CreateDirectory(strInstallationDir);
			}
			
			// The IIS install path is read from this key and later becomes a w3wp.exe.nlog target.
			RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\InetStp");
			if(key == null)
			{
				string error = string.Format(rm.GetString("svadm.OperationLoggingCommon.RegistryKeyError"), "SOFTWARE\\Microsoft\\InetStp");
				if(verbose)
				{
					Console.WriteLine("addlogging: " + error);
				}
				throw new Exception(error);
			}
			// Both the key and its InstallPath value must exist. Each missing part raises its own
			// error naming the registry path.
			if(key.GetValue("InstallPath") == null)
			{
				string error = string.Format(rm.GetString("svadm.OperationLoggingCommon.RegistryKeyError"), "SOFTWARE\\Microsoft\\InetStp\\InstallPath");
				if(verbose)
				{
					Console.WriteLine("addlogging: " + error);
				}
				throw new Exception(error);
			}
			string installPath = key.GetValue("InstallPath").ToString();
			key.Close();
			string location = null;

			string rootKey = "SOFTWARE\\Microsoft\\Shared Tools\\Web Server Extensions\\15.0";
			key = Registry.LocalMachine.OpenSubKey(rootKey);
			if(key == null)
			{
				string regkey = "SOFTWARE\\Microsoft\\Shared Tools\\Web Server Extensions\\15.0";
				string error = string.Format(rm.GetString("svadm.OperationLoggingCommon.RegistryKeyError"), regkey);
				if(verbose)
				{
					Console.WriteLine("addlogging: " + error);
				}
				throw new Exception(error);
			}
			// Location is the server's install root, used below for BIN, TEMPLATE\LAYOUTS and
			// ISAPI.
			location = key.GetValue("Location").ToString();
			if(verbose)
			{
				// create the csv list of applications
				StringWriter writer = new StringWriter();
				// Joins the web roots with commas for the verbose output. Two roots A and B print
				// as "A,B".
				for(int i = 0; i < webs.Count; i++)
				{
					if(i > 0)
						writer.Write(",");
					writer.Write(webs[i].ToString());
				}
				writer.Close();

				// output information
				Console.WriteLine(string.Format(rm.GetString("svadm.OperationLoggingCommon.VerboseWebRoot"), writer.ToString()));
				Console.WriteLine(string.Format(rm.GetString("svadm.OperationLoggingCommon.VerboseLocation"), location));
				Console.WriteLine(string.Format(rm.GetString("svadm.OperationLoggingCommon.VerboseInstallPath"), installPath));
			}
			key.Close();
			// set all of the global variables
			webRoots = (string[])webs.ToArray(typeof(string));
			this.location = location;
			this.installPath = installPath;			
			this.installDirectory = strInstallationDir;
			if(installPath == null)
			{
				throw new Exception(rm.GetString("svadm.OperationLoggingCommon.MissingInstallationDirectory"));
			}


		}

		/// <summary>
        /// Enable logging
        /// </summary>
        /// <param name="pstrInstallationDirectory">installation directory</param>
        /// <param name="type">what kind of log are we addding</param>
        /// <param name="theIncludeStackTrace">should a stacktrace be printed</param>
        /// <param name="verbose">verbosity</param>
        /// <param name="theConfigUrl">an override web configuration</param>
        /// <param name="theAll">should all configured web applications data be used</param>
        /// <param name="theClear">should we delete the logs</param>
        /// <param name="theLevel">the level to log at (debug, info, warn, error, fatal, off)</param>
        /// <param name="async">should the logging be asynchronous anyway to prevent a wait</param>
        /// <param name="theClasses">Classes to add if level should be set for in NLog</param>
        /// <returns>true if any of the log configuration files was not present before</returns>
		public bool EnableLogging(String pstrInstallationDirectory, string type, bool theIncludeStackTrace, bool verbose, string theConfigUrl, bool theAll, bool theClear, string theLevel, bool async, string[] theClasses)
		{
            // true if any log configuration file was not present
			var isInstallationError = false; 

            // during initialization determine where things were installed
			Initialize(verbose, theConfigUrl, theAll, pstrInstallationDirectory);

			String location = this.location;
			String installPath = this.installPath;
			String installDirectory = this.installDirectory;



			// Every target array is sized from the number of web roots.
			string[] binDirectories = new string[webRoots.Length];
			for(int i = 0; i < webRoots.Length; i++)
			{
				binDirectories[i] = location + "\\BIN";
			}

			// Each web root gives two entries, the root and its bin, followed by three fixed
			// entries. With 2 roots that is 7 entries: indices 0 to 3 hold the roots and bins, 4
			// is LAYOUTS, 5 is ISAPI and 6 is installDirectory\admin.
			string[] webDirectories = new string[webRoots.Length * 2 + 3];
			for(int i = 0; i < webRoots.Length; i++)
			{
				webDirectories[i * 2] = webRoots[i];	
				webDirectories[i * 2 + 1] = webRoots[i]  + "\\bin";
			}
			webDirectories[webRoots.Length * 2] = location + "\\TEMPLATE\\LAYOUTS";
			webDirectories[webRoots.Length * 2 + 1] = location + "\\ISAPI";
			webDirectories[webRoots.Length * 2 + 2] = installDirectory + "\\admin";

			// This array follows the same layout with two fixed entries at the end, LAYOUTS and
			// the IIS install path. With 2 roots it has 6 entries.
			string[] w3wpDirectories = new String[webRoots.Length * 2 + 2];
			for(int i = 0; i < webRoots.Length; i++)
			{
				w3wpDirectories[i * 2] = webRoots[i];
				w3wpDirectories[i * 2 + 1] = webRoots[i] + "\\bin";
			}
			w3wpDirectories[webRoots.Length * 2] = location + "\\TEMPLATE\\LAYOUTS";
			w3wpDirectories[webRoots.Length * 2 + 1] = installPath;

            // set logging behavior for the client
			string logFileForTimer = installDirectory + "\\logs\\zentevex_timer.log";
			string logFileForSVService = installDirectory + "\\logs\\zentevex_svservice.log";
			string logFileForSVAdm = installDirectory + "\\logs\\zentevex_svadm.log";
			string logFileForCA = installDirectory + "\\logs\\zentevex_ca.log";
			string logFile = installDirectory + "\\logs\\zentevex.log";
			if(verbose)
			{
				Console.WriteLine(string.Format(rm.GetString("svadm.OperationLoggingCommon.VerboseLogFileLocation"), logFile));
				Console.WriteLine(string.Format(rm.GetString("svadm.OperationLoggingCommon.VerboseLogFileLocation"), logFileForTimer));
			}

            // generate the directive, copy it into the clients as appropriate, remove older log files if requested
            string directive = null;
            // The type picks the template. Any value other than timer, both, svservice, svadm or
            // ca falls through to the plain web directive. With theClear set, only the log files
            // of the chosen type are deleted.
            if (type == "timer")
            {
                directive = TIMER_LOG_DIRECTIVE.Replace("{timer_filename_placeholder}", logFileForTimer);
                directive = directive.Replace("{timer_level}", theLevel); 
                if (theClear && File.Exists(logFileForTimer))
                    File.Delete(logFileForTimer);
            }
            else if (type == "both")
            {
                directive = MASTER_LOG_DIRECTIVE.Replace("{timer_filename_placeholder}", logFileForTimer);
                directive = directive.Replace("{filename_placeholder}", logFile);
                directive = directive.Replace("{web_level}", theLevel);
                directive = directive.Replace("{timer_level}", theLevel);
                if (theClear && File.Exists(logFileForTimer))
                    File.Delete(logFileForTimer);
                if (theClear && File.Exists(logFile))
                    File.Delete(logFile);
            }
            else if (type == "svservice")
            {
                directive = SVSERVICE_MASTER_LOG_DIRECTIVE.Replace("{svservice_filename_placeholder}", logFileForSVService);
                directive = directive.Replace("{svservice_level}", theLevel);
                if (theClear && File.Exists(logFileForSVService))
                    File.Delete(logFileForSVService);
            }
            else if (type == "svadm")
            {
				directive = SVADM_MASTER_LOG_DIRECTIVE.Replace("{svadm_filename_placeholder}", logFileForSVAdm);
				directive = directive.Replace("{svadm_level}", theLevel);
                if (theClear && File.Exists(logFileForSVAdm))
                    File.Delete(logFileForSVAdm);
            }
			else if (type == "ca")
			{
				directive = CA_LOG_DIRECTIVE.Replace("{ca_filename_placeholder}", logFileForCA);
				directive = directive.Replace("{ca_level}", theLevel);
				if (theClear && File.Exists(logFileForCA))
					File.Delete(logFileForCA);
            }
            else
            {
				directive = LOG_DIRECTIVE;
                directive = directive.Replace("{filename_placeholder}", logFile);
                directive = directive.Replace("{web_level}", theLevel);
                if (theClear && File.Exists(logFile))
                    File.Delete(logFile);
            }

			// ok now we might not have a stacktrace so generate that part of the directive
			if(theIncludeStackTrace)
            {
                // Replaces the call site field in every appender layout with the top five stack
                // frames.
                directive = directive.Replace("${callsite}", "${stacktrace:topFrames=5}");
            }

            // check to see if async is set
            if (async)
            {
                directive = directive.Replace("{async_directive}", "async=\"true\"");
            }
            else
            {
                directive = directive.Replace("{async_directive}", "");
            }
            
            // now we check to see if any classes apply (add new logger elements as appropriate).
		    if(theClasses!=null&&(theClasses.Length>0))
			{
				// load a copy to make modifications
                var doc = new XmlDocument();
			    doc.LoadXml(directive);
                // create proper namespace to use querying
			    var mgr = SVCoreUtility.LoadXmlNamespace(doc);
			    mgr.AddNamespace("svpre", "http://www.nlog-project.org/schemas/NLog.xsd");

                // find the regular logger element (as a baseline for the others)
               var baseNode = doc.SelectSingleNode("/svpre:nlog/svpre:rules/svpre:logger", mgr);

                // Duplicate number of nodes necessary (one for each node...note that 1 already exists).
			    for(int i=0,siz=theClasses.Length;i<siz-1;i++)
			    {
				    var newNode = baseNode.CloneNode(true);
				    baseNode.ParentNode.InsertAfter(newNode, baseNode);
			    }

                // match the number of nodes up to the names in the classes array.
			    var list = doc.SelectNodes("/svpre:nlog/svpre:rules/svpre:logger", mgr);
			    // Names are assigned only when the counts match. A directive that already has two
			    // loggers, like the timer-and-web one, ends up with one logger too many, and then
			    // no names are changed.
			    if(list.Count==theClasses.Length)
			    {   // when there are the same number of class names as logger nodes copy the name as an attribute
				    for(int i=0,siz=theClasses.Length;i<siz;i++)
                        list[i].Attributes["name"].Value = theClasses[i];
			    }

                // convert it back to a raw xml string again
                directive = SVUtility.GetString(doc);
			}

			// This checks only the directory from SVCoreUtility, not the parameter. When that
			// lookup is empty, nothing is written for svservice, svadm or ca, even though
			// Initialize accepted the fallback directory.
			var isInstallDirExists = !String.IsNullOrEmpty(SVCoreUtility.GetInstallationDirectory());
			if(type == "svservice")
			{ // client side responsibility
				if(isInstallDirExists)
				{
					// The same directive goes to both the .exe.nlog and the .nlog file name.
					// ChangePermission runs only on the second one.
					var tempLog = installDirectory + "\\bin\\svservice.exe.nlog";
					using(var sw = new StreamWriter(tempLog))
						sw.Write(directive);
					tempLog = installDirectory + "\\bin\\svservice.nlog";
					using(var sw = new StreamWriter(tempLog))
					   sw.Write(directive);

					ChangePermission(tempLog);
				}
			}
			else if (type == "svadm")
			{ // client side responsibility
				if(isInstallDirExists)
				{
					var tempLog = installDirectory + "\\bin\\svadm.exe.nlog";
					using (var sw = new StreamWriter(tempLog))
						sw.Write(directive);
					tempLog = installDirectory + "\\bin\\svadm.nlog";
					using (var sw = new StreamWriter(tempLog))
						sw.Write(directive);
					ChangePermission(tempLog);
				}
			}
			else if (type == "ca")
			{
				if(isInstallDirExists)
				{
					var tempLog = installDirectory + "\\admin\\web.nlog";
					using (var sw = new StreamWriter(tempLog))
						sw.Write(directive);
					ChangePermission(tempLog);
				}
			}
			else
			{
				// write the err log to disk for each of the bin directories
				for(int i=0, siz=binDirectories.Length;i<siz;i++)
				{
					if(verbose)
					{
						Console.WriteLine(string.Format(rm.GetString("svadm.OperationLoggingCommon.VerboseAddedLoggingDirectives"), binDirectories[i]));
						Console.WriteLine(string.Format(rm.GetString("svadm.OperationLoggingCommon.VerboseWebNLogWriting"), binDirectories[i]));
					}
					String webFile = binDirectories[i] + "\\OWSTIMER.exe.nlog";
                    // The existence check comes before the write. After the write the file always
                    // exists, so the return value would otherwise never report a file that was
                    // missing.
                    if(!isInstallationError&&!File.Exists(webFile))
                        isInstallationError = true;

					using(var sw = new StreamWriter(webFile))
						sw.Write(directive);
					ChangePermission(webFile);
				}

				// write the err log to disk for each of the web application directories
				for(int i=0, siz=webDirectories.Length;i<siz;i++)
				{
					if(verbose)
					{
						Console.WriteLine(string.Format(rm.GetString("svadm.OperationLoggingCommon.VerboseAddedLoggingDirectives"), webDirectories[i]));
						Console.WriteLine(string.Format(rm.GetString("svadm.OperationLoggingCommon.VerboseWebNLogWriting"), webDirectories[i]));
					}
					var fileName = webDirectories[i] + "\\web.nlog";
					FileInfo file = new FileInfo(fileName);
					// Web targets whose directory does not exist are skipped. The BIN and w3wp
					// targets are written without this check.
					if(file.Directory.Exists)
					{ // client side may not have a specific directory
					    if(!isInstallationError&&!File.Exists(fileName))
                            isInstallationError = true;

						using(var sw = new StreamWriter(fileName))
							sw.Write(directive);
						ChangePermission(fileName);
					}
				}

				// write the err log to disk for each of the w3wp application directories
				for(int i=0, siz=w3wpDirectories.Length;i<siz;i++)
				{
					if(verbose)
					{
						Console.WriteLine(string.Format(rm.GetString("svadm.OperationLoggingCommon.VerboseAddedLoggingDirectives"), w3wpDirectories[i]));
						Console.WriteLine(string.Format(rm.GetString("svadm.OperationLoggingCommon.VerboseW3wpNLogWriting"), w3wpDirectories[i]));
					}
					String w3wpFile = w3wpDirectories[i] + "\\w3wp.exe.nlog";
                    if(!isInstallationError&&!File.Exists(w3wpFile))
                            isInstallationError = true;

					using(var sw = new StreamWriter(w3wpFile))
					    sw.Write(directive);
					ChangePermission(w3wpFile);
				}
			}
			// Returns true when at least one of the BIN, web or w3wp configuration files did not
			// exist before this run. The svservice, svadm and ca branches never set it.
			return isInstallationError;
		}



        /// <summary>
        /// Disable logging
        /// </summary>
        /// <param name="theClear">delete previous log files</param>
        /// <param name="pstrInstallationDirectory">installation directory</param>
		public void DisableLogging(bool theClear, String pstrInstallationDirectory)
		{
            // initialize the global variables appropriately
			Initialize(false, null, true, pstrInstallationDirectory);

			String location = this.location; // physical location of SharePoint server site
			String installPath = this.installPath; // installPath of SharePoint configuration directory
			String installDirectory = this.installDirectory;

			
			// These arrays are built the same way as in EnableLogging so that the same files are
			// found again.
			string[] binDirectories = new string[webRoots.Length*2];
			for(int i = 0; i < webRoots.Length; i++)
			{
				binDirectories[i*2] = location + "\\BIN";
			}

			string[] webDirectories = new string[webRoots.Length * 2 + 3];
			for(int i = 0; i < webRoots.Length; i++)
			{
				webDirectories[i * 2] = webRoots[i];	
				webDirectories[i * 2 + 1] = webRoots[i]  + "\\bin";
			}
			webDirectories[webRoots.Length * 2]  = location + "\\TEMPLATE\\LAYOUTS";
			webDirectories[webRoots.Length * 2 + 1] = location + "\\ISAPI";
			webDirectories[webRoots.Length * 2 + 2] = installDirectory + "\\admin";

			string[] w3wpDirectories = new String[webRoots.Length * 2 + 2];
			for(int i = 0; i < webRoots.Length; i++)
			{
				w3wpDirectories[i * 2] = webRoots[i];
				w3wpDirectories[i * 2 + 1] = webRoots[i] + "\\bin";
			}
			w3wpDirectories[webRoots.Length * 2] = location + "\\TEMPLATE\\LAYOUTS";
			w3wpDirectories[webRoots.Length * 2 + 1] = installPath;


			// remove the error directive to the client. Remove logs if clear is set.
			for(int i=0, siz=binDirectories.Length;i<siz;i++)
			{
				if(File.Exists(binDirectories[i] + "\\OWSTIMER.exe.nlog"))
				{
					string nlogContent = SVUtility.ReadFile(binDirectories[i] + "\\OWSTIMER.exe.nlog");
					var sm = new StringManipulator(nlogContent);				
					// Each pass removes one logger element: from "<logger " up to the next ">",
					// then that closing character. The loop repeats until no logger remains. The
					// appenders are kept, so the file still loads but has no rules.
					while(sm.Find("<logger ", StringManipulator.FindType.CaseSensitive,StringManipulator.PositionType.PositionAtStart).Position!=-1)
					{
						sm.ReplaceUntil("", ">");
						sm.Replace("", 1);
					}
					nlogContent = sm.Value;
					SVUtility.WriteFile(binDirectories[i] + "\\OWSTIMER.exe.nlog", nlogContent);					
				}
			}

			for(int i=0, siz=webDirectories.Length;i<siz;i++)
			{
				if(File.Exists(webDirectories[i] + "\\web.nlog"))
				{
					string nlogContent = SVUtility.ReadFile(webDirectories[i] + "\\web.nlog");
					var sm = new StringManipulator(nlogContent);
					while(sm.Find("<logger ", StringManipulator.FindType.CaseSensitive,StringManipulator.PositionType.PositionAtStart).Position!=-1)
					{
						sm.ReplaceUntil("", ">");
						sm.Replace("", 1);
					}
					nlogContent = sm.Value;
					SVUtility.WriteFile(webDirectories[i] + "\\web.nlog", nlogContent);					
				}				
			}

			for(int i=0, siz=w3wpDirectories.Length;i<siz;i++)
			{
				if(File.Exists(w3wpDirectories[i] + "\\w3wp.exe.nlog"))
				{
					string nlogContent = SVUtility.ReadFile(w3wpDirectories[i] + "\\w3wp.exe.nlog");
					var sm = new StringManipulator(nlogContent);
					while(sm.Find("<logger ", StringManipulator.FindType.CaseSensitive,StringManipulator.PositionType.PositionAtStart).Position!=-1)
					{
						sm.ReplaceUntil("", ">");
						sm.Replace("", 1);
					}	
					nlogContent = sm.Value;
					SVUtility.WriteFile(w3wpDirectories[i] + "\\w3wp.exe.nlog", nlogContent);					
				}				
			}

			// The svservice, svadm and central administration files are handled the same way. Each
			// file is rewritten only if it exists.
			if(File.Exists(installDirectory + "\\bin\\svservice.exe.nlog"))
			{
				string nlogContent = SVUtility.ReadFile(installDirectory + "\\bin\\svservice.exe.nlog");
				var sm = new StringManipulator(nlogContent);
				while(sm.Find("<logger ", StringManipulator.FindType.CaseSensitive,StringManipulator.PositionType.PositionAtStart).Position!=-1)
				{
					sm.ReplaceUntil("", ">");
					sm.Replace("", 1);
				}
				nlogContent = sm.Value;
				SVUtility.WriteFile(installDirectory + "\\bin\\svservice.exe.nlog", nlogContent);					
			}

			if(File.Exists(installDirectory + "\\bin\\svservice.nlog"))
			{
				string nlogContent = SVUtility.ReadFile(installDirectory + "\\bin\\svservice.nlog");
				var sm = new StringManipulator(nlogContent);
				while(sm.Find("<logger ", StringManipulator.FindType.CaseSensitive,StringManipulator.PositionType.PositionAtStart).Position!=-1)
				{
					sm.ReplaceUntil("", ">");
					sm.Replace("", 1);
				}
				nlogContent = sm.Value;
				SVUtility.WriteFile(installDirectory + "\\bin\\svservice.nlog", nlogContent);					
			}

			if(File.Exists(installDirectory + "\\bin\\svadm.exe.nlog"))
			{
				string nlogContent = SVUtility.ReadFile(installDirectory + "\\bin\\svadm.exe.nlog");
				var sm = new StringManipulator(nlogContent);
				while(sm.Find("<logger ", StringManipulator.FindType.CaseSensitive,StringManipulator.PositionType.PositionAtStart).Position!=-1)
				{
					sm.ReplaceUntil("", ">");
					sm.Replace("", 1);
				}
				nlogContent = sm.Value;
				SVUtility.WriteFile(installDirectory + "\\bin\\svadm.exe.nlog", nlogContent);					
			}

			if(File.Exists(installDirectory + "\\bin\\svadm.nlog"))
			{
				string nlogContent = SVUtility.ReadFile(installDirectory + "\\bin\\svadm.nlog");
				var sm = new StringManipulator(nlogContent);
				while(sm.Find("<logger ", StringManipulator.FindType.CaseSensitive,StringManipulator.PositionType.PositionAtStart).Position!=-1)
				{
					sm.ReplaceUntil("", ">");
					sm.Replace("", 1);
				}
				nlogContent = sm.Value;
				SVUtility.WriteFile(installDirectory + "\\bin\\svadm.nlog", nlogContent);					
			}

			if(File.Exists(installDirectory + "\\admin\\web.nlog"))
			{
				string nlogContent = SVUtility.ReadFile(installDirectory + "\\admin\\web.nlog");
				var sm = new StringManipulator(nlogContent);
				while(sm.Find("<logger ", StringManipulator.FindType.CaseSensitive,StringManipulator.PositionType.PositionAtStart).Position!=-1)
				{
					sm.ReplaceUntil("", ">");
					sm.Replace("", 1);
				}
				nlogContent = sm.Value;
				SVUtility.WriteFile(installDirectory + "\\admin\\web.nlog", nlogContent);					
			}

			// Deletes the timer, svservice, ca and main log files. Missing files are skipped.
			if(theClear)
			{
				String logFileForTimer = installDirectory + "\\logs\\zentevex_timer.log";
				String logFileForSVService = installDirectory + "\\logs\\zentevex_svservice.log";
				String logFileForCA = installDirectory + "\\logs\\zentevex_ca.log";
				String logFile = installDirectory + "\\logs\\zentevex.log";

				if(File.Exists(logFileForTimer))
					File.Delete(logFileForTimer);
				if(File.Exists(logFileForSVService))
					File.Delete(logFileForSVService);
				if(File.Exists(logFileForCA))
					File.Delete(logFileForCA);	
				if(File.Exists(logFile))
					File.Delete(logFile);
			}			
		}
	}
}
