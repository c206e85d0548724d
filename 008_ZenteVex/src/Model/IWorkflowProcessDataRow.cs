/*
 * Read-only view of one workflow process row, combining IDataRowContainer and IKeyedCollection
 * with typed getters. The properties cover the originator, where the item lives (site, list,
 * directory, file and several URLs), the process's id, name, definition, status and type, two
 * reference ids, creation, due and completion dates, version, validity, forcing and a note. No
 * setters are declared, so callers can only read through this interface.
 */
using System;

namespace ZenteVex.Model
{
	public interface IWorkflowProcessDataRow : IDataRowContainer, IKeyedCollection
	{
		string Originator
		{
			get;
		}
		string Context
		{
			get;
		}
		string Context2
		{
			get;
		}
		string ContextPath
		{
			get;
		}
		string SiteUrl
		{
			get;
		}
		string FullUrl
		{
			get;
		}
		string DisplayFormUrl
		{
			get;
		}
		string ListName
		{
			get;
		}
		string DirectoryName
		{
			get;
		}
		string FilePath 
		{
			get;
		}
		string FileName  
		{
			get;
		}
		string FileUrl
		{
			get;
		}
		string LongItemName
		{
			get;
		}
		string ShortItemName
		{
			get;
		}
		string ProcessId
		{
			get;
		}
		string ProcessName
		{
			get;
		}
		string ProcessDefinitionName
		{
			get;
		}
		string ProcessStatus
		{
			get;
		}
		string ProcessStatusCode
		{
			get;
		}
		string ReferenceId
		{
			get;
		}

		string ReferenceId2
		{
			get;
		}
		string MiscInfo
		{
			get;
		}

		DateTime CreationDate
		{
			get;
		}
		DateTime DueDate
		{
			get;
		}
		DateTime CompletionDate
		{
			get;
		}
		int Version
		{
			get;
		}
		int ProcessType
		{
			get;
		}
		string ProcessTypeString
		{
			get;
		}

		string EstimatedDuration
		{
			get;
		}

		bool IsValidItem
		{
			get;
		}

		bool IsForced {get;}
		string Note {get;}

	}
}
