/*
 * Parses the command line of an administration tool, works out which web application URL an
 * operation targets, and hands the operation to an implementation built by a factory. Main reads
 * only -o, -c, -all and -version itself and leaves every other token to the operation
 * implementations, which receive the whole args array. The URL comes from -c when that value
 * starts with "http", or from the global configuration's "LocalUrl" value when -c is missing or
 * empty. That URL also seeds the SVDateTime handed to operations. Commands that the factory
 * reports as farm scope run through a farm wrapper instead of directly. Any exception is written
 * to the console rather than rethrown.
 */
using System;
using System.Configuration.Install;
using System.Data;
using System.Xml.Xsl;
using System.Xml.Serialization;
using System.Web.Configuration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Utilities;
using Microsoft.Win32;
using System.Security.Principal;

// ZenteVex Interfaces
using global::ZenteVex.Util;
using global::ZenteVex.SVCore;
using global::ZenteVex.Admin.Operation;

namespace svadm
{
  // <summary>
  // Administration Utility Command Line.
  // </summary>
  class SVAdmMain
  {
    /// <summary>
    /// Writes the fixed help text to standard output; Main calls it when no operation and no
    /// -version flag are given, or when OperationImplFactory.GetOperation returns null for the
    /// requested operation name.
    /// </summary>
    static private void PrintMainUsage()
    {
      Console.WriteLine("Usage:");
      // The generic options described here (-o, -c, -all, plus the undocumented -version) are the
      // only ones Main parses; every operation-specific parameter in the examples below is read by
      // the operation implementation from the same args array.
      Console.WriteLine("\tsvadm.exe -o <operation> [<parameters>] [-v] [-c <config file or site URL>] [-all]");
      Console.WriteLine("");
      Console.WriteLine("Operations:");
      Console.WriteLine("\tdescribeprocessdefinition");
      Console.WriteLine("\tenumprocessdefinitions");
      Console.WriteLine("\tsetconfig");
      Console.WriteLine("\tremoveconfig");
      Console.WriteLine("\tcopysitegroup");
      Console.WriteLine("\tpublishprocess");
      Console.WriteLine("\tdeleteprocess");
      Console.WriteLine("\tpublishsolution");
      Console.WriteLine("\tpublishform");
      Console.WriteLine("\tpublishnametemplate");
      Console.WriteLine("\tuploadlabeledassignments");
      Console.WriteLine("\taddlogging");
      Console.WriteLine("\tremovelogging");
      Console.WriteLine("\tadddebug");
      Console.WriteLine("\tremovedebug");
      Console.WriteLine("\tdeletesavedforms");
      Console.WriteLine("\tupdatedateformat");
      Console.WriteLine("\tmarkinactiveprocesses");
      Console.WriteLine("\tunmarkinactiveprocesses");
      Console.WriteLine("\tclearcache");
      Console.WriteLine("\tadddocmonitor");
      Console.WriteLine("\tremovedocmonitor");
      Console.WriteLine("\taddformreport");
      Console.WriteLine("\tremoveformreport");
      Console.WriteLine("\tcreatecolumn");
      Console.WriteLine("\tcreatelistitem");
      Console.WriteLine("\texportprocesses");
      Console.WriteLine("\texportassignments");
      Console.WriteLine("\tupdateprocessstatuslist");
      Console.WriteLine("\tupdateassignmentstatuslist");
      Console.WriteLine("\tupdatesharepointitemlist");
      Console.WriteLine("\tarchive");
      Console.WriteLine("\tindentlog");
      Console.WriteLine("\tmigrateuser");
      Console.WriteLine("\tquerysvservice");
      Console.WriteLine("\tsetsvservice");
      Console.WriteLine("\tqueryprocesses");
      Console.WriteLine("\tsetapprovedversions");
      Console.WriteLine("\tencryptvalue");
      Console.WriteLine("\taddlist");
      Console.WriteLine("\tdeletelist");
      Console.WriteLine("\tuploaddocument");
      Console.WriteLine("\tdumpprocess");
      Console.WriteLine("");
      // Only -v is not examined by Main; it stays in args and reaches the operations like any
      // other parameter.
      Console.WriteLine("-v   = verbose");
      Console.WriteLine("-c   = web application URL");
      Console.WriteLine("-all = apply to all extended Web Applications");
      Console.WriteLine("");
      Console.WriteLine("Examples:");
      // Each example shows one operation with its own parameters; square brackets mark parameters
      // the text presents as optional, and OR separates alternative parameter groups.
      Console.WriteLine("svadm.exe -o describeprocessdefinition");
      Console.WriteLine("          -id 22");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o enumprocessdefinitions");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o setconfig");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          [-list \"Process Controlled Shared Documents\"]");
      Console.WriteLine("          [-listtype 32109]");
      Console.WriteLine("          -name \"AdHocRouterEnabled\"");
      Console.WriteLine("          -value \"true\"");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o removeconfig");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          -list \"Process Controlled Shared Documents\"");
      Console.WriteLine("          -name \"AdHocRouterEnabled\"");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o copysitegroup");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          -source \"Contributor\"");
      Console.WriteLine("          -destination \"Manager\"");
      Console.WriteLine("          -description \"Level 1 managers.\"");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o publishprocess");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          -list \"Process Controlled Shared Documents\"");
      Console.WriteLine("          -process procdef.xml");
      Console.WriteLine("          -processname \"My Process\"");
      Console.WriteLine("          -user bill");
      Console.WriteLine("          -password pw");
      Console.WriteLine("          -domain mydomain");
      Console.WriteLine("          [-replacementfile myreplacements.xml]");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o publishsolution");
      Console.WriteLine("          -solutionpath C:\\myForm.wssln");
      Console.WriteLine("          -domain DOMAIN");
      Console.WriteLine("          -user wsuser");
      Console.WriteLine("          -password P@$$w0rd1");
      Console.WriteLine("          -forceupdatenametemplate");
      Console.WriteLine("          -republishscripts");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o deleteprocess");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          -processname \"My Process\"");
      Console.WriteLine("          -user bill");
      Console.WriteLine("          -password pw");
      Console.WriteLine("          -domain mydomain");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o publishform");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          -form \"form.xsn\"");
      Console.WriteLine("          -user bill");
      Console.WriteLine("          -password pw");
      Console.WriteLine("          -domain mydomain");
      Console.WriteLine("          [-async]");
      Console.WriteLine("          [-replacementfile myreplacements.xml]");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o publishnametemplate");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          -name \"MyTemplate\"");
      Console.WriteLine("          -template \"[Revision] [%999]\"");
      Console.WriteLine("          -seedvalue \"Revision 000\"");
      Console.WriteLine("          -user bill");
      Console.WriteLine("          -password pw");
      Console.WriteLine("          -domain mydomain");
      Console.WriteLine("          [-nooverwrite]");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o uploadlabeledassignments");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          -csv \"labeledassignments.csv\"");
      Console.WriteLine("          -user bill");
      Console.WriteLine("          -password pw");
      Console.WriteLine("          -domain mydomain");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o deletesavedforms");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          -date 9/21/2006");
      Console.WriteLine("          -dryrun");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o updatedateformat");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          -list \"Expense Report\"");
      Console.WriteLine("          -fields my:CurrentDate,my:PayDate");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o archive");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          -list \"Expense Report\"");
      Console.WriteLine("");
      Console.WriteLine("          -desturl http://server/archive");
      Console.WriteLine("          -destlist \"Expense Report Archive\"");
      Console.WriteLine("          OR");
      Console.WriteLine("          -destfolder \"c:\\My Archived Items\"");
      Console.WriteLine("");
      Console.WriteLine("          -date 1/1/2008");
      Console.WriteLine("          OR");
      Console.WriteLine("          -days 30");
      Console.WriteLine("");
      Console.WriteLine("          [-startdate 1/1/2008]");
      Console.WriteLine("          [-enddate 12/31/2008]");
      Console.WriteLine("          [-itemid 5]");
      Console.WriteLine("          [-versions 5]");
      Console.WriteLine("          [-deleteitem]");
      Console.WriteLine("          [-deleteworkflow]");
      Console.WriteLine("          [-createfields]");
      Console.WriteLine("          [-workflowcolumn \"Workflow Data\"]");
      Console.WriteLine("          [-includerunning]");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o markinactiveprocesses");
      Console.WriteLine("          [-dryrun]");
      Console.WriteLine("          [-deleteworkflows]");
      Console.WriteLine("          [-userstonotify <comma-separated list of users to notify the result>]");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o unmarkinactiveprocesses");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o purgesvservice");
      Console.WriteLine("          [-complete]");
      Console.WriteLine("          [-error]");
      Console.WriteLine("          [-pending]");
      Console.WriteLine("          [-purgeduration <Maximum purging time in minutes>]");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o addlogging");
      Console.WriteLine("          [-t std|timer|both|svservice|svadm|ca]");
      Console.WriteLine("          [-stacktrace]");
      Console.WriteLine("          [-clear]");
      Console.WriteLine("          [-level <Error|Warn|Info|Debug>]");
      Console.WriteLine("          [-classes <comma-separated list of class names>]");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o removelogging");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o indentlog");
      Console.WriteLine("          -path <path to log>");
      Console.WriteLine("          [-threadid <id>]");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o adddebug");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o removedebug");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o adddocmonitor");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          -list \"Quality Documents\"");
      Console.WriteLine("          -process \"Document Review\"");
      Console.WriteLine("          -ownerfield \"Document Owner\"");
      Console.WriteLine("          -timestampfield \"Next Review Date\"");
      Console.WriteLine("          -gatekeeperswimlane \"submitter\"");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o removedocmonitor");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          -list \"Quality Documents\"");
      Console.WriteLine("          -process \"Document Review\"");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o addformreport");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          -list \"Expense Report\"");
      Console.WriteLine("          -interval \"7\"");
      Console.WriteLine("          -xsl \"C:\\report.xsl\"");
      Console.WriteLine("          -query \"C:\\query.txt\"");
      Console.WriteLine("          -subject \"Expense Report Summary\"");
      Console.WriteLine("          -recipients \"bob@company.example,joe@company.example\"");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o removeformreport");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          -list \"Expense Report\"");
      Console.WriteLine("          -recipients \"bob@company.example\"");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o createcolumn");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          [-list \"Expense Report\"]");
      Console.WriteLine("          [-listtype 32109]");
      Console.WriteLine("          -name \"My Column\"");
      Console.WriteLine("          -type \"(single-text|multiple-text|date|choice|bool|person)\"");
      Console.WriteLine("          -values \"<list of values...>\"");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o createlistitem");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          -list \"Expense Report\"");
      Console.WriteLine("          -fielddata \"Title=My New Item,Value=100\"");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o exportprocesses");
      Console.WriteLine("          [-startdate 1/1/2007]");
      Console.WriteLine("          [-enddate 1/1/2008]");
      Console.WriteLine("          [-datecolumn (CreationDate|DueDate|CompletionDate)]");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o exportassignments");
      Console.WriteLine("          [-startdate 1/1/2007]");
      Console.WriteLine("          [-enddate 1/1/2008]");
      Console.WriteLine("          [-datecolumn (CreationDate|DueDate|CompletionDate|ReviewDate)]");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o updateprocessstatuslist");
      Console.WriteLine("          [-recurse]");
      Console.WriteLine("          -config <path to database config file>");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          OR");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          -statusurl http://server/status site");
      Console.WriteLine("          -statuslist MyProcessStatusList");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o updateassignmentstatuslist");
      Console.WriteLine("          [-recurse]");
      Console.WriteLine("          -config <path to database config file>");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          OR");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          -statusurl http://server/status site");
      Console.WriteLine("          -statuslist MyAssignmentStatusList");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o updatesharepointitemlist");
      Console.WriteLine("          [-recurse]");
      Console.WriteLine("          -config <path to database config file>");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          [-listtypes 32109,32111]");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o migrateuser");
      Console.WriteLine("          -oldlogin <individual user or domain>");
      Console.WriteLine("          -newlogin <individual user or domain>");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o querysvservice");
      Console.WriteLine("          [-id 4321]");
      Console.WriteLine("          [-status pending|complete|error]");
      Console.WriteLine("          [-type sendemail|emailapproval|...]");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o setsvservice");
      Console.WriteLine("          -id 4321");
      Console.WriteLine("          [-status pending|complete|error]");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o queryprocesses");
      Console.WriteLine("          [-comparison before|after]");
      Console.WriteLine("          [-date 2010-01-01T11:00:00]");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o setapprovedversions");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          [-recurse]");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o encryptvalue");
      Console.WriteLine("          -key SharePointImpersonationPassword");
      Console.WriteLine("          [-password zentevex]");
      Console.WriteLine("          [-useconfigvalue]");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o addlist");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          -name \"My New List\"");
      Console.WriteLine("          -description \"My New List Description\"");
      Console.WriteLine("          -template [name|type value]");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o deletelist");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          -name \"My New List\"");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o uploaddocument");
      Console.WriteLine("          -url http://server/site");
      Console.WriteLine("          -list \"My Documents\"");
      Console.WriteLine("          -file myfile.txt");
      Console.WriteLine("          [-folder \"path/to/folder\"]");
      Console.WriteLine("          [-name \"file in sharepoint.txt\"]");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o dumpprocess");
      Console.WriteLine("          -referenceid 89d94a71-fd74-4b97-bf57-de303bf9c324;12");
      Console.WriteLine("          [-file dump.xml]");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o clearcache");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o startdump");
      Console.WriteLine("");
      Console.WriteLine("svadm.exe -o removedump");
      Console.WriteLine("");
      Console.WriteLine("");
    }

    /// <summary>
    /// Entry point; the STAThread attribute makes the main thread a single-threaded COM apartment.
    /// The method runs four stages in order: scan flags, optionally print the version, resolve the
    /// web application URL, then dispatch the operation directly or through the farm wrapper.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
      // Stays null unless -o is present; a null value later means "print usage (or just the
      // version) and stop".
      string operation = null;
      // Raw value of -c: either a URL, another non-empty value, or null when the flag is absent.
      string config = null;
      // Set by -all and passed unchanged to both the single-operation factory and the farm
      // wrapper.
      bool global = false;
      bool version = false;

      // Everything, including argument parsing, sits inside this try so that any exception ends in
      // a printed stack trace instead of an unhandled crash.
      try
      {
        // Parse arguments.
        for (int i = 0; i < args.Length; i++)
        {
          string cur = args[i];

          // args[++i] both reads the flag's value and advances i past it, so that value is never
          // tested as a flag itself. If -o or -c is the last token, the index goes past the end
          // and the resulting IndexOutOfRangeException is caught and printed by the outer catch.
          if ((cur == "-o"))
            operation = args[++i];

          else if ((cur == "-c"))
            config = args[++i];

          else if ((cur == "-all"))
            global = true;

          else if ((cur == "-version"))
            version = true;
        }

        // The version is printed even when an operation is also given; in that case execution
        // continues on to run the operation.
        if (version)
        {
          // The result is this fixed prefix plus the number cut out of the revision keyword
          // string.
          string version_num = "10.8.0.";
          string revision = "$Rev: 81613 $";
          // Trace for "$Rev: 81613 $": the colon is at index 4, so the number starts at 6. The
          // last '$' is at 12, and the length 12 - 6 - 1 = 5 drops the trailing space. The cut
          // gives "81613", and the printed value is "10.8.0.81613".
          int version_start = revision.IndexOf(":") + 2;
          int version_end = revision.LastIndexOf("$");
          string version_tag = revision.Substring(version_start, version_end - version_start - 1);

          Console.WriteLine(version_num + version_tag);
        }

        // Check that an operation was even provided.
        if (operation == null)
        {
          // A bare "-version" run ends here after printing the version alone. A run with no flags
          // at all prints the usage text and exits.
          if ( !version )
            PrintMainUsage();
          return;
        }

        // Stays null when -c holds a non-URL value; in that case neither branch below assigns it.
        string virtualServerURL = null;

        // Check URL option.
        if ((config != null) && (config.StartsWith("http")))
        {
          // The URL given on the command line takes precedence over the configured "LocalUrl".
          virtualServerURL = config;

          // The using block disposes the admin object as soon as the virtual server has been
          // opened.
          using (SPGlobalAdmin admin = new SPGlobalAdmin())
          {
            // Opening the virtual server for the given URI happens before any operation runs, so a
            // failure here stops the run through the outer catch.
            SPVirtualServer virtualServer = admin.OpenVirtualServer(new Uri(virtualServerURL));
            // For now, do nothing with this information...
            int iisInstanceId = virtualServer.IISInstanceId;
          }
        }
        else
        {
          // Load default configuration.
          IGlobalConfiguration globalConfig = null;

          // If no config option was provided, attempt to load default config file for local SES.
          if ( (config == null) || (config.Length == 0) )
          {
            // Used only when -c is absent or empty; an empty string is treated the same as a
            // missing flag.
            globalConfig = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
            // The configured "LocalUrl" becomes the target URL for operations that get no -c
            // value.
            virtualServerURL = globalConfig.GetValue("LocalUrl");
          }
        }

        // Built once and shared with the operation that runs. It receives virtualServerURL, which
        // may be null when -c held a non-URL value.
        SVDateTime operationDateTime = new SVDateTime( virtualServerURL );

        // The factory is given the whole args array rather than just the operation name, so it can
        // judge farm scope from any parameter.
        if (!OperationImplFactory.IsFarmScopeCommand( args ))
        {
          // The full args array is passed along so the implementation can read its own parameters.
          // A null result means the operation name was not recognised, and the usage text is shown
          // instead of running anything.
          IOperation operationImpl = OperationImplFactory.GetOperation(operation, args, virtualServerURL, config, global, operationDateTime );
          if (operationImpl != null)
            operationImpl.Execute();
          else
            PrintMainUsage();
        }
        else
        {
          // Farm-scope commands are wrapped with the label "AdminCommand" and the same URL, config
          // and -all values that a direct operation would receive.
          SVAdmin.Admin.FarmOperationWrapper.FarmWrapperMultipleOperation farmOperation = new SVAdmin.Admin.FarmOperationWrapper.FarmWrapperMultipleOperation( "AdminCommand", virtualServerURL, config, global );
          // The wrapper receives the operation name and the full argument list before
          // HandleFarmExecution runs; adding must come first so there is something to execute.
          farmOperation.AddOperation( operation, args );
          farmOperation.HandleFarmExecution();
        }
      }
      catch (Exception e)
      {
        // Every failure, whether from parsing, configuration, URL lookup or the operation itself,
        // ends here. The full exception text is written without a trailing newline. Because Main
        // returns void and the exception is caught, the process still ends normally.
        Console.Write(e.ToString());
      }
    }
  }
}
