/*
 * Stores a WPF Color as an animatable parameter. Values are compared channel by channel and copied
 * together with their keyframes. The parameter is written as a ParamColorPicker node, with the
 * settings in its attributes and keyframes as its children, and read back from that same shape.
 * The UI type and the selected-color flag are held only in memory.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;

namespace AudioPlayback
{
    public class ParamColorPicker : ParamBase<Color>, IDisposable
    {
        public enum UIType { Normal, Compact, ColorKey };

        /// <summary>
        /// WriteToProject does not write uiType or dispSelectedColorView, and ReadFromXml does not
        /// read them, so both revert to constructor values after a save and load.
        /// </summary>
        UIType uiType_;

        public UIType uiType
        {
            get { return uiType_; }
            set { uiType_ = value; }
        }

        public bool dispSelectedColorView;

        public ParamColorPicker(string name, string code, Color default_value, bool disp_selectedColorView, string group)
            :
 base((name), (code), (default_value), (group))
        {
            dispSelectedColorView = disp_selectedColorView;
        }

        public override Color ValueNotAnimated
        {
            set
            {
                base.ValueNotAnimated = value;
            }
            get
            {
                return base.ValueNotAnimated;
            }
        }

        public override bool IsSameValue(Color a, Color b)
        {
            // Compares the four 8-bit channels; for example, alpha 255, red 0, green 128 and blue
            // 0 on both sides count as the same value.
            return ((((((a.A == b.A) && (a.R == b.R)))) && (a.G == b.G))) && (a.B == b.B);
        }
        public override void setValue(IParam var)
        {
            // Throws InvalidCastException when var is not a ParamColorPicker; Element.setParameter
            // only calls this after checking that the types are identical.
            setValueCore((ParamColorPicker)var);
        }
        public override object deepCopy()
        {
            // MemberwiseClone copies the Color by value; the clone is then passed as target, with
            // this as source, to CopyKeyframe.
            var color_picker_param = (ParamColorPicker)MemberwiseClone();
            ParamBase<Color>.CopyKeyframe(color_picker_param, this);
            return color_picker_param;
        }

        public override void WriteToProject(ProjectWriter writer)
        {
            writer.beginNode("ParamColorPicker");
            writer.writeAttribute("Name", Name);
            writer.writeAttribute("CharCode", CharCode);
            writer.writeAttribute("Enable", Enable.ToString());
            writer.writeAttribute("Animated", Animated.ToString());
            writer.writeAttribute("EditableKeyframes", EditableKeyframes.ToString());
            // Color.ToString produces the text that ReadFromXml turns back into a Color with
            // ColorConverter.
            writer.writeAttribute("ValueNotAnimated", ValueNotAnimated.ToString());
            foreach (IParamKeyframe<Color> obj in PrivateKeyframeList)
            {
                obj.save(writer);
            }
            writer.endNode();
        }


        public override void ReadFromXml(XmlReader reader)
        {
            // Every attribute is optional, and a missing one keeps the current value. bool.Parse
            // throws FormatException for text other than True or False in any letter case, and
            // ConvertFromString throws on text it cannot parse.
            Debug.Assert((((( reader.Name == "ParamColorPicker")
                            ) 
                          && reader.NodeType == XmlNodeType.Element)));
            string local_name = (reader.GetAttribute("Name"));
            if ((null != local_name))
            {
                Name = local_name;
            }
            string local_CharCode = (reader.GetAttribute("CharCode"));
            if ((null != local_CharCode))
            {
                CharCode = local_CharCode;
            }
            string local_Enable = (reader.GetAttribute("Enable"));
            if ((null != local_Enable))
            {
                Enable = (bool.Parse(local_Enable));
            }
            string local_Animated = (reader.GetAttribute("Animated"));
            if ((null != local_Animated))
            {
                Animated = (bool.Parse(local_Animated));
            }
            string local_EditableKeyframes = (reader.GetAttribute("EditableKeyframes"));
            if ((null != local_EditableKeyframes))
            {
                EditableKeyframes = (bool.Parse(local_EditableKeyframes));
            }
            string local_ValueNotAnimated = (reader.GetAttribute("ValueNotAnimated"));
            if ((null != local_ValueNotAnimated))
            {
                new System.Windows.Media.ColorConverter();
                ValueNotAnimated = (Color)System.Windows.Media.ColorConverter.ConvertFromString(local_ValueNotAnimated);
            }
            // Child elements are keyframes read by KeyframeFactory for Color, and null results are
            // skipped. The loop ends on this node's end element, when depth returns to its level,
            // or at end of input.
            if ((!reader.IsEmptyElement))
            {
                int parent_depth = reader.Depth;
                if ((reader.Read()))
                {
                    do
                    {
                        if ((reader.NodeType == XmlNodeType.Element))
                        {
                            // global:: reaches KeyframeFactory, which is declared outside any
                            // namespace.
                            var keyframe = global::KeyframeFactory.LoadKeyframe<Color>(reader);
                            if (null != keyframe)
                            {
                                PrivateKeyframeList.Add(keyframe);
                            }
                        }
                        else
                        {
                            if ((reader.NodeType == XmlNodeType.EndElement))
                            {
                                if (((reader.Name == "ParamColorPicker") && (reader.Depth == parent_depth)))
                                {
                                    break;
                                }
                            }
                        }
                    }
                    while (!(((reader.Depth <= parent_depth) || (false == reader.Read()))));
                }
            }
        }




        protected virtual void Dispose(bool disposing)
        {
            // do nothing
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }



}
