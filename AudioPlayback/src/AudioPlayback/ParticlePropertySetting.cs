/*
 * Turns a ParticleProperty and a stamp catalogue into the parameter list the editor works with,
 * and back again. The createParamList overloads append a particle template built from the stamps,
 * plus edit-mode, pressure, size and stroke-collection parameters built from a property.
 * getSetting and setSetting move values between that list and a property by matching parameter
 * names. The remaining methods find the stroke-collection parameter in the list and forward record
 * edits to it, doing nothing when there is none.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;

using System.Windows.Controls;

namespace AudioPlayback
{
    public class ParticlePropertySetting : DigitalInkPropertySetting
    {
        public static string TextTitle
        {
            get { return MessageTable.get("textStamp"); }
        }

        public static string CharCode
        {
            get { return "DravoNia.Particle"; }
        }

        public static string TextParticle
        {
            get { return "Particle"; }
        }

        /// <summary>
        /// getSetting finds the particle template by the literal "Particle", which equals both
        /// TextParticle and CharCodeParticle, the names the template is built with. Changing these
        /// without that literal breaks the lookup.
        /// </summary>
        public static string CharCodeParticle
        {
            get { return "Particle"; }
        }

        public static string TextStamps
        {
            get { return MessageTable.get("textDecoStaStampsGroup"); }
        }

        /// <summary>
        /// These mirror ParticleProperty's limits, and width and height share the same 0.1 to 8
        /// range as size.
        /// </summary>
        public static double minSize = ParticleProperty.MinSize;
        public static double maxSize = ParticleProperty.MaxSize;
        public static double minWidth = minSize;
        public static double maxWidth = maxSize;
        public static double minHeight = minSize;
        public static double maxHeight = maxSize;

        /// <summary>
        /// Each stamp becomes one list entry keyed by its icon file name, carrying a ParticleInfo
        /// with the stamp's name, continuum flag and lifetime. getSetting later matches the
        /// selected icon name against these entries.
        /// </summary>
        public static void createParamList(List<IParam> param_list, List<StampInfo> stamp_list,
            [MarshalAs(UnmanagedType.U1)] bool using_tabCtrl,
            [MarshalAs(UnmanagedType.U1)] bool is_effectPen)
        {
            string first_icon_name = null;
            string groupName = CustomParticleEffectElement.EffectPenName;

            List<ParamTemplateListElement> list = new List<ParamTemplateListElement>();
            foreach (var stamp in stamp_list)
            {
                ParamTemplateListElement each = new ParamTemplateListElement();
                each.itemName = stamp.IconFileName;
                each.itemGroup = stamp.Group;
                each.itemTips = null;
                ParamStrokeCollection.ParticleInfo info = new ParamStrokeCollection.ParticleInfo();
                info.Name = stamp.Name;
                info.isContinuum = stamp.IsContinuum;
                info.durationOfLife = stamp.DurationOfLife;
                each.itemOptionalData = info;
                list.Add(each);

                // The first stamp's icon is the initial selection; with an empty stamp list it
                // stays null.
                if (first_icon_name == null)
                {
                    first_icon_name = each.itemName;
                }
            }

            // For the effect pen the template is grouped under the pen's name, otherwise under the
            // localized stamps group.
            if (is_effectPen == false)
            {
                groupName = MessageTable.get("textDecoStaStampsGroup");
            }

            param_list.Add(new ParamTemplate(TextParticle, CharCodeParticle, list, first_icon_name,
                false, using_tabCtrl, false, groupName));
        }

        /// <summary>
        /// Defaults to tab control on and not the effect pen.
        /// </summary>
        public static void createParamList(List<IParam> param_list, List<StampInfo> stamp_list)
        {
            createParamList(param_list, stamp_list, true, false);
        }

        /// <summary>
        /// Appends four parameters in this order: editing mode, pressure checkbox, size, and the
        /// ViewStrokes collection. Outside the effect pen they fall under the tool group, except
        /// size, which goes under the stamps group.
        /// </summary>
        public static void createParamList(List<IParam> param_list, ParticleProperty particle_property, 
            [MarshalAs(UnmanagedType.U1)] bool is_effectPen)
        {
            DigitalInkEditingModeListParam paramCanvasEditingMode;
            List<ParamTemplateListElement> thisTemplateList;

            paramCanvasEditingMode =
                getInkCanvasEditingModePresetParamFromEditingMode(particle_property.digitalInkEditingMode, true);
            thisTemplateList = getInkCanvasEditingModePresetXamlNameList(true);

            string groupName = CustomParticleEffectElement.EffectPenName;
            if (is_effectPen == false)
            {
                groupName = TextTool;
            }

            param_list.Add(new ParamTemplate(TextEditMode, CharCodeEditMode,
                thisTemplateList,
                paramCanvasEditingMode.itemName,
                false, false, false, groupName));

            // 筆圧感度
            if (is_effectPen == false)
            {
                groupName = TextTool;
            }

            // The checkbox is ticked when pressure is not ignored.
            int usePressureValue = particle_property.drawingAttributes.IgnorePressure ? 0 : 1;

            ParamCheckBox parapenSens =
                new ParamCheckBox(TextInkPressure, CharCodeInkPressure, (usePressureValue != 0 ? true : false), groupName);

            {
                // The checkbox is hidden when Engine.deauthorizePenPressure is set and shown
                // otherwise.
                parapenSens.Visible = Engine.deauthorizePenPressure ? false : true /*デフォルトで使用可能*/;
            }

            param_list.Add(parapenSens);

            // 筆サイズ
            if (is_effectPen == false)
            {
                groupName = MessageTable.get("textDecoStaStampsGroup");
            }

            // The maximum comes before the minimum, followed by the property's current size as the
            // value.
            param_list.Add(new ParamDouble(
                TextInkSize,
                CharCodeInkSize,
                maxSize,
                minSize,
                particle_property.size,
                groupName));

            // The stroke parameter receives the property's own viewStrokeCollection, and the same
            // name serves as both display text and code.
            string stroke_collection = "ViewStrokes";
            param_list.Add(new ParamStrokeCollection(stroke_collection, stroke_collection, 
                particle_property.viewStrokeCollection));
        }

        /// <summary>
        /// Defaults to the non-effect-pen layout.
        /// </summary>
        public static void createParamList(List<IParam> param_list, ParticleProperty particle_property)
        {
            createParamList(param_list, particle_property, false);
        }

        /// <summary>
        /// Starts from the base ink settings for editing mode and pressure, then scans the list.
        /// The particle template's selected icon name picks the stamp entry whose ParticleInfo
        /// fields, icon path and view mode are copied in. The size parameter read at get_time sets
        /// the size and both drawing dimensions. Without a matching entry the selection keeps its
        /// constructor defaults, and with duplicates the last match wins.
        /// </summary>
        public static object getSetting(List<IParam> param_list, SourceElement source, long get_time)
        {
            DigitalInkProperty inkProperty = 
                (DigitalInkProperty)getSetting(param_list, source, get_time, true);
            ParticleProperty property = new ParticleProperty();
            property.digitalInkEditingMode = inkProperty.digitalInkEditingMode;
            property.drawingAttributes.IgnorePressure = inkProperty.drawingAttributes.IgnorePressure;

            for (int i = 0; i < param_list.Count; i++)
            {
                if (param_list[i].Name.CompareTo("Particle") == 0)
                {
                    ParamTemplate paramThisTemplate = (ParamTemplate)param_list[i];
                    string imageName = paramThisTemplate.GetValue(0);
                    foreach (var each in paramThisTemplate.list)
                    {
                        if (each.itemName.CompareTo(imageName) == 0)
                        {
                            ParamStrokeCollection.ParticleInfo info = 
                                (ParamStrokeCollection.ParticleInfo)each.itemOptionalData;
                            property.selectedParticleInfo.Name = info.Name;
                            property.selectedParticleInfo.isContinuum = info.isContinuum;
                            property.selectedParticleInfo.durationOfLife = info.durationOfLife;
                            property.selectedParticleInfo.iconPath = each.itemName;
                            property.selectedParticleInfo.viewMode = paramThisTemplate.viewMode;
                        }
                    }
                }
                else if (param_list[i].Name.CompareTo(TextInkSize) == 0)
                {
                    ParamDouble param = (ParamDouble)param_list[i];
                    // The value goes through the clamping size setter, and width and height then
                    // take the value read back from size.
                    property.size = param.GetValue(get_time);
                    property.drawingAttributes.Width = property.size;
                    property.drawingAttributes.Height = property.size;
                }
            }

            return property;
        }

        /// <summary>
        /// After the base settings are written, only the size parameter is updated here, clamped to
        /// 0.1..8, so 9 is stored as 8. set_time is used only by the base call.
        /// </summary>
        public static void setSetting(DigitalInkProperty set_setting, List<IParam> param_list, long set_time)
        {
            setSetting(set_setting, param_list, set_time, true);

            for (int i = 0; i < param_list.Count; i++)
            {
                if (param_list[i].Name.CompareTo(TextInkSize) == 0)
                {
                    ParamDouble param = (ParamDouble)param_list[i];
                    double elem = set_setting.size;
                    if (elem > maxSize)
                    {
                        elem = maxSize;
                    }
                    else if (elem < minSize)
                    {
                        elem = minSize;
                    }
                    param.ValueNotAnimated = elem;
                }
            }
        }

        /// <summary>
        /// Reads the stroke collection into the property through the shared core reader and
        /// discards the record list it returns.
        /// </summary>
        public static void getStrokeCollection(List<IParam> param_list, ParticleProperty output_property)
        {
            readStrokeCollectionCore(param_list, output_property, true, false, 0);
        }

        /// <summary>
        /// Calls the same reader with the other flag pattern, passing refresh and read_time through
        /// and returning its record list.
        /// </summary>
        public static List<ParamStrokeCollection.RecordInfo> getRecordList(List<IParam> param_list, 
            ParticleProperty output_property, [MarshalAs(UnmanagedType.U1)] bool refresh, long read_time)
        {
            return readStrokeCollectionCore(param_list, output_property, false, refresh, read_time);
        }

        /// <summary>
        /// Forwards pointer visibility, position, opacity and pressure to the list's
        /// stroke-collection parameter, if there is one.
        /// </summary>
        public static void setMousePointerInfo(List<IParam> param_list, 
            [MarshalAs(UnmanagedType.U1)] bool isVisible,
            Point position, double opacity, float pressure)
        {
            ParamStrokeCollection paramStroke =
                getParamStrokeCollectionFromParamList(param_list);
            if (paramStroke != null)
            {
                paramStroke.setMousePointerInfo(isVisible, position, opacity, pressure);
            }
        }

        /// <summary>
        /// Writes a record with start_time and end_time that adds and removes the given strokes,
        /// tagged with the particle info and the Normal stroke style.
        /// </summary>
        public static void recordStrokeCollection(List<IParam> param_list,
            long start_time, long end_time,
            CustomStrokeCollection add,
            GUIDStrokeCollection remove,
            ParamStrokeCollection.ParticleInfo particle_info)
        {
            ParamStrokeCollection paramStroke =
                getParamStrokeCollectionFromParamList(param_list);
            if(paramStroke != null)
            {
                paramStroke.writeRecordInfo(start_time, end_time, add, remove, false,
                    StrokeStyleMode.Normal, particle_info);
            }
        }

        /// <summary>
        /// Does nothing when the list has no stroke-collection parameter, as with the other
        /// forwarders.
        /// </summary>
        public static void removeStrokeCollection(List<IParam> param_list,
            GUIDStrokeCollection remove)
        {
            ParamStrokeCollection paramStroke =
                getParamStrokeCollectionFromParamList(param_list);
            if (paramStroke != null)
            {
                paramStroke.removeRecordInfo(remove, false);
            }
        }

        public static void replaceStrokeCollection(List<IParam> param_list,
            GUIDStrokeCollection old_collection,
            GUIDStrokeCollection new_collection)
        {
            ParamStrokeCollection paramStroke =
                getParamStrokeCollectionFromParamList(param_list);
            if (paramStroke != null)
            {
                paramStroke.replaceRecordInfo(old_collection, new_collection, false);
            }
        }

        public static void remakeStrokeCollection(List<IParam> param_list, double x_rate, double y_rate)
        {
            ParamStrokeCollection paramStroke = getParamStrokeCollectionFromParamList(param_list);
            if (paramStroke != null)
            {
                paramStroke.remakeRecordInfo(x_rate, y_rate, false);
            }
        }
    }
}
