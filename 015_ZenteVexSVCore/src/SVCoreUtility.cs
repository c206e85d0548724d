/*
 * Static helpers for a SharePoint-hosted workflow system. They open site and web pairs under the
 * caller's user token or an elevated identity, add role assignments to list items, folders and
 * libraries, reconcile attachment and history XML stored on list items, and read farm,
 * web-application, IIS and registry settings. Alongside these sit file, CAB and zip helpers, XPath
 * and namespace utilities, XML and binary serialization, MD5 signatures, fixed date formats and
 * string-to-type conversion. Most SharePoint work goes through RunWithElevatedPrivileges or
 * GetSharePointImpersonator. Those two choose between SPSecurity elevation and a disposable
 * impersonator, based on whether an SPContext exists and on a global configuration key. Every
 * method shares the same three static loggers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Ionic.Zip;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Claims;
using Microsoft.SharePoint.Utilities;
using Microsoft.Win32;
using RaltaFen.DataAccessLayer;
using RaltaFen.SQL;


namespace ZenteVex.SVCore {
	/// <summary>
	/// Holds no per-instance state: everything is static. The only shared mutable data are the
	/// revision token and the three loggers, all set once during type initialization.
	/// </summary>
	public class SVCoreUtility {
		/// <summary>
		/// Feature identifiers are kept as plain strings so callers can compare them or pass them
		/// on by text. Nothing in this class reads them.
		/// </summary>
		public static string WORKFLOWSITECOLLECTIONFEATUREGUID = "e21fc3a4-3eb7-40a6-8407-02fa494d17dd";
		public static string WORKFLOWWEBAPPLICATIONFEATUREGUID = "b4fe549e-2a36-41fe-9de3-173e7d8edd0e";
		public static string PROCESSSTATUSLISTFEATUREGUID = "5BBB07C0-C09B-11DC-95FF-0800200C9A66";
		public static string PROCESSCONTROLLEDFORMLISTFEATUREGUID = "B46E8252-2A45-4526-B629-F6719D61717B";
		public static string PROCESSCONTROLLEDDOCUMENTLIBRARYFEATUREGUID = "455A7231-E0A7-4E09-97EB-C2A39C538840";
		public static string ASSIGNMENTSTATUSLISTFEATUREGUID = "8F94A5D0-C0CB-11DC-95FF-0800200C9A66";

		/// <summary>
		/// Filled once by the static constructor and only read afterwards through GetRevision.
		/// </summary>
		private static string revision = null;


		/// <summary>
		/// Extracts the revision number from a keyword-expansion string. It splits on single spaces
		/// and takes the fourth token, which is the number that follows the file name.
		/// </summary>
		static SVCoreUtility() {
			string id = "Revision: $Id: SVCoreUtility.cs 81613 2015-05-15 06:11:30Z jdoe $";
			// The split is on single spaces, so extra spaces in the string would create empty
			// tokens and shift the index.
			string[] splitId = id.Split(' ');
			// Index 3 assumes the fixed layout "Revision:", "$Id:", file name, number. A shorter
			// string would throw IndexOutOfRangeException while the type initializes, and that
			// would make the whole class unusable.
			revision = splitId[3];
		}


		/// <summary>
		/// The impersonation helpers log this value at debug level so log files show which build
		/// handled the call.
		/// </summary>
		public static string GetRevision() { return revision; }

		/// <summary>
		/// Inside a static field initializer, GetCurrentMethod resolves to the type initializer, so
		/// DeclaringType is this class and the logger is named after it without a hard-coded
		/// string.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// The trace and timer loggers use prefixed names so they can be turned on or off
		/// separately from the main logger. Almost every method brackets its work with
		/// trace_logger.Entering and Exiting.
		/// </summary>
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());


		/// <summary>
		/// This function returns an allocated Impersonation object that 
		/// impersonates the AppPool identity. This function must be called 
		/// before any functions that make SharePoint object instances
		/// (i.e. SPSite, SPWeb...). Because SharePoint code normally uses
		/// the current authenticated server end-user's identity to allow or
		/// deny access for the operation, this function causes the SharePoint
		/// operations to run with full administrative access.
		/// </summary>
		///
		/// <returns>An allocated RevertToAppPool object.</returns>
		public static RevertToAppPool AssumeAppPoolIdentity() {
			trace_logger.Entering();

			// The value handed back is whatever UseAppPoolIdentity returns on the new instance,
			// not the freshly built object itself. The caller owns it and must dispose of it to
			// end the identity switch.
			RevertToAppPool appPoolImpersonator = new RevertToAppPool().UseAppPoolIdentity();

			trace_logger.Exiting();

			return appPoolImpersonator;
		}


		/// <summary>
		/// Returns an impersonator that is already active. Every caller in this class wraps it in a
		/// using block or disposes of it in a finally block, and new callers must do the same so
		/// the thread identity is restored.
		/// </summary>
		public static ISVCoreImpersonator GetSharePointImpersonator() {
			trace_logger.Entering();

			if (logger.IsDebugEnabled) {
				logger.Debug("ZenteVex Version: {0}", GetRevision());
			}

			// Impersonate is called right after construction, so the identity switch has already
			// happened when this method returns.
			ISVCoreImpersonator impersonator = new SVCoreSharePointImpersonatorWindowsImpl().Impersonate();

			trace_logger.Exiting();

			return impersonator;
		}


		/// <summary>
		/// Runs the delegate under one of three identities. With an SPContext and the configuration
		/// key true, it uses SPSecurity elevation and falls back to the legacy impersonator on any
		/// exception. With an SPContext and the key false, it uses the impersonator only. With no
		/// SPContext, it also uses the impersonator only. In the fallback path the delegate can run
		/// a second time after partly running once, so delegates passed here should tolerate
		/// repetition.
		/// </summary>
		public static void RunWithElevatedPrivileges(SPSecurity.CodeToRunElevated secureCode) {
			trace_logger.Entering();

			if (logger.IsDebugEnabled) {
				logger.Debug("ZenteVex Version: {0}", GetRevision());
			}
            // SPSecurity.RunWithElevatedPrivileges is only attempted when an SPContext exists, so
            // timer jobs, services and console callers always take the impersonator branch.
            if (SPContext.Current != null)
            {

                IGlobalConfiguration globalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
                // The configuration value defaults to "true" when absent. IsAffirmative accepts
                // only true, on, 1 or yes in any case, so a misspelled value such as "ture"
                // disables elevation.
                bool useElevatedPrv = IsAffirmative(globalConfiguration.GetValue("UseSharePointElevatedPrivileges", "true"));

                if (useElevatedPrv)
                {
                    logger.Info("UseSharePointElevatedPrivileges key is true.");
                    try
                    {

                        logger.Info("SPContext found. Going to run code with elevated privileges.");
                        // Exceptions thrown by the delegate itself also land in the catch below,
                        // not only failures of the elevation mechanism.
                        SPSecurity.RunWithElevatedPrivileges(secureCode);

                    }

                    catch (Exception ex)
                    {

                        logger.Debug("Exception thrown on running code with elevated privileges. Going to try legacy impersonation:{0}{1}{2}", ex.Message, Environment.NewLine, ex.StackTrace);
                        // The impersonator is disposed of at the end of the using block, which
                        // restores the previous identity even if the delegate throws again. That
                        // second exception propagates to the caller.
                        using (SVCoreUtility.GetSharePointImpersonator())
                        {
                            secureCode();
                        }

                    }

                }
                else
                {
                    logger.Info("UseSharePointElevatedPrivileges key is false.");
                    // Configuration turned elevation off, so only the Windows impersonator is used
                    // even though an SPContext exists.
                    using (GetSharePointImpersonator())
                    {
                        secureCode();
                    }

                }
            }
            else
            {
                logger.Warn("SPContext not found. Trying standard impersonation.");

                // With no SPContext there is no web request, so the impersonator alone decides
                // which identity the delegate runs under.
                using (GetSharePointImpersonator())
                {
                    secureCode();
                }
            }

			trace_logger.Exiting();
		}


		/// <summary>
		/// Chooses the database impersonator by inspecting the configured connection string. If it
		/// asks for Windows integrated authentication, a Windows impersonator built from the same
		/// configuration is activated. Otherwise, or when the key is missing, a TrivialImpersonator
		/// is returned so callers can always dispose of the result the same way.
		/// </summary>
		public static ISVCoreImpersonator GetDatabaseImpersonator(IGlobalConfiguration theConfiguration) {
			trace_logger.Entering();

			if (logger.IsDebugEnabled) { 
				logger.Debug("ZenteVex Version: {0}", GetRevision());
			}

			ISVCoreImpersonator impersonator = null;

			// A null value means the key is absent. That case is handled by the final else and
			// also yields the trivial impersonator.
			string conn = theConfiguration.GetValue("SqlConnection");

			if (conn != null) {

				// The matches are plain case-insensitive substring tests. "Integrated
				// Security=SSPI" matches through "sspi", but "Integrated Security = true" with
				// spaces does not, and any other occurrence of "sspi" in the string also counts as
				// integrated.
				if ((conn.ToLower().IndexOf("sspi") > -1) || (conn.ToLower().IndexOf("integrated security=true") > -1) ||
						(conn.ToLower().IndexOf("trusted_connection=true") > -1) ||
						(conn.ToLower().IndexOf("trusted_connection=yes") > -1)) {
					impersonator = new SVCoreDatabaseImpersonatorWindowsImpl(theConfiguration).Impersonate();
				} else {
					// The connection string carries its own credentials here, so no Windows
					// identity switch is made.
					impersonator = new TrivialImpersonator();
				}

			} else {
				impersonator = new TrivialImpersonator();
			}

			trace_logger.Exiting();

			return impersonator;
		}


		/// <summary>
		/// Resolves the global configuration for the given context and then applies the
		/// connection-string test of the overload above.
		/// </summary>
		public static ISVCoreImpersonator GetDatabaseImpersonator(SVConfigurationContext theConfigurationContext) {
			trace_logger.Entering();

			IGlobalConfiguration globalConfiguration = 
					GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(theConfigurationContext);
			ISVCoreImpersonator impersonator = GetDatabaseImpersonator(globalConfiguration);

			trace_logger.Exiting();

			return impersonator;
		}


		/// <summary>
		/// Reads the whole file as text with StreamReader's default encoding detection. Errors are
		/// logged in full and rethrown to the caller.
		/// </summary>
		public static string ReadFile(string theFilename) {
			trace_logger.Entering();
		
			if (logger.IsDebugEnabled) { 
				logger.Debug("File Name: {0}", theFilename);
			}

			try {

				using(StreamReader sr = new StreamReader(theFilename)) {
					// Exiting is logged before ReadToEnd runs, so a read failure still shows a
					// completed trace pair.
					trace_logger.Exiting();

					return sr.ReadToEnd();
				}

			} catch(Exception e) {
				logger.Error("An exception was thrown: {0}", e.ToString());
				throw e;
			}

		}


		/// <summary>
		/// Unpacks every file from a CAB into theDirectory by running the Windows expand tool in
		/// that directory. No exit code or output is checked.
		/// </summary>
		public static void ExpandCab(string theDirectory, string theCabName) {
			trace_logger.Entering();

			System.Diagnostics.Process process = new System.Diagnostics.Process();
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.RedirectStandardOutput = true;
			process.StartInfo.FileName = "expand.exe";

			FileInfo fi = new FileInfo(theCabName);

			// "-F:*" selects all files. The cabinet is passed as a quoted full path, because the
			// working directory changes to theDirectory and a relative name would no longer
			// resolve. The trailing "." makes the working directory the destination.
			process.StartInfo.Arguments = "-F:* \"" + fi.FullName + "\" .";
			process.StartInfo.CreateNoWindow = true;
			process.StartInfo.WorkingDirectory = theDirectory;
			process.Start();

			// Standard output is drained before waiting. Otherwise the child could block on a full
			// pipe and never exit.
			process.StandardOutput.ReadToEnd();

			// Waits at most 30000 ms and then returns whether or not the tool has finished. A very
			// large cabinet may still be expanding after this method returns.
			process.WaitForExit(30000);

			trace_logger.Exiting();
		}


		/// <summary>
		/// Builds the subdirectory part of a makecab directive file. For each subdirectory it
		/// writes a DestinationDir line followed by the quoted relative path of each file, then
		/// recurses. Depth is raised before the check, so MaxDepth 1 lists immediate subdirectories
		/// only. Example: theDirectory holding sub "a" with f.txt gives ".Set DestinationDir=a"
		/// then "\"a\\f.txt\"", each ending in CRLF.
		/// </summary>
		private static string ScanCabDirs(string theDirectory, int Depth, int MaxDepth, string PathPrefix) {

			string retval = "";

			// The top call passes 0, so the first level runs at Depth 1. Recursive calls then
			// start at 2 and return an empty string when MaxDepth is 1.
			Depth++;

			if (Depth > MaxDepth) {
				return retval;
			}

			string[] dirFiles = Directory.GetDirectories(theDirectory);

			// All sibling directories at one level are emitted before any deeper level, because
			// the recursion happens in the separate loop below.
			for (int i = 0; i < dirFiles.Length; i++) {
				string stmp = new DirectoryInfo(dirFiles[i]).Name;
				stmp = Path.Combine(PathPrefix, stmp);

				retval += ".Set DestinationDir=" + stmp;
				retval += "\r\n";

				string[] files = Directory.GetFiles(dirFiles[i]);

				for (int j = 0; j < files.Length; j++) {
					retval += "\"" + stmp + "\\" + new FileInfo(files[j]).Name + "\"";
					retval += "\r\n";
				}
			}

			// PathPrefix grows by one segment per level. A file g.txt in a\b is therefore written
			// as "a\\b\\g.txt", relative to the working directory makecab runs in.
			for (int i = 0; i < dirFiles.Length; i++) {
				string stmp = new DirectoryInfo(dirFiles[i]).Name;
				stmp = Path.Combine(PathPrefix, stmp);
				retval += ScanCabDirs(dirFiles[i], Depth, MaxDepth, stmp);
			}

			return retval;
		}


		/// <summary>
		/// Default depth 1 packs the top-level files plus one level of subdirectories.
		/// </summary>
		public static void MakeCab(string theDirectory, string theCabName) {
			MakeCab(theDirectory, theCabName, 1);
		}


		/// <summary>
		/// Writes a directive file into theDirectory, runs makecab there, then deletes the
		/// directive file. The cabinet is written to a CAB subfolder of theDirectory under the name
		/// given. Files deeper than MaxDepth levels are left out.
		/// </summary>
		public static void MakeCab(string theDirectory, string theCabName, int MaxDepth) {
			trace_logger.Entering();

			// Trailing backslashes are stripped so the "\\dir.ddf" appended below gives exactly
			// one separator.
			while (theDirectory.EndsWith("\\")) {
				theDirectory = theDirectory.Substring(0, theDirectory.Length - 1);
			}

			// The file list is taken before dir.ddf is written, so the directive file does not
			// list itself unless a leftover dir.ddf already exists.
			string[] files = Directory.GetFiles(theDirectory);

			// DiskDirectory1=CAB places the output in a CAB subfolder of the working directory.
			// The size thresholds and the 10000 file count bound what one cabinet may hold.
			// UniqueFiles OFF allows the same file name to appear in different destination
			// folders.
			string ddf = "\r\n" +
					".OPTION EXPLICIT\r\n" +
					".Set CabinetNameTemplate=" + theCabName + "\r\n" +
					".Set CompressionType=MSZIP\r\n" +
					".Set UniqueFiles=\"OFF\"\r\n" +
					".Set Cabinet=on\r\n" +
					".Set DiskDirectory1=CAB\r\n" +
					".Set FolderSizeThreshold=200000000\r\n" +
					".Set Compress=on\r\n" +
					".Set MaxDiskFileCount=10000\r\n" +
					".Set MaxDiskSize=200000000\r\n";

			for (int i = 0; i < files.Length; i++) {
				ddf += "\"" + new FileInfo(files[i]).Name + "\"";
				ddf += "\r\n";
			}

			int Depth = 0;

			// The subdirectory entries come after the root file names, so root files stay in the
			// cabinet root and each DestinationDir line applies to the files listed after it.
			ddf += ScanCabDirs(theDirectory, Depth, MaxDepth, "");

			string ddfFileName = theDirectory + "\\dir.ddf";

			// Encoding.Default is the system ANSI code page, which makecab reads. Names outside
			// that code page would not survive the round trip.
			SVCoreUtility.WriteFile(ddfFileName, ddf, System.Text.Encoding.Default);

			System.Diagnostics.Process process = new System.Diagnostics.Process();
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.RedirectStandardOutput = true;
			process.StartInfo.FileName = "makecab.exe";

			// The directive file is named relatively because WorkingDirectory is set to
			// theDirectory below.
			process.StartInfo.Arguments = "/f dir.ddf";
			process.StartInfo.CreateNoWindow = true;
			process.StartInfo.WorkingDirectory = theDirectory;
			process.Start();

			// Output is read to the end before waiting, for the same pipe reason as in ExpandCab.
			// The text is logged only at debug level.
			string stdout = process.StandardOutput.ReadToEnd();

			process.WaitForExit(30000);

			// The directive file is deleted after at most 30000 ms of waiting, whether or not
			// makecab has exited.
			System.IO.File.Delete(ddfFileName);

			if (logger.IsDebugEnabled) {
				logger.Debug("makecab.exe output: {0}", stdout);
			}

			trace_logger.Exiting();
		}


		/// <summary>
		/// StreamWriter with only a path overwrites any existing file and writes UTF-8 without a
		/// byte-order mark. Failures are logged and rethrown.
		/// </summary>
		public static void WriteFile(string theFilename, string theContents) {
			trace_logger.Entering();

			try {

				using(StreamWriter sw = new StreamWriter(theFilename)) {
					sw.Write(theContents);

					trace_logger.Exiting();
				}

			} catch(Exception e) {
				logger.Error("Exception thrown: {0}", e.ToString());
				throw e;
			}
		}


		/// <summary>
		/// Passing false for append truncates any existing file. The caller picks the encoding, as
		/// MakeCab does with the ANSI code page.
		/// </summary>
		public static void WriteFile(string theFilename, string theContents, System.Text.Encoding pobjEncoding) {
			trace_logger.Entering();

			try {

				using(StreamWriter sw = new StreamWriter(theFilename, false, pobjEncoding)) {
					sw.Write(theContents);
					trace_logger.Exiting();
				}

			} catch(Exception e) {
				logger.Error("Exception thrown: {0}", e.ToString());
				throw e;
			}
		}


		/// <summary>
		/// Reads the whole file into one array sized from the file length. The length is cast to
		/// int, so the file must be under 2 GB. No tracing is done here, and any exception reaches
		/// the caller after the stream is closed.
		/// </summary>
		public static byte[] ReadFileBinary(string theFilename) {

			FileStream fs = null;
			byte[] buffer = null;

			try {

				// The size is taken before opening the file, so the buffer matches the length at
				// that moment.
				int bytesLeft = (int)new FileInfo(theFilename).Length;

				buffer = new byte[bytesLeft];
				fs = System.IO.File.OpenRead(theFilename);

				int offset = 0;
				// Read may return fewer bytes than requested, so the loop keeps advancing offset
				// and reducing bytesLeft until the buffer is full.
				while (bytesLeft > 0) {
					int bytesRead = fs.Read(buffer, offset, bytesLeft);
					offset += bytesRead;
					bytesLeft -= bytesRead;
				}

			} finally {

				if (fs != null) {
					fs.Close();
				}

			}

			return buffer;
		}
		/// <summary>
		/// Creates or truncates the file and writes the whole array. Errors are logged at warning
		/// level, unlike the text writers, and then rethrown.
		/// </summary>
		public static void WriteFileBinary(string theFilename, byte[] theContents) {
			trace_logger.Entering();

			try {

				// FileMode.Create replaces an existing file of the same name rather than appending
				// to it.
				using(FileStream fs = new FileStream(theFilename, System.IO.FileMode.Create)) {
					fs.Write(theContents, 0, theContents.Length);
				}

				trace_logger.Exiting();

			} catch(Exception e) {
				logger.Warn("Exception thrown: {0}", e.ToString());
				throw e;
			}
		}


		/// <summary>
		/// Rewrites a Base64 string so it can travel as a query-string value, then moves the first
		/// letter to the front. The substitution is one-way, because a Z, P or G in the result may
		/// come either from the original letter or from a substituted symbol.
		/// </summary>
		public static string HtmlizeBase64(string theBase64) {

			// ## Derived from System.Convert.ToBase64String.
			// Valid Base64 characters:
			// [A-Z][a-z][0-9] + /
			// (= is used for padding)
			// ## From SPUtility.GetGenerateVersionFromUrl
			// Strings passed as GET arguments to pages may
			// not contain [/][+][=].
			// The [/][+][=] characters are substituted with [Z][P][G]
			// (respectively).  Since this happens 99% of the time to the first character
			// in the Base64 string, I then move the beginning character so that the
			// [Z][P][G] characters occur there...  This will lead to 'cleaner' GUIDs.

			string stmp = theBase64;

			// Do the substitution.
			stmp = stmp.Replace("/", "Z");
			// The three replacements run in order on the whole string, so every slash, plus and
			// equals sign is replaced, not only the leading one.
			stmp = stmp.Replace("+", "P");
			stmp = stmp.Replace("=", "G");


			// Move the leading letter so that most of the 
			// [ZPG] characters are in the beginning of the string...
			for (int i = 0; i < stmp.Length; i++) {
				// After the substitutions only letters and digits remain, so the first letter sits
				// at index 0 unless the string starts with digits. Example: "9+x" becomes "9Px",
				// the first letter P is at index 1, and the result is "P9x". An empty string
				// returns unchanged.
				if (Char.IsLetter(stmp[i])) {
					if (i == 0) {
						break;
					} else {
						stmp = new string(stmp[i], 1) + stmp.Substring(0, i) + stmp.Substring(i + 1); 
						break;
					}
				}
			}

			return stmp;
		}


		/// <summary>
		/// Serializes the node, including its own tag, into a string. theIndent chooses indented or
		/// single-line output.
		/// </summary>
		public static string GetString(XmlNode theNode, bool theIndent) {

			trace_logger.Entering();

			StringWriter sw = new StringWriter();
			XmlTextWriter xw = new XmlTextWriter(sw);

			if (theIndent) {
				xw.Formatting = Formatting.Indented;
			} else {
				xw.Formatting = Formatting.None;
			}

			// The writer must be closed before reading sw, so that buffered output is flushed into
			// the StringWriter.
			theNode.WriteTo(xw);
			xw.Close();

			trace_logger.Exiting();

			return sw.ToString();
		}


		/// <summary>
		/// Counts earlier siblings with the same qualified name, which gives the node's zero-based
		/// position among same-named siblings. Example: the third item element returns 2, and
		/// GetXPath turns that into item[3].
		/// </summary>
		private static int GetIndexCount(XmlNode theNode) {

			trace_logger.Entering();

			if (logger.IsDebugEnabled) { 
				logger.Debug("Node name: {0}", theNode.Name);
			}

			int retVal = 0;

			string name = theNode.Name;

			// Only preceding siblings are walked. The first of several same-named elements returns
			// 0 even when later siblings share its name.
			XmlNode node = theNode.PreviousSibling;
			while (node != null) {
				if (node.Name == name) {
					retVal++;
				}
				node = node.PreviousSibling;
			}

			if (logger.IsDebugEnabled) { 
				logger.Debug("Return: {0}", retVal);
			}

			trace_logger.Exiting();

			return retVal;
		}


		/// <summary>
		/// Using xpath "current-node/following-node", find a node, relative to the current node, that
		/// has the specified Name.
		/// </summary>
		/// <param name="theFieldName">The name we are looking for.</param>
		/// <returns>The node named theFieldName.</returns>
		public static XmlNode FindNode(XmlNode theNode, XmlNamespaceManager theNamespaceManager, 
				string theFieldName) {

			// Starts from the start node's indexed absolute path. At each step it tries the field
			// as a child and then as a grandchild, and climbs one level with "/.." when neither
			// matches. The first match in document order wins. Null is returned when no ancestor
			// level has it. The paths are absolute, so theNode only supplies the evaluation
			// context, and theFieldName must use prefixes known to theNamespaceManager.
			trace_logger.Entering();

			if (logger.IsDebugEnabled) { 
				logger.Debug("Field name: {0}", theFieldName);
			}

			// Get the xpath to the node in question...
			string xpath = GetXPath(theNode, true);
			if (logger.IsDebugEnabled) { 
				logger.Debug("Start node XPath: {0}", xpath);
			}

			// The loop runs one more time than the number of segments produced by splitting on
			// slashes. Example: "/form/group[2]/field" splits into 4 parts, giving 5 attempts:
			// from field, group[2], form, the document node and one level beyond it.
			XmlNode node = null;

			// Find out how many node...
			int iCountSlashes = xpath.Split('/').Length;
		
			// ..and loop that number of times.
			for (int i = 0; i <= iCountSlashes; i++) {

				// The text logged here is the exact query tried next, which helps when matching a
				// missing field against the form layout.
				if (logger.IsDebugEnabled) {
					logger.Debug("About to select the node at: " + xpath + "/" + theFieldName);
				}

				// Check to see if we found the node...
				node = theNode.SelectSingleNode(xpath + "/" + theFieldName, theNamespaceManager);

				if (node != null) {
					break;
				}

				if (logger.IsDebugEnabled) {
					logger.Debug("About to select the node at: " + xpath + "/*/" + theFieldName);
				}

				// Check to see if we found the node...
				node = theNode.SelectSingleNode(xpath + "/*/" + theFieldName, theNamespaceManager);

				if (node != null) {
					break;
				}

				// Move up another node...
				xpath = xpath + "/..";
			}

			if (logger.IsDebugEnabled) { 
				logger.Debug("Return node: {0}", node);
			}

			trace_logger.Exiting();

			return node;
		}



		/// <summary>
		/// Builds an absolute XPath for the node by recursing up to the element whose parent is the
		/// document. Names are qualified names, so prefixes appear as they are written in the
		/// source XML. With useIndexes, only nodes that have an earlier same-named sibling get a
		/// position. Example: b inside the second a under root gives "/root/a[2]/b", and
		/// "/root/a/b" without indexes.
		/// </summary>
		public static string GetXPath(XmlNode theNode, bool useIndexes) {

			trace_logger.Entering();

			if (logger.IsDebugEnabled) { 
				logger.Debug("Node name: {0}", theNode.Name);
				logger.Debug("Use indexes: {0}", useIndexes);
			}

			// Accumulated result...
			string retVal = "";
			// Set when the indexed form has been written, so the plain form below is skipped for
			// that node.
			bool bIndexed = false;

			// Clearly we cannot operate on a document level node...
			if ((theNode.ParentNode == null) || (theNode.ParentNode.Name == null) ||
					(theNode.ParentNode == theNode.OwnerDocument)) {
				// A node whose parent is the document, or that has no parent, ends the recursion
				// and becomes the leading "/name" segment.
				logger.Info("BRANCH: Parent node is null.");
				retVal = "/" + theNode.Name + ((retVal != null) && (retVal.Length > 0) ?
							"/" + retVal : "");

			} else {
				// These Info branch messages are written at every level of the recursion, so a
				// deep node produces several log lines per call.
				logger.Info("BRANCH: Parent node is NOT null.");

				if (useIndexes) {
					logger.Info("BRANCH: Use indexes is true.");

					// A count of 0 means this is the first node with its name, and the plain
					// segment is used.
					int count = GetIndexCount(theNode);

					if (count > 0) {
						// The position is count plus one because XPath positions start at 1.
						retVal = GetXPath(theNode.ParentNode, useIndexes) + "/" + theNode.Name + "[" + (count + 1) + "]" +
								((retVal != null) && (retVal.Length > 0) ? "/" + retVal : "");
						bIndexed = true;
					}
				}

				// Runs when indexes are off or when no earlier sibling shares the name.
				if (!bIndexed) {
					retVal = GetXPath(theNode.ParentNode, useIndexes) + "/" + theNode.Name +
							((retVal != null) && (retVal.Length > 0) ? "/" + retVal : "");
				}

			}

			if (logger.IsDebugEnabled) { 
				logger.Debug("Return: {0}", retVal);
			}

			trace_logger.Exiting();

			return retVal;
		}


		/// <summary>
		/// Case-insensitive match against true, on, 1 and yes. Null and every other value,
		/// including ones with surrounding spaces, give false.
		/// </summary>
		public static bool IsAffirmative(string s) {

			trace_logger.Entering();

			bool b = false;

			if (s != null) {
				string lowerString = s.ToLower();

				b = ((lowerString == "true") || (lowerString == "on") ||
						(lowerString == "1") || (lowerString == "yes"));
			}

			trace_logger.Exiting();

			return b;
		}


		/// <summary>
		/// Null and unrecognized values give false, so a value such as "maybe" is neither
		/// affirmative nor negative. Callers that need a default must check both methods.
		/// </summary>
		public static bool IsNegative(string s) {

			trace_logger.Entering();

			bool b = false;

			if (s != null) {
				string lowerString = s.ToLower();

				// The accepted words mirror IsAffirmative one for one: false, off, 0 and no.
				b = ((lowerString == "false") || (lowerString == "off") ||
						(lowerString == "0") || (lowerString == "no"));
			}

			trace_logger.Exiting();

			return b;
		}


		/// <summary>
		/// Wraps the single id in a one-element array and delegates to the array overload, so the
		/// single-item and multi-item paths behave the same.
		/// </summary>
		public static void SetItemPermissions(Guid theSiteGuid, Guid theWebGuid, Guid theListGuid,
				int theItemId, string theName, string theUserName, string theFullName, string theEmail,
				bool theCopyFromParent) {

			trace_logger.Entering();

			int[] theItemIds = new int[1];
			theItemIds[0] = theItemId;

			SetItemPermissions(theSiteGuid, theWebGuid, theListGuid, theItemIds, 
						theName, theUserName, theFullName, theEmail, theCopyFromParent);

			trace_logger.Exiting();
		}


        /// <summary>
        /// Reports whether the site's web application uses claims authentication. An empty GUID or
        /// any failure gives false, with the failure logged as a warning.
        /// </summary>
        public static bool IsClaimsAuthenticationEnabled(Guid pguidSite)
        {
            trace_logger.Entering();
            bool isClaimsBased=false;

            // Guid.Empty is rejected before any site is opened, so no SPSite constructor error
            // reaches the log for that case.
            if (pguidSite != Guid.Empty)
            {
                try
                {
                        // The delegate writes the captured local, so the result survives the
                        // elevated call. SPSite is disposed inside it.
                        RunWithElevatedPrivileges(delegate()
                        {
                            using (SPSite site = new SPSite(pguidSite))
                            {

                                SPWebApplication webApp = site.WebApplication;
                                isClaimsBased = webApp.UseClaimsAuthentication;
                                logger.Info(string.Format("Claims enabled is {0}", isClaimsBased));
                            }
                        });
                    
                }
                catch (Exception ex)
                {
                    // Any exception, whether from elevation, site lookup or the fallback
                    // impersonator, is swallowed, and the method returns false.
                    logger.Warn(string.Format("Tried to run with elevated privileges but couldn't.Possible error is {0}",ex.Message));
                }
            }
            else
            {
                logger.Info("SiteGuid found null or empty");
            }
            trace_logger.Exiting();
            return isClaimsBased;
        }
        /// <summary>
        /// Turns a plain login name into an encoded claim. The new claim uses the same original
        /// issuer as the current user's claim in the given web. The input comes back unchanged when
        /// it is empty or already encoded, when no claim manager or web is available, or when the
        /// current user's claim cannot be obtained. Failures while opening the site or web
        /// propagate from GetSiteWebPair.
        /// </summary>
        public static string GetClaimsEquivalent(string pstrUsername, Guid pguidSite, Guid pguidWeb) 
        {
            trace_logger.Entering();
            // Captured before trimming, so every fallback path returns the caller's original,
            // untrimmed string. Only the encoded result uses the trimmed name.
            string strEncodedName = pstrUsername;
            SPClaimProviderManager classMgr = SPClaimProviderManager.Local;
            // The pair is opened with the default token rules and disposed at the end of the using
            // block.
            using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(pguidSite, pguidWeb))
            {
                
                if (classMgr != null && pair != null && !string.IsNullOrEmpty(pstrUsername))
                {
                    // Trimming happens here so that surrounding spaces do not end up inside the
                    // claim value.
                    pstrUsername = pstrUsername.Trim();
                    logger.Info(string.Format("Got input username {0}", pstrUsername));
                    logger.Info("BRANCH: SPClaimProviderManager && Sitewebpair were non-null.");
                    SPWeb currentWeb = pair.Web;
                    if (currentWeb != null)
                    {
                        logger.Info("Got the web object");
                        SPClaim currentUserClaim = null;
                        try
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Current User: {0}", currentWeb.CurrentUser.LoginName);
                            }
                            logger.Info("About to decode claim.");
                            // The first attempt decodes the current user's login name. If that
                            // name is not in claim form, the exception is logged and the
                            // conversion below is tried.
                            currentUserClaim = classMgr.DecodeClaim(currentWeb.CurrentUser.LoginName);
                            logger.Info("Decoded claim.");
                        }
                        catch(Exception exc)
                        {
                            logger.Warn(string.Format("Error occured in decoding claim {0}", exc.Message));
                        }
                        // The second attempt converts the SPUser object itself into a claim, which
                        // works when the login name alone could not be decoded.
                        if (currentUserClaim == null)
                        {
                            try
                            {
                                logger.Info("Second attempt to decode.");
                                // Takes the manager from SPClaimProviderManager.Local again rather
                                // than from classMgr. Both refer to the local manager.
                                currentUserClaim = SPClaimProviderManager.Local.ConvertSPUserToClaim(currentWeb.CurrentUser);
                                logger.Info("Second attempt passed.");
                            }
                            catch(Exception excp)
                            {
                                logger.Error(string.Format("Second attempt also failed with message {0}.",excp.Message));
                            }
                        }
                        if (currentUserClaim != null)
                        {
                            logger.Info("BRANCH: SPClaim was non-null.");

                            SPOriginalIssuerType issuerType;
                            string issuerName;

                            // The issuer type and identifier from the current user are reused, so
                            // the encoded name carries the same authentication provider as the
                            // signed-in user.
                            issuerType = SPOriginalIssuers.GetIssuerType(currentUserClaim.OriginalIssuer);
                            issuerName = SPOriginalIssuers.GetIssuerIdentifier(currentUserClaim.OriginalIssuer);
                            
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Claim provider type: {0} name: {1}", issuerType, issuerName);
                            }
                            
                            SPClaim newClaim = null;

                            // Names already in encoded claim form are left as they are, so
                            // newClaim stays null and the input is returned.
                            if (!SPClaimProviderManager.IsEncodedClaim(pstrUsername))
                            {
                                logger.Info("Name is not claims.Will encode it.");
                                // The claim is a user logon name with a string value type. Its
                                // issuer string is rebuilt with SPOriginalIssuers.Format from the
                                // type and identifier read above.
                                newClaim = new SPClaim(SPClaimTypes.UserLogonName, pstrUsername, "http://www.w3.org/2001/XMLSchema#string", SPOriginalIssuers.Format(issuerType, issuerName));
                            }

                            if (newClaim != null)
                            {

                                logger.Info("BRANCH: SPClaim was non-null.");
                                // EncodeClaim produces the serialized claim login that SharePoint
                                // stores for claims users.
                                strEncodedName = classMgr.EncodeClaim(newClaim);
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Encoded User Name: {0}", strEncodedName);
                                }
                            }
                        }
                    }
                }
            }
            trace_logger.Exiting();
            return strEncodedName;
            
        }

        /// <summary>
        /// This will search user in web AllUsers and evaluate whether this user is same as input username or not
        /// </summary>
        /// <param name="pobjWeb">SPWeb object</param>
        /// <param name="pstrLoginName">username</param>
        /// <returns></returns>

        public static SPUser SearchClaimsSibling(SPWeb pobjWeb,string pstrLoginName)
        {
            // Finds the SPUser that should stand for a login name in the web. If the name decodes
            // as a claim, the web's entry for it is returned directly. Otherwise, on a claims web
            // application, it returns the first user with the same display name whose login
            // decodes as a claim. Null inputs return null without searching.
            SPClaimProviderManager classMgr = SPClaimProviderManager.Local;
            SPUser currentUser=null;
            bool blnApplyCustomSearch = true;
            // A null web, null or empty name, or no local claim manager skips both searches. The
            // method then returns null.
            if (string.IsNullOrEmpty(pstrLoginName) || classMgr == null || pobjWeb==null)
            {
                blnApplyCustomSearch = false;
            }
            else
            {
                // DecodeClaim throwing is the test for "not a claim". Any exception in this block,
                // including one from the AllUsers lookup, switches to the display-name search.
                try
                {
                    // The decoded value is discarded, because only the success or failure of the
                    // call matters here.
                    classMgr.DecodeClaim(pstrLoginName);
                    currentUser = pobjWeb.AllUsers[pstrLoginName];
                    blnApplyCustomSearch = false;
                    logger.Info(string.Format("Current login name {0} is already in claims.",pstrLoginName));
                }
                catch 
                {
                    logger.Info(string.Format("Current login name {0} is not in claims.", pstrLoginName));
                    blnApplyCustomSearch = true;
                }
            }

            // pobjWeb cannot be null here, because a null web sets the flag to false above.
            if (blnApplyCustomSearch)
            {
                Guid objSiteGuid = pobjWeb.Site.ID;
 
                // Reads the display name of the plain Windows entry. This lookup sits outside the
                // try below, so a failure here reaches the caller.
                string strCurrentName = pobjWeb.AllUsers[pstrLoginName].Name;
                try
                {
                    bool blnShouldUseClaims = false;
                    // The claims setting is read from a fresh SPSite opened under elevation by
                    // site ID. It does not depend on the caller's rights on pobjWeb.
                    RunWithElevatedPrivileges(delegate()
                    {
                        using (SPSite site = new SPSite(objSiteGuid))
                        {
                            SPWebApplication webApp = site.WebApplication;
                            blnShouldUseClaims = webApp.UseClaimsAuthentication;
                        }
                    });

                    logger.Info("Claims based:" + blnShouldUseClaims);

                    if (blnShouldUseClaims)
                    {
                        SPUserCollection objUsers = pobjWeb.AllUsers;
                        // Users are walked in collection order, and the loop stops at the first
                        // match.
                        foreach (SPUser objUser in objUsers)
                        {
                            // Display names are compared with ordinal, case-sensitive Equals.
                            if (objUser.Name.Equals(strCurrentName) && classMgr != null)
                            {
                                SPClaim currentUserClaim = null;
                                try
                                {
                                    // An entry whose login does not decode leaves currentUserClaim
                                    // null, so the entry is skipped rather than treated as an
                                    // error.
                                    currentUserClaim = classMgr.DecodeClaim(objUser.LoginName);
                                }
                                catch
                                {

                                }
                                if (currentUserClaim != null)
                                {
                                    currentUser = objUser;
                                    logger.Info("Giving user with login name:" + currentUser.LoginName);
                                    break;
                                }

                            }

                        }

                    }

                }
                catch (Exception exc)
                {

                    logger.Error("An error received while searching:" + exc.Message);
                }
            }
            return currentUser;


        }

        /// <summary>
        /// Returns the web application's pool account name, or an empty string for a null web or
        /// any failure. The GetSiteWebPair overloads compare this with the current Windows identity
        /// to detect the system account.
        /// </summary>
        public static string GetApppoolUsername(SPWeb pobjSPWeb)
        {
            trace_logger.Entering();
            string retVal = string.Empty;

            try
            {
                if (pobjSPWeb != null)
                {
                    retVal = pobjSPWeb.Site.WebApplication.ApplicationPool.Username;
                }
            }
            catch (Exception exc)
            {
                logger.Error("An error occured while finding apppool identity" + exc.Message);
            }

            trace_logger.Exiting();
            return retVal;
        }

        /// <summary>
        /// Getting application pool user
        /// </summary>
        /// <param name="pstrRequestURL">Making two things dynamic. It should always work with correct app pool user and web app, or else instance would not behave accordingly</param>
        /// <returns></returns>
        public static SPUser GetApppoolUser(string pstrRequestURL)
        {
            // Runs elevated so the site's system account can be read regardless of the caller's
            // rights. The delegate assigns the captured local, which is null only if the delegate
            // never got that far.
            SPUser objUser = null;
            RunWithElevatedPrivileges(delegate()
            {

                // The site is opened by URL, so the result belongs to the web application that
                // serves pstrRequestURL.
                SPSite objSite = new SPSite(pstrRequestURL);
                objUser = objSite.SystemAccount;

            });
            return objUser;
        }





        /// <summary>
        /// Grants the role definition named theName to the user described by login, email and
        /// display name on each listed item. Work is done through a site opened with the current
        /// Windows identity's user token. Items that still inherit permissions first have
        /// inheritance broken, copying the parent's assignments when theCopyFromParent is true. Any
        /// exception is logged and rethrown unchanged. An empty id array opens and closes the site
        /// without changing anything.
        /// </summary>
        public static void SetItemPermissions(Guid theSiteGuid, Guid theWebGuid, Guid theListGuid,
			int[] theItemIds, string theName, string theUserName, string theFullName, string theEmail,
			bool theCopyFromParent) {
			trace_logger.Entering();

			if (logger.IsDebugEnabled) {
				logger.Debug("Site Guid: {0}", theSiteGuid);
				logger.Debug("Web Guid: {0}", theWebGuid);
				logger.Debug("List Guid: {0}", theListGuid);

				foreach (int iii in theItemIds) {
				logger.Debug("Item ID: {0}", iii);
				}

				logger.Debug("Name: {0}", theName);
				logger.Debug("Login Name: {0}", theUserName);
				logger.Debug("Full Name: {0}", theFullName);
				logger.Debug("Email: {0}", theEmail);
				logger.Debug("Copy From Parent: {0}", theCopyFromParent);
			}
			
			SPSite ioSite = null;
			SPWeb ioWeb = null;

			try {

				logger.Info("About to get the user token.");

				SPUserToken userToken = null;

				// The token is read from a short-lived site opened under the process identity, and
				// that site and web are disposed before the working site is opened.
				using (SPSite site = new SPSite(theSiteGuid)) {
					using (SPWeb web = site.OpenWeb(theWebGuid)) {
						if (logger.IsDebugEnabled) {
							logger.Debug("Site: {0}", web.Url);
							logger.Debug("Current User: {0}", WindowsIdentity.GetCurrent().Name);
						}
						// The current Windows identity must exist in the web's AllUsers. The token
						// then makes the later updates run as that user.
						userToken = web.AllUsers[WindowsIdentity.GetCurrent().Name].UserToken;
					}
				}

				logger.Info("Got the user token.");

				// ioSite and ioWeb are declared outside the try so the finally block can close
				// whichever instances are current, including ones reopened inside the loop.
				ioSite = new SPSite(theSiteGuid, userToken);

				ioWeb = ioSite.OpenWeb(theWebGuid);
				// AllowUnsafeUpdates belongs to each SPWeb instance, so it is set again every time
				// the web is reopened.
				ioWeb.AllowUnsafeUpdates = true;
				SPList ioList = ioWeb.Lists[theListGuid];

				foreach (int itemId in theItemIds) {

					SPListItem ioItem = ioList.GetItemById(itemId);

					// Inheritance is broken only once per item. Items that already have unique
					// assignments keep them, and the new assignment is added next to them.
					if (!ioItem.HasUniqueRoleAssignments) {

						logger.Info("List item does not have unique permissions.");

						// Calling BreakRoleInheritance applies the new permissions.
						ioItem.BreakRoleInheritance(theCopyFromParent);

						// After breaking inheritance, site, web, list and item are all reloaded.
						// Later steps then work on objects loaded after the change, and the
						// reopened list is also used for the remaining ids.
						ioWeb.Close();
						ioSite.Close();

						// The same user token is reused, so the reopened site runs under the same
						// identity as before.
						ioSite = new SPSite(theSiteGuid, userToken);
						ioWeb = ioSite.OpenWeb(theWebGuid);
						ioWeb.AllowUnsafeUpdates = true;
						ioList = ioWeb.Lists[theListGuid];

						ioItem = ioList.GetItemById(itemId);
					}

					logger.Info("About to get the RoleAssignments.");
					SPRoleAssignmentCollection roleAssignments = ioItem.RoleAssignments;

					logger.Info("About to create the SPRoleDefinition.");
					// The role definition is looked up by its name in the web, which must already
					// define it.
					SPRoleDefinition roleDefinition = ioWeb.RoleDefinitions[theName];

					logger.Info("About to create the SPRoleAssignment.");
					// The empty last argument is the notes text of the assignment.
					SPRoleAssignment roleAssignment = new SPRoleAssignment(theUserName, theEmail, theFullName, "");
					logger.Info("About to add the new role definition.");
					roleAssignment.RoleDefinitionBindings.Add(roleDefinition);
					logger.Info("About to add the new role assignment.");
					// Adding to the item's collection is followed by Update so the change is
					// written for this item before the loop moves on.
					roleAssignments.Add(roleAssignment);
					logger.Info("About to update the list item.");
					ioItem.Update();
					logger.Info("Updated the list item.");
				}

			} catch (Exception e) {
				logger.Error("Exception thrown: {0}", e.ToString());
				throw;
			} finally {

				// Close is used instead of Dispose. Only the instances held when the method ends
				// are closed, because the earlier ones were closed when they were replaced.
				if (ioWeb != null) {
					ioWeb.Close();
				}

				if (ioSite != null) {
					ioSite.Close();
				}
			}

			trace_logger.Exiting();
		}


		/// <summary>
		/// Folder variant of the name-and-email overload. theFolder is resolved with GetFolder. A
		/// folder that has its own list item gets the assignment on that item. A folder without
		/// one, such as a library root, gets it on the containing document library. The
		/// break-then-reopen sequence and token handling match the item overload.
		/// </summary>
		public static void SetItemPermissions(Guid theSiteGuid, Guid theWebGuid, string theFolder,
				string theName, string theUserName, string theFullName, string theEmail,
					bool theCopyFromParent) {
			trace_logger.Entering();

			if (logger.IsDebugEnabled) {
					logger.Debug("Site Guid: {0}", theSiteGuid);
					logger.Debug("Web Guid: {0}", theWebGuid);
					logger.Debug("Folder: {0}", theFolder);

					logger.Debug("Name: {0}", theName);
					logger.Debug("Login Name: {0}", theUserName);
					logger.Debug("Full Name: {0}", theFullName);
					logger.Debug("Email: {0}", theEmail);
					logger.Debug("Copy From Parent: {0}", theCopyFromParent);
			}

			SPSite ioSite = null;
			SPWeb ioWeb = null;

			try {

				logger.Info("About to get the user token.");
				SPUserToken userToken = null;

				using (SPSite site = new SPSite(theSiteGuid)) {
					using (SPWeb web = site.OpenWeb(theWebGuid)) {
						userToken = web.AllUsers[WindowsIdentity.GetCurrent().Name].UserToken;
					}
				}

				logger.Info("Got the user token.");

				ioSite = new SPSite(theSiteGuid, userToken);

				ioWeb = ioSite.OpenWeb(theWebGuid);
				ioWeb.AllowUnsafeUpdates = true;

				SPListItem ioItem = null;
				SPDocumentLibrary ioDocLibrary = null;

				// GetFolder resolves the folder by the string given. Whether it has an Item
				// decides which branch applies.
				SPFolder ioFolder = ioWeb.GetFolder(theFolder);

				// A non-null Item means the folder is a list item inside a list, so permissions
				// are set on that item and not on the whole library.
				if (ioFolder.Item != null) {

					ioItem = ioFolder.Item;

					if (!ioItem.HasUniqueRoleAssignments) {

						logger.Info("List item does not have unique permissions.");

						// Calling BreakRoleInheritance applies the new permissions.
						ioItem.BreakRoleInheritance(theCopyFromParent);

						ioWeb.Close();
						ioSite.Close();

						ioSite = new SPSite(theSiteGuid, userToken);
						ioWeb = ioSite.OpenWeb(theWebGuid);
						ioWeb.AllowUnsafeUpdates = true;
					
						ioFolder = ioWeb.GetFolder(theFolder);
						ioItem = ioFolder.Item;
					}

				} else {

					// The cast requires the containing list to be a document library. A folder in
					// any other list type fails here with an InvalidCastException, which is logged
					// and rethrown.
					ioDocLibrary = (SPDocumentLibrary)ioWeb.Lists[ioFolder.ContainingDocumentLibrary];

					if (!ioDocLibrary.HasUniqueRoleAssignments) {

						logger.Info("Document library does not have unique permissions.");

						// Calling BreakRoleInheritance applies the new permissions.
						ioDocLibrary.BreakRoleInheritance(theCopyFromParent);

						ioWeb.Close();
						ioSite.Close();

						ioSite = new SPSite(theSiteGuid, userToken);
						ioWeb = ioSite.OpenWeb(theWebGuid);
						ioWeb.AllowUnsafeUpdates = true;
					
						ioDocLibrary = (SPDocumentLibrary)ioWeb.Lists[ioFolder.ContainingDocumentLibrary];
					}

				}

				// Exactly one of ioItem and ioDocLibrary is set by the branches above, and that
				// object receives the assignment.
				if (ioItem != null) {

					logger.Info("About to operate on the list item.");

					logger.Info("About to get the RoleAssignments.");
					SPRoleAssignmentCollection roleAssignments = ioItem.RoleAssignments;

					logger.Info("About to create the SPRoleDefinition.");
					SPRoleDefinition roleDefinition = ioWeb.RoleDefinitions[theName];

					logger.Info("About to create the SPRoleAssignment.");
					SPRoleAssignment roleAssignment = new SPRoleAssignment(theUserName, theEmail, theFullName, "");
					logger.Info("About to add the new role definition.");
					roleAssignment.RoleDefinitionBindings.Add(roleDefinition);
					logger.Info("About to add the new role assignment.");
					roleAssignments.Add(roleAssignment);
					logger.Info("About to update the list item.");
					ioItem.Update();
					logger.Info("Updated the list item.");

				} else {

					logger.Info("About to operate on the document library.");

					logger.Info("About to get the RoleAssignments.");
					SPRoleAssignmentCollection roleAssignments = ioDocLibrary.RoleAssignments;

					logger.Info("About to create the SPRoleDefinition.");
					SPRoleDefinition roleDefinition = ioWeb.RoleDefinitions[theName];

					logger.Info("About to create the SPRoleAssignment.");
					SPRoleAssignment roleAssignment = new SPRoleAssignment(theUserName, theEmail, theFullName, "");
					logger.Info("About to add the new role definition.");
					roleAssignment.RoleDefinitionBindings.Add(roleDefinition);
					logger.Info("About to add the new role assignment.");
					roleAssignments.Add(roleAssignment);
					logger.Info("About to update the document library.");
					ioDocLibrary.Update();
					logger.Info("Updated the document library.");
				}

			} catch (Exception e) {
				logger.Error("Exception thrown: {0}", e.ToString());
				throw;

			} finally {
				if (ioWeb != null) {
					ioWeb.Close();
				}

				if (ioSite != null) {
					ioSite.Close();
				}
			}

			trace_logger.Exiting();
		}


		/// <summary>
		/// Single-id wrapper for the principal overload. It builds a one-element array and
		/// delegates to it.
		/// </summary>
		public static void SetItemPermissions(Guid theSiteGuid, Guid theWebGuid, Guid theListGuid, int theItemId, string thePermission, SPPrincipal thePrincipal, bool theCopyFromParent) {
			trace_logger.Entering();

			int[] theItemIds = new int[1];
			theItemIds[0] = theItemId;

			SetItemPermissions(theSiteGuid, theWebGuid, theListGuid, theItemIds, thePermission, thePrincipal, theCopyFromParent);

			trace_logger.Exiting();
		}


		/// <summary>
		/// Same sequence as the name-and-email item overload. The difference is that the assignment
		/// is built from an existing SPPrincipal, which can be a user or a group, and the role
		/// definition is named by thePermission.
		/// </summary>
		public static void SetItemPermissions(Guid theSiteGuid, Guid theWebGuid, Guid theListGuid, int[] theItemIds, 
				string thePermission, SPPrincipal thePrincipal, bool theCopyFromParent) {

			trace_logger.Entering();

			if (logger.IsDebugEnabled) {
				logger.Debug("Site Guid: {0}", theSiteGuid);
				logger.Debug("Web Guid: {0}", theWebGuid);
				logger.Debug("List GUID: {0}", theListGuid);

				foreach (int iii in theItemIds) {
				logger.Debug("Item ID: {0}", iii);
				}

				logger.Debug("Permission: {0}", thePermission);
				logger.Debug("Principal: {0}", thePrincipal);
				logger.Debug("Copy From Parent: {0}", theCopyFromParent);
			}
			
			SPSite ioSite = null;
			SPWeb ioWeb = null;

			try {

				logger.Info("About to get the user token.");
				SPUserToken userToken = null;

				using (SPSite site = new SPSite(theSiteGuid)) {
					using (SPWeb web = site.OpenWeb(theWebGuid)) {
						userToken = web.AllUsers[WindowsIdentity.GetCurrent().Name].UserToken;
					}
				}

				logger.Info("Got the user token.");

				ioSite = new SPSite(theSiteGuid, userToken);

				ioWeb = ioSite.OpenWeb(theWebGuid);
				ioWeb.AllowUnsafeUpdates = true;
				SPList ioList = ioWeb.Lists[theListGuid];

				foreach (int itemId in theItemIds) {

					SPListItem ioItem = ioList.GetItemById(itemId);

					if (!ioItem.HasUniqueRoleAssignments) {

						logger.Info("List item does not have unique permissions.");

						// Calling BreakRoleInheritance applies the new permissions.
						ioItem.BreakRoleInheritance(theCopyFromParent);

						ioWeb.Close();
						ioSite.Close();

						ioSite = new SPSite(theSiteGuid, userToken);
						ioWeb = ioSite.OpenWeb(theWebGuid);
						ioWeb.AllowUnsafeUpdates = true;
						ioList = ioWeb.Lists[theListGuid];

						ioItem = ioList.GetItemById(itemId);
					}

					logger.Info("About to get the RoleAssignments.");
					SPRoleAssignmentCollection roleAssignments = ioItem.RoleAssignments;

					logger.Info("About to create the SPRoleDefinition.");
					SPRoleDefinition roleDefinition = ioWeb.RoleDefinitions[thePermission];

					logger.Info("About to create the SPRoleAssignment.");
					// Building the assignment from the principal avoids creating a new user from
					// login and email, so groups can be granted permissions too.
					SPRoleAssignment roleAssignment = new SPRoleAssignment(thePrincipal);
					logger.Info("About to add the new role definition.");
					roleAssignment.RoleDefinitionBindings.Add(roleDefinition);
					logger.Info("About to add the new role assignment.");
					roleAssignments.Add(roleAssignment);
					logger.Info("About to update the list item.");
					ioItem.Update();
					logger.Info("Updated the list item.");
				}

			} catch (Exception e) {
				logger.Error("Exception thrown: {0}", e.ToString());
				throw;
			} finally {
				if (ioWeb != null) {
					ioWeb.Close();
				}

				if (ioSite != null) {
					ioSite.Close();
				}
			}

			trace_logger.Exiting();
		}


		/// <summary>
		/// Principal version of the folder overload. It chooses between the folder's list item and
		/// its containing document library in the same way, and grants thePermission to
		/// thePrincipal on the chosen object.
		/// </summary>
		public static void SetItemPermissions(Guid theSiteGuid, Guid theWebGuid, string theFolder,
				string thePermission, SPPrincipal thePrincipal, bool theCopyFromParent) {

			trace_logger.Entering();

			if (logger.IsDebugEnabled) {
					logger.Debug("Site Guid: {0}", theSiteGuid);
					logger.Debug("Web Guid: {0}", theWebGuid);
					logger.Debug("Folder: {0}", theFolder);
					logger.Debug("Permission: {0}", thePermission);
					logger.Debug("Principal: {0}", thePrincipal);
					logger.Debug("Copy From Parent: {0}", theCopyFromParent);
			}

			SPSite ioSite = null;
			SPWeb ioWeb = null;

			try {

				logger.Info("About to get the user token.");
				SPUserToken userToken = null;

				using (SPSite site = new SPSite(theSiteGuid)) {
					using (SPWeb web = site.OpenWeb(theWebGuid)) {
						userToken = web.AllUsers[WindowsIdentity.GetCurrent().Name].UserToken;
					}
				}

				logger.Info("Got the user token.");

				ioSite = new SPSite(theSiteGuid, userToken);

				ioWeb = ioSite.OpenWeb(theWebGuid);
				ioWeb.AllowUnsafeUpdates = true;

				SPListItem ioItem = null;
				SPDocumentLibrary ioDocLibrary = null;

				SPFolder ioFolder = ioWeb.GetFolder(theFolder);

				if (ioFolder.Item != null) {

					ioItem = ioFolder.Item;

					if (!ioItem.HasUniqueRoleAssignments) {

						logger.Info("List item does not have unique permissions.");

						// Calling BreakRoleInheritance applies the new permissions.
						ioItem.BreakRoleInheritance(theCopyFromParent);

						ioWeb.Close();
						ioSite.Close();

						ioSite = new SPSite(theSiteGuid, userToken);
						ioWeb = ioSite.OpenWeb(theWebGuid);
						ioWeb.AllowUnsafeUpdates = true;
					
						ioFolder = ioWeb.GetFolder(theFolder);
						ioItem = ioFolder.Item;
					}

				} else {

					// As in the other folder overload, a folder without an item must belong to a
					// document library for this cast to work.
					ioDocLibrary = (SPDocumentLibrary)ioWeb.Lists[ioFolder.ContainingDocumentLibrary];

					if (!ioDocLibrary.HasUniqueRoleAssignments) {

						logger.Info("Document library does not have unique permissions.");

						// Calling BreakRoleInheritance applies the new permissions.
						ioDocLibrary.BreakRoleInheritance(theCopyFromParent);

						ioWeb.Close();
						ioSite.Close();

						ioSite = new SPSite(theSiteGuid, userToken);
						ioWeb = ioSite.OpenWeb(theWebGuid);
						ioWeb.AllowUnsafeUpdates = true;
					
						ioDocLibrary = (SPDocumentLibrary)ioWeb.Lists[ioFolder.ContainingDocumentLibrary];
					}

				}

				if (ioItem != null) {

					logger.Info("About to operate on the list item.");

					logger.Info("About to get the RoleAssignments.");
					SPRoleAssignmentCollection roleAssignments = ioItem.RoleAssignments;

					logger.Info("About to create the SPRoleDefinition.");
					SPRoleDefinition roleDefinition = ioWeb.RoleDefinitions[thePermission];

					logger.Info("About to create the SPRoleAssignment.");
					SPRoleAssignment roleAssignment = new SPRoleAssignment(thePrincipal);
					logger.Info("About to add the new role definition.");
					roleAssignment.RoleDefinitionBindings.Add(roleDefinition);
					logger.Info("About to add the new role assignment.");
					roleAssignments.Add(roleAssignment);
					logger.Info("About to update the list item.");
					ioItem.Update();
					logger.Info("Updated the list item.");

				} else {

					logger.Info("About to operate on the document library.");

					logger.Info("About to get the RoleAssignments.");
					SPRoleAssignmentCollection roleAssignments = ioDocLibrary.RoleAssignments;

					logger.Info("About to create the SPRoleDefinition.");
					SPRoleDefinition roleDefinition = ioWeb.RoleDefinitions[thePermission];

					logger.Info("About to create the SPRoleAssignment.");
					SPRoleAssignment roleAssignment = new SPRoleAssignment(thePrincipal);
					logger.Info("About to add the new role definition.");
					roleAssignment.RoleDefinitionBindings.Add(roleDefinition);
					logger.Info("About to add the new role assignment.");
					roleAssignments.Add(roleAssignment);
					logger.Info("About to update the document library.");
					ioDocLibrary.Update();
					logger.Info("Updated the document library.");
				}

			} catch (Exception e) {

				logger.Error("Exception thrown: {0}", e.ToString());
				throw;

			} finally {

				if (ioWeb != null) {
					ioWeb.Close();
				}

				if (ioSite != null) {
					ioSite.Close();
				}

			}
			trace_logger.Exiting();
		}


		/// <summary>
		/// Returns a new array of trimmed copies and leaves the input untouched. A null array gives
		/// null, and null elements stay null at the same index.
		/// </summary>
		public static string[] TrimStrings(string[] theStrings) {

			string[] retVal = null;

			if (theStrings != null) {
				retVal = new string[theStrings.Length];

				for (int i = 0, iMax = theStrings.Length; i < iMax; i++) {
					retVal[i] = null;

					if (theStrings[i] != null) {
						retVal[i] = theStrings[i].Trim();
					}
				}
			}

			return retVal;
		}


		/// <summary>
		/// Serializes with XmlSerializer into a StringWriter. The XML declaration therefore names
		/// UTF-16, which matters if the text is later written out with a different encoding.
		/// </summary>
		public static string Serialize(Type theType, object o) {
			trace_logger.Entering();

			XmlSerializer serializer = new XmlSerializer(theType);

			// StringWriter keeps its text after Close, so ToString below still returns the full
			// document.
			TextWriter writer = new StringWriter();
			serializer.Serialize(writer, o);
			writer.Close();

			string xml = writer.ToString();

			trace_logger.Exiting();

			return xml;
		}


		/// <summary>
		/// Null or empty XML returns null rather than throwing. Malformed XML or a type mismatch
		/// throws from Deserialize.
		/// </summary>
		public static object Deserialize(Type theType, string theXml) {
			trace_logger.Entering();

			object retVal = null;

			if ((theXml != null) && (theXml.Length > 0)) {

				StringReader sr = new StringReader(theXml);
				
				XmlSerializer serializer = new XmlSerializer(theType);

				retVal = serializer.Deserialize(sr);
			}

			trace_logger.Exiting();

			return retVal;
		}


		/// <summary>
		/// Binary counterpart of the XML pair. The object graph must be made of types marked
		/// serializable, as BinaryFormatter requires, and Deserialize(byte[]) reads the result
		/// back.
		/// </summary>
		public static byte[] Serialize(object o) {
			trace_logger.Entering();

			System.IO.MemoryStream memStream = new System.IO.MemoryStream(100);

			System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter =
				new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

			formatter.Serialize(memStream, o);

			memStream.Close();

			byte[] retval = memStream.GetBuffer();

			trace_logger.Exiting();

			return retval;
		}


		/// <summary>
		/// Reads an object written by Serialize(object). The caller casts the result to the
		/// expected type.
		/// </summary>
		public static object Deserialize(byte[] theBuffer) {
			trace_logger.Entering();

			object retVal = null;

			System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter =
				new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

			System.IO.MemoryStream memStream = new System.IO.MemoryStream(theBuffer);

			retVal = formatter.Deserialize(memStream);
			
			trace_logger.Exiting();

			return retVal;
		}
		

		/// <summary>
		/// Combines the two parts and makes sure the directory exists, creating missing parent
		/// folders too. If path2 is rooted, Path.Combine returns path2 alone.
		/// </summary>
		public static String CombineAndCreateDirectory(String path1, String path2) {

			String path = Path.Combine(path1, path2);

			DirectoryInfo dir = new DirectoryInfo(path);
			if(dir.Exists == false) {
				dir.Create();
			}

			return path;
		}


		///<summary>
		/// A wrapper around SHAREPOINT's slippy handling of URLs.
		///</summary>
		public static SiteWebPair GetSiteWebPair(string theUrl) {

			// Delegates with token use enabled. Exiting is logged before the real call, so its own
			// trace entries appear nested after this pair.
			trace_logger.Entering();

			logger.Debug("URL: {0}", theUrl);

			trace_logger.Exiting();

			return GetSiteWebPair(theUrl, false);
		}

        /// <summary>
        /// Opens an SPSite and its root-level SPWeb for the URL and returns them together. The
        /// caller owns the pair and should dispose of it, as GetClaimsEquivalent does. Unless
        /// pblnIgnoreSPToken is set or configuration turns it off, it first looks for a user token
        /// so the site opens as the signed-in Windows user. Opening failures are rethrown as
        /// exceptions that name the identity and URL.
        /// </summary>
        public static SiteWebPair GetSiteWebPair(string theUrl, bool pblnIgnoreSPToken)
        {

            trace_logger.Entering();

            logger.Debug("URL: {0}", theUrl);
            logger.Info("IgnoreSPToken:" + pblnIgnoreSPToken.ToString());

            SiteWebPair retVal = null;

            // CatchAccessDeniedException to store the value.
            bool bOldCatchAccessDeniedException = SPSecurity.CatchAccessDeniedException;

            // Minimize the number of errors we catch...
            SPSecurity.CatchAccessDeniedException = false;

            try {

                // A false value, from the parameter or from configuration, skips the token search
                // and opens the site under the current thread identity.
                bool blnUserAuthUse = false;
                if (!pblnIgnoreSPToken)
                {
                    // The configuration key defaults to "true", so tokens are used unless the key
                    // is set to a non-affirmative value.
                    blnUserAuthUse = IsAffirmative(GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration().GetValue("UseSharePointToken", "true"));
                }
                SPUserToken userToken = null;
                if (blnUserAuthUse) {
                    // May not have a token...

                    try {
                        logger.Info("About to get the current user token.");

                        using (SPSite site = new SPSite(theUrl))
                        {
                            using (SPWeb web = site.OpenWeb())
                            {

                                // Comparison with the pool account is case-insensitive. When the
                                // thread runs as the pool account there is no point looking up its
                                // token, and a plain SPSite already runs as that account.
                                string strCurrentWindowsUser = WindowsIdentity.GetCurrent().Name;
                                logger.Info("Current Windows user:" + strCurrentWindowsUser);
                                string strApppoolidentity = GetApppoolUsername(web);
                                if (!string.IsNullOrEmpty(strApppoolidentity) && strCurrentWindowsUser.Equals(strApppoolidentity, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    userToken = null;
                                    logger.Info("This user is system account. No use of finding its token by name.");
                                }
                                else
                                {
                                    SPUser iUser = web.AllUsers[strCurrentWindowsUser];

                                    // SearchClaimsSibling maps a plain Windows name to its
                                    // claims-form user when the web application uses claims. Its
                                    // token is used only when both the user and the token are
                                    // non-null.
                                    SPUser objUser = SVCoreUtility.SearchClaimsSibling(web, strCurrentWindowsUser);
                                    if (objUser != null && objUser.UserToken != null)
                                    {
                                        userToken = objUser.UserToken;
                                    }
                                }

                            }
                        }

                        logger.Info("Got the current user token.");
                    } catch(Exception exc) {
                        logger.Info("Exception thrown (continuing): {0}", exc.ToString());
                        // Any failure in the first attempt, such as missing read rights, leaves
                        // the token null so the elevated attempt below runs.
                        userToken = null;
                    }

                    // Let's try the token of the current user using elevated privileges.
                    if (userToken==null)
                    {
                        // A null token from the pool-account branch also reaches this attempt.
                        // That attempt then hits the same branch and keeps the token null.
                        try {
                            logger.Info("About to get the token with elevated privileges.");

                            string currentUser = WindowsIdentity.GetCurrent().Name;
                            SPUser objUser = null;
                            // The Windows name is captured before elevation. Inside the delegate
                            // the thread identity may differ, but the search must still be for the
                            // original caller.
                            SVCoreUtility.RunWithElevatedPrivileges(delegate()
                            {

                                logger.Info("About to get the current user token with elevated privileges.");
                                using (SPSite civilizingSite = new SPSite(theUrl))
                                {

                                    using (SPWeb civilizingWeb = civilizingSite.OpenWeb())
                                    {
                                        string strApppoolidentity = GetApppoolUsername(civilizingWeb);
                                        // The same pool-account test as above, now evaluated with
                                        // the elevated web.
                                        if (!string.IsNullOrEmpty(strApppoolidentity) && currentUser.Equals(strApppoolidentity, StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            userToken = null;
                                            logger.Info("This user is system account. No use of finding its token by name.");
                                        }
                                        else
                                        {
                                            objUser = civilizingWeb.AllUsers[currentUser];
                                            SPUser objTempUser = SVCoreUtility.SearchClaimsSibling(civilizingWeb, currentUser);
                                            if (objTempUser != null && objTempUser.UserToken != null)
                                            {
                                                userToken = objTempUser.UserToken;
                                            }
                                        }
                                    }
                                }
                                logger.Info("Got the current user token.");
                            });
                           
                        } catch(Exception exc) {
                            logger.Info("Exception thrown (continuing): {0}", exc.ToString());
                            userToken = null;
                        }
                    }

                }

                SPSite siSite;

                // With a token, the site opens as that user. Without one, it uses the current
                // thread identity, which may be the pool account or whoever is being impersonated.
                if (userToken != null) {
                    logger.Info("BRANCH: SPUserToken was non-null.");
                    siSite = new SPSite(theUrl, userToken);
                } else {
                    logger.Info("BRANCH: SPUserToken was null.");
                    siSite = new SPSite(theUrl);
                }

                // Verify we got a site...
                if (siSite == null) {
                    string errorString = "SPSite null. User '" + GetCurrentWindowsIdentity() +
                            "' cannot open the site: " + theUrl;

                    logger.Error(errorString);
                    throw new Exception(errorString);
                }

                SPWeb siWeb = null;
                try {
                    // OpenWeb with no argument opens the web that the URL points to, so subsite
                    // URLs return the subsite.
                    siWeb = siSite.OpenWeb();
                } catch(UnauthorizedAccessException unauthorizedException) {
                    logger.Error(unauthorizedException.ToString());
                    string exString = "Unauthorized Access. User '" + GetCurrentWindowsIdentity() +
                        "' does not have permission to open the web: " + theUrl;

                    logger.Error(exString);
                    throw new Exception(exString, unauthorizedException);
                } catch(Exception exc) {
                    logger.Error(exc.ToString());
                    string exString = "OpenWeb error. User '" + GetCurrentWindowsIdentity() +
                            "' cannot open the Web: " + theUrl;
                    logger.Error(exString);
                    throw new Exception(exString, exc);
                }

                if (siWeb == null) {
                    string errorString = "OpenWeb null. User '" + GetCurrentWindowsIdentity() +
                        "' cannot open the Web: " + theUrl;
                    logger.Error(errorString);
                    throw new Exception(errorString);
                }

                // The pair is built only after both objects opened. Failures above throw before
                // retVal is set.
                retVal = new SiteWebPair(siSite, siWeb);

            } catch (Exception e) {

                logger.Error("Exception thrown: {0}.", e.Message);

                // The bare rethrow keeps the original stack, and the finally block below still
                // restores CatchAccessDeniedException.
                throw;
            } finally {
                // Set the CatchAccessDeniedException back to what it was...
                SPSecurity.CatchAccessDeniedException = bOldCatchAccessDeniedException;
            }

            trace_logger.Exiting();

            return retVal;
        }

    

		/// <summary>
		/// GUID form of GetSiteWebPair(url). It delegates with token use enabled and logs both
		/// identifiers at debug level.
		/// </summary>
		public static SiteWebPair GetSiteWebPair(Guid theSiteGuid, Guid theWebGuid) {

			trace_logger.Entering();

			logger.Debug("Site GUID: {0}", theSiteGuid);
			logger.Debug("Web GUID: {0}", theWebGuid);

			trace_logger.Exiting();

			return GetSiteWebPair(theSiteGuid, theWebGuid, false);
		}


        /// <summary>
        /// Same token search and error handling as the URL overload. The site is opened by ID and
        /// the web by its GUID, so the result does not depend on a URL or alternate-access mapping.
        /// </summary>
        public static SiteWebPair GetSiteWebPair(Guid theSiteGuid, Guid theWebGuid, bool pblnIgnoreSPToken)
        {

            trace_logger.Entering();

            logger.Debug("Site GUID: {0}", theSiteGuid);
            logger.Debug("Web GUID: {0}", theWebGuid);
            logger.Info("IgnoreSPToken:" + pblnIgnoreSPToken.ToString());

            SiteWebPair retVal = null;
            // CatchAccessDeniedException to store the value.
            bool bOldCatchAccessDeniedException = SPSecurity.CatchAccessDeniedException;

            // Minimize the number of errors we catch...
            SPSecurity.CatchAccessDeniedException = false;

            try {

                bool blnUserAuthUse = false;
                if (!pblnIgnoreSPToken)
                {
                    blnUserAuthUse = IsAffirmative(GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration().GetValue("UseSharePointToken", "true"));
                }

                SPUserToken userToken = null;
                SPUser objUser = null;
                if (blnUserAuthUse) {

                    // May not have a token...
                    try {
                        logger.Info("About to get the current user token.");

                        // The first attempt runs under the current thread identity. A lack of
                        // rights here is caught below and leads to the elevated attempt.
                        using (SPSite site = new SPSite(theSiteGuid))
                        {
                            using (SPWeb web = site.OpenWeb(theWebGuid))
                            {

                                string strCurrentWindowsUser = WindowsIdentity.GetCurrent().Name;
                                logger.Info("Current Windows user:" + strCurrentWindowsUser);
                                string strApppoolidentity = GetApppoolUsername(web);
                                if (!string.IsNullOrEmpty(strApppoolidentity) && strCurrentWindowsUser.Equals(strApppoolidentity, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    userToken = null;
                                    logger.Info("This user is system account. No use of finding its token by name.");
                                }
                                else
                                {
                                    objUser = web.AllUsers[strCurrentWindowsUser];

                                    SPUser objTempUser = SVCoreUtility.SearchClaimsSibling(web, strCurrentWindowsUser);
                                    if (objTempUser != null && objTempUser.UserToken != null)
                                    {
                                        userToken = objTempUser.UserToken;
                                    }
                                }

                            }
                        }

                        logger.Info("Got the current user token.");
                    } catch(Exception exc) {
                        logger.Info("Exception thrown (continuing): {0}", exc.ToString());
                        userToken = null;
                    }

                    // Let's try the token of the current user using elevated privileges.
                    if (userToken==null)
                    {
                        try {
                            logger.Info("About to get the token with elevated privileges.");
                            string currentUser = WindowsIdentity.GetCurrent().Name;
                            // The delegate assigns the captured userToken, so a token found under
                            // elevation is used when the working site is opened outside the
                            // delegate.
                            SVCoreUtility.RunWithElevatedPrivileges(delegate()
                            {
                                logger.Info("About to get the current user token with elevated privileges.");
                                using (SPSite civilizingSite = new SPSite(theSiteGuid))
                                {
                                    using (SPWeb civilizingWeb = civilizingSite.OpenWeb(theWebGuid))
                                    {

                                        string strApppoolidentity = GetApppoolUsername(civilizingWeb);
                                        if (!string.IsNullOrEmpty(strApppoolidentity) && currentUser.Equals(strApppoolidentity, StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            userToken = null;
                                            logger.Info("This user is system account. No use of finding its token by name.");
                                        }
                                        else
                                        {
                                            objUser = civilizingWeb.AllUsers[currentUser];
                                            SPUser objTempUser = SVCoreUtility.SearchClaimsSibling(civilizingWeb, currentUser);
                                            if (objTempUser != null && objTempUser.UserToken != null)
                                            {
                                                userToken = objTempUser.UserToken;
                                            }
                                        }
                                    }
                                }
                                logger.Info("Got the current user token.");
                            });
                           
                        } catch(Exception exc) {
                            logger.Info("Exception thrown (continuing): {0}", exc.ToString());
                            userToken = null;
                        }
                    }

                }

                SPSite siSite;

                if (userToken != null) {
                    logger.Info("BRANCH: SPUserToken was non-null.");
                    // The token makes every later operation on this site run as the resolved user,
                    // not as the process account.
                    siSite = new SPSite(theSiteGuid, userToken);
                }
                else {
                    logger.Info("BRANCH: SPUserToken was null.");
                    siSite = new SPSite(theSiteGuid);
                }
 
                // Verify we got a site...
                if (siSite == null) {
                    string errorString = "SPSite null. User '" + GetCurrentWindowsIdentity() +
                        "' cannot open the Site: " + theSiteGuid.ToString();
                    logger.Error(errorString);
                    throw new Exception(errorString);
                }

                SPWeb siWeb = null;
                try {
                    // OpenWeb by GUID throws if the web is not inside this site. That error is
                    // wrapped with the GUID and identity below.
                    siWeb = siSite.OpenWeb(theWebGuid);
                } catch(UnauthorizedAccessException unauthorizedException) {
                    logger.Error(unauthorizedException.ToString());
                    string exString = "Unauthorized Access. User '" + GetCurrentWindowsIdentity() +
                        "' does not have permission to open the Web: " + theWebGuid.ToString();

                    logger.Error(exString);
                    throw new Exception(exString, unauthorizedException);
                } catch(Exception exc) {
                    logger.Error(exc.ToString());
                    string exString = "OpenWeb error. User '" + GetCurrentWindowsIdentity() +
                            "' cannot open the Web: " + theWebGuid.ToString();

                    logger.Error(exString);
                    throw new Exception(exString, exc);
                }

                if (siWeb == null) {
                    string errorString = "OpenWeb null. User '" + GetCurrentWindowsIdentity() +
                        "' cannot open the Web: " + theWebGuid.ToString();
                    logger.Error(errorString);
                    throw new Exception(errorString);
                }

                // Ownership of both objects passes to the caller through the pair.
                retVal = new SiteWebPair(siSite, siWeb);

            } catch (Exception e) {

                logger.Error("Exception thrown: {0}.", e.Message);

                throw;
            } finally {

               
                // Set the CatchAccessDeniedException back to what it was...
                SPSecurity.CatchAccessDeniedException = bOldCatchAccessDeniedException;
            }

            trace_logger.Exiting();

            return retVal;
        }


		/// <summary>
		/// Formats the thread identity for error messages as "name (authentication type)", or "NA"
		/// when GetCurrent yields null.
		/// </summary>
		private static string GetCurrentWindowsIdentity() {
			WindowsIdentity wid = WindowsIdentity.GetCurrent();

			if (wid != null) {
				return wid.Name + " (" + wid.AuthenticationType + ")";
			}

			return "NA";
		}


		/// <summary>
		/// Converts a string to the CLR type named by theType, matched case-insensitively with or
		/// without the "system." prefix. Unknown names, including "string", "sbyte" and "byte[]",
		/// return the input string unchanged. A null theType throws at ToLower. Parse failures
		/// throw from Convert, except for decimal and double, which retry once.
		/// </summary>
		public static object ConvertObject(string theValue, string theType) {
			object retVal = theValue;

			// The type name is lowercased once, so "Int32", "INT32" and "system.Int32" all reach
			// the same case.
			switch (theType.ToLower()) {
				case "system.byte":
				case "byte":
					retVal = System.Convert.ToByte(theValue);
					break;

				case "system.sbyte":
					retVal = System.Convert.ToSByte(theValue);
					break;

				case "system.int16":
				case "int16":
					retVal = System.Convert.ToInt16(theValue);
					break;

				case "system.uint16":
				case "uint16":
					retVal = System.Convert.ToUInt16(theValue);
					break;

				case "system.int32":
				case "int32":
					retVal = System.Convert.ToInt32(theValue);
					break;

				case "system.uint32":
				case "uint32":
					retVal = System.Convert.ToUInt32(theValue);
					break;

				case "system.int64":
				case "int64":
					retVal = System.Convert.ToInt64(theValue);
					break;

				case "system.uint64":
				case "uint64":
					retVal = System.Convert.ToUInt64(theValue);
					break;

				case "system.decimal":
				case "decimal":
                        // The current culture is tried first. Invariant culture is used only if
                        // that attempt throws, so a value the current culture accepts is kept as
                        // it parsed.
                        try
                        {
                            retVal = System.Convert.ToDecimal(theValue);
                        }
                        catch (Exception)
                        {
                            logger.Warn(string.Format("Couldn't convert {0} to decimal,So going to use invariant cultureconversion",theValue));
                            retVal = System.Convert.ToDecimal(theValue, CultureInfo.InvariantCulture);
                        }
					break;

				case "system.double":
				case "double":

                        try
                        {
                            retVal = System.Convert.ToDouble(theValue);
                        }
                        catch (Exception)
                        {
                            logger.Warn(string.Format("Couldn't convert {0} to double,So going to use invariant cultureconversion", theValue));
                            retVal = System.Convert.ToDouble(theValue, CultureInfo.InvariantCulture);
                        }
					break;

				case "system.boolean":
				case "bool":
				case "boolean":
						// Null or empty becomes "false" before conversion, so blank boolean fields
						// read as false rather than throwing.
						if (String.IsNullOrEmpty(theValue))
						{
							theValue = "false";
						}
						// Convert.ToBoolean accepts only "true" or "false" in any case. Values
						// such as "yes" or "1" throw FormatException even though IsAffirmative
						// would accept them.
						retVal = System.Convert.ToBoolean(theValue);
					break;

				case "system.single":		// float
				case "single":
				case "system.float":
				case "float":
					retVal = System.Convert.ToSingle(theValue);
					break;

				case "system.datetime":
				case "date":
				case "datetime":
					// Uses the current culture's date rules. GetLocalizedDateTimeObject is the
					// variant that takes an exact format.
					retVal = System.Convert.ToDateTime(theValue);
					break;

				// Unmatched names fall through, and the original string is returned as the value.
				default:
					break;
			}

			return retVal;
		}


		/// <summary>
		/// Returns true when any parameter's type short name, without namespace, equals
		/// theArgumentType. The comparison is case-sensitive, for example "String" or "Int32".
		/// By-reference parameters carry a trailing "&amp;" in their name and do not match the
		/// plain name.
		/// </summary>
		public static bool DoesArgumentTypeExist(System.Reflection.MethodInfo theMethodInfo, string theArgumentType) {
			bool ret = false;

			ParameterInfo[] parms = theMethodInfo.GetParameters();

			foreach(ParameterInfo parm in parms) {
				if (parm.ParameterType.Name == theArgumentType) {
					ret = true;
					break;
				}
			}

			return ret;
		}
        /// <summary>
        /// This function loads the namespaces contained in a single xml document.
        /// It is useful for not specifying namespaces in xpath expressions.
        /// </summary>
        /// <param name="xmlDoc">The target xml document to process.</param>
        /// <returns>An xml name space manager.</returns>
        public static XmlNamespaceManager LoadXmlNamespace(XmlDocument xmlDoc)	
        {
            // Registers every prefixed namespace declared on the document element in a manager
            // tied to the document's name table. Only the root element's xmlns: attributes are
            // read, and a default xmlns without a prefix is skipped. Elements in a default
            // namespace therefore still need a prefix of the caller's own in XPath.
            trace_logger.Info("Entering");
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(xmlDoc.NameTable);
            foreach (XmlAttribute att in xmlDoc.DocumentElement.Attributes)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Considering attribute with name '{0}'.", att.Name);
                }

                // IndexOf equal to 0 means the attribute name starts with "xmlns:", which marks a
                // prefixed namespace declaration.
                if (att.Name.IndexOf("xmlns:") == 0)
                {   // Found a namespace attribute...

                    logger.Info("Found a namespace.");

                    // Six characters is the length of "xmlns:", so the rest of the name is the
                    // prefix, for example "my" from "xmlns:my".
                    string prefix = att.Name.Substring(6);

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("About to add the namespace '{0}' with value '{1}'.", prefix, att.Value);
                    }

                    namespaceManager.AddNamespace(prefix, att.Value);
                }
            }

            trace_logger.Info("Exiting");

            return namespaceManager;
        }


		/// <summary>
		/// Returns the MD5 digest of the bytes as Base64. A 16-byte digest always gives 24
		/// characters ending in "==", and equal input always gives an equal signature.
		/// </summary>
		public static string GetSignature(byte[] theBytes) {
			// Note: Apparently we cannot use system.text.utf8 encoding as the result of the hash converted to utf-8
			// will sometimes contain invalid characters (look like ??). If we try to save the workflow (WSF) summary
			// properties with such characters we get an error. To avoid this we first base64 represent the result
			// and then end up with a valid utf-8 printable string.
			System.Security.Cryptography.MD5 mD5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
			byte[] hash = mD5.ComputeHash(theBytes);

			return System.Convert.ToBase64String(hash);			
		}


		/// <summary>
		/// Hashes the UTF-8 bytes of the string, so the same text gives the same signature on any
		/// machine and culture.
		/// </summary>
		public static string GetSignature(string theString) {
			byte[] stringAsBytes = System.Text.Encoding.UTF8.GetBytes(theString);

			return GetSignature(stringAsBytes);
		}


		/// <summary>
		/// Same MD5 over UTF-8 as GetSignature(string), but written as 32 uppercase hex digits
		/// instead of Base64.
		/// </summary>
		public static string GetHexSignature(string theString) {
			byte[] stringAsBytes = System.Text.Encoding.UTF8.GetBytes(theString);

			System.Security.Cryptography.MD5 mD5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
			byte[] hash = mD5.ComputeHash(stringAsBytes);

			StringBuilder sb = new StringBuilder();
	
			foreach (byte b in hash) {
				// "X2" pads each byte to two uppercase digits, so a byte of 10 becomes "0A" and
				// the length stays fixed.
				sb.Append(b.ToString("X2"));
			}

			return sb.ToString();
		}


		/// <summary>
		/// Formats the value as year-month-dayThour-minute-second with hyphens in the time part, so
		/// the text can be used in file names. Month, day, hour, minute and second are zero-padded
		/// to two digits in 24-hour form. The year is written unpadded.
		/// </summary>
		public static string GetHyphenDateString(DateTime now) {
			StringWriter sw = new StringWriter();

			// The year is written as is, so years below 1000 produce fewer than four digits.
			sw.Write(now.Year);
			sw.Write("-");
			if (now.Month < 10) {
				sw.Write("0");
			}
			sw.Write(now.Month);
			sw.Write("-");
			if (now.Day < 10) {
				sw.Write("0");
			}
			sw.Write(now.Day);
			sw.Write("T");
			if (now.Hour < 10) {
				sw.Write("0");
			}
			sw.Write(now.Hour);
			sw.Write("-");
			if (now.Minute < 10) {
				sw.Write("0");
			}
			sw.Write(now.Minute);
			sw.Write("-");
			if (now.Second < 10) {
				sw.Write("0");
			}
			sw.Write(now.Second);

			sw.Close();

			return sw.ToString();
		}


		/// <summary>
		/// Same layout as GetHyphenDateString but with colons in the time part. It resembles ISO
		/// 8601 without fractions or a time zone, and Kind is ignored.
		/// </summary>
		public static string GetColonDateString(DateTime now) {
			StringWriter sw = new StringWriter();

			sw.Write(now.Year);
			sw.Write("-");
			if (now.Month < 10) {
				sw.Write("0");
			}
			sw.Write(now.Month);
			sw.Write("-");
			if (now.Day < 10) {
				sw.Write("0");
			}
			sw.Write(now.Day);
			sw.Write("T");
			if (now.Hour < 10) {
				sw.Write("0");
			}
			sw.Write(now.Hour);
			sw.Write(":");
			if (now.Minute < 10) {
				sw.Write("0");
			}
			sw.Write(now.Minute);
			sw.Write(":");
			if (now.Second < 10) {
				sw.Write("0");
			}
			sw.Write(now.Second);

			sw.Close();

			return sw.ToString();
		}


		/// <summary>
		/// Writes a value to a list item column named by the caller. "Created By" maps to the
		/// internal Author field, and "Title" is looked up by internal name, so a renamed Title
		/// display name still works. Any other name goes through the item's string indexer.
		/// SetListItemValue does not call Update, so the caller must save the item.
		/// </summary>
		public static void SetListItemValue(SPListItem theListItem, string theColName, 
				object theValue) {

			switch (theColName) {

				case "Created By":
					// The Author field is reached by ID from its internal name, which keeps
					// working on sites where the display name is localized.
					theListItem[theListItem.Fields.GetFieldByInternalName(
							"Author").Id] = theValue;
					break;

				case "Title":
					theListItem[theListItem.Fields.GetFieldByInternalName(theColName).Id] = theValue;
					break;

				default:
					// Other columns are passed to the indexer as given, so the name must be one
					// the item's field collection resolves.
					theListItem[theColName] = theValue;
					break;
			}

		}


		/// <summary>
		/// Read counterpart of SetListItemValue with the same name mapping. Missing values come
		/// back as null.
		/// </summary>
		public static object GetListItemValue(SPListItem theListItem, string theColName) {

			switch (theColName) {

				case "Created By":
					return theListItem[theListItem.Fields.GetFieldByInternalName(
							"Author").Id];

				case "Title":
					return theListItem[theListItem.Fields.GetFieldByInternalName(theColName).Id];

				default:
					return theListItem[theColName];
			}
		}


		/// <summary>
		/// Direct cast: a null value returns null, and a non-string value throws
		/// InvalidCastException.
		/// </summary>
		public static string GetListItemValueString(SPListItem theListItem, string theColName) {
			return (string)GetListItemValue(theListItem, theColName);
		}


		/// <summary>
		/// Unboxing to int throws NullReferenceException on an empty column and
		/// InvalidCastException on any boxed type other than int.
		/// </summary>
		public static int GetListItemValueInt(SPListItem theListItem, string theColName) {
			return (int)GetListItemValue(theListItem, theColName);
		}


		public static bool GetListItemValueBool(SPListItem theListItem, string theColName) {
			return (bool)GetListItemValue(theListItem, theColName);
		}

        /// <summary>
        /// Gets decoded login names
        /// </summary>
        /// <param name="loginName">Claims username</param>
        /// <returns></returns>
        public static string GetDecodedClaimsLoginName(string loginName)
        {
            // Returns the value part of an encoded claim login. When no local claim manager exists
            // the input is returned as is. DecodeClaim is not guarded, so a name that is not in
            // claim form throws here. SearchClaimsSibling relies on that same throw as its test.
            string retVal = loginName;
            SPClaimProviderManager classMgr = SPClaimProviderManager.Local;

            if (classMgr != null)
            {
                retVal = classMgr.DecodeClaim(loginName).Value;
            }

            return retVal;
        }
        /// <summary>
        /// Maps a web's compatibility level to its layouts URL prefix. 15 gives "/_layouts/15", and
        /// 14 as well as any other number gives "/_layouts".
        /// </summary>
        public static string GetLayoutsPath(int compatibilityVersion)
        {
            string strLayoutsPath = string.Empty;
            switch (compatibilityVersion)
            {

                case 14:
                    strLayoutsPath = "/_layouts";
                    break;
                case 15:
                    strLayoutsPath = "/_layouts/15";
                    break;
                default:
                    strLayoutsPath = "/_layouts";
                    break;
            }
            return strLayoutsPath;
        }

        /// <summary>
        /// Reports whether a type name is a simple type that can be held as a string, using the
        /// same spellings as ConvertObject plus "string", "sbyte" and "byte[]". A null name is
        /// logged and then throws at ToLower.
        /// </summary>
        public static bool IsBasicType(string theType)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                if (!string.IsNullOrEmpty(theType))
                {
                    logger.Info(string.Format("Got the type {0}",theType));
                }
                else
                {
                    logger.Info("Null or emty received");
                }
            }
            bool retVal = false;

            // The lowercased result is stored back, so the switch's second ToLower works on text
            // that is already lowercase.
            theType = theType.ToLower();

             switch (theType.ToLower())
             {
	             case "system.string":
	             case "string":
	             case "system.byte":
	             case "byte":
	             case "system.sbyte":
	             case "sbyte":
	             case "system.int16":
	             case "int16":
	             case "system.uint16":
	             case "uint16":
	             case "system.int32":
	             case "int32":
	             case "system.uint32":
	             case "uint32":
	             case "system.int64":
	             case "int64":
	             case "system.uint64":
	             case "uint64":
	             case "system.decimal":
	             case "decimal":
	             case "system.double":
	             case "double":
	             case "system.boolean":
	             case "bool":
	             case "boolean":
	             case "system.single":		// float
	             case "single":
	             case "system.float":
	             case "float":
	             case "system.datetime":
	             case "date":
	             case "datetime":
	             case "byte[]":
		             retVal = true;
		             break;

	             default:

		             break;
             }
            
            trace_logger.Exiting();

            return retVal;
        }
        /// <summary>
        /// Finds the level of a given field
        /// </summary>
        /// <param name="pstrField">Field name</param>
        /// <param name="pstrLoopName"></param>
        /// <returns>Level difference</returns>
        public static int GetLevelDifference(string pstrField,string pstrLoopName)
        {
            // Given a dotted field path, returns how many segments follow the segment equal to
            // pstrLoopName. If several segments match, the last one counts. No match gives 0, as
            // does a loop name in the last segment. Example: "root.items.item.name" with loop
            // "item" gives 4 minus 2 minus 1, which is 1.
            trace_logger.Entering();
            logger.Info(string.Format("Field Name:{0},LoopName:{1}",pstrField,pstrLoopName));
            int RetVal = 0;
            // Splitting on dots means a loop name that itself contains a dot can never match a
            // single segment.
            string [] nodeArray = pstrField.Split('.');
            for(int i=0;i<nodeArray.Length;i++)
            {
                // Equals is ordinal and case-sensitive, so "Item" and "item" are different loops.
                if (nodeArray[i].Equals(pstrLoopName))
                {
                    RetVal=(nodeArray.Length-i-1);
                }
            }
            trace_logger.Exiting();
            return RetVal;

        }
        /// <summary>
        /// Finds the first field for the loop
        /// </summary>
        /// <param name="plstSomething">Input list</param>
        /// <param name="pstrLoopName"></param>
        /// <returns></returns>
        public static string GetFirstField(ArrayList plstSomething,string pstrLoopName)
        {
            // Returns the first path, in list order, whose ancestor at the smallest depth is the
            // loop name. Depth 1 is tried for all entries, then depth 2, and so on. Example: with
            // loop "loop", "a.loop.x" is found at depth 1, and "a.loop.y.z" is found only at depth
            // 2. An empty list, or no match anywhere, gives an empty string. Entries must be
            // strings, and a null entry throws.
            trace_logger.Entering();
            string strReturnval = string.Empty;
            int intIndex = 1;
            if (plstSomething.Count > 0)
            {
                // The outer loop ends when a match is found or when no entry still had a dot at
                // every step. Paths are finite, so every entry runs out of segments and the loop
                // always ends.
                while (true)
                {
                    bool blnAttemptsAnalyzed = true;
                    bool blnAnyAttemptsAnalyzed = false;
                    foreach (string strSomething in plstSomething)
                    {
                        string strTempField = strSomething;
                        bool blnFieldFound = false;
                        // Each pass strips up to intIndex trailing segments one at a time. After
                        // each strip it checks whether the new last segment is the loop, so
                        // shallower ancestors are checked again on later passes.
                        for(int i=0;i<intIndex;i++)
                        {
                            if (strTempField.Contains("."))
                            {
                                blnAttemptsAnalyzed = true;
                                // Cutting at the last dot removes one trailing segment, for
                                // example "a.loop.x" becomes "a.loop", and the check then looks at
                                // "loop".
                                int intLastIndex = strTempField.LastIndexOf(".");
                                strTempField = strTempField.Substring(0,intLastIndex);
                                string [] nodes = strTempField.Split('.');
                                if(nodes!=null && nodes.Length>0)
                                {
                                    if (nodes[nodes.Length - 1].Equals(pstrLoopName))
                                    {
                                        blnFieldFound = true;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // This entry has no more segments to strip at this depth. The
                                // false flag means it cannot keep the search going to a deeper
                                // pass.
                                blnAttemptsAnalyzed = false;
                                break;
                            }
                        }
                        if (blnAttemptsAnalyzed)
                        {
                            blnAnyAttemptsAnalyzed = true;
                        }
                        if (blnFieldFound)
                        {
                            strReturnval = strSomething;                            
                            break;
                        }
                    }
                    // The full original entry is returned, not the shortened path, so callers
                    // receive the complete field name.
                    if ((!string.IsNullOrEmpty(strReturnval)) || !blnAnyAttemptsAnalyzed)
                    {
                        break;
                    }
                    intIndex++;
                }
            }
            trace_logger.Exiting();
            return strReturnval;
        }
        /// <summary>
        /// Gets all loop childs
        /// </summary>
        /// <param name="pobjParentNode">Parent node</param>
        /// <param name="pstrFirstField">First Field of repeating child</param>
        /// <param name="pintLevel">Level difference</param>
        /// <param name="pobjNamespace">Namespace manager</param>
        /// <returns></returns>
        public static XmlNodeList GetLoopChildNodes(XmlNode pobjParentNode, string pstrFirstField, int pintLevel, XmlNamespaceManager pobjNamespace)
        {
            // Finds the first descendant named pstrFirstField with the "my" prefix and climbs
            // pintLevel parents to reach the repeating node. It returns all children of that
            // node's parent, which are the repeated node and its siblings. Levels come in as a
            // count such as GetLevelDifference returns. The "my" prefix must be registered in
            // pobjNamespace, for example by LoadXmlNamespace when the document declares it.
            trace_logger.Entering();
            // Only the first step carries the prefix, so pstrFirstField must be a single element
            // name for the query to match prefixed elements.
            XmlNode mnLoopIntermediateNode = pobjParentNode.SelectSingleNode(".//my:" + pstrFirstField, pobjNamespace);
            XmlNode ndnLoopNode = mnLoopIntermediateNode;
            // No match leaves the node null, and this climb then throws NullReferenceException.
            // Climbing past the document also fails in the same way.
            for (int i = 0; i < pintLevel; i++)
            {
                ndnLoopNode = ndnLoopNode.ParentNode;
            }
            trace_logger.Exiting();
            // ChildNodes includes every child, including text, whitespace and comments, so callers
            // must filter by element name themselves.
            return ndnLoopNode.ParentNode.ChildNodes;
        }

        /// <summary>
        /// A fixed strong-name string used wherever this assembly must be named in text. It is not
        /// read from the loaded assembly, unlike getFileVersion.
        /// </summary>
        public static string ZenteVexAssemblyName
        {
            get
            {
                return "ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68";
            }
        }
        /// <summary>
        /// Gets the fileversion number from application assembly manifest
        /// </summary>
        /// <returns></returns>
        public static string getFileVersion()
        {
            // Reads the Win32 file version resource of the file this assembly was loaded from. The
            // result can differ from the fixed name above and is null when the file has no version
            // resource.
            Assembly assy = System.Reflection.Assembly.GetExecutingAssembly();
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(assy.Location);
            return info.FileVersion;
        }
        /// <summary>
        /// This will search for windows account. It is required to check existence of a windows user within specified web app. This search will 
        /// return true for all SPUserCollection cases,or else will not return true.
        /// </summary>
        /// <param name="pobjWebApp">Web applicaton</param>
        /// <param name="pstrSearchParameter">Account search parameter.This can be just the username,or email</param>
        /// <param name="pblnIsEmail">This will tell whether search will be made by email or username</param>
        /// <returns>SPPrincipalInfo which is found in web application search</returns>
        /// 
        public static SPPrincipalInfo FindWindowsUser(SPWebApplication pobjWebApp,string pstrSearchParameter,bool pblnIsEmail)
        {
            trace_logger.Entering();
            SPPrincipalInfo returnVal = null;

            try
            {
                // Resolves the account against the web application's Windows directory for every
                // principal type, by email when the flag is set. Not found and any exception both
                // give null, and an exception is logged as an error.
                returnVal = SPUtility.ResolveWindowsPrincipal(pobjWebApp, pstrSearchParameter, SPPrincipalType.All, pblnIsEmail);
            }
            catch (Exception exc)
            {
                logger.Error("An error occured while resolving:" + exc.Message);
            }
            trace_logger.Exiting();
            return returnVal;
           
        }


        /// <summary>
        /// Removes from the attachment xml of the list item the entries whose attachments no longer exist, ignoring process history attachments, and adds entries for attachments that are not listed yet.
        /// </summary>
        /// <param name="theListItem">List item from which attachment xml has to be fetched</param>
        /// <returns>Validated attachment xml</returns>
        public static string GetValidatedAttachmentXML(SPListItem theListItem)
        {
            // Reads the stored attachment XML from the item's AttachmentXml column. A missing
            // value passes null, which the overload returns unchanged.
            return GetValidatedAttachmentXML(theListItem, theListItem["AttachmentXml"] != null ? theListItem["AttachmentXml"].ToString() : null);

        }

        /// <summary>
        /// Reconciles an attachment XML document with the item's real attachments. Entries naming
        /// files that no longer exist are removed. Files missing from the XML are added, except
        /// process-history files. A null or empty document returns unchanged. Example: attachments
        /// a.pdf and b.doc with XML listing a.pdf and c.txt gives XML listing a.pdf and b.doc.
        /// </summary>
        public static string GetValidatedAttachmentXML(SPListItem theListItem, string theAttachmentXml)
        {

            // The early return happens before Entering, so no trace pair is logged for empty
            // input.
            if (string.IsNullOrEmpty(theAttachmentXml))
            {
                trace_logger.Info("AttachmentXml is null");
                return theAttachmentXml;
            }
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("AttachmentXml: {0}", theAttachmentXml);
            }


            // Create a hashtable...
            Hashtable ht = new Hashtable();

            string index = "";
            string binding = "";
            string processHistoryFileName=string.Empty;
            

            // First pass: every real attachment that is not this item's history file goes into ht.
            // Entries left in ht after the XML pass are the ones that need adding.
            for (int i = 0, iMax = theListItem.Attachments.Count; i < iMax; i++)
            {

                string attachment = theListItem.Attachments[i];
                try
                {
                    logger.Info("About to look for Process history items(MHT).");
                    // History files are identified by the 36 characters just before the last
                    // underscore, which is the length of a hyphenated GUID string.
                    int nCurInd = attachment.LastIndexOf("_");
                    if (nCurInd > 0)
                    {
                        // A name too short for this substring, or one whose substring is not a
                        // GUID, throws. The exception is logged below, and the attachment is
                        // treated as an ordinary file.
                        processHistoryFileName = attachment.Substring(nCurInd - 36, 36);
                        Guid filename=new Guid(processHistoryFileName);
                        if (filename == theListItem.UniqueId)
                        {
                            continue;
                        }

                    }
                }
                catch (Exception exc)
                {
                    logger.Error(string.Format("Continuing. Error occurred on getting process history filename.{0}", exc.Message));
                   
                }
                // The attachment name is used as both key and value. The check stops duplicates
                // from throwing on Add.
                if (!ht.ContainsKey(attachment))
                {
                    ht.Add(attachment,attachment);    
                }

            }

            // Do one pass (to create the extraneous list)...

            // Create an array list to act as a repository to add things (avoids collection modified exceptions)
            ArrayList al = new ArrayList();

            XmlDocument xdoc = new XmlDocument();
            // A null resolver stops the parser from fetching external DTDs or entities referenced
            // by the stored XML.
            xdoc.XmlResolver = null;
            xdoc.LoadXml(theAttachmentXml);
            
            XmlNodeList xnl = xdoc.SelectNodes("//Attachment");
						
			if (xnl != null) {

				foreach (XmlNode xn in xnl) {

					// Every Attachment element must carry Name, Index and Binding attributes. A
					// missing one throws NullReferenceException, which is not caught here.
					string attachmentfield = xn.Attributes["Name"].Value;

                    // In here we aren't interested in the original index/binding as much as
                    // knowing that some attachment exists either as a COPY of some local file, or
                    // as a copy on the server etc...
                    index =  xn.Attributes["Index"].Value;
                    binding = xn.Attributes["Binding"].Value;

					// Check to see if list item contains the attachment named in the xml node...
					for (int i = 0, iMax = theListItem.Attachments.Count; i < iMax; i++) {
						string attachment = theListItem.Attachments[i];

						// Names are compared case-insensitively with the real attachments. History
						// files are left out of ht but not out of this check, so XML entries
						// naming them are kept.
						if (attachment != null && attachment.Equals(attachmentfield, StringComparison.InvariantCultureIgnoreCase)) {
							if (logger.IsDebugEnabled) {
							logger.Debug("{0} found", attachmentfield);
							}

						    // Removing the real spelling from ht marks this attachment as already
						    // listed, so it is not added again below.
						    if (ht.ContainsKey(attachment))
						    {
						        ht.Remove(attachment);
						    }
							attachmentfield = "";
							break;
						}
					}

					// If the attachment is not found, add it to the extraneous list...
					if (attachmentfield != "") {
						if (logger.IsDebugEnabled) {
							logger.Debug("{0} not found", attachmentfield);
						}
						// Nodes are collected in a list and removed after the loop, because
						// removing them while enumerating the node list would change it.
						al.Add(xn);
					}
                }
            }

			// Do xml edit (remove part of the attachmentxml that is extraneous (no longer in lists)...
			XmlNode attachments = xdoc.SelectSingleNode("/Attachments");

			// Removal and addition only happen under a root element named Attachments. RemoveChild
			// requires each stale entry to be a direct child of that root and throws otherwise.
			if (attachments != null) {
				foreach (XmlNode zn in al) {
					if (logger.IsDebugEnabled) {
						logger.Debug("Removing: {0}", zn);
					}
					attachments.RemoveChild(zn);
				}

                // Hashtable order is not defined, so new entries may be appended in any order.
                foreach (string sKey in ht.Keys)
                {
					if (logger.IsDebugEnabled) {
						logger.Debug("Adding Name: {0} Index: {1} Binding: {2}", sKey, index, binding);
					}

                    // New entries copy Index and Binding from the last Attachment element read in
                    // the pass above, or use empty strings if the XML had none.
                    XmlElement xe = xdoc.CreateElement("Attachment");
                    XmlAttribute xa = xdoc.CreateAttribute("Name");
                    xa.Value = sKey;
                    xe.Attributes.Append(xa);
                    xa = xdoc.CreateAttribute("Index");
                    xa.Value = index;
                    xe.Attributes.Append(xa);
                    xa = xdoc.CreateAttribute("Binding");
                    xa.Value = binding;
                    xe.Attributes.Append(xa);
                    // New entries start with AssignmentId "0".
                    xa = xdoc.CreateAttribute("AssignmentId");
                    xa.Value = "0";
                    xe.Attributes.Append(xa);
                    attachments.AppendChild(xe);

                }

            }

			if (logger.IsDebugEnabled) {
				logger.Debug("return: {0}", xdoc.OuterXml);
			}

			trace_logger.Exiting();

			return xdoc.OuterXml;
		}
		/// <summary>
		/// This will create a file path for saving.Function will return non-existing filepath
		///depending upon existing files
		/// </summary>
		/// <param name="pstrBaseFileName">Base file name</param>
		/// <param name="pstrFolder">Folder</param>
		/// <param name="pstrExtension">Extension with dot(such as .xml)</param>
		/// <returns></returns>
       public static string GetUniqueFilePath(string pstrBaseFileName,string pstrFolder,string pstrExtension)
        {
            // Returns the first path that does not exist among base, base_1, base_2 and so on,
            // each followed by the extension. Example: with report.xml present and report_1.xml
            // absent, the result is folder\report_1.xml. The file is not created, and the
            // extension must include its dot.
            trace_logger.Entering();
            logger.Info("pstrBaseFileName:" + pstrBaseFileName);
            logger.Info("pstrFolder:" + pstrFolder);
            logger.Info("pstrExtension:" + pstrExtension);
            string retVal = string.Empty;
            int intAddIndex = 0;
            // The do-while checks the plain name first. intAddIndex is 0 on that first pass, so no
            // suffix is added.
            do
            {
                string strIndex = string.Empty;
                if(intAddIndex!=0)
                {
                    strIndex = "_"+intAddIndex.ToString();
                }
                // Only files are checked. A directory with the candidate name does not count as
                // taken.
                retVal = Path.Combine(pstrFolder, pstrBaseFileName+strIndex)+pstrExtension;
                intAddIndex = intAddIndex + 1;
            }
            while (File.Exists(retVal));
            trace_logger.Exiting();
            return retVal;
        }

        /// <summary>
        /// Gets the web app directory for the given web app guid
        /// </summary>
        /// <param name="pstrWebAppGuid"></param>
        /// <returns></returns>
        public static string GetWebAppDirectory(string pstrWebAppGuid)
        {
            // Finds the web application whose ID string equals pstrWebAppGuid and returns the
            // file-system path of its Default-zone IIS site. An empty string means no match. Work
            // runs under the SharePoint impersonator, which is always disposed of in the finally
            // block.
            trace_logger.Entering();
            string strReturn = string.Empty;

            SPWebService webService;
            SPServiceCollection theServices;
            // The impersonator is acquired before the try block. If acquisition throws, there is
            // nothing to dispose of.
            ISVCoreImpersonator impersonator = GetSharePointImpersonator();
            try
            {
                theServices = SPFarm.Local.Services;
                foreach (SPService theService in theServices)
                {
                    if (theService is SPWebService)
                    {
                        webService = theService as SPWebService;

                        foreach (SPWebApplication webApp in webService.WebApplications)
                        {
                            // Guid.ToString gives lowercase hyphenated text, and Equals is
                            // ordinal. Uppercase or braced GUID strings never match and give an
                            // empty result.
                            if (webApp.Id.ToString().Equals(pstrWebAppGuid))
                            {
                                Dictionary<SPUrlZone, SPIisSettings> theSettings = webApp.IisSettings;
                                // The dictionary indexer throws KeyNotFoundException if the web
                                // application has no Default-zone IIS settings.
                                strReturn = theSettings[SPUrlZone.Default].Path.FullName;
                                break;
                            }
                        }
                        if (!string.IsNullOrEmpty(strReturn))
                        {
                            break;
                        }
                    }
                }
            }
            finally
            {
                if (impersonator != null)
                {
                    impersonator.Dispose();
                }
            }

            logger.Info("Web App Directory for Guid: " + pstrWebAppGuid + " is: " + strReturn);

            trace_logger.Exiting();
            return strReturn;
        }
        /// <summary>
        /// Gets the web app directory for the given webapp
        /// </summary>
        /// <param name="pobjWebappUri"></param>
        /// <returns></returns>
        public static string GetWebAppDirectory(Uri pobjWebappUri)
        {
            // URL form of GetWebAppDirectory. It looks the web application up directly from the
            // URI instead of scanning the farm, under the same impersonator.
            string strReturn = string.Empty;
            
                // Acquired outside the try block, like the GUID overload, so only a successfully
                // started impersonation is disposed of.
                ISVCoreImpersonator impersonator = GetSharePointImpersonator();
                try
                {
                    // The Default zone is used even if the URI belongs to another zone of the same
                    // web application.
                    Dictionary<SPUrlZone, SPIisSettings> theSettings = SPWebApplication.Lookup(pobjWebappUri).IisSettings;
                    strReturn = theSettings[SPUrlZone.Default].Path.FullName;
                }
                finally
                {
                    
                    if (impersonator != null)
                    {
                        impersonator.Dispose();
                    }

                }
            logger.Info("Web App Directory for Guid: " + pobjWebappUri + " is: " + strReturn);
            trace_logger.Exiting();
            return strReturn;
        }
        /// <summary>
        /// Gets the web app corresponding to given web app url
        /// </summary>
        /// <param name="pstrWebAppUrl"></param>
        /// <returns></returns>
        public static SPWebApplication GetWebAppByUrl(string pstrWebAppUrl)
        {
            // Looks the web application up from an absolute URL with no impersonation. A relative
            // or malformed string throws at the Uri constructor.
            trace_logger.Entering();
            SPWebApplication objTheConstructor=null;
            // Runs under whatever identity the caller currently holds, unlike GetWebAppDirectory.
            objTheConstructor = SPWebApplication.Lookup(new Uri(pstrWebAppUrl));
            
            trace_logger.Exiting();
            return objTheConstructor;
        }
        /// <summary>
        /// Gets the web app guid for given web app url
        /// </summary>
        /// <param name="pstrWebAppUrl">Web application url</param>
        /// <returns>Web app guid</returns>
        public static string GetWebAppGuidFromUrl(string pstrWebAppUrl)
        {
            // Looks the web application up by URL and returns its ID as lowercase hyphenated text,
            // the same form GetWebAppByGuid and GetWebAppDirectory compare against.
            trace_logger.Entering();
            string retVal = string.Empty;
            // No lookup result is checked before Id is read, so the URL must belong to an existing
            // web application.
            SPWebApplication theWebapp = SPWebApplication.Lookup(new Uri(pstrWebAppUrl));
            retVal =  theWebapp.Id.ToString();
            logger.Info("Got the web app guid for: " + pstrWebAppUrl);
            trace_logger.Exiting();
            return retVal;
        }
        /// <summary>
        /// Gets the web app corresponding to given web app guid
        /// </summary>
        /// <param name="pstrWebAppGuid"></param>
        /// <returns></returns>
        public static SPWebApplication GetWebAppByGuid(string pstrWebAppGuid)
        {
            // Scans every web service in the farm for a web application with the given ID string
            // and returns it, or null. There is no impersonation, so the caller's identity must be
            // able to read the farm configuration.
            trace_logger.Entering();
            SPWebApplication retVal = null;
            
                SPWebService webService;
                SPServiceCollection theServices = SPFarm.Local.Services;
                foreach (SPService theService in theServices)
                {
                    if (theService is SPWebService)
                    {
                        webService = theService as SPWebService;

                        foreach (SPWebApplication webApp in webService.WebApplications)
                        {
                            // Same ordinal string match as GetWebAppDirectory, so the GUID must be
                            // lowercase, hyphenated and without braces.
                            if (webApp.Id.ToString().Equals(pstrWebAppGuid))
                            {
                                retVal = webApp;
                                break;
                            }
                        }
                        if (retVal != null)
                        {
                            break;
                        }
                    }
                }
           

            trace_logger.Exiting();
            return retVal;
        }
        /// <summary>
        /// Gets all workflow configured web apps
        /// </summary>
        /// <returns></returns>
        public static ArrayList GetWorkflowConfiguredWebAppsGuids()
        {
            // Lists the web-application IDs that have a connection-string farm property, by
            // stripping the key prefix and underscore from each matching key. The farm property
            // bag is read under the SharePoint impersonator.
            trace_logger.Entering();
            ArrayList retVal = new ArrayList();
            
            ISVCoreImpersonator impersonator = GetSharePointImpersonator();
            try
            {
                Hashtable properties = SPFarm.Local.Properties;
                foreach (string strKey in properties.Keys)
                {
                    // StartsWith is culture-sensitive and case-sensitive on the key, and the
                    // prefix match also accepts longer keys that merely begin with the same text.
                    if (strKey.StartsWith("RaltaFenConnectionString"))
                    {
                        // A key equal to the bare prefix has no "_" to strip and is added
                        // unchanged.
                        string strValue = strKey.Replace("RaltaFenConnectionString" + "_", string.Empty);
                        retVal.Add(strValue);
                        logger.Info("Web App Guid found: " + strValue);
                    }
                }
            }
            finally
            {
               
                if (impersonator != null)
                {
                    impersonator.Dispose();
                }
            }
            trace_logger.Exiting();
            return retVal;
        }
        /// <summary>
        /// Gets the guid of the default web app in farm
        /// </summary>
        /// <returns></returns>
        public static string GetDefaultWebAppGuid()
        {
            // Returns the farm's default web-application ID from a farm property. If that web
            // application no longer exists, its per-application properties are removed and another
            // configured ID is promoted and saved. A missing default property throws. If no other
            // connection-string key remains, the stale ID is returned.
            trace_logger.Entering();
            string strReturn = string.Empty;
            SPWebApplication theWebApp = null;

            // Presence is tested directly on the farm property bag, but the value is read through
            // DBConnection.GetFarmProperty.
            if (SPFarm.Local.Properties["RaltaFenID"] != null)
            {
                 strReturn = DBConnection.GetFarmProperty("RaltaFenID");
                 logger.Info("The default web app guid in farm: " + strReturn);
                 theWebApp = GetWebAppByGuid(strReturn);
            }
            else
            {
                // The method throws rather than guessing when no default has ever been set.
                throw new Exception("Default web application Guid not found.");
            }
            // The default might have been deleted by administrators, so find an alternate.
            if (theWebApp == null)
            {
                // Reached when GetWebAppByGuid finds no web application with the stored ID.
                logger.Info("Web app doesn't exist for the default guid set in farm. So about to replace default guid.");
                string strTheKey = "RaltaFenConnectionString" + "_" + strReturn;
                // The connection string and the three database impersonation entries for the stale
                // ID are removed together, and one farm Update persists all four removals.
                SPFarm.Local.Properties.Remove(strTheKey);
                strTheKey = "DatabaseImpersonationUsername" + "_" + strReturn;
                SPFarm.Local.Properties.Remove(strTheKey);
                strTheKey = "DatabaseImpersonationPassword" + "_" + strReturn;
                SPFarm.Local.Properties.Remove(strTheKey);
                strTheKey = "DatabaseImpersonationDomain" + "_" + strReturn;
                SPFarm.Local.Properties.Remove(strTheKey);
                SPFarm.Local.Update();
                
                // The farm property table is read again after the update, so the removed key
                // cannot be chosen as the new default.
                Hashtable properties = SPFarm.Local.Properties;
                string strKeyPrefix;
                foreach (string strKey in properties.Keys)
                {
                    if (strKey.StartsWith("RaltaFenConnectionString"))
                    {
                        
                        strKeyPrefix = "RaltaFenConnectionString" + "_";
                        strReturn = strKey.Replace(strKeyPrefix, string.Empty);
                        // The first matching key in Hashtable order becomes the new default, so
                        // which application is promoted is not fixed when several exist.
                        DBConnection.SetFarmProperty("RaltaFenID", strReturn);
                        SPFarm.Local.Update();
                        logger.Info("New default web app guid set is: " + strReturn);
                        // The loop stops at the first matching key, so only one new default is
                        // written.
                        break;
                    }
                }
            }
            trace_logger.Exiting();
            return strReturn;
        }
        /// <summary>
        /// Gets the installation directory from registry
        /// </summary>
        /// <returns></returns>
        public static string GetInstallationDirectory()
        {
            // Reads InstallDirectory under HKLM\Software\WFServer. A missing key or value gives an
            // empty string.
            trace_logger.Entering();
            string strReturn = string.Empty;
            RegistryKey theWFServerRootkey = Registry.LocalMachine;
            // OpenSubKey opens read-only and returns null when the key is absent, which the check
            // below handles.
            RegistryKey theWFServerKey = theWFServerRootkey.OpenSubKey("Software\\WFServer");
            if (theWFServerKey != null)
            {
                Object theWFInstallObj = theWFServerKey.GetValue("InstallDirectory");
                if (theWFInstallObj != null)
                {
                    strReturn = theWFInstallObj.ToString();
                }
                theWFServerKey.Close();
            }
            logger.Info("Installation Directory: " + strReturn);
            trace_logger.Exiting();
            return strReturn;
        }
        /// <summary>
        /// Gets front end server names excluding the current server
        /// </summary>
        /// <param name="pblnIgnoreCurrent"></param>
        /// <returns></returns>
        public static ArrayList GetSPFrontEndNames(bool pblnIgnoreCurrent)
        {
            // Lists the names of farm servers whose role is not Invalid. When pblnIgnoreCurrent is
            // true the local server is left out, and when it is false every qualifying server,
            // including this one, is returned.
            trace_logger.Entering();
            ArrayList retVal = new ArrayList();
            foreach (SPServer objServer in SPFarm.Local.Servers)
            {
                // With pblnIgnoreCurrent false, the first condition is already true, so the local
                // server is not filtered out.
                if ((!pblnIgnoreCurrent) || (!objServer.Equals(SPServer.Local)))
                {
                    // Any valid role qualifies, so application and single-server roles count as
                    // well as web front ends.
                    if (objServer.Role != SPServerRole.Invalid)
                    {
                        string strServerName = objServer.Name;
                        retVal.Add(strServerName);
                        logger.Info("Front end found: " + strServerName);
                    }
                }
            }
            trace_logger.Exiting();
            return retVal;
        }

        /// <summary>
        /// Gets the port number of the given web application
        /// </summary>
        /// <param name="pobjSPWebApplication"></param>
        /// <returns></returns>
        public static int GetWebApplicationPort(SPWebApplication pobjSPWebApplication)
        {
            // Returns the port of the first server binding in the Default zone, or 0 when that
            // zone or any binding is missing.
            trace_logger.Entering();
            int intReturn = 0;
            SPIisSettings objSettings = null;
            
            // TryGetValue avoids the KeyNotFoundException that the indexer throws in
            // GetWebAppDirectory.
            if (pobjSPWebApplication.IisSettings.TryGetValue(SPUrlZone.Default, out objSettings))
            {
                if (objSettings != null)
                {
                    Collection<SPServerBinding> bindings = objSettings.ServerBindings;
                    if (bindings.Count > 0)
                    {
                        // Only the first binding is read. Additional bindings with other ports are
                        // ignored.
                        SPServerBinding serverBindings = bindings[0];
                        intReturn = serverBindings.Port;
                    }
                }
            }
            logger.Info("Web App port number: " + intReturn);
            trace_logger.Exiting();
            return intReturn;
        }
        /// <summary>
        /// Gets the web app GUID from config directory path
        /// </summary>
        /// <param name="thePath"></param>
        /// <returns></returns>
        public static string GetWebAppGuidFromConfig(string thePath)
        {
            // Given the path of a file such as a web.config, returns the ID of the web application
            // whose Default-zone IIS path is the folder holding that file. A missing file or no
            // match gives an empty string.
            trace_logger.Entering();

            string retVal = string.Empty;

            // The file must exist. A folder path or a path to a missing file is rejected before
            // any farm lookup.
            if (File.Exists(thePath))
            {
                // GetDirectoryName drops the file name, leaving the folder to compare with each
                // IIS path.
                string pathOnly = Path.GetDirectoryName(thePath);
                logger.Info("Web App directory path: " + pathOnly);
                SPWebService webService;
                SPServiceCollection theServices = SPFarm.Local.Services;
                foreach (SPService theService in theServices)
                {
                    if (theService is SPWebService)
                    {
                        webService = theService as SPWebService;

                        foreach (SPWebApplication webApp in webService.WebApplications)
                        {
                            Dictionary<SPUrlZone, SPIisSettings> theSettings = webApp.IisSettings;
                            string strPath = theSettings[SPUrlZone.Default].Path.FullName;
                            // The comparison ignores case only. A trailing backslash or a
                            // different spelling of the same folder does not match.
                            if (pathOnly.Equals(strPath, StringComparison.InvariantCultureIgnoreCase))
                            {
                                retVal =  webApp.Id.ToString();
                                logger.Info("Web App corresponding to passed path is: " + webApp.Name + " and its Guid is: " + retVal);
                                break;
                            }
                        }
                        
                        if (!string.IsNullOrEmpty(retVal))
                        {
                            break;
                        }
                    }
                }
            }
            else
            {
                logger.Info("File doesnt exist at the path: " + thePath);
            }

            trace_logger.Exiting();

            return retVal;
        }
        /// <summary>
        /// Finds whether a list is form list or not
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public static bool IsFormExList(SPList list)
        {
            // Compares the list's base template number with the forms-list constant. A list of any
            // other template returns false.
            return (int)list.BaseTemplate == SVConstants.SPLISTTYPE_FORMS;
           
        }
        /// <summary>
        /// Gets path to zip all the logs
        /// </summary>
        /// <param name="pstrLoggingDirectory"></param>
        /// <returns></returns>
        public static string GetZippedLogs(string pstrLoggingDirectory, bool pblnGetCoreLogs, bool pblnGetSVServiceLogs, bool pblnGetCentralAdminLogs, bool pblnGetTimerLogs, bool pblnGetSVAdmLogs)
        {
            // Zips the selected log files from pstrLoggingDirectory into a new time-stamped
            // archive in the same folder and returns the archive path. Only the fixed current file
            // of each log is taken. Missing files are skipped silently. If none were added,
            // FileNotFoundException is thrown and no archive is written.
            bool blnLogFilesExist = false;
            string strCoreLogName = "zentevex.log";
            string strTimerLogName = "zentevex_timer.log";
            string strServiceLogName = "zentevex_svservice.log";
            string strSVAdmLogName = "zentevex_svadm.log";
            string strCALogName = "zentevex_ca.log";
            // The stamp uses local time down to the second. Two calls within the same second
            // produce the same name, and the later save replaces the earlier archive.
            string strZipFileLocation = "WFLogs_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".zip";
            strZipFileLocation = Path.Combine(pstrLoggingDirectory, strZipFileLocation);
            // The ZipFile is disposed when the block exits, including through the return and the
            // throw inside it.
            using (ZipFile objTheZip = new ZipFile())
            {
         
                if (pblnGetCoreLogs)
                {
                    string strCoreFilePath = Path.Combine(pstrLoggingDirectory, strCoreLogName);
                    if(File.Exists(strCoreFilePath))
                    {
                        blnLogFilesExist = true;
                        // An empty directory-in-archive puts every log at the root of the zip,
                        // without the source folder path.
                        objTheZip.AddFile(strCoreFilePath,string.Empty);
                    }
                }
                if (pblnGetSVServiceLogs)
                {
                    string strSVServiceFilePath = Path.Combine(pstrLoggingDirectory, strServiceLogName);
                    if (File.Exists(strSVServiceFilePath))
                    {
                        blnLogFilesExist = true;
                        objTheZip.AddFile(strSVServiceFilePath,string.Empty);
                    }
                }
                if (pblnGetCentralAdminLogs)
                {
                    string strCAFIlepath = Path.Combine(pstrLoggingDirectory, strCALogName);
                    if(File.Exists(strCAFIlepath))
                    {
                        blnLogFilesExist = true;
                        objTheZip.AddFile(strCAFIlepath,string.Empty);
                    }
                }
                if (pblnGetTimerLogs)
                {
                    string strTimerFilePath = Path.Combine(pstrLoggingDirectory, strTimerLogName);
                    if(File.Exists(strTimerFilePath))
                    {
                        blnLogFilesExist = true;
                        objTheZip.AddFile(strTimerFilePath,string.Empty);
                    }
                }
                if (pblnGetSVAdmLogs)
                {
                    string strSVAdmFilePath = Path.Combine(pstrLoggingDirectory, strSVAdmLogName);
                    if (File.Exists(strSVAdmFilePath))
                    {
                        blnLogFilesExist = true;
                        objTheZip.AddFile(strSVAdmFilePath,string.Empty);
                    }
                }
                // The flag is set only when a selected file existed, so asking for no logs also
                // ends in this exception.
                if (!blnLogFilesExist)
                {
                    throw new FileNotFoundException();
                }
                // Save writes the archive only here, after all entries are queued.
                objTheZip.Save(strZipFileLocation);
                return strZipFileLocation;
            }
            
        }
        /// <summary>
        /// Inserts the formatted XML to the SharePoint list item. We are moving from xml file stored in UNC to history xml is stored in
        /// list field itself.
        /// </summary>
        /// <param name="pobjSiteGuid">Site guid</param>
        /// <param name="pobjWebGuid">Web guid</param>
        /// <param name="pobjListGuid">List guid</param>
        /// <param name="pintItemID">Item ID</param>
        /// <param name="pstrXmlDocument">Formatted XML</param>
        public static void InsertHistoryXml(Guid pobjSiteGuid, Guid pobjWebGuid, Guid pobjListGuid, int pintItemID, string pstrXmlDocument)
        {
            // Appends one history entry to an XML note field on a list item, creating the field
            // the first time. Everything runs elevated, and SystemUpdate saves the change without
            // touching the item's modified data.
            trace_logger.Entering();
            logger.Info("item Id:" + pintItemID);
            logger.Info("Xml document:" + pstrXmlDocument);
            // The site and web are opened by GUID inside the delegate, so they belong to the
            // elevated context and are disposed within it.
            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                    using (SPSite theSPSite = new SPSite(pobjSiteGuid))
                    {
                        using (SPWeb theSPWeb = theSPSite.OpenWeb(pobjWebGuid))
                        {
                            SPList theSPList = theSPWeb.Lists[pobjListGuid];
                            SPListItem theSPListItem = theSPList.GetItemById(pintItemID);
                            theSPWeb.AllowUnsafeUpdates = true;
                            // if field doesn't exist, add once only.
                            if (!theSPList.Fields.ContainsField("TalberenArchivedHistory"))
                            {
                                // The field is added as an optional note column to this list only.
                                // Later calls find it through ContainsField and skip this block.
                                logger.Info("Going to add TalberenArchivedHistory field.");
                                theSPList.Fields.Add("TalberenArchivedHistory", SPFieldType.Note, false);
                                logger.Info("About to get the newly added field.");
                                SPFieldMultiLineText fieldMultiLine = (SPFieldMultiLineText)theSPList.Fields["TalberenArchivedHistory"];
                                // The newly added field is read back from the list's field
                                // collection and cast to the multi-line type to set this property.
                                fieldMultiLine.UnlimitedLengthInDocumentLibrary = true;
                                theSPList.Update();
                                logger.Info("SPListItem may be stale. Get the item.");
                                // The item was loaded before the field existed, so it is fetched
                                // again to include the new column.
                                theSPListItem = theSPList.GetItemById(pintItemID);
                            }
                            string strHistoryXml = string.Empty;
                            logger.Info("About to get the value of TalberenArchivedHistory.");
                            object objHistoryVal = theSPListItem["TalberenArchivedHistory"];
                            if (objHistoryVal != null)
                            {
                                strHistoryXml = objHistoryVal.ToString().Trim();
                            }
                            // An empty field takes the new XML as it is. Otherwise the entry is
                            // merged into the stored document by GetUpdatedHistoryXml.
                            strHistoryXml = GetUpdatedHistoryXml(strHistoryXml, pstrXmlDocument);
                            logger.Info("About to update the TalberenArchivedHistory field.");
                            theSPListItem["TalberenArchivedHistory"] = strHistoryXml;
                            // SystemUpdate keeps the item's Modified and Editor values and writes
                            // no new version, so history writes do not look like user edits.
                            theSPListItem.SystemUpdate();

                        }


                    }
            });
            trace_logger.Exiting();
        }
        /// <summary>
        /// Updates the readstatus of the history for having offline file paths created to have the history details.Without this offline history readers may get file error.
        /// </summary>
        /// <param name="pobjSiteGuid">site guid</param>
        /// <param name="pobjWebGuid">web guid</param>
        /// <param name="pobjListGuid">list guid</param>
        /// <param name="pintItemID">itemid</param>
        /// <param name="pblnStatus">true/false</param>
        public static void SetOfflineHistoryReadyStatus(Guid pobjSiteGuid, Guid pobjWebGuid, Guid pobjListGuid, int pintItemID, bool pblnStatus)
        {
            // Sets a boolean column on one list item, adding the column to the list the first
            // time. It follows the same elevated open-and-SystemUpdate pattern as
            // InsertHistoryXml.
            trace_logger.Entering();
            logger.Info("item Id:" + pintItemID);
            logger.Info("Status to be set:" + pblnStatus.ToString());
            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                    using (SPSite theSPSite = new SPSite(pobjSiteGuid))
                    {
                        using (SPWeb theSPWeb = theSPSite.OpenWeb(pobjWebGuid))
                        {
                            SPList theSPList = theSPWeb.Lists[pobjListGuid];
                            SPListItem theSPListItem = theSPList.GetItemById(pintItemID);
                            theSPWeb.AllowUnsafeUpdates = true;
                            // if field doesn't exist, add once only.
                            if (!theSPList.Fields.ContainsField("IsOfflineHistoryReady"))
                            {
                                logger.Info("Going to add IsOfflineHistoryReady field.");
                                // Added as an optional boolean column, so items that existed
                                // before it read as empty until this method sets them.
                                theSPList.Fields.Add("IsOfflineHistoryReady", SPFieldType.Boolean, false);
                                // The item is fetched again after the column is added, so the
                                // assignment below targets a column the loaded item knows about.
                                theSPListItem = theSPList.GetItemById(pintItemID);
                            }
                            // The status is stored as given, so true and false are both written
                            // explicitly.
                            theSPListItem["IsOfflineHistoryReady"] = pblnStatus;
                            theSPListItem.SystemUpdate();

                        }


                    }
            });
            trace_logger.Exiting();
        }
        /// <summary>
        /// Gets the list base template of the list based on the Guid's provided
        /// </summary>
        /// <param name="pobjSiteGuid">Site guid</param>
        /// <param name="pobjWebGuid">Web Guid</param>
        /// <param name="pobjListGuid">List Guid</param>
        /// <returns></returns>
        public static int GetListBaseTemplate(Guid pobjSiteGuid, Guid pobjWebGuid, Guid pobjListGuid)
        {
            // Returns the list's base template number, read under elevation so the caller's own
            // rights do not matter. Missing site, web or list errors propagate from the delegate.
            trace_logger.Entering();
            int intReturn = 0;
            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                    using (SPSite theSPSite = new SPSite(pobjSiteGuid))
                    {
                        using (SPWeb theSPWeb = theSPSite.OpenWeb(pobjWebGuid))
                        {
                            SPList theSPList = theSPWeb.Lists[pobjListGuid];
                            // The enum value is returned as its integer, which is what
                            // IsFormExList compares against.
                            intReturn = (int)theSPList.BaseTemplate;
                            logger.Info("Returning:" + intReturn);

                        }
                    }
            });
            trace_logger.Exiting();
            return intReturn;
        }
		/// <summary>
		/// Gets an updated history xml document by merging previous xml with new entry. Rootnode is reference for updated merged xml
		/// </summary>
		/// <param name="pstrExistingXml">Existing xml document as string</param>
		/// <param name="pstrFreshEntry">Freshly acquired information wrapped as xml</param>
		/// <returns>Merged xml document as string</returns>
        private static string GetUpdatedHistoryXml(string pstrExistingXml, string pstrFreshEntry)
        {

            // Merges a new history entry into the stored history document. An empty stored value
            // returns the new XML as is. Otherwise the first ProcessDetails element of the new XML
            // is imported and appended under the first history root element of the stored
            // document.
            trace_logger.Entering();

            string retVal = string.Empty;

            // On first use the new entry becomes the whole stored document, so it must already
            // contain the history root element that later merges look for.
            if (string.IsNullOrEmpty(pstrExistingXml))
            {
                logger.Info("Existing xml is null.");
                retVal = pstrFreshEntry;
            }
            else
            {
                logger.Info("Existing history xml is:" + pstrExistingXml);
                XmlDocument xmlDocExisting = new XmlDocument();
                xmlDocExisting.XmlResolver = null;
                // Both documents are parsed with a null resolver, so no external resources are
                // fetched while loading stored text.
                xmlDocExisting.LoadXml(pstrExistingXml);
                logger.Info("New history entry is:" + pstrFreshEntry);
                XmlDocument xmlDocNew = new XmlDocument();
                xmlDocNew.XmlResolver = null;
                xmlDocNew.LoadXml(pstrFreshEntry);
                // The lookup runs from the document node, so the root element is found wherever it
                // sits. A stored document without it leaves nodeRoot null, and the append then
                // throws.
                XmlNode nodeRoot = xmlDocExisting.SelectSingleNode(".//TalberenHistory");
                XmlNode nodeNew = xmlDocNew.SelectSingleNode(".//ProcessDetails");
                if (nodeNew != null)
                {
                    // ImportNode with deep true copies the node and its whole subtree into the
                    // stored document, which must own any node appended to it.
                    XmlNode importedNode = xmlDocExisting.ImportNode(nodeNew, true);
                    nodeRoot.AppendChild(importedNode);
                }

                retVal = xmlDocExisting.OuterXml;
                logger.Info("Updated xml is:" + retVal);
            }

            trace_logger.Exiting();

            return retVal;

        }

        /// <summary>
        /// Parses the string with exactly the given format under invariant culture, for example
        /// "dd/MM/yyyy" requiring two-digit day and month. Any failure, including null input, is
        /// logged and gives DateTime.MinValue, so callers must treat MinValue as "not parsed".
        /// </summary>
        public static DateTime GetLocalizedDateTimeObject(string theDateString, string theFormat)
        {
            trace_logger.Entering();
            DateTime retVal = DateTime.MinValue;

            try
            {


                // Exact parsing under invariant culture means the server's regional settings never
                // change how the text is read.
                retVal = DateTime.ParseExact(theDateString,theFormat,CultureInfo.InvariantCulture);



            }
            catch (Exception exc)
            {
                logger.Error("An error occured: {0}.", exc.Message);
                logger.Debug("Stack Trace: {0}.", exc.StackTrace);

            }

            trace_logger.Exiting();

            // MinValue is returned both on failure and when the input really is that date, and
            // callers cannot tell the two apart.
            return retVal;
        }
        /// <summary>
        /// Gets the SPListItem by index
        /// </summary>
        /// <param name="oList"></param>
        /// <param name="nIndex"></param>
        /// <returns></returns>
        public static SPListItem GetListItemByIndex(SPList oList, uint nIndex)
        {
            // Returns the item at a zero-based position in the order an unfiltered query returns,
            // or null when the list holds fewer items.
            SPListItem ltiItem = null;
            SPQuery taskQuery = new SPQuery();
            // Only nIndex plus one rows are fetched, which is just enough to reach the requested
            // position. The sum is unchecked uint arithmetic, so uint.MaxValue wraps to a row
            // limit of 0.
            taskQuery.RowLimit = nIndex + 1;
            SPListItemCollection taskItems = oList.GetItems(taskQuery);

            // Count is compared as unsigned against nIndex, so index 2 needs at least 3 rows. The
            // cast to int below then picks the row.
            if (taskItems != null && taskItems.Count > nIndex)
            {
                ltiItem = taskItems[(int)nIndex];
            }

            return ltiItem;
        }
    }
}
