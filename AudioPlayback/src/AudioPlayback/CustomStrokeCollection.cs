/*
 * Groups CustomStrokes and provides copying, conversion to a GUIDStrokeCollection for display, and
 * lookup of the point times of one stroke.
 */
using System;
using System.Collections.ObjectModel;


namespace AudioPlayback
{
public class CustomStrokeCollection : Collection<CustomStroke> 
{
	public CustomStrokeCollection Clone()
	{
		CustomStrokeCollection cloned_customstrokecollection = new CustomStrokeCollection();
		foreach (CustomStroke stroke in this) {
			cloned_customstrokecollection.Add(stroke.Clone());
		}
		return cloned_customstrokecollection;
	}
	
	/// <summary>
	/// Strokes with no points convert to null and are skipped, so a stroke's position in the result
	/// can differ from its position here.
	/// </summary>
	public GUIDStrokeCollection ConvertToStrokeCollection()
	{
		GUIDStrokeCollection strokes = new GUIDStrokeCollection();
		foreach (CustomStroke customstroke in this) {
			GUIDStroke stroke = customstroke.ConvertToStroke();
			if (stroke != null) strokes.Add(stroke);
		}
		
		return strokes;
	}
	
	/// <summary>
	/// Appends the same stroke objects, not clones.
	/// </summary>
	public void Add(CustomStrokeCollection target)
	{
		foreach (CustomStroke stroke in target) {
			this.Add(stroke);
		}
	}
	
	/// <summary>
	/// For a stroke whose three points were plotted at 100, 120 and 140, the result is {100, 120,
	/// 140}. An idx at or past Count gives null, while a negative idx makes the indexer throw.
	/// </summary>
	public long[] GetPlotTimeArray(int idx)
	{
		if (idx < this.Count) {
			
			int num_of_custom_stylus_points = this[idx].CustomStylusPoints.Count;
			long[] array_of_plot_times = new long[num_of_custom_stylus_points];
			for (int i = 0; i < num_of_custom_stylus_points; i++) {
				array_of_plot_times[i] = this[idx].CustomStylusPoints[i].PlotTime;
			}
			return array_of_plot_times;
		}
		
		return null;
	}
}
}
