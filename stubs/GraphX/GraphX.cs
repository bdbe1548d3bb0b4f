// Stand-in for the GraphX graph controls, which are not served here: only the members the graph window calls.
// Vertices and edges are plain WPF elements on a canvas; the layout is a small spring layout followed by
// removal of overlaps, and edges are straight lines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GraphX.Common.Enums;
using GraphX.Common.Interfaces;
using GraphX.Common.Models;
using GraphX.Controls.Models;
using GraphX.Logic.Algorithms.LayoutAlgorithms;
using GraphX.Logic.Algorithms.OverlapRemoval;
using GraphX.Logic.Models;
using QuikGraph;

namespace GraphX.Measure
{
    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace GraphX.Common.Enums
{
    /// <summary>
    /// GraphX offers more layouts than KK; this stub never reads the setting, and ComputeLayout
    /// always runs its own spring layout.
    /// </summary>
    public enum LayoutAlgorithmTypeEnum { KK }
    public enum OverlapRemovalAlgorithmTypeEnum { FSA }
    /// <summary>
    /// Stored but never read; edges stay straight lines, whereas GraphX's Bundling and other
    /// routings bend them.
    /// </summary>
    public enum EdgeRoutingAlgorithmTypeEnum { None, Bundling }
    public enum VertexShape { Circle, Rectangle }
    public enum ProcessingOptionEnum { None, Freeze, Exclude }
}

namespace GraphX.Common.Interfaces
{
    public interface ILayoutParameters { }
    public interface IOverlapRemovalParameters { }
}

namespace GraphX.Common.Models
{
    public class VertexBase
    {
        public long ID { get; set; }
        public ProcessingOptionEnum SkipProcessing { get; set; }
    }

    public class EdgeBase<TVertex> : IEdge<TVertex>
    {
        public EdgeBase(TVertex source, TVertex target, double weight = 1) { Source = source; Target = target; Weight = weight; }
        public TVertex Source { get; set; }
        public TVertex Target { get; set; }
        public double Weight { get; set; }
    }
}

namespace GraphX.Logic.Algorithms.LayoutAlgorithms
{
    public class KKLayoutParameters : ILayoutParameters
    {
        public int MaxIterations { get; set; } = 200;
    }
}

namespace GraphX.Logic.Algorithms.OverlapRemoval
{
    public class OverlapRemovalParameters : IOverlapRemovalParameters
    {
        public double HorizontalGap { get; set; } = 10;
        public double VerticalGap { get; set; } = 10;
    }
}

namespace GraphX.Logic.Models
{
    public class AlgorithmFactory
    {
        public ILayoutParameters CreateLayoutParameters(LayoutAlgorithmTypeEnum type) => new KKLayoutParameters();
        public IOverlapRemovalParameters CreateOverlapRemovalParameters(OverlapRemovalAlgorithmTypeEnum type) => new OverlapRemovalParameters();
    }

    public class GXLogicCore<TVertex, TEdge, TGraph> where TVertex : VertexBase where TEdge : EdgeBase<TVertex> where TGraph : BidirectionalGraph<TVertex, TEdge>
    {
        public TGraph Graph { get; set; }
        public AlgorithmFactory AlgorithmFactory { get; } = new AlgorithmFactory();
        public LayoutAlgorithmTypeEnum DefaultLayoutAlgorithm { get; set; }
        public ILayoutParameters DefaultLayoutAlgorithmParams { get; set; }
        public OverlapRemovalAlgorithmTypeEnum DefaultOverlapRemovalAlgorithm { get; set; }
        public IOverlapRemovalParameters DefaultOverlapRemovalAlgorithmParams { get; set; }
        public EdgeRoutingAlgorithmTypeEnum DefaultEdgeRoutingAlgorithm { get; set; }
        /// <summary>
        /// Never read; the layout always runs on the calling thread, whereas GraphX with this set
        /// computes in the background.
        /// </summary>
        public bool AsyncAlgorithmCompute { get; set; }

        /// <summary>Spring layout (edges pull, all vertices push apart), then overlapping vertices are moved apart.</summary>
        public Dictionary<TVertex, System.Windows.Point> ComputeLayout(System.Windows.Size vertexSize)
        {
            var vertices = Graph.Vertices.ToList();
            var positions = new Dictionary<TVertex, System.Windows.Point>();
            var iterations = (DefaultLayoutAlgorithmParams as KKLayoutParameters)?.MaxIterations ?? 200;
            double length = 150;
            for (int i = 0; i < vertices.Count; i++)
            {
                var angle = 2 * Math.PI * i / Math.Max(1, vertices.Count);
                // Vertices start on a circle of radius 150·n/4, e.g. 300 for 8 vertices. Unlike
                // GraphX's Kamada-Kawai, the forces use straight distances, not shortest-path
                // lengths in the graph.
                positions[vertices[i]] = new System.Windows.Point(length * Math.Cos(angle) * vertices.Count / 4, length * Math.Sin(angle) * vertices.Count / 4);
            }
            for (int iteration = 0; iteration < iterations; iteration++)
            {
                var moves = vertices.ToDictionary(v => v, v => new Vector());
                for (int a = 0; a < vertices.Count; a++)
                    for (int b = a + 1; b < vertices.Count; b++)
                    {
                        var d = positions[vertices[a]] - positions[vertices[b]];
                        var distance = Math.Max(1, d.Length);
                        var push = d / distance * (length * length / distance);
                        moves[vertices[a]] += push;
                        moves[vertices[b]] -= push;
                    }
                foreach (var edge in Graph.Edges.Where(e => !e.Source.Equals(e.Target)))
                {
                    var d = positions[edge.Target] - positions[edge.Source];
                    var pull = d * (d.Length / length);
                    moves[edge.Source] += pull;
                    moves[edge.Target] -= pull;
                }
                var step = length * (1 - (double)iteration / iterations) / 2;
                // Freeze and Exclude act alike here: such vertices are not moved by the layout but
                // still push and pull the others, and the overlap pass below moves them anyway.
                // GraphX treats the two options differently.
                foreach (var v in vertices.Where(v => v.SkipProcessing == ProcessingOptionEnum.None))
                {
                    var m = moves[v];
                    if (m.Length > step) m = m / m.Length * step;
                    positions[v] += m;
                }
            }
            var gaps = DefaultOverlapRemovalAlgorithmParams as OverlapRemovalParameters ?? new OverlapRemovalParameters();
            var width = vertexSize.Width + gaps.HorizontalGap;
            var height = vertexSize.Height + gaps.VerticalGap;
            // Overlaps are removed only below 500 vertices; from 500 on they are left as they are.
            // Each pass moves the later vertex of an overlapping pair out along their offset until
            // one axis clears the size plus gap.
            for (bool moved = true, first = true; moved && vertices.Count < 500; first = false)
            {
                moved = false;
                for (int a = 0; a < vertices.Count; a++)
                    for (int b = a + 1; b < vertices.Count; b++)
                    {
                        var d = positions[vertices[b]] - positions[vertices[a]];
                        if (Math.Abs(d.X) >= width || Math.Abs(d.Y) >= height) continue;
                        if (d.Length < 0.01) d = new Vector(1, first ? 0 : 1);
                        var scale = Math.Min(width / Math.Max(0.01, Math.Abs(d.X)), height / Math.Max(0.01, Math.Abs(d.Y)));
                        positions[vertices[b]] = positions[vertices[a]] + d * scale;
                        moved = true;
                    }
            }
            return positions;
        }
    }
}

namespace GraphX.Controls.Models
{
    public class VertexSelectedEventArgs : EventArgs
    {
        public VertexSelectedEventArgs(VertexControl vc, MouseButtonEventArgs e) { VertexControl = vc; MouseArgs = e; }
        public VertexControl VertexControl { get; }
        public MouseButtonEventArgs MouseArgs { get; }
    }

    public class VertexMovedEventArgs : EventArgs
    {
        public VertexMovedEventArgs(VertexControl vc, MouseEventArgs e) { VertexControl = vc; MouseArgs = e; }
        public VertexControl VertexControl { get; }
        public MouseEventArgs MouseArgs { get; }
    }

    public class EdgeSelectedEventArgs : EventArgs
    {
        public EdgeSelectedEventArgs(EdgeControl ec, MouseButtonEventArgs e) { EdgeControl = ec; MouseArgs = e; }
        public EdgeControl EdgeControl { get; }
        public MouseButtonEventArgs MouseArgs { get; }
    }

    public delegate void VertexSelectedEventHandler(object sender, VertexSelectedEventArgs args);
    public delegate void VertexMovedEventHandler(object sender, VertexMovedEventArgs args);
    public delegate void EdgeSelectedEventHandler(object sender, EdgeSelectedEventArgs args);

    /// <summary>Labels a vertex with its data object's text.</summary>
    public class DefaultVertexlabelFactory
    {
    }
}

namespace GraphX.Controls
{
    public class ZoomControl : ContentControl
    {
        private readonly ScaleTransform _scale = new ScaleTransform();
        private readonly TranslateTransform _translate = new TranslateTransform();

        public ZoomControl()
        {
            ClipToBounds = true;
            Background = Brushes.Transparent;
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            if (newContent is UIElement element) element.RenderTransform = new TransformGroup { Children = { _scale, _translate } };
        }

        public double Zoom { get => _scale.ScaleX; set { if (value > 0) _scale.ScaleX = _scale.ScaleY = value; } }
        public double TranslateX { get => _translate.X; set => _translate.X = value; }
        public double TranslateY { get => _translate.Y; set => _translate.Y = value; }

        public void CenterContent()
        {
            if (!(Content is GraphAreaBase area)) return;
            var bounds = area.ContentBounds();
            if (bounds.IsEmpty) return;
            TranslateX = ActualWidth / 2 - (bounds.X + bounds.Width / 2) * Zoom;
            TranslateY = ActualHeight / 2 - (bounds.Y + bounds.Height / 2) * Zoom;
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            Zoom *= e.Delta > 0 ? 1.1 : 1 / 1.1;
            e.Handled = true;
        }
    }

    public abstract class GraphAreaBase : Canvas
    {
        public static double GetX(DependencyObject obj) => GetLeft((UIElement)obj);
        public static double GetY(DependencyObject obj) => GetTop((UIElement)obj);

        internal abstract void OnVertexMouse(VertexControl vc, MouseEventArgs e, string kind);
        internal abstract void OnEdgeMouse(EdgeControl ec, MouseButtonEventArgs e);

        internal Rect ContentBounds()
        {
            var bounds = Rect.Empty;
            foreach (var vc in Children.OfType<VertexControl>()) bounds.Union(new Rect(GetLeft(vc), GetTop(vc), vc.ActualWidth, vc.ActualHeight));
            return bounds;
        }
    }

    public class VertexControl : ContentControl
    {
        private readonly TextBlock _label = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed };
        private readonly Border _shape = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(15), Background = Brushes.LightGray, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
        private Point? _dragOffset;

        public VertexControl(object vertex, bool tracePositionChange = true, bool bindToDataObject = true)
        {
            Vertex = vertex;
            _label.Text = vertex?.ToString();
            var panel = new StackPanel();
            panel.Children.Add(_shape);
            panel.Children.Add(_label);
            Content = panel;
            if (bindToDataObject) DataContext = vertex;
        }

        public object Vertex { get; }
        internal event EventHandler PositionChanged;
        internal GraphAreaBase Area => Parent as GraphAreaBase;

        public T GetDataVertex<T>() where T : class => Vertex as T;

        public void SetPosition(double x, double y, bool alsoFinal = true)
        {
            Canvas.SetLeft(this, x);
            Canvas.SetTop(this, y);
            PositionChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetPosition(Point pt, bool alsoFinal = true) => SetPosition(pt.X, pt.Y, alsoFinal);

        public Point GetPosition() => new Point(Canvas.GetLeft(this), Canvas.GetTop(this));

        /// <summary>
        /// The centre is that of the 30×30 shape, not of the whole control, so a shown label does
        /// not shift it; GraphX uses the control's size.
        /// </summary>
        public Point GetCenterPosition() => new Point(Canvas.GetLeft(this) + _shape.Width / 2, Canvas.GetTop(this) + _shape.Height / 2);

        internal void ShowLabel(bool show) => _label.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Here the shape only rounds or squares the drawn vertex, whereas in GraphX this math
        /// shape sets where edges meet the vertex border.
        /// </summary>
        internal void SetShape(VertexShape shape) => _shape.CornerRadius = new CornerRadius(shape == VertexShape.Circle ? _shape.Width / 2 : 0);

        protected override void OnMouseEnter(MouseEventArgs e) => Area?.OnVertexMouse(this, e, "Enter");
        protected override void OnMouseLeave(MouseEventArgs e) => Area?.OnVertexMouse(this, e, "Leave");

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                if (e.ClickCount == 2) { Area?.OnVertexMouse(this, e, "DoubleClick"); return; }
                _dragOffset = e.GetPosition(this);
                CaptureMouse();
                Area?.OnVertexMouse(this, e, "Selected");
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_dragOffset == null || Area == null) return;
            var p = e.GetPosition(Area);
            SetPosition(p.X - _dragOffset.Value.X, p.Y - _dragOffset.Value.Y);
            Area.OnVertexMouse(this, e, "Move");
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            _dragOffset = null;
            if (IsMouseCaptured) ReleaseMouseCapture();
            Area?.OnVertexMouse(this, e, "Up");
        }
    }

    public class EdgeControl : Shape
    {
        private readonly VertexControl _source;
        private readonly VertexControl _target;

        /// <summary>
        /// showArrows is ignored: edges get no arrowheads, unlike in GraphX.
        /// </summary>
        public EdgeControl(VertexControl source, VertexControl target, object edge, bool showArrows = true)
        {
            _source = source;
            _target = target;
            Edge = edge;
            Stroke = Brushes.DimGray;
            StrokeThickness = 1.5;
            source.PositionChanged += (s, e) => InvalidateVisual();
            target.PositionChanged += (s, e) => InvalidateVisual();
        }

        public object Edge { get; }

        /// <summary>
        /// The edge label is only a tooltip here, not text drawn on the edge as in GraphX.
        /// </summary>
        internal void ShowLabel(bool show) => ToolTip = show ? Edge?.ToString() : null;

        /// <summary>
        /// A straight line from centre to centre that runs under the vertices instead of stopping
        /// at their borders.
        /// </summary>
        protected override Geometry DefiningGeometry => new LineGeometry(_source.GetCenterPosition(), _target.GetCenterPosition());

        protected override void OnMouseDown(MouseButtonEventArgs e) => (Parent as GraphAreaBase)?.OnEdgeMouse(this, e);
    }

    public class GraphArea<TVertex, TEdge, TGraph> : GraphAreaBase
        where TVertex : VertexBase where TEdge : EdgeBase<TVertex> where TGraph : BidirectionalGraph<TVertex, TEdge>
    {
        private bool _showVertexLabels;
        private bool _showEdgeLabels;
        private VertexShape _shape = VertexShape.Circle;

        public event VertexSelectedEventHandler VertexSelected, VertexDoubleClick, VertexMouseEnter, VertexMouseLeave, VertexMouseUp;
        public event VertexMovedEventHandler VertexMouseMove;
        public event EdgeSelectedEventHandler EdgeSelected, EdgeDoubleClick;
        public event EventHandler GenerateGraphFinished;

        public GXLogicCore<TVertex, TEdge, TGraph> LogicCore { get; set; }
        /// <summary>
        /// This stub never reads the factory. Labels are the vertex control's own text, switched by
        /// ShowAllVerticesLabels, whereas GraphX's factory creates the label controls.
        /// </summary>
        public DefaultVertexlabelFactory VertexLabelFactory { get; set; }
        public IDictionary<TVertex, VertexControl> VertexList { get; } = new Dictionary<TVertex, VertexControl>();
        public IDictionary<TEdge, EdgeControl> EdgesList { get; } = new Dictionary<TEdge, EdgeControl>();

        internal override void OnVertexMouse(VertexControl vc, MouseEventArgs e, string kind)
        {
            var args = new VertexSelectedEventArgs(vc, e as MouseButtonEventArgs);
            switch (kind)
            {
                case "Enter": VertexMouseEnter?.Invoke(this, args); break;
                case "Leave": VertexMouseLeave?.Invoke(this, args); break;
                case "DoubleClick": VertexDoubleClick?.Invoke(this, args); break;
                case "Selected": VertexSelected?.Invoke(this, args); break;
                case "Up": VertexMouseUp?.Invoke(this, args); break;
                case "Move": VertexMouseMove?.Invoke(this, new VertexMovedEventArgs(vc, e)); break;
            }
        }

        internal override void OnEdgeMouse(EdgeControl ec, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2) EdgeDoubleClick?.Invoke(this, new EdgeSelectedEventArgs(ec, e));
            else EdgeSelected?.Invoke(this, new EdgeSelectedEventArgs(ec, e));
        }

        public void AddVertex(TVertex vertex, VertexControl vc, bool generateLabel = false)
        {
            vc.ShowLabel(generateLabel);
            vc.SetShape(_shape);
            VertexList[vertex] = vc;
            Children.Add(vc);
        }

        public void AddEdge(TEdge edge, EdgeControl ec, bool generateLabel = false)
        {
            ec.ShowLabel(generateLabel);
            EdgesList[edge] = ec;
            Children.Insert(0, ec);
        }

        public void RemoveEdge(TEdge edge, bool removeEdgeFromDataGraph = false)
        {
            if (EdgesList.TryGetValue(edge, out var ec)) Children.Remove(ec);
            EdgesList.Remove(edge);
            if (removeEdgeFromDataGraph) LogicCore?.Graph?.RemoveEdge(edge);
        }

        public void RemoveVertexAndEdges(TVertex vertex)
        {
            foreach (var edge in EdgesList.Keys.Where(e => e.Source.Equals(vertex) || e.Target.Equals(vertex)).ToList()) RemoveEdge(edge, true);
            if (VertexList.TryGetValue(vertex, out var vc)) Children.Remove(vc);
            VertexList.Remove(vertex);
            LogicCore?.Graph?.RemoveVertex(vertex);
        }

        public VertexControl GetVertexControlAt(Point position) =>
            VertexList.Values.FirstOrDefault(vc => new Rect(GetLeft(vc), GetTop(vc), vc.ActualWidth, vc.ActualHeight).Contains(position));

        public Dictionary<TVertex, Point> GetVertexPositions() => VertexList.ToDictionary(kv => kv.Key, kv => kv.Value.GetPosition());

        public Dictionary<TVertex, Measure.Size> GetVertexSizesAndPositions(out IDictionary<TVertex, Measure.Point> positions)
        {
            positions = VertexList.ToDictionary(kv => kv.Key, kv => new Measure.Point(kv.Value.GetPosition().X, kv.Value.GetPosition().Y));
            return VertexList.ToDictionary(kv => kv.Key, kv => new Measure.Size(kv.Value.ActualWidth, kv.Value.ActualHeight));
        }

        public void ShowAllVerticesLabels(bool isEnabled = true)
        {
            _showVertexLabels = isEnabled;
            foreach (var vc in VertexList.Values) vc.ShowLabel(isEnabled);
        }

        public void ShowAllEdgesLabels(bool isEnabled = true)
        {
            _showEdgeLabels = isEnabled;
            foreach (var ec in EdgesList.Values) ec.ShowLabel(isEnabled);
        }

        public void SetVerticesMathShape(VertexShape shape)
        {
            _shape = shape;
            foreach (var vc in VertexList.Values) vc.SetShape(shape);
        }

        /// <summary>Creates the controls of the logic core's graph and places them by the layout.</summary>
        public void GenerateGraph(bool generateAllEdges = true, bool dataContextToDataItem = true)
        {
            // Every vertex counts as 30×30 for overlap removal whatever its label, whereas GraphX
            // measures the vertex controls.
            PreloadGraph(LogicCore.ComputeLayout(new System.Windows.Size(30, 30)), generateAllEdges, dataContextToDataItem);
            GenerateGraphFinished?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Creates the controls of the logic core's graph at the given positions.</summary>
        public void PreloadGraph(Dictionary<TVertex, Point> positions, bool generateAllEdges = true, bool dataContextToDataItem = true)
        {
            Children.Clear();
            VertexList.Clear();
            EdgesList.Clear();
            foreach (var vertex in LogicCore.Graph.Vertices)
            {
                var vc = new VertexControl(vertex, true, dataContextToDataItem);
                AddVertex(vertex, vc, _showVertexLabels);
                vc.SetPosition(positions.TryGetValue(vertex, out var p) ? p : new Point());
            }
            if (!generateAllEdges) return;
            foreach (var edge in LogicCore.Graph.Edges)
                AddEdge(edge, new EdgeControl(VertexList[edge.Source], VertexList[edge.Target], edge), _showEdgeLabels);
        }
    }
}
