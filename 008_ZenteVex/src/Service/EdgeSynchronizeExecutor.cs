/*
 * Copies a SharePoint file to a remote Edge server. Execute opens the site at Url and finds the
 * file named by ReferenceId. Given credentials for Server, it first asks the server to copy the
 * file by reference, version and Base64 MD5 hash. Only if that is refused does it pack the bytes
 * into a cab in a temporary directory and upload them with AddFile. If no file is found, Execute
 * returns null. compressLock is static, so only one cab is built at a time in the process.
 */
using System;
using Microsoft.SharePoint;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.EdgeSupport;
using System.Reflection;
using System.Net;
using ZenteVex.Edge;
using System.Security.Cryptography;
using System.IO;

namespace ZenteVex.Service
{
    [Serializable()]
    public class EdgeSynchronizeExecutor : ExecutorCommon, IServiceExecutor
    {
        private static object compressLock = new object();
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
	    private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
	    private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
	
		public EdgeSynchronizeExecutor()
		{
		}
		
		/// <summary>
		/// Sets the same fields that back the Url, ReferenceId and Server properties.
		/// </summary>
		public EdgeSynchronizeExecutor(String theUrl, String theReferenceId, String theServer)
		{
			url = theUrl;
			referenceId = theReferenceId;
			server = theServer;
		}
		
		public override string ToString ()
		{
			return base.ToString () + ", URL: " + Url + ", Reference Id: " + ReferenceId + ", Server: " + Server;
		}

		#region Field Encapsulators = Url
		private String url = null;
		public String Url {
			get { return url; }
			set { url = value; }
		}
		#endregion

		#region Field Encapsulators = ReferenceId
		private String referenceId = null;
		public String ReferenceId {
			get { return referenceId; }
			set { referenceId = value; }
		}
		#endregion

		#region Field Encapsulators = Server
		private String server = null;
		public String Server {
			get { return server; }
			set { server = value; }
		}
		#endregion

		/// <summary>
		/// Missing credentials for Server, a refused upload, or any exception, reschedules the job one
		/// minute later.
		/// </summary>
		public virtual ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
		{
			ServiceExecutorReturn theReturn = null;
			
			try
			{
				using (SiteWebPair thePair = SVCoreUtility.GetSiteWebPair(Url))
				{
					SPSite theSite = thePair.Site;
					SPWeb theWeb = thePair.Web;
					SPFile theFile = SVUtility.GetFile(ReferenceId, theWeb);
					if (theFile != null && theFile.Exists)
					{
						// The version is read once and sent with both the copy request and the
						// upload.
						Int32 theVersion = theFile.UIVersion;
						
						EdgeService theService = new EdgeService();

						IEdgeConfiguration theEdgeConfiguration = (IEdgeConfiguration)InstanceFactory.GetInstance().GetClassInstance(typeof(IEdgeConfiguration));
						// Elements 0, 1 and 2 become user name, password and domain of the
						// NetworkCredential, so a non-null array needs at least three entries.
						String[] theCredentials = theEdgeConfiguration.GetCredentials(Server);
						if (theCredentials != null)
						{
							theService.Credentials = new NetworkCredential(theCredentials[0], theCredentials[1], theCredentials[2]);
							// The service path is appended directly to Server.
							theService.Url = Server + "/Server/EdgeService.asmx";
							
							MD5 theMD5 = new MD5CryptoServiceProvider();
							Byte[] theData = theFile.OpenBinary();
							// The 16-byte MD5 digest becomes a 24-character Base64 string, which
							// identifies the content in both calls.
							Byte[] theHash = theMD5.ComputeHash(theData);
							String theConvert = Convert.ToBase64String(theHash);

							Byte[] theDataCopy = theData;
							// CopyFile sends no file bytes; a true result skips the cab and the
							// upload.
							Boolean theResult = theService.CopyFile(ReferenceId, theVersion, theConvert);
							if (!theResult)
							{
								lock(compressLock)
								{
									// Fresh GUIDs name the directory, the raw file inside it and
									// the cab, so temporary names do not collide between runs.
									String theTempDirectory = Path.GetTempPath() + Guid.NewGuid().ToString();
									String theTempURL = theTempDirectory + "\\" + Guid.NewGuid().ToString();
									Directory.CreateDirectory(theTempDirectory);
									SVUtility.WriteFileBinary(theTempURL, theDataCopy);

									String theTempFileName = Guid.NewGuid().ToString() + ".cab";
									SVUtility.MakeCab(theTempDirectory, theTempFileName);

									// The cab is read back from a CAB subfolder of the temporary
									// directory, and only then is the whole directory deleted.
									theDataCopy = SVUtility.ReadFileBinary(theTempDirectory + "\\CAB\\" + theTempFileName);
									Directory.Delete(theTempDirectory, true);
								}
								// AddFile receives the file's full URL, built from the web URL and
								// the file's relative URL, along with the same reference, version
								// and hash as CopyFile and the cab bytes.
								theResult = theService.AddFile(theWeb.Url + "/" + theFile.Url, ReferenceId, theVersion, theConvert, theDataCopy, true);
							}
							
							// An upload the server refuses is tried again one minute later.
							theReturn = theResult ? new ServiceExecutorReturn(ServiceExecutorReturnResult.OK) : new ServiceExecutorReturn(DateTime.Now.AddMinutes(1));
						}
						else
						{
							// With no credentials for Server, the server is never contacted and
							// the job simply retries.
							theReturn = new ServiceExecutorReturn(DateTime.Now.AddMinutes(1));
						}
					}
				}
			}
			catch(Exception ex)
			{
				logger.Error("Exception thrown: {0}", ex.ToString());
				logger.Error("Rescheduling Edge synchronization to server '" + Server + "' in one minute.");
				theReturn = new ServiceExecutorReturn(DateTime.Now.AddMinutes(1));
			}
			
			return theReturn;
			
		}
	}
}
