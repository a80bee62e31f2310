/*
 * Holds the display settings for one text item and provides the helpers that turn them into
 * on-screen values: its size and resolution, its FlowDocument, drop shadow, curbing (outline),
 * vertical writing, text type and stopwatch range. Font sizes, outline thickness, safe padding and
 * shadow depth all scale with the diagonal of the resolution, measured against a fixed reference
 * diagonal. The live document is turned into strings by the serialize methods, and save writes
 * only the serialized string, so serialization must run before saving or deep-copying. The drop
 * shadow effect is always built on the application dispatcher from the type, colour and
 * resolution, then frozen. setLoadedTextProperty reads back a dictionary of already-typed values
 * keyed by the same names that save writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace AudioPlayback
{
    #region BaseTextProperty
    /// <summary>
    /// BaseTextProperty : 文字プロパティの基底クラス
    ///                    キーはプロパティ名となるため、変更すると影響が出る可能性有
    /// </summary>
    public sealed class BaseTextProperty
    {
        /// <summary>
        /// These are mutable statics read only by the constructor, so changing them affects
        /// instances created afterwards, not existing ones.
        /// </summary>
        public static int DefaultWidth = 1280;
        public static int DefaultHeight = 720;
        /// <summary>
        /// The resolution is stored as a double but loaded by unboxing an int, so the loaded
        /// dictionary must hold int values for these keys.
        /// </summary>
        public double resolutionWidth;                          // 解像度 幅
        public double resolutionHeight;                         // 解像度 高さ

        public int width;                                       // 保存時の幅
        public int height;                                      // 保存時の高さ

        /// <summary>
        /// This is the live document. save never writes it directly; serializeFlowDocument1 copies
        /// it into serializedDocument, and deepCopy rebuilds a document from that string.
        /// </summary>
        public FlowDocument document;                           // 文書
        public string serializedDocument;            //文書もどき

        /// <summary>
        /// This list is filled by serializeFlowDocument2. It is not written by save, and
        /// MemberwiseClone copies only its reference, so both lightCopy and deepCopy share the list
        /// with the source.
        /// </summary>
        public List<string> serializedBlocks;               // 行単位の文字列のリスト
        /// <summary>
        /// 回転表示中に変更があった際に
        /// 表示の邪魔にならないようにするために追加
        /// </summary>
        public bool restrictRendering;                          // レンダリング制限

        public static double DefaultLineSpacePoint = 3;         // デフォルトの行間値 ポイント

        #region フチドロップシャドウ
        public DropShadowType dropShadowType;                   // ドロップシャドウタイプ
        public Color dropShadowColor;                           // ドロップシャドウ色
        /// <summary>
        /// This effect is derived state: it is rebuilt from dropShadowType, dropShadowColor and the
        /// resolution, it is null for DropShadowType.None, and it is not saved. It is null after
        /// construction until makeDropShadowBitmapEffect runs.
        /// </summary>
        public DropShadowBitmapEffect dropShadowBitmapEffect;   // フチ・ドロップシャドウ
        #endregion
        #region フリダシ制御
        /// <summary>
        /// The thickness in pixels for this setting comes from GetCurbingThickness; only the enum
        /// and the two colours are saved.
        /// </summary>
        public CurbingType curbingType;                         // フチ有り無し内外太さ
        public Color curbingInsideColor;                        // 内側の色
        public Color curbingOutsideColor;                       // 外側の色
        #endregion

        public bool isVertical;                                 // 縦書き

        /// <summary>
        /// The constructor leaves textDispCount and scrollSpeedRate at 0, and save does not write
        /// them.
        /// </summary>
        public int textDispCount;                               // テキスト表示位置計算用カウンタ
        public TextType textType;                               // テキストタイプ
        public double scrollSpeedRate;                          // スクロール速度
        public Color backgroundColor;                           // スクロール背景色

        #region ストップウォッチ
        public StopwatchCountDirection stopwatchCountDirection; // ストップウォッチカウント方向
        /// <summary>
        /// These values equal StopwatchTextType.DayHourMinuteSecond (0) and
        /// StopwatchTextType.Colon2 (128).
        /// </summary>
        public static int STOPWATCH_TEXTTYPE_MININUMUNIT_IS_SECOND       = 0;   // 区切り文字の単位が秒単位か
        public static int STOPWATCH_TEXTTYPE_MINIMUMUNIT_IS_MILLISECOND  = 128; // 区切り文字の単位がミリ秒単位か
        public StopwatchTextType stopwatchTextType;             // ストップウォッチタイプ
        /// <summary>
        /// Both stopwatch times are in nanoseconds, the unit GetStopwatchTimeText divides by. save
        /// writes them as decimal strings, and loading expects boxed longs.
        /// </summary>
        public long stopwatchStartTime;                         // ストップウォッチ開始時刻(ナノ秒単位)
        public long stopwatchEndTime;                           // ストップウォッチ終了時刻(ナノ秒単位)
        #endregion

        #region 静的
        /// <summary>
        /// タイトルプロパティ識別子
        /// </summary>
        public static string IDWidth { get { return "Width"; } }
        /// <summary>
        /// These strings double as attribute names in save. setLoadedTextProperty uses matching
        /// literal keys, so renaming an ID without changing those literals breaks reading back
        /// saved data.
        /// </summary>
        public static string IDHeight { get { return "Height"; } }
        public static string IDResolutionWidth { get { return "ResolutionWidth"; } }
        public static string IDResolutionHeight { get { return "ResolutionHeight"; } }

        public static string IDDocument { get { return "Document"; } }
        public static string IDDropShadowType { get { return "DropShadowType"; } }
        public static string IDDropShadowColor { get { return "DropShadowColor"; } }
        public static string IDCurbingType { get { return "CurbingType"; } }
        public static string IDCurbingInsideColor { get { return "CurbingInsideColor"; } }
        public static string IDCurbingOutsideColor { get { return "CurbingOutsideColor"; } }
        public static string IDIsVertical { get { return "IsVertical"; } }
        /// <summary>
        /// IsStaffRollMode is only read, never written; when it is present in loaded data it
        /// overrides TextType.
        /// </summary>
        public static string IDIsStaffRollMode { get { return "IsStaffRollMode"; } }
        public static string IDTextType { get { return "TextType"; } }
        public static string IDStaffRollStyle { get { return "StaffRollStyle"; } }
        public static string IDBackgroundColor { get { return "BackgroundColor"; } }
        public static string IDStopwatchCountDirection { get { return "StopwatchCountDirection"; } }
        public static string IDStopwatchTextType { get { return "StopwatchTextType"; } }
        public static string IDStopwatchStartTime { get { return "StopwatchStartTime"; } }
        public static string IDStopwatchEndTime { get { return "StopwatchEndTime"; } }

        // スクリーンサイズ
        private static double ScreenSizeInch = Math.Sqrt(Math.Pow(210, 2)+ Math.Pow(148, 2));
        /// <summary>
        /// ScreenSizeInch is about 256.91, the length of the diagonal of a 210 by 148 rectangle.
        /// Dividing it by 25.4 gives about 10.11.
        /// </summary>
        private static double PixcelPerMM = ScreenSizeInch / 25.4;
        /// <summary>
        /// Each point is treated as 1/72 of an inch.
        /// </summary>
        private static double MMPerPoint = 1.0 / 72.0;
        /// <summary>
        /// This is the padding in units of the reference diagonal; GetSafePadding scales all four
        /// sides by the same factor.
        /// </summary>
        private static Thickness SafePaddingRate = new Thickness(8, 8, 8, 8);
        /// <summary>
        /// This default end time is 1e13 ns, i.e. 10000 seconds, which Colon format shows as
        /// 02:46:40.
        /// </summary>
        private static long STOPWATCH_MAXTIME = 10000000000000L;

        #endregion // 静的

        #region コンストラクタ

        /// <summary>
        /// The constructor uses TextPropertyManager's defaults for shadow, curbing and background,
        /// and sets the stopwatch to count up from 0 to STOPWATCH_MAXTIME. It does not build the
        /// shadow effect or a document.
        /// </summary>
        public BaseTextProperty()
        {
            width = DefaultWidth;
            this.resolutionWidth = DefaultWidth;
            this.height = DefaultHeight;
            this.resolutionHeight = DefaultHeight;
            restrictRendering = false;

            dropShadowType = TextPropertyManager.DefaultDropShadowType;
            dropShadowColor = TextPropertyManager.DefaultDropShadowColor;

            curbingType = TextPropertyManager.DefaultCurbingType;
            curbingInsideColor = TextPropertyManager.DefaultCurbingInsideColor;
            curbingOutsideColor = TextPropertyManager.DefaultCurbingOutsideColor;

            isVertical = false;

            textType = TextType.Static;

            backgroundColor = TextPropertyManager.DefaultBackgroundColor;
            stopwatchCountDirection = StopwatchCountDirection.CountUp;
            stopwatchTextType = StopwatchTextType.DayHourMinuteSecond;
            stopwatchStartTime = 0;
            stopwatchEndTime = STOPWATCH_MAXTIME;
        }

        #endregion // コンストラクタ

        #region コピー

        /// <summary>
        /// ヘッダプロパティの浅いコピーを返す
        /// </summary>
        public BaseTextProperty lightCopy()
        {
            // This is a shallow copy: the clone shares the same document, frozen shadow effect and
            // serializedBlocks list with the source.
            return this.MemberwiseClone() as BaseTextProperty;
        }

        /// <summary>
        /// ヘッダプロパティの深いコピーを返す
        /// </summary>
        public BaseTextProperty deepCopy()
        {

            // The value fields are copied by MemberwiseClone. Reference fields other than document
            // and the shadow effect stay shared with the source.
            BaseTextProperty clone = this.MemberwiseClone() as BaseTextProperty;
            if (clone == null) return null;

            // The clone's document is parsed from serializedDocument, not from document, so edits
            // made since the last serializeFlowDocument1 call are not in the copy.
            clone.document = FlowDocumentHelper.ParseXamlReaderFormat(this.serializedDocument);
            // The clone gets its own effect, built synchronously on the UI dispatcher. This needs
            // Application.Current to exist.
            Application.Current.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new System.Windows.Threading.DispatcherOperationCallback(_makeDropShadowBitmapEffect),
                clone);

            // The copy always starts with rendering unrestricted, whatever the source's state.
            clone.restrictRendering = false;
            return clone;
        }

        #endregion // コピー

        #region シリアライザ

        /// <summary>
        /// save writes serializedDocument, so this must be called after any change to document that
        /// should persist.
        /// </summary>
        public void serializeFlowDocument1()
        {
            serializedDocument = FlowDocumentHelper.ConvertXamlWriterFormat(this.document);
        }
        /// <summary>
        /// This produces the per-block string list; it does not touch serializedDocument.
        /// </summary>
        public void serializeFlowDocument2()
        {
            serializedBlocks = FlowDocumentHelper.ConvertXamlWriterFormats(this.document);
        }

        #endregion // シリアライザ

        #region ユーティリティ

        /// <summary>
        /// 解像度(対角線長さ)からフォントサイズ計算.
        /// ポイントをインチに変換したのち,対角線長さの倍率を掛けたものがフォントサイズ
        /// </summary>
        public static double GetFontSizeFromPoint(double resolution_w, double resolution_h, double point)
        {
            // Worked example: at 1280x720 the diagonal is about 1468.6, and 1468.6 / 10.11 is
            // about 145.2. A 12 point font then gives 12/72 * 145.2, about 24.2.
            return MMPerPoint * point * (Math.Sqrt(Math.Pow(resolution_w, 2) + Math.Pow(resolution_h, 2))/ PixcelPerMM);
        }

        /// <summary>
        /// フォントサイズから解像度に応じたポイントを返す
        /// </summary>
        public static double GetFontPointFromSize(double resolution_w, double resolution_h, double size)
        {
            // This is the exact inverse of GetFontSizeFromPoint at the same resolution: a size of
            // 24.2 at 1280x720 gives back about 12 points.
            return size / (MMPerPoint * (Math.Sqrt(Math.Pow(resolution_w, 2) + Math.Pow(resolution_h, 2)) / PixcelPerMM));
        }
        /// <summary>
        /// フチ太さ設定
        /// </summary>
        public unsafe static void GetCurbingThickness(CurbingType type, double base_size, double fontsize, double* insideThickness, double* outsideThickness)
        {
            *outsideThickness = *insideThickness = 0;
            double outsideTHick, outsideMedium, outsideThin;
            double insideTHick, insideMedium, insideThin;
            // Thickness scales with fontsize / base_size. For example, fontsize 48 with base_size
            // 24 gives a rate of 2, so thin is 9, medium is 19.5 and thick is 30. A base_size of 0
            // gives an infinite or NaN rate.
            double fonSizeRate = fontsize / base_size;
            outsideThin = insideThin = fonSizeRate * 4.5;
            outsideMedium = insideMedium = fonSizeRate * 9.75;
            outsideTHick = insideTHick = fonSizeRate * 15;


            // Both outputs were zeroed first, so None, or any value not listed, yields 0 for both.
            // The caller must pass valid pointers to two doubles.
            switch (type)
            {
                case CurbingType.None:
                    break;
                case CurbingType.InsideThinOutsideNone:
                    *insideThickness = insideThin;
                    break;
                case CurbingType.InsideMediumOutsideNone:
                    *insideThickness = insideMedium ;
                    break;
                case CurbingType.InsideThickOutsideNone:
                    *insideThickness = insideTHick;
                    break;
                case CurbingType.InsideThinOutsideThin:
                    *insideThickness = insideThin ;
                    *outsideThickness = outsideThin ;
                    break;
                case CurbingType.InsideMediumOutsideThin:
                    *insideThickness = insideMedium;
                    *outsideThickness = outsideThin;
                    break;
                case CurbingType.InsideThickOutsideThin:
                    *insideThickness = insideTHick;
                    *outsideThickness = outsideThin;
                    break;
                case CurbingType.InsideThinOutsideMedium:
                    *insideThickness = insideThin;
                    *outsideThickness = outsideMedium;
                    break;
                case CurbingType.InsideMediumOutsideMedium:
                    *insideThickness = insideMedium;
                    *outsideThickness = outsideMedium;
                    break;
                case CurbingType.InsideThickOutsideMedium:
                    *insideThickness = insideTHick;
                    *outsideThickness = outsideMedium;
                    break;
                case CurbingType.InsideThinOutsideThick:
                    *insideThickness = insideThin;
                    *outsideThickness = outsideTHick;
                    break;
                case CurbingType.InsideMediumOutsideThick:
                    *insideThickness = insideMedium;
                    *outsideThickness = outsideTHick;
                    break;
                case CurbingType.InsideThickOutsideThick:
                    *insideThickness = insideTHick;
                    *outsideThickness = outsideTHick;
                    break;
            }
        }

        /// <summary>
        /// Padding grows with the resolution's diagonal relative to the reference diagonal of about
        /// 256.91.
        /// </summary>
        public static Thickness GetSafePadding(double resolution_w, double resolution_h)
        {
            // For example, 1280x720 gives 1468.6 / 256.91, about 5.72, so each side becomes about
            // 45.7.
            double rateResolution = Math.Sqrt(Math.Pow(resolution_w, 2) + Math.Pow(resolution_h, 2))/ScreenSizeInch;
            // Thickness is a struct, so this assignment copies it and the static SafePaddingRate
            // is left unchanged.
            Thickness ret = SafePaddingRate;
            ret.Left = ret.Left * rateResolution;
            ret.Right = ret.Right * rateResolution;
            ret.Top = ret.Top * rateResolution;
            ret.Bottom = ret.Bottom * rateResolution;
            return ret;
        }

        #region Bitmap Effect

        /// <summary>
        /// ドロップシャドウ作成
        /// </summary>
        public void makeDropShadowBitmapEffect()
        {
            // Invoke blocks until the callback has set this.dropShadowBitmapEffect on the UI
            // thread, so the field is ready when this returns.
            Application.Current.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new System.Windows.Threading.DispatcherOperationCallback(_makeDropShadowBitmapEffect),
                this);

        }

        /// <summary>
        /// Shadow depth scales with the resolution diagonal. Direction selects Right (225), Center
        /// (270) or Left (315). Deep shadows use softness 0.2 and the others 0.15.
        /// </summary>
        private static DropShadowBitmapEffect _makeDropShadowBitmapEffect(DropShadowType type, Color color, double resolution_d)
        {
            DropShadowBitmapEffect dropShadow = new DropShadowBitmapEffect();
            dropShadow.Color = color;
            // At 1280x720 the scale is about 5.72, giving depths of about 4.3 (shallow), 7.1
            // (medium) and 10.0 (deep).
            double shallow = resolution_d / ScreenSizeInch * 0.75;
            double medium = resolution_d / ScreenSizeInch * 1.25;
            double deep = resolution_d / ScreenSizeInch * 1.75;
            switch (type)
            {
                // None returns null rather than an effect. A value not in the switch returns an
                // effect with only its colour set.
                case DropShadowType.None:
                    dropShadow = null;
                    break;
                case DropShadowType.ShallowRight:
                    dropShadow.Softness = 0.15;
                    dropShadow.Direction = 225;
                    dropShadow.ShadowDepth = shallow;
                    break;
                case DropShadowType.ShallowCenter:
                    dropShadow.Softness = 0.15;
                    dropShadow.Direction = 270;
                    dropShadow.ShadowDepth = shallow;
                    break;
                case DropShadowType.ShallowLeft:
                    dropShadow.Softness = 0.15;
                    dropShadow.Direction = 315;
                    dropShadow.ShadowDepth = shallow;
                    break;
                case DropShadowType.MediumRight:
                    dropShadow.Softness = 0.15;
                    dropShadow.Direction = 225;
                    dropShadow.ShadowDepth = medium;
                    break;
                case DropShadowType.MediumCenter:
                    dropShadow.Softness = 0.15;
                    dropShadow.Direction = 270;
                    dropShadow.ShadowDepth = medium;
                    break;
                case DropShadowType.MediumLeft:
                    dropShadow.Softness = 0.15;
                    dropShadow.Direction = 315;
                    dropShadow.ShadowDepth = medium;
                    break;
                case DropShadowType.DeepRight:
                    dropShadow.Softness = 0.2;
                    dropShadow.Direction = 225;
                    dropShadow.ShadowDepth = deep;
                    break;
                case DropShadowType.DeepCenter:
                    dropShadow.Softness = 0.2;
                    dropShadow.Direction = 270;
                    dropShadow.ShadowDepth = deep;
                    break;
                case DropShadowType.DeepLeft:
                    dropShadow.Softness = 0.2;
                    dropShadow.Direction = 315;
                    dropShadow.ShadowDepth = deep;
                    break;
            }
            return dropShadow;
        }

        /// <summary>
        /// This is the DispatcherOperationCallback form: it writes the result into the passed
        /// property and returns null. Input that is not a BaseTextProperty is ignored.
        /// </summary>
        private static object _makeDropShadowBitmapEffect(object a)
        {
            BaseTextProperty prop = a as BaseTextProperty;
            if (prop == null) return null;
            // The diagonal uses the item's resolution fields, so they must already hold their
            // final values when this runs.
            double d = Math.Sqrt(Math.Pow(prop.resolutionHeight, 2) + Math.Pow(prop.resolutionWidth, 2));

            DropShadowBitmapEffect ret = _makeDropShadowBitmapEffect(prop.dropShadowType, prop.dropShadowColor, d);

            prop.dropShadowBitmapEffect = ret;

            // Freezing makes the effect read-only and usable from threads other than the one that
            // created it.
            if(ret != null)
                ret.Freeze();
            return null;
        }
        #endregion // Bitmap Effect
        #region TimerCountDown

        /// <summary>
        /// ストップウォッチの文字列を作る
        /// </summary>
        public static string GetStopwatchTimeText(long time, StopwatchTextType type, StopwatchCountDirection direction)
        {
        
            // A countdown rounds up to the smallest unit shown, so a display reads 0 only when the
            // time has truly elapsed. Count-up truncates instead.
            if (direction == StopwatchCountDirection.CountDown)
            {
                // カウントダウン時は表示単位に合わせて切り上げる
                if (StopwatchTextType.Colon2 <= type)
                {
                    // Only Colon2 (128) satisfies this check. Adding 9999999 ns rounds up to the
                    // next 10 ms: 1.234 s becomes 1,243,999,999 ns, which shows as 00:00:01.24.
                    time = time + 9999999L;
                }
                else if (StopwatchTextType.DayHourMinuteSecond <= type)
                {
                    // Every other type is at least 0, so all of them land here. Adding 999,000,000
                    // ns rounds up to whole seconds: 1.5 s becomes 2,499,000,000 ns and shows 2 s.
                    time = time + 999000000L;
                }
            }

            // These split nanoseconds into calendar-style parts. For example, 90061 s gives day 1,
            // hour 1, min 1, sec 1 and msec 0.
            long day = time / 86400000000000L;
            long hour = (time / 3600000000000L) % 24L;
            long min = (time / 60000000000L) % 60L;
            long sec = (time / 1000000000L) % 60L;
            long msec = (time % 1000000000L) / 1000000L;
            // min2 and sec2 are totals that are not wrapped into larger units: 90061 s gives 1501
            // minutes and 90061 seconds.
            long min2 = time / 60000000000L;
            long sec2 = time / 1000000000L;

            // Day is shown only from 24 hours upward; below that, the formats start at hours.
            bool isDay = 0 < day;

            switch (type)
            {
                case StopwatchTextType.DayHourMinuteSecond:
                    // The {n,2:d} format pads with a space, not a zero, so 5 minutes shows as " 5"
                    // before the unit text looked up in MessageTable.
                    if (isDay) // X日XX時間XX分XX秒
                        return string.Format("{0:d}{1}{2,2:d}{3}{4,2:d}{5}{6,2:d}{7}", day, MessageTable.get("textDay"), hour, MessageTable.get("mesTimeFormatHour"), min, MessageTable.get("mesTimeFormatMinute"), sec, MessageTable.get("mesTimeFormatSec"));
                    else // XX時間XX分XX秒
                        return string.Format("{0:d}{1}{2,2:d}{3}{4,2:d}{5}", hour, MessageTable.get("mesTimeFormatHour"), min, MessageTable.get("mesTimeFormatMinute"), sec, MessageTable.get("mesTimeFormatSec"));

                case StopwatchTextType.MinuteSecond: // X分XX秒
                    // The minutes here are the total, so 90061 s shows as 1501 minutes and 1
                    // second.
                    return string.Format("{0:d}{1}{2,2:d}{3}", min2, MessageTable.get("mesTimeFormatMinute"), sec, MessageTable.get("mesTimeFormatSec"));

                case StopwatchTextType.DHMS:
                    // d2 pads with zeros: 90061 s shows as 1d01h01m01s.
                    if (isDay) // XdXXhXXmXXs
                        return string.Format("{0:d}{1}{2:d2}{3}{4:d2}{5}{6:d2}{7}", day, "d", hour, "h", min, "m", sec, "s");
                    else // XXhXXmXXs
                        return string.Format("{0:d2}{1}{2:d2}{3}{4:d2}{5}", hour, "h", min, "m", sec, "s");

                case StopwatchTextType.Second: // X秒
                    // The Second, S and NoUnitSecond formats all show total seconds and differ
                    // only in the suffix.
                    return string.Format("{0:d}{1}", sec2, MessageTable.get("mesTimeFormatSec"));

                case StopwatchTextType.S: // Xs
                    return string.Format("{0:d}{1}", sec2, "s");

                case StopwatchTextType.NoUnitSecond: // X
                    return string.Format("{0:d}", sec2);

                case StopwatchTextType.Colon: // XX:XX:XX
                    if (isDay)
                        return string.Format("{0:d}{1}{2:d2}{3}{4:d2}{5}{6:d2}", day, ":", hour, ":", min, ":", sec);
                    else
                        return string.Format("{0:d2}{1}{2:d2}{3}{4:d2}", hour, ":", min, ":", sec);

                case StopwatchTextType.Colon2: // XX:XX:XX.XX
                    // The milliseconds are cut to hundredths, so 243 ms shows as 24.
                    long tmp_msec = msec / 10;
                    if (isDay)
                        return string.Format("{0:d}{1}{2:d2}{3}{4:d2}{5}{6:d2}{7}{8:d2}", day, ":", hour, ":", min, ":", sec, ".", tmp_msec);
                    else
                        return string.Format("{0:d2}{1}{2:d2}{3}{4:d2}{5}{6:d2}", hour, ":", min, ":", sec, ".", tmp_msec);
            }
            // This is reached only for a type value missing from the switch; release builds then
            // return the raw nanosecond count.
            Debug.Assert(false);
            
            return string.Format("{0:d}", time);
        }
        #endregion

        #endregion // ユーティリティ
        #region オーサリング

        //---------------------------------------------------------------------
        // ヘッダセーブ
        //---------------------------------------------------------------------
        public void save(ProjectWriter writer)
        {
            // ColorConverter turns each Color into its string form for the attributes.
            ColorConverter cvt = new ColorConverter();

            // The resolution, Width, Height and Document keys are written as literals whose values
            // match the corresponding ID properties.
            writer.writeAttribute("ResolutionWidth", this.resolutionWidth.ToString());
            writer.writeAttribute("ResolutionHeight", this.resolutionHeight.ToString());

            #region 解像度・フォントサイズ関連
            writer.writeAttribute("Width", width.ToString());
            writer.writeAttribute("Height", height.ToString());
            #endregion

            // This writes the string from the last serializeFlowDocument1 call, not the current
            // document.
            writer.writeAttribute("Document", this.serializedDocument);

            #region フチドロップシャドウ
            writer.writeAttribute(IDDropShadowType, dropShadowType.ToString());
            // Only the shadow type and colour are saved; the effect itself is rebuilt after
            // loading.
            writer.writeAttribute(IDDropShadowColor, cvt.ConvertToString(dropShadowColor));
            #endregion
            #region フリダシ

            writer.writeAttribute(IDCurbingType, curbingType.ToString());
            writer.writeAttribute(IDCurbingInsideColor, cvt.ConvertToString(curbingInsideColor));
            writer.writeAttribute(IDCurbingOutsideColor, cvt.ConvertToString(curbingOutsideColor));
            #endregion
            writer.writeAttribute(IDIsVertical, isVertical.ToString());


            writer.writeAttribute(IDTextType, textType.ToString());

            writer.writeAttribute(IDBackgroundColor, cvt.ConvertToString(this.backgroundColor));

            writer.writeAttribute(IDStopwatchCountDirection, stopwatchCountDirection.ToString());
            writer.writeAttribute(IDStopwatchTextType, stopwatchTextType.ToString());
            // 文字列として保存
            writer.writeAttribute(IDStopwatchStartTime, this.stopwatchStartTime.ToString());
            // The times are written in decimal nanoseconds. serializedBlocks, restrictRendering,
            // textDispCount and scrollSpeedRate are not written.
            writer.writeAttribute(IDStopwatchEndTime, this.stopwatchEndTime.ToString());

        }

        /// <summary>
        /// テキストプロパティオーサリングオブジェクトにロードされたテキストプロパティを代入
        /// </summary>
        public void setLoadedTextProperty(object text_property)
        {
            // Input that is not a Dictionary<string, object> leaves every field unchanged. Missing
            // keys keep their current values, and values must already have the exact types that
            // are cast or unboxed below.
            Dictionary<string, object> dictProperty = text_property as Dictionary<string, object>;
            if (dictProperty != null)
            {
                FlowDocument doc;
                #region 解像度・フォントサイズ関連
                // Unboxing to int throws InvalidCastException if the stored value is any other
                // type, such as double or string.
                if (dictProperty.ContainsKey("ResolutionWidth")) this.resolutionWidth = (int)dictProperty["ResolutionWidth"];
                if (dictProperty.ContainsKey("ResolutionHeight")) this.resolutionHeight = (int)dictProperty["ResolutionHeight"];
                if (dictProperty.ContainsKey("Width")) this.width = (int)dictProperty["Width"];
                if (dictProperty.ContainsKey("Height")) this.height = (int)dictProperty["Height"];
                #endregion

                #region 基本設定
                // The document is replaced only when the value is a FlowDocument.
                // serializedDocument is not updated here, so it still holds the old string until
                // serializeFlowDocument1 runs.
                if (dictProperty.ContainsKey("Document"))
                {
                    doc = dictProperty["Document"] as FlowDocument;
                    if (doc != null)
                    {
                        this.document = doc;
                    }
                }
                if (dictProperty.ContainsKey("DropShadowType")) this.dropShadowType = (DropShadowType)dictProperty["DropShadowType"];
                if (dictProperty.ContainsKey("DropShadowColor")) this.dropShadowColor = (Color)dictProperty["DropShadowColor"];
                // This runs after the resolution and shadow keys are loaded, so the rebuilt effect
                // uses the loaded depth, type and colour.
                Application.Current.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new System.Windows.Threading.DispatcherOperationCallback(_makeDropShadowBitmapEffect),
                this);
                #region フリダシ

                if (dictProperty.ContainsKey("CurbingType")) this.curbingType = (CurbingType)dictProperty["CurbingType"];
                if (dictProperty.ContainsKey("CurbingInsideColor")) this.curbingInsideColor = (Color)dictProperty["CurbingInsideColor"];
                if (dictProperty.ContainsKey("CurbingOutsideColor")) this.curbingOutsideColor = (Color)dictProperty["CurbingOutsideColor"];
                #endregion
                if (dictProperty.ContainsKey("IsVertical")) this.isVertical = (bool)dictProperty["IsVertical"];
                // コードの互換性のため
                if (dictProperty.ContainsKey("IsStaffRollMode"))
                {
                    // When IsStaffRollMode is present, TextType is ignored: true maps to StaffRoll
                    // and false to Static.
                    this.textType =  (bool)dictProperty["IsStaffRollMode"]?TextType.StaffRoll : TextType.Static;
                }
                else if (dictProperty.ContainsKey("TextType"))
                {
                    this.textType = (TextType)dictProperty["TextType"];
                }
                

                if (dictProperty.ContainsKey("BackgroundColor")) this.backgroundColor = (Color)dictProperty["BackgroundColor"];
                #endregion
                #region ストップウォッチ
                if (dictProperty.ContainsKey("StopwatchCountDirection")) this.stopwatchCountDirection = (StopwatchCountDirection)dictProperty["StopwatchCountDirection"];
                if (dictProperty.ContainsKey("StopwatchTextType")) this.stopwatchTextType = (StopwatchTextType)dictProperty["StopwatchTextType"];
                // 文字列として保存した値を戻す
                if (dictProperty.ContainsKey("StopwatchStartTime")) this.stopwatchStartTime = (long)dictProperty["StopwatchStartTime"];
                // Both times must be boxed longs; an int or a string would throw on unboxing.
                if (dictProperty.ContainsKey("StopwatchEndTime")) this.stopwatchEndTime = (long)dictProperty["StopwatchEndTime"];
                #endregion
            }
        }

        #endregion // オーサリング
        /// <summary>
        /// フチのタイプ
        /// </summary>
        public enum CurbingType
        {
            /// <summary>
            /// Each value pairs an inside width with an outside width; GetCurbingThickness maps
            /// every value from 1 to 12 to thicknesses.
            /// </summary>
            InsideThickOutsideThick = 12,
            InsideMediumOutsideThick = 11,
            InsideThinOutsideThick = 10,
            InsideThickOutsideMedium = 9,
            InsideMediumOutsideMedium = 8,
            InsideThinOutsideMedium = 7,
            InsideThickOutsideThin = 6,
            InsideMediumOutsideThin = 5,
            InsideThinOutsideThin = 4,
            InsideThickOutsideNone = 3,
            InsideMediumOutsideNone = 2,
            InsideThinOutsideNone = 1,
            None = 0,

        }
        /// <summary>
        /// ドロップシャドウのタイプ
        /// </summary>
        public enum DropShadowType
        {
            /// <summary>
            /// Values 1 to 3 are shallow, 4 to 6 medium and 7 to 9 deep; within each group the
            /// order is Right, Center, Left.
            /// </summary>
            DeepLeft = 9,
            DeepCenter = 8,
            DeepRight = 7,
            MediumLeft = 6,
            MediumCenter = 5,
            MediumRight = 4,
            ShallowLeft = 3,
            ShallowCenter = 2,
            ShallowRight = 1,
            None = 0,
        }

        /// <summary>
        /// The alias names share their values with Static and StaffRoll, so they compare equal to
        /// them.
        /// </summary>
        public enum TextType
        {
            Static,
            StaffRoll,
            Stopwatch,
            // the text source's names: typed text, and the staff roll drawn as a scroll over a tall surface
            Normal = Static, Scroll = StaffRoll, HighSpeedSurface = StaffRoll,
        }

        #region ストップウォッチ
        /// <summary>
        /// The direction only changes how GetStopwatchTimeText rounds; the split into units is the
        /// same for both directions.
        /// </summary>
        public enum StopwatchCountDirection
        {
            CountUp,
            CountDown,
        }
        /// <summary>
        /// GetStopwatchTimeText compares these values with &lt;=, so Colon2 must stay the largest
        /// value and DayHourMinuteSecond the smallest.
        /// </summary>
        public enum StopwatchTextType
        {
            DayHourMinuteSecond = 0, // X日XX時間XX分XX秒
            MinuteSecond = 1,        // X分XX秒
            DHMS = 2,             // XdXXhXXmXXs (3d40h29m30s etc)
            Second = 3,              // X秒
            S = 4,                   // Xs
            NoUnitSecond = 5,        // X
            Colon = 6,               // XX:XX:XX
            Colon2 = 128, // XX:XX:XX.XX
        }
        #endregion
    };
    #endregion // BaseTextProperty
}
