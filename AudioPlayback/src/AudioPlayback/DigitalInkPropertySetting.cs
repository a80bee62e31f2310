/*
 * Builds, reads and writes the editable parameters of a digital-ink pen, and forwards stroke
 * recording to the one stroke-collection parameter among them. createParamList fills an IParam
 * list with these parameters: an editing-mode template, a preview template, a size slider, a shape
 * template, a colour picker, four shake combo boxes, a pressure check box and a hidden stroke
 * parameter named "ViewStrokes". getSetting walks that list at a given time to build a
 * DigitalInkProperty, and setSetting writes such a property back as non-animated values. Both find
 * each parameter by comparing its Name with the Text* labels or the literal "ViewStrokes", so the
 * labels must be the same at build time and at lookup. The stroke functions locate "ViewStrokes"
 * and delegate to it, doing nothing (or returning an empty list) when it is absent.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System;

namespace AudioPlayback
{
    /// <summary>
    /// 書き味設定に関するクラス
    /// </summary>
    public class DigitalInkPropertySetting
    {
		/* Text */
		public static string TextTitle
		{
			// Each Text* property looks its string up in MessageTable on every read rather than
			// caching it, so the value follows whatever table is loaded at that moment; parameters
			// are later matched by these strings, so they must not change between building and
			// reading the list.
			get { return (MessageTable.get("textPen")); }
		}
		/// <summary>
		/// The CharCode* properties return fixed identifiers that never pass through MessageTable,
		/// so unlike the Text* labels they stay the same whatever language table is loaded.
		/// </summary>
		public static string CharCode
		{
			//digital ink
			get { return ("DravoNia.DigitalInk"); }
		}

		//編集方法
		public static string TextEditMode
		{
			get { return (MessageTable.get("textDigitalInkEditMode")); }
		}
		public static string CharCodeEditMode
		{
			//edit mode
			get { return ("EditMode"); }
		}

		//線幅
		public static string TextInkSize
		{
			get { return (MessageTable.get("textDigitalInkSize")); }
		}
		public static string CharCodeInkSize
		{
			//ink size
			get { return ("InkSize"); }
		}

		//書き味
		public static string TextInkShapes
		{
			get { return (MessageTable.get("textDigitalInkShapes")); }
		}
		public static string CharCodeInkShapes
		{
			//baseink style
			get { return ("Shapes"); }
		}

		//ペンの色
		public static string TextInkColorPicker
		{
			get { return (MessageTable.get("textColorPicker")); }
		}
		public static string CharCodeInkColorPicker
		{
			//ink color
			get { return ("InkColorPicker"); }
		}

		//筆圧
		public static string TextInkPressure
		{
			get { return (MessageTable.get("textDigitalInkPressure")); }
		}
		public static string CharCodeInkPressure
		{
			//ink pressure
			get { return ("Pressure"); }
		}

		//筆跡ゆれ
		public static string TextShake
		{
			get { return (MessageTable.get("textDigitalInkShake")); }
		}

		//筆跡ゆれ - 太さゆれ
		public static string TextMotionShake
		{
			get { return (MessageTable.get("textDigitalInkMotionShake")); }
		}
		public static string CharCodeMotionShake
		{
			//motion shake
			get { return ("MotionShake"); }
		}

		//筆跡ゆれ - 位置ゆれ
		public static string TextMovementShake
		{
			get { return (MessageTable.get("textDigitalInkMovementShake")); }
		}
		public static string CharCodeMovementShake
		{
			//movement shake
			get { return ("MovementShake"); }
		}

		//筆跡ゆれ - 色ゆれ
		public static string TextColorShake
		{
			get { return (MessageTable.get("textDigitalInkColorShake")); }
		}
		public static string CharCodeColorShake
		{
			//color shake
			get { return ("ColorShake"); }
		}

		//筆跡ゆれ - 点滅
		public static string TextBlinkShake
		{
			get { return (MessageTable.get("textDigitalInkBlinkShake")); }
		}
		public static string CharCodeBlinkShake
		{
			//blink shake
			get { return ("BlinkShake"); }
		}

		//ペンプレビュー
		public static string TextInkPreview
		{
			// Unlike the other Text* labels this one is a literal, and createParamList also uses
			// "Preview" as the only item name of the preview list, so the initial value it passes
			// always matches that single item.
			get { return ("Preview"); }
		}
		public static string CharCodeInkPreview
		{
			//preview
			get { return ("InkPreview"); }
		}

		//ツールグループ
		public static string TextTool
		{
			// Used as the last constructor argument of the edit-mode template, the colour picker
			// and the pressure check box, so those three share one value there.
			get { return (MessageTable.get("textDecoPenToolGroup")); }
		}

		// 編集のヒント文字列をCSVから取得出来るようにする
		public static string TipsInkInk
		{
			get { return (MessageTable.get("tipsDigitalInkInk")); }
		}
		public static string TipsInkEraseByPoint
		{
			get { return (MessageTable.get("tipsDigitalInkEraseByPoint")); }
		}
		public static string TipsInkEraseByStroke
		{
			get { return (MessageTable.get("tipsDigitalInkEraseByStroke")); }
		}

		// 記録付きの場合にそれぞれで違う文章になる
		public static string TipsInkRecInk
		{
			get { return (MessageTable.get("tipsDigitalInkRecInk")); }
		}
		public static string TipsInkRecEraseByPoint
		{
			get { return (MessageTable.get("tipsDigitalInkRecEraseByPoint")); }
		}
		public static string TipsInkRecEraseByStroke
		{
			get { return (MessageTable.get("tipsDigitalInkRecEraseByStroke2")); }
		}
		public static string TipsInkRecEraseByStrokeAndAnime
		{
			get { return (MessageTable.get("tipsDigitalInkRecEraseByStrokeAndAnime2")); }
		}
		public static string TipsInkAllErase
		{
			get { return (MessageTable.get("tipsDigitalInkAllErase2")); }
		}

		public static string TipsInkPageFeed
		{
			get { return (MessageTable.get("tipsDigitalInkPageFeed")); }
		}
		
		public static string TipsInkSelect
		{
			get { return (MessageTable.get("tipsDigitalInkSelect2")); }
		}

		/* Shake */

		//設定できる値の候補一覧表示の単語や数値
		//共通
		public static string TextShakeModeNone
		{
			// Shared by all four shake lists as the label of each None entry; it is the same
			// string in every list, but each list is searched on its own, so that does not confuse
			// the reverse lookups.
			get { return (MessageTable.get("textDigitalInkCommonShakeListNone")); }
			}

		//筆跡ゆれ - 太さゆれモードの候補一覧
		public static string TextMotionShakeModeWriggle
		{
			get { return (MessageTable.get("textDigitalInkMotionShakeListWriggle")); }
			}
		public static string TextMotionShakeModeElastic
		{
			get { return (MessageTable.get("textDigitalInkMotionShakeListElastic")); }
			}
		public static string TextMotionShakeModeHeartBeat
		{
			get { return (MessageTable.get("textDigitalInkMotionShakeListHeartBeat")); }
			}
		public static string TextMotionShakeModeElasticEach
		{
			get { return (MessageTable.get("textDigitalInkMotionShakeListElasticEach")); }
			}
		public static string TextMotionShakeModeHeartBeatEach
		{
			get { return (MessageTable.get("textDigitalInkMotionShakeListHeartBeatEach")); }
			}

		//筆跡ゆれ - 位置ゆれモードの候補一覧
		public static string TextMovementShakeModeQuake
		{
			get { return (MessageTable.get("textDigitalInkMovementShakeListQuake")); }
			}
		public static string TextMovementShakeModeSlideRtoL
		{
			get { return (MessageTable.get("textDigitalInkMovementShakeListSlideRtoL")); }
			}
		public static string TextMovementShakeModeSlideLtoR
		{
			get { return (MessageTable.get("textDigitalInkMovementShakeListSlideLtoR")); }
			}
		public static string TextMovementShakeModeSlideBtoT
		{
			get { return (MessageTable.get("textDigitalInkMovementShakeListSlideBtoT")); }
			}
		public static string TextMovementShakeModeSlideTtoB
		{
			get { return (MessageTable.get("textDigitalInkMovementShakeListSlideTtoB")); }
			}

		//筆跡ゆれ - 色ゆれモードの候補一覧
		public static string TextColorShakeModeLinearSpectrum
		{
			get { return (MessageTable.get("textDigitalInkColorShakeListLinearSpectrum")); }
			}
		public static string TextColorShakeModeLinearHighSpeedSpectrum
		{
			get { return (MessageTable.get("textDigitalInkColorShakeListLinearHighSpeedSpectrum")); }
			}
		public static string TextColorShakeModeRandomRGB
		{
			get { return (MessageTable.get("textDigitalInkColorShakeListRandomRGB")); }
			}
		public static string TextColorShakeModeLinearSpectrumEach
		{
			get { return (MessageTable.get("textDigitalInkColorShakeListLinearSpectrumEach")); }
			}
		public static string TextColorShakeModeLinearHighSpeedSpectrumEach
		{
			get { return (MessageTable.get("textDigitalInkColorShakeListLinearHighSpeedSpectrumEach")); }
			}
		public static string TextColorShakeModeRandomRGBEach
		{
			get { return (MessageTable.get("textDigitalInkColorShakeListRandomRGBEach")); }
			}

		//筆跡ゆれ - 点滅モードの候補一覧
		public static string TextBlinkShakeModeLinear
		{
			get { return (MessageTable.get("textDigitalInkBlinkShakeListLinear")); }
			}
		public static string TextBlinkShakeModeLinearHighSpeed
		{
			get { return (MessageTable.get("textDigitalInkBlinkShakeListLinearHighSpeed")); }
			}
		public static string TextBlinkShakeModeLinearEach
		{
			get { return (MessageTable.get("textDigitalInkBlinkShakeListLinearEach")); }
			}
		public static string TextBlinkShakeModeLinearHighSpeedEach
		{
			get { return (MessageTable.get("textDigitalInkBlinkShakeListLinearHighSpeedEach")); }
		}

        /// <summary>
        /// パラメータのセット作成関数
        /// </summary>
        /// <param name="param_list"></param>
        /// <param name="digitalInk_property"></param>
        public static void createParamList(List<IParam> param_list, DigitalInkProperty digitalInk_property)
        {
            //編集モード
            {
                // The preset lookup returns null for modes without a preset entry (None,
                // GestureOnly, InkAndGesture, EraseByPoint), and wk.itemName is read without a
                // check, so the property's mode is expected to be one of the six listed presets.
                DigitalInkEditingMode init_digitalInkEditingMode = digitalInk_property.digitalInkEditingMode;
                DigitalInkEditingModeListParam wk = getInkCanvasEditingModePresetParamFromEditingMode(init_digitalInkEditingMode, false);
                // The choice list always comes from the standard (non-particle) icon set, and the
                // initial value is the item name of the preset that matches the current mode.
                ParamTemplate param = new ParamTemplate(
                                        TextEditMode,
                                        CharCodeEditMode,
                                        getInkCanvasEditingModePresetXamlNameList(false),
                                        wk.itemName,
                                        false,
                                        false,
                                        false,
                                        TextTool);
                param_list.Add(param);
            }

            //ペンプレビュー
            {
                // A one-element list, so the preview template offers exactly one choice; its name
                // "Preview" equals TextInkPreview, which is passed below as the initial value.
                ParamTemplateListElement pe = new ParamTemplateListElement();
                pe.itemName = "Preview";
                pe.itemGroup = "Preview";
                List<ParamTemplateListElement> preview_set_list = new List<ParamTemplateListElement>();
                preview_set_list.Add(pe);
                ParamTemplate param = new ParamTemplate(
                    TextInkPreview,
                    CharCodeInkPreview,
                    preview_set_list,
                    TextInkPreview,
                    TextInkSize,
                    false,
                    false);
                param_list.Add(param);
            }

            //線幅
            {
                // The slider's range is passed maximum first, then minimum. The initial size is
                // taken as stored; getSetting and setSetting clamp the value when they read or
                // write it.
                param_list.Add(new ParamDouble(TextInkSize, CharCodeInkSize, maxSize, minSize, digitalInk_property.size, TextInkSize, false));
            }

            //書き味
            {
                // Two shape presets share StrokeStyleMode.Normal (ellipse and rectangle), and the
                // lookup returns the first match, so a Normal style always starts on the ellipse
                // entry. A style with no preset gives null, and the first list item is used
                // instead.
                InkCanvasShapePresetListParam init_param = getInkCanvasShapePresetParamFromStrokeStyle(digitalInk_property.styleMode);
                List<ParamTemplateListElement> preset_list = getInkCanvasShapePresetXamlNameList();

                string items = (null != init_param) ? init_param.itemName : preset_list[0].itemName;

                ParamTemplate param = new ParamTemplate(
                    TextInkShapes,
                    CharCodeInkShapes,
                    preset_list,
                    items,
                    false,
                    false,
                    false,
                    TextInkShapes);
                param_list.Add(param);
            }

            //ペンの色
            {
                Color init_color = digitalInk_property.drawingAttributes.Color;
                param_list.Add(new ParamColorPicker(TextInkColorPicker, CharCodeInkColorPicker, init_color, false, TextTool));
            }

            //筆跡ゆれ - 太さ
            {
                // The initial value is the enum's integer as a string, for example "0" for a mode
                // whose value is 0. This is the same key format that makeListFromMotionShakeMode
                // uses, so it selects the matching entry.
                ParamComboBox param = new ParamComboBox(
                    TextMotionShake,
                    CharCodeMotionShake,
                    ((int)(digitalInk_property.motionShakeMode)).ToString(),
                    makeListFromMotionShakeMode(),
                    TextShake);

                param.AnimationIsEnable = true;
                param_list.Add(param);
            }

            //筆跡ゆれ - 位置
            {
                ParamComboBox param = new ParamComboBox(
                    TextMovementShake,
                    CharCodeMovementShake,
                    ((int)(digitalInk_property.movementShakeMode)).ToString(),
                    makeListFromMovementShakeMode(),
                    TextShake);

                param.AnimationIsEnable = true;
                param_list.Add(param);
            }

            //筆跡ゆれ - 色
            {
                // Same key scheme as the other combos. getSetting and setSetting also check that
                // this entry is a ParamComboBox before casting it.
                ParamComboBox param = new ParamComboBox(
                    TextColorShake,
                    CharCodeColorShake,
                    ((int)(digitalInk_property.colorShakeMode)).ToString(),
                    makeListFromColorShakeMode(),
                    TextShake);

                param.AnimationIsEnable = true;
                param_list.Add(param);
            }

            //筆跡ゆれ - 点滅
            {
                ParamComboBox param = new ParamComboBox(
                    TextBlinkShake,
                    CharCodeBlinkShake,
                    ((int)(digitalInk_property.blinkShakeMode)).ToString(),
                    makeListFromBlinkShakeMode(),
                    TextShake);

                param.AnimationIsEnable = true;
                param_list.Add(param);
            }

            //筆圧
            {
                //筆圧は[無効にする]仕様なので反転させる
                bool initValues = !digitalInk_property.drawingAttributes.IgnorePressure;
                // When checked, pressure is used; the property itself stores the opposite flag,
                // IgnorePressure.
                ParamCheckBox param = new ParamCheckBox(TextInkPressure, CharCodeInkPressure, initValues, TextTool);

                if (Engine.deauthorizePenPressure)
                {    //筆圧設定を非推奨とする場合はfalseを設定するだけで自動的にボタンが非表示になる
                    // Hiding changes only visibility. The parameter is still added, so getSetting
                    // keeps reading its value.
                    param.Visible = false;
                }

                param_list.Add(param);
            }

            //-----------------------------------------
            //非表示（記憶用のパラメータなので）
            string name = "ViewStrokes";
            // The literal name is used both as the label and as the identifier.
            // getParamStrokeCollectionFromParamList, getSetting and setSetting all look for this
            // exact string, so it must not be changed in only one place.
            param_list.Add(new ParamStrokeCollection(name, name, digitalInk_property.viewStrokeCollection));
        }

		//--------------------------------------------------

		/// <summary>
		/// digitalInk の編集モードの設定項目をリスト化して返す関数
		/// </summary>
		/// <returns></returns>
        public static List<DigitalInkEditingModeListParam> getInkCanvasEditingModePresetList(bool use_particleInkIcon)
        {
            // A new list is built on every call, and its order matters: it is the order shown in
            // the UI, and the FromName and FromEditingMode lookups return the first match in this
            // order.
            List<DigitalInkEditingModeListParam> presetList = new List<DigitalInkEditingModeListParam>();
            string path = "ParamController" + System.IO.Path.DirectorySeparatorChar + "Icons" + System.IO.Path.DirectorySeparatorChar + "InkCanvas" + System.IO.Path.DirectorySeparatorChar;

            // The flag changes only the icon file of the Ink entry; the other five entries are the
            // same in both lists. getSetting and setSetting pass their flag through so their
            // lookups run over the same list the value came from.
            if (!use_particleInkIcon) {
                presetList.Add(new DigitalInkEditingModeListParam(
                    path + "ink.xaml",
                    TextEditMode,
					DigitalInkEditingMode.Ink,
                    TipsInkRecInk
                ));
            } else {
                presetList.Add(new DigitalInkEditingModeListParam(
                    path + "particleInk.xaml",
                    TextEditMode,
					DigitalInkEditingMode.Ink,
                    TipsInkRecInk
                ));
            }

			presetList.Add(new DigitalInkEditingModeListParam(
				path + "erasebystroke.xaml",
				TextEditMode,
				DigitalInkEditingMode.EraseByStroke,
				TipsInkRecEraseByStroke
				));

            presetList.Add(new DigitalInkEditingModeListParam(
                path + "pageFeed.xaml",
                TextEditMode,
                DigitalInkEditingMode.PageFeed,
                TipsInkPageFeed
            ));

            presetList.Add(new DigitalInkEditingModeListParam(
				path + "erasebystrokeandanime.xaml",
				TextEditMode,
				DigitalInkEditingMode.EraseByStrokeAndAnime,
				TipsInkRecEraseByStrokeAndAnime
            ));

            presetList.Add(new DigitalInkEditingModeListParam(
                path + "allErase.xaml",
                TextEditMode,
                DigitalInkEditingMode.AllErase,
                TipsInkAllErase
            ));

			presetList.Add(new DigitalInkEditingModeListParam(
                path + "select.xaml",
                TextEditMode,
				DigitalInkEditingMode.Select,
                TipsInkSelect
			));

			return (presetList);
		}

        /// <summary>
        /// Shorthand for the standard icon set.
        /// </summary>
        public static List<DigitalInkEditingModeListParam> getInkCanvasEditingModePresetList()
        {
            return getInkCanvasEditingModePresetList(false);
        }

		//--------------------------------------------------

		/// <summary>
		/// digitalInk の編集モードの設定項目を呼び出して、呼ばれる側が使いやすいように帰る関数
		/// </summary>
		/// <returns></returns>
        public static List<ParamTemplateListElement> getInkCanvasEditingModePresetXamlNameList(bool use_particleInkIcon)
        {
            // Only name, group and tips are copied; the editing mode is dropped. Holders of these
            // elements map a chosen name back to its mode with
            // getInkCanvasEditingModePresetParamFromName.
            List<ParamTemplateListElement> presetList = new List<ParamTemplateListElement>();

            foreach (var preset in getInkCanvasEditingModePresetList(use_particleInkIcon))
            {
                ParamTemplateListElement pe = new ParamTemplateListElement();
                pe.itemName = preset.itemName;
                pe.itemGroup = preset.itemGroup;
                pe.itemTips = preset.itemTips;
                presetList.Add(pe);
            }

            return (presetList);
        }

        /// <summary>
        /// Shorthand for the standard icon set, which createParamList also uses.
        /// </summary>
        public static List<ParamTemplateListElement> getInkCanvasEditingModePresetXamlNameList()
        {
            return getInkCanvasEditingModePresetXamlNameList(false);
        }
        
        public static DigitalInkEditingModeListParam getInkCanvasEditingModePresetParamFromName(string item_name, bool use_particleInkIcon)
        {
            // This is a linear scan of a freshly built list. A name that no entry has (including
            // null) yields null, and getSetting then keeps its default mode.
            List<DigitalInkEditingModeListParam> presetList = getInkCanvasEditingModePresetList(use_particleInkIcon);
            foreach (var preset in presetList)
            {
                if (preset.itemName.Equals(item_name))
                {
                    return (preset);
                }
            }

            return (null);
        }

        public static DigitalInkEditingModeListParam getInkCanvasEditingModePresetParamFromName(string item_name)
        {
            return getInkCanvasEditingModePresetParamFromName(item_name, false);
        }

		//--------------------------------------------------

		/// <summary>
		/// 編集モードの列挙子から、編集モードの設定項目を呼び出して、呼ばれる側が使いやすいように帰す関数
		/// 本来であればデフォルトで対応する編集モードの設定項目を返さないといけないけど、NoneがデフォルトなのでNullを返す
		/// </summary>
		/// <returns></returns>
        public static DigitalInkEditingModeListParam getInkCanvasEditingModePresetParamFromEditingMode(DigitalInkEditingMode item_mode, bool use_particleInkIcon)
        {
            // Returns the first entry whose mode equals item_mode. Only Ink, EraseByStroke,
            // PageFeed, EraseByStrokeAndAnime, AllErase and Select have entries here.
            List<DigitalInkEditingModeListParam> presetList = getInkCanvasEditingModePresetList(use_particleInkIcon);
            foreach (var preset in presetList)
            {
                if (preset.itemMode.Equals(item_mode))
                {
                    return (preset);
                }
            }

            return (null);
        }

        public static DigitalInkEditingModeListParam getInkCanvasEditingModePresetParamFromEditingMode(DigitalInkEditingMode item_mode)
        {
            return getInkCanvasEditingModePresetParamFromEditingMode(item_mode, false);
        }
        
        //--------------------------------------------------

        /// <summary>
        /// DigitalInkEditingMode を InkCanvasEditingMode に変換して返す関数
        /// </summary>
        /// <returns></returns>
        public static InkCanvasEditingMode convertDigitalInkEditingModeToInkCanvasEditingMode(
            DigitalInkEditingMode mode)
        {
            // Modes that InkCanvas lacks are mapped onto its nearest input behaviour.
            // EraseByStrokeAndAnime erases like EraseByStroke. AllErase and PageFeed become None,
            // so the canvas takes no pen input; setSetting marks those two modes on the stroke
            // parameter through isClearMode.
            InkCanvasEditingMode ret = InkCanvasEditingMode.Ink;    //デフォルトがInkなので失敗したらInkを返す

            switch (mode)
            {
                case DigitalInkEditingMode.None:
                    ret = InkCanvasEditingMode.None;
				break;
                case DigitalInkEditingMode.Ink:
                    ret = InkCanvasEditingMode.Ink;
				break;
                case DigitalInkEditingMode.GestureOnly:
                    ret = InkCanvasEditingMode.GestureOnly;
				break;
                case DigitalInkEditingMode.InkAndGesture:
                    ret = InkCanvasEditingMode.InkAndGesture;
				break;
                case DigitalInkEditingMode.Select:
                    ret = InkCanvasEditingMode.Select;
				break;
                case DigitalInkEditingMode.EraseByPoint:
                    ret = InkCanvasEditingMode.EraseByPoint;
				break;
                case DigitalInkEditingMode.EraseByStroke:
                    ret = InkCanvasEditingMode.EraseByStroke;
				break;
				case DigitalInkEditingMode.EraseByStrokeAndAnime:
					// The canvas erases whole strokes here exactly as for EraseByStroke; any
					// difference between the two modes has to come from outside this mapping.
					ret = InkCanvasEditingMode.EraseByStroke;
				break;
                case DigitalInkEditingMode.AllErase:
                case DigitalInkEditingMode.PageFeed:
					// Both cases fall through to None; a value outside every case keeps the
					// initial Ink.
					ret = InkCanvasEditingMode.None;
				break;
            }

            return ( ret );
        }

        //--------------------------------------------------

        /// <summary>
        /// digitalInk のペンの形状の設定項目をリスト化して返す関数
        /// </summary>
        /// <returns></returns>
        public static List<InkCanvasShapePresetListParam> getInkCanvasShapePresetList()
        {
            // The list holds five presets in UI order: ellipse/Normal, rectangle/Normal,
            // ellipse/TwoStrokes, ellipse/ThreeStrokes1stBackIsMono and
            // rectangle/ThreeStrokes2ndBackIsMono. Each pairs a StylusTip with a StrokeStyleMode,
            // and getSetting applies both from the chosen item.
            List<InkCanvasShapePresetListParam> presetList = new List<InkCanvasShapePresetListParam>();

            presetList.Add(new InkCanvasShapePresetListParam("ParamController\\Icons\\InkCanvas\\ShapePreset1.xaml", TextInkShapes, StylusTip.Ellipse, StrokeStyleMode.Normal));
            presetList.Add(new InkCanvasShapePresetListParam("ParamController\\Icons\\InkCanvas\\ShapePreset4.xaml", TextInkShapes, StylusTip.Rectangle, StrokeStyleMode.Normal));

            presetList.Add(new InkCanvasShapePresetListParam("ParamController\\Icons\\InkCanvas\\ShapePreset2.xaml", TextInkShapes, StylusTip.Ellipse, StrokeStyleMode.TwoStrokes));
            presetList.Add(new InkCanvasShapePresetListParam("ParamController\\Icons\\InkCanvas\\ShapePreset3.xaml", TextInkShapes, StylusTip.Ellipse, StrokeStyleMode.ThreeStrokes1stBackIsMono));

            presetList.Add(new InkCanvasShapePresetListParam("ParamController\\Icons\\InkCanvas\\ShapePreset5.xaml", TextInkShapes, StylusTip.Rectangle, StrokeStyleMode.ThreeStrokes2ndBackIsMono));

            return (presetList);
        }

        //--------------------------------------------------

        /// <summary>
        /// digitalInk のペンの形状の設定項目を呼び出して、呼ばれる側が使いやすいように帰す関数
        /// </summary>
        /// <returns></returns>
        public static List<ParamTemplateListElement> getInkCanvasShapePresetXamlNameList()
        {
            // Shape items carry no tips, unlike the editing-mode items, so itemTips is set to
            // null.
            List<ParamTemplateListElement> presetList = new List<ParamTemplateListElement>();

            foreach (var preset in getInkCanvasShapePresetList())
            {
                ParamTemplateListElement pe = new ParamTemplateListElement();
                pe.itemName = preset.itemName;
                pe.itemGroup = preset.itemGroup;
                pe.itemTips = null;
                presetList.Add(pe);
            }

            return (presetList);
        }

        public static InkCanvasShapePresetListParam getInkCanvasShapePresetParamFromName(string item_name)
        {
            // Name lookup used by getSetting. Unlike the style lookup below, it can tell apart the
            // two Normal presets, because each preset has its own name.
            List<InkCanvasShapePresetListParam> presetList = getInkCanvasShapePresetList();
            foreach (var preset in presetList)
            {
                if (preset.itemName.Equals(item_name))
                {
                    return (preset);
                }
            }

            return (null);
        }

        /// <summary>
        /// 太さタイプの列挙子から、太さタイプの設定項目を呼び出して、呼ばれる側が使いやすいように帰す関数
        /// </summary>
        /// <returns></returns>
        public static InkCanvasShapePresetListParam getInkCanvasShapePresetParamFromStrokeStyle(StrokeStyleMode item_mode)
        {
            // Because the scan stops at the first match, StrokeStyleMode.Normal always resolves to
            // the ellipse preset, even if the stylus tip in use is a rectangle.
            List<InkCanvasShapePresetListParam> presetList = getInkCanvasShapePresetList();
            foreach (var preset in presetList)
            {
                if (preset.itemStyleMode.Equals(item_mode))
                {
                    return (preset);
                }
            }

            return (null);
        }

		/// <summary>
		/// The bounds are copied from DigitalInkProperty when the type is initialised. These are
		/// public fields that are not read-only, so assigning them changes the range that
		/// createParamList, getSetting and setSetting use.
		/// </summary>
		public static double minSize = DigitalInkProperty.MinSize;
		public static double maxSize = DigitalInkProperty.MaxSize;
		/// <summary>
		/// Static initialisers run in textual order, so these get the size bounds' values at type
		/// initialisation; assigning minSize or maxSize later does not update them.
		/// </summary>
		public static double minWidth = minSize;
		public static double maxWidth = maxSize;
        public static double minHeight = minSize;
        public static double maxHeight = maxSize;

        /// <summary>
		/// 設定した値を取るための共通ルーチン
		/// </summary>
		/// <param name="param_list"></param>
		/// <param name="source"></param>
		/// <param name="get_time"></param>
		/// <param name="use_particleInkIcon"></param>
		/// <returns></returns>
        public static object getSetting(List<IParam> param_list, SourceElement source, long get_time, bool use_particleInkIcon)
        {
            // Every field starts from DigitalInkProperty's defaults, and a field keeps its default
            // when no matching parameter is in the list.
            DigitalInkProperty result = new DigitalInkProperty();

			// param_listはGUIで並べられたパラメータを参照できますが
			// 今回はパラメータを名前で参照することにします
			//
			// 名前はDigitalInkPropertySettingに書かれているプロパティの"Text***"
			// で参照できます

            double source_width = source.Width;
            double source_height = source.Height;

            // Each parameter is tested against every name in turn. If two parameters share a Name,
            // the later one overwrites the earlier. A matching Name on a different type throws
            // InvalidCastException, except for the colour-picker and colour-shake entries, which
            // check the type first.
            for (int i = 0; i < param_list.Count; i++)
            {
                if (param_list[i].Name.CompareTo(TextEditMode) == 0)
                {
                    // Converts the template's current item name back to a mode using the same icon
                    // set the caller chose; an unknown name leaves the default mode.
                    DigitalInkEditingModeListParam param = getInkCanvasEditingModePresetParamFromName(((ParamTemplate)(param_list[i])).GetValue(get_time), use_particleInkIcon);
                    if (param != null)
                    {
                        result.digitalInkEditingMode = param.itemMode;
                    }
                }
                else if (param_list[i].Name.CompareTo(TextInkSize) == 0)
                {
                    // The value is clamped into [minSize, maxSize] before it is stored, so a
                    // keyframed value outside that range is cut to the nearest bound.
                    double size = ((ParamDouble)(param_list[i])).GetValue(get_time);
                    if (size > maxSize)
                        size = maxSize;
                    else if (size < minSize)
                        size = minSize;
                    result.size = size;

                    //ペンの大きさ計算
                    double source_scale_ratio = Math.Min(source_width / DigitalInkProperty.DefaultSourceWidth, source_height / DigitalInkProperty.DefaultSourceHeight);
                    double wk_scale = DigitalInkProperty.STANDARD_SIZE * source_scale_ratio;

                    double width = result.size * wk_scale;
                    // The DrawingAttributes setters reject values outside their static Min/Max
                    // range, so the width is clamped to that range before it is assigned.
                    if (width > DrawingAttributes.MaxWidth)
                        width = DrawingAttributes.MaxWidth;
                    else if (width < DrawingAttributes.MinWidth)
                        width = DrawingAttributes.MinWidth;
                    result.drawingAttributes.Width = width;

                    // Height uses the same formula as width, so the stylus always gets equal width
                    // and height; its tip shape comes from the shape preset.
                    double height = result.size * wk_scale;
                    if (height > DrawingAttributes.MaxHeight)
                        height = DrawingAttributes.MaxHeight;
                    else if (height < DrawingAttributes.MinHeight)
                        height = DrawingAttributes.MinHeight;
                    result.drawingAttributes.Height = height;
                }

                else if (param_list[i].Name.CompareTo(TextInkShapes) == 0)
                {
                    // Both the stylus tip and the style mode come from the named preset; an
                    // unknown name leaves both at their defaults.
                    InkCanvasShapePresetListParam param = getInkCanvasShapePresetParamFromName(((ParamTemplate)(param_list[i])).GetValue(get_time));
                    if (param != null)
                    {
                        result.drawingAttributes.StylusTip = param.itemShape;
                        result.styleMode = param.itemStyleMode;
                    }
                }
                else if (param_list[i].Name.CompareTo(TextInkColorPicker) == 0 && param_list[i].GetType().Equals(typeof(ParamColorPicker)))
                {
                    result.drawingAttributes.Color = ((ParamColorPicker)(param_list[i])).GetValue(get_time);
                }
				else if (param_list[i].Name.CompareTo(TextInkPressure) == 0)
				{
					//筆圧は[無効にする]仕様なので反転させる
					bool value = !((ParamCheckBox)(param_list[i])).GetValue(get_time);
					result.drawingAttributes.IgnorePressure = value;
				}

                else if (param_list[i].Name.CompareTo("ViewStrokes") == 0)
                {
                    ParamStrokeCollection param = (ParamStrokeCollection)(param_list[i]);
                    // Only the rendering restriction is read here; no time is passed, so this
                    // value is not animated.
                    result.restrictRendering = param.restrictRendering;
                }

				// 筆跡ゆれ - 太さ
                else if (param_list[i].Name.CompareTo(TextMotionShake) == 0)
                {
                    ParamComboBox param = (ParamComboBox)(param_list[i]);
					// The combo value is a key made from the enum's integer; an unknown or missing
					// key maps to None.
					result.motionShakeMode = convListKeyToMotionShakeMode(param.GetValue(get_time));
                }

                // 筆跡ゆれ - 位置
                else if (param_list[i].Name.CompareTo(TextMovementShake) == 0)
                {
                    ParamComboBox param = (ParamComboBox)(param_list[i]);
					result.movementShakeMode = convListKeyToMovementShakeMode(param.GetValue(get_time));
                }

                // 筆跡ゆれ - 色
                else if (param_list[i].Name.CompareTo(TextColorShake) == 0 && param_list[i].GetType().Equals(typeof(ParamComboBox)))
                {
                    ParamComboBox param = (ParamComboBox)(param_list[i]);
					result.colorShakeMode = convListKeyToColorShakeMode(param.GetValue(get_time));
                }

				// 筆跡ゆれ - 点滅
				else if (param_list[i].Name.CompareTo(TextBlinkShake) == 0)
				{
					ParamComboBox param = (ParamComboBox)(param_list[i]);
					result.blinkShakeMode = convListKeyToBlinkShakeMode(param.GetValue(get_time));
				}
            }

            // Returned as object; callers must cast it back to DigitalInkProperty.
            return result;
        }

        public static object getSetting(List<IParam> param_list, SourceElement source, long get_time)
        {
            return getSetting(param_list, source, get_time, false);
        }

		//--------------------------------------------------

		/// <summary>
		/// 記憶しているストロークセットの参照情報を管理するパラメータを取得する
		/// </summary>
		/// <param name="param_list"></param>
		public static ParamStrokeCollection getParamStrokeCollectionFromParamList(List<IParam> param_list)
		{
            // Returns the first parameter named "ViewStrokes", or null when the list has none.
            for (int i = 0; i < param_list.Count; i++)
			{
				if (param_list[i].Name.CompareTo("ViewStrokes") == 0) {
					return ((ParamStrokeCollection)(param_list[i]));
				}
			}
			return (null);
		}

		/// <summary>
		/// 参照ストローク情報を現状保持しているストロークを基準にGUIDとDescriptionを書き換える
		/// </summary>
		/// <param name="param_list"></param>
		/// <param name="output_property"></param>
		public static void getStrokeCollection(List<IParam> param_list, DigitalInkProperty output_property)
		{
			if (null != output_property) {
				ParamStrokeCollection param = getParamStrokeCollectionFromParamList(param_list);
				if (null != param) {
					// startReference and endReference bracket the reads of isUpdated and readTime,
					// and the finally block makes sure endReference runs even if a read throws.
					try {
						param.startReference();

						// The flags are combined with OR, so once the update flag is true it stays
						// true until the holder of output_property clears it.
						output_property.obtainedStrokeCollectionIsUpdated = param.isUpdated || output_property.obtainedStrokeCollectionIsUpdated;	//重みが違うので注意
						output_property.readTimeOfViewStrokeCollection = param.readTime;
					} finally {
						param.endReference();
					}

					// This read happens after endReference, outside the bracket that surrounds the
					// flag and time reads.
					output_property.viewStrokeCollection = param.getStrokeCollection();
				}
			}
		}

		/// <summary>
		/// ストローク情報から表示すべきストローク群を選択してコレクションの作り直しを実行する
		/// １フレームに１回必ずコールすること。（でないと経過時間情報がリセット素っ頓狂な表示になったりする）
		/// </summary>
		/// <param name="param_list"></param>
		/// <param name="output_property"></param>
		/// <param name="refresh"></param>
		/// <param name="read_time"></param>
		/// <param name="source"></param>
		public static void readStrokeCollection(List<IParam> param_list, DigitalInkProperty output_property, bool refresh, long read_time, SourceElement source)
		{
			if (null != output_property) {
				ParamStrokeCollection param = getParamStrokeCollectionFromParamList(param_list);
				if (null != param) {
					//５秒ループ（０～５秒）の経過比率を表す
					double shake_elapsed_rate = (double)((read_time - source.StartTime) % 5000000000L) / (double)5000000000L;

					//--- 読み取り前に更新チェック
					output_property.obtainedStrokeCollectionIsUpdated = param.readRecordInfo(refresh, read_time, output_property.viewStrokeCollection) || output_property.obtainedStrokeCollectionIsUpdated;

					//--記憶から読み取った情報をセット
					output_property.readTimeOfViewStrokeCollection = param.readTime;

					//シェイクなどの処理
					bool shakeResult = param.shakeProc(
						refresh,
						read_time,
						output_property.viewStrokeCollection,
						shake_elapsed_rate,
						output_property.motionShakeMode,
						output_property.movementShakeMode,
						output_property.colorShakeMode,
						output_property.blinkShakeMode,
						source.Width,
						source.Height
					);

					//戻ってきた更新情報をセットにもっていく
					output_property.obtainedStrokeCollectionIsUpdated = output_property.obtainedStrokeCollectionIsUpdated || shakeResult;
				}
			}
		}

		/// <summary>
		/// 記憶しているストローク情報とマウスポインタ情報を読み取り、描画情報の一覧を返す
		/// only_get が true のときは現在のストローク集だけを取得し（getStrokeCollection と同じ）、
		/// false のときは read_time の時点のストロークを読み直す（refresh で読み直しを強制）
		/// </summary>
		/// <param name="param_list"></param>
		/// <param name="output_property"></param>
		/// <param name="only_get"></param>
		/// <param name="refresh"></param>
		/// <param name="read_time"></param>
		public static unsafe List<ParamStrokeCollection.RecordInfo> readStrokeCollectionCore(List<IParam> param_list, ParticleProperty output_property, bool only_get, bool refresh, long read_time)
		{
			// A missing "ViewStrokes" parameter or a null property gives an empty list rather than
			// null, so callers can iterate the result without a null check.
			ParamStrokeCollection param = getParamStrokeCollectionFromParamList(param_list);
			if (null == param || null == output_property) {
				return new List<ParamStrokeCollection.RecordInfo>();
			}

			if (only_get) {
				// ParticleProperty is passed where a DigitalInkProperty is expected. In this
				// branch no records are re-read; only the current flags, read time and collection
				// are copied.
				getStrokeCollection(param_list, output_property);
			} else {
				output_property.obtainedStrokeCollectionIsUpdated = param.readRecordInfo(refresh, read_time, output_property.viewStrokeCollection) || output_property.obtainedStrokeCollectionIsUpdated;
				output_property.readTimeOfViewStrokeCollection = param.readTime;
			}

			// The four fields of the heap object are pinned so getMousePointerInfo can write them
			// through pointers. The pointers are valid only inside the fixed block, and the method
			// has to be compiled with unsafe code allowed.
			fixed (bool* is_visible = &output_property.mousePointerIsVisible)
			fixed (Point* position = &output_property.mousePosition)
			fixed (double* opacity = &output_property.mousePointerOpacity)
			fixed (float* pressure = &output_property.mousePressure)
			{
				param.getMousePointerInfo(is_visible, position, opacity, pressure);
			}
			// The record list is fetched after the mouse-pointer read, from the same stroke
			// parameter.
			return param.getRecordList();
		}

		/// <summary>
		/// 表示制限でのコレクションの取得（経過時間的なもの専用）
		/// </summary>
		/// <param name="param_list"></param>
		/// <param name="seek_time"></param>
		public static void seekStrokeCollection(List<IParam> param_list, long seek_time)
		{
			ParamStrokeCollection param = getParamStrokeCollectionFromParamList(param_list);
			if (null != param) {
				// The records are re-read with refresh forced, into a collection that is then
				// discarded. Only the parameter's own state at seek_time is left behind.
				param.readRecordInfo(true, seek_time, new GUIDStrokeCollection());
			}
		}

		/// <summary>
		/// 入力パラメータを登録する
		/// </summary>
		/// <param name="set_setting"></param>
		/// <param name="param_list"></param>
		/// <param name="set_time"></param>
		/// <param name="use_particleInkIcon"></param>
		public static void setSetting(DigitalInkProperty set_setting, List<IParam> param_list, long set_time, bool use_particleInkIcon)
		{
			for (int i = 0; i < param_list.Count; i++)
			{
				if (param_list[i].Name.CompareTo(TextEditMode) == 0)
				{
                    ParamTemplate param = (ParamTemplate)(param_list[i]);
                    // The lookup returns null for modes that have no preset, such as None or
                    // EraseByPoint, and itemName is read without a check, so set_setting's mode
                    // must be one of the six preset modes.
                    DigitalInkEditingModeListParam itemParam = getInkCanvasEditingModePresetParamFromEditingMode(set_setting.digitalInkEditingMode, use_particleInkIcon);
                    param.ValueNotAnimated = itemParam.itemName;
				}
				else if (param_list[i].Name.CompareTo(TextInkSize) == 0)
				{
					ParamDouble param = (ParamDouble)(param_list[i]);
					double value = set_setting.size;
					// The value is clamped the same way as in getSetting, so the slider never
					// receives a value outside [minSize, maxSize].
					if (value > maxSize)
						value = maxSize;
					else if (value < minSize)
						value = minSize;
					param.ValueNotAnimated = value;
				}
				else if (param_list[i].Name.CompareTo(TextInkShapes) == 0)
				{
					ParamTemplate param = (ParamTemplate)(param_list[i]);
					// Normal always resolves to the ellipse preset, so writing back a property
					// that used the rectangle/Normal preset selects the ellipse item instead.
					InkCanvasShapePresetListParam itemParam = getInkCanvasShapePresetParamFromStrokeStyle(set_setting.styleMode);
                    param.ValueNotAnimated = itemParam.itemName;
				}
				else if (param_list[i].Name.CompareTo(TextInkColorPicker) == 0 && param_list[i].GetType().Equals(typeof(ParamColorPicker)))
				{
					ParamColorPicker param = (ParamColorPicker)(param_list[i]);
					Color value = set_setting.drawingAttributes.Color;
					param.ValueNotAnimated = value;
				}
				else if (param_list[i].Name.CompareTo(TextInkPressure) == 0)
				{
					ParamCheckBox param = (ParamCheckBox)(param_list[i]);
					//筆圧は[無効にする]仕様なので反転させる
					bool value = !set_setting.drawingAttributes.IgnorePressure;
					param.ValueNotAnimated = value;
				}

                else if (param_list[i].Name.CompareTo("ViewStrokes") == 0)
                {
                    ParamStrokeCollection param = (ParamStrokeCollection)(param_list[i]);
					try {
						// Both writes happen between startReference and endReference. isClearMode
						// is true only for AllErase and PageFeed, the two modes
						// convertDigitalInkEditingModeToInkCanvasEditingMode maps to None.
						param.startReference();

	                    param.restrictRendering = set_setting.restrictRendering;

						var digitalInkEditingMode = set_setting.digitalInkEditingMode;
						if (digitalInkEditingMode == DigitalInkEditingMode.AllErase || digitalInkEditingMode == DigitalInkEditingMode.PageFeed) {
							param.isClearMode = true;
						} else {
							param.isClearMode = false;
						}
					} finally {
						param.endReference();
					}
                }

				// 筆跡ゆれ - 太さ
                else if (param_list[i].Name.CompareTo(TextMotionShake) == 0)
                {
                    ParamComboBox param = (ParamComboBox)(param_list[i]);
					// This produces the same integer-string key as convMotionShakeModeToListKey
					// and makeListFromMotionShakeMode, so the combo selects the entry for this
					// mode.
					var value = (int)(set_setting.motionShakeMode);
					param.ValueNotAnimated = value.ToString();
                }
				
                // 筆跡ゆれ - 位置
                else if (param_list[i].Name.CompareTo(TextMovementShake) == 0)
				{
                    ParamComboBox param = (ParamComboBox)(param_list[i]);
					var value = (int)(set_setting.movementShakeMode);
					param.ValueNotAnimated = value.ToString();
				}
				
                // 筆跡ゆれ - 色
				else if (param_list[i].Name.CompareTo(TextColorShake) == 0 && param_list[i].GetType().Equals(typeof(ParamComboBox)))
				{
                    ParamComboBox param = (ParamComboBox)(param_list[i]);
					var value = (int)(set_setting.colorShakeMode);
					// Like getSetting, this branch applies only when the entry is a ParamComboBox.
					param.ValueNotAnimated = value.ToString();
				}

				// 筆跡ゆれ - 点滅
                else if (param_list[i].Name.CompareTo(TextBlinkShake) == 0)
                {
                    ParamComboBox param = (ParamComboBox)(param_list[i]);
					var value = (int)(set_setting.blinkShakeMode);
					param.ValueNotAnimated = value.ToString();
                }
			}
		}

        public static void setSetting(DigitalInkProperty set_setting, List<IParam> param_list, long set_time)
        {
            setSetting(set_setting, param_list, set_time, false);
        }

		//--------------------------------------------------

		/// <summary>
		/// 指定期間のストローク情報を残す
		/// </summary>
		/// <param name="param_list"></param>
		/// <param name="start_time"></param>
		/// <param name="end_time"></param>
		/// <param name="add"></param>
		/// <param name="remove"></param>
		/// <param name="style_mode"></param>
		public static void recordStrokeCollection(List<IParam> param_list, long start_time, long end_time, CustomStrokeCollection add, GUIDStrokeCollection remove, StrokeStyleMode style_mode)
		{
			ParamStrokeCollection param = getParamStrokeCollectionFromParamList(param_list);
			if (null != param) {
				// The strokes added and removed between start_time and end_time are stored with
				// the given style mode. This call, like the others below, does nothing when no
				// "ViewStrokes" parameter is present.
				param.writeRecordInfo(start_time, end_time, add, remove, true, style_mode, null);
			}
		}

		/// <summary>
		/// 指定したIDを削除対象にする
		/// </summary>
		/// <param name="param_list"></param>
		/// <param name="remove"></param>
		public static void removeStrokeCollection(List<IParam> param_list, GUIDStrokeCollection remove)
		{
			ParamStrokeCollection param = getParamStrokeCollectionFromParamList(param_list);
			if (null != param) {
				// The given IDs are handed to the stroke parameter for removal; the true argument
				// is passed through as in the other record calls.
				param.removeRecordInfo(remove, true);
			}
		}

		/// <summary>
		/// 指定したIDの補正
		/// </summary>
		/// <param name="param_list"></param>
		/// <param name="old_collection"></param>
		/// <param name="new_collection"></param>
		public static void replaceStrokeCollection(List<IParam> param_list, GUIDStrokeCollection old_collection, GUIDStrokeCollection new_collection)
		{
			ParamStrokeCollection param = getParamStrokeCollectionFromParamList(param_list);
			if (null != param) {
				// Old and new collections are passed together, so the parameter can match each old
				// ID with its replacement.
				param.replaceRecordInfo(old_collection, new_collection, true);
			}
		}

		/// <summary>
		/// 指定した座標情報を新たなリソースデータとして作成し直す。
		/// （ワーカーインスタンスの円形選択を補うオブジェクト座標変換後の再生成ができるように追加）
		/// </summary>
		/// <param name="param_list"></param>
		/// <param name="x_rate"></param>
		/// <param name="y_rate"></param>
		public static void remakeStrokeCollection(List<IParam> param_list, double x_rate, double y_rate)
		{
			ParamStrokeCollection param = getParamStrokeCollectionFromParamList(param_list);
			if (null != param) {
				// The recorded coordinates are rescaled by separate x and y factors, for example
				// x_rate 2 and y_rate 1 to double only the horizontal extent.
				param.remakeRecordInfo(x_rate, y_rate, true);
			}
		}

		/// <summary>
		/// 記録しているストローク情報を消去して消した場合も関連付ける
		/// </summary>
		public static void clearStrokeCollection(List<IParam> param_list, long clear_time)
		{
			ParamStrokeCollection param = getParamStrokeCollectionFromParamList(param_list);
			if (null != param) {
				// Clears the records with a timestamp, unlike the overload below, which clears
				// without one.
				param.clearRecordInfo(clear_time);
			}
		}

		/// <summary>
		/// 記録しているストローク情報を消去
		/// </summary>
		public static void clearStrokeCollection(List<IParam> param_list)
		{
			ParamStrokeCollection param = getParamStrokeCollectionFromParamList(param_list);
			if (null != param) {
				param.clearRecordInfo();
			}
		}

		//--------------------------------------------------

		#region 筆跡ゆれモード

        //設定できるモード一覧
        public static SortedList getStrokeMotionShakeModeList()
        {
            // The non-generic SortedList orders these keys by enum value. Adding the same mode
            // twice would throw ArgumentException. Labels are read from MessageTable on each call.
            SortedList shake_modeList = new SortedList();
            shake_modeList.Add(StrokeMotionShakeMode.None, TextShakeModeNone);
            shake_modeList.Add(StrokeMotionShakeMode.Wriggle, TextMotionShakeModeWriggle);
            shake_modeList.Add(StrokeMotionShakeMode.Elastic, TextMotionShakeModeElastic);
            shake_modeList.Add(StrokeMotionShakeMode.HeartBeat, TextMotionShakeModeHeartBeat);
            shake_modeList.Add(StrokeMotionShakeMode.ElasticEach, TextMotionShakeModeElasticEach);
            shake_modeList.Add(StrokeMotionShakeMode.HeartBeatEach, TextMotionShakeModeHeartBeatEach);
            return shake_modeList;
        }

        public static SortedList<string, string> makeListFromMotionShakeMode()
        {
            SortedList<string, string> result = new SortedList<string, string>();
            foreach(DictionaryEntry value in getStrokeMotionShakeModeList()){
                // Unboxing the boxed enum straight to int needs the enum's underlying type to be
                // int, otherwise it throws. The string keys sort as text, so a value 10 would come
                // before 2.
                result.Add(((int)value.Key).ToString(), ((string)value.Value));
            }
            return result;
        }

        // 値をもとに文字列から列挙子に変換
        public static StrokeMotionShakeMode convListKeyToMotionShakeMode(string key)
        {
            StrokeMotionShakeMode value = StrokeMotionShakeMode.None;
            SortedList<string, string> list = makeListFromMotionShakeMode();
            // A key that is not in the list (including one made from an enum value that has no
            // entry) returns None.
            if (!list.ContainsKey(key))
            {
                return (StrokeMotionShakeMode.None);
            }
            
            string item = list[key];

            SortedList items = getStrokeMotionShakeModeList();
            // The label is mapped back to its enum by a scan in value order, taking the first
            // equal label. If the message table returns the same text for two modes, both keys
            // resolve to the lower-valued mode.
            foreach (DictionaryEntry kv in items)
            {
                if (item.CompareTo((string)(kv.Value)) == 0)
                {
                    value = (StrokeMotionShakeMode)(kv.Key);
                    break;
                }
            }

            return value;
        }

        public static string convMotionShakeModeToListKey(StrokeMotionShakeMode mode)
        {
            // Produces the key format used by makeListFromMotionShakeMode and stored by the motion
            // combo box.
            return (((int)mode)).ToString();
        }


		#endregion

		#region 筆跡ゆれモード

        //設定できるモード一覧
        public static SortedList getStrokeMovementShakeModeList()
        {
            // Same construction as the motion list; its keys are StrokeMovementShakeMode values,
            // sorted by value.
            SortedList movement_modeList = new SortedList();
			movement_modeList.Add(StrokeMovementShakeMode.None, TextShakeModeNone);
            movement_modeList.Add(StrokeMovementShakeMode.Quake, TextMovementShakeModeQuake);
            movement_modeList.Add(StrokeMovementShakeMode.SlideRtoL, TextMovementShakeModeSlideRtoL);
            movement_modeList.Add(StrokeMovementShakeMode.SlideLtoR, TextMovementShakeModeSlideLtoR);
            movement_modeList.Add(StrokeMovementShakeMode.SlideBtoT, TextMovementShakeModeSlideBtoT);
            movement_modeList.Add(StrokeMovementShakeMode.SlideTtoB, TextMovementShakeModeSlideTtoB);
            return movement_modeList;
        }

        public static SortedList<string, string> makeListFromMovementShakeMode()
        {
			SortedList<string, string> result = new SortedList<string, string>();
            foreach(DictionaryEntry value in getStrokeMovementShakeModeList()){
                // Same integer-string conversion and underlying-type requirement as the motion
                // list.
                result.Add(((int)value.Key).ToString(), ((string)value.Value));
            }
            return result;
        }

        // 値をもとに文字列から列挙子に変換
        public static StrokeMovementShakeMode convListKeyToMovementShakeMode(string key)
        {
            StrokeMovementShakeMode value = StrokeMovementShakeMode.None;
            SortedList<string, string> list = makeListFromMovementShakeMode();
            // A missing key returns None, as in the motion lookup.
            if (!list.ContainsKey(key))
            {
                return (StrokeMovementShakeMode.None);
            }

            string item = list[key];

            SortedList items = getStrokeMovementShakeModeList();
            // Ties between equal labels resolve to the lowest enum value, as in the motion lookup.
            foreach (DictionaryEntry kv in items)
            {
                if (item.CompareTo((string)(kv.Value)) == 0)
                {
                    value = (StrokeMovementShakeMode)(kv.Key);
                    break;
                }
            }

            return value;
        }

        public static string convMovementShakeModeToListKey(StrokeMovementShakeMode mode)
        {
            return (((int)mode)).ToString();
        }


		#endregion

		#region 筆跡ゆれモード

        //設定できるモード一覧
        public static SortedList getStrokeColorShakeModeList()
        {
            // The entries are added in a different order from their labels' declarations, but the
            // SortedList reorders them by enum value, and that order is what the combo list and
            // reverse lookup see.
            SortedList color_modeList = new SortedList();
			color_modeList.Add(StrokeColorShakeMode.None, TextShakeModeNone);
            color_modeList.Add(StrokeColorShakeMode.RandomRGB, TextColorShakeModeRandomRGB);
            color_modeList.Add(StrokeColorShakeMode.LinearSpectrum, TextColorShakeModeLinearSpectrum);
            color_modeList.Add(StrokeColorShakeMode.LinearHighSpeedSpectrum, TextColorShakeModeLinearHighSpeedSpectrum);
            color_modeList.Add(StrokeColorShakeMode.RandomRGBEach, TextColorShakeModeRandomRGBEach);
            color_modeList.Add(StrokeColorShakeMode.LinearSpectrumEach, TextColorShakeModeLinearSpectrumEach);
            color_modeList.Add(StrokeColorShakeMode.LinearHighSpeedSpectrumEach, TextColorShakeModeLinearHighSpeedSpectrumEach);
            return color_modeList;
        }

        public static SortedList<string, string> makeListFromColorShakeMode()
        {
            SortedList<string, string> result = new SortedList<string, string>();
            foreach (DictionaryEntry value in getStrokeColorShakeModeList())
            {
                // Same integer-string conversion and underlying-type requirement as the other
                // shake lists.
                result.Add(((int)value.Key).ToString(), ((string)value.Value));
            }
            return result;
        }

        // 値をもとに文字列から列挙子に変換
        public static StrokeColorShakeMode convListKeyToColorShakeMode(string key)
        {
            StrokeColorShakeMode value = StrokeColorShakeMode.None;
            SortedList<string, string> list = makeListFromColorShakeMode();
            if (!list.ContainsKey(key))
            {
                return (StrokeColorShakeMode.None);
            }

            string item = list[key];

            SortedList items = getStrokeColorShakeModeList();
            // Ties between equal labels resolve to the lowest enum value.
            foreach (DictionaryEntry kv in items)
            {
                if (item.CompareTo((string)(kv.Value)) == 0)
                {
                    value = (StrokeColorShakeMode)(kv.Key);
                    break;
                }
            }

            return value;
        }

        public static string convColorShakeModeToListKey(StrokeColorShakeMode mode)
        {
            return (((int)mode)).ToString();
        }


		#endregion

		#region 点滅モード

        //設定できるモード一覧
        public static SortedList getStrokeBlinkShakeModeList()
        {
            // Five blink entries, including None, sorted by StrokeBlinkShakeMode value.
            SortedList blink_modeList = new SortedList();
			blink_modeList.Add(StrokeBlinkShakeMode.None, TextShakeModeNone);
            blink_modeList.Add(StrokeBlinkShakeMode.Linear, TextBlinkShakeModeLinear);
            blink_modeList.Add(StrokeBlinkShakeMode.LinearHighSpeed, TextBlinkShakeModeLinearHighSpeed);
            blink_modeList.Add(StrokeBlinkShakeMode.LinearEach, TextBlinkShakeModeLinearEach);
            blink_modeList.Add(StrokeBlinkShakeMode.LinearHighSpeedEach, TextBlinkShakeModeLinearHighSpeedEach);
            return blink_modeList;
        }

        public static SortedList<string, string> makeListFromBlinkShakeMode()
        {
            SortedList<string, string> result = new SortedList<string, string>();
            foreach (DictionaryEntry value in getStrokeBlinkShakeModeList())
            {
                // Same integer-string conversion and underlying-type requirement as the other
                // shake lists.
                result.Add(((int)value.Key).ToString(), ((string)value.Value));
            }
            return result;
        }

        // 値をもとに文字列から列挙子に変換
        public static StrokeBlinkShakeMode convListKeyToBlinkShakeMode(string key)
        {
            StrokeBlinkShakeMode value = StrokeBlinkShakeMode.None;
            // A missing key returns None, as in the other shake lookups.
            SortedList<string, string> list = makeListFromBlinkShakeMode();
            if (!list.ContainsKey(key))
            {
                return (StrokeBlinkShakeMode.None);
            }

            string item = list[key];

            SortedList items = getStrokeBlinkShakeModeList();
            foreach (DictionaryEntry kv in items)
            {
                if (item.CompareTo((string)(kv.Value)) == 0)
                {
                    value = (StrokeBlinkShakeMode)(kv.Key);
                    break;
                }
            }

            return value;
        }

        public static string convBlinkShakeModeToListKey(StrokeBlinkShakeMode mode)
        {
            // Produces the key format the blink combo box stores and convListKeyToBlinkShakeMode
            // reads.
            return (((int)mode)).ToString();
        }


		#endregion
	}
}
