/*
 * Declares how apps describe what they add to the program (kinds of entity, properties,
 * relationships and a toolbar button), and the registry they hand those descriptions to. An app
 * plug-in that implements ICallavioApp reaches the registry through ICallavioHost.AppManager.
 * There, RegisterKind, RegisterProperty and RegisterRelationship take the definitions, and
 * OpenEntity is the request to open an entity. The OnEntityOpen delegates are the callbacks an app
 * passes along with a kind.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Plugins;
using ZALVIRIO.Semantic;
using ZALVIRIO.Semantic.Spatial;

namespace ZALVIRIO.Core.Apps
{
    /// <summary>
    /// The app's callback for opening one entity; it receives the entity and returns nothing.
    /// </summary>
    public delegate void OnEntityOpen(IEntity entity);

    /// <summary>A kind of entity that an app (or the ontology) defines.</summary>
    public class AppEntityKindDefinition
    {
        /// <summary>
        /// A Guid here, while the property and relationship definitions carry AppId as a string.
        /// </summary>
        public Guid AppId { get; set; }
        public string AppTitle { get; set; }
        public string Kind { get; set; }
        public string ParentKind { get; set; }
        public string DisplayNameSingular { get; set; }
        public string DisplayNamePlural { get; set; }
        public string FullTextAliases { get; set; }
        public string DefaultThumbnailUri { get; set; }
        public bool IsCustomOntologyType { get; set; }
        public bool IsDataOrganizationalType { get; set; }
        public bool CanBePartOfVisualCluster { get; set; }
        public bool CanParticipateInTopographicClusterVisualization { get; set; }
        public ZoomableSpaceTemplateShapes Shape { get; set; }
        // The thumbnail (an ImageSource) and the data template (a DataTemplate) are typed object, so definitions
        // load, and are read and written as JSON, where WPF does not run.
        [Newtonsoft.Json.JsonIgnore]
        public object DefaultThumbnail { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public object Template { get; set; }
    }

    /// <summary>A property that an app (or the ontology) defines for some kinds.</summary>
    public class AppPropertyDefinition
    {
        /// <summary>
        /// Allows creation without arguments, for object initializers and JSON deserialization.
        /// </summary>
        public AppPropertyDefinition()
        {
        }

        /// <summary>
        /// Sets only the five members given; PropertyKind stays null until it is assigned, and
        /// CreateProperty uses it as the new property's Id.
        /// </summary>
        public AppPropertyDefinition(string appId, string displayNameSingular, List<string> targetKinds, PropertyTypesEnum propertyType, bool isHidden)
        {
            AppId = appId;
            PropertyKindDisplayNameSingular = displayNameSingular;
            TargetKinds = targetKinds;
            PropertyType = propertyType;
            IsHidden = isHidden;
        }

        public string AppId { get; set; }
        /// <summary>
        /// Becomes Property.Id in CreateProperty, which also fixes Confidence and Weight at 1.0.
        /// </summary>
        public string PropertyKind { get; set; }
        public string PropertyKindDisplayNameSingular { get; set; }
        public string MeasurementUnit { get; set; }
        public PropertyTypesEnum PropertyType { get; set; }
        /// <summary>
        /// The kinds this property applies to; the constructor keeps the caller's list itself, so
        /// later changes to that list show here.
        /// </summary>
        public List<string> TargetKinds { get; set; }
        public bool IsHidden { get; set; }
        public bool IsCustomOntologyType { get; set; }

        /// <summary>A property of this kind with the given value.</summary>
        public Property CreateProperty(object value) => new Property { Id = PropertyKind, Value = value, Confidence = 1.0, Weight = 1.0 };
    }

    /// <summary>A relationship that an app (or the ontology) defines between pairs of kinds.</summary>
    public class AppRelationshipDefinition
    {
        public string AppId { get; set; }
        public string Relation { get; set; }
        public string Description { get; set; }
        public string DescriptionFrom { get; set; }
        public bool IsSystem { get; set; }
        public bool IsCustomOntologyType { get; set; }
        /// <summary>
        /// Each tuple names one pair of kinds that may take part in the relationship.
        /// </summary>
        public List<Tuple<string, string>> AllowedParticipatingKinds { get; set; }
    }

    public interface IAppButtonInfo
    {
        string IconPathGeomeryString { get; set; }
        string Tooltip { get; set; }
    }

    public class AppButtonInfo : IAppButtonInfo
    {
        public string IconPathGeomeryString { get; set; }
        public string Tooltip { get; set; }
    }

    /// <summary>What apps may ask of the program's app registry.</summary>
    public interface IAppManager
    {
        void RegisterApp(ICallavioApp app);
        /// <summary>
        /// Takes the open callback together with the kind's full definition, whereas
        /// RegisterOpenVerbForKind attaches a callback to a kind named only by its string and the
        /// app's id.
        /// </summary>
        bool RegisterKind(OnEntityOpen onEntityOpenDelegate, AppEntityKindDefinition appKind);
        bool RegisterProperty(AppPropertyDefinition appProperty);
        bool RegisterRelationship(AppRelationshipDefinition appRelationship);
        bool RegisterOpenVerbForKind(OnEntityOpen onEntityOpenDelegate, string kind, Guid appId);
        void OpenEntity(IEntity item);
        IAppButtonInfo CreateAppButtonInfo(string IconGeometryPath, string Tooltip);
        /// <summary>
        /// Builds an account from its parts, including the ITimelined owner, changer, birth and
        /// death values.
        /// </summary>
        IAppAccount CreateAppAccount(string accountId, string accountTitle, ICallavioApp app, string email, string secret, string token, string userId, string userTitle, string userPassword, EntityRef uidOwner, EntityRef uidChanger, DateTime TLBirth, DateTime TLDeath);
        Task<IAppSettings> GetAppSettings(ICallavioApp app);
        Task<bool> TrySaveAppSettings(IAppSettings settings);
    }
}

namespace ZALVIRIO.Plugins
{
    using SAL.Flatbed;
    using ZALVIRIO.Core;
    using ZALVIRIO.Core.Apps;

    /// <summary>An app plug-in.</summary>
    public interface ICallavioApp : IPlugin
    {
        /// <summary>
        /// The app's id; AppSpaceEntityStore finds or makes the app's own space by using
        /// Id.ToString() as the space entity's Uri.
        /// </summary>
        Guid Id { get; }
        string Title { get; }
        List<IAppAccount> Accounts { get; }
        string Publisher { get; }
        Version Version { get; }
        string Status { get; }
        IAppButtonInfo AppButtonInfo { get; }
        bool AreMultipleAccountsAllowed { get; }
        bool IsAdded { get; }
        bool IsSignedIn { get; }
        bool IsDataImportSupported { get; }
        /// <summary>
        /// Raised with AccountAddedEventArgs, which carry the account and an IsAdded flag.
        /// </summary>
        event AppAccountAddedEventHandler Added;
        AppPaneBase GetAppPane(IAppAccount account);
        IAppSettings GetCurrentAppSettings();
        bool ShowAddDialog();
        void ShowSettingsDialog();
        bool TryRemove();
        void ProcessGenericNotification();
        void Shutdown();
    }

    /// <summary>The program's plug-in host, as plug-ins see it.</summary>
    public interface ICallavioHost : IHost
    {
        /// <summary>
        /// The information model that app code such as AppSpaceEntityStore takes in order to reach
        /// models and create entities.
        /// </summary>
        ISystemInformationModel SIM { get; }
        IAppManager AppManager { get; }
        ZALVIRIO.WPF.IFrame Frame { get; }
    }
}
