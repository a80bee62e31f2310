/*
 * Stores a two-component vector as an animatable parameter that can shift or scale all its
 * keyframe values at once. It writes itself to a project as a ParamVector2 node, with separate X
 * and Y attributes followed by keyframe children. Both the setter of the value used outside
 * animation and deepCopy copy the vector instead of sharing it.
 */
using System.Diagnostics;
using System.Xml;

namespace AudioPlayback
{
    public class ParamVector2 : ParamBase<Vector2>
    {
        public ParamVector2(string name, string code, Vector2 default_val)
            :
 base((name), (code), (default_val))
        {
            // do nothing
        }
        public ParamVector2(string name, string code, float default_x, float default_y)
            :
 base((name), (code), (new Vector2(default_x, default_y)))
        {
            // do nothing
        }
        public override IParamKeyframe<Vector2> AddKeyframe(IParamKeyframe<Vector2> keyframe)
        {
            return base.AddKeyframe(keyframe);
        }
        /// <summary>
        /// Exact float equality on both components, with no tolerance.
        /// </summary>
        public override bool IsSameValue(Vector2 a, Vector2 b) { return a.x == b.x && a.y == b.y;}
        public override void setValue(IParam var)
        {
            setValueCore((ParamVector2)var);
        }
        public override object deepCopy()
        {
            // MemberwiseClone alone would leave both parameters pointing at one Vector2. Assigning
            // a deep copy through the setter gives the clone its own vector, so changing x on one
            // does not move the other.
            var vector2_x = (ParamVector2)MemberwiseClone();
            vector2_x.ValueNotAnimated = (Vector2)(ValueNotAnimated.deepCopy());
            ParamBase<Vector2>.CopyKeyframe(vector2_x, this);
            return vector2_x;
        }


        public override Vector2 ValueNotAnimated
        {
            set
            {
                // The setter stores a copy, so later changes to the caller's vector do not reach
                // this parameter; the getter, however, returns the stored instance itself.
                base.ValueNotAnimated = (Vector2)value.deepCopy();
            }
            get
            {
                return base.ValueNotAnimated;
            }
        }
        // ShiftKeyframeValue Method definition
        public void ShiftKeyframeValue(Vector2 shift_value)
        {
            // The lock is held for the whole loop and released in finally even if a keyframe
            // assignment throws. Example: keyframes (1, 2) and (0, 5) shifted by (3, -1) become
            // (4, 1) and (3, 4).
            @lock();
            try
            {
                foreach (var keyframe in (PrivateKeyframeList))
                {
                    // Each keyframe gets a new Vector2 rather than having its existing one changed
                    // in place.
                    keyframe.Value = new Vector2((keyframe.Value.x + shift_value.x), (keyframe.Value.y + shift_value.y));
                }
            }
            finally
            {
                unLock();
            }
        }


        // MultiplyKeyframeValue Method definition
        public void MultiplyKeyframeValue(Vector2 multiply_value)
        {
            @lock();
            try
            {
                foreach (var keyframe in (PrivateKeyframeList))
                {
                    // Component-wise product, not a dot product: (2, 3) multiplied by (0.5, 2)
                    // becomes (1, 6).
                    keyframe.Value = new Vector2((keyframe.Value.x * multiply_value.x), (keyframe.Value.y * multiply_value.y));
                }
            }
            finally
            {
                unLock();
            }
        }

        public override void WriteToProject(ProjectWriter writer)
        {
            writer.beginNode("ParamVector2");
            writer.writeAttribute("Name", Name);
            writer.writeAttribute("CharCode", CharCode);
            writer.writeAttribute("Enable", Enable.ToString());
            writer.writeAttribute("Animated", Animated.ToString());
            writer.writeAttribute("EditableKeyframes", EditableKeyframes.ToString());
            // x and y are saved as two attributes, each from float.ToString, and read back
            // separately with float.Parse.
            writer.writeAttribute("ValueNotAnimatedX", ValueNotAnimated.x.ToString());
            writer.writeAttribute("ValueNotAnimatedY", ValueNotAnimated.y.ToString());
            foreach (IParamKeyframe<Vector2> obj in PrivateKeyframeList)
            {
                obj.save(writer);
            }
            writer.endNode();
        }

        public override void ReadFromXml(XmlReader reader)
        {
            Debug.Assert(((reader.Name == "ParamVector2") && (reader.NodeType == XmlNodeType.Element)));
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
            string local_ValueNotAnimated_X = (reader.GetAttribute("ValueNotAnimatedX"));
            if ((null != local_ValueNotAnimated_X))
            {
                // Assigns straight into the instance the getter returns. The compiler accepts this
                // only because Vector2 is a class, and the change updates the stored value without
                // going through the copying setter.
                ValueNotAnimated.x = (float.Parse(local_ValueNotAnimated_X));
            }
            string local_ValueNotAnimated_Y = (reader.GetAttribute("ValueNotAnimatedY"));
            if ((null != local_ValueNotAnimated_Y))
            {
                ValueNotAnimated.y = (float.Parse(local_ValueNotAnimated_Y));
            }
            // Keyframe children are read by KeyframeFactory for Vector2, skipping null results.
            // Reading continues until this node's end element, a return to its depth, or end of
            // input.
            if ((!reader.IsEmptyElement))
            {
                int parent_depth = reader.Depth;
                if ((reader.Read()))
                {
                    do
                    {
                        if ((reader.NodeType == XmlNodeType.Element))
                        {
                            var keyframe = global::KeyframeFactory.LoadKeyframe<Vector2>(reader);
                            if (null != keyframe)
                            {
                                PrivateKeyframeList.Add(keyframe);
                            }
                        }
                        else
                        {
                            if ((reader.NodeType == XmlNodeType.EndElement))
                            {
                                if (((reader.Name == "ParamVector2") && (reader.Depth == parent_depth)))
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
    }
}
