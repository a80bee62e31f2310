/*
 * Creates a keyframe for a generic value type from the XML element under the reader, choosing
 * among eight known keyframe kinds by the element name.
 */
using System.Xml;
using AudioPlayback;

class KeyframeFactory
{
    /// <summary>
    /// Returns null for any name not listed; the parameter readers skip null keyframes.
    /// </summary>
    public static IParamKeyframe<T0> LoadKeyframe<T0>(XmlReader reader)
    {
        IParamKeyframe<T0> keyframe = null;
        if (reader.Name == "LinearDoubleKeyframe")
        {
            // Every branch follows this pattern. The conversion with as gives null when the chosen
            // type does not implement IParamKeyframe<T0> for the requested T0. load runs only on a
            // non-null result, so a failed conversion returns null and leaves the reader on the
            // start element.
            keyframe = default(LinearDoubleKeyframe) as IParamKeyframe<T0>;
            if (null != keyframe)
            {
                keyframe.load(reader);
            }
        }
        else if (reader.Name == "LinearVector2Keyframe")
        {
            keyframe = default(LinearVector2Keyframe) as IParamKeyframe<T0>;
            if (null != keyframe)
            {
                keyframe.load(reader);
            }
        }
        else if (reader.Name == "StringKeyframe")
        {
            keyframe = default(StringKeyframe) as IParamKeyframe<T0>;
            if (null != keyframe)
            {
                keyframe.load(reader);
            }
        }
        else if (reader.Name == "LinearColorKeyframe")
        {
            keyframe = default(LinearColorKeyframe) as IParamKeyframe<T0>;
            if (null != keyframe)
            {
                keyframe.load(reader);
            }
        }
        else if (reader.Name == "BoolKeyframe")
        {
            keyframe = default(BoolKeyframe) as IParamKeyframe<T0>;
            if (null != keyframe)
            {
                keyframe.load(reader);
            }
        }
        else if (reader.Name == "BezierDoubleKeyframe")
        {
            keyframe = default(BezierDoubleKeyframe) as IParamKeyframe<T0>;
            if (null != keyframe)
            {
                keyframe.load(reader);
            }
        }
        else if (reader.Name == "BezierVector2Keyframe")
        {
            keyframe = default(BezierVector2Keyframe) as IParamKeyframe<T0>;
            if (null != keyframe)
            {
                keyframe.load(reader);
            }
        }
        else
        {
            if (reader.Name == "BezierColorKeyframe")
            {
                keyframe = default(BezierColorKeyframe) as IParamKeyframe<T0>;
                if (null != keyframe)
                {
                    keyframe.load(reader);
                }
            }
        }
        return keyframe;
    }

}
