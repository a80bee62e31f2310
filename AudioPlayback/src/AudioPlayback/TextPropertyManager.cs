/*
 * Holds process-wide static defaults for text styling: font family, point size, foreground,
 * weight, style, decorations, curbing, drop shadow and background color. The text element's
 * makeFlowDocument reads the font, size, foreground, weight, style and decoration defaults
 * whenever it builds a new document, so changing a value here affects only documents built
 * afterwards. The fields are plain statics with no locking.
 */
using System.Windows.Media;
using System.Windows;
using System.Windows.Markup;

namespace AudioPlayback
{
    /// <summary>
    /// テキストのデフォルトの設定をするオブジェクト
    /// </summary>
    public sealed class TextPropertyManager
    {
        static readonly string strTextProperties = "TextProperties";
        static readonly string strFontFamily = "FontFamily";
        static readonly string strFontPoint = "FontPoint";
        static readonly string strForeground = "Foreground";
        static readonly string strFontWeight = "FontWeight";
        static readonly string strFontStyle = "FontStyle";
        static readonly string strTextDecorations = "TextDecorations";
        static readonly string strCurbingType = "CurbingType";
        static readonly string strCurbingInsideColor = "CurbingInsideColor";
        static readonly string strCurbingOutsideColor = "CurbingOutsideColor";
        static readonly string strDropShadowType = "DropShadowType";
        static readonly string strDropShadowColor = "DropShadowColor";
        static readonly string strBackgroundColor = "BackgroundColor";

        static string meiryo = "Meiryo";
        static string segoeUI = "Segoe UI";
        static string arial = "Arial";
        /// <summary>
        /// Starts null and stays null until something assigns DefaultFontFamily, so documents built
        /// before that get a null FontFamily on their run.
        /// </summary>
        static FontFamily defaultFontFamily = null;

        public static FontFamily DefaultFontFamily
        {
            get { return defaultFontFamily; }
            set { defaultFontFamily = value; }
        }
        /// <summary>
        /// Plain string equality on Source is ordinal and case-sensitive, so a Source that differs
        /// in case or lists fallback families does not match.
        /// </summary>
        private static bool isMeiryo(FontFamily fontFamily)
        {
            return (fontFamily.Source == meiryo);
        }
        private static bool isSegoeUI(FontFamily fontFamily)
        {
            return (fontFamily.Source == segoeUI);
        }

        private static bool isArial(FontFamily fontFamily)
        {
            return (fontFamily.Source == arial);
        }

        /// <summary>
        /// Size in points, not pixels; makeFlowDocument converts it to a pixel font size for the
        /// target resolution through GetFontSizeFromPoint.
        /// </summary>
        static double defaultFontPoint = 28;
        public static double DefaultFontPoint
        {
            get { return defaultFontPoint; }
            set { defaultFontPoint = value; }
        }

        public static SolidColorBrush DefaultForeground = Brushes.White;
        public static FontWeight DefaultFontWeight = FontWeights.Normal;
        public static FontStyle DefaultFontStyle = FontStyles.Normal;
        /// <summary>
        /// Null leaves runs built by makeFlowDocument without any text decorations.
        /// </summary>
        public static TextDecorationCollection DefaultTextDecorations = null;

        static BaseTextProperty.CurbingType defaultCurbingType = BaseTextProperty.CurbingType.InsideMediumOutsideNone;
        public static BaseTextProperty.CurbingType DefaultCurbingType
        {
            get { return defaultCurbingType; }
            set { defaultCurbingType = value; }
        }
        public static Color DefaultCurbingInsideColor = Colors.Black;
        public static Color DefaultCurbingOutsideColor = Colors.White;

        public static BaseTextProperty.DropShadowType DefaultDropShadowType = BaseTextProperty.DropShadowType.None;
        public static Color DefaultDropShadowColor = Colors.Black;

        /// <summary>
        /// Alpha is 0, so the default background is fully transparent whatever the RGB parts are.
        /// </summary>
        public static Color DefaultBackgroundColor = Color.FromArgb(0, 0, 0, 0);
    }
}
