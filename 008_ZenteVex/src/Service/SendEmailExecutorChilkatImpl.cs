/*
 * Sends one email through the Chilkat MailMan component, optionally attaching a SharePoint item's
 * file or a packaged rendering of a form-list item. Execute builds the message from the inherited
 * To, Cc, Bcc, From, Subject and Body fields. It resolves the semicolon-separated Attachment
 * reference to a list item, writes or packages that item into a temp location and applies the SMTP
 * settings. It then sends, retrying once against the server reported by the workflow context if
 * the first send fails and that server differs from the current host. Temporary files and
 * directories collected along the way are deleted after the send attempt, and an empty To returns
 * OK without sending anything.
 */
using System;
using System.Collections;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Reflection;
using System.IO;
using System.Management;
using Microsoft.SharePoint;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;
using Chilkat;
using ZenteVex.Package;
using ZenteVex.Core;
using ZenteVex.View;

namespace ZenteVex.Service
{
	[DataContract]
	public class SendEmailExecutorChilkatImpl : SendEmailExecutor, IServiceExecutor
	{
		/// <summary>
		/// Each logger is named after the declaring type; the trace and timer loggers add a
		/// "Trace." or "Timer." prefix.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    	private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    	private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

		public SendEmailExecutorChilkatImpl() : base()
		{
		}

		override public ServiceExecutorReturn Execute (ServiceExecutorConfig theConfig)
		{
			trace_logger.Entering();
			
			ServiceExecutorReturn serviceExecutorReturn = null;
			
			// MailMan and Email are created before the outer try, so an exception while creating
			// or unlocking them goes straight to the caller without the error logging below.
			MailMan mm = new Chilkat.MailMan();
			
			mm.UnlockComponent("CHILKAT_UNLOCK_CODE_PLACEHOLDER");
			mm.SmtpHost = Server;

			Email email = new Chilkat.Email();
			FormPackagerResults formPackagerResults = null;
			
			try
			{
				// With no To address nothing is sent; the else branch logs a warning and still
				// reports OK.
				if(To != null && To.Length > 0)
				{
					
					// Paths and DirectoryInfo objects collected here are removed after the send
					// attempt, whether it succeeded, failed, or threw inside the inner try.
					ArrayList filesToDelete = new ArrayList();
					ArrayList directoriesToDelete = new ArrayList();
				
					//Create the email
					try
					{
						logger.Info("About to create the Chilkat.Email.");
						
						// Empty friendly names are passed, so the recipients are exactly the raw
						// address strings in To, Cc and Bcc.
						email.AddTo("",To);
						email.AddCC("",Cc);
						email.AddBcc("",Bcc);
						email.From = From;
						email.Subject = Subject;
						
						// A Reply-To header is added only when it is non-empty and differs from
						// From.
						if(ReplyTo != null && ReplyTo.Length > 0 && ReplyTo != From)
						{
						    email.AddHeaderField("Reply-To",ReplyTo);
						}
						
						// A Body that contains the separator marker is split into a plain-text
						// part before the marker and an HTML part after it, and both are sent as
						// alternatives. Example: "Hi>>>>>Alternative Seperator<<<<<<p>Hi</p>"
						// gives plain "Hi" and HTML "<p>Hi</p>".
						int alternativeIndex = Body.IndexOf(">>>>>Alternative Seperator<<<<<");
						if(alternativeIndex >= 0)
						{
							string plainTextPart = Body.Substring(0,alternativeIndex);
							string htmlPart = Body.Substring(alternativeIndex + ">>>>>Alternative Seperator<<<<<".Length);
							email.AddHtmlAlternativeBody(htmlPart);
							email.AddPlainTextAlternativeBody(plainTextPart);
						}
						else
						{
							// Without the marker, the body is sent as HTML only when it contains
							// both "<html" and "<body", compared without regard to case; otherwise
							// it goes out as plain text.
							string lowerBody = Body.ToLower();
							if(lowerBody.IndexOf("<html") != -1 && lowerBody.IndexOf("<body") != -1)
							{
							    email.SetHtmlBody(Body);
							} 
							else
							{
							    email.Body = Body;
							}
						}

						email.Charset = "utf-8";
						
						if(logger.IsDebugEnabled)
						{
							logger.Debug("To: {0}",email.GetTo(0));
							logger.Debug("Cc: {0}",email.GetCC(0));
							logger.Debug("Bcc: {0}",email.GetBcc(0));
							logger.Debug("From: {0}",email.From);
							logger.Debug("Subject: {0}",email.Subject);
							logger.Debug("Body: {0}",email.Body);
							logger.Debug("Charset: {0}",email.Charset);
						}
						
						if(Attachment != null && Attachment.Length > 0)
						{
							logger.Info("Attachment is NON-NULL.");
							
							if(logger.IsDebugEnabled)
							{
								logger.Debug("Attachment: {0}",Attachment);
							}
						
							// Attachment is read as four semicolon-separated fields: site Guid,
							// web Guid, list Guid and item id. Too few fields, a malformed Guid or
							// a non-numeric id throws, the catch below logs it, and the email is
							// sent without the attachment.
							char[] semiColon = {';'};			
							string[] attachment = Attachment.Split(semiColon);
							
							try
							{
							
								if(logger.IsDebugEnabled)
								{
									logger.Debug("SPSite Guid: {0}",attachment[0]);
									logger.Debug("SPWeb Guid: {0}",attachment[1]);
								}
							
								logger.Info("Created the SPSite.");
								using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(new System.Guid(attachment[0]), new System.Guid(attachment[1])))
								{
								SPWeb sourceWeb = pair.Web;
								logger.Info("Created the SPWeb.");
								
								if(logger.IsDebugEnabled)
								{
									logger.Debug("Web URL: {0}",sourceWeb.Url);
								}
								
								// referenceId joins the list Guid and the item id as
								// "listGuid;itemId" and is passed to the form packager below.
								string referenceId = attachment[2] + ";" + attachment[3];
							
								if(logger.IsDebugEnabled)
								{
									logger.Debug("Reference ID: {0}",referenceId);
								}
							
								SPList sourceList = sourceWeb.Lists[new System.Guid(attachment[2])];
								SPListItem sourceListItem = sourceList.GetItemById (int.Parse (attachment[3]));
							
								// An item that has a file is attached as that file. An item
								// without a file is packaged only when its list is a ZenteVex form
								// list; any other item adds no attachment.
								if(sourceListItem.File != null)
								{
									logger.Info("Item has a file.");
								
									byte[] binary = sourceListItem.File.OpenBinary();
									string filename = sourceListItem.File.Name;
									
									//If no filename specified, don't bother attaching it
									if(filename != null && filename.Length > 0)
									{
									
										string tempPath = System.IO.Path.GetTempPath();
										string subdir = To.Replace("@",".");
										tempPath = tempPath + "\\" + subdir;
										
										DirectoryInfo tempDir = new DirectoryInfo(tempPath);
										if(!tempDir.Exists)
										{
											Directory.CreateDirectory(tempPath);
										}
									
										FileStream file = new FileStream(tempPath + "\\" + filename, FileMode.OpenOrCreate, FileAccess.Write);
										file.Write(binary, 0, binary.Length);
										file.Close();
										
										email.AddFileAttachment(tempPath + "\\" + filename);
										
										filesToDelete.Add(tempPath + "\\" + filename);
									}
								}
								else if(SVCoreUtility.IsFormExList(sourceList))
								{
									logger.Info("Item is from a ZenteVex form list.");
								
									string url = sourceWeb.Url;
									
									if(logger.IsDebugEnabled)
									{
										logger.Debug("Url: {0}",url);
									}
								
									// The packager is tried with up to three view names: FormView
									// plus " Attachment", then FormView plus "Attachment" with no
									// space, then FormView alone with the sixth argument set to
									// true. Each later try runs only if the one before returned
									// null. With FormView empty, the first view is "" and the
									// second is "Attachment".
									string viewToUse = "";
									if(FormView != null && FormView.Length > 0)
									{
										viewToUse = FormView + " Attachment";
									}
								
									// Format defaults to "mhtml" and chooses which packager
									// FormPackagerFactory returns.
									string theFormat = Format;
									if(theFormat == null || theFormat.Length == 0)
									{
										theFormat = "mhtml";
									}
								
									IFormPackager formPackager = FormPackagerFactory.GetInstance().GetFormPackager(theFormat);
									formPackagerResults = formPackager.CreatePackageFromListItem(url, referenceId, viewToUse, IncludeAttachments, true, false, true);
									
									if(formPackagerResults == null)
									{
										viewToUse = FormView + "Attachment";
										formPackagerResults = formPackager.CreatePackageFromListItem(url, referenceId, viewToUse, IncludeAttachments, true, false, true);
									}
									
									if(formPackagerResults == null)
									{
										viewToUse = FormView;
										formPackagerResults = formPackager.CreatePackageFromListItem(url, referenceId, viewToUse, IncludeAttachments, true, true, true);
									}

									string tempFile = formPackagerResults.MainFile;
								
									if(logger.IsDebugEnabled)
									{
										logger.Debug("FormPackagerResults: {0}",formPackagerResults);
									}
								
									//Create a separate directory for the file
									DirectoryInfo tempRoot = new DirectoryInfo(System.IO.Path.GetTempPath());
									DirectoryInfo tempDir = tempRoot.CreateSubdirectory(System.Guid.NewGuid().ToString());
									
									//Copy the file the directory
									FileInfo sourceFile = new FileInfo(tempFile);
																	
									//Figure out the correct extension to use
									IConfigurationFactory configFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
									SVConfigurationContext ctx = theConfig.ConfigurationContext;
									IConfiguration config = configFactory.GetConfiguration(ctx);
									// The extension comes from the FormAttachmentExtension
									// setting, looked up by site, web and list Id and defaulting
									// to the packager's own extension; a missing leading dot is
									// added, so "pdf" becomes ".pdf".
									String ext = config.GetValue("FormAttachmentExtension",
									                             formPackager.GetDefaultExt(),
									                             sourceList.ParentWeb.Site.ID.ToString(),
									                             sourceList.ParentWeb.ID.ToString(),
									                             sourceList.ID.ToString());
									
									if(!ext.StartsWith("."))
									{
										ext = "." + ext;
									}
									
									//Figure out the correct filename
									String filename = sourceList.Title;
									IListDisplayNameMap nameMap = (IListDisplayNameMap)InstanceFactory.GetInstance().GetClassInstance(typeof(IListDisplayNameMap));
									String mappedName = nameMap.GetDisplayName((int) sourceList.BaseTemplate);
									if(sourceListItem[mappedName] != null)
									{
										filename = sourceListItem[mappedName].ToString();
									}
									
									filename = SVUtility.MakeFileSystemSafe(filename);									
																	
									string filepath = tempDir.FullName + "\\" + filename + ext;
									
									if(logger.IsDebugEnabled)
									{
										logger.Debug("Destination Filename: {0}",filepath);
									}
									
									// MoveTo takes the packaged main file out of its original
									// location, so the moved file and its Guid directory are the
									// ones queued for cleanup.
									sourceFile.MoveTo(filepath);
									
									email.AddFileAttachment2(filepath,"application/octet-stream");
									
									filesToDelete.Add(filepath);
									directoriesToDelete.Add(tempDir);
									// For formats starting with "mht", the packager's extra
									// attachments are not added; any other format attaches each
									// extra path as application/octet-stream.
									if(formPackagerResults.Attachments != null)
									{
										if(theFormat != null && !theFormat.ToLower().StartsWith("mht"))
										{
											for(int i = 0; i < formPackagerResults.Attachments.Length; i++)
											{
												email.AddFileAttachment2(formPackagerResults.Attachments[i],"application/octet-stream");
											}
										}
									}
									
								}
								}
							}
							catch (Exception ex)
							{
								// Attachment failures are logged and swallowed here, so the
								// message is still built and sent.
								logger.Error("Exception thrown (continuing): {0}",ex.ToString());
							}
						}
						else
						{
							logger.Info("Attachment is NULL.");
						}
					
						// Each SMTP setting is applied only when it is set, and a port of 0 leaves
						// MailMan's own port in place.
						if(SmtpAuthMethod != null && SmtpAuthMethod.Length > 0)
						{
							logger.Info("About to set the SmtpAuthMethod.");
							mm.SmtpAuthMethod = SmtpAuthMethod;
						}
						
						if(SmtpLoginDomain != null && SmtpLoginDomain.Length > 0)
						{
							logger.Info("About to set the SmtpLoginDomain.");
							mm.SmtpLoginDomain = SmtpLoginDomain;
						}
						
						if(SmtpUsername != null && SmtpUsername.Length > 0)
						{
							logger.Info("About to set the SmtpUsername.");
							mm.SmtpUsername = SmtpUsername;
						}
						
						if(SmtpPassword != null && SmtpPassword.Length > 0)
						{
							logger.Info("About to set the SmtpPassword.");
							mm.SmtpPassword = SmtpPassword;
						}
						
						if(SmtpPort != 0)
						{
							logger.Info("About to set the SmtpPort.");
							mm.SmtpPort = SmtpPort;
						}

						logger.Info("About to send the message.");
										
						Boolean success = false;
					
						// First try with the current web.config setting.
						success = mm.SendEmail(email);
						

						// If not successful, try getting the web.config from the current site
						if (!success) {
							logger.Info("The send was not successful.");
							
							if(logger.IsDebugEnabled)
							{
								logger.Debug("Server: {0}",Server);
							}
							
							logger.Info("About to check for a new SMTP server configuration.");
							// After a failed send, the host is switched to the value the workflow
							// context returns from getPop3Server, and the send is retried once,
							// but only when that value differs from the current host. The wrapper
							// is disposed in finally.
							ContextWrapper wrapper = SVUtility.GetContextWrapper();
							try {
								if (mm.SmtpHost != wrapper.GetContext().getPop3Server()) {
									logger.Info("SMTP server is different.");
									
									mm.SmtpHost = wrapper.GetContext().getPop3Server();
									
									if(logger.IsDebugEnabled)
									{
										logger.Debug("New Server: {0}",mm.SmtpHost);
									}
									
									success = mm.SendEmail(email);
								}
							} finally {
								if (wrapper != null) {
									wrapper.Dispose();
								}
							}
						}
						
						if (!success) {
	logger.Info("Still failed to send the message.");
							// A failed send returns Chilkat's LastErrorText as the result; a
							// successful one returns OK.
							string errorText = mm.LastErrorText;
							
							if(logger.IsDebugEnabled)
							{
								logger.Debug("Error Text: {0}",errorText);
							}
							
						    serviceExecutorReturn = new ServiceExecutorReturn(errorText);
						} else {
							logger.Info("Sent the message.");
						    serviceExecutorReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
						}
					}
					catch(Exception e)
					{
					    logger.Error("Exception thrown: {0}",e.ToString());
					    logger.Error("Last Chilkat Email error: {0}",email.LastErrorText);
					    logger.Error("Last Chilkat MailMan error: {0}",mm.LastErrorText);
						serviceExecutorReturn = new ServiceExecutorReturn(e);
					}
					
					//Clean up any temporary files
					for(int i = 0, ilength = filesToDelete.Count; i < ilength; i++)
					{
						String filename = (string) filesToDelete[i];
						if(System.IO.File.Exists(filename))
						{
							System.IO.File.Delete(filename);
						}
					}
					
					for(int i = 0, ilength = directoriesToDelete.Count; i < ilength; i++)
					{
						DirectoryInfo foldername = (DirectoryInfo) directoriesToDelete[i];
						foldername.Delete();
					}
					
					// The packager results are disposed only after the temporary files and
					// directories are cleaned up.
					if(formPackagerResults != null)
					{
						formPackagerResults.Dispose();
					}
				}
				else
				{
					logger.Warn("The SVService entry for sending email does not have a valid 'to' field.");
					serviceExecutorReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
				}
			}
			catch (Exception e)
			{
			    // Anything thrown outside the inner try, including in the cleanup loops, is logged
			    // together with both Chilkat error texts and rethrown to the caller.
			    logger.Error("Exception thrown: {0}",e.ToString());
			    logger.Error("Last Chilkat Email error: {0}",email.LastErrorText);
			    logger.Error("Last Chilkat MailMan error: {0}",mm.LastErrorText);
				throw;
			}
			
			trace_logger.Exiting();
			return serviceExecutorReturn;
		}

	}

}
