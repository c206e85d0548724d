/*
 * Gives do-nothing defaults for a workflow process row, its data-row container and
 * keyed-collection contracts. Every getter returns an empty string, DateTime.MinValue, 0, false or
 * null, and every setter discards its value. A subclass overrides only the virtual members it can
 * back with real data. The rest keep these defaults. EstimatedDuration, IsForced and Note are not
 * virtual, so a subclass can only hide them with new; code holding a base-class reference still
 * sees the defaults.
 */
using System;
using System.Data;

using ZenteVex.SVCore;

namespace ZenteVex.Model
{
    public class WorkflowProcessDataRowSupport : IWorkflowProcessDataRow, IDataRowContainer, IKeyedCollection
    {
        /// <summary>
        /// Holds no state, so every instance behaves the same until a subclass adds fields.
        /// </summary>
        public WorkflowProcessDataRowSupport()
        {
        }

        #region IWorkflowProcessDataRow Members

        /// <summary>
        /// The setter is empty, so setting Originator to "x" and reading it back still returns "".
        /// </summary>
        public virtual string Originator
        {
            get
            {
                return "";
            }

            set
            {
            }
        }

        /// <summary>
        /// Like every string member here, it gives "" rather than null, so callers can use the
        /// result without a null check.
        /// </summary>
        public virtual string Context
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        public virtual string Context2
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        public virtual string ContextPath
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        public virtual string SiteUrl
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        /// <summary>
        /// FullUrl, SiteUrl, FileUrl and DisplayFormUrl are independent; overriding one does not
        /// derive the others from it.
        /// </summary>
        public virtual string FullUrl
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        public virtual string DisplayFormUrl
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        public virtual string ListName
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        public virtual string DirectoryName
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        /// <summary>
        /// FilePath, FileName and DirectoryName are separate defaults; nothing here joins or splits
        /// them.
        /// </summary>
        public virtual string FilePath
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        public virtual string FileName
        {
            get
            {
                return "";
            }
            set
            {
            }
        }
        public virtual string FileUrl
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        public virtual string LongItemName
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        public virtual string ShortItemName
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        /// <summary>
        /// Process ids are exposed as strings, so the default is "" rather than a number.
        /// </summary>
        public virtual string ProcessId
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        public virtual string ProcessName
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        public virtual string ProcessDefinitionName
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        public virtual string ProcessStatus
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        /// <summary>
        /// ProcessStatusCode and ProcessStatus are not linked; a subclass must override both to
        /// keep them consistent.
        /// </summary>
        public virtual string ProcessStatusCode
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        public virtual string ReferenceId
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        public virtual string ReferenceId2
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        public virtual string MiscInfo
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        /// <summary>
        /// DateTime is a value type, so "no date" is given as DateTime.MinValue instead of null;
        /// the same holds for DueDate and CompletionDate.
        /// </summary>
        public virtual DateTime CreationDate
        {
            get
            {
                return DateTime.MinValue;
            }
            set
            {
            }
        }

        public virtual DateTime DueDate
        {
            get
            {
                return DateTime.MinValue;
            }
            set
            {
            }
        }

        public virtual DateTime CompletionDate
        {
            get
            {
                return DateTime.MinValue;
            }
            set
            {
            }
        }

        /// <summary>
        /// Version defaults to 0 and ignores assignment.
        /// </summary>
        public virtual int Version
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        /// <summary>
        /// ProcessType and ProcessTypeString are independent defaults (0 and ""); overriding one
        /// does not update the other.
        /// </summary>
        public virtual int ProcessType
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        public virtual string ProcessTypeString
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        /// <summary>
        /// Not virtual: a subclass cannot override it, and a value assigned through a base-class
        /// reference is always discarded.
        /// </summary>
        public string EstimatedDuration
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        /// <summary>
        /// Not virtual, so through the base class IsForced always reads false.
        /// </summary>
        public bool IsForced
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        public string Note
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        /// <summary>
        /// Defaults to false, so a bare instance reports itself as not a valid item.
        /// </summary>
        public virtual bool IsValidItem
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        #endregion

        #region IDataRowContainer Members

        /// <summary>
        /// No lookup happens: any key, including null, gives null.
        /// </summary>
        public virtual object this[object theKey]
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// No DataRow backs this class, so Row is null until a subclass supplies one.
        /// </summary>
        public virtual DataRow Row
        {
            get
            {
                return null;
            }
        }

        #endregion
    }
}
