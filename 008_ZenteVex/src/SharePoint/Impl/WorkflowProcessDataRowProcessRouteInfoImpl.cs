using System;
using System.Data;
using ZenteVex.Model;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// A pre-upload entry (a process route waiting for its file, DataSource.GetPreUploadEntries)
	/// shown as a process row of the admin page: its file, its web and its starter. It has no
	/// process yet, so the process columns are empty.
	/// </summary>
	public class WorkflowProcessDataRowProcessRouteInfoImpl : IWorkflowProcessDataRow
	{
		private ProcessRouteInfo info;
		private string[] file;

		public WorkflowProcessDataRowProcessRouteInfoImpl(ProcessRouteInfo theInfo)
		{
			info = theInfo;
			// A null FileUrl is parsed as empty, so the file columns can still be read.
			file = SVUtility.ParseDocumentLibraryFile(theInfo.FileUrl ?? "");
		}

		/// <summary>
		/// No data row stands behind an entry, so Row and every indexer lookup are null.
		/// </summary>
		public DataRow Row { get { return null; } }
		public object this[object theKey] { get { return null; } }
		/// <summary>
		/// An entry without a starter shows an empty originator instead of throwing.
		/// </summary>
		public string Originator { get { return info.StartActorInfo == null ? "" : info.StartActorInfo.UserLoginName; } }
		/// <summary>
		/// Context holds the web GUID and Context2 the site GUID.
		/// </summary>
		public string Context { get { return info.WebGuid; } }
		public string Context2 { get { return info.SiteGuid; } }
		public string ContextPath { get { return info.ContextPath; } }
		public string SiteUrl { get { return SVUtility.GetHostName(info.FullUrl); } }
		public string FullUrl { get { return info.FullUrl; } }
		public string DisplayFormUrl { get { return info.FullUrl; } }
		public string ListName { get { return file[0]; } }
		public string DirectoryName { get { return file[3]; } }
		public string FilePath { get { return file[1]; } }
		public string FileName { get { return file[2]; } }
		public string FileUrl { get { return info.FileUrl; } }
		public string LongItemName { get { return info.FileUrl; } }
		public string ShortItemName { get { return file[2]; } }
		/// <summary>
		/// The entry's Id fills the process id column, though no process exists yet.
		/// </summary>
		public string ProcessId { get { return info.Id.ToString(); } }
		public string ProcessName { get { return ""; } }
		public string ProcessDefinitionName { get { return ""; } }
		public string ProcessStatus { get { return ""; } }
		public string ProcessStatusCode { get { return ""; } }
		public string ReferenceId { get { return ""; } }
		public string ReferenceId2 { get { return ""; } }
		public string MiscInfo { get { return ""; } }
		/// <summary>
		/// MinValue stands for no date in all three date columns.
		/// </summary>
		public DateTime CreationDate { get { return DateTime.MinValue; } }
		public DateTime DueDate { get { return DateTime.MinValue; } }
		public DateTime CompletionDate { get { return DateTime.MinValue; } }
		public int Version { get { return 0; } }
		public int ProcessType { get { return 0; } }
		public string ProcessTypeString { get { return ""; } }
		public string EstimatedDuration { get { return ""; } }
		public bool IsValidItem { get { return true; } }
		public bool IsForced { get { return false; } }
		public string Note { get { return info.Comments; } }
	}
}
