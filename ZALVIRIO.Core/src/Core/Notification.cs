/*
 * Holds plain data records whose properties are set through the inherited SetProperty from
 * BasePropertyChanged: notification messages, a relation line between two entities, a root model
 * configuration that carries child configurations, and a timestamped position-and-size tuple.
 * RelationData is the only type here that listens to other objects. It subscribes to each assigned
 * entity's PropertyChanged so that a "ZPos" change on either end is re-announced as changes to its
 * derived line coordinates and Rect. SpatioTemporalTuple takes its position, size and time from a
 * Bounds value. It defines equality and hashing by Id together with LastModifiedTime.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using ZALVIRIO.Semantic.Core;
using ZALVIRIO.Semantic.Spatial;

namespace ZALVIRIO.Core
{
    /// <summary>
    /// Message record tagged with a semantic action kind, a UTC time, and string ids for the
    /// entity, space, owner and changer involved. The string fields start as empty strings rather
    /// than null.
    /// </summary>
    public class Notification : BasePropertyChanged
    {
        private SemanticActionKinds _kind = SemanticActionKinds.None;
        public SemanticActionKinds Kind
        {
            get => _kind; set => SetProperty(value, ref _kind);
        }

        private DateTime _time = DateTime.UtcNow;
        public DateTime Time
        {
            get => _time; set => SetProperty(value, ref _time);
        }

        private string _message = string.Empty;
        private string _title = string.Empty;
        public string Title
        {
            get => _title; set => SetProperty(value, ref _title);
        }
        public string Message
        {
            get => _message; set => SetProperty(value, ref _message);
        }

        private string _entityId = string.Empty;
        private string _spaceId = string.Empty;
        private string _ownerId = string.Empty;
        private string _changerId = string.Empty;
        private string _data = string.Empty;
        private string _info = string.Empty;
        /// <summary>
        /// The getter rebuilds the value from title and message on every read, so a value assigned
        /// through the setter is replaced at the next get. A notification with title "Saved" and
        /// message "ok" reads as "Saved ok"; with no title it reads " ok", with a leading space.
        /// </summary>
        public string Info
        {
            get
            {
                _info = _title + " " + _message;
                return _info;
            }
            set => SetProperty(value, ref _info);
        }


        private string _userName = string.Empty;
        public string UserName
        {
            get => this._userName; set => SetProperty(value, ref _userName);
        }

        public string EntityId
        {
            get => this._entityId; set => SetProperty(value, ref _entityId);
        }

        public string SpaceId
        {
            get => this._spaceId; set => SetProperty(value, ref _spaceId);
        }

        public string UIdOwner
        {
            get => this._ownerId; set => SetProperty(value, ref _ownerId);
        }

        public string UIdChanger
        {
            get => this._changerId; set => SetProperty(value, ref _changerId);
        }
        public string Data
        {
            get => this._data; set => SetProperty(value, ref _data);
        }

        /// <summary>
        /// Title, UserName and the owner and changer ids are not parameters, so they keep their
        /// empty-string defaults. Time is set again here, so it reflects construction time.
        /// </summary>
        public Notification(string message = "", string entityId = "", string spaceId = "", string data = "", SemanticActionKinds kind = SemanticActionKinds.None)
        {
            Message = message;
            EntityId = entityId;
            SpaceId = spaceId;
            Data = data;
            Kind = kind;
            Time = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Describes a line from Source to Target, with coordinates taken from each entity's ZPos. Both
    /// entities must be assigned before X1, X2, Y1, Y2, Rect or HeadShape are read, since these
    /// dereference them without null checks.
    /// </summary>
    public class RelationData : BasePropertyChanged
    {
        internal IEntity target;
        public IEntity Target
        {
            get { return target; }
            set
            {
                SetProperty(value, ref target);
                // A handler is added each time a non-null entity is assigned. Moving the target's
                // ZPos therefore refreshes bindings on the head end and on Rect.
                if (value != null)
                    value.PropertyChanged += (o, e) =>
                     {
                         if (e.PropertyName == "ZPos")
                         {
                             Changed("X2");
                             Changed("Y2");
                             Changed("Rect");
                         }
                     };
            }
        }

        internal IEntity source;
        public IEntity Source
        {
            get { return source; }
            set
            {
                SetProperty(value, ref source);
                // Mirrors the Target setter for the tail end, re-announcing X1, Y1 and Rect when
                // the source's ZPos changes.
                if (value != null)
                    value.PropertyChanged += (o, e) =>
                    {
                        if (e.PropertyName == "ZPos")
                        {
                            Changed("X1");
                            Changed("Y1");
                            Changed("Rect");
                        }
                    };
            }
        }


        public bool To { get; set; }
        public string RelationshipKind { get; set; }
        public bool IsLive { get; set; }

        public double Correction => 5.0;
        /// <summary>
        /// Endpoints are offset from the value of ZPos.GetCenter(): X by Correction (5) and Y by 1.
        /// A center at (100, 50) gives an endpoint of (95, 49).
        /// </summary>
        public double X1 => Source.ZPos.GetCenter().X - Correction;
        public double X2 => Target.ZPos.GetCenter().X - Correction;
        public double Y1 => Source.ZPos.GetCenter().Y - 1;
        public double Y2 => Target.ZPos.GetCenter().Y - 1;
        public ZoomableSpaceTemplateShapes HeadShape => Target.Shape;

        public double HeadShapeRadius => 40;
        public Rect Rect
        {
            get
            {
                double x1, x2;
                // Corners are paired by comparing the raw ZPos X and Y of the two entities, not
                // the adjusted endpoints. Rect(Point, Point) yields the smallest rectangle
                // containing both points, so the result spans the two adjusted endpoints.
                // Endpoints (95, 49) and (195, 149) give a rect at (95, 49) of size 100 by 100.
                if (Source.ZPos.X >= Target.ZPos.X) { x1 = X1; x2 = X2; }
                else { x2 = X1; x1 = X2; }
                double y1, y2;
                if (Source.ZPos.Y >= Target.ZPos.Y) { y1 = Y1; y2 = Y2; }
                else { y2 = Y1; y1 = Y2; }
                return new Rect(new Point(x1, y1), new Point(x2, y2));
            }
        }
    }

    /// <summary>
    /// The constructor starts ModelsConfigurations as an empty list, so callers can add to it
    /// without a null check.
    /// </summary>
    public class RootModelConfiguration : ModelConfiguration
    {
        public List<ModelConfiguration> ModelsConfigurations { get; set; }
        public RootModelConfiguration()
        {
            ModelsConfigurations = new List<ModelConfiguration>();
        }

        public string UID { get; set; } //uid of whom this model was created for
    }

    /// <summary>
    /// Snapshot of an item's position, size and last change time, keyed for storage by the file
    /// name passed to the constructor.
    /// </summary>
    public class SpatioTemporalTuple : BasePropertyChanged, ITemporal, IComparable
    {

        public string StorageRecordKey { get; set; }

        private string _Id;
        public string Id
        {
            get { return _Id; }
            // Equal values are ignored. Otherwise the field is stored and the value is passed to
            // SetProperty; the same pattern is used by each setter in this class.
            set { if (value != _Id) { _Id = value; SetProperty(value, ref _Id); } }
        }

        private DateTime _TLChange;
        public DateTime LastModifiedTime
        {
            get { return _TLChange; }
            set { if (value != _TLChange) { _TLChange = value; SetProperty(value, ref _TLChange); } }
        }

        private double _Top;
        public double Y
        {
            get { return _Top; }
            set { if (value != _Top) { _Top = value; SetProperty(value, ref _Top); } }
        }

        private double _Left;
        public double X
        {
            get { return _Left; }
            set { if (value != _Left) { _Left = value; SetProperty(value, ref _Left); } }
        }

        private double _Height;
        public double Height
        {
            get { return _Height; }
            set { if (value != _Height) { _Height = value; SetProperty(value, ref _Height); } }
        }

        private double _Width;
        public double Width
        {
            get { return _Width; }
            set { if (value != _Width) { _Width = value; SetProperty(value, ref _Width); } }
        }


        private ZALVIRIO.Semantic.Core.SemanticActionKinds _SemanticAction;
        public ZALVIRIO.Semantic.Core.SemanticActionKinds SemanticAction
        {
            get { return _SemanticAction; }
            set
            {
                if (value != _SemanticAction) { _SemanticAction = value; SetProperty(value, ref _SemanticAction); }
            }
        }
        public bool IsList { get; set; }
        public bool IsAppSourceBoundList { get; set; }
        public System.Windows.Media.Media3D.Bounds Bounds { get; set; }
        /// <summary>
        /// Id is not set here, so a new tuple has a null Id until assigned. Until then Equals
        /// returns false and CompareTo returns -1.
        /// </summary>
        public SpatioTemporalTuple(string fileName, System.Windows.Media.Media3D.Bounds bounds)
        {
            this.Bounds = bounds;
            this.StorageRecordKey = fileName;
            this.X = bounds.Location.X;
            this.Y = bounds.Location.Y;
            this.LastModifiedTime = bounds.TLChange;
            this.Width = bounds.SizeX;
            this.Height = bounds.SizeY;
        }

        public bool IsLive => true;

        /// <summary>
        /// Renders only the time as a 20-digit string: four-digit year, then month, day, hour,
        /// minute and second, then six digits of fractional seconds.
        /// </summary>
        public override string ToString()
        {
            return this.LastModifiedTime.ToString("yyyyMMddHHmmssffffff");
        }

        /// <summary>
        /// Returns 0 only when both Ids are non-empty and both Id and LastModifiedTime match.
        /// Returns 1 for any other pair with non-empty Ids, and -1 for null, another type, or an
        /// empty Id on either side.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj != null)
            {
                var item = obj as SpatioTemporalTuple;
                if (item != null)
                {
                    if (!string.IsNullOrEmpty(this.Id) && !string.IsNullOrEmpty(item.Id))
                    {
                        if (this.Id == item.Id && LastModifiedTime == item.LastModifiedTime) return 0;
                        return 1;
                    }
                    return -1;
                }
                return -1;
            }
            return -1;

        }

        /// <summary>
        /// Two tuples are equal only when both have non-empty, equal Ids and identical
        /// LastModifiedTime. A tuple with a null or empty Id is not equal even to itself.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj != null)
            {
                var item = obj as SpatioTemporalTuple;
                if (item != null)
                {
                    if (!string.IsNullOrEmpty(this.Id) && !string.IsNullOrEmpty(item.Id))
                    {
                        if (this.Id == item.Id && LastModifiedTime == item.LastModifiedTime) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same two members as Equals, so equal tuples hash alike. A null Id adds 0,
        /// giving 637 plus the time's hash, with overflow wrapping in the default unchecked
        /// context.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 13;
            hash = (hash * 7) + (Id?.GetHashCode() ?? 0);
            hash = (hash * 7) + LastModifiedTime.GetHashCode();
            return hash;
        }
    }
}
