/*
 * Two plain holder classes each pair a display name and a group label with either an ink editing
 * mode and tip text, or a stylus tip shape and a stroke style mode. Each constructor copies its
 * arguments into matching public fields, which callers can still change afterwards.
 */
using System.IO; // need for file operation
using System.Threading; // need for sync operation
using System.Runtime.InteropServices; // need for unmanaged C++ export
using System.Reflection; // need for dynamic method accessing
using System.Timers; // need for timer class
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace AudioPlayback
{
    public class DigitalInkEditingModeListParam
    {
        public string itemName;
        public string itemGroup;
        public DigitalInkEditingMode itemMode;
        public string itemTips;

        public DigitalInkEditingModeListParam(
            string name,
            string group,
            DigitalInkEditingMode mode,
            string tips)
        {
            itemName = name;
            itemGroup = group;
            itemMode = mode;
            itemTips = tips;
        }
    }

    /// <summary>
    /// Unlike the editing-mode entry, this one has no tips string, and the shape and style mode are
    /// stored without any check that they fit together.
    /// </summary>
    public class InkCanvasShapePresetListParam
    {
        public string itemName;
        public string itemGroup;
        public StylusTip itemShape;
        public StrokeStyleMode itemStyleMode;

        public InkCanvasShapePresetListParam(
            string name,
            string group,
            StylusTip shape,
            StrokeStyleMode style_mode)
        {
            itemName = name;
            itemGroup = group;
            itemShape = shape;
            itemStyleMode = style_mode;
        }
    }
}
