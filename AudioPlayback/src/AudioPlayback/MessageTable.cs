/*
 * Maps fixed UI string keys to English display text through one static dictionary, and get returns
 * the text for a key. A key the table lacks comes back unchanged, and so does a null key. A
 * missing entry therefore shows up as its key name instead of raising an error.
 */
using System;
using System.Collections.Generic;

namespace AudioPlayback
{
    /// <summary>
    /// UI text by key. A key not in the table is handed back as it is.
    /// </summary>
    public static class MessageTable
    {
        /// <summary>
        /// The dictionary is built once, when the class is first used, and is only read after that.
        /// With the default comparer, keys are case-sensitive and must match exactly as written,
        /// including any numeric suffix, so "textwidth" would not find "textWidth". The collection
        /// initializer calls Add for each pair, so a duplicate key here would throw while the type
        /// initializes.
        /// </summary>
        static readonly Dictionary<string, string> s_table = new Dictionary<string, string>
        {
            // messages
            { "mesRegRepairStart", "The codec registry settings are broken and will now be repaired." },
            { "mesRegRepairSuccess", "The codec registry settings were repaired." },
            { "mesRegRepairFail", "The codec registry settings could not be repaired." },
            { "mesTimeFormatHour", "h" },
            { "mesTimeFormatMinute", "m" },
            { "mesTimeFormatSec", "s" },
            { "textDay", "d" },

            // media info
            { "textWidth", "Width" },
            { "textHeight", "Height" },
            { "textFrameRate", "Frame rate" },
            { "textAspectRatio", "Aspect ratio" },
            { "textDuration", "Duration" },
            { "textVisual", "Video" },
            { "textAudio", "Audio" },
            { "textHas", "Yes" },
            { "textNotHas", "No" },
            { "textFileFormat", "File format" },
            { "textInterlace", "Interlaced" },

            // timeline, clips and sources
            { "textDefault", "Default" },
            { "textTimeline", "Timeline" },
            { "textSourceTitle", "Source" },
            { "textSourceSpeed", "Speed" },
            { "textSourceSettingGroup", "Source settings" },
            { "textDeinterlace", "Deinterlace" },
            { "textDeinterlaceON", "Deinterlace on" },
            { "textDeinterlaceOFF", "Deinterlace off" },
            { "textSingleClipRotation", "Rotation" },
            { "textSingleClipRotation0", "0 degrees" },
            { "textSingleClipRotation90", "90 degrees" },
            { "textSingleClipRotation180", "180 degrees" },
            { "textSingleClipRotation270", "270 degrees" },
            { "textOpacity", "Opacity" },
            { "textVolume", "Volume" },
            { "textTimeRemap", "Time remap" },
            { "textSoundRecording", "Sound recording" },

            // transform
            { "textTransform", "Transform" },
            { "textParamTransformTitle2", "Position and size" },
            { "textParamTransformScale", "Scale" },
            { "textParamTransformTranslate2", "Position" },
            { "textParamTransformRotate", "Rotate" },
            { "textParamTransformVerticalFlip", "Flip vertically" },
            { "textParamTransformHorizontalFlip", "Flip horizontally" },
            { "textParamTransformAnchorPoint2", "Anchor point" },

            // transitions
            { "textTranstitionParamIn", "Transition in" },
            { "textTranstitionParamOut", "Transition out" },
            { "textTransitionNameOverlap", "Cross-fade" },
            { "textTransitionNameBlur", "Blur" },
            { "textTransitionNameBlurX", "Horizontal blur" },
            { "textTransitionNameBlurY", "Vertical blur" },
            { "textTransitionNameGlow", "Glow" },
            { "textTransitionNameWhite", "Fade through white" },
            { "textTransitionNameMoveLeftIn", "Slide in leftwards" },
            { "textTransitionNameMoveRightIn", "Slide in rightwards" },
            { "textTransitionNameMoveTopIn", "Slide in upwards" },
            { "textTransitionNameMoveBottomIn", "Slide in downwards" },
            { "textTransitionNameMoveLeftOut", "Slide out leftwards" },
            { "textTransitionNameMoveRightOut", "Slide out rightwards" },
            { "textTransitionNameMoveTopOut", "Slide out upwards" },
            { "textTransitionNameMoveBottomOut", "Slide out downwards" },
            { "textTransitionWipeLeftIn", "Wipe in leftwards" },
            { "textTransitionWipeRightIn", "Wipe in rightwards" },
            { "textTransitionWipeTopIn", "Wipe in upwards" },
            { "textTransitionWipeBottomIn", "Wipe in downwards" },
            { "textTransitionWipeLeftOut", "Wipe out leftwards" },
            { "textTransitionWipeRightOut", "Wipe out rightwards" },
            { "textTransitionWipeTopOut", "Wipe out upwards" },
            { "textTransitionWipeBottomOut", "Wipe out downwards" },
            { "textTransitionNameZoomIn", "Zoom in" },
            { "textTransitionNameZoomOut", "Zoom out" },

            // preset animations
            { "textPresetAnimation2", "Preset animation" },
            { "textPresetAnimationKenBurns2", "Ken Burns" },
            { "textPresetAnimationMoveLeft", "Move left" },
            { "textPresetAnimationMoveRight", "Move right" },
            { "textPresetAnimationMoveTop", "Move up" },
            { "textPresetAnimationMoveBottom", "Move down" },

            // text clips
            { "TextEffectInputText", "Enter text" },
            { "TextEffectOpacity", "Text opacity" },
            { "textTypingAnimation", "Typing animation" },
            { "textScrollSpeed", "Scroll speed" },
            { "textVelocity", "Stopwatch speed" },

            // effects
            { "textMenuEffect", "Effects" },
            { "textEffectCategoryEffect", "Effect" },
            { "textEffectCategoryTuning", "Adjustment" },
            { "textEffectCategoryPen", "Pen" },
            { "textEffectIntensity", "Intensity" },
            { "textColorPicker", "Colour" },
            { "textBlindEffectTitle", "Blind" },
            { "textBlindEffectMethodSelectorTitle", "Method" },
            { "textBlurEffectTitle", "Blur effect" },
            { "textBlurEffectIntensity", "Blur strength" },
            { "textMosaicEffectTitle", "Mosaic" },
            { "textBrightnessEffectTitle", "Brightness" },
            { "textBrightnessEffectContrast", "Contrast" },
            { "textColorChangeEffectTitle", "Hue and saturation" },
            { "textColorChangeEffectHue", "Hue" },
            { "textColorChangeEffectSaturation", "Saturation" },
            { "textColorKeyEffectName", "Colour key" },
            { "textColorKeyEffectParamKeyColor", "Key colour" },
            { "textColorKeyEffectParamStrength", "Key strength" },
            { "textColorKeyEffectParamClipBlack", "Clip black" },
            { "textColorKeyEffectParamClipWhite", "Clip white" },
            { "textColorKeyEffectParamView", "View" },
            { "textColorKeyEffectParamViewBefore", "Before keying" },
            { "textColorKeyEffectParamViewMask", "Mask" },
            { "textColorKeyEffectParamViewFinalResult", "Final result" },
            { "textClippingEffectTitle", "Clipping" },
            { "textThresholdEffectTitle", "Threshold effect" },
            { "textThresholdEffectThreshold", "Threshold" },
            { "textThresholdEffectBW", "Black and white" },

            // pens, stamps and particles
            { "textPen", "Pen tool" },
            { "textStamp", "Stamp" },
            { "textEffectPen", "Effect pen" },
            { "textEffectPenBrush", "Brushes" },
            { "textEffectPenMask", "Pen mask" },
            { "textEffectPenMaskInv", "Invert mask" },
            { "textDecoPenToolGroup", "Pen tools" },
            { "textDecoStaStampsGroup", "Stamps" },
            { "textParticleGroupNameStamp", "Stamp shapes" },
            { "textParticleGroupNameAnime", "Animated shapes" },

            // digital ink
            { "textDigitalInkEditMode", "Ink edit mode" },
            { "textDigitalInkShapes", "Ink shapes" },
            { "textDigitalInkSize", "Ink size" },
            { "textDigitalInkPressure", "Pen pressure" },
            { "textDigitalInkShake", "Ink animation" },
            { "textDigitalInkMotionShake", "Motion" },
            { "textDigitalInkMovementShake", "Movement" },
            { "textDigitalInkColorShake", "Colour change" },
            { "textDigitalInkBlinkShake", "Blink" },
            { "textDigitalInkCommonShakeListNone", "None" },
            { "textDigitalInkMotionShakeListWriggle", "Wriggle" },
            { "textDigitalInkMotionShakeListElastic", "Elastic" },
            { "textDigitalInkMotionShakeListHeartBeat", "Heartbeat" },
            { "textDigitalInkMotionShakeListElasticEach", "Elastic, each stroke" },
            { "textDigitalInkMotionShakeListHeartBeatEach", "Heartbeat, each stroke" },
            { "textDigitalInkMovementShakeListQuake", "Quake" },
            { "textDigitalInkMovementShakeListSlideRtoL", "Slide right to left" },
            { "textDigitalInkMovementShakeListSlideLtoR", "Slide left to right" },
            { "textDigitalInkMovementShakeListSlideBtoT", "Slide bottom to top" },
            { "textDigitalInkMovementShakeListSlideTtoB", "Slide top to bottom" },
            { "textDigitalInkColorShakeListLinearSpectrum", "Spectrum" },
            { "textDigitalInkColorShakeListLinearHighSpeedSpectrum", "Fast spectrum" },
            { "textDigitalInkColorShakeListRandomRGB", "Random colours" },
            { "textDigitalInkColorShakeListLinearSpectrumEach", "Spectrum, each stroke" },
            { "textDigitalInkColorShakeListLinearHighSpeedSpectrumEach", "Fast spectrum, each stroke" },
            { "textDigitalInkColorShakeListRandomRGBEach", "Random colours, each stroke" },
            { "textDigitalInkBlinkShakeListLinear", "Blink steadily" },
            { "textDigitalInkBlinkShakeListLinearHighSpeed", "Blink fast" },
            { "textDigitalInkBlinkShakeListLinearEach", "Blink steadily, each stroke" },
            { "textDigitalInkBlinkShakeListLinearHighSpeedEach", "Blink fast, each stroke" },
            { "tipsDigitalInkInk", "Draw with the pen." },
            { "tipsDigitalInkEraseByPoint", "Erase part of a stroke." },
            { "tipsDigitalInkEraseByStroke", "Erase whole strokes." },
            { "tipsDigitalInkRecInk", "Draw with the pen and record the drawing." },
            { "tipsDigitalInkRecEraseByPoint", "Erase part of a stroke and record the erasing." },
            { "tipsDigitalInkRecEraseByStroke2", "Erase whole strokes and record the erasing." },
            { "tipsDigitalInkRecEraseByStrokeAndAnime2", "Erase whole strokes with their animation and record the erasing." },
            { "tipsDigitalInkAllErase2", "Erase all strokes." },
            { "tipsDigitalInkPageFeed", "Turn to a new page." },
            { "tipsDigitalInkSelect2", "Select strokes." },
        };

        /// <summary>
        /// Looks up the key and falls back to the key itself. For example, get("textVolume")
        /// returns "Volume", and get("textUnknown") returns "textUnknown".
        /// </summary>
        public static string get(string key)
        {
            string text;
            // The null check comes first because Dictionary.TryGetValue throws
            // ArgumentNullException on a null key. With the check in place, get(null) reaches the
            // fallback and returns null.
            if (key != null && s_table.TryGetValue(key, out text))
                return text;
            // Reached for a null key and for any key not in the table. The caller then receives
            // the raw key, so a missing entry is visible in the UI and does not fail.
            return key;
        }
    }
}
