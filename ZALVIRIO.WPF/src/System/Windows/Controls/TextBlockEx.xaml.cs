/*
 * A user control that draws its text twice, as a foreground text element and a shadow text
 * element, keeping both in step. A new Text value goes through OnTextPropertyChanged into the
 * private raw string, and SetText turns that string into the displayed one by applying Uppercase
 * and then LetterSpacing before writing it to both elements. Size, weight, alignment and wrapping
 * go to both elements, while Foreground reaches only the front text and ShadowColor only the
 * shadow. When a Hyperlink brush is set, hovering swaps the front colour to it, and a left click
 * on the front text raises Clicked.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows.Controls {

    public partial class TextBlockEx : UserControl {

        /// <summary>
        /// Reports the front text element's height rather than the control's, falling back to 0 if
        /// reading it throws.
        /// </summary>
        public double ActualHeight {
            get {
                try {
                    return foreText.ActualHeight;
                } catch {
                    return 0;
                }
            }
        }

        public double ActualWidth {
            get {
                try {
                    return foreText.ActualWidth;
                } catch {
                    return 0;
                }
            }
        }

        /// <summary>
        /// A null brush is ignored and the previous one stays, while a non-null brush is also
        /// pushed to LayoutRoot so the whole area is painted.
        /// </summary>
        new public Brush Background {
            get { return base.Background; }
            set {
                if (value != null) {
                    base.Background = value;
                    LayoutRoot.Background = value;
                }
            }
        }

        /// <summary>
        /// Subtracts 30% of the font size from the measured height: DesiredSize.Height 40 with
        /// FontSize 20 gives 40 - 6 = 34.
        /// </summary>
        public double BaselineHeight {
            get {
                return DesiredSize.Height - 0.30 * FontSize;
            }
        }

        /// <summary>
        /// Passed as the source argument of Clicked instead of the control itself.
        /// </summary>
        public object Custom { get; set; }

        /// <summary>
        /// Writes the size to both inner elements so the shadow stays the same size as the front
        /// text.
        /// </summary>
        new public double FontSize {
            get { return base.FontSize; }
            set {
                base.FontSize = value;
                foreText.FontSize = value;
                shadowText.FontSize = value;
            }
        }

        /// <summary>
        /// The getter reads the front text element, not the base control.
        /// </summary>
        new public FontWeight FontWeight {
            get { return foreText.FontWeight; }
            set {
                foreText.FontWeight = value;
                shadowText.FontWeight = value;
            }
        }

        /// <summary>
        /// Only the front text is recoloured, so the shadow keeps ShadowColor, and MouseLeave
        /// restores this value after a hover.
        /// </summary>
        new public Brush Foreground {
            get { return base.Foreground; }
            set {
                if (value != null) {
                    base.Foreground = value;
                    foreText.Foreground = value;
                }
            }
        }

        private Brush hyperlinkSetting;
        /// <summary>
        /// While non-null, this brush replaces the front colour during mouse hover; a non-null
        /// value also switches the cursor to a hand.
        /// </summary>
        public Brush Hyperlink {
            get { return hyperlinkSetting; }
            set {
                hyperlinkSetting = value;
                if (hyperlinkSetting != null) {
                    Cursor = Input.Cursors.Hand;
                }
            }
        }

        private int letterSpacing = 0;
        /// <summary>
        /// Negative values are ignored, and each accepted value re-renders the text at once.
        /// </summary>
        public int LetterSpacing {
            get { return letterSpacing; }
            set {
                if (value >= 0) {
                    letterSpacing = value;
                    SetText();
                }
            }
        }

        public Brush ShadowColor {
            get { return shadowText.Foreground; }
            set { shadowText.Foreground = value; }
        }

        public Visibility ShadowVisibility {
            get { return shadowText.Visibility; }
            set { shadowText.Visibility = value; }
        }

        /// <summary>
        /// The raw text is kept apart from the displayed string so SetText can rebuild it whenever
        /// Uppercase or LetterSpacing changes.
        /// </summary>
        private string text = string.Empty;
        /// <summary>
        /// The change callback means every route that sets the value, whether the setter or a
        /// binding, passes through OnTextPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(TextBlockEx), new PropertyMetadata(new PropertyChangedCallback(OnTextPropertyChanged)));
        public string Text {
            get { return (string)(this.GetValue(TextProperty)); }
            set { this.SetValue(TextProperty, value); }
        }

        new public TextAlignment TextAlignment {
            get { return foreText.TextAlignment; }
            set {
                foreText.TextAlignment = value;
                shadowText.TextAlignment = value;
            }
        }

        new public TextWrapping TextWrapping {
            get { return foreText.TextWrapping; }
            set {
                foreText.TextWrapping = value;
                shadowText.TextWrapping = value;
            }
        }

        private bool uppercase = false;
        /// <summary>
        /// Each assignment re-renders, even when the value is unchanged.
        /// </summary>
        public bool Uppercase {
            get { return uppercase; }
            set {
                uppercase = value;
                SetText();
            }
        }

        public delegate void ClickedEventHandler(object source, EventArgs e);
        public event ClickedEventHandler Clicked;

        public TextBlockEx() {
            InitializeComponent();
            // On load, the base control's current values are sent back through the hiding setters
            // so they reach the inner elements.
            Loaded += (s, e) => {
                Foreground = base.Foreground;
                Background = base.Background;
                FontSize = base.FontSize;
            };
            LayoutRoot.MouseEnter += LayoutRoot_MouseEnter;
            LayoutRoot.MouseLeave += LayoutRoot_MouseLeave;
            // MinWidth is copied only once here, so later changes to the control's MinWidth don't
            // reach the inner elements.
            foreText.MinWidth = shadowText.MinWidth = MinWidth;
            // Clicked receives Custom as its source, and a click on the shadow alone doesn't raise
            // it.
            foreText.MouseLeftButtonDown += (o, e) => {
                if (this.Clicked != null) this.Clicked(this.Custom, e);
            };
        }

        /// <summary>
        /// Binary-searches the prefix length whose width plus "..." fits constrainWidth, using
        /// measured widths, so it needs layout to have run. For 20 characters it tries 10; if too
        /// wide it tries 5, if narrow enough 15. Only the displayed text changes, so the next
        /// SetText restores the full string.
        /// </summary>
        public void ClipTextWithEllipsis(double constrainWidth) {
            if (!string.IsNullOrEmpty(foreText.Text)) {
                if (foreText.ActualWidth > constrainWidth) {
                    string initialText = foreText.Text;
                    int lowerBoundIndex = 0;
                    int upperBoundIndex = initialText.Length;
                    int currentIndex = upperBoundIndex / 2;
                    int lastIndex = currentIndex;
                    // The loop ends when the midpoint collapses onto the lower bound, meaning the
                    // window between the bounds has closed.
                    while (currentIndex > lowerBoundIndex) {
                        foreText.Text = initialText.Substring(0, currentIndex) + "...";
                        // Forces a re-measure so ActualWidth reflects the candidate string just
                        // assigned.
                        foreText.UpdateLayout();
                        if (foreText.ActualWidth == constrainWidth) {
                            break;
                        } else if (foreText.ActualWidth > constrainWidth) {
                            upperBoundIndex = currentIndex;
                        } else {
                            lowerBoundIndex = currentIndex;
                            // Remembers the longest prefix so far that measured narrower than the
                            // limit; the final text is built from it.
                            lastIndex = currentIndex;
                        }
                        // Midpoint of the current window: bounds 5 and 10 give (10 - 5) / 2 + 5 =
                        // 7.
                        currentIndex = (upperBoundIndex - lowerBoundIndex) / 2 + lowerBoundIndex;
                    }
                    foreText.Text = initialText.Substring(0, lastIndex) + "...";
                    shadowText.Text = foreText.Text;
                }
            }
        }

        /// <summary>
        /// Builds a new control and copies the listed properties. Custom and Clicked handlers are
        /// not copied, and the clip becomes a rectangle covering the original clip's bounds.
        /// </summary>
        public TextBlockEx Clone() {
            TextBlockEx textBlockExClone = new() {
                Background = this.Background
            };
            if (Clip != null) {
                RectangleGeometry clone = new() { Rect = Clip.Bounds };
                textBlockExClone.Clip = clone;
            }
            textBlockExClone.Cursor = this.Cursor;
            textBlockExClone.FontSize = this.FontSize;
            textBlockExClone.FontWeight = this.FontWeight;
            textBlockExClone.Foreground = this.Foreground;
            textBlockExClone.Height = this.Height;
            textBlockExClone.HorizontalAlignment = this.HorizontalAlignment;
            textBlockExClone.Hyperlink = this.Hyperlink;
            textBlockExClone.IsHitTestVisible = this.IsHitTestVisible;
            textBlockExClone.LetterSpacing = this.LetterSpacing;
            textBlockExClone.Margin = this.Margin;
            textBlockExClone.MinHeight = this.MinHeight;
            textBlockExClone.MinWidth = this.MinWidth;
            textBlockExClone.OpacityMask = this.OpacityMask;
            textBlockExClone.ShadowColor = this.ShadowColor;
            textBlockExClone.ShadowVisibility = this.ShadowVisibility;
            textBlockExClone.Text = this.Text;
            textBlockExClone.TextAlignment = this.TextAlignment;
            textBlockExClone.TextWrapping = this.TextWrapping;
            // Uppercase is set after Text and LetterSpacing, and each of these re-renders, so the
            // clone ends with the same displayed string.
            textBlockExClone.Uppercase = this.Uppercase;
            textBlockExClone.VerticalAlignment = this.VerticalAlignment;
            textBlockExClone.Visibility = this.Visibility;
            textBlockExClone.Width = this.Width;
            return textBlockExClone;
        }

        /// <summary>
        /// Hover recolouring applies only when a Hyperlink brush is set.
        /// </summary>
        void LayoutRoot_MouseEnter(object sender, MouseEventArgs e) {
            if (hyperlinkSetting != null) {
                foreText.Foreground = hyperlinkSetting;
            }
        }

        void LayoutRoot_MouseLeave(object sender, MouseEventArgs e) {
            if (hyperlinkSetting != null) {
                // Restores the control's own Foreground, which the Foreground setter keeps equal
                // to the front text's colour.
                foreText.Foreground = this.Foreground;
            }
        }

        /// <summary>
        /// Puts letterSpacing spaces between characters but not at either end: "abc" with spacing 2
        /// becomes "a  b  c".
        /// </summary>
        private string LetterSpacedText(string s) {
            var spaceBuilder = new string(' ', letterSpacing);
            string finalString = string.Empty;
            foreach (var character in s) {
                if (finalString.Length > 0) {
                    finalString += spaceBuilder;
                }
                finalString += character;
            }
            return finalString;
        }

        private static void OnTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var text = d as TextBlockEx;
            // A null value is stored as an empty string, so SetText never has to deal with null.
            text.text = e.NewValue as string ?? string.Empty;
            text.SetText();
        }

        private void SetText() {
            // Uppercasing happens before spacing is inserted, using the current culture's rules.
            string finalString = uppercase ? text.ToUpper() : text;
            if (letterSpacing > 0) {
                finalString = LetterSpacedText(finalString);
            }
            foreText.Text = finalString;
            shadowText.Text = finalString;
        }

        /// <summary>
        /// Sets the width on the control and on both inner elements so all three stay equal.
        /// </summary>
        internal void SetWidth(double width) {
            this.Width = width;
            this.foreText.Width = width;
            this.shadowText.Width = width;
        }
    }

}
