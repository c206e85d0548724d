using System;
using System.ComponentModel;

namespace ZenteVex.SharePointLists
{
    // The event arguments of the asynchronous calls whose delegates stand in this folder.

    public partial class AddAttachmentCompletedEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// This declaration adds only an internal constructor, so these arguments can be created
        /// only inside this assembly. A handler reads Error, Cancelled and UserState from
        /// AsyncCompletedEventArgs.
        /// </summary>
        internal AddAttachmentCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class AddListCompletedEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// A non-null Error means the call failed, and Cancelled means it was stopped. Check both
        /// before using the outcome. UserState is the token handed in when the call began, and it
        /// tells overlapping calls apart.
        /// </summary>
        internal AddListCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class GetAttachmentCollectionCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal GetAttachmentCollectionCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class GetListAndViewCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal GetListAndViewCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class GetListCollectionCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal GetListCollectionCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class GetListCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal GetListCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class GetListItemChangesCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal GetListItemChangesCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class GetListItemsCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal GetListItemsCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class UpdateListCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal UpdateListCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class UpdateListItemsCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal UpdateListItemsCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
}
