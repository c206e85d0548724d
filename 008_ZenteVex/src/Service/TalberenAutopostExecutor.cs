/*
 * Runs one scheduled step of an auto-post job for a SharePoint list item: it submits the item's
 * file, or chosen form attachments, to a remote wsserverrunner web service and, on later runs,
 * polls that service for each submission's status. Execute first checks the WFAssignment table for
 * the process and tag, then calls ProcessListItem or ProcessForm, and each of these passes files
 * to ProcessFile. ProcessFile keeps per-file state in the SVExternalEvent table, so on each run a
 * file is submitted, polled or skipped. Pending files make Execute reschedule, and failures are
 * either retried through an Attempts count kept in the service XML or written to an error field.
 */
using System;
using System.IO;
using System.Collections;
using System.Net;
using System.Reflection;
using System.Data.SqlClient;
using System.Xml;
using Microsoft.SharePoint;
using ZenteVex.WorkFlow;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WSAutoPost_2010;
using ZenteVex.Plugin;
using ZenteVex.PluginHelper;

namespace ZenteVex.Service
{
	public class TalberenAutopostExecutor:ExecutorCommon, IServiceExecutor
	{
		/// <summary>
		/// The logger name is the declaring type's full name, read through reflection in the static
		/// initializer. The trace logger uses the same name under a "Trace." prefix and records
		/// entry to and exit from methods.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// Tag delimiters that GetAttempts and SetAttempts search for as plain text in the service
		/// configuration XML. The XML is not parsed to find them.
		/// </summary>
		private const string Attempts1 = "<Attempts>";
		private const string Attempts2 = "</Attempts>";

		/// <summary>
		/// Tracking state of one file as read from SVExternalEvent. An ExternalID of 0 means no
		/// submission is recorded, and a CompletedDate of DateTime.MinValue means the remote job
		/// has not yet been seen to finish.
		/// </summary>
		private struct ExternalJobInfo
		{
			public int ExternalID;
			public DateTime CompletedDate;
		}

		// Called by the framework
		/// <summary>
		/// Performs the service, and returns the result
		/// </summary>
		/// <param name="theConfig">The service executor configuration information</param>
		/// <returns>The service executor return information</returns>
		public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
		{
			trace_logger.Entering();
			ServiceExecutorReturn theReturn = null;
			try
			{
				// Fills a PluginCommon from the executor's inherited context so that its argument
				// parser can be used. The lookups below all use lowercase keys.
				PluginCommon p = new PluginCommon();

				p.processId = ProcessId;
				p.arguments = Arguments;
				p.hostName = HostName;
				p.relativeURL = RelativeUrl;
				p.listName = ListName;
				p.listId = ListId;
				p.itemId = ItemId;

				Hashtable h = p.ParseArguments(Arguments,true);

				string CentralSiteUrl = ArgString(h,"centralsiteurl");
				string Username = ArgString(h,"username");
				string Password = ArgString(h,"password");
				string Domain = ArgString(h,"domain");
				string ErrorField = ArgString(h,"errorfield");
				// Missing or non-numeric values read as 0 through ArgInt. Retries 0 makes the
				// first failure final, and RetryMinutes 0 reschedules for the current time.
				int Retries = ArgInt(h,"retries");
				int RetryMinutes = ArgInt(h,"retryminutes");
				// Computed once at the start, so every reschedule in this run uses the same time.
				// With RetryMinutes 15, the next run comes 15 minutes after this one began.
				DateTime theRescheduleDateTime = DateTime.Now.AddMinutes(RetryMinutes);
				
				if (logger.IsDebugEnabled)
				{
					logger.Debug("CentralSiteUrl: {0}", CentralSiteUrl);
					logger.Debug("Username: {0}", Username);
					logger.Debug("Domain: {0}", Domain);
					logger.Debug("ErrorField: {0}", ErrorField);
					logger.Debug("Retries: {0}", Retries);
					logger.Debug("RetryMinutes: {0}", RetryMinutes);
				}
				
				CentralSiteUrl = CleanUpURL(CentralSiteUrl);

				// All SharePoint and database work runs in this delegate, which sets theReturn
				// through the closure. If theReturn is still null afterwards, work is still
				// pending.
				SVCoreUtility.RunWithElevatedPrivileges(delegate()
				{
					logger.Info("Impersonated.");
					
					WSServerRunner	theAutoPostSvc = GetAutoPostService(CentralSiteUrl,Username,Password,Domain);
					IGlobalConfiguration gc = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();

					using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(HostName + RelativeUrl))
					{
						logger.Info("web opened.");
						
						SPSite theSite = swp.Site;
						SPWeb theWeb = swp.Web;
						theWeb.AllowUnsafeUpdates = true;
						using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theSite.ID, theWeb.ID, new Guid(ListId)))
						{
							logger.Info("ContextWrapper loaded.");
							
							WFContext theContext = contextWrapper.GetContext();

							logger.Info("Context loaded.");
							
							SVDateTime theDT = new SVDateTime(theWeb);
							// first make sure we have a valid autopost entry in the WFAssignment table.
							WFAssignment[] asns = WFAssignment.query(theContext, "Select * from WFASSIGNMENT where ProcessID='" + EscapeSql(ProcessId) + "' and InternalTag='" + EscapeSql(Tag) + "'", theDT);

                            // The job counts as finished with nothing to do when no row matches,
                            // or when plugin sync is off and every matching row is Completed. With
                            // plugin sync on, which is the default, the status of existing rows is
                            // not checked.
                            bool shouldComplete = false;
                            if (asns == null || asns.Length == 0)
                            {
                                shouldComplete = true;
                                logger.Debug("No autopost entry found in WFAssignment table for processID={0}.", ProcessId);
                            }
                            else if (!GetPluginSync(theConfig.Xml))
                            {
                                shouldComplete = true;
                                foreach (WFAssignment asn in asns)
                                {
                                    if (asn.getStatus() != WFAssignmentState.Completed)
                                    {
                                        shouldComplete = false;
                                        logger.Debug("An autopost entry with WFAssignmentId={0} found for execution.", asn.getId());
                                        break;
                                    }
                                }
                            }
   
                            // Returns OK without touching the list item, so scheduling stops for a
                            // process whose assignment row is missing or already done.
                            if (shouldComplete)
							{
                                PluginUtil.RemoveRowFromSVSERVICESANITY(HostName + RelativeUrl, ProcessId, Tag);

								theReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK,"The autopost entry for ProcessID=" + ProcessId + " and internalTag=" + Tag + " is invalid.");
								logger.Info("The autopost entry for ProcessID={0} and internalTag={1} is invalid.", ProcessId, Tag);
							}
							else
							{
								// ListId and ItemId are the executor's own properties. ListId must
								// parse as a Guid, or the Guid constructor throws and the outer
								// catch returns the exception.
								SPList theList = theWeb.Lists[new Guid(ListId)];
								
								logger.Info("Got the List.");
								SPListItem theListItem = theList.GetItemById(ItemId);
								logger.Info("Got the List Item.");

								// Starts as true so that an item with nothing to submit counts as
								// done.
								bool completed=true;

                                try
                                {
                                    // On form lists each attachment is handled separately; on
                                    // other lists the item's single file is handled.
                                    if (SVCoreUtility.IsFormExList(theList))
                                    {
                                        completed = ProcessForm(theConfig,gc,theContext,theSite,theWeb,theListItem,h,theAutoPostSvc);
                                    }
                                    else
                                    {
                                        completed = ProcessListItem(theConfig,gc,theContext,theSite,theWeb,theListItem,h,theAutoPostSvc);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    completed = false;
                                    // No transaction is open on this context, so nothing is undone:
                                    // a tracking row written before the failure stays.
                                    theContext.rollBackTransaction();
                                    
                                    logger.Error("Exception thrown - rolling back: {0}", ex.ToString());
                                
                                    // When an error field is configured, the error is written to
                                    // the item and the job closes as OK at once, with no retry.
                                    if (!ErrorField.Length.Equals(0))
                                    {
                                        logger.Info("Saving error message.");
                                
                                        RecordErrorMessage(theSite,theWeb,theListItem,ErrorField,ex.ToString());

                                        logger.Info("Completing assignment.");
                                
                                        CompleteAssignment(theContext, ProcessId, Tag);
                                
                                        theReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);

                                        PluginUtil.RemoveRowFromSVSERVICESANITY(HostName + RelativeUrl, ProcessId, Tag);      
                                    }
                                    else
                                    {
                                        // The attempt count is kept in the service XML between
                                        // runs. With Retries 3 and a stored count of 2, this
                                        // failure becomes attempt 3 and is rescheduled with the
                                        // XML rewritten to 3. The next failure makes 4, which
                                        // exceeds 3 and closes the assignment with the error text.
                                        int Attempts = GetAttempts(theConfig.Xml) + 1;
                                        if (Attempts <= Retries)
                                        {
                                            logger.Info("Attempt {0} failed. Rescheduled.", Attempts);
                                            theReturn = new ServiceExecutorReturn(theRescheduleDateTime,SetAttempts(theConfig.Xml,Attempts));

                                        }
                                        else
                                        {
                                            logger.Info("Completing assignment with error.");
                                            CompleteAssignment(theContext, ProcessId, Tag, "Error: " + ex.ToString()); 
                                            theReturn = new ServiceExecutorReturn(ex);
                                            PluginUtil.RemoveRowFromSVSERVICESANITY(HostName + RelativeUrl, ProcessId, Tag);      
                                        }
                                    }
                                }
								
								// Completed is true here only when processing neither threw nor
								// left a file pending. A pending file leaves theReturn null, and
								// that becomes a reschedule further down.
								if (completed)
								{
									try
                                    {
                                        logger.Info("Completing Assignment.");

                                        CompleteAssignment(theContext,ProcessId,Tag);
                                    
                                        theReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);                         
                                    
                                        PluginUtil.RemoveRowFromSVSERVICESANITY(HostName + RelativeUrl, ProcessId, Tag);
                                    }
									catch(Exception ex)
									{
										// If completing the assignment fails, the error is written
										// to the item, the SVSERVICESANITY row is kept, and the
										// exception is returned.
										logger.Info("Saving error message.");
								
										RecordErrorMessage(theSite,theWeb,theListItem,ErrorField,ex.ToString());
							
										logger.Info("Unable to Complete assignment.");
							
										theReturn = new ServiceExecutorReturn(ex);
									}
								}
							}
						}
					}
				});
				
				// A pending file ends here. It is rescheduled without a new Attempts count, so
				// polling does not use up retries.
				if (theReturn == null)
				{
					logger.Info("Rescheduled.");
					theReturn = new ServiceExecutorReturn(theRescheduleDateTime);
				}

			}
			catch (Exception ex)
			{
				// Catches failures outside the item-processing try block, such as opening the
				// site, web, list or context, and returns them with no retry.
				logger.Error(ex.ToString());
				theReturn = new ServiceExecutorReturn(ex);
			}
			
			trace_logger.Exiting();
			return theReturn;
		}

		/// <summary>
		/// Moves one file forward by one step and reports its status. The first call submits the
		/// file and returns Pending. Later calls poll the service until it reports a final status.
		/// Once a completion time is stored, the method returns Completed without calling the
		/// service.
		/// </summary>
		private FileStatus ProcessFile(ServiceExecutorConfig theConfig, 
				IGlobalConfiguration theConfiguration, WFContext theContext, SPSite theSite, SPWeb theWeb, SPListItem theListItem, Hashtable h, WSServerRunner wsa,
				string theName, string theFileURL	)
		{
			trace_logger.Entering();
			FileStatus fileStatus=FileStatus.Pending;
			fileStatus = FileStatus.Pending;
			string CentralSiteUrl = ArgString(h,"centralsiteurl");
			// Fixed to true, so files are submitted through TransactionAutoPostAsync with the
			// validate argument.
			bool IsTransaction = true;
			bool Validate = ArgBool(h,"validate");
			string SAPServer = ArgString(h,"sapserver");
			string SAPClient = ArgString(h,"sapclient");
			string SAPUsername = ArgString(h,"sapusername");
			string ErrorField = ArgString(h,"errorfield");
			
			if (logger.IsDebugEnabled)
			{
				logger.Debug("FileName: {0}", theName);
				logger.Debug("FileURL: {0}", theFileURL);
				logger.Debug("Checking file: {0}", theFileURL);
				logger.Debug("CentralSiteUrl: {0}", CentralSiteUrl);
				logger.Debug("IsTransaction: {0}", IsTransaction);
				logger.Debug("Validate: {0}", Validate);
				logger.Debug("SAPServer: {0}", SAPServer);
				logger.Debug("SAPUsername: {0}", SAPUsername);
				logger.Debug("ErrorField: {0}", ErrorField);
			}
			
			CentralSiteUrl = CleanUpURL(CentralSiteUrl);
			
			// Looked up by this service configuration's ID and the file name, so a file is tracked
			// across runs only while both stay the same.
			ExternalJobInfo ej = GetExternalJobInfo(theConfiguration, theContext,theConfig.ID,theName);

			// An ExternalID of 0, whether from a missing row or an unparsable value, reads as not
			// yet submitted.
			bool isNew = ej.ExternalID.Equals(0);
			
			if (isNew)
			{
				if(IsTransaction)
				{
					logger.Info("About to call TransactionAutoPostAsync");
					ej.ExternalID = wsa.TransactionAutoPostAsync(CentralSiteUrl,theFileURL,Validate);
				}
				else
				{
					logger.Info("About to call QueryAutoPostAsync");
					ej.ExternalID = wsa.QueryAutoPostAsync(CentralSiteUrl,theFileURL,SAPServer,SAPClient);
				}
				logger.Info("File submitted.");

				// The row is inserted without a CompletedDate. That NULL reads back as
				// DateTime.MinValue and sends the next run into the polling branch. fileStatus
				// stays Pending, so the caller reschedules.
				RecordExternalEventID(theConfiguration, theContext,theConfig.ID,theName,ej.ExternalID);
				
			}
			else
			{
				logger.Info("Already submmited.");
				if(ej.CompletedDate.Equals(DateTime.MinValue))
				{
					logger.Info("About to Poll.");
					fileStatus = wsa.CheckCallBackSuccess(ej.ExternalID.ToString());

					if (fileStatus.Equals(FileStatus.Completed))
					{
						logger.Info("File is completed");
						// Stamps CompletedDate for this external ID so that later runs skip the
						// poll and return Completed.
						RecordCompletionTime(theConfiguration, theContext,theConfig.ID,ej.ExternalID);
					}
					else if (fileStatus.Equals(FileStatus.Pending))
						logger.Info("File is pending");
					else if (fileStatus.Equals(FileStatus.ErrorOccurred))
					{
						logger.Info("Error occurred");
						// ErrorOccurred is not Pending, so callers count the file as finished.
						// Only the text "Error occurred" is appended to the item, and
						// CompletedDate stays empty.
						RecordErrorMessage(theSite,theWeb, theListItem,ErrorField,"Error occurred");
					}
				}
				else
				{
					logger.Info("File is already done.");
					fileStatus = FileStatus.Completed;
				}

			}

			trace_logger.Exiting();
			return fileStatus;
		}
		
		private bool ProcessListItem(ServiceExecutorConfig theConfig, 
			IGlobalConfiguration theConfiguration, WFContext theContext, SPSite theSite, SPWeb theWeb, SPListItem theListItem, Hashtable h, WSServerRunner wsa)
		{
			trace_logger.Entering();
			bool completed=true;
			if (theListItem.File != null)
			{
				string theFileLocation = theWeb.Url + @"/" + theListItem.File.Url;
				FileStatus theStatus =  ProcessFile(theConfig,theConfiguration,theContext,theSite,theWeb,theListItem,h,wsa,theListItem.File.Name,theFileLocation);

				completed = !(theStatus.Equals(FileStatus.Pending));
			}
			trace_logger.Exiting();
			return completed;
		}
		
		/// <summary>
		/// Processes each attachment that appears in the validated attachment XML and, when a
		/// binding argument is set, whose binding group equals it. All chosen files are processed
		/// on every run. The result is false if any file is still pending, and true when there are
		/// no attachments or none are chosen.
		/// </summary>
		private bool ProcessForm(ServiceExecutorConfig theConfig, 
			IGlobalConfiguration theConfiguration, WFContext theContext, SPSite theSite, SPWeb theWeb, SPListItem theListItem, Hashtable h, WSServerRunner wsa)
		{
			trace_logger.Entering();
			bool completed=true;
			
			string Binding = ArgString(h,"binding");
			if(logger.IsDebugEnabled)
			{
				logger.Debug("Binding: {0}", Binding);
			}
			// Check the specific attachments too
			if (theListItem.Attachments.Count != 0)
			{
				
				string attachXML = SVCoreUtility.GetValidatedAttachmentXML(theListItem);
				Hashtable theAttachHash = getAttachInfo(attachXML);
				
				for(int i=0;i<theListItem.Attachments.Count;i++)
				{
					string theName = theListItem.Attachments[i];
					string theFileURL = theListItem.Attachments.UrlPrefix + theName;
					
					if(logger.IsDebugEnabled)
					{
						logger.Debug("FileName: {0}", theName);
						logger.Debug("FileURL: {0}", theFileURL);
					}
					if (!theAttachHash.Contains(theName))
					{
						logger.Info("Skipping file");
						continue;
					}
					
					AttachFileInfo af = (AttachFileInfo)theAttachHash[theName];
					if( !Binding.Length.Equals(0))
						if (af.BindingGroup != Binding)
						{
							logger.Info("Ignoring file");
							continue;
						}
					
					// The tracking name stored in SVExternalEvent is the versioned name, which
					// getAttachInfo sets equal to the plain name.
					theName = af.VersionedName;
					FileStatus theStatus =  ProcessFile(theConfig,theConfiguration,theContext,theSite,theWeb,theListItem,h,wsa,theName,theFileURL);
					
					if (theStatus.Equals(FileStatus.Pending))
					{
						logger.Info("Everything is not done");
						completed = false;
					}
				}
			}
			trace_logger.Exiting();
			return completed;
		}

		/// <summary>
		/// Does nothing when no error field is configured. On form lists the message is appended
		/// inside FormXml at the XPath held in ErrorField. On other lists it is appended to the
		/// column named by ErrorField.
		/// </summary>
		private void RecordErrorMessage(SPSite theSite, SPWeb theWeb, SPListItem theListItem, string ErrorField, string Msg)
		{
			trace_logger.Entering();
			
			if (!ErrorField.Length.Equals(0))
			{
				SPList theList = theListItem.ParentList;
				if (SVCoreUtility.IsFormExList(theList))
				{
					AppendFormData(theSite,theWeb,theListItem,ErrorField,Msg);	
				}
				else
				{
					AppendListItem(theSite,theWeb,theListItem,ErrorField,Msg);					
				}
			}
			trace_logger.Exiting();							  
		}
		
		private void AppendFormData(SPSite theSite, SPWeb theWeb, SPListItem theListItem,
			string xPath, string Value)
		{
			// Appends Value to the text of the first node that matches xPath in the item's
			// FormXml, then writes the whole document back. When no node matches, nothing is
			// written and only a warning is logged. The namespace manager from LoadXmlNamespace
			// lets prefixed XPath steps resolve.
			trace_logger.Entering();
			
			
			// add data to the listitem's formxml
			
			// get the current formxml
			string formxml = theListItem["FormXml"].ToString();
			
			// load that into an xmldocument
			XmlDocument theItem = new XmlDocument();
			theItem.LoadXml(formxml);
			
			// load the namespace information
			XmlNamespaceManager nsmgr = LoadXmlNamespace(theItem);
			
			bool itemUpdated = false;
			
			if (xPath != null && Value != null)
			{
				logger.Info("BRANCH: xpath and value were non-null.");
				if (logger.IsDebugEnabled)
				{
					logger.Debug("XPath argument: {0}", xPath);
					logger.Debug("Value argument: {0}", Value);
				}
				
				// ErrorField may be wrapped in square brackets, e.g. "[/my:root/my:errors]"
				// becomes "/my:root/my:errors".
				string stripped = stripEscape(xPath);
				
				// retrieve the node from the formxml using xpath
				XmlNode theNode = theItem.SelectSingleNode(stripped,nsmgr);
				// if we have a valid xml node,
				if (theNode != null)
				{
					logger.Info("BRANCH: Selected path was non-null.");
					// Appended with no separator, so repeated messages run together in one text
					// node.
					theNode.InnerText = theNode.InnerText + Value;
					itemUpdated=true;
				}
				else
				{				
					logger.Info("BRANCH: Selected path was null.");
					logger.Warn("Query with XPath '{0}' did not result in a node.", stripped);
				}
			}
			
			// if we have updated an item,
			if (itemUpdated)
			{
				logger.Info("BRANCH: Item was updated.");
				// get the string representation of the xmldocument as xml
				formxml = GetString(theItem);
				
				Hashtable h = new Hashtable();
				h["FormXml"] = formxml;
				
				// The update is keyed by the executor's ListId and ItemId joined with a semicolon,
				// not by theListItem itself.
				using(ZenteVex.SharePoint.Impl.RemoteInterfaceFactory factory = new ZenteVex.SharePoint.Impl.RemoteInterfaceFactory())
					factory.Loader.UpdateFieldsSimple(h, ListId + ";" + ItemId,theSite.ID,theWeb.ID);
			}
			

			trace_logger.Exiting();
		}

		private void AppendListItem(SPSite theSite, SPWeb theWeb, SPListItem theListItem, string Column, string Value)
		{
			trace_logger.Entering();
			
			// Adds a space and Value after the column's current text. An empty column gives "
			// message", because Convert.ToString of null returns an empty string.
			string theText = Convert.ToString(theListItem[Column]) + @" " + Value;
			
			Hashtable h = new Hashtable();
			h[Column] = theText;

			using(ZenteVex.SharePoint.Impl.RemoteInterfaceFactory factory = new ZenteVex.SharePoint.Impl.RemoteInterfaceFactory())
				factory.Loader.UpdateFieldsSimple(h, ListId + ";" + ItemId,theSite.ID,theWeb.ID);
			trace_logger.Exiting();
		}

		private WSServerRunner GetAutoPostService(string CentralSiteUrl, string Username,string Password,string Domain)
		{
			trace_logger.Entering();
			WSServerRunner theAutoPostSvc = new WSServerRunner();
		
			while (CentralSiteUrl.EndsWith(@"/"))
				CentralSiteUrl = CentralSiteUrl.Substring(0,CentralSiteUrl.Length-1);
			theAutoPostSvc.Url = CentralSiteUrl + @"/" + @"_vti_bin/Talberen.eShuttle/wsserverrunner.asmx";
			
			NetworkCredential theCredentials=null;
			// Explicit credentials are used only when both username and domain are set. Otherwise
			// the default network credentials of the running process apply, and the password is
			// ignored.
			if (!Username.Length.Equals(0) && !Domain.Length.Equals(0))
			{
				logger.Info("BRANCH: About to set the WSDL credentials.");
				if (logger.IsDebugEnabled)
				{
					logger.Debug("Username: {0}", Username);
					logger.Debug("Domain: {0}", Domain);
				}
				
				theCredentials = new NetworkCredential(Username,Password,Domain); 
				theAutoPostSvc.Credentials = theCredentials;
			}
			else
			{
				logger.Info("BRANCH: About to set DEFAULT WSDL credentials.");
				theAutoPostSvc.Credentials = CredentialCache.DefaultNetworkCredentials;
			}
			
			trace_logger.Exiting();
			return theAutoPostSvc;
		}

		// Create table SVExternalEvent(	ServiceId bigint,
		//									ExternalId integer,
		//									CompletedDate datetime,
		//									Name varchar(200) )
		private ExternalJobInfo GetExternalJobInfo(IGlobalConfiguration theConfiguration, WFContext theContext, long ServiceID,string theName)
		{
			// Reads the tracking row for a service ID and file name with parameterized SQL, on the
			// workflow context's connection under the database impersonator. With no row, the
			// defaults 0 and DateTime.MinValue are returned; with several rows, the last row read
			// wins.
			trace_logger.Entering();
			ExternalJobInfo theInfo;
			theInfo.ExternalID = 0;
			theInfo.CompletedDate = DateTime.MinValue;
			
			trace_logger.Entering();
			theInfo.ExternalID = 0;
			theInfo.CompletedDate = DateTime.MinValue;
			
			string theQuery;
			SqlCommand theCommand;
			
			SqlDataReader rs;
			
			using (ISVCoreImpersonator svci = SVCoreUtility.GetDatabaseImpersonator(theConfiguration))
			{
				theQuery = @"SELECT ExternalID,CompletedDate FROM SVExternalEvent";
				theQuery += @" WHERE ServiceID=@ServiceID";
				theQuery += @" AND Name=@Name";
				
				theCommand = new SqlCommand(theQuery, theContext.getConn());
				
				theCommand.Parameters.AddWithValue("@ServiceID", ServiceID);
				theCommand.Parameters.AddWithValue("@Name", theName);
				
				rs = theCommand.ExecuteReader();
				
				while (rs.Read())
				{
					
					// RSFieldInt and RSFieldDateTime turn NULL or unparsable values into 0 and
					// DateTime.MinValue, which is how an unsubmitted or unfinished job reads.
					theInfo.ExternalID = RSFieldInt(rs,"ExternalID");
					theInfo.CompletedDate = RSFieldDateTime(rs,"CompletedDate");
					
					
					if (logger.IsDebugEnabled)
					{
						logger.Debug("ExternalID: {0}", theInfo.ExternalID);
						logger.Debug("CompletedDate: {0}", theInfo.CompletedDate);
					}
				}
				rs.Close();
			}
			
			trace_logger.Exiting();
			return theInfo;
		}

		private void RecordExternalEventID(IGlobalConfiguration theConfiguration, WFContext theContext, long ServiceID, string theName, int ExternalID)
		{
			trace_logger.Entering();
			
			if (logger.IsDebugEnabled)
			{
				logger.Debug("ServiceID: {0}", ServiceID);
				logger.Debug("ExternalID: {0}", ExternalID);
				logger.Debug("Name: {0}", theName);
			}
			
			string theQuery;
			SqlCommand theCommand;
			
			SqlDataReader rs;
			
			using (ISVCoreImpersonator svci = SVCoreUtility.GetDatabaseImpersonator(theConfiguration))
			{
				// Inserts a new tracking row for a submitted file and leaves CompletedDate NULL.
				// The statement runs through ExecuteReader, and the reader is closed right away.
				theQuery = @"INSERT INTO SVExternalEvent(ServiceID, ExternalID, Name) VALUES(@ServiceID, @ExternalID, @Name)";
				
				theCommand = new SqlCommand(theQuery, theContext.getConn());
				
				theCommand.Parameters.AddWithValue("@ServiceID", ServiceID);
				theCommand.Parameters.AddWithValue("@ExternalID", ExternalID);
				theCommand.Parameters.AddWithValue("@Name", theName);
				
				
				rs = theCommand.ExecuteReader();
				
				rs.Close();
			}
			
			trace_logger.Exiting();
		}
		
		private void RecordCompletionTime(IGlobalConfiguration theConfiguration, WFContext theContext, long ServiceID, int ExternalID)
		{
			trace_logger.Entering();
			
			if (logger.IsDebugEnabled)
			{
				logger.Debug("ServiceID: {0}", ServiceID);
				logger.Debug("ExternalID: {0}", ExternalID);
			}
			
			string theQuery;
			SqlCommand theCommand;
			
			SqlDataReader rs;
			
			using (ISVCoreImpersonator svci = SVCoreUtility.GetDatabaseImpersonator(theConfiguration))
			{
				// Sets CompletedDate to the local current time on rows matching the external ID
				// and service ID. The file name is not part of the match.
				theQuery = @"UPDATE SVExternalEvent SET";
				theQuery += @" CompletedDate=@CompletedDate";
				theQuery += @" WHERE ExternalID=@ExternalID";
				theQuery += @" AND ServiceID=@ServiceID";
				
				theCommand = new SqlCommand(theQuery, theContext.getConn());
				
				theCommand.Parameters.AddWithValue("@CompletedDate", DateTime.Now);
				theCommand.Parameters.AddWithValue("@ExternalID", ExternalID);
				theCommand.Parameters.AddWithValue("@ServiceID", ServiceID);
				
				rs = theCommand.ExecuteReader();
				
				rs.Close();
			}
			
			trace_logger.Exiting();
		}

		/// <summary>
		/// Maps each Attachment element's Name attribute to an AttachFileInfo that holds that name
		/// twice, its Binding attribute and version 0. When a name repeats, the later element
		/// replaces the earlier one. Each element needs both attributes, or reading Value throws.
		/// </summary>
		private Hashtable getAttachInfo(string attachXml) 
		{    
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Info("Attachment XML: {0}", attachXml);
			}
			Hashtable theAttachHash = new Hashtable();

			XmlDocument doc = new XmlDocument();
			
			doc.LoadXml(attachXml);
			XmlNodeList xmlNodes = doc.SelectNodes("//Attachment");
			
			
			foreach (XmlNode node in xmlNodes)
			{
				string name = node.Attributes["Name"].Value;
				// remove any existing entry
				if (theAttachHash.Contains(name))
					theAttachHash.Remove(name);

				theAttachHash.Add(name, new AttachFileInfo(
					name,
					name,
					node.Attributes["Binding"].Value,
					0));
				
			}
			
			trace_logger.Exiting();
			return theAttachHash;
		}

		//----------------------------------------
		// utility functions
		//
		private string EscapeSql(object value)
		{
			if (value == null)
				return "";
			return value.ToString().Replace("'", "''");
		}
		/// <summary>
		/// Returns the argument as a string. Returns an empty string when the key is missing, its
		/// value is null, or the value is not a string, because the failed cast is caught and
		/// result keeps its initial value.
		/// </summary>
		private string ArgString(Hashtable h,string key)
		{
			string result="";
			try
			{
				result = (string) h[key];
			}
			catch
			{}		// just incase we die, we'll return an empty string which is not defined in this plugin
			if (result != null)
				return result;
			return "";
		}
		/// <summary>
		/// Empty or non-numeric text gives 0, because the FormatException is caught. "15" gives 15.
		/// </summary>
		private int ArgInt(Hashtable h, string key)
		{
			int result=0;
			string strInt = ArgString(h,key);
			try
			{
				result = Convert.ToInt32(strInt);
			}
			catch
			{}
			return result;
		}
		/// <summary>
		/// True only for "true", "yes" or "1", in any letter case. A missing key throws on
		/// ToString, which is caught and gives false.
		/// </summary>
		private bool ArgBool(Hashtable h,string key)
		{
			bool result=false;
			try
			{
				string strInt = h[key].ToString().ToLower();
				if (strInt=="true" || strInt=="yes" || strInt == "1")
					result = true;
				else
					result = false;
			}
			catch
			{}
			return result;
		}
		/// <summary>
		/// Parses the column's string form. DBNull gives an empty string, the parse throws, and 0
		/// is returned.
		/// </summary>
		private int RSFieldInt(SqlDataReader rs,string fieldname)
		{
			try
			{
				return int.Parse(rs[fieldname].ToString());
			}
			catch
			{
				return 0;
			}
		}
		/// <summary>
		/// Same pattern as RSFieldInt: NULL or unparsable text gives DateTime.MinValue.
		/// </summary>
		private DateTime RSFieldDateTime(SqlDataReader rs,string fieldname)
		{
			try
			{
				return DateTime.Parse(rs[fieldname].ToString());
			}
			catch
			{
				return DateTime.MinValue;
			}
		}
		

		/// <summary>
		/// Removes one leading '[' and one trailing ']' if they are present. The input must be
		/// non-empty, which RecordErrorMessage ensures by checking the error field's length.
		/// </summary>
		private string stripEscape(string inStr)
		{
			trace_logger.Entering();

			logger.Debug("String: {0}", inStr);
			
			if (inStr[0] == '[') inStr = inStr.Substring(1);
			
			if (inStr[inStr.Length-1] == ']') inStr = inStr.Substring(0,inStr.Length-1);
			logger.Debug("Return: {0}", inStr);
			
			trace_logger.Exiting();
			return inStr;
		}

		/// <summary>
		/// Serializes the node as a single unindented string; AppendFormData stores FormXml back in
		/// this form.
		/// </summary>
		protected string GetString(XmlNode theNode)
		{
			trace_logger.Entering();
			
			StringWriter sw = new StringWriter();
			XmlTextWriter xtw = new XmlTextWriter(sw);
			xtw.Formatting = Formatting.None;
			theNode.WriteTo(xtw);
			xtw.Flush();
			string result = sw.ToString();
			
			trace_logger.Exiting();
			return result;
		}

		protected string CleanUpURL(string url)
		{
			trace_logger.Entering();
			
			url = url.ToLower();
			url = url.Replace(@"\",@"/");
			while (! url.IndexOf(".aspx").Equals(-1))
			{
				url = url.Substring(0,url.IndexOf(".aspx"));
				while(url.Length>0)
				{
					bool isEnd = url.EndsWith(@"/");
					url = url.Substring(0,url.Length-1);
					if (isEnd)
						break;
				}
			}
			logger.Debug("Return: {0}", url);
			
			trace_logger.Exiting();
			return url;
		}

		/// <summary>
		/// Reads the number between the first &lt;Attempts&gt; and the &lt;/Attempts&gt; after it
		/// in the raw XML. A missing or empty element, or non-numeric text, gives 0.
		/// </summary>
		private int GetAttempts(string theXml)
		{
			int Attempts=0;
			int AttemptsEl = theXml.IndexOf(Attempts1) + Attempts1.Length;
			int AttemptsEnd = theXml.IndexOf(Attempts2,AttemptsEl);
			if (AttemptsEnd > AttemptsEl)
			{
				string strAttempts = theXml.Substring(AttemptsEl,AttemptsEnd - AttemptsEl);
				try
				{
					Attempts = Convert.ToInt32(strAttempts);
				}
				catch
				{
				}
			}
			return Attempts;
		}

		/// <summary>
		/// Reads the text of the first PluginSync element anywhere in the service XML. The result
		/// is true unless that text converts to false. XML that fails to load, a missing node, and
		/// text that Convert.ToBoolean rejects all leave the default of true.
		/// </summary>
		private bool GetPluginSync(string pStrXml)
		{
            trace_logger.Entering();

            bool returnVar = true;//This represents default

            XmlDocument theServiceElement = new XmlDocument();
            string sNodeName = "PluginSync";
            try
            {
                theServiceElement.LoadXml(pStrXml);
                XmlNode thePluginSync = theServiceElement.SelectSingleNode("//" + sNodeName);

                if (thePluginSync != null)
                {
                    returnVar = Convert.ToBoolean(thePluginSync.InnerText);
                }
                else
                {
                    logger.Info("Node not found.");
                }
            }
            catch (Exception e)
            {
                logger.Error("Error loading Plugin Xml " + e.StackTrace);
            }

            logger.Info("Returning:" + returnVar.ToString());
            trace_logger.Exiting();

            return returnVar;
		}
		/// <summary>
		/// Rebuilds the current element from its parsed value and replaces it with the new count,
		/// e.g. "&lt;Attempts&gt;2&lt;/Attempts&gt;" becomes "&lt;Attempts&gt;3&lt;/Attempts&gt;".
		/// If there is no such element, or its text is not written the way the parsed number prints
		/// (such as "02"), Replace finds nothing and the XML comes back unchanged.
		/// </summary>
		private string SetAttempts(string theXml, int Attempts)
		{
			string oldAttempts = Attempts1 + GetAttempts(theXml) + Attempts2;
			string newAttempts = Attempts1 + Attempts + Attempts2;
			return theXml.Replace(oldAttempts,newAttempts);
		}		  

	}


	/// <summary>
	/// Read-only record of one attachment entry from the attachment XML. Its values are fixed by
	/// the constructor.
	/// </summary>
	internal class AttachFileInfo
	{
		private string _name;
		private string _verName;
		private string _bindingGroup;
		private int _version;
		
		internal string Name{get{return _name;}}
		internal string VersionedName{get{return _verName;}}
		internal string BindingGroup{get{return _bindingGroup;}}
		internal int Version{get{return _version;}}
		
		internal AttachFileInfo(string name, string verName, string bindingGroup, int version)
		{
			_name = name;
			_verName = verName;
			_bindingGroup = bindingGroup;
			_version = version;
		}
	}
}
