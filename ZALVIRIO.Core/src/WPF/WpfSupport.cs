using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic;

namespace ZALVIRIO.WPF.Data
{
    /// <summary>The drag-and-drop formats of the program's own data.</summary>
    public static class DataFormats
    {
        public const string UnifiedListSearchToZoomableSpaceDragDropContainer = "ZALVIRIO.UnifiedListSearchToZoomableSpaceDragDropContainer";
        public const string SharedFolderAppItemDataContainer = "ZALVIRIO.SharedFolderAppItemDataContainer";
        public const string DataContainer = "ZALVIRIO.DataContainer";
        public const string AppSourceBoundFileSystemDataContainer = "ZALVIRIO.AppSourceBoundFileSystemDataContainer";
    }

    public enum DataAction { Create, Add, Copy, Cut, Link, Move, Search, NavigateToEntityAction, AutoSuggestKeywordSearch_To_Create_FreeStandingOnCanvasLink }

    /// <summary>Entities dragged from a list or a search onto the zoomable space, and what to do with them there.</summary>
    [Serializable]
    public class UnifiedListSearchToZoomableSpaceDragDropContainer
    {
        public DataAction Action { get; set; }
        public InputType InputType { get; set; }
        public List<EntityRef> EntityReferences { get; set; }
    }

    /// <summary>Entities of a space copied, cut or linked to be pasted or dropped in a space: their ids, the space's folder and where they lay.</summary>
    public class AppSourceBoundFileSystemDataContainer
    {
        public DataAction Action { get; set; }
        public List<string> EntitiesIds { get; set; }
        public InputType InputType { get; set; }
        public string ModelBase { get; set; }
        public System.Windows.Point Offset { get; set; }
    }

    /// <summary>As AppSourceBoundFileSystemDataContainer, for entities taken from a list of the space.</summary>
    public class DataContainer : AppSourceBoundFileSystemDataContainer
    {
        public IEntityList ParentList { get; set; }
    }
}

namespace ZALVIRIO.WPF
{
    /// <summary>Shows an entity's kind by its name for people.</summary>
    public class KindConverter : IValueConverter
    {
        public static string GetKindDisplayNameSingular(IEntity entity) => ZALVIRIO.Constants.Kinds.GetKindDisplayNameSingular(entity?.Kind);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is IEntity entity ? GetKindDisplayNameSingular(entity) : ZALVIRIO.Constants.Kinds.GetKindDisplayNameSingular(value as string);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}

namespace System.Windows
{
    /// <summary>Shows a time the way people say it: "just now", "5 minutes ago", "yesterday", or the date.</summary>
    public class DateTimeToHumanizedTimeConverter : IValueConverter
    {
        public static string Humanize(DateTime time, string regionString = "other")
        {
            var local = time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
            var elapsed = DateTime.Now - local;
            if (elapsed < TimeSpan.FromMinutes(1))
                return "just now";
            if (elapsed < TimeSpan.FromHours(1))
                return (int)elapsed.TotalMinutes == 1 ? "a minute ago" : $"{(int)elapsed.TotalMinutes} minutes ago";
            if (local.Date == DateTime.Today)
                return (int)elapsed.TotalHours == 1 ? "an hour ago" : $"{(int)elapsed.TotalHours} hours ago";
            if (local.Date == DateTime.Today.AddDays(-1))
                return "yesterday";
            var culture = regionString == "other" ? CultureInfo.CurrentCulture : CultureInfo.GetCultureInfo(regionString);
            return local.ToString("d", culture);
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is DateTime time ? Humanize(time) : string.Empty;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public static class VisualTreeExtensions
    {
        /// <summary>The nearest ancestor of the given type in the visual (else logical) tree, or null.</summary>
        public static T TryFindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            for (var parent = GetParent(child); parent != null; parent = GetParent(parent))
                if (parent is T found)
                    return found;
            return null;
        }

        private static DependencyObject GetParent(DependencyObject child)
            => child is Visual || child is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(child) ?? LogicalTreeHelper.GetParent(child) : LogicalTreeHelper.GetParent(child);

        public static string Humanize(this DateTime time, string regionString = "other") => DateTimeToHumanizedTimeConverter.Humanize(time, regionString);
    }
}
