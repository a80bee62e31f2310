/*
 * Holds a string parameter chosen from a sorted label-to-item map for a radio button group; unlike
 * the combo box type, it raises no event when the value changes. It writes its name, flags,
 * unanimated value and keyframes as a ParamRadioButton element and reads the same element back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;

namespace AudioPlayback
{
	public class ParamRadioButton : ParamBase<string>, IDisposable
	{
		/// <summary>
		/// Label keys map to item values. SortedList keeps key order, which paramItem and
		/// convertItemToKey follow. The parameterless constructor leaves this map null.
		/// </summary>
		System.Collections.Generic.SortedList<string, string> keyValue;

		public ParamRadioButton()
			: this(null, null, "", null)
		{
		}

		public ParamRadioButton(String name, String code, String default_value, System.Collections.Generic.SortedList<string, string> item)
			: base(name, code, default_value)
		{
			this.keyValue = item;
		}

		/// <summary>
		/// is_visible goes to the ParamBase constructor in place of a group name.
		/// </summary>
		public ParamRadioButton(String name, String code, String default_value, System.Collections.Generic.SortedList<string, string> item, Boolean is_visible)
			: base(name, code, default_value, is_visible)
		{
			this.keyValue = item;
		}

		// プロパティ
		public List<string> paramItem
		{
			get
			{
				System.Collections.Generic.List<string> ret = new System.Collections.Generic.List<string>();
				// Builds a new list on each call, with items ordered by their keys.
				foreach (var val in keyValue.Values)
				{
					ret.Add(val);
				}
				return ret;
			}
		}

		public override string ValueNotAnimated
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

		// key(label) から value(item) を取り出す
		public string convertKeyToItem(string key)
		{
			// ContainsKey throws ArgumentNullException for a null key; an unknown key gives null.
			if (keyValue.ContainsKey(key))
			{
				return keyValue[key];
			}
			else
			{
				return null;
			}
		}

		// value(item) から key(label) を取り出す
		public string convertItemToKey(String item)
		{
			// Scans in key order, and the first item equal under culture-sensitive CompareTo wins,
			// so duplicate items resolve to the smallest key.
			foreach (System.Collections.Generic.KeyValuePair<string, string> kvp in keyValue)
			{
				if (0 == kvp.Value.CompareTo(item))
				{
					return kvp.Key;
				}
			}
			return null;
		}

		public override bool IsSameValue(string a, string b)
		{
			// a must be non-null. CompareTo returns a positive value for a null b, so it counts as
			// different.
			return (0 == a.CompareTo(b));
		}

		public override void setValue(IParam var)
		{
			setValueCore((ParamRadioButton)var);
		}

		public override object deepCopy()
		{
			ParamRadioButton param = MemberwiseClone() as ParamRadioButton;
			CopyKeyframe(param, this);
			return param as object;
		}

		public override void WriteToProject(ProjectWriter writer)
		{
			writer.beginNode("ParamRadioButton");
			writer.writeAttribute("Name", this.Name);
			writer.writeAttribute("CharCode", this.CharCode);
			writer.writeAttribute("Enable", this.Enable.ToString());
			writer.writeAttribute("Animated", this.Animated.ToString());
			writer.writeAttribute("EditableKeyframes", this.EditableKeyframes.ToString());
			writer.writeAttribute("ValueNotAnimated", this.ValueNotAnimated);
			foreach (var key in PrivateKeyframeList)
			{
				key.save(writer);
			}
			writer.endNode();
		}

		public override void ReadFromXml(XmlReader reader)
		{
			// This check runs only in debug builds; in release builds the method continues without
			// it.
			if (!(reader.Name == "ParamRadioButton" && reader.NodeType == XmlNodeType.Element))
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
				// The value is taken as written, with no check that it is one of the items in
				// keyValue.
				this.ValueNotAnimated = attr;
			}

			if (!reader.IsEmptyElement)
			{
				// Children of this element sit deeper, and reaching its end tag at this depth
				// stops the loop.
				int dpth = reader.Depth;
				if (reader.Read())
				{
					do
					{
						if (reader.NodeType == XmlNodeType.Element)
						{
							IParamKeyframe<string> key = KeyframeFactory.LoadKeyframe<string>(reader);
							if (null != key)
								this.PrivateKeyframeList.Add(key);
						}
						else if (reader.NodeType == XmlNodeType.EndElement &&
								 reader.Name == "ParamRadioButton" &&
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
