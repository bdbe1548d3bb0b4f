namespace ZALVIRIO.Telemetry
{
    /// <summary>What a user did, as telemetry reports it.</summary>
    public enum OperationKind
    {
        Undefined, New, Create, EntityCreate, EntityCopy, DuplicateEntity, PinEntities, Search, FollowLink,
        NavigateToEntity, NavigateToSpace, NavigateToMetaspace, InspectMinimapVisualCluster, AttendFolder, AttendFolderInSpace,
        DragAndDropExternalObjectInSpace, PasteExternalObjectFromClipboard, MouseMove, KeyUp, KeyDown, Touch, TouchBegin, TouchEnd,
        TouchZoom, ZoomBegin, ADD_ACCOUNT, REMOVE_ACCOUNT, CallavioNotifyRegister, CallavioNotifyRegisterFailed, AppShutdown
    }
}

namespace ZALVIRIO.Core.Update
{
    public enum AppUpdateStatus { AppUpdateStatusUnknown, AppUpToDate, UpdateAvailable_Silent, UpdateIsReadyForInstall, AppUpdated, InternalError }
}

namespace ZALVIRIO.Core
{
    /// <summary>Which entities the canvas shows.</summary>
    public enum EntityFilter { Everything, Clusters, Favorites }

    /// <summary>The views an entity can be shown in.</summary>
    public enum InformationViewKinds { SpatialView, GraphView }
}

namespace ZALVIRIO.WPF
{
    /// <summary>The orders the side pane lists entities in.</summary>
    public enum ScrollByListKinds { ByRelevance, ByDate, ByName, ByActivity, ByCluster }

    /// <summary>Which entities the lists show, by whether they stand in the space.</summary>
    public enum FilterByRelationToSpace { Everything, NotInSpace, InSpace }

    public enum UnifiedNavSearchPaneStates { SearchPane, Metaspace, ProjectSpace }
}
