using System;
using ZALVIRIO.Configuration.Settings;

namespace ZALVIRIO.Core.Apps
{
    public class AccountAddedEventArgs : EventArgs
    {
        public bool IsAdded { get; set; }
        public IAppAccount Account { get; set; }
    }

    public delegate void AppAccountAddedEventHandler(object sender, AccountAddedEventArgs e);

    public class SignInStatusChangedEventArgs : EventArgs
    {
        public bool IsSignedIn { get; set; }
    }

    public delegate void SignInStatusChangedEventHandler(object sender, SignInStatusChangedEventArgs e);
}

namespace ZALVIRIO.Apps
{
    public enum ApiCallStatusCodes { OK, AppNotAdded, AppNotSignedIn, NetworkUnavailable, ClientNotCreated, RequestTooLarge, NetworkTransportError, EmptyData, UnknownError, Unauthorized }

    /// <summary>The outcome of a call to an app's web service: the result, when there is one, and how the call went.</summary>
    public class ApiCallResult<T>
    {
        public T Result { get; set; }
        public ApiCallStatusCodes StatusCode { get; set; }
    }

    public enum EntitySelectionStates { NothingSelected, SingleEntitySelected, MultipleEntitiesSelected }
}
