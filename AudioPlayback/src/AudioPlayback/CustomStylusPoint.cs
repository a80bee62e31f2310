/*
 * Pairs each stylus point's position and pressure with a plot time. Points and whole collections
 * can be converted back to WPF stylus types, which drops the time.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;


namespace AudioPlayback
{
public class CustomStylusPoint
{
	private long plot_time;
	public double X;
	public double Y;
	public float PressureFactor;
	
    public CustomStylusPoint(long plot_time, StylusPoint plot_point)
    {
		this.plot_time = plot_time;
		this.X = plot_point.X;
		this.Y = plot_point.Y;
		this.PressureFactor = plot_point.PressureFactor;
    }
	
	public long PlotTime {
		get { return this.plot_time; }
	}

	public StylusPoint ConvertToStylusPoint()
	{
		StylusPoint stylus_point = new StylusPoint();
		stylus_point.X = this.X;
		stylus_point.Y = this.Y;
		// StylusPoint throws when PressureFactor is outside 0 to 1, so the stored values must stay
		// in that range.
		stylus_point.PressureFactor = this.PressureFactor;
		
		return stylus_point;
	}
}


public class CustomStylusPointCollection : Collection<CustomStylusPoint> 
{
	public CustomStylusPointCollection Clone()
	{
		CustomStylusPointCollection stylus_points = new CustomStylusPointCollection();
		foreach (CustomStylusPoint stylus_point in this) {
			// Adds the same point objects, so the copy is a new list over shared points.
			stylus_points.Add(stylus_point);
		}
		
		return stylus_points;
	}
	
	public StylusPointCollection ConvertToStylusPointCollection()
	{
		StylusPointCollection stylus_points = new StylusPointCollection();
		foreach (CustomStylusPoint stylus_point in this) {
			stylus_points.Add(stylus_point.ConvertToStylusPoint());
		}
		return stylus_points;
	}
}
}
