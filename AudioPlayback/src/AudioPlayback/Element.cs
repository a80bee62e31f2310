/*
 * Provides the abstract base for playable elements. Each element keeps a list of parameters,
 * writes them to a project as a ParamList node plus an Optional node of string pairs, and reads
 * them back from XML through ParamFactory. setParameter merges a loaded list into the existing
 * parameters by name or char code, and paramDeepCopy duplicates the list one parameter at a time.
 * SubElement fills the resource lifecycle with no-ops and saves and loads only its parameter list,
 * under a node named by GetMyName. Small nested reference classes look a parameter up by char code
 * on first use and keep it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;

namespace AudioPlayback
{
    public abstract class Element : PluginObject, IDeepCopyable, IDisposable
    {
        /// <summary>
        /// Marked volatile so that a value written on one thread is seen by reads on another; it is
        /// read and written through InstanceResourceState.
        /// </summary>
        protected volatile ResourceState PrivateInstanceResourceState;

        /// <summary>
        /// Order matters: writeParamList saves in this order, and findParam returns the first entry
        /// with a matching char code.
        /// </summary>
        public List<IParam> ParamList = new List<IParam>();

        // Parameterのタイムマネージメント。派生クラスでは親クラスの処理の後に追加で派生先クラスの処理を記述する。
        abstract public void ControlInstanceResource(DrawSchedule schd, AudioSetting setting);

        abstract public void ClearInstanceResource();
        abstract public void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting);
        abstract public void OnClearInstanceResource();
        abstract public bool isResourceReady(DrawSchedule schd);
        abstract public bool isReadyToDraw(DrawSchedule schd);
        abstract public object deepCopy();
        abstract public void save(ProjectWriter writer);

        public virtual ResourceState InstanceResourceState { set { PrivateInstanceResourceState = value; } get { return PrivateInstanceResourceState; } }

        // optional data will save for dictionary table. not Implement load
        protected virtual void saveOptionalData(Dictionary<string, string> table)
        {
            // do nothing
        }
        /// <summary>
        /// Lets a subclass fill a string table through saveOptionalData, then writes one Optional
        /// node with each pair as an attribute. Nothing is written when the table is empty;
        /// loadOptionalData reads the node back.
        /// </summary>
        protected void writeOptionalData(ProjectWriter writer)
        {
            var optional_data = new Dictionary<string, string>();
            saveOptionalData(optional_data);
            if (optional_data.Count > 0)
            {
                writer.beginNode("Optional");
                foreach (var key in optional_data.Keys)
                {
                    writer.writeAttribute(key, optional_data[key]);
                }
                writer.endNode();
            }
        }
        protected void writeParamList(ProjectWriter writer)
        {
            // An empty list writes no node at all, so a loaded project may simply lack ParamList.
            if (ParamList.Count > 0)
            {
                writer.beginNode("ParamList");
                foreach (var param in (this.ParamList))
                {
                    param.WriteToProject(writer);
                }
                writer.endNode();
            }
        }


        // 描画前に呼ばれる重い処理はここに入れる
        // 画像、動画をキャッシュに保存する処理、事前にエフェクトを掛ける処理など
        public virtual void onPreDraw(DrawSchedule next_schedule) {}

        // In order to avoid confluction with implicit method deepCopy(),
        // Use of a explicit method name
        public virtual List<IParam> paramDeepCopy()
        {
            // Each parameter's deepCopy result is cast to IParam, so a result of another type
            // throws InvalidCastException; the new list keeps the original order.
            var param_list = new List<IParam>();
            for (int i = 0; i < ParamList.Count; ++i)
            {
                param_list.Add((IParam)(ParamList[i].deepCopy()));
            }
            return param_list;
        }

        public virtual IParam findParam(string char_code)
        {
            // Linear scan using ordinal string equality on CharCode. Returns null when nothing
            // matches, and when codes are duplicated only the first is reachable.
            foreach (var param in ParamList)
            {
                if (param.CharCode == char_code)
                {
                    return param;
                }
            }
            return null;
        }

        // this is an low level function, so it's not virtual function.
        public static List<IParam> loadParameterList(XmlReader reader)
        {
            // Precondition: the reader is on the ParamList start element, and a self-closing
            // ParamList gives an empty list. Each child element is handed to ParamFactory, which
            // reads it; names the factory does not know give null and are left out. The loop ends
            // on the matching end element, when depth falls back to the ParamList level, or when
            // Read reports the end of input.
            Debug.Assert(((reader.Name == "ParamList") && (reader.NodeType == XmlNodeType.Element)));
            List<IParam> param_list = new List<IParam>();
            if ((!reader.IsEmptyElement))
            {
                int parent_depth = reader.Depth;
                if ((reader.Read()))
                {
                    do
                    {
                        if ((reader.NodeType == XmlNodeType.Element))
                        {
                            var param = ParamFactory.LoadParam(reader);
                            if (null != param)
                            {
                                param_list.Add(param);
                            }
                        }
                        else
                        {
                            if ((reader.NodeType == XmlNodeType.EndElement))
                            {
                                if (((reader.Name == "ParamList") && (reader.Depth == parent_depth)))
                                {
                                    break;
                                }
                            }
                        }
                    }
                    while (!(((reader.Depth <= parent_depth) || (false == reader.Read()))));
                }
            }
            return param_list;
        }

        // this is an low level function, so it's not virtual function.
        public static Dictionary<string, string> loadOptionalData(XmlReader reader)
        {
            Debug.Assert(((reader.Name == "Optional") && (reader.NodeType == XmlNodeType.Element)));
            // Returns null, not an empty table, when the Optional node has no attributes, so
            // callers must check. The condition !false == ... means true == ..., so the loop runs
            // once per attribute, and the reader is left on the last attribute rather than on the
            // element.
            Dictionary<string, string> table = (null);
            if ((reader.MoveToFirstAttribute()))
            {
                table = (new Dictionary<string, string>());
                do
                {
                    table.Add((reader.Name), (reader.Value));
                }
                while (!false == reader.MoveToNextAttribute());
            }
            return table;
        }

        // Designer overrides this function. PlayScheduler don't uses this function.
        public virtual void setParameter(List<IParam> input_params)
        {
            // Every input is checked against each own parameter. A pair matches when the names
            // agree, when the char codes agree, or when the own char code equals the input's name;
            // the runtime types must also be identical. Each match calls setValue, so with several
            // matching inputs the last one wins. Inputs that match nothing are ignored, and a null
            // list changes nothing.
            if ((null != input_params))
            {
                for (int i = 0; i < ParamList.Count; ++i)
                {
                    IParam my_param = ((ParamList[i]));
                    foreach (var input_param in (input_params))
                    {
                        if ((((my_param.Name == input_param.Name)
                                || (my_param.CharCode == input_param.CharCode))
                            || (my_param.CharCode == input_param.Name)))
                        {
                            if ((my_param.GetType() == (input_param.GetType())))
                            {
                                ParamList[i].setValue((input_param));
                            }
                        }
                    }
                }
            }
        }

        // Designer overrides this function. PlayScheduler don't uses this function.
        public virtual void setOptionalData(Dictionary<string, string> table)
        {
            // do nothing
        }

        protected virtual void Dispose(bool disposing)
        {
            // do nothing
        }

        /// <summary>
        /// Standard dispose pattern: derived classes release resources in Dispose(bool), and
        /// SuppressFinalize then skips finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }




        /// <summary>
        /// Resolves its parameter through owner.findParam on first access and keeps the reference.
        /// A failed lookup, or a parameter of another type, stays null, so the lookup repeats on
        /// the next access. Once a parameter is found, later changes to ParamList are not seen.
        /// </summary>
        protected class TransitionParamRef
        {
            readonly Element owner_;
            readonly string charCode_;
            TransitionParameter param_;
            internal TransitionParameter Param
            {
                get
                {
                    return this.param_ ?? (this.param_ = owner_.findParam(charCode_) as TransitionParameter);
                }
            }
            internal TransitionParamRef(Element owner, string char_code)
            {
                owner_ = owner;
                charCode_ = char_code;
            }
        }
        /// <summary>
        /// Same lazy lookup as TransitionParamRef, for a PresetAnimationParameter.
        /// </summary>
        protected class PresetParamRef
        {
            readonly Element owner_;
            readonly string charCode_;
            PresetAnimationParameter param_;
            internal PresetAnimationParameter Param
            {
                get
                {
                    return this.param_ ?? (this.param_ = owner_.findParam(charCode_) as PresetAnimationParameter);
                }
            }
            internal PresetParamRef(Element owner, string char_code)
            {
                owner_ = owner;
                charCode_ = char_code;
            }
        }
        /// <summary>
        /// Same lazy lookup, for a ParamDouble.
        /// </summary>
        protected class DoubleParamRef
        {
            readonly Element owner_;
            readonly string charCode_;
            ParamDouble param_;
            internal ParamDouble Param
            {
                get
                {
                    return this.param_ ?? (this.param_ = owner_.findParam(charCode_) as ParamDouble);
                }
            }
            internal DoubleParamRef(Element owner, string char_code)
            {
                owner_ = owner;
                charCode_ = char_code;
            }
        }
    }

    // if you make an element, class inherit the SubElement
    public abstract class SubElement : Element
    {
        /// <summary>
        /// Static, so every SubElement subclass shares it; save overwrites it on each call, leaving
        /// the name of whichever subclass saved last.
        /// </summary>
        public static string MyName;

        public abstract string GetMyName();

        // overrides
        public override void ControlInstanceResource(DrawSchedule schd, AudioSetting setting)
        {
            // do nothing
        }

        public override void ClearInstanceResource()
        {
            // do nothing
        }

        public override void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting)
        {
            // do nothing
        }

        public override void OnClearInstanceResource()
        {
            // do nothing
        }

        /// <summary>
        /// Always returns false, as isReadyToDraw below does too.
        /// </summary>
        public override bool isResourceReady(DrawSchedule schd)
        {
            // not using
            return (false);
        }

        public override bool isReadyToDraw(DrawSchedule schd)
        {
            // not using
            return (false);
        }

        /// <summary>
        /// Returns null instead of a copy, so callers receive null unless a subclass overrides
        /// this.
        /// </summary>
        public override object deepCopy()
        {
            // do nothing
            return (null);
        }

        /// <summary>
        /// Writes a node named by GetMyName that contains only the parameter list; optional data is
        /// not written here.
        /// </summary>
        public override void save(ProjectWriter writer)
        {
            SubElement.MyName = GetMyName();
            writer.beginNode(SubElement.MyName);
            writeParamList(writer);
            writer.endNode();
        }

        // low level function.
        public static SubElement loadParamListAndSet(XmlReader reader, SubElement me, String my_name)
        {
            // Precondition: the reader is on the start element named my_name. Only a ParamList
            // child one level deeper is loaded. Its parameters are merged into me through
            // setParameter, so values land in the existing parameters and unknown ones are
            // dropped. Reading stops when depth returns to the element's own level or input ends,
            // and the same instance is returned.
            Debug.Assert(((reader.Name == my_name) && (reader.NodeType == XmlNodeType.Element)));
            int base_depth = reader.Depth;
            if ((!reader.IsEmptyElement))
            {
                if ((reader.Read()))
                {
                    do
                    {
                        if ((reader.NodeType == XmlNodeType.Element))
                        {
                            if (((reader.Name == "ParamList")
                                    && (reader.Depth == (base_depth + 1))))
                            {
                                me.setParameter(Element.loadParameterList(reader));
                            }
                        }
                        else
                        {
                            if ((reader.NodeType == XmlNodeType.EndElement))
                            {
                                if (((reader.Name == "ParamList")
                                        && (reader.Depth == base_depth)))
                                {
                                    break;
                                }
                            }
                        }
                    }
                    while (!(((reader.Depth <= base_depth) || (false == reader.Read()))));
                }
            }
            return me;
        }
    }
}
