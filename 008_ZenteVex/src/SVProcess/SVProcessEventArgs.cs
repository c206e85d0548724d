using System;
using System.ComponentModel;

namespace ZenteVex.SVProcess
{
    // The event arguments of the asynchronous calls whose delegates stand in this folder.

    public partial class getApprovedProcessDataCompletedEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// The constructors are internal, so only this assembly creates these arguments. The base
        /// class keeps the error, the cancelled flag and the caller's state. A handler should check
        /// Error and Cancelled before it uses the outcome. Every class below follows the same
        /// pattern.
        /// </summary>
        internal getApprovedProcessDataCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class getAssignmentsDataSetCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal getAssignmentsDataSetCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class getAssignmentsXmlCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal getAssignmentsXmlCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class getCompletedProcessDataCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal getCompletedProcessDataCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class getProcessDataCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal getProcessDataCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class getRejectedProcessDataCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal getRejectedProcessDataCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class getRunningProcessDataCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal getRunningProcessDataCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class getSharePointItemCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal getSharePointItemCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class startFormProcessCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal startFormProcessCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class startProcessCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal startProcessCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
}
