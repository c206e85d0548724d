/*
 * Turns a form template package (an XSN cabinet) into files a browser renderer can use, and
 * rewrites calculated-field XPath into calls to client-side SV* script functions. Process calls
 * ProcessFormDefinition, which holds formLock for its main work. When expanding, that work clears
 * the XSN's folder, extracts the listed cabinet entries, and applies search/replace pairs
 * configured for the matching SharePoint library. It then makes MSXML6 copies of the views,
 * processes the manifest, views and sample data, and copies static assets to public folders.
 * Without expansion it reprocesses only the manifest and the ODBC lookup controls. The Replace*
 * evaluators read the target field set by ProcessCalculatedField, and
 * CreatePublicAccessibleDirectory reads the directory field set in ProcessFormDefinition.
 */
namespace ZenteVex.Form {
  using System;
  using System.Collections;
  using System.Configuration;
  using System.Data;
  using System.Diagnostics;
  using System.Drawing;
  using System.Globalization;
  using System.IO;
  using System.Management.Automation;
  using System.Reflection;
  using System.Resources;
  using System.Runtime.InteropServices;
  using System.Text;
  using System.Text.RegularExpressions;
  using System.Xml;
  using System.Xml.Xsl;
  using CabinetFile;
  using ZenteVex.Core;
  using ZenteVex.SharePoint.Impl;
  using ZenteVex.SVCore;
  using ZenteVex.SVRemotable;
  using StructureMap;
  using Talberen.Solution;

  public partial class FormProcessorInfoPathImpl : IFormProcessor {

    #region Private Methods
    /// <summary>
    /// Used by number xpath functions
    /// </summary>
    private string ReplaceNumber(Match m) {
      // The pattern this serves matches only the text "number(", so just the function name changes
      // and the argument and closing parenthesis stay in place; number(../my:a) becomes
      // SVNumber(../my:a).
      return "SVNumber(";
    }

    /// <summary>
    /// Replaces a match with the quoted string "true"
    /// </summary>
    private string ReplaceTrueString(Match m) {
      return "\"true\"";
    }

    /// <summary>
    /// Replaces a match with the quoted string "false"
    /// </summary>
    private string ReplaceFalseString(Match m) {
      return "\"false\"";
    }

    /// <summary>
    /// Used by string xpath functions
    /// </summary>
    private string ReplaceString(Match m) {
      // Group 1 is the text inside the parentheses. &quot; is turned back into a double quote
      // before splitting, so quoted arguments survive the split as single items.
      string args = m.Groups[1].ToString();
      args = args.Replace("&quot;", "\"");
      string[] args_list = SVUtility.SplitQuoted(args, true);

      // Each split item is script-encoded, wrapped in single quotes and separated by commas, so
      // two items A and B give 'A','B'.
      StringWriter s = new StringWriter();
      for (int i = 0; i < args_list.Length; i++) {
        if (i > 0) {
          s.Write(",");
        }
        s.Write("'");
        s.Write(SVUtility.ScriptEncode(args_list[i]));
        s.Write("'");
      }
      s.Close();

      // The client function always receives the current target path first; target is the field
      // ProcessCalculatedField sets before running its replacements, so this evaluator only gives
      // the right path when called from there.
      return "SVString('" + target + "', " + s.ToString() + ")";
    }

    /// <summary>
    /// Used by floor xpath functions
    /// </summary>
    private string ReplaceFloor(Match m) {
      // Like ReplaceNumber, only the opening "floor(" is swapped; the argument and closing
      // parenthesis already in the expression are kept.
      return "SVFloor(";
    }

    /// <summary>
    /// Used by Not xpath functions
    /// </summary>
    private string ReplaceNot(Match m) {
      return "SVNot(";
    }

    /// <summary>
    /// Used by matches xpath functions
    /// </summary>
    private string ReplaceXDUtilMatch(Match m) {
      return "SVXDUtilMatch(";
    }

    /// <summary>
    /// Used by substring-after xpath functions
    /// </summary>
    private string ReplaceSubstringAfter(Match m) {
      // Uses the same argument handling as ReplaceString: restore quotes, split, then quote and
      // encode each item, with the target path passed ahead of them.
      string args = m.Groups[1].ToString();
      args = args.Replace("&quot;", "\"");
      string[] args_list = SVUtility.SplitQuoted(args, true);

      StringWriter s = new StringWriter();
      for (int i = 0; i < args_list.Length; i++) {
        if (i > 0) {
          s.Write(",");
        }
        s.Write("'");
        s.Write(SVUtility.ScriptEncode(args_list[i]));
        s.Write("'");
      }
      s.Close();

      return "SVSubStringAfter('" + target + "', " + s.ToString() + ")";
    }

    /// <summary>
    /// Used by substring-before xpath functions
    /// </summary>
    private string ReplaceSubstringBefore(Match m) {
      string args = m.Groups[1].ToString();
      args = args.Replace("&quot;", "\"");
      string[] args_list = SVUtility.SplitQuoted(args, true);

      StringWriter s = new StringWriter();
      for (int i = 0; i < args_list.Length; i++) {
        if (i > 0) {
          s.Write(",");
        }
        s.Write("'");
        s.Write(SVUtility.ScriptEncode(args_list[i]));
        s.Write("'");
      }
      s.Close();

      return "SVSubStringBefore('" + target + "', " + s.ToString() + ")";
    }

    /// <summary>
    /// Used by string-length(normalize-space(.)) xpath expressions
    /// </summary>
    private string ReplaceStringLengthNormalizeSpace(Match m) {
      // The whole string-length(normalize-space(.)) expression is matched with its optional
      // whitespace, so nothing from the match is needed; the length is taken client side from the
      // normalized current node of the target.
      return "SVNormalizeSpace('" + target + "', '.').length";
    }

    /// <summary>
    /// Used by string-length xpath functions
    /// </summary>
    private string ReplaceStringLength(Match m) {
      string args = m.Groups[1].ToString();
      args = args.Replace("&quot;", "\"");
      string[] args_list = SVUtility.SplitQuoted(args, true);

      StringWriter s = new StringWriter();
      for (int i = 0; i < args_list.Length; i++) {
        if (i > 0) {
          s.Write(",");
        }
        s.Write("'");
        s.Write(SVUtility.ScriptEncode(args_list[i]));
        s.Write("'");
      }
      s.Close();

      return "SVStringLength('" + target + "', " + s.ToString() + ")";
    }

    /// <summary>
    /// Used by translate xpath functions
    /// </summary>
    private string ReplaceStringTranslate(Match m) {
      // Group 0 is used here because the translate pattern ends in .*, so the match runs from
      // "translate(" to the end of the line; stripping "translate(" leaves everything after it,
      // including the closing parenthesis and any trailing text, to be split into arguments.
      string args = m.Groups[0].Value.Replace("translate(", "");
      args = args.Replace("&quot;", "\"");
      string[] args_list = SVUtility.SplitQuoted(args, true);

      StringWriter s = new StringWriter();
      for (int i = 0; i < args_list.Length; i++) {
        if (i > 0) {
          s.Write(",");
        }
        s.Write("'");
        s.Write(SVUtility.ScriptEncode(args_list[i]));
        s.Write("'");
      }
      s.Close();

      return "SVStringTranslate('" + target + "', " + s.ToString() + ")";

    }

    /// <summary>
    /// Used by ADD days on xpath functions
    /// </summary>
    private string ReplaceAddDays(Match m) {
      string args = m.Groups[1].ToString();
      args = args.Replace("&quot;", "\"");
      string[] args_list = SVUtility.SplitQuoted(args, true);
      // Exactly two arguments are required; with any other count the restored but unencoded
      // argument text is passed through to SVAddDays unchanged, after a warning.
      if (args_list != null && args_list.Length == 2) {
        // First argument must be a studio field
        string strArg1 = "'" + SVUtility.ScriptEncode((!args_list[0].StartsWith(@"/") ? target + "/" : "") + args_list[0]) + "'";
        strArg1 += ",";

        // Second argument can be a number, or a studio field
        try {
          // A value Convert.ToInt32 accepts is written raw as a numeric literal, e.g. 5 gives
          // SVAddDays('/my:root/my:start',5); a non-numeric or out-of-range value throws and falls
          // to the field-path branch.
          Convert.ToInt32(args_list[1]);
          strArg1 += args_list[1];
        }
        catch (Exception) {
          strArg1 += "'" + SVUtility.ScriptEncode((!args_list[1].StartsWith(@"/") ? target + "/" : "") + args_list[1]) + "'";
        }
        args = strArg1;
      } else {
        logger.Warn("Wrong number of arguments in the AddDays function.  Arguments: " + args);
      }
      return "SVAddDays(" + args + ")";

    }

    /// <summary>
    /// Used by ADD seconds on xpath functions
    /// </summary>
    private string ReplaceAddSeconds(Match m) {
      // Same two-argument rule as ReplaceAddDays: the first argument is a field path anchored to
      // the target, and the second is either an Int32 literal or another field path.
      string args = m.Groups[1].ToString();
      args = args.Replace("&quot;", "\"");
      string[] args_list = SVUtility.SplitQuoted(args, true);
      if (args_list != null && args_list.Length == 2) {
        // First argument must be a studio field
        string strArg1 = "'" + SVUtility.ScriptEncode((!args_list[0].StartsWith(@"/") ? target + "/" : "") + args_list[0]) + "'";
        strArg1 += ",";

        // Second argument can be a number, or a studio field
        try {
          Convert.ToInt32(args_list[1]);
          strArg1 += args_list[1];
        }
        catch (Exception) {
          strArg1 += "'" + SVUtility.ScriptEncode((!args_list[1].StartsWith(@"/") ? target + "/" : "") + args_list[1]) + "'";
        }
        args = strArg1;
      } else {
        logger.Warn("Wrong number of arguments in the AddSeconds function.  Arguments: " + args);
      }
      return "SVAddSeconds(" + args + ")";

    }

    /// <summary>
    /// Used by concat xpath functions
    /// </summary>
    private string ReplaceConcat(Match m) {
      // Same argument handling as ReplaceString, with the target path first, so the client
      // receives the target and the quoted pieces to join.
      string args = m.Groups[1].ToString();
      args = args.Replace("&quot;", "\"");
      string[] args_list = SVUtility.SplitQuoted(args, true);

      StringWriter s = new StringWriter();
      for (int i = 0; i < args_list.Length; i++) {
        if (i > 0) {
          s.Write(",");
        }
        s.Write("'");
        s.Write(SVUtility.ScriptEncode(args_list[i]));
        s.Write("'");
      }
      s.Close();

      return "SVConcat('" + target + "', " + s.ToString() + ")";
    }

    /// <summary>
    /// This method converts the a calculated field XSLT into a client-side expression.
    /// </summary>
    /// <param name="theTarget"></param>
    /// <param name="theExpression"></param>
    /// <returns></returns>
    private string ProcessCalculatedField(string theTarget, string theExpression) {
      // Returns a script-encoded client expression built by applying a fixed sequence of regex
      // rewrites to the XPath; later patterns see the output of earlier ones, so the order
      // matters.
      trace_logger.Entering();

      string result = theExpression;
      // Sets the shared target field that the evaluators below read; it must be assigned before
      // any Regex.Replace runs.
      target = theTarget;

      // Details of the below replaces can be found in the replaceX() functions.
      string strSubs = @"round\(((?!.*xdMath:.*|.*number\(.*|.*floor\(.*|.*count\(.*|.*translate\(.*)[^\)]+)+\)";
      if (Regex.IsMatch(result, strSubs)) {
        result = Regex.Replace(result, strSubs, new MatchEvaluator(ReplaceRound));
      }

      // Runs before the plain xdMath:Nz rewrite so that sum(xdMath:Nz(...)) is handled as one unit
      // instead of having its inner Nz replaced first. [^)]+ stops at the first ')', so arguments
      // cannot contain nested calls.
      strSubs = @"sum\(xdMath:Nz\(([^)]+)\)\)";
      if (Regex.IsMatch(result, strSubs)) {
        result = Regex.Replace(result, strSubs, new MatchEvaluator(ReplaceSum));
      }

      // Each Regex.IsMatch only guards its Replace; skipping a rewrite that has no match leaves
      // the result unchanged.
      strSubs = @"xdMath:Nz\(([^)]+)\)";
      if (Regex.IsMatch(result, strSubs)) {
        result = Regex.Replace(result, strSubs, new MatchEvaluator(ReplaceNz));
      }

      strSubs = @"xdMath:Avg\(([^)]+)\)";
      if (Regex.IsMatch(result, strSubs)) {
        result = Regex.Replace(result, strSubs, new MatchEvaluator(ReplaceAvg));
      }

      strSubs = @"xdMath:Max\(([^)]+)\)";
      if (Regex.IsMatch(result, strSubs)) {
        result = Regex.Replace(result, strSubs, new MatchEvaluator(ReplaceMax));
      }

      strSubs = @"xdMath:Min\(([^)]+)\)";
      if (Regex.IsMatch(result, strSubs)) {
        result = Regex.Replace(result, strSubs, new MatchEvaluator(ReplaceMin));
      }

      // Date functions take two comma-separated arguments inside group 1; the evaluators split
      // them and anchor relative paths to the target.
      strSubs = @"xdDate:AddDays\(([^)]+)\)";
      if (Regex.IsMatch(result, strSubs)) {
        result = Regex.Replace(result, strSubs, new MatchEvaluator(ReplaceAddDays));
      }

      strSubs = @"xdDate:AddSeconds\(([^)]+)\)";
      if (Regex.IsMatch(result, strSubs)) {
        result = Regex.Replace(result, strSubs, new MatchEvaluator(ReplaceAddSeconds));
      }

      // Like the other function patterns, this captures up to the first ')', so count(a/b) gives
      // group 1 "a/b".
      strSubs = @"count\(([^)]+)\)";
      if (Regex.IsMatch(result, strSubs)) {
        result = Regex.Replace(result, strSubs, new MatchEvaluator(ReplaceCount));
      }

      strSubs = @"concat\(([^)]+)\)";
      if (Regex.IsMatch(result, strSubs)) {
        result = Regex.Replace(result, strSubs, new MatchEvaluator(ReplaceConcat));
      }

      // "substring\(" needs "(" right after "substring", so it does not touch substring-after( or
      // substring-before(, which are handled next.
      strSubs = @"substring\(([^)]+)\)";
      if (Regex.IsMatch(result, strSubs)) {
        result = Regex.Replace(result, strSubs, new MatchEvaluator(ReplaceSubstring));
      }

      strSubs = @"substring-after\(([^)]+)\)";
      if (Regex.IsMatch(result, strSubs)) {
        result = Regex.Replace(result, strSubs, new MatchEvaluator(ReplaceSubstringAfter));
      }

      strSubs = @"substring-before\(([^)]+)\)";
      if (Regex.IsMatch(result, strSubs)) {
        result = Regex.Replace(result, strSubs, new MatchEvaluator(ReplaceSubstringBefore));
      }

      // Must run before the general string-length rewrite below, which would otherwise consume
      // string-length( and leave the normalize-space(.) form unrecognised.
      strSubs = @"string\-length[\s]*\([\s]*normalize\-space[\s]*\([\s]*\.[\s]*\)[\s]*\)";
      if (Regex.IsMatch(result, strSubs)) {
        result = Regex.Replace(result, strSubs, new MatchEvaluator(ReplaceStringLengthNormalizeSpace));
      }

      strSubs = @"string-length\(([^)]+)\)";
      if (Regex.IsMatch(result, strSubs)) {
        result = Regex.Replace(result, strSubs, new MatchEvaluator(ReplaceStringLength));
      }

      // Runs late, so earlier rewrites have already changed any function calls nested in the
      // translate arguments.
      strSubs = @"translate\(([^\)]+).*";
      if (Regex.IsMatch(result, strSubs)) {
        result = Regex.Replace(result, strSubs, new MatchEvaluator(ReplaceStringTranslate));
      }

      // number( and floor( are renamed only at their opening, after the argument-based rewrites,
      // so their arguments keep any changes made above.
      strSubs = @"number\(";
      if (Regex.IsMatch(result, strSubs)) {
        result = Regex.Replace(result, strSubs, new MatchEvaluator(ReplaceNumber));
      }

      strSubs = @"floor\(";
      if (Regex.IsMatch(result, strSubs)) {
        result = Regex.Replace(result, strSubs, new MatchEvaluator(ReplaceFloor));
      }

      // XPath's div operator becomes the script division operator; only the form with a space on
      // each side is converted.
      if (!result.IndexOf(" div ").Equals(-1)) {
        result = result.Replace(" div ", " / ");
      }

      // The whole expression is script-encoded once at the end, on top of the per-argument
      // encoding done in the evaluators.
      result = SVUtility.ScriptEncode(result);
      trace_logger.Exiting();
      return result;
    }

    /// <summary>
    /// Clears files from a directory.
    /// </summary>
    /// <param name="theXsnPath">The full path to the XSN file from where the form is loaded from.</param>
    /// <param name="deleteXsn">Whether or not the XSN should be deleted.</param>
    private void ClearDirectory(string theXsnPath, bool deleteXsn) {

      trace_logger.Entering();

      if (logger.IsDebugEnabled) {
        logger.Debug("XSN Path: {0}", theXsnPath);
      }

      // Works on the folder that holds the XSN; only files directly in it are deleted, and
      // subfolders are not visited.
      FileInfo fileInfo = new FileInfo(theXsnPath);
      DirectoryInfo directoryInfo = new DirectoryInfo(fileInfo.DirectoryName);
      FileInfo[] fileInfoArray = directoryInfo.GetFiles();
      for (int i = 0; i < fileInfoArray.Length; i++) {
        if (logger.IsDebugEnabled) {
          logger.Debug("Considering file: {0}", fileInfoArray[i].Name);
        }

        // The XSN is kept unless deleteXsn is true; the name check ignores case, so "Form.XSN" and
        // "form.xsn" count as the same file.
        if (deleteXsn || !fileInfoArray[i].Name.ToLower().Equals(fileInfo.Name.ToLower())) {
          fileInfoArray[i].Delete();
        }
      }

      trace_logger.Exiting();
    }

    /// <summary>
    /// Searches a directory for XSF, XML and XSL files and replaces in them the strings given by the hashtable.
    /// </summary>
    /// <param name="theDirectoryName">The path the the directory containing files from a XSN expanded into the file system.</param>
    /// <param name="theReplacementHashtable">The C# hashtable containing the strings to find-and-replace.</param>
    private void SearchReplace(string theDirectoryName, Hashtable theReplacementHashtable) {
      trace_logger.Entering();

      if (logger.IsDebugEnabled) {
        logger.Debug("Directory Name: {0}", theDirectoryName);
        logger.Debug("Replacement table: {0}", LogUtility.GetString(theReplacementHashtable));
      }

      // Only top-level files ending in .xsf, .xml or .xsl, compared case-insensitively, are
      // rewritten; every other file is left untouched.
      string[] filesArray = Directory.GetFiles(theDirectoryName);
      for (int i = 0; i < filesArray.Length; i++) {
        string str = filesArray[i].ToLower();
        if (str.EndsWith(".xsf") || str.EndsWith(".xml") || str.EndsWith(".xsl")) {
          if (logger.IsDebugEnabled) {
            logger.Debug("About to replace in file: {0}", str);
          }

          FileInfo fileInfo = new FileInfo(filesArray[i]);
          string sourceString = SVUtility.ReadFile(fileInfo.FullName);

          // Keys are applied in Hashtable enumeration order, which is unspecified, so a
          // replacement value that contains another key may or may not be rewritten again.
          foreach (string key in theReplacementHashtable.Keys) {
            string value = (string)theReplacementHashtable[key];
            sourceString = sourceString.Replace(key, value);
          }

          SVUtility.WriteFile(fileInfo.FullName, sourceString);
        }
      }
      trace_logger.Exiting();
    }

    private void ProcessFormDefinition(string theXsnPath, string thePublicPath, bool theExpand, SVConfigurationContext theConfigurationContext, ISolutionModel theSolutionModel, string[] theExtendedPublicTempDirectory) {
      trace_logger.Entering();

      if (timer_logger.IsDebugEnabled) {
        SVTimerManager.Start(MethodInfo.GetCurrentMethod().DeclaringType.ToString() + "." + MethodInfo.GetCurrentMethod().Name);
      }

      if (logger.IsDebugEnabled) {
        logger.Debug("XSN Path: {0}", theXsnPath);
        logger.Debug("Public Path: {0}", thePublicPath);
        logger.Debug("Expand: {0}", theExpand);
        logger.Debug("Configuration Context: {0}", theConfigurationContext);
      }

      DateTime timerNow = DateTime.Now;

      // The configuration is resolved through InstanceFactory for this context; it supplies the
      // FormSearch/FormReplace values read below.
      IConfigurationFactory configFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
      IConfiguration iconfiguration = configFactory.GetConfiguration(theConfigurationContext);

      // thread safe
      lock (formLock) {
        // All file and field work below runs while holding formLock, so two calls on the same
        // processor cannot interleave their extraction, manifest processing or copying.
        string str = null;
        if (theExpand) {
          // Create the cabinet file

          logger.Info("About to expand.");
          // Clears old extracted files but keeps the XSN, so the extraction below starts from an
          // empty folder.
          ClearDirectory(theXsnPath, false);

          FileInfo fileInfo = new FileInfo(theXsnPath);
          CabinetFile.TCabinetFile cabinetFile = new CabinetFile.TCabinetFile();
          cabinetFile.FileFound += new EventHandler(CabinetFile_FileFound);
          cabinetFile.IgnoreInsidePath = false;
          cabinetFile.OutputDirectory = fileInfo.DirectoryName;
          str = fileInfo.DirectoryName;
          cabinetFile.Name = theXsnPath;
          // Only the entry names in cabinetFileList are extracted, into the XSN's own folder; str
          // keeps that folder for the later asset copy.
          foreach (String filename in cabinetFileList) {
            cabinetFile.Extract(filename);
          }
          logger.Info("Expanded.");
          logger.Info("About to process replacements.");

          Hashtable replaceHash = new Hashtable();
          // The SharePoint lookups and file rewriting run inside the impersonation scope returned
          // here, which ends when it is disposed.
          using (IDisposable dispose = SVUtility.GetSharePointImpersonator()) {

            // Determine the directory path to the XSN
            if (logger.IsDebugEnabled) {
              logger.Debug("XSN Path: {0}", theXsnPath);
            }
            FileInfo xsnFileInfo = new FileInfo(theXsnPath);
            string strDirPath = xsnFileInfo.DirectoryName;

            // Open the SPSite and SPWeb
            logger.Info("About to open the SPSite and SPWeb.");
            if (logger.IsDebugEnabled) {
              logger.Debug("Site GUID: {0}", theConfigurationContext.SiteGuid);
              logger.Debug("Web GUID: {0}", theConfigurationContext.WebGuid);
            }

            // Find the library
            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theConfigurationContext.SiteGuid, theConfigurationContext.WebGuid)) {
              Microsoft.SharePoint.SPSite spSite = siteWebPair.Site;
              Microsoft.SharePoint.SPWeb spWeb = siteWebPair.Web;
              // Stores the site's compatibility level in a field for use elsewhere in the
              // processor.
              compatibilityLevel = spSite.CompatibilityLevel;
              // The list name is the XSN file name without its last extension, so "Expense.xsn"
              // selects the list "Expense"; a name with no dot makes Substring get -1 and throw.
              string theLibraryName = new FileInfo(theXsnPath).Name;
              int extensionOffset = theLibraryName.LastIndexOf(".");
              theLibraryName = theLibraryName.Substring(0, extensionOffset);
              Microsoft.SharePoint.SPList library = spWeb.Lists[theLibraryName];

              // The unnumbered FormSearch/FormReplace pair is read first, scoped to this site, web
              // and library; a pair is used only when both values are non-empty.
              string strFormSearch = iconfiguration.GetValue("FormSearch", "",
                spSite.ID, spWeb.ID, library.ID);
              if (!String.IsNullOrEmpty(strFormSearch)) {
                string strFormReplace = iconfiguration.GetValue("FormReplace", "",
                  spSite.ID, spWeb.ID, library.ID);
                if (!String.IsNullOrEmpty(strFormReplace)) {
                  replaceHash[strFormSearch] = strFormReplace;
                }
              }

              // extensionOffset is reused as a counter for the numbered pairs FormSearch0,
              // FormSearch1 and so on.
              extensionOffset = 0;
              strFormSearch = iconfiguration.GetValue("FormSearch" + extensionOffset, "",
                spSite.ID, spWeb.ID, library.ID);
              // The loop stops at the first empty FormSearchN, so a gap ends the list; an empty
              // FormReplaceN skips only that pair, and a repeated search key overwrites the
              // earlier replacement.
              while (!String.IsNullOrEmpty(strFormSearch)) {
                string strFormReplace = iconfiguration.GetValue(
                  "FormReplace" + extensionOffset, "",
                  spSite.ID, spWeb.ID, library.ID);
                if (!String.IsNullOrEmpty(strFormReplace)) {
                  replaceHash[strFormSearch] = strFormReplace;
                }
                extensionOffset++;
                strFormSearch = iconfiguration.GetValue("FormSearch" + extensionOffset, "",
                  spSite.ID, spWeb.ID, library.ID);
              }
            }

            // SearchReplace runs only when at least one pair was configured.
            if (replaceHash.Count > 0) {
              this.SearchReplace(strDirPath, replaceHash);
            }
          }
          logger.Info("Processed replacements.");
        }//the end of if (theExpand)

        // The directory field holds the XSN's folder with a trailing backslash;
        // CreatePublicAccessibleDirectory compares against it, so it must be set before that call.
        directory = new FileInfo(theXsnPath).DirectoryName;
        if (!directory.EndsWith("\\")) {
          directory = directory + "\\";
        }

        // The .xsl files will be used by MSXML, but we also need to have a .xslt
        // file that IE6 will use that's version 6 of MSXML.  So, we copy the .xsl 
        // to .xslt.
        if (theExpand) {
          logger.Info("About to copy the XSL files for the MSXML6 versions.");
          // File.Copy here does not overwrite, so it throws if the target view file already
          // exists; ClearDirectory has just emptied the folder, apart from the XSN and the
          // extracted entries.
          foreach (String filename in Directory.GetFiles(directory, "*.xsl")) {
            File.Copy(filename, FormUtility.GetViewFilename(6, filename));
          }
          logger.Info("Copied the XSL files for the MSXML6 versions.");
        }

        logger.Info("About to process the manifest.");
        if (timer_logger.IsDebugEnabled) {
          timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "Before ProcessManifest()");
        }
        // The manifest is processed in both modes; the view, sample data and public-copy steps
        // below use it only when expanding.
        XmlDocument manifest = ProcessManifest(theExpand, theSolutionModel);
        if (timer_logger.IsDebugEnabled) {
          timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "After ProcessManifest()");
        }
        logger.Info("Processed the manifest.");

        if (theExpand) {
          if (timer_logger.IsDebugEnabled) {
            timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "Point A");
          }

          // Process and manipulate each view
          ProcessXslModifications(manifest, theConfigurationContext, thePublicPath);

          if (timer_logger.IsDebugEnabled) {
            timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "Point B");
          }

          // Insert the namespace and the needed script to evaluate web service participants in the sample data xml file
          ProcessSampleFile(sampleDataFile);

          if (timer_logger.IsDebugEnabled) {
            timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "Point C");
          }

          // Put files into a public accessible physical directory.
          thePublicPath = CreatePublicAccessibleDirectory(thePublicPath, timerNow, str);
          // The main public path is copied first and any exception there propagates; each extra
          // path is tried separately.
          if (theExtendedPublicTempDirectory != null) {
            foreach (string theExtPath in theExtendedPublicTempDirectory) {
              try {
                // Empty entries are skipped, and a failure on one extra path is logged and
                // swallowed so the remaining paths are still copied.
                if (theExtPath != string.Empty) 
                  CreatePublicAccessibleDirectory(theExtPath, timerNow, str);
              }
              catch (Exception ex) {
                logger.Error("Exception occurred:{0}",ex.Message);
              }
            }
          }
          if (timer_logger.IsDebugEnabled) {
            timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "Point E");
          }
        }

        // ODBC lookup controls are processed only on the non-expanding path.
        if (!theExpand) {
          // Process the ODBC lookup controls
          ProcessOdbcLookupControls();
        }
      } // thread safe

      if (timer_logger.IsDebugEnabled) {
        SVTimerManager.Stop();
      }

      trace_logger.Exiting();
    }

    private string CreatePublicAccessibleDirectory(string thePublicPath, DateTime timerNow, string theDirectoryName) {
      // Adds a trailing backslash so that file names can be appended directly and the path can be
      // compared with directory, which also ends in one.
      if (!thePublicPath.EndsWith(@"\")) {
        thePublicPath = thePublicPath + @"\";
      }

      if (!Directory.Exists(thePublicPath)) {
        Directory.CreateDirectory(thePublicPath);
      }

      if (timer_logger.IsDebugEnabled) {
        timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "Point D");
      }

      // When the public path is the XSN folder itself, checked ignoring case, nothing is copied,
      // because the files are already there.
      if (!directory.ToLower().Equals(thePublicPath.ToLower())) {
        logger.Info("About to copy the public files.");
        string[] filesArray = Directory.GetFiles(theDirectoryName);
        for (int i = 0; i < filesArray.Length; i++) {
          string str = filesArray[i].ToLower();

          // Only stylesheet, image and script files are published, and an existing copy is
          // overwritten; view, schema and data files stay private.
          if (str.EndsWith(".css") ||
              str.EndsWith(".gif") ||
              str.EndsWith(".png") ||
              str.EndsWith(".jpg") ||
              str.EndsWith(".jpeg") ||
              str.EndsWith(".js")) {
            FileInfo fileInfo = new FileInfo(filesArray[i]);
            File.Copy(filesArray[i], thePublicPath + fileInfo.Name, true);
          }
        }
      }
      // Returns the normalised path with its trailing backslash.
      return thePublicPath;
    }

    /// <summary>
    /// Used to load all of the forms.
    /// </summary>
    /// <param name="theXsnPath">The path to the ZenteVex XSN.</param>
    /// <param name="thePublicPath">The path to the "public" directory to store extracted, public resources.</param>
    /// <param name="theExpand">Whether the form processor is told to expand the XSN or not.</param>
    /// <returns>A form processor process object that represents everything that the form processor knows about a particular processed XSN.</returns>
    public FormProcessorProcessReturn Process(string theXsnPath, string thePublicPath, bool theExpand, ISolutionModel theSolutionModel, SVConfigurationContext theConfigurationContext, string[] theExtendedPublicTempDirectory) {
      trace_logger.Entering();

      if (timer_logger.IsDebugEnabled) {
        SVTimerManager.Start(MethodInfo.GetCurrentMethod().DeclaringType.ToString() + "." + MethodInfo.GetCurrentMethod().Name);
      }

      if (logger.IsDebugEnabled) {
        logger.Debug("XSN Path: {0}", theXsnPath);
        logger.Debug("Public Path: {0}", thePublicPath);
        logger.Debug("Expand: {0}", theExpand);
      }

      try {
        DateTime timerNow = DateTime.Now;
        if (timer_logger.IsDebugEnabled) {
          timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "Before ProcessFormDefinition()");
        }
        // The definition step fills the fields read by the result below, such as templateFile,
        // sampleDataFile, defaultViewName, viewFiles and formDataObjects.
        ProcessFormDefinition(theXsnPath, thePublicPath, theExpand, theConfigurationContext, theSolutionModel, theExtendedPublicTempDirectory);
        if (timer_logger.IsDebugEnabled) {
          timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "After ProcessFormDefinition()");
        }

        // The result is built from the processor's fields as they stand after processing.
        FormProcessorProcessReturn result = new FormProcessorProcessReturn(this.templateFile, this.sampleDataFile, this.defaultViewName, this.viewFiles, this.formDataObjects);

        if (timer_logger.IsDebugEnabled) {
          SVTimerManager.Stop();
        }

        trace_logger.Exiting();

        return result;
      }
      catch (Exception ex) {
        logger.Error("Exception thrown.  About to clear directory: {0}", ex.ToString());
        // Any failure wipes the XSN folder including the XSN itself, so a half-expanded template
        // is not reused, and the exception is rethrown to the caller.
        this.ClearDirectory(theXsnPath, true);
        throw ex;
      }
    }

    /// <summary>
    /// This method processes the TalberenWebService lookup control in an InfoPath form.
    /// </summary>
    private void ProcessTalberenWebServiceLookupControls(XmlDocument theXmlDocument, XmlNamespaceManager theManager, FormView theFormView, string theXmlPrefix, XmlDocument theManifest) {
      trace_logger.Entering();

      // For each TalberenWebServiceLookup control, replace the control
      // with a lookup link to select the field.  Make a list to
      // keep track.
      this.webServiceLookupControls = new Hashtable();
      // Controls are found by this fixed classid on object elements; each match is replaced by a
      // lookup link, and its parameters are recorded in webServiceLookupControls, which is reset
      // on every call.
      XmlNodeList xmlNodeList = theXmlDocument.SelectNodes("//object[@classid='clsid:ea824fcb-a971-463e-8436-5566ce4a00b1']", theManager);
      if (xmlNodeList != null) {
        if (logger.IsDebugEnabled) {
          logger.Info(string.Format("Found {0} TalberenWebServiceLookup controls", xmlNodeList.Count));
        }

        // Determine the target
        FileInfo fileInfo = new FileInfo(theFormView.Filename);
        string viewDirectory = fileInfo.Directory.ToString();
        string target = null;
        // target is the last four segments of the view's folder path: for "C:\a\b\c\d\e" the
        // backslashes before e, d, c and b are found in turn, giving "b\c\d\e". This local shadows
        // the target field.
        int backSlashIndex = viewDirectory.LastIndexOf("\\");
        if (backSlashIndex != -1) {
          backSlashIndex = viewDirectory.LastIndexOf("\\", backSlashIndex - 1);
          if (backSlashIndex != -1) {
            backSlashIndex = viewDirectory.LastIndexOf("\\", backSlashIndex - 1);
            if (backSlashIndex != -1) {
              backSlashIndex = viewDirectory.LastIndexOf("\\", backSlashIndex - 1);
              if (backSlashIndex != -1) {
                target = viewDirectory.Substring(backSlashIndex + 1);
              }
            }
          }
        }
        // Fewer than four backslashes in the view's folder path means no target can be derived, so
        // processing fails with the resource message.
        if (target == null) {
          throw new Exception(rm.GetString("Form.FormDefaultImpl.ViewDirectoryFormatError"));
        }

        foreach (XmlNode node in xmlNodeList) {
          // Each control must have a non-empty xd:binding; that XPath becomes the lookup target
          // and the key under which the control is recorded.
          if (node.Attributes["xd:binding"] == null || node.Attributes["xd:binding"].Value == null ||
              node.Attributes["xd:binding"].Value.Length == 0) {
            throw new Exception(string.Format(rm.GetString("Form.FormDefaultImpl.LookupControlFormatError"), "SAP Field Lookup"));
          }

          string xpath = node.Attributes["xd:binding"].Value;

          Hashtable paramHash = new Hashtable();
          string paramValue = null;
          ArrayList paramList = new ArrayList();
          paramList.Add("WebServiceName");
          paramList.Add("LOVFieldName");
          paramList.Add("FieldBinding");
          paramList.Add("WindowHeight");
          paramList.Add("WindowWidth");
          paramList.Add("PageSize");
          paramList.Add("LookupType");
          // Only parameters present on the object are added to paramHash, with a null VALUE stored
          // as an empty string, so absent names have no key.
          foreach (string str in paramList) {
            XmlNode paramNode = node.SelectSingleNode("param[@NAME='" + str + "']", theManager);
            if (paramNode != null) {
              paramValue = paramNode.Attributes["VALUE"].Value;
              if (logger.IsDebugEnabled) {
                logger.Debug("Key: {0}, Value: {1}", str, paramValue);
              }

              if (paramValue != null) {
                paramHash.Add(str, paramValue);
              }
              else {
                paramHash.Add(str, string.Empty);
              }
            }
          }

          string elementIdExpression = "{" + xpath + "/@SVFormElementId}";

          string functionName = "";
          string extraArguments = "";

          functionName = "TalberenLookup";
          string windowTitle = "RaltaFen";
          string windowWidth = "640";
          string windowHeight = "480";
          string tmpStr;
          int tmpInt;

          // WindowHeight and WindowWidth must be present among the params, since a missing key
          // returns null here. A trimmed, invariant-culture, non-zero integer overrides the
          // default, so " 800 " gives 800, while "0" or "abc" keeps 480 or 640.
          tmpStr = paramHash["WindowHeight"].ToString();
          if (int.TryParse(tmpStr.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out tmpInt) && tmpInt != 0)
            windowHeight = tmpInt.ToString(CultureInfo.InvariantCulture);

          tmpStr = paramHash["WindowWidth"].ToString();
          if (int.TryParse(tmpStr.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out tmpInt) && tmpInt != 0)
            windowWidth = tmpInt.ToString(CultureInfo.InvariantCulture);

          // Appends the closing quote of the element id argument, then the encoded title and the
          // numeric width and height.
          extraArguments = "','" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode(windowTitle) + "'," + windowWidth + ", " + windowHeight;

          // With defaults this yields TalberenLookup('<xpath>', '<target>', '<view>',
          // '{<xpath>/@SVFormElementId}','RaltaFen',640, 480). The element id part is not
          // script-encoded, so its braces stay in the href.
          string script = functionName + "('" + SVUtility.ScriptEncode(xpath) + "', '" + SVUtility.ScriptEncode(target) + "', '" + SVUtility.ScriptEncode(theFormView.Viewname) + "', '" + elementIdExpression + extraArguments + ")";

          XmlNode newChild = theXmlDocument.CreateElement("a");

          XmlAttribute typeAttribute = theXmlDocument.CreateAttribute("SVType");
          typeAttribute.Value = "SVLookup";
          newChild.Attributes.Append(typeAttribute);

          XmlAttribute hrefAttribute = theXmlDocument.CreateAttribute("href");
          hrefAttribute.Value = "javascript:" + script + ";";
          newChild.Attributes.Append(hrefAttribute);

          XmlAttribute idAttribute = theXmlDocument.CreateAttribute("id");
          // Each link gets a fresh GUID id, so ids differ between controls and between runs.
          idAttribute.Value = Guid.NewGuid().ToString();
          newChild.Attributes.Append(idAttribute);


          XmlAttribute mouseDownAttribute = theXmlDocument.CreateAttribute("onmousedown");
          mouseDownAttribute.Value = "javascript:SVFormInternalOnMouseDown(this)";
          newChild.Attributes.Append(mouseDownAttribute);

          XmlAttribute focusAttribute = theXmlDocument.CreateAttribute("onfocus");
          focusAttribute.Value = "javascript:SVFormInternalOnSetFocus(this)";
          newChild.Attributes.Append(focusAttribute);

          XmlNode imageNode = theXmlDocument.CreateElement("img");
          XmlAttribute srcAttribute = theXmlDocument.CreateAttribute("src");

          logger.Info("Using the default image.");
          srcAttribute.Value = "/_layouts/images/zentevex_lookup.png";

          imageNode.Attributes.Append(srcAttribute);

          XmlAttribute borderAttribute = theXmlDocument.CreateAttribute("border");
          borderAttribute.Value = "0";
          imageNode.Attributes.Append(borderAttribute);
          newChild.AppendChild(imageNode);

          // The object element is replaced in place, so the link appears where the control was in
          // the view.
          node.ParentNode.ReplaceChild(newChild, node);


          // Keyed by the binding XPath; Hashtable.Add throws if two lookup controls in one view
          // share the same binding.
          this.webServiceLookupControls.Add(xpath, paramHash);
        }
      }
      else if (logger.IsDebugEnabled) {
        logger.Info("No Talberen WebService lookup control found");
      }

      trace_logger.Exiting();
    }
    #endregion
  }
}
