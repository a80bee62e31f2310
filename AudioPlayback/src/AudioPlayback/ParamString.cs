/*
 * Holds a free-text string parameter. Each constructor and deepCopy give the default and
 * unanimated values their own string instances through string.Copy. The value round-trips through
 * a ParamString element together with the name, flags and keyframes.
 */
using System;
using System.Diagnostics;
using System.Xml;

namespace AudioPlayback
{
	// string型のパラメータ
	public class ParamString : ParamBase<string>
	{
		public ParamString() :
			this(null, null, "")
		{
		}

		public ParamString(string name, string code, string default_val) :
			base(name, code, default_val)
		{
			// string.Copy throws ArgumentNullException on null, so default_val must not be null;
			// the parameterless constructor passes an empty string.
			DefaultValue = string.Copy(default_val);
			ValueNotAnimated = string.Copy(default_val); // 不動画時の値
		}

		public ParamString(string name, string code, string default_val, bool is_visible) :
			base(name, code, default_val, is_visible)
		{
			DefaultValue = string.Copy(default_val);
			ValueNotAnimated = string.Copy(default_val); // 不動画時の値
		}

		public ParamString(string name, string code, string default_val, string group_name) :
			base(name, code, default_val, group_name)
		{
			DefaultValue = string.Copy(default_val);
			ValueNotAnimated = string.Copy(default_val); // 不動画時の値
		}

		public override bool IsSameValue(string a, string b)
		{
			// a must not be null, and a null b compares as different. CompareTo is
			// culture-sensitive.
			return (0 == a.CompareTo(b));
		}

		public override void setValue(IParam var)
		{
			setValueCore((ParamString)var);
		}

		public override object deepCopy()
		{
			ParamString param = MemberwiseClone() as ParamString;
			// MemberwiseClone leaves both objects holding the same string references; these calls
			// give the copy separate instances before its keyframes are copied.
			param.DefaultValue = string.Copy(DefaultValue);
			param.ValueNotAnimated = string.Copy(ValueNotAnimated);
			CopyKeyframe(param, this);
			return param as object;
		}

		public override void WriteToProject(ProjectWriter writer)
		{
			writer.beginNode("ParamString");
			writer.writeAttribute("Name", this.Name);
			writer.writeAttribute("CharCode", this.CharCode);
			writer.writeAttribute("Enable", this.Enable.ToString());
			writer.writeAttribute("Animated", this.Animated.ToString());
			writer.writeAttribute("EditableKeyframes", this.EditableKeyframes.ToString());
			// The value is written unconverted, and ReadFromXml assigns the attribute back as is.
			writer.writeAttribute("ValueNotAnimated", this.ValueNotAnimated);
			foreach (var key in PrivateKeyframeList)
			{
				key.save(writer);
			}
			writer.endNode();
		}

		public override void ReadFromXml(XmlReader reader)
		{
			if (!(reader.Name == "ParamString" && reader.NodeType == XmlNodeType.Element))
			{
				Debug.Assert(false);
			}

			String attr = reader.GetAttribute("Name");
			if (null != attr)
			{
				Name = attr;
			}
			attr = reader.GetAttribute("CharCode");
			if (null != attr)
			{
				CharCode = attr;
			}

			attr = reader.GetAttribute("Enable");
			if (null != attr)
			{
				Enable = Boolean.Parse(attr);
			}
			attr = reader.GetAttribute("Animated");
			if (null != attr)
			{
				Animated = Boolean.Parse(attr);
			}
			attr = reader.GetAttribute("EditableKeyframes");
			if (null != attr)
			{
				EditableKeyframes = Boolean.Parse(attr);
			}
			attr = reader.GetAttribute("ValueNotAnimated");
			if (null != attr)
			{
				// A missing attribute keeps the value set by the constructor.
				this.ValueNotAnimated = attr;
			}

			if (!reader.IsEmptyElement)
			{
				// This is the depth of the ParamString start tag. The loop ends at the end tag on
				// this depth, or once the reader is no longer deeper than it.
				int dpth = reader.Depth;
				if (reader.Read())
				{
					do
					{
						if (reader.NodeType == XmlNodeType.Element)
						{
							// Each child element is handed to KeyframeFactory, and null results
							// are skipped.
							IParamKeyframe<string> key = KeyframeFactory.LoadKeyframe<string>(reader);
							if (null != key)
								this.PrivateKeyframeList.Add(key);
						}
						else if (reader.NodeType == XmlNodeType.EndElement &&
								 reader.Name == "ParamString" &&
								 reader.Depth == dpth)
						{
							break;
						}
					} while (reader.Depth > dpth && reader.Read());
				}
			}
		}
	}

}
