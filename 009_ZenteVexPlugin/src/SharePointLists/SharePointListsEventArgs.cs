using System;
using System.ComponentModel;

namespace ZenteVex.Plugin.SharePointLists
{
    // The event arguments of the asynchronous calls named in SharePointListsDelegates.cs.

    public partial class AddAttachmentCompletedEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// These constructors are internal, so only this assembly raises these events. They carry
        /// no result value: a handler reads only Error, Cancelled and UserState from
        /// AsyncCompletedEventArgs.
        /// </summary>
        internal AddAttachmentCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class AddDiscussionBoardItemCompletedEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// Like every class in this file, this passes the exception, cancelled flag and caller's
        /// state straight to the base, unchanged.
        /// </summary>
        internal AddDiscussionBoardItemCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class AddListCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal AddListCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class AddListFromFeatureCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal AddListFromFeatureCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class AddWikiPageCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal AddWikiPageCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class ApplyContentTypeToListCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal ApplyContentTypeToListCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class CheckInFileCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal CheckInFileCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class CheckOutFileCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal CheckOutFileCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class CreateContentTypeCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal CreateContentTypeCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class DeleteContentTypeCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal DeleteContentTypeCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class DeleteContentTypeXmlDocumentCompletedEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// A handler should check Error and Cancelled before treating the call as done.
        /// </summary>
        internal DeleteContentTypeXmlDocumentCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
}
