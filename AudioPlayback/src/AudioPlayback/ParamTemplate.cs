/*
 * Holds a string parameter that names the selected entry of a template list, plus display flags
 * and a view mode. Setting the selection through selectedXamlName remembers the previous value, so
 * selectedXamlChanged can report a change once and then reset. Besides the usual name, flags,
 * value and keyframes, the ParamTemplate element stores the view mode by enum name, which is read
 * back through TemplateViewMode.convListStringToViewMode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;

namespace AudioPlayback
{
	// テンプレートリストの構造体
	public class ParamTemplateListElement
	{
		// メンバ
		public String itemName;				// テンプレの名前
		public String itemGroup;			// テンプレのグループ名（指定がないときは null）
		public String itemTips;				// ツールチップ
		public Object itemOptionalData;		// 任意のデータ。エンジンから参照しない
	}

	// テンプレート選択パラメータ
	public class ParamTemplate : ParamBase<string>
	{
		List<ParamTemplateListElement> templateList;// テンプレートのリスト
		/// <summary>
		/// These flags are set only in constructors. textTemplate and tabCtrlUsed come from
		/// arguments only in the eight-argument constructor and are false otherwise; paramNameShown
		/// defaults to true.
		/// </summary>
		Boolean textTemplate;
		Boolean tabCtrlUsed;
		Boolean paramNameShown;
		/// <summary>
		/// Holds the selection from before the latest selectedXamlName assignment, and stays null
		/// until that setter first runs.
		/// </summary>
		String bufSelectedXamlName;
		/// <summary>
		/// This is a public field, not a property, so viewMode.mode can be assigned in place;
		/// through a property the struct would be a copy.
		/// </summary>
		public TemplateViewMode viewMode;

		public ParamTemplate()
			: this(null, null, null, "")
		{
		}

		public ParamTemplate(String name, String code, List<ParamTemplateListElement> list, String default_value)
			: base(name, code, default_value)
		{
			this.templateList = list;
			this.textTemplate = false;
			this.tabCtrlUsed = false;
			this.paramNameShown = true;
		}

		public ParamTemplate(String name, String code, List<ParamTemplateListElement> list, String default_value, String group, Boolean show_paramName, Boolean is_expanded)
			: base(name, code, default_value, group)
		{
			IsExpanded = is_expanded;
			this.templateList = list;
			this.textTemplate = false;
			this.tabCtrlUsed = false;
			this.paramNameShown = show_paramName;
		}

		public ParamTemplate(String name, String code, List<ParamTemplateListElement> list, String default_value, String group)
			: base(name, code, default_value, group)
		{
			this.templateList = list;
			this.textTemplate = false;
			this.tabCtrlUsed = false;
			this.paramNameShown = true;
		}

		public ParamTemplate(String name, String code, List<ParamTemplateListElement> list, String default_value,
			Boolean is_textTemplate, Boolean using_tabCtrl, Boolean show_paramName, String group)
			: base(name, code, default_value, group)
		{
			this.templateList = list;
			this.textTemplate = is_textTemplate;
			this.tabCtrlUsed = using_tabCtrl;
			this.paramNameShown = show_paramName;
		}

		// プロパティ
		public List<ParamTemplateListElement> list { get { return templateList; } }
		public Boolean isTextTemplate { get { return textTemplate; } }
		public Boolean usingTabCtrl { get { return tabCtrlUsed; } }
		public Boolean showParamName { get { return paramNameShown; } }
		public String selectedXamlName
		{
			get
			{
				return ValueNotAnimated;
			}
			set
			{
				// The old value is saved before the new one is stored, so selectedXamlChanged can
				// compare the two.
				bufSelectedXamlName = ValueNotAnimated;
				ValueNotAnimated = value;
			}
		}
		/// <summary>
		/// Reading this changes state. After value "A" is set to "B", the first read returns true
		/// and moves the buffer to "B", and later reads return false until another change. It also
		/// returns false before selectedXamlName has ever been assigned.
		/// </summary>
		public Boolean selectedXamlChanged
		{
			get
			{
				if (null == bufSelectedXamlName)
					return false;

				Boolean ret = false;

				if (0 != bufSelectedXamlName.CompareTo(ValueNotAnimated))
				{
					ret = true;
					bufSelectedXamlName = ValueNotAnimated;
				}

				return ret;
			}
		}

		public override bool IsSameValue(string a, string b)
		{
			return (0 == a.CompareTo(b));
		}

		public override void setValue(IParam var)
		{
			ParamTemplate param = (ParamTemplate)var;
			setValueCore(param);
			// viewMode is a struct, so the assignment copies it, and a later next() on either
			// object does not affect the other.
			this.viewMode = param.viewMode;
		}

		public override object deepCopy()
		{
			// MemberwiseClone is shallow: the copy gets its own viewMode value but shares the
			// templateList object.
			ParamTemplate param = MemberwiseClone() as ParamTemplate;
			CopyKeyframe(param, this);
			return param as object;
		}

		public override void WriteToProject(ProjectWriter writer)
		{
			writer.beginNode("ParamTemplate");
			writer.writeAttribute("Name", this.Name);
			writer.writeAttribute("CharCode", this.CharCode);
			writer.writeAttribute("Enable", this.Enable.ToString());
			writer.writeAttribute("Animated", this.Animated.ToString());
			writer.writeAttribute("EditableKeyframes", this.EditableKeyframes.ToString());
			writer.writeAttribute("ValueNotAnimated", this.ValueNotAnimated);
			// The mode is stored by enum name, such as FlipHorizontal.
			writer.writeAttribute("ViewMode", this.viewMode.mode.ToString());
			foreach (var key in PrivateKeyframeList)
			{
				key.save(writer);
			}
			writer.endNode();
		}

		public override void ReadFromXml(XmlReader reader)
		{
			if (!(reader.Name == "ParamTemplate" && reader.NodeType == XmlNodeType.Element))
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
			attr = reader.GetAttribute("ViewMode");
			if (null != attr)
			{
				// Unknown names fall back to Default.
				viewMode.mode = TemplateViewMode.convListStringToViewMode(attr);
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
								 reader.Name == "ParamTemplate" &&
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
