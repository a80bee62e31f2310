/*
 * Abstract base for visual-only text sources on a timeline: it keeps a BaseTextProperty (document,
 * size, effects) guarded by lockObj and three animatable percent parameters for typing reveal,
 * scroll speed and stopwatch velocity. The constructor registers the parameters; then either
 * initialize(width, height, type) builds a fresh default document or setLoadedTextProperty
 * restores one from a loaded dictionary, and both serialize the document and resize the reveal
 * range to the text length. At render time getProperty(time) hands out a light copy with animated
 * values applied. Stopwatch text is refreshed by updateStopwatchTime followed by
 * makeStopwatchTimeFlowDocument, which raises the rendering request counter that
 * checkRequestRendering and dequeueRequestRendering consume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Windows.Media;
using System.Xml.Serialization;
using System.Windows.Interop;


namespace AudioPlayback
{
    public abstract class TextSourceElement : SourceElement
    {
        /// <summary>
        /// Keys used both when writing through ProjectWriter in save and when reading the loaded
        /// dictionary in setLoadedTextProperty.
        /// </summary>
        public static readonly string IDInfo = "Info";
        public static readonly string IDName = "Name";
        public static readonly string IDCharCode = "CharCode";
        public static readonly string IDVersion = "Version";
        public static readonly string IDInPoint = "InPoint";
        public static readonly string IDOutPoint = "OutPoint";
        public static readonly string FlowDocument = "FlowDocument";
        public static readonly string SaveDataNode = "Text";

        /// <summary>
        /// Display names come from MessageTable; the CharCode* strings next to them are the fixed
        /// keys that findParam and loaded parameters are matched on.
        /// </summary>
        public static readonly string TextDispAnime = MessageTable.get("textTypingAnimation");
        public static readonly string CharCodeTextDispAnime = "TextDispAnime";
        /// <summary>
        /// The 0 to 100 range is only the initial one; initialize and setLoadedTextProperty reset
        /// the maximum to the text length.
        /// </summary>
        public static readonly int TextDispAnimeMinValue = 0;
        public static readonly int TextDispAnimeMaxValue = 100;
        public static readonly string ScrollSpeed = MessageTable.get("textScrollSpeed");
        public static readonly string CharCodeScrollSpeed= "ScrollSpeed";
        public static readonly double ScrollSpeedMinValue = 0;
        public static readonly double ScrollSpeedMaxValue = 100;
        /// <summary>
        /// The default is the neutral point: getProperty divides by it, so 50 gives a scroll speed
        /// rate of 1 and 100 gives 2.
        /// </summary>
        public static readonly double ScrollSpeedDefaultValue = 50;
        public static readonly string StopwatchVelocity = MessageTable.get("textVelocity");
        public static readonly string CharCodeStopwatchVelocity = "StopwatchVelocity";
        public static readonly double StopwatchVelocityMinValue = 0;
        public static readonly double StopwatchVelocityMaxValue = 2000;
        /// <summary>
        /// getStopwatchTime divides by this, so a velocity of 100 counts at real speed and 200
        /// counts twice as fast.
        /// </summary>
        public static readonly double StopwatchVelocityDefaultValue = 100;
        /// <summary>
        /// Static and shared by all instances; getTextArea adds its right and bottom values,
        /// rounded, to the measured area.
        /// </summary>
        public static Thickness Margin = new Thickness(7, 3, 7, 3);

        /// <summary>
        /// Guards property and requestRendering; deepCopy gives each clone its own lock object.
        /// </summary>
        object lockObj;

        // 各種レンダリングに必要なプロパティ
        BaseTextProperty property;

        /// <summary>
        /// Pending render request count: enqueue increments it, dequeue resets it to 0, so several
        /// requests collapse into one.
        /// </summary>
        int requestRendering;

        /// <summary>
        /// Written by updateStopwatchTime and pushed into the document by
        /// makeStopwatchTimeFlowDocument.
        /// </summary>
        string stopwatchTimeText;

        /// <summary>
        /// If initialize throws, base.Dispose(true) runs before the exception propagates.
        /// </summary>
        public TextSourceElement()
        {
            bool success = false;
            try
            {
                initialize();
                success = true;
            }
            finally
            {
                if (!success)
                    base.Dispose(true);
            }
        }

        public abstract void initMediaInfo();

        private void initialize()
        {
            lockObj = new Object();
            property = new BaseTextProperty();
            requestRendering = 0;
            // By the constants passed for ScrollSpeed, the numeric arguments are max, min and
            // default; here the default equals the maximum, 100.
            ParamDouble paramTextDispAnime = new ParamDouble(TextSourceElement.TextDispAnime, CharCodeTextDispAnime, (double)TextDispAnimeMaxValue, (double)TextDispAnimeMinValue, (double)TextDispAnimeMaxValue);
            paramTextDispAnime.AnimationIsEnable = true;
            paramTextDispAnime.isPercentValue = true;
            ParamList.Add(paramTextDispAnime);
            ParamDouble paramScrollSpeed = new ParamDouble(TextSourceElement.ScrollSpeed , CharCodeScrollSpeed, ScrollSpeedMaxValue, ScrollSpeedMinValue, ScrollSpeedDefaultValue);
            paramScrollSpeed.AnimationIsEnable = true;
            paramScrollSpeed.isPercentValue = true;
            ParamList.Add(paramScrollSpeed);
            ParamDouble stopwatchVelocity = new ParamDouble(TextSourceElement.StopwatchVelocity, CharCodeStopwatchVelocity, StopwatchVelocityMaxValue, StopwatchVelocityMinValue, StopwatchVelocityDefaultValue);
            stopwatchVelocity.AnimationIsEnable = true;
            stopwatchVelocity.isPercentValue = true;
            ParamList.Add(stopwatchVelocity);
        }
        /// <summary>
        /// MemberwiseClone shares reference fields, so the lock, property, parameter list and
        /// sub-element list are replaced with copies, and the clone's resource state is set to
        /// None; requestRendering and stopwatchTimeText are copied as values.
        /// </summary>
        public override object deepCopy()
        {
            lock (lockObj)
            {
                TextSourceElement data = MemberwiseClone() as TextSourceElement;
                if (data == null)
                    return (null);
                data.InstanceResourceState = ResourceState.None;
                data.lockObj = new object();
                data.property = this.property.deepCopy();
                data.ParamList = this.paramDeepCopy();
                data.SubElementList = this.subElementDeepCopy();
                return data;
            }
        }
        /// <summary>
        /// Text has no audio, so both audio render calls return null, matching hasAudio being
        /// false.
        /// </summary>
        public override AudioPacket onRenderAudio(DrawSchedule info)
        {
            return (null);
        }
        public override AudioPacket renderAudio(DrawSchedule info)
        {
            return (null);
        }
        /// <summary>
        /// With FrameRate fixed at 30, 1,000,000,000 / 30 truncates to 33,333,333 time units per
        /// frame.
        /// </summary>
        public override long OneFrameTime
        {
            get { return (long)(1000000000.0 / FrameRate); }
        }
        public override double FrameRate
        {
            get { return (30); }
        }
        public override bool hasVisual
        {
            get { return (true); }
        }
        public override bool hasAudio
        {
            get { return (false); }
        }
        public override bool isMovieSource
        {
            get { return (false); }
        }
        public override bool isTextSource
        {
            get { return (true); }
        }
        public override bool hasAnotherViewMode
        {
            get { return (true); }
        }
        /// <summary>
        /// Plays whenever the parent is in its play time.
        /// </summary>
        public override bool isPlayTime(DrawSchedule schd)
        {
            return (schd.isParentPlayTime);
        }

        /// <summary>
        /// For example, versions 1, 2 and 3 give "1.2.3".
        /// </summary>
        private static string makeVersionText(PluginInfo info)
        {
            return string.Format("{0}.{1}.{2}", info.MajorVersion, info.MinorVersion, info.BuildVersion);
        }

        /// <summary>
        /// Order inside the Text node: name, char code, version, then the property's own
        /// attributes, then in and out points, then the parameter list.
        /// </summary>
        public override void save(ProjectWriter writer)
        {
            writer.beginNode(SaveDataNode);
            writer.writeAttribute(IDName, Info.Name);
            writer.writeAttribute(IDCharCode, Info.CharCode);
            writer.writeAttribute(IDVersion, makeVersionText(Info));
            property.save(writer);
            writer.writeAttribute(IDInPoint, InPoint.ToString());
            writer.writeAttribute(IDOutPoint, OutPoint.ToString());
            writeParamList(writer);
            writer.endNode();
        }
        /// <summary>
        /// Input that is not a Dictionary&lt;string, object&gt; is ignored entirely.
        /// </summary>
        public void setLoadedTextProperty(object text_property)
        {
            long outpoint = 0, inpoint = 0;
            Dictionary<string, object> dic = text_property as Dictionary<string, object>;
            if (dic != null)
            {
                property.setLoadedTextProperty(text_property);
                Width = property.width;
                Height = property.height;

                // Loaded data with no document gets an empty default-styled document at the stored
                // resolution.
                if (property.document == null)
                {
                    property.document = makeFlowDocument(property.resolutionWidth, property.resolutionHeight, "");
                }
                Debug.Assert(property.document != null);

                property.serializeFlowDocument1();
                property.serializeFlowDocument2();
                ParamDouble textDispAnim = findParam(CharCodeTextDispAnime) as ParamDouble;
                Debug.DebugAssert(textDispAnim != null);
                double text_length = FlowDocumentHelper.GetText(property.document).Length;
                // For example, a 12-character text with min 0 gives a maximum of 12; an empty text
                // gives min + 1 = 1, so the range is never empty.
                double max_value = ((text_length - textDispAnim.MinValue) <= 0) ? (textDispAnim.MinValue + 1) : text_length;
                textDispAnim.resetLimitValue(textDispAnim.MinValue, max_value);
                // Missing in or out points stay 0; present values must be boxed longs for the
                // casts.
                if (dic.ContainsKey(IDInPoint))
                    inpoint = (long)dic[IDInPoint];
                if (dic.ContainsKey(IDOutPoint))
                    outpoint = (long)dic[IDOutPoint];
                setInOutPoint(inpoint, outpoint);
                // Loaded parameters are matched by CharCode and unknown codes are skipped; if
                // ParamList is not a List<IParam>, the method returns before the version handling
                // below.
                if (dic.ContainsKey("ParamList"))
                {
                    List<IParam> list = dic["ParamList"] as List<IParam>;
                    if (list == null)
                        return;
                    foreach (IParam prm in list)
                    {
                        IParam param = findParam(prm.CharCode);
                        if (param != null)
                        {
                            param.setValue(prm);
                        }
                    }
                }
                // For data saved with version 1.0.x (major 1, minor below 1), the scroll speed
                // value and its keyframes are multiplied by height over resolution height.
                if (dic.ContainsKey(IDInfo))
                {
                    PluginInfo info = (PluginInfo)(dic[IDInfo]);
                    if (info.MajorVersion == 1 && info.MinorVersion < 1)
                    {
                        ParamDouble scrollSpeed = findParam(CharCodeScrollSpeed) as ParamDouble;
                        double magnification = (property.height / property.resolutionHeight);
                        if (scrollSpeed != null)
                        {
                            scrollSpeed.ValueNotAnimated *= magnification;
                            scrollSpeed.MultiplyKeyframeValue(magnification);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The light copy is taken under the lock, but the parameters are evaluated outside it.
        /// </summary>
        public BaseTextProperty getProperty(long time)
        {
            BaseTextProperty data = null;
            lock (lockObj)
            {
                data = property.lightCopy();
            }

            ParamDouble textDispAnim = findParam(CharCodeTextDispAnime) as ParamDouble;
            if (textDispAnim != null)
            {
                // The reveal value is truncated, so 7.9 shows 7 characters.
                data.textDispCount = (int)(textDispAnim.GetValue(time));
            } else {
                data.textDispCount = TextDispAnimeMaxValue;
            }
            ParamDouble scrollSpeed = findParam(CharCodeScrollSpeed) as ParamDouble;
            if (scrollSpeed != null)
            {
                data.scrollSpeedRate = scrollSpeed.GetValue(time) / ScrollSpeedDefaultValue;
            }
            else
            {
                 // Evaluates to 1, the same rate a scroll speed of 50 gives.
                 data.scrollSpeedRate = (ScrollSpeedDefaultValue / ScrollSpeedDefaultValue);
            }
            return (data);
        }
        /// <summary>
        /// Evaluates the animated parameters at time 0.
        /// </summary>
        public BaseTextProperty getProperty()
        {
            return (getProperty(0));
        }
        /// <summary>
        /// Copies only the listed fields: the document object and textType are not taken, only the
        /// serialized document and blocks. Width and height are clamped to 2048 before Width and
        /// Height are updated.
        /// </summary>
        public void setProperty(BaseTextProperty set_property)
        {
            lock (lockObj)
            {
                property.resolutionWidth = set_property.resolutionWidth;
                property.resolutionHeight = set_property.resolutionHeight;
                property.width = set_property.width;
                property.height = set_property.height;

                property.serializedDocument = set_property.serializedDocument;
                property.serializedBlocks = set_property.serializedBlocks;

                property.restrictRendering = set_property.restrictRendering;
                property.dropShadowType = set_property.dropShadowType;
                property.dropShadowColor = set_property.dropShadowColor;
                property.dropShadowBitmapEffect = set_property.dropShadowBitmapEffect;
                property.curbingType = set_property.curbingType;
                property.curbingInsideColor = set_property.curbingInsideColor;
                property.curbingOutsideColor = set_property.curbingOutsideColor;
                property.isVertical = set_property.isVertical;
                property.backgroundColor = set_property.backgroundColor;

                property.stopwatchCountDirection = set_property.stopwatchCountDirection;
                property.stopwatchTextType = set_property.stopwatchTextType;
                property.stopwatchStartTime = set_property.stopwatchStartTime;
                property.stopwatchEndTime = set_property.stopwatchEndTime;

                // 横：2048縦：2048以上にはしない
                if (2048 < property.width)
                {
                    // DebugAssert(false) marks the oversize as unexpected, but execution still
                    // clamps the value.
                    Debug.DebugAssert(false);
                    property.width = 2048;
                }
                // 横：2048縦：2048以上にはしない
                if (2048 < property.height)
                {
                    Debug.DebugAssert(false);
                    property.height = 2048;
                }
                Width = property.width;
                Height = property.height;
            }
        }

        /// <summary>
        /// Builds one paragraph holding one run styled from TextPropertyManager's defaults. The
        /// font size is converted from points for the given resolution, and the line height is the
        /// converted default line spacing plus the font size.
        /// </summary>
        private static FlowDocument makeFlowDocument(double width, double height, string text)
        {
            Run run = new Run(text);
            run.FontFamily = TextPropertyManager.DefaultFontFamily;
            run.FontSize = BaseTextProperty.GetFontSizeFromPoint(width, height, TextPropertyManager.DefaultFontPoint);
            run.Foreground = TextPropertyManager.DefaultForeground;
            run.FontWeight = TextPropertyManager.DefaultFontWeight;
            run.FontStyle = TextPropertyManager.DefaultFontStyle;
            run.TextDecorations = TextPropertyManager.DefaultTextDecorations;

            Paragraph paragraph = new Paragraph();
            paragraph.Inlines.Add(run);
            paragraph.LineHeight = BaseTextProperty.GetFontSizeFromPoint(width, height, BaseTextProperty.DefaultLineSpacePoint) + run.FontSize;
            paragraph.Foreground = run.Foreground;
            paragraph.Margin = new Thickness(0);

            FlowDocument document = new FlowDocument();
            document.Blocks.Add(paragraph);
            document.Foreground = run.Foreground;

            return document;
        }

        /// <summary>
        /// Sets resolution and type, builds the document, sizes the element, centers the text,
        /// serializes it, and resets the reveal range. A stopwatch starts with the text for
        /// long.MaxValue counting down in day/hour/minute/second form, so the area measured below
        /// is sized to that text.
        /// </summary>
        public void initialize(int width, int height, BaseTextProperty.TextType text_type)
        {
            property.resolutionWidth = width;
            property.resolutionHeight = height;
            property.textType = text_type;
            string text = MessageTable.get("TextEffectInputText");
            if (text_type == BaseTextProperty.TextType.Stopwatch)
            {
                text = BaseTextProperty.GetStopwatchTimeText(long.MaxValue, BaseTextProperty.StopwatchTextType.DayHourMinuteSecond, BaseTextProperty.StopwatchCountDirection.CountDown);
            }
            property.document = makeFlowDocument(property.resolutionWidth, property.resolutionHeight, text);

            // Static and stopwatch texts are sized to the measured text area; any other type takes
            // the full width and height. The measuring happens before the centering below is
            // applied.
            switch (property.textType)
            {
                case BaseTextProperty.TextType.Static:
                case BaseTextProperty.TextType.Stopwatch:
                    Rect r = getTextArea(width, height, property.resolutionWidth, property.resolutionHeight, property.isVertical);
                    property.width = (int)(r.Width);
                    property.height = (int)(r.Height);

                    break;
                default:
                    property.width = width;
                    property.height = height;
                    break;
            }
            // Only Paragraph blocks are centered; other block types are skipped.
            foreach (var row in property.document.Blocks)
            {
                Paragraph inline = row as Paragraph;
                if (inline == null)
                {
                    continue;
                }
                inline.TextAlignment = TextAlignment.Center;
            }

            Debug.Assert(property.document != null);

            property.serializeFlowDocument1();
            property.serializeFlowDocument2();

            // 初期化
            if (property.dropShadowType != BaseTextProperty.DropShadowType.None)
            {
                property.makeDropShadowBitmapEffect();
            }

            Width = property.width;
            Height = property.height;
            ParamDouble textDispAnim = findParam(CharCodeTextDispAnime) as ParamDouble;
            Debug.DebugAssert(textDispAnim != null);
            double text_length = FlowDocumentHelper.GetText(property.document).Length;
            double max_value = ((text_length - textDispAnim.MinValue) <= 0) ? (textDispAnim.MinValue + 1) : text_length;
            textDispAnim.resetLimitValue(textDispAnim.MinValue, max_value);
        }
        /// <summary>
        /// Callers may enqueue many times; checkRequestRendering reports true until
        /// dequeueRequestRendering clears the count.
        /// </summary>
        public void enqueueRequestRendering()
        {
            lock (lockObj)
            {
                ++requestRendering;
            }
        }
        public  bool checkRequestRendering()
        {
            lock (lockObj)
            {
                return (0 < requestRendering);
            }
        }
        public void dequeueRequestRendering()
        {
            lock (lockObj)
            {
                requestRendering = 0;
            }
        }

        /// <summary>
        /// Lays out the blocks inside width × height with the safe padding. The result is the
        /// furthest glyph right and bottom, each rounded, plus right and bottom padding and Margin.
        /// For example, right 300.4 with padding 10 gives 310, then Margin 7 gives 317. A null
        /// geometry set returns the input size unchanged.
        /// </summary>
        public Rect getTextArea(double width, double height, double resolution_w, double resolution_h, bool is_vertical)
        {
            lock (lockObj)
            {
                Rect r = new Rect(0, 0, width, height);
                var blocks = property.document.Blocks.ToList();
                Thickness safe_padding = BaseTextProperty.GetSafePadding(resolution_w, resolution_h);
                Thickness padding = safe_padding;
                var set = FlowDocumentHelper.GetFormattedTextGeometrySet(blocks, Engine.CultureInfo, width, height, padding, is_vertical);
                if (set != null)
                {
                    int maxw = 0, maxh = 0;
                    foreach (FlowDocumentHelper.DrawFormattedTextGeometryInfo info in set)
                    {
                        Geometry geometry = info.geometry;
                        maxw = Math.Max(maxw, (int)(geometry.Bounds.Right + 0.5));
                        maxh = Math.Max(maxh, (int)(geometry.Bounds.Bottom + 0.5));
                    }
                    if (0 < maxw)
                        r.Width = (int)(padding.Right + 0.5) + maxw;
                    if (0 < maxh)
                        r.Height = (int)(padding.Bottom + 0.5) + maxh;
                    Thickness margin = Margin;

                    // マージン分を足す
                    if (0 < r.Width)
                    {
                        int extra = (int)(margin.Right + 0.5);
                        r.Width += extra;
                    }
                    if (0 < r.Height)
                    {
                        int extra = (int)(margin.Bottom + 0.5);
                        r.Height += extra;
                    }
                }
                return (r);
            }
        }

        /// <summary>
        /// Requires a stopwatch text type; call it before makeStopwatchTimeFlowDocument, which
        /// reads the text it stores.
        /// </summary>
        protected void updateStopwatchTime(long renderTime)
        {
            Debug.Assert(property.textType == BaseTextProperty.TextType.Stopwatch);
            stopwatchTimeText = BaseTextProperty.GetStopwatchTimeText(getStopwatchTime(renderTime), property.stopwatchTextType, property.stopwatchCountDirection);
        }
        /// <summary>
        /// Takes the element as object and always returns null; any other argument does nothing. It
        /// expects exactly one block with one Run, replaces that run's text, re-serializes,
        /// rebuilds the shadow if one is set, and requests rendering.
        /// </summary>
        protected static object makeStopwatchTimeFlowDocument(object obj)
        {
            TextSourceElement self = obj as TextSourceElement;
            if (self == null)
            {// キャストできず
                return (null);
            }
            BaseTextProperty p = self.property;
            Debug.Assert(p.document.Blocks.Count == 1);
            var inlines = FlowDocumentHelper.GetTextElements<Run>(p.document.Blocks.FirstBlock).OfType<Run>();
            Debug.Assert(inlines.Count() == 1);
            inlines.First().Text = self.stopwatchTimeText;
            // シリアライズ
            p.serializeFlowDocument1();
            p.serializeFlowDocument2();
            // 初期化
            if (p.dropShadowType != BaseTextProperty.DropShadowType.None)
            {
                p.makeDropShadowBitmapEffect();
            }

            self.enqueueRequestRendering();

            return (null);
        }
        /// <summary>
        /// Elapsed time is (renderTime − StartTime − InPoint) × velocity / 100, with velocity
        /// evaluated at renderTime − StartTime. CountDown adds it to the start time and clamps to
        /// [start, end]: start 0, end 10 s, elapsed 4 s gives 4 s. CountUp subtracts it and clamps
        /// to [end, start]: start 60 s, end 0, elapsed 15 s gives 45 s. Any other direction returns
        /// 0.
        /// </summary>
        public long getStopwatchTime(long renderTime)
        {
            ParamDouble param = findParam(CharCodeStopwatchVelocity) as ParamDouble;
            Debug.Assert(param != null);
            double velocityPercent = param.GetValue(renderTime - StartTime) / StopwatchVelocityDefaultValue;
            long time = (long)((renderTime - StartTime - InPoint) * velocityPercent);
            long startTime = 0, endTime = 0;
            switch (property.stopwatchCountDirection)
            {
                case BaseTextProperty.StopwatchCountDirection.CountDown:
                    startTime = property.stopwatchStartTime;
                    endTime = startTime + time;
                    if (endTime < startTime)
                    {
                        endTime = startTime;
                    }
                    else
                    {
                        long et = property.stopwatchEndTime;
                        if (et < endTime)
                        {
                            endTime = et;
                        }
                    }
                    break;
                case BaseTextProperty.StopwatchCountDirection.CountUp:
                    startTime = property.stopwatchStartTime;
                    endTime = startTime - time;
                    if (startTime < endTime)
                    {
                        endTime = startTime;
                    }
                    else
                    {
                        long et = property.stopwatchEndTime;
                        if (endTime < et)
                        {
                            endTime = et;
                        }
                    }
                    break;
            }
            return (endTime);
        }

        /// <summary>
        /// Converts a timeline time into a time relative to this element's StartTime.
        /// </summary>
        public long GetSourceTime(long time)
        {
            return (time - StartTime);
        }
    }
}
