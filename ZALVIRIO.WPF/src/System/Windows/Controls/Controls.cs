/*
 * Small WPF types that share no state and do not call one another. The two controls build their
 * content in code: one stacks two TextBlocks that its text properties write straight into, and the
 * other rebuilds a Canvas of thumbnails placed on a circle each time it is asked to draw. The
 * dictionary raises collection-change events only through its own Add and Clear. The enum's
 * members carry readable labels in DescriptionAttribute, apart from their names.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public delegate void MagicContentBoxInputEventHandler(object sender, MagicContentBoxInputEventArgs e);

    /// <summary>A labelled mark of a range slider.</summary>
    public class RangeItems
    {
        public string Label { get; set; }
        public double Value { get; set; }
    }

    /// <summary>A button with a main line (Link) and an explaining line (Note) below it.</summary>
    public class CommandLink : Button
    {
        private readonly TextBlock _link = new TextBlock { FontSize = 15, Foreground = Brushes.DarkBlue, TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _note = new TextBlock { TextWrapping = TextWrapping.Wrap };

        public CommandLink()
        {
            HorizontalContentAlignment = HorizontalAlignment.Left;
            Margin = new Thickness(0, 4, 0, 4);
            // The StackPanel puts Link above Note; both TextBlocks are made once, so the Link and
            // Note setters change the shown text directly.
            Content = new StackPanel { Children = { _link, _note } };
        }

        public string Link { get => _link.Text; set => _link.Text = value; }
        public string Note { get => _note.Text; set => _note.Text = value; }
    }

    /// <summary>Shows a group of items as thumbnails laid around a circle, with their count in the middle.</summary>
    public class CircularItemsGroupVisualization : Grid
    {
        /// <summary>
        /// Each call clears the grid and rebuilds it. The radius comes from the Width and Height
        /// properties, not from the laid-out size, so both need to be set before this is called.
        /// </summary>
        public void Visualize(List<ImageSource> images, int count, string caption)
        {
            Children.Clear();
            var canvas = new Canvas();
            var radius = Math.Min(Width, Height) / 2;
            // Null sources are skipped and at most eight images are drawn, so count can be larger
            // than the number of thumbnails.
            var shown = images.Where(i => i != null).Take(8).ToList();
            for (int i = 0; i < shown.Count; i++)
            {
                // The thumbnails are spaced evenly around the circle; with 4 images the angles are
                // 0, π/2, π and 3π/2.
                var angle = 2 * Math.PI * i / shown.Count;
                var image = new Image { Source = shown[i], Width = radius / 1.5, Height = radius / 1.5 };
                // Each thumbnail is centred on a circle of 0.6 × radius around (radius, radius).
                // With Width = Height = 200, the radius is 100 and the thumbnail is 66.7 wide; the
                // first one sits at left 100 + 60 − 33.3 = 126.7 and top 66.7.
                Canvas.SetLeft(image, radius + radius * 0.6 * Math.Cos(angle) - image.Width / 2);
                Canvas.SetTop(image, radius + radius * 0.6 * Math.Sin(angle) - image.Height / 2);
                canvas.Children.Add(image);
            }
            // The count's TextBlock is added after the canvas, so the Grid draws it on top of the
            // thumbnails.
            Children.Add(canvas);
            Children.Add(new TextBlock { Text = count + " " + caption, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        }
    }
}

namespace System.Collections.Generic
{
    /// <summary>A dictionary that tells its listeners when it changes.</summary>
    public class ObservableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, INotifyCollectionChanged
    {
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Only Add and Clear raise CollectionChanged. They hide the base methods rather than
        /// override them, so calls made through a Dictionary or IDictionary reference raise no
        /// event.
        /// </summary>
        public new void Add(TKey key, TValue value)
        {
            // base.Add throws on a duplicate key before the event line runs, so a failed add
            // raises nothing.
            base.Add(key, value);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new KeyValuePair<TKey, TValue>(key, value)));
        }

        /// <summary>
        /// The pair goes through the key/value Add, so it raises the event as well.
        /// </summary>
        public void Add(KeyValuePair<TKey, TValue> pair) => Add(pair.Key, pair.Value);

        public new void Clear()
        {
            base.Clear();
            // Reset is sent because the removed entries are not listed.
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}

namespace ZALVIRIO.Core.Apps
{
    /// <summary>What a property measures; the property dialog suggests a value type from it.</summary>
    public enum MeasurementUnits
    {
        /// <summary>
        /// Each Description holds a readable label, with example units for the measurable kinds.
        /// </summary>
        [Description("Text")] Text,
        [Description("Number")] Number,
        [Description("Date")] Date,
        [Description("Currency (e.g. USD, EUR)")] Currency,
        [Description("Volume (e.g. l, m³)")] Volume,
        [Description("Length (e.g. m, km)")] Length,
        [Description("Weight (e.g. g, kg)")] Weight,
        [Description("Temperature (e.g. °C, °F)")] Temperature,
        [Description("Energy (e.g. J, kWh)")] Energy,
        [Description("Area (e.g. m², ha)")] Area,
        [Description("Speed (e.g. km/h)")] Speed,
        [Description("Time")] Time,
        [Description("Power (e.g. W, kW)")] Power,
        [Description("Data (e.g. MB, GB)")] Data,
        [Description("Pressure (e.g. Pa, bar)")] Pressure,
        [Description("Angle (e.g. °, rad)")] Angle,
        [Description("ZIP Code")] ZIPCode,
        [Description("Phone Number")] PhoneNumber
    }
}
