/*
 * Carries one workflow action's context: the process and assignment IDs, the raw argument string,
 * and two DataTables holding history and process data.
 */
using System.Data;
    
namespace ZenteVex.Plugin
{
    /// <summary>
    /// Facilitatete the plug-ins specific behaviors
    /// </summary>
    public class WFAction
    {
        private long _wfProcessID;
        private long _wfAssignmentID;
        private string _arguments;
        private DataTable _history;
        private DataTable _process;

        /// <summary>
        /// Leaves every field at its default; History and Process have no setters, so they stay
        /// null on an object built this way.
        /// </summary>
        public WFAction()
        : base()
        {
        }

        /// <summary>
        /// Stores the given tables by reference, so History and Process return the same DataTable
        /// instances the caller passed in.
        /// </summary>
        public WFAction(long procId, long assignmentId, string args, DataTable hist, DataTable proc)
        {
            _wfProcessID = procId;
            _wfAssignmentID = assignmentId;
            _arguments = args;
            _history = hist;
            _process = proc;
        }

        public long ProcessID
        {
            get
            {
                return _wfProcessID;
            }
            set
            {
                _wfProcessID = value;
            }
        }

        public long AssignmentID
        {
            get
            {
                return _wfAssignmentID;
            }
            set
            {
                _wfAssignmentID = value;
            }
        }

        public string Arguments
        {
            get
            {
                return _arguments;
            }
            set
            {
                _arguments = value;
            }
        }
        
        public DataTable History
        {
            get
            {
                return _history;
            }
        }

        public DataTable Process
        {
            get
            {
                return _process;
            }
        }
    }
}
