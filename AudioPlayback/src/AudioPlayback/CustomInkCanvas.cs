/*
 * Keeps a GUIDStrokeCollection alongside the InkCanvas's own Strokes so that each stroke on the
 * canvas can be found again by its Guid. The methods that change the set update both collections
 * together: SetGuidStrokes replaces them, AddGuidStrokes and RemoveGuidStrokes apply changes, and
 * RemoveGuidStroke deletes one entry by Guid and returns it. SelectGuidStrokes and GetGuidStrokes
 * translate between the two kinds of stroke, relying on GUIDStroke.ConvertToStroke and on Stroke
 * equality to match entries.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Controls;


namespace AudioPlayback
{
public class CustomInkCanvas : InkCanvas 
{
	/// <summary>
	/// The list of strokes that matches Strokes. It is public, so changes made to it from outside
	/// do not update Strokes.
	/// </summary>
	public GUIDStrokeCollection GUIDStrokes;

	public CustomInkCanvas()
	{
    	GUIDStrokes = new GUIDStrokeCollection();
    }

	public void SetGuidStrokes(GUIDStrokeCollection guid_set)
	{
        // これまでのGUIDStrokesをクリアする。
        GUIDStrokes.Clear();

        StrokeCollection strokes = new StrokeCollection();
        foreach(GUIDStroke guid_stroke in guid_set) {
            GUIDStrokes.Add(guid_stroke);
            strokes.Add(guid_stroke.ConvertToStroke());
        }

        // Assigns a newly built collection instead of changing the old one, so the canvas holds
        // exactly the converted strokes, in the order of guid_set.
        Strokes = strokes;
    }

    public void AddGuidStrokes(GUIDStrokeCollection guid_added)
    {
        foreach (GUIDStroke guid_stroke in guid_added) {
            // The Contains checks skip entries that are already present, so applying the same
            // additions twice adds no duplicates to either collection.
            if (!GUIDStrokes.Contains(guid_stroke)) GUIDStrokes.Add(guid_stroke);

            Stroke stroke = guid_stroke.ConvertToStroke();
            if (!Strokes.Contains(stroke)) Strokes.Add(stroke);
        }
        return;
    }

    public void RemoveGuidStrokes(GUIDStrokeCollection guid_removed)
    {
        foreach (GUIDStroke guid_stroke in guid_removed) {
            if (GUIDStrokes.Contains(guid_stroke)) GUIDStrokes.Remove(guid_stroke);

            Stroke stroke = guid_stroke.ConvertToStroke();
            if (Strokes.Contains(stroke)) Strokes.Remove(stroke);
        }
        return;
    }
    
    public GUIDStroke RemoveGuidStroke(Guid guid)
    {
        foreach (GUIDStroke guid_stroke in GUIDStrokes) {
            if (guid_stroke.Guid == guid) {
                Stroke stroke = guid_stroke.ConvertToStroke();
                if (Strokes.Contains(stroke)) Strokes.Remove(stroke);
                GUIDStrokes.Remove(guid_stroke);
                // Returning right after the removals means the loop never moves on over the
                // collection it just changed. Only the first stroke with this Guid is removed, and
                // null comes back when no stroke matches.
                return guid_stroke;
            }
        }
        
        return null;
    }
    
    public void SelectGuidStrokes(GUIDStrokeCollection guid_selected)
    {
        StrokeCollection strokes = new StrokeCollection();
        foreach (GUIDStroke guid_stroke in guid_selected) {
            strokes.Add(guid_stroke.ConvertToStroke());
        }
        
        // InkCanvas.Select accepts only strokes held in this canvas's Strokes, so the converted
        // strokes must match elements already there.
        Select(strokes);
    }
    
    public GUIDStrokeCollection GetGuidStrokes(StrokeCollection targets)
    {
        GUIDStrokeCollection guid_targets = new GUIDStrokeCollection();
        foreach (Stroke target_stroke in targets) {
            foreach (GUIDStroke guid_stroke in GUIDStrokes) {
                // Each target maps to at most one GUIDStroke, the first equal one. Targets with no
                // match are left out, so the result can be shorter than targets.
                if (target_stroke.Equals(guid_stroke)) {
                    guid_targets.Add(guid_stroke);
                    break;
                }
            }
        }
        
        return guid_targets;
    }
	
}
}
