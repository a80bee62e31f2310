/*
 * Holds a boolean parameter shown as a check box, with optional labels for its two states. It
 * writes its name, flags, unanimated value and keyframes as one ParamCheckBox element, and
 * ReadFromXml reads the same element back, so the attribute names in the two methods must stay in
 * step. deepCopy and setValue pass the keyframe and shared-state work to inherited helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using System.Windows.Media.Animation;

using System.Windows;


namespace AudioPlayback
{
	public class ParamCheckBox : ParamBase<bool>, IDisposable
	{
		/// <summary>
		/// Optional state labels: index 0 names the checked state and index 1 the unchecked one.
		/// Entries past the second are not read here.
		/// </summary>
		private List<string> stringItem;

		public ParamCheckBox()
			: this(null, null, false, "")
		{
		}

		public ParamCheckBox(String name, String code, bool default_value, String group)
			: base(name, code, default_value, group)
		{
			this.stringItem = null;
		}

		public ParamCheckBox(String name, String code, bool default_value, List<String> item, String group)
			: base(name, code, default_value, group)
		{
			stringItem = item;
		}

		// プロパティ
		public List<string> paramItem { get { return stringItem; } }
		/// <summary>
		/// Picks the label for the unanimated value. With items {"Show", "Hide"} and false it
		/// returns "Hide". With fewer than two items, or none at all, it falls back to "ON" or
		/// "OFF".
		/// </summary>
		public String checkedName
		{
			get
			{
				if (this.stringItem != null && 2 <= this.stringItem.Count)
				{
					if (this.ValueNotAnimated == true)
					{
						return this.stringItem[0];
					}
					else
					{
						return this.stringItem[1];
					}
				}
				else
				{
					if (this.ValueNotAnimated == true)
					{
						return "ON";
					}
					else
					{
						return "OFF";
					}
				}
			}
		}

		public override Boolean ValueNotAnimated
		{
			get
			{
				return base.ValueNotAnimated;
			}
			set
			{
				base.ValueNotAnimated = value;
			}
		}

		public override bool IsSameValue(bool a, bool b)
		{
			return (a == b);
		}

		public override void setValue(IParam var)
		{
			setValueCore((ParamCheckBox)var);
		}

		/// <summary>
		/// MemberwiseClone is shallow, so the copy shares the same label list object; keyframes are
		/// handed to CopyKeyframe separately.
		/// </summary>
		public override object deepCopy()
		{
			ParamCheckBox param = MemberwiseClone() as ParamCheckBox;
			CopyKeyframe(param, this);
			return param as object;
		}

		public override void WriteToProject(ProjectWriter writer)
		{
			writer.beginNode("ParamCheckBox");
			writer.writeAttribute("Name", this.Name);
			writer.writeAttribute("CharCode", this.CharCode);
			writer.writeAttribute("Enable", this.Enable.ToString());
			writer.writeAttribute("Animated", this.Animated.ToString());
			writer.writeAttribute("EditableKeyframes", this.EditableKeyframes.ToString());
			// bool.ToString gives "True" or "False", which Boolean.Parse in ReadFromXml accepts on
			// the way back.
			writer.writeAttribute("ValueNotAnimated", this.ValueNotAnimated.ToString());
			foreach (var key in PrivateKeyframeList)
			{
				key.save(writer);
			}
			writer.endNode();
		}

		public override void ReadFromXml(XmlReader reader)
		{
			if (!(reader.Name == "ParamCheckBox" && reader.NodeType == XmlNodeType.Element))
			{
				Debug.Assert(false);
			}

			// Each attribute is optional, and a missing one leaves the current value in place. A
			// present boolean attribute other than "True" or "False" (in any case) makes
			// Boolean.Parse throw FormatException.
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
				this.ValueNotAnimated = Boolean.Parse(attr);
			}

			if (!reader.IsEmptyElement)
			{
				// This is the depth of the ParamCheckBox start tag. Its children sit deeper, and
				// its end tag returns to this depth, which ends the loop.
				int dpth = reader.Depth;
				if (reader.Read())
				{
					do
					{
						if (reader.NodeType == XmlNodeType.Element)
						{
							// Every child element is handed to KeyframeFactory; null results are
							// dropped and the rest are appended to the keyframe list.
							IParamKeyframe<bool> key = KeyframeFactory.LoadKeyframe<bool>(reader);
							if (null != key)
								this.PrivateKeyframeList.Add(key);
						}
						else if (reader.NodeType == XmlNodeType.EndElement &&
								 reader.Name == "ParamCheckBox" &&
								 reader.Depth == dpth)
						{
							break;
						}
					} while (reader.Depth > dpth && reader.Read());
				}
			}
		}

		#region IDisposable メンバ
		protected virtual void Dispose(Boolean disposing)
		{
		}

		/// <summary>
		/// リソースの解放(明示的に呼び出す廃棄用メソッド)
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion

	}
}
