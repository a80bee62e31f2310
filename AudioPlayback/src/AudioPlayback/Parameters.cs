/*
 * Two IParam implementations each hold one user-editable project setting. TransitionParameter
 * selects one TransitionData entry from the In or Out list chosen by its Type.
 * PresetAnimationParameter selects one PresetAnimationData entry and also holds Ken Burns pan and
 * zoom settings in a PresetAnimationConfiguration. Each class can be built from a name and code
 * with defaults, or from an XmlReader positioned on its element, in which case attributes fill the
 * fields. WriteToProject writes the attributes that ReadFromXml reads, saving the selected entry
 * as its CharCode and looking it up again in the list on load. setValue copies state from another
 * instance of the same class, and deepCopy builds a fresh instance and copies state into it.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace AudioPlayback
{
    /// <summary>
    /// Setting whose value is one entry of a fixed transition list, either TransitionData.In or
    /// TransitionData.Out depending on mType.
    /// </summary>
    public sealed class TransitionParameter : IParam
    {
        #region -- Properties --
        /**
         * <summary>値を取得、設定</summary>
         */
        public TransitionData Value
        {
            get
            {
                return this.mValue;
            }
            set
            {
                this.mValue = value;
            }
        }
        /// <summary>
        /// Selected entry of mList. It stays null when the list is empty or when loading finds no
        /// entry whose CharCode matches the saved Value.
        /// </summary>
        private TransitionData mValue;
        /**
         * <summary>アプリケーションプロジェクトに表示される名前を取得、設定</summary>
         * <param name='value'>値</param>
         * <returns>値</returns>
         */
        public string Name
        {
            get
            {
                return this.mName;
            }
            set
            {
                this.mName = value;
            }
        }
        private string mName;
        /**
         * <summary>文字コードを取得、設定</summary>
         * <param name='value'>値</param>
         * <returns>値</returns>
         */
        public string CharCode
        {
            get
            {
                return this.mCharCode;
            }
            set
            {
                this.mCharCode = value;
            }
        }
        private string mCharCode;
        /**
         * <summary>有効かどうかを取得、設定</summary>
         * <param name='value'>値</param>
         * <returns>値</returns>
         */
        public bool Enable
        {
            get
            {
                return this.mEnable;
            }
            set
            {
                this.mEnable = value;
            }
        }
        private bool mEnable;
        /**
         * <summary>ユーザ可視かどうかを取得、設定</summary>
         * <param name='value'>値</param>
         * <returns>値</returns>
         */
        public bool Visible
        {
            get
            {
                return this.mVisible;
            }
            set
            {
                this.mVisible = value;
            }
        }
        private bool mVisible;
        /**
         * <summary>グループ名を取得、設定</summary>
         * <param name='value'>グループ名</param>
         * <returns>グループ名</returns>
         */
        public string GroupName
        {
            get
            {
                return this.mGroupName;
            }
            set
            {
                this.mGroupName = value;
            }
        }
        private string mGroupName;
        /**
         * <summary>アプリケーション表示に折りたたむかどうかを取得、設定</summary>
         * <param name='value'>状態</param>
         * <returns>状態</returns>
         */
        public bool IsExpanded
        {
            get
            {
                return this.mIsExpanded;
            }
            set
            {
                this.mIsExpanded = value;
            }
        }
        private bool mIsExpanded;
        #endregion -- Properties --
        #region -- Constructors --
        /**
         * <summary>コンストラクタ</summary>
         * <param name='name'>名前</param>
         * <param name='code'>文字コード</param>
         * <param name='type'>使用前方(0)／使用後方(1)</param>
         */
        internal TransitionParameter(
            string name,
            string code,
            TransitionParameter.Type type)
        {
            // The type must be stored before the list is chosen, because deepCopy and ReadFromXml
            // rely on mType to rebuild the same list.
            this.mType = type;
            if (type == Type.In)
            {
                // The list is a new List copied from TransitionData.In, so changing mList does not
                // change the shared source sequence.
                this.mList = new List<TransitionData>(TransitionData.In);
            }
            else
            {
                this.mList = new List<TransitionData>(TransitionData.Out);
            }

            this.GroupName = "";
            this.IsExpanded = true;
            this.Name = name;
            this.CharCode = code;
            // Visible is not assigned in this constructor, so it stays false unless deepCopy or
            // setValue sets it.
            this.Enable = true;
            // With an empty list mValue stays null, and WriteToProject then omits the Value
            // attribute. Otherwise the first entry becomes the default selection.
            if (0 != this.mList.Count)
            {
                this.mValue = this.mList[0];
            }
        }
        /**
         * <summary>コンストラクタ</summary>
         * <param name='reader'>プロジェクトファイルを解釈したＸＭＬリーダ</param>
         */
        internal TransitionParameter(XmlReader reader)
        {
            this.GroupName = "";
            this.IsExpanded = true;
            // mType starts at its default (In, value 0), so an element without a Type attribute
            // loads as In. Enable stays false and Name stays null when their attributes are
            // missing.
            ReadFromXml(reader);
        }
        #endregion -- Constructors --
        #region -- Methods --
        /// <summary>
        /// Delegates to deepCopy and returns its result.
        /// </summary>
        public object GetDeepCopy() {
            return deepCopy();
        }
        /**
         * <summary>深いコピー</summary>
         * <returns>オブジェクト</returns>
         */
        public object deepCopy()
        {
            // This constructor rebuilds mList from mType and selects the first entry. The
            // assignments below then overwrite that selection with this instance's state.
            TransitionParameter value =
                new TransitionParameter(
                    this.Name, this.CharCode, this.mType);

            value.Enable = this.Enable;
            value.Visible = this.Visible;
            value.GroupName = this.GroupName;
            value.IsExpanded = this.IsExpanded;
            // The selection is copied as is, not looked up again by CharCode in the new list.
            value.mValue = this.mValue;

            return value;
        }
        /**
         * <summary>プロジェクトファイル保存</summary>
         * <param name='writer'>プロジェクトファイルへの出力インスタンス</param>
         */
        public void WriteToProject(ProjectWriter writer)
        {
            // All state is written as attributes of one element named by XmlTagName, with no child
            // nodes.
            writer.beginNode(TransitionParameter.XmlTagName);

            writer.writeAttribute("Name", this.Name);
            writer.writeAttribute("CharCode", this.CharCode);
            // Boolean.ToString produces "True" or "False", which Boolean.Parse in ReadFromXml
            // accepts.
            writer.writeAttribute("Enable", this.Enable.ToString());
            // Writes the enum name, "In" or "Out", which Enum.Parse in ReadFromXml turns back into
            // the value.
            writer.writeAttribute("Type", this.mType.ToString());

            // Visible, GroupName and IsExpanded are not saved. A loaded instance therefore gets ""
            // and true from the XML constructor, and Visible stays false.
            TransitionData data = this.mValue;
            if (null != data)
            {
                writer.writeAttribute("Value", data.CharCode);
            }

            writer.endNode();
        }
        /**
         * <summary>プロジェクトファイル読み込み</summary>
         * <param name='reader'>プロジェクトファイルを解釈したＸＭＬリーダ</param>
         */
        public void ReadFromXml(XmlReader reader)
        {
            // The reader must already be on the start tag of this element, since only its
            // attributes are read and the reader is never advanced.
            Debug.Assert(
                (TransitionParameter.XmlTagName == reader.Name) &&
                (XmlNodeType.Element == reader.NodeType));
            
            {
                string name = reader.GetAttribute("Name");
                if (null != name)
                {
                    this.Name = name;
                }
            }
            {
                string code = reader.GetAttribute("CharCode");
                if (null != code)
                {
                    this.CharCode = code;
                }
            }
            {
                string e = reader.GetAttribute("Enable");
                if (null != e)
                {
                    // Boolean.Parse throws FormatException for any text other than true or false
                    // in any letter case.
                    this.Enable = Boolean.Parse(e);
                }
            }
            {
                string t = reader.GetAttribute("Type");
                if (null != t)
                {
                    // Enum.Parse throws ArgumentException for a name that is not In or Out.
                    this.mType = (Type)System.Enum.Parse(typeof(Type), t);
                }
            }

            // The list is rebuilt only after Type is parsed, so the Value lookup below searches
            // the list matching the saved type.
            if (this.mType == Type.In)
            {
                this.mList = new List<TransitionData>(TransitionData.In);
            }
            else
            {
                this.mList = new List<TransitionData>(TransitionData.Out);
            }

            {
                // If no entry matches, mValue keeps its previous value: null when called from the
                // XML constructor, or the old selection when called on an existing instance.
                string idx = reader.GetAttribute("Value");
                if (null != idx)
                {
                    foreach(TransitionData data in this.mList)
                    {
                        if (data.CharCode == idx)
                        {
                            this.mValue = data;
                            break;
                        }
                    }
                }
            }
        }
        /** 値を設定 */
        public void setValue(IParam val)
        {
            // The cast throws InvalidCastException when val is another IParam type. Name,
            // CharCode, mType and mList are not copied.
            TransitionParameter param = (TransitionParameter)val;

            this.Enable = param.Enable;
            this.Visible = param.Visible;
            this.GroupName = param.GroupName;
            this.IsExpanded = param.IsExpanded;
            this.mValue = param.mValue;
        }
        #endregion -- Methods --
        #region -- Constants --
        /**
         * <summary>プロジェクトで保存する時のＸＭＬタグ名を取得</summary>
         * <returns>ＸＭＬタグ名</returns>
         */
        public static string XmlTagName
        {
            get
            {
                // The element name is used both when writing and when checking the element in
                // ReadFromXml.
                return "TransitionParameter";
            }
        }

        /// <summary>
        /// Selects which fixed list supplies the choices. The constructor documents In as 0 and Out
        /// as 1.
        /// </summary>
        internal enum Type
        {
            In,
            Out,
        }
        #endregion -- Constants --
        #region -- Fields --
        private TransitionParameter.Type mType;
        /// <summary>
        /// Private copy of the choices for mType. It is replaced whenever ReadFromXml runs.
        /// </summary>
        private List<TransitionData> mList;
        #endregion -- Fields --
    }
    /// <summary>
    /// Setting whose value is one entry of PresetAnimationData.All plus a
    /// PresetAnimationConfiguration. AnimationChanged is raised whenever the selected animation is
    /// assigned through the property, loading or setValue.
    /// </summary>
    public sealed class PresetAnimationParameter : IParam
    {
        #region -- Events --
        /**
         * <summary>アニメーション更新イベント</summary>
         */
        public event Action<PresetAnimationParameter> AnimationChanged;
        /**
         * <summary>アニメーション更新イベントの発行</summary>
         */
        public void fireAnimationChangedEvent()
        {
            // The handler is read into a local first, so a handler removed between the null check
            // and the call cannot cause a null invocation.
            Action<PresetAnimationParameter> v = this.AnimationChanged;
            if (null != v)
            {
                v(this);
            }
        }
        #endregion -- Events --
        #region -- Properties --
        /**
         * <summary>アニメーションデータを取得、設定</summary>
         */
        public PresetAnimationData Animation
        {
            get
            {
                return this.mAnimation;
            }
            set
            {
                // The event is raised on every set, even when the new value equals the old one.
                this.mAnimation = value;
                Action<PresetAnimationParameter> v = this.AnimationChanged;
                if (null != v)
                {
                    v(this);
                }
            }
        }
        /**
         * <summary>設定データを取得</summary>
         */
        public PresetAnimationConfiguration Configuration
        {
            // Returns the instance's own configuration field. There is no setter, so callers
            // change settings through the returned object.
            get
            {
                return this.mConfiguration;
            }
        }
        /**
         * <summary>アプリケーションプロジェクトに表示される名前を取得、設定</summary>
         * <param name='value'>値</param>
         * <returns>値</returns>
         */
        public string Name
        {
            get
            {
                return this.mName;
            }
            set
            {
                this.mName = value;
            }
        }
        private string mName;
        /**
         * <summary>文字コードを取得、設定</summary>
         * <param name='value'>値</param>
         * <returns>値</returns>
         */
        public string CharCode
        {
            get
            {
                return this.mCharCode;
            }
            set
            {
                this.mCharCode = value;
            }
        }
        private string mCharCode;
        /**
         * <summary>有効かどうかを取得、設定</summary>
         * <param name='value'>値</param>
         * <returns>値</returns>
         */
        public bool Enable
        {
            get
            {
                return this.mEnable;
            }
            set
            {
                this.mEnable = value;
            }
        }
        private bool mEnable;
        /**
         * <summary>ユーザ可視かどうかを取得、設定</summary>
         * <param name='value'>値</param>
         * <returns>値</returns>
         */
        public bool Visible
        {
            get
            {
                return this.mVisible;
            }
            set
            {
                this.mVisible = value;
            }
        }
        private bool mVisible;
        /**
         * <summary>グループ名を取得、設定</summary>
         * <param name='value'>グループ名</param>
         * <returns>グループ名</returns>
         */
        public string GroupName
        {
            get
            {
                return this.mGroupName;
            }
            set
            {
                this.mGroupName = value;
            }
        }
        private string mGroupName;
        /**
         * <summary>アプリケーション表示に折りたたむかどうかを取得、設定</summary>
         * <param name='value'>状態</param>
         * <returns>状態</returns>
         */
        public bool IsExpanded
        {
            get
            {
                return this.mIsExpanded;
            }
            set
            {
                this.mIsExpanded = value;
            }
        }
        private bool mIsExpanded;
        #endregion -- Properties --
        #region -- Constructors --
        /**
         * <summary>コンストラクタ</summary>
         * <param name='name'>名前</param>
         * <param name='code'>文字コード</param>
         */
        internal PresetAnimationParameter(
            string name,
            string code)
        {
            this.GroupName = "";
            this.Visible = true;
            // Unlike TransitionParameter, this constructor makes the setting visible by default.
            this.IsExpanded = true;
            this.Name = name;
            this.CharCode = code;
            this.Enable = true;
            // Assigns the default Ken Burns settings through conf: the centre moves from (0.3,
            // 0.6) to (0.5, 0.5), the scale goes from 2.0 to 1.0 with linear interpolation, and
            // the move speed is 0.02. mAnimation stays null.
            PresetAnimationConfiguration conf = this.mConfiguration;

            conf.kenBurnsCenterStartX = 0.3f;
            conf.kenBurnsCenterStartY = 0.6f;
            conf.kenBurnsCenterEndX = 0.5f;
            conf.kenBurnsCenterEndY = 0.5f;

            conf.kenBurnsScaleStart = 2.0f;
            conf.kenBurnsScaleEnd = 1.0f;

            conf.kenBurnsInterpolation = KenBurnsInterpolation.Linear;

            conf.moveSpeed = 0.02f;
        }
        /**
         * <summary>コンストラクタ</summary>
         * <param name='reader'>プロジェクトファイルを解釈したＸＭＬリーダ</param>
         */
        internal PresetAnimationParameter(XmlReader reader)
        {
            this.GroupName = "";
            this.Visible = true;
            this.IsExpanded = true;
            // Field initializers have already created mList and mConfiguration, so ReadFromXml can
            // search and fill them. Configuration attributes missing from the XML keep the values
            // set by new PresetAnimationConfiguration(), not the defaults from the other
            // constructor.
            ReadFromXml(reader);
        }
        #endregion -- Constructors --
        #region -- Methods --
        /// <summary>
        /// Delegates to deepCopy and returns its result.
        /// </summary>
        public object GetDeepCopy() {
            return deepCopy();
        }
        /**
         * <summary>深いコピー</summary>
         * <returns>オブジェクト</returns>
         */
        public object deepCopy()
        {
            // The name and code constructor supplies fresh defaults, which setValue then
            // overwrites with this instance's state.
            PresetAnimationParameter value =
                new PresetAnimationParameter(this.Name, this.CharCode);

            // The events raised here fire on the new instance, which has no subscribers yet, so no
            // handler runs.
            value.setValue(this);

            return value;
        }
        /**
         * <summary>プロジェクトファイル保存</summary>
         * <param name='writer'>プロジェクトファイルへの出力インスタンス</param>
         */
        public void WriteToProject(ProjectWriter writer)
        {
            writer.beginNode(PresetAnimationParameter.XmlTagName);

            writer.writeAttribute("Name", this.Name);
            writer.writeAttribute("CharCode", this.CharCode);
            writer.writeAttribute("Enable", this.Enable.ToString());
            PresetAnimationData anim = this.mAnimation;
            // Kind is written only when an animation is selected. On load, a missing Kind leaves
            // mAnimation null.
            if (null != anim)
            {
                writer.writeAttribute("Kind", anim.CharCode);
            }

            PresetAnimationConfiguration conf = this.mConfiguration;

            // Each configuration value is written as text with Single.ToString and read back by
            // Single.Parse under the matching attribute name.
            writer.writeAttribute("KBCenterXStart", conf.kenBurnsCenterStartX.ToString());
            writer.writeAttribute("KBCenterYStart", conf.kenBurnsCenterStartY.ToString());
            writer.writeAttribute("KBCenterXEnd", conf.kenBurnsCenterEndX.ToString());
            writer.writeAttribute("KBCenterYEnd", conf.kenBurnsCenterEndY.ToString());

            writer.writeAttribute("KBScaleStart", conf.kenBurnsScaleStart.ToString());
            writer.writeAttribute("KBScaleEnd", conf.kenBurnsScaleEnd.ToString());

            // Writes the enum member name, which Enum.Parse in ReadFromXml converts back.
            writer.writeAttribute("KBInterpolation", conf.kenBurnsInterpolation.ToString());
            writer.writeAttribute("MoveSpeed", conf.moveSpeed.ToString());

            writer.endNode();
        }
        /**
         * <summary>プロジェクトファイル読み込み</summary>
         * <param name='reader'>プロジェクトファイルを解釈したＸＭＬリーダ</param>
         */
        public void ReadFromXml(XmlReader reader)
        {
            // The reader must be on this element's start tag, since only its attributes are read
            // and the reader is not advanced.
            Debug.Assert(
                (PresetAnimationParameter.XmlTagName == reader.Name) &&
                (XmlNodeType.Element == reader.NodeType));
            
            {
                string name = reader.GetAttribute("Name");
                if (null != name)
                {
                    this.Name = name;
                }
            }
            {
                string code = reader.GetAttribute("CharCode");
                if (null != code)
                {
                    this.CharCode = code;
                }
            }
            {
                string e = reader.GetAttribute("Enable");
                if (null != e)
                {
                    // Boolean.Parse throws FormatException for any text other than true or false
                    // in any letter case.
                    this.Enable = Boolean.Parse(e);
                }
            }
            {
                string kind = reader.GetAttribute("Kind");
                if (null != kind)
                {
                    // Kind is resolved against this instance's own list by CharCode. If nothing
                    // matches, mAnimation is unchanged and no event is raised.
                    foreach(PresetAnimationData data in this.mList)
                    {
                        if (data.CharCode == kind)
                        {
                            this.mAnimation = data;
                            Action<PresetAnimationParameter> v = this.AnimationChanged;
                            if (null != v)
                            {
                                v(this);
                            }
                            break;
                        }
                    }
                }
            }

            {
                // Each block below changes its field only when the attribute is present.
                // Single.Parse throws FormatException for text it cannot parse as a number.
                string startX = reader.GetAttribute("KBCenterXStart");
                if (null != startX)
                {
                    this.mConfiguration.kenBurnsCenterStartX = Single.Parse(startX);
                }
            }
            {
                string startY = reader.GetAttribute("KBCenterYStart");
                if (null != startY)
                {
                    this.mConfiguration.kenBurnsCenterStartY = Single.Parse(startY);
                }
            }
            {
                string endX = reader.GetAttribute("KBCenterXEnd");
                if (null != endX)
                {
                    this.mConfiguration.kenBurnsCenterEndX = Single.Parse(endX);
                }
            }
            {
                string endY = reader.GetAttribute("KBCenterYEnd");
                if (null != endY)
                {
                    this.mConfiguration.kenBurnsCenterEndY = Single.Parse(endY);
                }
            }

            {
                string startS = reader.GetAttribute("KBScaleStart");
                if (null != startS)
                {
                    this.mConfiguration.kenBurnsScaleStart = Single.Parse(startS);
                }
            }
            {
                string endS = reader.GetAttribute("KBScaleEnd");
                if (null != endS)
                {
                    this.mConfiguration.kenBurnsScaleEnd = Single.Parse(endS);
                }
            }

            {
                string kind = reader.GetAttribute("KBInterpolation");
                if (null != kind)
                {
                    // Enum.Parse throws ArgumentException for a name that is not a
                    // KenBurnsInterpolation member.
                    this.mConfiguration.kenBurnsInterpolation = (KenBurnsInterpolation)Enum.Parse(typeof(KenBurnsInterpolation), kind);
                }
            }
            {
                string speed = reader.GetAttribute("MoveSpeed");
                if (null != speed)
                {
                    this.mConfiguration.moveSpeed = Single.Parse(speed);
                }
            }
        }
        /** 値を設定 */
        public void setValue(IParam val)
        {
            // The cast throws InvalidCastException when val is another IParam type. Name and
            // CharCode are not copied.
            PresetAnimationParameter param = (PresetAnimationParameter)val;

            this.Enable = param.Enable;
            this.Visible = param.Visible;
            this.GroupName = param.GroupName;
            this.IsExpanded = param.IsExpanded;

            if (null != param.mAnimation)
            {
                // The source animation is looked up again in this instance's list by CharCode, so
                // mAnimation always refers to an entry of this.mList. If no entry matches,
                // mAnimation and the event are left alone.
                foreach (PresetAnimationData data in this.mList)
                {
                    if (data.CharCode == param.mAnimation.CharCode)
                    {
                        this.mAnimation = data;
                        Action<PresetAnimationParameter> v = this.AnimationChanged;
                        if (null != v)
                        {
                            v(this);
                        }
                        break;
                    }
                }
            }
            else
            {
                // A null source animation clears the selection and still raises AnimationChanged,
                // so listeners see the change.
                this.mAnimation = null;
                Action<PresetAnimationParameter> v = this.AnimationChanged;
                if (null != v)
                {
                    v(this);
                }
            }

            // Configuration values are copied field by field, so the two instances keep separate
            // configuration objects.
            PresetAnimationConfiguration source = param.mConfiguration;
            PresetAnimationConfiguration dest = this.mConfiguration;

            dest.kenBurnsCenterStartX = source.kenBurnsCenterStartX;
            dest.kenBurnsCenterEndX = source.kenBurnsCenterEndX;

            dest.kenBurnsCenterStartY = source.kenBurnsCenterStartY;
            dest.kenBurnsCenterEndY = source.kenBurnsCenterEndY;

            dest.kenBurnsScaleStart = source.kenBurnsScaleStart;
            dest.kenBurnsScaleStart = source.kenBurnsScaleStart;
            dest.kenBurnsScaleEnd = source.kenBurnsScaleEnd;

            dest.kenBurnsInterpolation = source.kenBurnsInterpolation;
            this.mConfiguration.moveSpeed = param.mConfiguration.moveSpeed;
        }
        #endregion -- Methods --
        #region -- Constants --
        /**
         * <summary>プロジェクトで保存する時のＸＭＬタグ名を取得</summary>
         * <returns>ＸＭＬタグ名</returns>
         */
        public static string XmlTagName
        {
            get
            {
                return "PresetAnimationParameter";
            }
        }
        
        #endregion -- Constants --
        #region -- Fields --
        /// <summary>
        /// Selected animation entry, or null when none is chosen. It is assigned only through the
        /// Animation setter, ReadFromXml and setValue.
        /// </summary>
        private PresetAnimationData mAnimation;
        /**
         * <summary>全アニメシーケンスデータリスト</summary>
         */
        private readonly List<PresetAnimationData> mList = new List<PresetAnimationData>( PresetAnimationData.All );
        /// <summary>
        /// Created once per instance and never replaced. ReadFromXml and setValue write its fields
        /// in place.
        /// </summary>
        private PresetAnimationConfiguration mConfiguration = new PresetAnimationConfiguration();
        #endregion -- Fields --
    }
}
