/*
 * Holds a rectangle given by two corner points and a live flag, and tells data-bound listeners
 * whenever one of these changes. The coordinates can be read back as offsets or converted into a
 * WPF Rect.
 */
namespace ZALVIRIO.Semantic.Spatial;

using System.ComponentModel;
using System.Windows;

public class MinimapItem : INotifyPropertyChanged
{
    private double _x1 = 0;
    public double X1
    {
        get { return _x1; }
        set
        {
            // The value is stored and the event raised on every set, even when the value has not
            // changed.
            _x1 = value;
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("X1"));
        }
    }
    
    private double _y1 = 0;
    public double Y1
    {
        get { return _y1; }
        set
        {
            _y1 = value;
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("Y1"));
        }
    }
    
    private double _x2 = 0;
    public double X2
    {
        get { return _x2; }
        set
        {
            _x2 = value;
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("X2"));
        }
    }
    
    private double _y2 = 0;
    public double Y2
    {
        get { return _y2; }
        set
        {
            _y2 = value;
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("Y2"));
        }
    }
    
    private bool _isLive = false;
    public bool IsLive
    {
        get { return _isLive; }
        set
        {
            _isLive = value;
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("IsLive"));
        }
    }
    
    /// <summary>
    /// Setting this raises no PropertyChanged, so bound views do not see later changes to it.
    /// </summary>
    public string EntityId { get; set; }
    
    /// <summary>
    /// These mirror X1 and Y1 but raise no change notification of their own.
    /// </summary>
    public double OffsetX { get { return X1; } }
    public double OffsetY { get { return Y1; } }
    
    public Rect ToRect()
    {
        // For example, X1 = 10 and X2 = 30 give a width of 20. If X2 is less than X1 (or Y2 less
        // than Y1), the size is negative and the Rect constructor throws.
        double w = X2 - X1;
        double h = Y2 - Y1;
        
        Rect r = new Rect(X1, Y1, w, h);
        return r;
    }
    
    public event PropertyChangedEventHandler PropertyChanged;
}
