using System;
using System.Data;
using ZenteVex.Model;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// A process row of the admin page's exceptions view that is shown as another row shows it;
	/// the subclass's type tells the page which kind of exception it is.
	/// </summary>
	public abstract class WorkflowProcessDataRowExceptionImpl : IWorkflowProcessDataRow
	{
		/// <summary>
		/// Every member reads through to this row, so the exceptions view shows the same values as
		/// a plain row.
		/// </summary>
		private IWorkflowProcessDataRow row;

		/// <summary>
		/// theRow is not checked; a null row makes every member throw on its first read.
		/// </summary>
		protected WorkflowProcessDataRowExceptionImpl(IWorkflowProcessDataRow theRow)
		{
			row = theRow;
		}

		/// <summary>
		/// Row and the indexer pass through as well, so page code that reads columns directly sees
		/// no difference.
		/// </summary>
		public DataRow Row { get { return row.Row; } }
		public object this[object theKey] { get { return row[theKey]; } }
		public string Originator { get { return row.Originator; } }
		public string Context { get { return row.Context; } }
		public string Context2 { get { return row.Context2; } }
		public string ContextPath { get { return row.ContextPath; } }
		public string SiteUrl { get { return row.SiteUrl; } }
		public string FullUrl { get { return row.FullUrl; } }
		public string DisplayFormUrl { get { return row.DisplayFormUrl; } }
		public string ListName { get { return row.ListName; } }
		public string DirectoryName { get { return row.DirectoryName; } }
		public string FilePath { get { return row.FilePath; } }
		public string FileName { get { return row.FileName; } }
		public string FileUrl { get { return row.FileUrl; } }
		public string LongItemName { get { return row.LongItemName; } }
		public string ShortItemName { get { return row.ShortItemName; } }
		public string ProcessId { get { return row.ProcessId; } }
		public string ProcessName { get { return row.ProcessName; } }
		public string ProcessDefinitionName { get { return row.ProcessDefinitionName; } }
		public string ProcessStatus { get { return row.ProcessStatus; } }
		public string ProcessStatusCode { get { return row.ProcessStatusCode; } }
		public string ReferenceId { get { return row.ReferenceId; } }
		public string ReferenceId2 { get { return row.ReferenceId2; } }
		public string MiscInfo { get { return row.MiscInfo; } }
		public DateTime CreationDate { get { return row.CreationDate; } }
		public DateTime DueDate { get { return row.DueDate; } }
		public DateTime CompletionDate { get { return row.CompletionDate; } }
		public int Version { get { return row.Version; } }
		public int ProcessType { get { return row.ProcessType; } }
		public string ProcessTypeString { get { return row.ProcessTypeString; } }
		public string EstimatedDuration { get { return row.EstimatedDuration; } }
		public bool IsValidItem { get { return row.IsValidItem; } }
		public bool IsForced { get { return row.IsForced; } }
		public string Note { get { return row.Note; } }
	}
}
