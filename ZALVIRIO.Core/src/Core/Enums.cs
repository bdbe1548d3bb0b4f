/*
 * Defines the flags the semantic model uses to record what was done to an entity. It also holds
 * small enums for relation state, relation direction, model kinds and property types, a helper
 * that turns any enum value into display text, and constants that map entity-panel changes onto
 * those flags. Each SemanticActionKinds member other than the combined ones is a single bit, so
 * actions are joined with | and tested with &. ChangeActions reuses existing bits rather than
 * adding new ones.
 */
using System;
using System.ComponentModel;

namespace ZALVIRIO.Semantic.Core
{
    /// <summary>
    /// What was done to an entity. The fifteen lowest flags are the kinds of change that storage records carry
    /// in their keys; the others name UI actions and commands.
    /// </summary>
    [Flags]
    public enum SemanticActionKinds : long
    {
        /// <summary>
        /// None is zero, so adding it to any combination with | leaves that combination unchanged.
        /// </summary>
        None = 0,
        Create = 1L << 0,
        Update = 1L << 1,
        UpdateRelationships = 1L << 2,
        UpdateClassification = 1L << 3,
        UpdateProperties = 1L << 4,
        UpdateAssociations = 1L << 5,
        Kind = 1L << 6,
        Metadata = 1L << 7,
        UpdateDescription = 1L << 8,
        UpdateKeyDateInformation = 1L << 9,
        AddToCluster = 1L << 10,
        RemoveFromCluster = 1L << 11,
        ModifiedAsUi = 1L << 12,
        TextExtractionPipelineCompleted = 1L << 13,
        TextExtractionPipelineFailed = 1L << 14,
        AddedAsUiCluster = 1L << 15,
        RemovedAsUiCluster = 1L << 16,
        CreateCluster = 1L << 17,
        RemoveCluster = 1L << 18,
        SafelySkipIfNotCreatedYet = 1L << 19,
        Forward = 1L << 20,
        NavigateToPosition = 1L << 21,
        CallavioWareApp = 1L << 22,
        Close = 1L << 23,
        Command = 1L << 24,
        CopyEntityFromSpace = 1L << 25,
        CutEntityFromList = 1L << 26,
        Exit = 1L << 27,
        QuitMetaSpace = 1L << 28,
        ReadEntryByRef = 1L << 29,
        RemoveEntryByRef = 1L << 30,
        RenameEntryByRef = 1L << 31,
        SearchMetaSpace = 1L << 32,
        SpaceClosed = 1L << 33,
        SpaceLeftForAnotherSpace = 1L << 34,
        SurfaceAdd = 1L << 35,
        Write = 1L << 36,
        CreateUpdateMarker = 1L << 37,
        /// <summary>
        /// The enum is backed by long because the bits reach position 38, past what an int holds:
        /// 1L &lt;&lt; 38 is 274877906944.
        /// </summary>
        CallavioWareApp_InviteShare = 1L << 38,
        /// <summary>
        /// The combined members are sums of bits: CreateUpdate is 1 | 2 = 3, AllProperties is 16 |
        /// 256 | 512 | 128 = 912, and AllRelationships is 4 | 32 = 36.
        /// </summary>
        CreateUpdate = Create | Update,
        AllProperties = UpdateProperties | UpdateDescription | UpdateKeyDateInformation | Metadata,
        AllRelationships = UpdateRelationships | UpdateAssociations,
        /// <summary>
        /// ~0L is -1, with every bit set, including bits no named member uses, so All contains any
        /// combination.
        /// </summary>
        All = ~0L
    }

    public enum EntityFragmentState { Connected, Const, Predicted }

    public enum LinkedItemNetworkOperationStatus { Off, InProgress }
}

namespace ZALVIRIO
{
    public static class EnumExtensions
    {
        /// <summary>The text of the value's [Description], else its name.</summary>
        public static string GetDescription(this Enum value)
        {
            // For a combination with no single name, ToString gives a comma-separated list that
            // matches no field, so GetField returns null and that list is returned as is.
            var field = value.GetType().GetField(value.ToString());
            var attribute = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute?.Description ?? value.ToString();
        }
    }
}

namespace ZALVIRIO.Semantic
{
    /// <summary>
    /// Outbound is an alias: it has the same value (1) as To, so both names parse to the same
    /// value.
    /// </summary>
    public enum RelationDirection { NoDirection, To, Outbound = To }
}

namespace ZALVIRIO.Semantic.Spatial
{
    public enum ZoomableSpaceTemplateShapes { Point }
}

namespace ZALVIRIO.Core
{
    public enum ModelKind { Data, MetaSpace, AppSpace, Space, User, Virtual, ZSpace }
}

namespace ZALVIRIO.Core.Apps
{
    public enum PropertyTypesEnum { ValueProperty, Text, Number, DoubleNumber, Time, Date, DateAndTime, text, numerical, number, time }
}

namespace ZALVIRIO.Core
{
    using ZALVIRIO.Semantic.Core;

    /// <summary>The changes an entity panel saves, as the semantic actions they are.</summary>
    public static class ChangeActions
    {
        public const SemanticActionKinds Updated = SemanticActionKinds.Update;
        public const SemanticActionKinds PropertyChanged = SemanticActionKinds.UpdateProperties;
        /// <summary>
        /// PropertyDeleted has the same value as PropertyChanged, so a saved action does not tell a
        /// deleted property from a changed one.
        /// </summary>
        public const SemanticActionKinds PropertyDeleted = SemanticActionKinds.UpdateProperties;
        // Every save reaches the pipeline and the store; these ask for nothing more.
        public const SemanticActionKinds Propagate = SemanticActionKinds.None;
        public const SemanticActionKinds Remote = SemanticActionKinds.None;
    }
}
