using System;
using System.Collections;
using System.Resources;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Management.Automation;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

using System.Runtime.Serialization.Formatters.Binary;
using System.Web.Mail;

using Chilkat;
using System.Collections.Generic;

using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace ZenteVex.Service
{
   ///  <summary>
   ///  This class provides the background intelligence for the notification timer service.
   ///  </summary>
   public class NotificationTimerExecutor : ExecutorCommon, IServiceExecutor
   {
       ///  <summary>
       ///  Grab the logger for this class.
       ///  </summary>
       private static SVLogger logger =
          SVLogManager.GetLogger(
             MethodBase.GetCurrentMethod().DeclaringType.ToString()
          );

       ///  <summary>
       ///  Grab the logger to display routine entry and exit.
       ///  </summary>
       private static SVLogger trace_logger =
          SVLogManager.GetLogger(
             "Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString()
          );

       ///  <summary>
       ///  Grab the logger to show timing information.
       ///  </summary>
       private static SVLogger timer_logger =
          SVLogManager.GetLogger(
             "Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString()
          );

       private static ResourceManager rm =
          new ResourceManager(
             "ZenteVex.ZenteVex",
             Assembly.GetExecutingAssembly()
          );

       private string siteGuid;
       private string webGuid;
       private string listGuid;
       private string theDate;
       private string theRecipients;
       private string theCondition;
       private string theFile;
       private string theMessage;
       private string theSubject;
       private string theServer;
       private string from;
       private bool useAtSign;
       private string xml;

       public NotificationTimerExecutor()
       {
           siteGuid = "";
           webGuid = "";
           listGuid = "";
           theDate = "";
           theRecipients = "";
           theCondition = "";
           theFile = "";
           theMessage = "";
           theSubject = "";
       }

       public override string ToString()
       {
           return
              base.ToString() +
              ", Date: " + TheDate +
              ", Recipients: " + TheRecipients +
              ", File: " + TheFile +
              ", Condition: " + TheCondition +
              ", Subject: " + TheSubject +
              ", Message: " + TheMessage +
              ", Server: " + Server +
              ", From: " + From +
              ", Site GUID: " + SiteGuid +
              ", Web GUID: " + WebGuid +
              ", List GUID: " + ListGuid;
       }

       public string TheDate
       {
           get { return theDate; }
           set { theDate = value; }
       }
       
       public string TheRecipients
       {
           get { return theRecipients; }
           set { theRecipients = value; }
       }
       
       public string TheFile
       {
           get { return theFile; }
           set { theFile = value; }
       }
       
       public string TheCondition
       {
           get { return theCondition; }
           set { theCondition = value; }
       }
       
       public string TheSubject
       {
           get { return theSubject; }
           set { theSubject = value; }
       }
       
       public string TheMessage
       {
           get { return theMessage; }
           set { theMessage = value; }
       }

       public string Server
       {
           get { return theServer; }
           set { theServer = value; }
       }

       public string From
       {
           get { return from; }
           set { from = value; }
       }

       public string SiteGuid
       {
           get { return siteGuid; }
           set { siteGuid = value; }
       }

       public string WebGuid
       {
           get { return webGuid; }
           set { webGuid = value; }
       }

       public string ListGuid
       {
           get { return listGuid; }
           set { listGuid = value; }
       }

       /// <summary>
       /// Runs only when both site and web GUIDs are non-blank; otherwise it returns null. Any
       /// exception is logged and returned as the result rather than thrown. A process that is no
       /// longer running cancels the timer.
       /// </summary>
       public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
       {
           trace_logger.Entering();

           ServiceExecutorReturn ret = null;
           try
           {
               ContextWrapper context = null;
               if (siteGuid != null && webGuid != null && siteGuid.Length > 0 && webGuid.Length > 0)
               {
                   logger.Info("The site and web guids are non-blank.");
                   if (logger.IsDebugEnabled)
                   {
                       logger.Debug("Site Guid: {0}", siteGuid);
                       logger.Debug("Web Guid: {0}", webGuid);
                   }

                   Guid mySiteGuid = new Guid(siteGuid);
                   Guid myWebGuid = new Guid(webGuid);

                   logger.Info("About to get the ContextWrapper.");
                   context = SVUtility.GetContextWrapper(mySiteGuid, myWebGuid);
                   logger.Info("Got the ContextWrapper.");
                   logger.Info("About to open the SPSite and SPWeb.");

                   using (SiteWebPair opener = SVCoreUtility.GetSiteWebPair(mySiteGuid, myWebGuid))
                   {
                       SPSite site = opener.Site;
                       SPWeb web = opener.Web;

                       SPList list = web.Lists[new Guid(listGuid)];
                       SPListItem item = list.GetItemById(ItemId);

                       // Form XML is read only from FormEx lists. A null xml turns off form-field
                       // substitution in the later ProcessArgumentSubstitutions calls.
                       if (SVCoreUtility.IsFormExList(list)) {
                          xml = (string)item["FormXml"];
                       }
                       else {
                          xml = null;
                       }

                       WFContext wfContext = context.GetContext();

                       WFProcess proc = WFProcess.fetch(wfContext, ProcessId, theConfig.ConfigurationContext.svDT);
                       int dayIncrement = 0;
                       // Only a running process gets reminders. Any other state cancels the timer,
                       // so no further runs happen.
                       if (proc.getStatus() == WFProcessState.Running)
                       {
                           // The substituted date overwrites the configured TheDate on this
                           // instance, so later runs of the same object see the resolved text.
                           theDate = ProcessArgumentSubstitutions(theDate, xml);

                           DateTime st = DateTime.MinValue;
                           DateTime nextTime = DateTime.Now;

                           if (theDate != null && theDate.Length > 0)
                           {
                               // DateTime.Parse uses the current culture. Unparseable text throws,
                               // and the catch below turns it into the returned result.
                               st = DateTime.Parse(theDate);
                           }
                           else
                           {
                               // Don't know when the end date is so schedule for tomorrow
                               nextTime = nextTime.AddDays(1);
                               ret = new ServiceExecutorReturn(nextTime);

                               trace_logger.Exiting();
                               return ret;
                           }
                           // endDays is the absolute number of whole days between now and the
                           // deadline, plus one. A deadline 3 days 5 hours ago and one 3 days
                           // ahead both give 4, so before and after are not told apart.
                           TimeSpan ts = DateTime.Now - st;
                           int endDays = Math.Abs(ts.Days) + 1;

                           if (endDays >= 0)
                           {
                               ArrayList conds = GetConditions(ProcessArgumentSubstitutions(theCondition, xml));
                               bool needToSendEmailYet = true;
                               bool sendEmail = false;

                               // The first range containing endDays wins, so overlapping ranges
                               // depend on their configured order. That range's Count becomes the
                               // number of days until the next run.
                               foreach (Condition condition in conds)
                               {
                                   if ((endDays >= condition.Lower) && (endDays <= condition.Upper))
                                   {
                                       needToSendEmailYet = false;
                                       dayIncrement = condition.Count;
                                       break;
                                   }
                               }

                               if (!needToSendEmailYet)
                               {
                                   // An email is sent when at least one listed attachment field
                                   // has no attachments. When no files are listed the list is
                                   // empty and nothing is sent.
                                   ArrayList files = GetFiles(wfContext, proc, item, theFile);
                                   foreach (Attachments f in files)
                                   {
                                       if (f.Count == 0)
                                       {
                                           sendEmail = true;
                                       }
                                   }

                                   if (sendEmail)
                                   {
                                       theSubject = ProcessArgumentSubstitutions(theSubject, xml);
                                       theMessage = ProcessArgumentSubstitutions(theMessage, xml);
                                       // Each recipient entry is resolved to performers' email
                                       // addresses. Subject and message are substituted first and
                                       // stored back on the instance.
                                       ArrayList toAdds = GetRecipients(wfContext, proc, ProcessArgumentSubstitutions(theRecipients, xml));

                                       MailMan mailman = new MailMan();
                                       mailman.UnlockComponent("YOUR_CHILKAT_UNLOCK_CODE");

                                       mailman.SmtpHost = Server;

                                       Email email = new Email();
                                       email.From = from;
                                       foreach (string to in toAdds)
                                       {
                                           email.AddTo("", to);
                                       }
                                       email.Subject = theSubject;
                                       email.Body = theMessage;

                                       mailman.SendEmail(email);
                                       mailman.CloseSmtpConnection();
                                   }
                               }
                           }

                           // When no range matched, dayIncrement stays 0 and the next run time is
                           // now.
                           nextTime = nextTime.AddDays(dayIncrement);
                           ret = new ServiceExecutorReturn(nextTime);
                       }
                       else
                       {
                           ret = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
                       }
                   }

                   logger.Info("Opened the SPSite and SPWeb.");
               }
           }
           catch (Exception ex)
           {
               logger.Error(ex.ToString());
               ret = new ServiceExecutorReturn(ex);
           }

           trace_logger.Exiting();
           return ret;
       }

       // Returns an ArrayList of strings containing the email addresses
       private ArrayList GetRecipients(WFContext context, WFProcess proc, string theRecipients)
       {
           // Each ';'-separated entry is handed to getPerformers as-is, without trimming. Every
           // performer email it returns is added, duplicates included.
           ArrayList results = new ArrayList();

           string[] emailaddrs = theRecipients.Split(';'); //Splits the recipients string and stores the parts in an array
           foreach (string emailaddr in emailaddrs)
           {
               //Gets the email addresses of the performers for each entry and adds them to the results.
               object[] performers = proc.getPerformers(context, emailaddr);
               foreach (WFPerformer performer in performers)
               {
                   results.Add(performer.Email);
               }
           }
           return results;
       }

       /// <summary>
       /// Parses "lower-upper-count" entries separated by ';'. For example, "1-3-1;4-10-2" means:
       /// on days 1 to 3, check again daily; on days 4 to 10, check every 2 days. Entries that do
       /// not split into exactly three parts on '-' are skipped, so negative bounds cannot be
       /// written. Non-numeric parts make int.Parse throw.
       /// </summary>
       private ArrayList GetConditions(string theCond)
       {
           ArrayList results = new ArrayList();

           string[] conditions = theCond.Split(';');
           foreach (string condition in conditions)
           {
               string c = condition.Replace("\r\n", "");
               if (c.Length == 0)
               {
                   continue;
               }
               string[] keys = c.Split('-');
               if (keys.Length != 3)
               {
                   continue;
               }
               Condition ndx = new Condition();
               ndx.Count = int.Parse(keys[2]);
               ndx.Lower = int.Parse(keys[0]);
               ndx.Upper = int.Parse(keys[1]);
               results.Add(ndx);
           }

           return results;
       }

       /// <summary>
       /// Returns one Attachments entry per ';'-separated field, holding the count of Attachment
       /// elements bound to that field. The result is empty when no fields are given or the list is
       /// not a FormEx list.
       /// </summary>
       private ArrayList GetFiles(WFContext context, WFProcess proc, SPListItem item, string theFiles)
       {
           ArrayList results = new ArrayList();

           if (theFiles.Length == 0)
           {
               return (results);
           }

           if (!SVCoreUtility.IsFormExList(item.ParentList))
           {
               return (results);
           }

           string[] files = theFiles.Split(';');
           foreach (string file in files)
           {
               string key = UnEscaped(file.Trim());
               key = key.Replace("//my:myFields/", ""); // Strip off xpath stuffing

               Attachments att = new Attachments();
               att.Name = key;

               XmlDocument xmlDoc = new XmlDocument();
               // A null resolver keeps the loader from fetching any external DTDs or entities.
               xmlDoc.XmlResolver = null;
               string xml = SVCoreUtility.GetValidatedAttachmentXML(item);
               xmlDoc.LoadXml(xml);

               // The key is placed inside a quoted XPath literal, so a key containing an
               // apostrophe makes SelectNodes throw.
               XmlNodeList nodelist = xmlDoc.SelectNodes("//Attachment[@Binding='" + key + "']");
               att.Count = nodelist.Count;

               results.Add(att);
           }

           return (results);
       }

       /// <summary>
       /// Returns the text between the first '[' and the first ']'. For example,
       /// "[//my:myFields/my:Doc]" gives "//my:myFields/my:Doc". Without both brackets the label is
       /// returned unchanged.
       /// </summary>
       private string UnEscaped(string label)
       {
           string result = label;
           int space = 0;

           if ((result.IndexOf("[") != -1) && (result.IndexOf("]") != -1))
           {
               space = result.IndexOf("[") + 1;
               result = result.Substring(space, result.IndexOf("]") - space);
           }

           return (result);

       }

       ///  <summary>
       ///  Replace the environment variable (with surrounding '[%' and '%]') with the actual value.
       ///  </summary>
       ///  <param name="m">The regular expression match object that contains the environment variable.</param>
       ///  <returns>The actual value of the given environment variable.</returns>
       private string ReplaceEnvironmentVariable(Match m)
       {
          // An unset variable leaves the whole "[%name%]" token in place, so the later column
          // stage may still match it.
          string envVariable = m.Groups[1].ToString();
          envVariable = envVariable.Trim();
          string envVariableValue = Environment.GetEnvironmentVariable(envVariable);
          if ( envVariableValue == null ) {
             envVariableValue = m.Groups[0].ToString();
          }
          return envVariableValue;
       }

       ///  <summary>
       ///  Replace the form XML value (with surrounding '[' and ']') with the actual value.
       ///  </summary>
       ///  <param name="m">The regular expression match object that contains the form XML value.</param>
       ///  <returns>The actual value of the given field.</returns>
       ///  <remarks>
       ///  Note that this replacement does NOT work for repeating sections.  To embed a repeating
       ///  section, use a SQL query to extract the field and then use the Database Table package to
       ///  show the table.
       ///  </remarks>
       private string ReplaceXmlValue(Match m)
       {
           // The pattern allows one optional character before '[', and that character is part of
           // Group 0. It is returned as sign ahead of the value so the preceding text survives.
           // For example, "a[/my:x]" becomes "a" followed by the field value.
           string fieldName = m.Groups[1].ToString();

           // Need to figure out if this is an escaped @ sign (which immediately follows another
           // @ sign) or just the normal @ sign that indiates a form XML field:
           string sign = "";
           bool doIt = true;
           if (useAtSign)
           {
               if (m.Groups[0].ToString().Substring(0, 1) != "@")
               {
                   doIt = false;

                   // We know this is a "]" - need to strip off the ] char to preserve the match:
                   if (m.Groups[0].ToString().Substring(0, 1) != "[")
                   {
                       sign = m.Groups[0].ToString().Substring(0, 1);
                   }
               }
           }
           else
           {
               if (m.Groups[0].ToString().Substring(0, 1) != "[")
               {
                   sign = m.Groups[0].ToString().Substring(0, 1);
               }
           }
           string fieldValue = "";
           if (doIt)
           {
               try
               {
                   StringWriter sw = new StringWriter();
                   bool first = false;

                   XmlDocument oXMLDoc = new XmlDocument();
                   oXMLDoc.XmlResolver = null;
                   oXMLDoc.LoadXml(xml);
                   XmlNamespaceManager nsmgr = LoadXmlNamespace(oXMLDoc);
                   XmlNodeList values = oXMLDoc.SelectNodes(fieldName, nsmgr);
                   // Several matching nodes are joined with commas; an attribute node contributes
                   // its Value.
                   foreach (XmlNode node in values)
                   {
                       if (first)
                       {
                           sw.Write(",");
                       }
                       if (node.NodeType == XmlNodeType.Attribute)
                       {
                           sw.Write(node.Value);
                       }
                       else
                       {
                           sw.Write(node.InnerText);
                       }
                       first = true;
                   }

                   sw.Close();

                   fieldValue = sw.ToString();
               }
               catch (Exception e)
               {
                   logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                   // On failure the bracketed path is put back, so the SharePoint column stage
                   // will then try it as a column name.
                   fieldValue = "[" + fieldName + "]";
               }
           }
           else
           {
               fieldValue = "[" + fieldName + "]";
           }

           return (sign + fieldValue);
       }

       ///  <summary>
       ///  Replace the SharePoint column value (with surrounding '[' and ']') with the actual value.
       ///  </summary>
       ///  <param name="m">The regular expression match object that contains the SharePoint column.</param>
       ///  <returns>The actual value of the given column.</returns>
       private string ReplaceSharePointColumnValue(Match m)
       {
           // Uses the same leading-character handling as ReplaceXmlValue. The site and web are
           // reopened for every match.
           string columnName = m.Groups[1].ToString();

           // Need to figure out if this is an escaped [ bracket (which immediately follows another
           // [ bracket) or just the normal [ bracket that indiates a SharePoint column:
           string bracket = "";
           bool doIt = true;
           if (useAtSign)
           {
               if (m.Groups[0].ToString().Substring(0, 1) != "@")
               {
                   doIt = false;

                   // We know this is a "]" - need to strip off the ] char to preserve the match:
                   if (m.Groups[0].ToString().Substring(0, 1) != "[")
                   {
                       bracket = m.Groups[0].ToString().Substring(0, 1);
                   }
               }
           }
           else
           {
               if (m.Groups[0].ToString().Substring(0, 1) != "[")
               {
                   bracket = m.Groups[0].ToString().Substring(0, 1);
               }
           }

           // Return just the column value without the []s
           string columnValue = "";
           if (doIt)
           {
               try
               {
                   using (SiteWebPair opener = SVCoreUtility.GetSiteWebPair(new Guid(siteGuid), new Guid(webGuid)))
                   {
                       SPSite site = opener.Site;
                       SPWeb web = opener.Web;

                       SPList list = web.Lists[new Guid(listGuid)];

                       SPListItem item = list.GetItemById(ItemId);
                       // A missing (null) column value becomes an empty string. An unknown column
                       // name throws and keeps "[name]".
                       object value = item[columnName];
                       columnValue = (value != null ? value.ToString() : "");
                   }
               }
               catch (Exception e)
               {
                   logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                   columnValue = "[" + columnName + "]";
               }
           }
           else
           {
               columnValue = "[" + columnName + "]";
           }

           return (bracket + columnValue);
       }

       /// <summary>
       /// This method will fill in common argument variables.
       /// </summary>
       /// <param name="theArguments"></param>
       /// <returns></returns>
       public string ProcessArgumentSubstitutions(string theArguments)
       {
           return (ProcessArgumentSubstitutions(theArguments, null, false));
       }

       /// <summary>
       /// This method will fill in common argument variables.
       /// </summary>
       /// <param name="theArguments"></param>
       /// <param name="theUseAtSign"></param>
       /// <returns></returns>
       public string ProcessArgumentSubstitutions(string theArguments, bool theUseAtSign)
       {
           return (ProcessArgumentSubstitutions(theArguments, null, theUseAtSign));
       }

       /// <summary>
       /// This method will fill in common argument variables.
       /// </summary>
       /// <param name="theArguments"></param>
       /// <param name="theXml"></param>
       /// <returns></returns>
       public string ProcessArgumentSubstitutions(string theArguments, string theXml)
       {
           return (ProcessArgumentSubstitutions(theArguments, theXml, false));
       }

       /// <summary>
       /// This method will fill in common argument variables.
       /// </summary>
       /// <param name="theArguments"></param>
       /// <param name="theXml"></param>
       /// <param name="theUseAtSign"></param>
       /// <returns></returns>
       public string ProcessArgumentSubstitutions(string theArguments, string theXml, bool theUseAtSign)
       {
           trace_logger.Entering();
           if (logger.IsDebugEnabled)
           {
               logger.Debug("Arguments: {0}", theArguments);
               logger.Debug("XML: {0}", theXml);
           }

           // The order matters because each stage sees the output of the one before:
           // pseudo-variables, quote entities, environment variables, form XML, then SharePoint
           // columns.
           string result = theArguments;

           // Replace "@[$svprocessid]" (obsolete - for backwards compatibility with old reports) with the actual sv process id:
           if (theUseAtSign)
           {
               // This one is for the deprecated ZENTEVEX LANGUAGE ONLY:
               result = result.Replace("@[$svprocessid]", ProcessId.ToString());

               // This one is for LORLATEC after we changed to the new standards:
               result = result.Replace("@[$Process.Id]", ProcessId.ToString());

               // This one is for the deprecated ZENTEVEX LANGUAGE ONLY:
               result = result.Replace("@[$svassignmentid]", AssignmentId.ToString());

               // This one is for LORLATEC after we changed to the new standards:
               result = result.Replace("@[$Assignment.Id]", AssignmentId.ToString());
           }

           // Replace "[$svprocessid]" with the process ID:
           result = result.Replace("[$svprocessid]", ProcessId.ToString());

           // Replace "$svprocessid" (without the brackets) with the process ID:
           result = result.Replace("$svprocessid", ProcessId.ToString());

           // This is for LORLATEC, compliant with the new standards:
           result = result.Replace("[$Process.Id]", ProcessId.ToString());

           // This one is for the deprecated ZENTEVEX LANGUAGE ONLY:
           result = result.Replace("[$svassignmentid]", AssignmentId.ToString());

           // This one is for LORLATEC after we changed to the new standards:
           result = result.Replace("[$Assignment.Id]", AssignmentId.ToString());

           // The entities are decoded before the pattern stages run, so quotes taken from
           // XML-encoded settings behave as literal characters.
           result = result.Replace("&quot;", "\"");
           result = result.Replace("&apos;", "'");

           if (logger.IsDebugEnabled) logger.Debug("Arguments after pseudo-variable replacement: {0}", result);

           // Replace [%<name>%] with the value of the environment variable <name>:
           useAtSign = theUseAtSign;
           string pattern = @"\[\%([^\%]+)%\]";
           if (Regex.IsMatch(result, pattern))
           {
              MatchEvaluator evaluator = new MatchEvaluator(ReplaceEnvironmentVariable);
              result = Regex.Replace(result, pattern, evaluator);
           }
           if (logger.IsDebugEnabled) logger.Debug("Arguments after environment variable replacement: {0}", result);

           // Replace in form XML values (e.g. /my:myFields/my:Name):
           xml = theXml;
           if (xml != null && xml.Length > 0)
           {
               // Note that the period is added to the front of this string in case a (non-escaped) `@'
               // sign, such as for an e-mail address, was included.  If we didn't do this, e-mail
               // addresses would get munged.
               pattern = @".?\[(/[^\]]+)\]";
               MatchEvaluator evaluator = new MatchEvaluator(ReplaceXmlValue);
               result = Regex.Replace(result, pattern, evaluator);
               if (logger.IsDebugEnabled) logger.Debug("Arguments after form XML replacement: {0}", result);
           }

           // Replace in SharePoint column values:
           pattern = @".?\[([^\]]+)\]";
           MatchEvaluator columnValueEvaluator = new MatchEvaluator(ReplaceSharePointColumnValue);
           result = Regex.Replace(result, pattern, columnValueEvaluator);
           if (logger.IsDebugEnabled) logger.Debug("Arguments after SharePoint column replacement: {0}", result);

           trace_logger.Exiting();
           return (result);
       }

       protected XmlNamespaceManager LoadXmlNamespace(XmlDocument xmlDoc)
       {
           trace_logger.Entering();

           // Registers every "xmlns:" prefix declared on the root element so paths such as my:Name
           // resolve. A default namespace (plain xmlns) is not registered.
           XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);

           foreach (XmlAttribute attr in xmlDoc.DocumentElement.Attributes)
           {
               if (attr.Name.IndexOf("xmlns:") == 0)
               {
                   string prefix = attr.Name.Substring(6);  //xmlns:my
                   nsmgr.AddNamespace(prefix, attr.Value);
               }
           }

           trace_logger.Exiting();
           return (nsmgr);
       }

       /// <summary>
       /// Splits a string where quoted sections should not be split
       /// and the separator is a comma.
       /// </summary>
       /// <param name="theText">The string to split.</param>
       /// <returns>An array of split strings.</returns>
       private string[] SplitQuoted(string theText)
       {
           return (SplitQuoted(theText, ",", "\"\""));
       }

       /// <summary>
       /// Splits a string where quoted sections should not be split.
       /// </summary>
       /// <param name="theText">The string to split.</param>
       /// <param name="theSeparator">The string separator regex.</param>
       /// <returns>An array of split strings.</returns>
       private string[] SplitQuoted(string theText, string theSeparator)
       {
           return (SplitQuoted(theText, theSeparator, "\"\""));
       }

       /// <summary>
       /// Splits a string where quoted sections should not be split.
       /// </summary>
       /// <param name="theText">The string to split.</param>
       /// <param name="theSeparator">The string separator regex.</param>
       /// <param name="theQuotes">The quote bracketing characters as a string.</param>
       /// <returns>An array of split strings.</returns>
       private string[] SplitQuoted(string theText, string theSeparator, string theQuotes)
       {
           // Splits on the separator except inside quotes, trimming whitespace. For example, a,
           // "b,c" ,d gives a / b,c / d. The separator is placed inside a regex character class,
           // so it must be valid there.
           ArrayList splits = new ArrayList();
           string leftQuote = Regex.Escape(theQuotes.Substring(0, 1));
           string rightQuote = Regex.Escape(theQuotes.Substring(theQuotes.Length - 1, 1));

           string pattern = @"\s*(" + leftQuote + @"([^" + rightQuote + @"]*)" + rightQuote + @"|([^" + theSeparator + @"]+))\s*";
           MatchCollection matches = Regex.Matches(theText, pattern);
           foreach (Match m in matches)
           {
               string two = m.Groups[3].Value;
               if (two == null || two.Length == 0)
               {
                   splits.Add(m.Groups[2].Value);
               }
               else
               {
                   splits.Add(two);
               }
           }

           return ((string[])splits.ToArray(typeof(string)));
       }
   }

   /// <summary>
   /// One attachment field's name and how many attachments are bound to it.
   /// </summary>
   internal class Attachments {
      private string _name;
      private int _count;

      internal Attachments() { }

      internal string Name {
        get { return _name; }
        set { _name = value; }
      }
      internal int Count {
        get { return _count; }
        set { _count = value; }
      }
   }

   /// <summary>
   /// An inclusive day range, Lower through Upper, plus Count: the number of days until the next
   /// run when the range matches.
   /// </summary>
   internal class Condition
   {
      private int _lower;
      private int _upper;
      private int _num;

      internal Condition()
      {
         _lower = 0;
         _upper = 0;
      }

      internal int Lower
      {
         get { return _lower; }
         set { _lower = value; }
      }
      internal int Upper
      {
         get { return _upper; }
         set { _upper = value; }
      }
      internal int Count
      {
         get { return _num; }
         set { _num = value; }
      }
   }
}
