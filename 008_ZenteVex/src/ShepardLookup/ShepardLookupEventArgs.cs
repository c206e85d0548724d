using System;
using System.ComponentModel;

namespace ZenteVex.ShepardLookup
{
    // The event arguments of the asynchronous calls whose delegates stand in this folder.

    public partial class AddERPServerCompletedEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// Each class carries only what AsyncCompletedEventArgs gives: Error, Cancelled and
        /// UserState. Its constructor is internal, so only this assembly raises it.
        /// </summary>
        internal AddERPServerCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class CheckServiceNameAvailabilityCompletedEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// Test Error before anything else; a non-null Error means the lookup call failed.
        /// Cancelled means it was stopped. UserState is the token passed when the call started, and
        /// it tells several pending calls of the same method apart.
        /// </summary>
        internal CheckServiceNameAvailabilityCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class GetDependencyInfoCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal GetDependencyInfoCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class GetERPInstancesListCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal GetERPInstancesListCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class GetKFFSegmentStringCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal GetKFFSegmentStringCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class GetListofPublishedServicesCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal GetListofPublishedServicesCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class GetPublishedServiceSupportingXMLCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal GetPublishedServiceSupportingXMLCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class GetResultDataCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal GetResultDataCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class PingCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal PingCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class RemoveERPServerCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal RemoveERPServerCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
}
