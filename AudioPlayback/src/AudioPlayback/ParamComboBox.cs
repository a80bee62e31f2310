/*
 * Holds a string parameter chosen from a sorted label-to-item map for a combo box. Changing the
 * unanimated value raises onChanged, and closing the drop-down is reported through
 * comitDropDownClosed and onDropDownClosed. It reads and writes a ParamComboBox element with name,
 * flags, plain-text value and keyframes, in the same shape as the other parameter types.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;

namespace AudioPlayback
{
	public class ParamComboBox : ParamBase<string>, IDisposable
	{
		/// <summary>
		/// Maps label keys to item values. SortedList keeps entries ordered by key, so every index
		/// and list produced here follows key order. The parameterless constructor leaves this map
		/// null.
		/// </summary>
		System.Collections.Generic.SortedList<string, string> keyValue;

		/// <summary>
		/// The new modifier hides the inherited onChanged, so handlers attached through a ParamBase
		/// reference are not the ones this class raises.
		/// </summary>
		public new event ComboBoxChangedEventHandler onChanged;

		public ParamComboBox()
			: this(null, null, "", null)
		{
		}

		public ParamComboBox(String name, String code, String default_value, System.Collections.Generic.SortedList<string, string> item)
			: base(name, code, default_value)
		{
			this.keyValue = item;
		}

		public ParamComboBox(String name, String code, String default_value, System.Collections.Generic.SortedList<string, string> item, String group)
			: base(name, code, default_value, group)
		{
			this.keyValue = item;
		}

		/// <summary>
		/// The indexer adds the key when it is absent and replaces its item when it is present.
		/// </summary>
		public virtual void updateValue(String key, String val)
		{
			keyValue[key] = val;
		}

		/// <summary>
		/// Both lookups return a position in key order, or -1 when nothing matches; IndexOfValue
		/// scans the values one by one.
		/// </summary>
		public virtual int indexOfValue(String val)
		{
			return keyValue.IndexOfValue(val);
		}
		public virtual int indexOfKey(String key)
		{
			return keyValue.IndexOfKey(key);
		}

		// プロパティ
		public List<string> paramItem
		{
			// Builds a fresh list of items in key order on each call: {"b": "Blue", "a": "Red"}
			// gives ["Red", "Blue"].
			get
			{
				System.Collections.Generic.List<string> ret = new System.Collections.Generic.List<string>();
				foreach (var val in keyValue.Values)
				{
					ret.Add(val);
				}
				return ret;
			}
		}

		// 疑似イベント
		public override string ValueNotAnimated
		{
			get
			{
				return base.ValueNotAnimated;
			}
			set
			{
				// The event fires only when the new string differs (ordinal equality), so
				// assigning the same value again raises nothing. ReadFromXml also goes through
				// this setter, so loading a different value raises onChanged.
				if (base.ValueNotAnimated != value)
				{
					base.ValueNotAnimated = value;

					if (onChanged != null)
					{
						onChanged(this);
					}
				}

			}

		}

		// key(label) から value(item) を取り出す
		public string convertKeyToItem(string key)
		{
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
			// Walks the entries in key order and returns the key of the first item equal under
			// culture-sensitive CompareTo, or null when none is.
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
			// Uses a culture-sensitive comparison. a must not be null, while a null b counts as
			// different.
			return (0 == a.CompareTo(b));
		}

		public override void setValue(IParam var)
		{
			setValueCore((ParamComboBox)var);
		}

		public override object deepCopy()
		{
			ParamComboBox param = MemberwiseClone() as ParamComboBox;
			CopyKeyframe(param, this);
			return param as object;
		}

		public override void WriteToProject(ProjectWriter writer)
		{
			writer.beginNode("ParamComboBox");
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
			if (!(reader.Name == "ParamComboBox" && reader.NodeType == XmlNodeType.Element))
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
				this.ValueNotAnimated = attr;
			}

			if (!reader.IsEmptyElement)
			{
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
								 reader.Name == "ParamComboBox" &&
								 reader.Depth == dpth)
						{
							break;
						}
					} while (reader.Depth > dpth && reader.Read());
				}
			}
		}

		public event ComboBoxChangedEventHandler onDropDownClosed;

		/// <summary>
		/// Raises onDropDownClosed with this parameter as sender when there are subscribers, and
		/// does nothing otherwise.
		/// </summary>
		public void comitDropDownClosed()
		{
			if (onDropDownClosed != null)
				onDropDownClosed(this);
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
