/*
 * Copies SharePoint documents from a source (a single file or a folder) into a destination (a file
 * or a folder), then completes the workflow assignment identified by ProcessId and Tag. Execute
 * builds a source and a destination object from the path properties. It walks the source's
 * enumerator, handing each ICloneableFile to the destination's PutFile, and finishes with
 * CompleteAssignment. All of that runs in a delegate passed to RunWithElevatedPrivileges. The
 * site/web pairs opened for the source and destination are held in outer locals, so they are
 * disposed only after the elevated call returns.
 */
using ZenteVex.WorkFlow;
using System;
using System.Resources;

namespace ZenteVex.Service
{
	public class CloneFilesExecutor : ExecutorCommon, IServiceExecutor
	{
		private static ZenteVex.SVCore.SVLogger logger =
            ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static ZenteVex.SVCore.SVLogger trace_logger =
            ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static ZenteVex.SVCore.SVLogger timer_logger =
            ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", System.Reflection.Assembly.GetExecutingAssembly());
		private string sourceFile;
		private string sourceFolder;
		private string sourceDirectory;
		private string destinationFile;
		private string destinationFolder;
		private string destinationDirectory;
		/// <summary>
		/// Appends the six path settings to the base description; string.Concat treats null
		/// elements as empty text, so an unset path shows as nothing after its label.
		/// </summary>
		public override string ToString()
		{
			return string.Concat(new string[]
			{

				base.ToString(),
				", Source File: ",
				sourceFile,
				", Source Folder: ",
				sourceFolder,
				", Source Directory: ",
				sourceDirectory,
				", Destination File: ",
				destinationFile,
				", Destination Folder: ",
				destinationFolder,
				", Destination Directory: ",
				destinationDirectory
			});
		}
		public string DestinationDirectory
		{
			get
			{
				return this.destinationDirectory;
			}
			set
			{
				this.destinationDirectory = value;
			}
		}
		public string DestinationFile
		{
			get
			{
				return this.destinationFile;
			}
			set
			{
				this.destinationFile = value;
			}
		}
		public string DestinationFolder
		{
			get
			{
				return this.destinationFolder;
			}
			set
			{
				this.destinationFolder = value;
			}
		}
		public string SourceDirectory
		{
			get
			{
				return this.sourceDirectory;
			}
			set
			{
				this.sourceDirectory = value;
			}
		}
		public string SourceFile
		{
			get
			{
				return this.sourceFile;
			}
			set
			{
				this.sourceFile = value;
			}
		}
		public string SourceFolder
		{
			get
			{
				return this.sourceFolder;
			}
			set
			{
				this.sourceFolder = value;
			}
		}
		/// <summary>
		/// Returns OK once the copy loop and assignment completion both finish, or a return
		/// wrapping any exception that reaches the catch below. HostName, RelativeUrl, ListId,
		/// ItemId, ProcessId and Tag are not declared here and come from ExecutorCommon.
		/// </summary>
		public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
		{
            Microsoft.SharePoint.SPSecurity.CodeToRunElevated elevatedCode = null;

            trace_logger.Entering();
            // Guarded so the six concatenated debug strings are only built when debug logging is
            // enabled.
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site Url: " + RelativeUrl);
                logger.Debug("Host: " + HostName);
                logger.Debug("Web Guid: " + WebId);
                logger.Debug("List Name: " + ListName);
                logger.Debug("List Guid: " + ListId);
                logger.Debug("Item Id: " + ItemId);
            }

			ServiceExecutorReturn theReturn = null;
            // Declared outside the delegate so the finally block can dispose them after the
            // elevated run; the delegate assigns them when it opens the source or destination web.
            ZenteVex.SVCore.SiteWebPair theSourcePair = null;
            ZenteVex.SVCore.SiteWebPair theDestinationPair = null;
			try
            {

                if (elevatedCode == null)
                {

                    // The delegate reads the instance path fields and writes theReturn and the two
                    // pairs through the closure.
                    elevatedCode = delegate()
                    {
                        // This pair, opened from HostName plus RelativeUrl, is disposed by the
                        // using when the delegate body ends.
                        using (ZenteVex.SVCore.SiteWebPair webInfo = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair(HostName + RelativeUrl))
                        {
                            Microsoft.SharePoint.SPWeb srcWeb = webInfo.Web;

                            ICloneFilesSource theSource = null;
                            ICloneFilesDestination theDestination = null;

                            // Source precedence is file, then folder, then directory: with both
                            // SourceFile and SourceFolder set, only the file branch runs and the
                            // folder is ignored.
                            if (sourceFile != null && sourceFile.Length > 0)
                            {
                                logger.Info("BRANCH: Source file was specified.");

                                // The pair is opened from the file's own URL, so the source may
                                // sit on a different site from the workflow item; GetFile on that
                                // web yields the SPFile the source wraps.
                                theSourcePair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair(sourceFile);
                                Microsoft.SharePoint.SPFile srcFile = theSourcePair.Web.GetFile(sourceFile);
                                theSource = new CloneFilesSourceSharePointFileImpl(srcFile);
                            }
                            else if (sourceFolder != null && sourceFolder.Length > 0)
                            {
                                logger.Info("BRANCH: Source folder was specified.");

                                theSourcePair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair(sourceFolder);
                                theSource = new CloneFilesSourceSharePointFolderImpl(theSourcePair.Web, sourceFolder);
                            }
                            else if (sourceDirectory != null && sourceDirectory.Length > 0)
                            {
                                logger.Info("BRANCH: Source directory was specified.");
                            }
                            else
                            {
                                logger.Info("BRANCH: No source was specified.");
                            }

                            // Destination precedence mirrors the source: file, then folder, then
                            // directory, with the first non-empty value deciding the branch.
                            if (destinationFile != null && destinationFile.Length > 0)
                            {
                                logger.Info("BRANCH: Destination file was specified.");
                                logger.Info("BRANCH: Destination folder was specified.");


                                theDestinationPair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair(destinationFile);
                                theDestination = new CloneFilesDestinationSharePointFileImpl(theDestinationPair.Web, destinationFile);
                            }
                            else if (destinationFolder != null && destinationFolder.Length > 0)
                            {
                                logger.Info("BRANCH: Destination folder was specified.");

                                theDestinationPair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair(destinationFolder);
                                theDestination = new CloneFilesDestinationSharePointFolderImpl(theDestinationPair.Web, destinationFolder);
                            }
                            else if (destinationDirectory != null && destinationDirectory.Length > 0)
                            {
                                logger.Info("BRANCH: Destination directory was specified.");
                            }

                            // Each enumerated item is cast to ICloneableFile. When PutFile returns
                            // false the loop ends early and the remaining items are not copied,
                            // but the code still goes on to complete the assignment.
                            System.Collections.IEnumerator items = theSource.GetEnumerator();
                            while (items.MoveNext())
                            {
                                ICloneableFile srcFile = (ICloneableFile)items.Current;
                                bool stopCopying = !theDestination.PutFile(srcFile);
                                if (stopCopying)
                                {
                                    break;
                                }
                            }

                            // Runs only after the copy loop, so an exception thrown while copying
                            // skips completing the assignment.
                            using (ZenteVex.SharePoint.Impl.ContextWrapper theWrapper = ZenteVex.SharePoint.Impl.SVUtility.GetContextWrapper(HostName + RelativeUrl))
                            {
                                ZenteVex.WorkFlow.WFContext context = theWrapper.GetContext();
                                ZenteVex.WorkFlow.WFProcess theProcess = ZenteVex.WorkFlow.WFProcess.fetch(context, ProcessId, theConfig.ConfigurationContext.svDT);
                                CompleteAssignment(context, ProcessId, Tag);
                            }
                            // OK is set only when every step in the delegate finished without
                            // throwing.
                            theReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
                        }
                    };
                }

                ZenteVex.SVCore.SVCoreUtility.RunWithElevatedPrivileges(elevatedCode);

            }
			catch (System.Exception e)
			{
                // The exception is logged in full and turned into the return value rather than
                // rethrown.
                logger.Error("Exception thrown: {0}", e.ToString());
				theReturn = new ServiceExecutorReturn(e);
			}
            finally
            {
                // Disposed here rather than inside the delegate, so the SPFile and SPWeb objects
                // held by the source and destination stay open for the whole copy loop. Either
                // pair may be null if its branch never ran.
                if (theSourcePair != null)
                {
                    theSourcePair.Dispose();
                }
                if (theDestinationPair != null)
                {
                    theDestinationPair.Dispose();
                }
            }

            trace_logger.Exiting();
            return theReturn;
		}
	}
}
