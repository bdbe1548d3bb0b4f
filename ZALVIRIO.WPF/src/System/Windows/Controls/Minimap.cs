/*
 * Draws a scaled-down map of entities as one-pixel squares, plus a rectangle for the visible area
 * of the zoomable canvas. Draw rebuilds everything: it clears old visuals and makes frozen accent
 * pens. It then maps every entity's ZPos into minimap coordinates by dividing by 100 and
 * subtracting the smallest scaled X or Y, and maps the viewport rectangle the same way. Each piece
 * is then rendered as its own DrawingVisual. WPF finds these visuals through GetVisualChild and
 * VisualChildrenCount. The stored minimums are shared with TranslateFromMinimapToZoomableCanvas
 * and IsPointWithinViewport, so those agree with the picture only after a Draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ZALVIRIO;
using ZALVIRIO.Semantic.Spatial;
using ZALVIRIO.Core;

using System.Windows;
using System.Windows.Media;

namespace System.Windows.Controls
{
    /// <summary>
    /// A generator of minimaps
    /// </summary>
    public class Minimap : FrameworkElement
    {
        #region Private Variables

        /// <summary>
        /// Holds one DrawingVisual per drawn entity plus one for the viewport, and is the only
        /// source of this element's visual children.
        /// </summary>
        private VisualCollection _visuals;
        private List<MinimapItem> _minimapItems;
        private List<IEntity> _selectedEntities;
        private List<IEntity> _foundEntities;
        private MinimapItem _viewport;
        /// <summary>
        /// Smallest and largest entity ZPos X and Y, divided by 100, from the last Draw with a
        /// non-empty list; the minimums are the origin of minimap coordinates.
        /// </summary>
        private double _minx;
        private double _miny;
        private double _maxx;
        private double _maxy;
        private double _scale;
        private Pen _firstAccent;
        private Pen _secondAccent;
        private Pen _defaultPen;
        private bool _isSearchPaneVisible = false;
        #endregion

        #region CTor

        public Minimap()
        {
            _visuals = new VisualCollection(this);
            _minimapItems = new List<MinimapItem>();
            _selectedEntities = new List<IEntity>();
            _foundEntities = new List<IEntity>();
            
            _defaultPen = new Pen(Brushes.Black, 1);
            _defaultPen.Freeze();

            Loaded += Minimap_Loaded;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Clears previous data, translates the given data to a usable form for visual and draws a minimap
        /// </summary>
        /// <param name="entities"></param>
        /// <param name="offset"></param>
        /// <param name="scale"></param>
        /// <param name="canvasWidth"></param>
        /// <param name="canvasHeight"></param>
        public void Draw(List<IEntity> entities, List<IEntity> selected, List<IEntity> found, Point offset, double scale, bool searchPaneVisible, Color firstAccentColor,        Color secondAccentColor, double canvasViewWidth, double canvasViewHeight, Rect ZoomableCanvasViewport)
        {
            // A null list or zero scale leaves the previous drawing as it is, since nothing has
            // been cleared before this return.
            if (entities == null || scale == 0)
                return;

            _visuals.Clear();
            _minimapItems.Clear();
            _isSearchPaneVisible = searchPaneVisible;

            SolidColorBrush accentBrush0 = new SolidColorBrush(firstAccentColor);
            SolidColorBrush accentBrush1 = new SolidColorBrush(secondAccentColor);
            _firstAccent = new Pen(accentBrush0, 1);
            _secondAccent = new Pen(accentBrush1, 1);
            // Frozen pens are read-only, which lets WPF use them without tracking changes.
            _firstAccent.Freeze();
            _secondAccent.Freeze();


            _selectedEntities = selected;
            _foundEntities = found;
            _scale = scale;

            // Sets the stored minimums, maximums and element size when entities exist; GetViewport
            // below maps with those minimums, so this call must come first.
            _minimapItems = GetMinimapItemsFromEntities(entities);

            _viewport = GetViewport(ZoomableCanvasViewport);

             DrawMinimap();
        }

        /// <summary>
        /// Maps the canvas viewport rectangle to minimap coordinates; when IsDefined reports false,
        /// the result is a zero-size rectangle at the minimap origin.
        /// </summary>
        private MinimapItem GetViewport(Rect realViewport)
        {
            MinimapItem viewport = new MinimapItem();
            viewport.X1 = 0;
            viewport.X2 = 0;
            viewport.Y1 = 0;
            viewport.Y2 = 0;

            if (realViewport.IsDefined())
            {
                double x1 = realViewport.X;
                double x2 = realViewport.Right;
                double y1 = realViewport.Y;
                double y2 = realViewport.Bottom;
                TranslateFromZoomableCanvasToMinimap(x1, x2, y1, y2, out double _x1, out double _y1, out double _x2, out double _y2);
                viewport.X1 = _x1;
                viewport.Y1 = _y1;
                viewport.X2 = _x2;
                viewport.Y2 = _y2;
            }

            return viewport;
        }

        /// <summary>
        /// Derives the visible area from the scroll offset and scale instead: an 800x600 view at
        /// scale 2 and offset (1000, 500) covers 1000..1400 by 500..800 before mapping.
        /// </summary>
        private MinimapItem GetViewport(Point offset, double scale, double canvasWidth, double canvasHeight)
        {
            MinimapItem viewport = new MinimapItem();

            //Visible portion of the canvas is always the same size as the viewport (container)
            //We use the offset as the starting point (left upper corner of the viewport)
            //and add the width / scalefactor to get the width to translate, same with heigth

            double width = canvasWidth / scale;
            double height = canvasHeight / scale;

            double x1 = offset.X;
            double y1 = offset.Y;
            double x2 = x1 + width;
            double y2 = y1 + height;

            TranslateFromZoomableCanvasToMinimap(x1, x2, y1, y2, out double _x1, out double _y1, out double _x2, out double _y2);
            viewport.X1 = _x1;
            viewport.Y1 = _y1;
            viewport.X2 = _x2;
            viewport.Y2 = _y2;

            return viewport;
        }

        /// <summary>
        /// Renders whatever items and viewport are stored when the element loads; before any Draw
        /// both are empty, so nothing is added.
        /// </summary>
        private void Minimap_Loaded(object sender, RoutedEventArgs e) =>
            DrawMinimap();

        private void DrawMinimap()
        {
            foreach (MinimapItem item in _minimapItems)
            {
                // Each item is wrapped so that a failure is logged and only that item is skipped.
                // One such failure is Convert.ToInt32 throwing OverflowException for a NaN or
                // out-of-range coordinate.
                try
                {

                    int x1 = Convert.ToInt32(item.X1);
                    int y1 = Convert.ToInt32(item.Y1);
                    int x2 = Convert.ToInt32(item.X2);
                    int y2 = Convert.ToInt32(item.Y2);


                    IEntity selected = _selectedEntities.Where(i => i.Id == item.EntityId).FirstOrDefault();
                    IEntity found = null;
                    Pen colorToDraw = _defaultPen;

                    // Selection wins over search results: a selected entity gets the second
                    // accent, and a found one gets the first accent only while the search pane is
                    // visible. Anything else stays black, and lookups compare Id and take the
                    // first match.
                    if (selected != null)
                    {
                        if (_secondAccent != null)
                            colorToDraw = _secondAccent;
                    }
                    else if (_isSearchPaneVisible)
                    {
                        found = _foundEntities.Where(i => i.Id == item.EntityId).FirstOrDefault();
                        if (found != null)
                        {
                            if (_firstAccent != null)
                                colorToDraw = _firstAccent;
                        }
                    }

                    DrawingVisual drawingVisual = new DrawingVisual();

                    using (DrawingContext dc = drawingVisual.RenderOpen())
                    {
                        // Every entity is drawn as a 1x1 square at its mapped top-left corner; its
                        // mapped right and bottom do not affect the size.
                        Rect rect = new Rect(item.X1, item.Y1, 1, 1);
                        dc.DrawRectangle(null, colorToDraw, rect);
                    }

                    _visuals.Add(drawingVisual);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }

            if (_viewport != null)
            {
                var start = _viewport;

                // Viewport corners are rounded to whole pixels; Convert.ToInt32 rounds halves to
                // even, so 2.5 becomes 2 and 3.5 becomes 4.
                int x1 = Convert.ToInt32(start.X1);
                int x2 = Convert.ToInt32(start.X2);
                int y1 = Convert.ToInt32(start.Y1);
                int y2 = Convert.ToInt32(start.Y2);

                DrawingVisual drawingVisual = new DrawingVisual();

                using (DrawingContext dc = drawingVisual.RenderOpen())
                {
                    dc.DrawRectangle(null, _firstAccent, new Rect(new Point(x1,y1), new Point(x2,y2) ) );
                }

                _visuals.Add(drawingVisual);

            }

            this.UpdateLayout();
        }

        protected override Visual GetVisualChild(int index) => this._visuals[index];

        protected override int VisualChildrenCount => this._visuals.Count;
        #endregion

        #region Public Methods

        private List<MinimapItem> GetMinimapItemsFromEntities(List<IEntity> entities)
        {
            List<MinimapItem> result = new List<MinimapItem>();

            // Only the ratio of these two values is used below, so the division by 100 cancels
            // out.
            double canvasScaleHeight = SystemParameters.MaximizedPrimaryScreenHeight / 100;
            double canvasScaleWidth = SystemParameters.MaximizedPrimaryScreenWidth / 100;

            // With no entities nothing is mapped, and the stored bounds and size from the previous
            // call remain.
            if (entities.Count > 0)
            {
                _minx = entities.Min(a => a.ZPos.X / 100);
                _maxx = entities.Max(a => a.ZPos.X / 100);
                _miny = entities.Min(a => a.ZPos.Y / 100);
                _maxy = entities.Max(a => a.ZPos.Y / 100) ;

                // The minimum size starts at 149 wide with the height following the screen's
                // aspect ratio, then both are set to the smaller value. On a 1920x1040 screen
                // MinHeight is about 80.7, and MinWidth is lowered to match.
                MinWidth = 149; 
                MinHeight = ((canvasScaleHeight / canvasScaleWidth) * MinWidth); //to keep aspect ratio 
                if (MinHeight > MinWidth)
                    MinHeight = MinWidth;
                else if(MinHeight < MinWidth)
                    MinWidth = MinHeight;
                // The size spans the range of entity left and top positions in minimap units, plus
                // 2: X values from 1000 to 5000 give 10 and 50, so Width is 42.
                Width = _maxx - _minx + 2;
                Height = _maxy - _miny + 2;

                foreach (IEntity item in entities)
                {
                    MinimapItem entry = new MinimapItem();
                    TranslateFromZoomableCanvasToMinimap(item.ZPos.X, item.ZPos.Right, item.ZPos.Y, item.ZPos.Bottom, out double _x1, out double _y1, out double _x2, out double _y2);

                    entry.X1 = _x1;
                    entry.Y1 = _y1;
                    entry.X2 = _x2;
                    entry.Y2 = _y2;

                    entry.EntityId = item.Id;

                    result.Add(entry);
                }
            }

            return result;
        }

        /// <summary>
        /// Inverse of the canvas-to-minimap mapping, using the minimums from the last Draw: with
        /// _minx 10, minimap x 2.5 maps back to canvas x 1250.
        /// </summary>
        public Point TranslateFromMinimapToZoomableCanvas(double x, double y)
        {
            double xResult = (x + _minx) * 100;
            double yResult = (y + _miny) * 100;

            Point result = new Point(xResult, yResult);

            return result;
        }

        /// <summary>
        /// Divides by 100 and shifts by the stored minimums, so the leftmost and topmost entity
        /// lands at 0; canvas y 730 with _miny 5 gives 2.3.
        /// </summary>
        private void TranslateFromZoomableCanvasToMinimap(double oldx1, double oldx2, double oldy1, double oldy2, out double x1, out double y1, out double x2, out double y2)
        {
            //Minimap item is 1x1 pixel so this has to be done:
            //oldx1/100 - so we get the point to 1st place and thus 2nd and 3rd x,y to the decimal place
            x1 = (oldx1 / 100) - _minx;
            y1 = (oldy1 / 100) - _miny;
            x2 = (oldx2 / 100) - _minx;
            y2 = (oldy2 / 100) - _miny;


        }

        /// <summary>
        /// Tests a point in minimap coordinates against the viewport stored by the last Draw;
        /// before any Draw there is no viewport, and the answer is false.
        /// </summary>
        public bool IsPointWithinViewport(double x, double y)
        {
            var viewport = this._viewport;

            if (viewport == null) 
                return false;

            var view = viewport.ToRect();

            if (view.Contains(new Point(x, y)))
                return true;

            return false;
        }
        #endregion 

    }
}
