using System;
using System.ComponentModel;

namespace ZenteVex.WFServices
{
    // The event arguments of the asynchronous calls whose delegates stand in this folder.

    public partial class fetchDesignCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal fetchDesignCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class getActorGroupCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal getActorGroupCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class getAllProcDefCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal getAllProcDefCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class getAllUsersCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal getAllUsersCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class getContextDocLibsCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal getContextDocLibsCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class getContextRolesCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal getContextRolesCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class getContextSitesCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal getContextSitesCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class getContextUsersCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal getContextUsersCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class getDocLibMetaDataCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal getDocLibMetaDataCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class getEnvironmentDescriptionCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal getEnvironmentDescriptionCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class getPluginRegistryCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal getPluginRegistryCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
}
