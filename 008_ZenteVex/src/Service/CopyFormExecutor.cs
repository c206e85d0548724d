/*
 * Turns a stored form into one MHTML package file and delivers it to a SharePoint document
 * library, to a path on disk, or to both. When that succeeds, it completes the workflow assignment
 * whose internal tag matches Tag. The caller sets the public properties, plus the inherited
 * HostName, RelativeUrl, ProcessId and Tag, before calling Execute. Execute first packages the
 * form into a temporary file. The library branch reads that file's bytes before the disk branch
 * moves it, so the library branch must run first. Any temporary file still left at the end is
 * deleted.
 */
namespace ZenteVex.Service
{
	using System;
	using System.Reflection;
	using System.Xml.XPath;
	using System.Web.Caching;
	using System.IO;
	using System.Security;
	using ZenteVex.SVCore;
	using ZenteVex.Core;
	using ZenteVex.SharePoint.Impl;
	using ZenteVex.Package;
	using ZenteVex.WorkFlow;
	using ZenteVex.Model;
	using FormInterface = ZenteVex.Form;
	using Microsoft.SharePoint;

	#region IServiceExecutor
	public class CopyFormExecutor : ExecutorCommon, ZenteVex.Service.IServiceExecutor
	{
		/// <summary>
		/// Each logger takes its category from the declaring type through reflection, so the
		/// category follows the class. The trace and timer loggers add a prefix to that name.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		#region members

        /// <summary>
        /// Member.
        /// </summary>
        private string formXml;
        /// <summary>
        /// Member.
        /// </summary>
        private string attachmentXml;
        /// <summary>
        /// Member.
        /// </summary>
        private string fileName;
        /// <summary>
        /// Member.
        /// </summary>
        private string referenceId;
        /// <summary>
        /// Member.
        /// </summary>
        private string viewName;
        /// <summary>
        /// Member.
        /// </summary>
        private string destinationSite;
        /// <summary>
        /// Member.
        /// </summary>
        private string destinationFolder;
        /// <summary>
        /// Member.
        /// </summary>
        private string name;
        /// <summary>
        /// Member.
        /// </summary>
        private bool includeWorkflowData;
        /// <summary>
        /// Member.
        /// </summary>
        private string[] keys;
        /// <summary>
        /// Member.
        /// </summary>
        private Object[] values;
		#endregion

		/// <summary>
		/// Appends every settable property except Keys and Values to the base description, so the
		/// column data never appears in this text.
		/// </summary>
		public override string ToString() 
		{ 
			return base.ToString() +
				", Form XML: " + this.FormXml +
				", Attachment XML: " + this.AttachmentXml +
				", File Name: " + this.FileName +
				", Reference ID: " + this.ReferenceId +
				", View Name: " + this.ViewName +
				", Destination Site: " + this.DestinationSite +
				", Destination Folder: " + this.DestinationFolder +
				", Name: " + this.Name +
				", Include Workflow Data: " + this.IncludeWorkflowData;
		}

		#region properties
        /// <summary>
        /// Property.
        /// </summary>
		public string FormXml
		{
			get { return this.formXml; }
			set
			{
                this.formXml = value;
			}
		}
        /// <summary>
        /// Property.
        /// </summary>
		public string AttachmentXml
		{
			get { return this.attachmentXml; }
			set
			{
				this.attachmentXml = value;
			}
		}
        /// <summary>
        /// Property.
        /// </summary>
		public string FileName
		{
			get { return this.fileName; }
			set
			{
                this.fileName = value;
			}
		}
        /// <summary>
        /// Property.
        /// </summary>
		public string ReferenceId
		{
			get { return this.referenceId; }
			set
			{
				this.referenceId = value;
			}
		}
        /// <summary>
        /// Property.
        /// </summary>
		public string ViewName
		{
			get { return this.viewName; }
			set
			{
				this.viewName = value;
			}
		}
        /// <summary>
        /// Property.
        /// </summary>
		public string DestinationSite
		{
			get { return this.destinationSite; }
			set
			{
				this.destinationSite = value;
			}
		}
        /// <summary>
        /// Property.
        /// </summary>
		public string DestinationFolder
		{
			get { return this.destinationFolder; }
			set
			{
				this.destinationFolder = value;
			}
		}
        /// <summary>
        /// Property.
        /// </summary>
		public string Name
		{
			get { return this.name; }
			set
			{
				this.name = value;
			}
		}
        /// <summary>
        /// Property.
        /// </summary>
		public bool IncludeWorkflowData
		{
			get { return this.includeWorkflowData; }
			set
			{
                this.includeWorkflowData = value;
			}
		}
        /// <summary>
        /// Property.
        /// </summary>
		public string[] Keys
		{
			get { return this.keys; }
			set
			{
                this.keys = value;
			}
		}
        /// <summary>
        /// Property.
        /// </summary>
		public object[] Values
		{
			get { return this.values; }
			set
			{
                this.values = value;
			}
		}
		#endregion

        /// <summary>
        /// Ensures the folder exists, creating missing parent folders first.
        /// </summary>
        /// <param name="theFolder">The folder to create if it is missing.</param>
		private void InternalEnsureFolderExists(SPFolder theFolder)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Folder: {0}", theFolder);
			}

            // Recursion climbs to the first folder that exists, or to a folder with no parent, and
            // then adds each missing level on the way back down. For example, with path a/b/c
            // where only a exists, the call for c calls b, the call for b calls a, and a stops;
            // then b is added under a and c is added under b.
            if (theFolder.Exists == false &&
                theFolder.ParentFolder != null)
			{
				// ensure top folder exists first
				InternalEnsureFolderExists(theFolder.ParentFolder);

				// now add the subfolders
				logger.Info("About to add the sub-folder.");
				if (logger.IsDebugEnabled)
				{
					logger.Debug("Folder Name: {0}", theFolder.Name);
				}
                // A subfolder is added by name on the parent, so the parent must exist by this
                // point, which the recursive call above ensures.
                theFolder.ParentFolder.SubFolders.Add(theFolder.Name);
				logger.Info("Added the sub-folder.");
			}
			trace_logger.Exiting();
		}

		/// <summary>
		/// Returns OK when at least one destination branch finished. It returns a message when the
		/// form or view is missing or when no destination was given, and it wraps any exception
		/// from packaging or delivery. Workflow completion runs after the try block, so its
		/// exceptions reach the caller.
		/// </summary>
		public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
		{   
			trace_logger.Entering();
			ServiceExecutorReturn myReturn = null;

			if (logger.IsDebugEnabled)
			{
                logger.Debug("Form XML: {0}", this.FormXml);
                logger.Debug("Attachment XML: {0}", this.AttachmentXml);
                logger.Debug("File Name: {0}", this.FileName);
                logger.Debug("Host Name: {0}", this.HostName);
                logger.Debug("Relative URL: {0}", this.RelativeUrl);
                logger.Debug("List Name: {0}", this.ListName);
                logger.Debug("Reference ID: {0}", this.ReferenceId);
                logger.Debug("View Name: {0}", this.ViewName);
                logger.Debug("Destination Site: {0}", this.DestinationSite);
                logger.Debug("Destination Folder: {0}", this.DestinationFolder);
                logger.Debug("Name: {0}", this.Name);
                logger.Debug("Process ID: {0}", this.ProcessId);
                logger.Debug("Include Workflow Data: {0}", this.IncludeWorkflowData);
                logger.Debug("Tag: {0}", this.Tag);
                logger.Debug("Keys: {0}", LogUtility.GetString(this.Keys));
                logger.Debug("Values: {0}", LogUtility.GetString(this.Values));
			}

			try
			{
				// The source site and web are resolved from HostName joined directly to
				// RelativeUrl, and the pair is disposed when the block ends.
				using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(HostName + RelativeUrl))
				{
					SPSite siteObject = theSiteWebPair.Site;
					SPWeb webObject = theSiteWebPair.Web;
					// The form is looked up by source site ID, web ID and ReferenceId. A null form
					// or view leaves myReturn null, which later becomes the "not copied" message.
					FormInterface.IForm myForm = FormInterface.FormUtility.GetForm(siteObject.ID.ToString(), webObject.ID.ToString(), ReferenceId);
					if(myForm != null)
					{
						logger.Info("Got the form.  About to get the view collection.");
						FormInterface.FormViewCollection theFormViewCollection = myForm.GetViewCollection();
						FormInterface.FormView theFormView = theFormViewCollection.GetView(ViewName, true);
						if(theFormView != null)
						{
							logger.Info("Got the form view.  About to create the MHT file.");
							IFormPackager myFormPackager = FormPackagerFactory.GetInstance().GetFormPackager("mhtml");

							string mainworkflowSqlXslt = null;
							string processControlXsl = null;
							// Despite its name, processControlXsl holds the workflow XML returned
							// by GetXml in form shape, while mainworkflowSqlXslt holds the path of
							// the stylesheet. Both stay null when IncludeWorkflowData is false.
							if (this.includeWorkflowData)
							{
								using (ContextWrapper localContextWrapper = SVUtility.GetContextWrapper(theConfig.ConfigurationContext))
								{
									WFContext myWFContext = localContextWrapper.GetContext();
									IWorkflowXmlDataSource wfds = (IWorkflowXmlDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowXmlDataSource));
									processControlXsl = wfds.GetXml(myWFContext, this.ReferenceId, null, null,
										WorkflowXmlDataSourceReturnType.asForm,
										theConfig.ConfigurationContext.svDT
										);
								}

								// A stylesheet path is built only when workflow XML came back
								// non-empty. Otherwise the packager gets no stylesheet path.
								if (processControlXsl != null && processControlXsl.Length > 0)
								{
									IConfigurationFactory myConfigurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
									SVConfigurationContext myConfigurationContext = theConfig.ConfigurationContext;
									IConfiguration myConfiguration = myConfigurationFactory.GetConfiguration(myConfigurationContext);
									// Configuration values override the default directory and file
									// name. The file name is adjusted for the UI culture before it
									// is joined to the directory.
									string configDir = myConfiguration.GetValue("ZenteVexConfigDirectory", "\\Program Files\\ZenteVex\\config");
									mainworkflowSqlXslt = SVUtility.GetUICultureFilename(myConfiguration.GetValue("ProcessControlXsl", "ZenteVexProcessControl.xsl"));
									mainworkflowSqlXslt = SVUtility.MakePath(configDir, mainworkflowSqlXslt);
								}
							}

							// The packager writes the package to a temporary file at MainFile. The
							// si FileInfo captures that path so the disk branch can move the file
							// later.
							FormPackagerResults myResult = myFormPackager.CreatePackageFromXml(
								HostName + RelativeUrl, this.FormXml, this.AttachmentXml, processControlXsl, mainworkflowSqlXslt, this.ReferenceId,
								this.ViewName, true, true, true);
							string theFile = myResult.MainFile;
							FileInfo si = new FileInfo(theFile);
							// The library branch needs both a destination site and a library file
							// name. A missing DestinationFolder alone does not skip it.
							if (DestinationSite != null &&
								DestinationSite.Length > 0 &&
								Name != null &&
								Name.Length > 0)
							{
								logger.Info("BRANCH: About to get the packaged file contents.");
								// The bytes are read here, outside the elevated delegate and
								// before the disk branch can move the temporary file away.
								byte[] theContents = SVUtility.ReadFileBinary(theFile);
								logger.Info("Got the packaged file contents.");

                                SVCoreUtility.RunWithElevatedPrivileges(
                                delegate()
                                {
                                    logger.Info("About to open the destination site.");
                                    using (SiteWebPair myPair = SVCoreUtility.GetSiteWebPair(DestinationSite))
								    {
                                        SPSite mySite = myPair.Site;
									    SPWeb myWeb = myPair.Web;
                                        // AllowUnsafeUpdates is turned on so that the file and
                                        // item writes below are accepted on this site object.
                                        mySite.AllowUnsafeUpdates = true;
                                        myWeb.Lists.IncludeRootFolder = true;

									    SPFolder myFolder = null;
									    if (DestinationFolder != null && DestinationFolder.Length > 0)
									    {
										    logger.Info("BRANCH: Destination folder was specified.");

										    if (logger.IsDebugEnabled)
										    {
											    logger.Debug("Destination Folder: {0}", DestinationFolder);
										    }
											// A given DestinationFolder URL is resolved inside the
											// destination web, and any missing levels are created.
											// Without one, the folder at the DestinationSite URL
											// itself is used and nothing is created.
											myFolder = myWeb.GetFolder(DestinationFolder);

										    InternalEnsureFolderExists(myFolder);
									    }
									    else
									    {
										    logger.Info("BRANCH: Destination folder was NOT specified.");

										    if (logger.IsDebugEnabled)
										    {
											    logger.Debug("Destination Site: {0}", DestinationSite);
										    }
										    myFolder = myWeb.GetFolder(DestinationSite);
									    }

									    if (logger.IsDebugEnabled)
									    {
										    logger.Debug("SPFolder: {0}", myFolder);
									    }
                                        SPFileCollection myFileCollection = myFolder.Files;
									    logger.Info("About to add the new file.");
                                        // The final true overwrites a file of the same Name
                                        // already in the folder instead of failing.
                                        SPFile myFile = myFileCollection.Add(
											Name,
											theContents,
											true);
									    logger.Info("Added the new file.");

									    // Update runs only if at least one writable column was
									    // set. Read-only fields and columns that fail are skipped
									    // without aborting the copy.
									    bool mustUpdate = false;

												logger.Info("About to set the common column values.");
											// A null Keys throws here after the file has already
											// been added, and the exception reaches the outer
											// catch.
											for (int i = 0; i < this.Keys.Length; i++)
											{
												try
												{
													if (logger.IsDebugEnabled)
													{
														logger.Debug("About to set column value '" + Keys[i] + "' to the value '" + Values[i] + "'.");
														if (Values[i] != null)
														{
															logger.Debug("Value Type: {0}", Values[i].GetType().ToString());
														}
													}

                                                    // A column name that does not exist makes this
                                                    // lookup throw. The catch below logs it and moves on
                                                    // to the next key.
                                                    SPField fld = myFile.Item.Fields[Keys[i]];
                                                    if (!fld.ReadOnlyField)
													{
													    myFile.Item[Keys[i]] = Values[i];
													    mustUpdate = true;
												    }
												}
												catch (Exception fldEx)
												{
													logger.Warn("Exception thrown (continuing): {0}", fldEx.ToString());
												}
											}

									    if (mustUpdate)
									    {
										    myFile.Item.Update();
									    }
								    }
                                });

								// OK is set as soon as the library copy finishes. The disk branch
								// may set it again, but does not clear it.
								myReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
							}

							// The disk branch moves the package to FileName, replacing any file
							// already there and creating any missing directory.
							if (FileName != null &&
								FileName.Length > 0)
							{
								// if the file name was specified
								logger.Info("BRANCH: File name is not null.");
								if (logger.IsDebugEnabled)
								{
									logger.Debug("File name: {0}", FileName);
								}
								FileInfo fileInfoObject = null;

								try
								{
									logger.Info("About to create the FileInfo.");
									fileInfoObject = new FileInfo(FileName);
									logger.Info("Created the FileInfo.");
								}
								catch (Exception fiNameException)
								{
									logger.Info("Exception was thrown when trying to create FileInfo.  About to try replacing illegal characters.");

									// if an exception was thrown
									// the filename is probably invalid
									string[] theFileNameTokens = FileName.Split('\\');
									// Only the last path segment is cleaned. For example, a name
									// split into ["C:", "out", "a?b.mht"] has only "a?b.mht"
									// passed through ReplaceIllegalCharacters before the tokens
									// are joined again. If an earlier segment is invalid, the
									// second FileInfo throws into the outer catch.
									theFileNameTokens[theFileNameTokens.Length - 1] = SVUtility.ReplaceIllegalCharacters(theFileNameTokens[theFileNameTokens.Length - 1]);
									string theFileName = String.Join("\\", theFileNameTokens);

									logger.Info("About to create new FileInfo.");
									if (logger.IsDebugEnabled)
									{
										logger.Debug("New File name: {0}", theFileName);
									}
									fileInfoObject = new FileInfo(theFileName);
									logger.Info("Created new FileInfo.");
								}

								if (fileInfoObject.Exists)
								{
									// if the file exists
									logger.Info("BRANCH: File exists. About to delete file.");
									if (logger.IsDebugEnabled)
									{
										logger.Debug("File name: {0}", fileInfoObject.FullName);
									}
									// The existing file is deleted first because FileInfo.MoveTo
									// fails when its destination already exists.
									fileInfoObject.Delete();
									logger.Info("Deleted file.");
								}

								if (!fileInfoObject.Directory.Exists)
								{
									// if the directory doesn't exist
									logger.Info("BRANCH: Directory does not exist. About to create directory.");
									if (logger.IsDebugEnabled)
									{
										logger.Debug("Directory: {0}", fileInfoObject.DirectoryName);
									}
									Directory.CreateDirectory(fileInfoObject.DirectoryName);
									logger.Info("Created directory.");
								}

								logger.Info("About to move the file.");
								if (logger.IsDebugEnabled)
								{
									logger.Debug("Source file: {0}", si.FullName);
									logger.Debug("Destination file: {0}", fileInfoObject.FullName);
								}
								// Moving the file, rather than copying it, means the temporary
								// file no longer exists, so the cleanup below is skipped in this
								// case.
								si.MoveTo(fileInfoObject.FullName);
								logger.Info("Moved the file.");

								myReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
							}
							else if (myReturn == null)
							{
								myReturn = new ServiceExecutorReturn("Neither a destination site, folder, and name were specified nor a file name.  The form could not be copied.");
							}

							// This cleanup is reached only when nothing moved the temporary file,
							// such as after a library-only copy. It is skipped when an exception
							// jumps to the catch.
							if (System.IO.File.Exists(theFile))
							{
								// if we still have the temp file
								logger.Info("BRANCH: About to delete the temp file.");
								if (logger.IsDebugEnabled)
								{
									logger.Debug("Temp File name: {0}", theFile);
								}
								System.IO.File.Delete(theFile);
								logger.Info("Deleted the temp file.");
							}
						}
						else
						{
							logger.Info("BRANCH: The form view came back null from the form.");
						}
					}
					else
					{
						logger.Info("BRANCH: The form came back null from the form source.");
					}
				}
			}
			catch (Exception e)
			{
				logger.Error("Exception thrown: {0}", e.ToString());
				myReturn = new ServiceExecutorReturn(e);
			}

			// Here myReturn is still null only when the form or its view was not found.
			if (myReturn == null)
			{
				myReturn = new ServiceExecutorReturn("The form was not copied.  Check your arguments and check the log files.");
			}

			// Only a successful copy completes the workflow step. Failures return without touching
			// the assignment.
			if (myReturn.Type == ServiceExecutorReturnResult.OK)
			{
                Guid cGUID = Guid.Empty, wGUID = Guid.Empty, lGUID = Guid.Empty;
                long theWFProcessId = 0;
                long theWFAssignmentId = 0;
                bool fnd = false;
				using (ContextWrapper localContextWrapper = SVUtility.GetContextWrapper(theConfig.ConfigurationContext))
				{
                    WFContext myWFContext = localContextWrapper.GetContext();

                    // Out of the process's assignments, the first one whose internal tag equals
                    // Tag (a string value comparison) is chosen. Its IDs and three GUIDs are kept
                    // so a second context can be built below.
                    object[] myAssignments = WFAssignment.QueryByProcessId(myWFContext, this.ProcessId, true, theConfig.ConfigurationContext.svDT);

                    foreach (WFAssignment myAssignment in myAssignments)
                    {
                        if (myAssignment.getInternalTag() == this.Tag)
                        {
                            WFProcess myProcess = WFProcess.fetch(myWFContext, myAssignment.getProcessId(), theConfig.ConfigurationContext.svDT);
                            WFProcessDef myDef = WFProcessDef.fetch(myWFContext, myProcess.getDefinitionId(), theConfig.ConfigurationContext.svDT);

                            // save info
                            theWFProcessId = myProcess.getId();
                            theWFAssignmentId = myAssignment.getId();

                            ReferenceId referenceIdObject = new ReferenceId(myProcess.getReferenceId());

                            // These GUIDs come from the definition's context values and from the
                            // list GUID inside the process reference ID. They are passed to
                            // GetContextWrapper in the same order below.
                            cGUID = new Guid(myDef.getContext2());
                            wGUID = new Guid(myDef.getContext());
                            lGUID = new Guid(referenceIdObject.GetListGuid());

                            fnd = true;
                            break;
                        }
                    }
                }

				// If no assignment matches Tag, nothing is completed and the OK result is still
				// returned.
				if(fnd)
				{
                    using (ContextWrapper localContextWrapper = SVUtility.GetContextWrapper(cGUID, wGUID, lGUID))
					{
                        WFContext myWFContext = localContextWrapper.GetContext();
                        // The process is fetched again inside the new context, and the license
                        // hook and default implementations are attached before the assignment is
                        // completed in that same context.
                        WFProcess myWFProcess = WFProcess.fetch(myWFContext, theWFProcessId, theConfig.ConfigurationContext.svDT);

						logger.Info("About to set the license hook.");
						ILicenseHook myLicenseHook = (ILicenseHook)InstanceFactory.GetInstance().GetClassInstance(typeof(ILicenseHook));
						myWFProcess.setLicenseHook(myLicenseHook);
						logger.Info("Set the license hook.");
						SVUtility.AddDefaultContextImplementations(myWFContext);

						myWFProcess.CompleteAssignment(myWFContext, 0, theWFAssignmentId, true, "", "");
					}
				}
			}

			trace_logger.Exiting();
			return myReturn;
		}
	}
	#endregion
}
