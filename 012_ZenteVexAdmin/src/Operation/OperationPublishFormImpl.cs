/*
 * Publishes a form file through the workflow web service at the given address. Credentials are
 * explicit only when user, password and domain are all non-empty; otherwise the process's default
 * credentials are used. When a replacement file exists, the form is first unpacked into a new
 * working folder. Its .xsl and .xsf files then have their strings replaced, and every file is
 * repacked under the form's file name. That copy is published instead of the original, and the
 * folder is deleted afterwards. Any exception is printed and not rethrown.
 */
namespace ZenteVex.Admin.Operation
{
	using System;
    using System.IO;
    using System.Resources;
    using System.Collections;
	using System.Net;
	using System.Security.Principal;
	using Microsoft.SharePoint;
	using System.Xml.XPath;
	using System.Diagnostics;

	/// <summary>
	/// Summary description for OperationPublishFormImpl.
	/// </summary>
	public class OperationPublishFormImpl :OperationPublishCommon , IOperation
	{

		private String url;
		private String form;
		private String user = null;
		private String password = null;
		private String domain = null;
		private String replacementFile;
		private String worlflowServer;
		private String[] formMapKeys;
		private String[] formMapValues;
		private bool async;


		public OperationPublishFormImpl(String theUrl, String theForm, String theUser, String thePassword, String theDomain, String[] theFormMapKeys, String[] theFormMapValues, bool theAsync, String theReplacementFile)
		{
			url = theUrl;
			form = theForm;
			user = theUser;
			password = thePassword;
			domain = theDomain;
			formMapKeys = theFormMapKeys;
			formMapValues = theFormMapValues;
			async = theAsync;
			replacementFile = theReplacementFile;
		}

		public void SetWorlflowServer(string wfServer)
		{
			this.worlflowServer = wfServer;
		}

		public void Execute()
		{
			try
			{
				ICredentials credentials = null;
				ZenteVex.WFServices.WFServices ws = new ZenteVex.WFServices.WFServices();

				if (user != null && user.Length > 0 && password != null && password.Length > 0 && domain != null && domain.Length > 0)
				{
					credentials = new NetworkCredential(user, password, domain);
					ws.UseDefaultCredentials=false;
				}
				else
				{
					credentials = CredentialCache.DefaultCredentials;
					ws.UseDefaultCredentials=true;
				}

				ws.Credentials = credentials;
				ws.Url = ServicesUrl(url);

				System.IO.FileInfo fileInfoForm = new System.IO.FileInfo(form);

				String workingPath = null;
				if (replacementFile != null && replacementFile.Length>0 && System.IO.File.Exists(replacementFile))
				{
					Hashtable replacementValues = GetReplacementValues(replacementFile);
					// The folder is named by a new GUID and is relative to the current directory.
					workingPath  = System.Guid.NewGuid().ToString();
					DirectoryInfo diResults = new DirectoryInfo(workingPath);
					if (!diResults.Exists)
					{
						System.IO.Directory.CreateDirectory(workingPath);
					}
					// For extrac32, /l gives the destination folder, /e extracts all files and /y
					// overwrites without asking.
					String args = string.Format("/y /e /l  \"{0}\" \"{1}\"",workingPath,form);
					Process proc = new Process();
					proc.StartInfo.UseShellExecute = false;
					proc.StartInfo.RedirectStandardOutput = true;
					proc.StartInfo.FileName="extrac32";
					proc.StartInfo.Arguments = args;
					proc.StartInfo.CreateNoWindow = true;
					proc.Start();
					// Standard output is drained before waiting, so a full output pipe cannot
					// stall the child while this process waits for it to exit.
					proc.StandardOutput.ReadToEnd();
					proc.WaitForExit();

					System.IO.DirectoryInfo diWorking = new System.IO.DirectoryInfo(workingPath);
					// Only top-level files are listed. The name tests below are case-sensitive, so
					// a .XSL file is not rewritten.
					System.IO.FileInfo[] listOfFiles = diWorking.GetFiles();
					for (int n2 = 0;n2 < listOfFiles.Length;n2++)
					{
						if (listOfFiles[n2].Name.EndsWith(".xsl") || listOfFiles[n2].Name.EndsWith(".xsf"))
						{
							string contents = ZenteVex.SharePoint.Impl.SVUtility.ReadFile(listOfFiles[n2].FullName);
							contents = ReplaceStrings(contents,replacementValues);
							ZenteVex.SharePoint.Impl.SVUtility.WriteFile(listOfFiles[n2].FullName,contents);
						}
					}
						
					
					CabLib.Compress c = new CabLib.Compress();
					System.Collections.ArrayList files = new System.Collections.ArrayList();
					// Every extracted file, changed or not, goes into the new package under its
					// plain name.
					for (int n1 = 0; n1 < listOfFiles.Length;n1++)
					{
					    files.Add(new String[]{listOfFiles[n1].FullName, listOfFiles[n1].Name});
					}

					c.CompressFileList(files, Path.Combine(workingPath, fileInfoForm.Name), true, true, 0);

					// From here on the repacked copy, not the original form, is read and
					// published.
					fileInfoForm = new System.IO.FileInfo(Path.Combine(workingPath, fileInfoForm.Name));

				}
				  
				byte[] formBytes = new byte[fileInfoForm.Length];

				using (FileStream fs = fileInfoForm.OpenRead())
				{
					int offset = 0;
					int remaining = formBytes.Length;
					// Read may return fewer bytes than requested, so the loop advances the offset
					// until the whole length is filled.
					while (remaining > 0)
					{
						int read = fs.Read(formBytes, offset, remaining);
						offset += read;
						remaining -= read;
					}
				}

				ws.publishForm("", fileInfoForm.Name, formBytes, false, formMapKeys, formMapValues, async);

				// This is reached only when publishing returns normally; an exception skips it and
				// goes to the catch below.
				if (workingPath != null && workingPath.Length > 0)
				{
					System.IO.Directory.Delete(workingPath, true);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
			}
		}
	}
}
