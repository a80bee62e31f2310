/*
 * Carries the descriptive metadata of one media file as a plain value type. It holds creator and
 * format version, path, duration and frame period, picture size and aspect, interlace, audio and
 * proxy flags. Frame rate, frame count and display width are computed on demand from the stored
 * period, duration and aspect values. save writes most stored fields as attributes of one
 * MediaInfo node. ToString builds a localized summary through MessageTable, and GetGCD is a static
 * greatest-common-divisor helper. Because it is a struct, assignment and deepCopy give independent
 * values.
 */
using System;
using System.Runtime.InteropServices;

namespace AudioPlayback
{
    public partial struct MediaInfo : IDeepCopyable
    {
        #region PROPERTY が参照する変数

        // ビデオエンコーダー
        private string _creator;

        //システムフォーマット(メジャーバージョン)
        private int _major;
        //システムフォーマット(マイナーバージョン)
        private int _minor;
        //システムフォーマット(ビルドバージョン)
        private int _build;

        // Filename of this movie
        private string _filePath;
        // Time-length of this video in units of nanoseconds
        private long _duration;
        // Duration of one-frame in units of nanoseconds
        private long _oneFrameTime;

        /* 映像属性 */
        private bool _hasVisual;

        // Display image width
        private int _videoWidth;
        // Display image height
        private int _videoHeight;

        // The width value of the aspect ratio. 
        private int _aspectRatioX;
        // The height value of the aspect ratio.
        private int _aspectRatioY;
        // Flag of whether this video stream is interlaced
        private bool _isInterlaced;

        // This video has it's audio stream ?
        private bool _hasAudio;

        // The video of the specified by path is proxy video?
        private bool _isProxy;

        // Original image width
        private int _orgImageWidth;
        // Original image height
        private int _orgImageHeight;

        /// <summary>
        /// Appended to the ToString summary when not null, but save does not write it.
        /// </summary>
        private string _description;

        #endregion

        #region プロパティ

        /// <summary>
        /// ビデオがエンコードされたソフトウエアの名前
        /// </summary>
        public string Creator 
        {
            get { return _creator; }
            set {_creator = value;}
        }

        /// <summary>
        /// システムフォーマット(メジャーバージョン)
        /// </summary>
        public int MajorVersion 
        { 
            get {return _major;}
            set {_major = value;}
        }

        /// <summary>
        /// システムフォーマット(マイナーバージョン)
        /// </summary>
        public int MinorVersion
        { 
            get {return _minor;}
            set {_minor = value;}
        }

        /// <summary>
        /// システムフォーマット(ビルドバージョン)
        /// </summary>
        public int BuildVersion
        { 
            get {return _build;}
            set {_build = value;}
        }

        /// <summary>
        /// ファイルパス
        /// </summary>
        public string FilePath 
        {
            get { return _filePath; }
            set {_filePath = value;}
        }

        /// <summary>
        /// Time-length of this movie
        /// 単位は(nsec)
        /// </summary>
        public long Duration
        {
            get { return _duration; }
            set {_duration = value;}
        }

        /// <summary>
        /// ビデオフレームレートの逆数
        /// 単位(nsec)
        /// </summary>
        public long OneFrameTime
        {
            // FrameRate and FrameCount are both derived from this period, and 0 makes both report
            // 0.
            get { return _oneFrameTime; }
            set {_oneFrameTime = value;}
        }

        /// <summary>
        /// 映像有無フラグ
        /// </summary>
        public bool HasVisual
        {
            [return: MarshalAs(UnmanagedType.U1)]get { return _hasVisual; }
            [param: MarshalAs(UnmanagedType.U1)]set {_hasVisual = value;}
        }

        /// <summary>
        /// 映像フレームのサイズを定義する幅(ピクセル)
        /// </summary>
        public int Width
        {
            get { return _videoWidth; }
            set {_videoWidth = value;}
        }

        /// <summary>
        /// 映像フレームのサイズを定義する高さ(ピクセル)
        /// </summary>
        public int Height
        {
            get { return _videoHeight; }
            set {_videoHeight = value;}
        }

        /// <summary>
        /// aspect ratio の横の値
        /// </summary>
        public int AspectRatioX
        {
            get { return _aspectRatioX; }
            set {_aspectRatioX = value;}
        }

        /// <summary>
        /// aspect ratio の縦の値
        /// </summary>
        public int AspectRatioY
        {
            get { return _aspectRatioY; }
            set {_aspectRatioY = value;}
        }

        /// <summary>
        /// インターレース有効無効フラグ
        /// </summary>
        public bool IsInterlaced
        {
            [return: MarshalAs(UnmanagedType.U1)]get { return _isInterlaced; }
            [param: MarshalAs(UnmanagedType.U1)]set {_isInterlaced = value;}
        }

        /// <summary>
        /// オーディオ(音声)有無フラグ
        /// </summary>
        public bool HasAudio
        {
            [return: MarshalAs(UnmanagedType.U1)]get { return _hasAudio; }
            [param: MarshalAs(UnmanagedType.U1)]set {_hasAudio = value;}
        }

        /// <summary>
        /// プロキシ ファイルの生成が行われているかどうか
        /// </summary>
        public bool IsProxy
        {
            [return: MarshalAs(UnmanagedType.U1)]get { return _isProxy; }
            [param: MarshalAs(UnmanagedType.U1)]set {_isProxy = value;}
        }

        /// <summary>
        /// The width of the original image if there is proxy file, otherwise the image width.
        /// </summary>
        public int OriginalWidth
        {
            // ToString shows OriginalWidth and OriginalHeight instead of Width and Height when
            // IsProxy is set.
            get { return _orgImageWidth; }
            set {_orgImageWidth = value;}
        }

        /// <summary>
        /// The height of the original image if there is proxy file, otherwise the image height.
        /// </summary>
        public int OriginalHeight
        {
            get { return _orgImageHeight; }
            set {_orgImageHeight = value;}
        }

        public string description
		{
			get { return _description; }
			set	{_description = value;}
		}

        /// <summary>
        /// ビデオフレームレートを返す
        /// </summary>
        public double FrameRate
        {
            get
            {
                long one_frame_time = _oneFrameTime;
                // A zero period yields 0 instead of a division by zero; a period of 33,366,667
                // gives about 29.97.
                if (one_frame_time != 0)
                    return (double)1000000000.0 / one_frame_time;
                return 0;
            }
        }

        /// <summary>
        /// ビデオフレームに含まれるフレーム数を返す。ビデオの長さから計算している
        /// </summary>
        public long FrameCount
        {
            get
            {
                long one_frame_time = _oneFrameTime;
                // Integer division drops a partial last frame, so 10,000,000,000 / 33,366,667
                // gives 299.
                if (one_frame_time != 0)
                    return (_duration/one_frame_time);
                return 0;
            }
        }

        /// <summary>
        /// DISPLAY横幅(ピクセル)
        /// </summary>
        public int DispWidth
        { 
            get 
            {
                // 縦横の画素サイズが与えられていない
                int aspect_h = AspectRatioY;
                // Without a positive aspect height, the stored pixel width is used as the display
                // width.
                if (aspect_h <= 0)
                    return Width;

                // Multiplies before dividing, so the integer division truncates only once: 16:9 at
                // height 1080 gives 16×1080/9 = 1920.
                return AspectRatioX * Height / aspect_h;
            }
        }

        /// <summary>
        /// DISPLAY縦幅(ピクセル)
        /// </summary>
        public int DispHeight
        { 
            // Display height is always the stored height, since only the width is adjusted for
            // aspect.
            get {return Height;}
        }

        /// <summary>
        /// 非スクエアピクセルかどうか。
        /// </summary>
        public bool IsNonSquarePixel 
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get {
                int w = Width;
                int h = AspectRatioY;
                // Repeats the DispWidth rule. A 1440×1080 picture with 16:9 gives 1920, which
                // differs from 1440, so it is non-square; 1920×1080 with 16:9 is square.
                int dsp_w = (h > 0) ? AspectRatioX * Height / h : w;
                return (w != dsp_w);
            }
        }

        /// <summary>
        /// video stream type
        /// </summary>
        public VideoStreamType videoStreamType 
        {
            // These two auto-properties are not saved, and ToString leaves out any type equal to
            // Unchecked.
            get;
            set;
        }

        /// <summary>
        /// audio stream type
        /// </summary>
        public AudioStreamType audioStreamType
        {
            get;
            set;
        }
        #endregion

        // every field is a value or an immutable string, so the copy shares nothing
        public object deepCopy()
        {
            // Returning this boxes a copy of the struct, so the caller's object is separate from
            // the value it came from.
            return this;
        }

        #region saving to project-file
        /// <summary>
        /// ProjectWriterにxml形式で情報を出力する。
        /// </summary>
		public void save(ProjectWriter writer)
		{
            // Bools are written through bool.ToString and appear as True or False. description and
            // the two stream types are not written.
            writer.beginNode("MediaInfo");
            writer.writeAttribute("Creator", _creator);
            writer.writeAttribute("Major", _major.ToString());
            writer.writeAttribute("Minor", _minor.ToString());
            writer.writeAttribute("Build", _build.ToString());
            writer.writeAttribute("FilePath", _filePath);
            writer.writeAttribute("Duration", _duration.ToString());
            writer.writeAttribute("OneFrameTime", _oneFrameTime.ToString());
            writer.writeAttribute("HasVisual", _hasVisual.ToString());
            writer.writeAttribute("Width", _videoWidth.ToString());
            writer.writeAttribute("Height", _videoHeight.ToString());
            writer.writeAttribute("AspectRatioX", _aspectRatioX.ToString());
            writer.writeAttribute("AspectRatioY", _aspectRatioY.ToString());
            writer.writeAttribute("IsInterlaced", _isInterlaced.ToString());
            writer.writeAttribute("HasAudio", _hasAudio.ToString());
            writer.writeAttribute("IsProxy", _isProxy.ToString());
            writer.writeAttribute("OriginalWidth", _orgImageWidth.ToString());
            writer.writeAttribute("OriginalHeight", _orgImageHeight.ToString());
            writer.endNode();
        }
        #endregion

        #region メディア情報の文字列化

        public override string ToString()
        {
            // With video the summary lists size, rate, aspect, duration, flags and extension;
            // without video it lists only duration, flags and extension.
            if (this._hasVisual) {
                string mt_str = "";
                // The suffix appears when either stream type is known and then shows both,
                // including one that is still Unchecked.
                if (videoStreamType!=VideoStreamType.Unchecked||audioStreamType!=AudioStreamType.Unchecked) {
                    AudioStreamType audioType = audioStreamType;
                    VideoStreamType videoType = videoStreamType;
                    mt_str = string.Format("({0} {1})", videoType.ToString(), audioType.ToString());
                }
                int img_w, img_h;
                // For a proxy the original picture size is shown rather than the proxy's own.
                if (IsProxy) {
                    img_w = this._orgImageWidth;
                    img_h = this._orgImageHeight;
                } else {
                    img_w = this._videoWidth;
                    img_h = this._videoHeight;
                }
                // The frame rate is printed with three decimals. A zero period prints 0.000, and
                // that same 0 rate is passed to TimeFormat for the duration.
                string media_info =
                     MessageTable.get("textWidth") + ":\t" + img_w + "\n" +
                     MessageTable.get("textHeight") + ":\t" + img_h + "\n" +
                     MessageTable.get("textFrameRate") + ":\t" +
                        String.Format("{0:f3}", ((this._oneFrameTime != 0) ? (double)1000000000.0 / this._oneFrameTime : 0)) + "\n" +
                     MessageTable.get("textAspectRatio") + ":\t" + this._aspectRatioX + ":" + this._aspectRatioY + "\n" +
                     MessageTable.get("textDuration") + ":\t" + TimeFormat.toFrameString(this._duration, ((this._oneFrameTime != 0) ? (double)1000000000.0 / this._oneFrameTime : 0), TimeFormat.DISPLAYDIGIT.FRAME, false) + "\n" +
                     MessageTable.get("textVisual") + ":\t" + ((this._hasVisual) ? MessageTable.get("textHas") : MessageTable.get("textNotHas")) + "\n" +
                     MessageTable.get("textAudio") + ":\t" + ((this._hasAudio) ? MessageTable.get("textHas") : MessageTable.get("textNotHas")) + "\n" +
                     MessageTable.get("textFileFormat") + ":\t" + System.IO.Path.GetExtension(_filePath) + " " + mt_str + "\n";
                // The interlace line is added only for interlaced video.
                if (_isInterlaced) 
                    media_info = media_info + MessageTable.get("textInterlace") + "\n";
                if (_description!=null)
                {
                    string temp = _description;
                    media_info = media_info + temp + "\n";
                }
                return media_info;
            }
            // This is the audio-only path, where _hasVisual is false, so the visual row always
            // shows the not-has text.
            string mt_temp = "";
            AudioStreamType val1 = audioStreamType;
            // Only the audio stream type is appended, and only when it is not Unchecked.
            if (val1 != AudioStreamType.Unchecked) {
                AudioStreamType mt_temp2 = val1;
                mt_temp = mt_temp2.ToString();
            }
            string media_info2 = MessageTable.get("textDuration") + ":\t" + TimeFormat.toFrameString(
                this._duration, (this._oneFrameTime != 0) ? 1000000000.0 / this._oneFrameTime : 0, TimeFormat.DISPLAYDIGIT.FRAME, false) + "\n" +
             MessageTable.get("textVisual") + ":\t" + ((this._hasVisual) ? MessageTable.get("textHas") : MessageTable.get("textNotHas")) + "\n" +
             MessageTable.get("textAudio") + ":\t" + ((this._hasAudio) ? MessageTable.get("textHas") : MessageTable.get("textNotHas")) + "\n" +
             MessageTable.get("textFileFormat") + ":\t" + System.IO.Path.GetExtension(_filePath) + " " + mt_temp + "\n";
            if (_description!=null)
            {
                string temp = _description;
                media_info2 = media_info2 + temp + "\n";
            }
            return media_info2;
        }
        #endregion

        #region get a common divisor
        /**
* 最大公約数を取る
*/
        public static int GetGCD(int m, int n)
        {
            // A zero or negative input returns 0 rather than a divisor, so callers must treat 0 as
            // no result.
            if (m <= 0 || n <= 0) {
                return 0;
            }
            // Uses the subtraction form of Euclid's algorithm: the smaller value is kept in m and
            // subtracted from n until the two match. For 1920 and 1080 the pairs run (1080,840),
            // (840,240), (240,600), (240,360), (240,120) and (120,120), giving 120.
            while (m != n) {
                int tmp;     // テンポラリの場所

                if (n < m) {
                    tmp = m;        // mとnの値を入れ替えている
                    m = n;
                    n = tmp;
                }
                n = n - m;
            }
            return m;
        }
        #endregion
    }
}
