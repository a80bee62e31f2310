/*
 * Holds a stroke in plain fields (its drawing settings, its timed points and a Guid) and turns it
 * into a GUIDStroke when it is drawn. The drawingAttributes property unpacks a WPF
 * DrawingAttributes into separate fields on set and builds a new one on each get. Clone copies the
 * settings and the point list into a new CustomStroke, and ConvertToStroke rebuilds a
 * StylusPointCollection from the stored points.
 */
using System;
using System.Windows.Media;
using System.Windows.Ink;

namespace AudioPlayback
{
public class CustomStroke
{
	private Color _drawing_attributes_color;
	private bool _drawing_attributes_fit_to_curve;
	private double _drawing_attributes_height;
	private bool _drawing_attributes_ignore_pressure;
	private bool _drawing_attributes_is_highlighter;
	private StylusTip _drawing_attributes_stylus_tip;
	private Matrix _drawing_attributes_stylus_tip_transform;
	private double _drawing_attributes_width;

    public Guid Guid;
	/// <summary>
	/// Each get returns a new object, so changing a property on the result leaves this stroke
	/// unchanged. Assign the whole object back to keep the change.
	/// </summary>
	public DrawingAttributes drawingAttributes {
		get {
			DrawingAttributes drawing_attributes = new DrawingAttributes();
			drawing_attributes.Color = this._drawing_attributes_color;
			drawing_attributes.FitToCurve = this._drawing_attributes_fit_to_curve;
			drawing_attributes.Height = this._drawing_attributes_height;
			drawing_attributes.IgnorePressure = this._drawing_attributes_ignore_pressure;
			drawing_attributes.IsHighlighter = this._drawing_attributes_is_highlighter;
			drawing_attributes.StylusTip = this._drawing_attributes_stylus_tip;
			drawing_attributes.StylusTipTransform = this._drawing_attributes_stylus_tip_transform;
			drawing_attributes.Width = this._drawing_attributes_width;
			return drawing_attributes;
		}
		set {
			this._drawing_attributes_color = value.Color;
			this._drawing_attributes_fit_to_curve = value.FitToCurve;
			this._drawing_attributes_height = value.Height;
			this._drawing_attributes_ignore_pressure = value.IgnorePressure;
			this._drawing_attributes_is_highlighter = value.IsHighlighter;
			this._drawing_attributes_stylus_tip = value.StylusTip;
			this._drawing_attributes_stylus_tip_transform = value.StylusTipTransform;
			this._drawing_attributes_width = value.Width;
		}
    }
    
    /// <summary>
    /// These write-only setters change only the width or the height and leave the other settings as
    /// they are.
    /// </summary>
    public double drawingAttributesWidth {
    	set { this._drawing_attributes_width = value; }
    }
    
    public double drawingAttributesHeight {
    	set { this._drawing_attributes_height = value; }
    }
    
    private CustomStylusPointCollection _custom_stylus_points;
    public CustomStylusPointCollection CustomStylusPoints {
    	get { return this._custom_stylus_points; }
    }
    
    public CustomStroke(CustomStylusPointCollection stylus_points, DrawingAttributes drawing_attributes, Guid guid)
    {
		this.drawingAttributes = drawing_attributes;
		this._custom_stylus_points = stylus_points;
		this.Guid = guid;
	}
	/// <summary>
	/// Guid keeps its default value, Guid.Empty, until a caller sets it.
	/// </summary>
	public CustomStroke()
	{
		this.drawingAttributes = new DrawingAttributes();
		this._custom_stylus_points = new CustomStylusPointCollection();
	}
	
	public CustomStroke Clone()
	{
		CustomStroke cloned_custom_stroke = new CustomStroke();
		cloned_custom_stroke.drawingAttributes = this.drawingAttributes.Clone();
		// The new collection holds the same CustomStylusPoint objects, so changing a point's X, Y
		// or pressure shows in both strokes.
		cloned_custom_stroke._custom_stylus_points = this._custom_stylus_points.Clone();
		cloned_custom_stroke.Guid = this.Guid;
		return cloned_custom_stroke;
	}
	
	public GUIDStroke ConvertToStroke()
	{
		// A WPF Stroke cannot be built from an empty StylusPointCollection, so a stroke without
		// points yields null, which callers must check.
		if (this._custom_stylus_points.Count > 0) {
			GUIDStroke stroke = new GUIDStroke(_custom_stylus_points.ConvertToStylusPointCollection());
			// The converted points carry no plot times; those stay only in CustomStylusPoints.
			stroke.DrawingAttributes = this.drawingAttributes;
			stroke.Guid = this.Guid;
			return stroke;
		} else {
			return null;
		}
	}
}
}
