/*
 * Adapts the writer to the DiscCreator library interfaces. LibraryProxy lists drives and creates
 * creators. DriveProxy turns device exceptions into DriveLockException codes when a lock is taken,
 * and DriveLockProxy owns the resulting DriveLock. CreatorProxy turns a menu template into a
 * MenuDataProxy and scales overlays to the video frame along the way. It then forwards buildMenu,
 * setupLinks and write to its Writer, and each of these first asserts that the writer exists.
 * AuthorScriptException is wrapped in ProxyException throughout.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Collections.Generic;
using melvimex.DiscCreator;
using melvimex.DVDWriter;


namespace melvimex.DVDWriter
{
    [Library]
    public sealed class LibraryProxy : ILibrary
    {
        public void initialize(string lang_code)
        {
            Engine.initialize(lang_code);
        }

        public void uninitialize()
        {
            Engine.uninitialize();
        }


        //################
        public IEnumerable<IDrive> Drives
        {get{
            // Builds a new list on each get, with every native Drive wrapped in a DriveProxy.
            var o = new List<IDrive>();
            foreach(var d in DVDWriter.Drives.get()){
                o.Add(new DriveProxy(d));
            }

            return o;
        }}

        public ICreator createCreator()
        {
            return new CreatorProxy();
        }
    }

    public sealed class DriveProxy : IDrive
    {
        readonly Drive drive;

        internal DriveProxy(Drive drive)
        {
            this.drive = drive;
        }

        public IDriveLock Lock
        {get{
            // The specific media errors are caught before the base DeviceError, so each keeps its
            // own code. Any other DeviceError becomes Unknown, and exceptions of other types pass
            // through unchanged.
            try{
                return new DriveLockProxy(this.drive);
            }catch(MediaWriteProtected e){
                throw new DriveLockException(DriveLockException.Code.WriteProtected, e);
            }catch(MediaIncompatible e){
                throw new DriveLockException(DriveLockException.Code.MediaIncompatible, e);
            }catch(MediaNotPresent e){
                throw new DriveLockException(DriveLockException.Code.MediaNotPresent, e);
            }catch(DeviceError e){
                throw new DriveLockException(DriveLockException.Code.Unknown, e);
            }
        }}

        public ulong? MediaCapacity
        {get{
            return this.drive.MediaCapacity;
        }}

        public sealed override string ToString()
        {
            return this.drive.ToString();
        }
    }

    public sealed class DriveLockProxy : IDriveLock
    {
        /// <summary>
        /// The owned lock. Dispose reaches it in a finally block, so it is disposed even if
        /// closeLock throws.
        /// </summary>
        readonly DriveLock x;

        internal DriveLockProxy(Drive drive)
        {
            this.x = new DriveLock(drive);
        }

        void closeLock()
        {
        }

        /// <summary>
        /// Lets CreatorProxy.write hand the underlying DriveLock to Writer.write.
        /// </summary>
        internal DriveLock Lock { get { return this.x; } }

        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.closeLock();
                }
                finally
                {
                    this.x.Dispose();
                }
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public sealed class CreatorProxy : ICreator, IDVDCreator
    {
        string volumeLabel;
        bool eject;
        bool skipMenu;
        melvimex.DiscCreator.RepeatMode repeat;

        Action<string> onMessage;
        Action<double> onProgress;
        Func<bool> isCanceled;

        //################
        public string VolumeLabel{
            get{ return this.volumeLabel; }
            set{ this.volumeLabel = value; }
        }

        public bool Eject{
            get{ return this.eject; }
            set{ this.eject = value; }
        }

        public bool SkipMenuOnFirstPlay{
            get{ return this.skipMenu; }
            set{ this.skipMenu = value; }
        }

        //################
        bool is_ntsc;

        public Action<string> OnMessage
        {
            get { return this.onMessage; }
            set { this.onMessage = value; }
        }

        public Action<double> OnProgress
        {
            get { return this.onProgress; }
            set { this.onProgress = value; }
        }

        public Func<bool> IsCancelled
        {
            get { return this.isCanceled; }
            set { this.isCanceled = value; }
        }

        /// <summary>
        /// Sets the overlay height in resizeOverlay: 480 lines when true (NTSC), 576 when false
        /// (PAL).
        /// </summary>
        public bool IsNtsc
        {
            get { return this.is_ntsc; }
            set { is_ntsc = value; }
        }

        public melvimex.DiscCreator.RepeatMode RepeatMode
        {
            get { return this.repeat; }
            set { this.repeat = value; }
        }

        /// <summary>
        /// The single writer owned by this creator. closeCreator disposes it and sets it to null.
        /// </summary>
        Writer writer = null;


        /// <summary>
        /// Creates the writer on the first movie, with the options and callbacks set by then.
        /// Cancellation is asked of IsCancelled each time, so it may be set later.
        /// </summary>
        void createWriterIfNot()
        {
            if(writer != null){
                return;
            }
            var x = new Writer(this.IsNtsc? VideoType.NTSC: VideoType.PAL, () => IsCancelled != null && IsCancelled());
            x.VolumeLabel = this.VolumeLabel;
            x.Eject = this.Eject;
            x.SkipMenuOnFirstPlay = this.SkipMenuOnFirstPlay;
            x.RepeatMode = (RepeatMode)this.repeat;
            x.Message += this.notifyMessage;
            x.Progress += this.notifyProgress;
            writer = x;
        }

        //----------------
        void closeCreator()
        {
            var x = writer;
            if(x != null){
                x.Dispose();
            }
            writer = null;
        }

        /// <summary>
        /// Callbacks are optional. When none is set, the notice is dropped.
        /// </summary>
        void notifyMessage(string msg)
        {
            if(OnMessage != null){
                OnMessage(msg);
            }
        }

        void notifyProgress(double value)
        {
            if(OnProgress != null){
                OnProgress(value);
            }
        }

        //################
        // overlay is used in both chapter menu and top menu
        readonly TempFileManager tempFiles = new TempFileManager();

        /// <summary>
        /// Scales the image to 720 wide and 480 or 576 high, saves it to a registered temp file and
        /// points ImageFile at that file. A null overlay is left as it is. For example, a 1280x720
        /// image with IsNtsc true is stretched to 720x480, and the aspect ratio is not kept.
        /// </summary>
        void resizeOverlay(Writer.Overlay overlay)
        {
            if(overlay == null){
                return;
            }

            var resized_overlay = tempFiles.register_("scaled_overlay.png");

            using(var o = new Bitmap(overlay.ImageFile))
            using(var x = new Bitmap(o, 720, this.IsNtsc? 480: 576)){
                x.Save(resized_overlay);
                // ImageFile changes only after the save succeeds, so a failed save leaves the
                // original path in place.
                overlay.ImageFile = resized_overlay;
            }
        }

        public IMenuData createMenuData(MenuTemplate menu_template, string top_bg_movie, IEnumerable<ChapterBgInfo> chapter_bg_movies)
        {
            try{
                var menu = new MenuDataProxy();

                // top
                menu.Top = new Writer.TopMenuData();
                menu.Top.BackgroundMovie = top_bg_movie;
                // The top overlay is converted, then scaled in place.
                menu.Top.Overlay = Module1.ConvertOverlay(menu_template.Top.Overlay);
                menu.Top.PlayButton = Module1.ConvertButton(menu_template.Top.Play);
                menu.Top.ChapterButton = Module1.ConvertButton(menu_template.Top.Chapter);
                this.resizeOverlay(menu.Top.Overlay);
                
                // chapter
                var chapterOverlay = Module1.ConvertOverlay(menu_template.Chapter.Overlay);
                this.resizeOverlay(chapterOverlay);

                menu.Chapters = new List<Writer.ChapterMenuData>();

                // Builds one chapter page for each background movie.
                foreach(var unit_bg in chapter_bg_movies){
                    var chapter = new Writer.ChapterMenuData();
                    chapter.BackgroundMovie = unit_bg.file;
                    chapter.Overlay = chapterOverlay;

                    chapter.ChapterButtons = new List<Writer.ChapterButton>();
                    // i walks linkedMovieIndex alongside the template's buttons, and template
                    // buttons beyond the number of linked movies are skipped. For example, five
                    // template buttons and a linkedMovieIndex of length 3 give three buttons,
                    // which use entries 0, 1 and 2.
                    var i = 0;
                    foreach(var chapter_button in menu_template.Chapter.Chapters){
                        if(i < unit_bg.linkedMovieIndex.Length){
                            var index = unit_bg.linkedMovieIndex[i];
                            ++ i;

                            var button = Module1.ConvertChapterButton(chapter_button, index);


                            chapter.ChapterButtons.Add(button);
                        }
                    }

                    var top_button = Module1.ConvertButton(menu_template.Chapter.Top);
                    chapter.TopButton = top_button;

                    var prev_button = Module1.ConvertButton(menu_template.Chapter.Prev);
                    chapter.PrevButton = prev_button;

                    var next_button = Module1.ConvertButton(menu_template.Chapter.Next);
                    chapter.NextButton = next_button;

                    // First is optional. Without it, FirstButton stays null.
                    if(menu_template.Chapter.First != null){
                        var buttonl = Module1.ConvertButton(menu_template.Chapter.First);
                        chapter.FirstButton = buttonl;
                    }

                    menu.Chapters.Add(chapter);
                }

                return menu;
            }catch(AuthorScriptException e){
                throw new ProxyException(e);
            }
        }

        public bool addMovie(string movie_file)
        {
            return this.addMovie(new[]{ movie_file });
        }

        public bool addMovie(IEnumerable<string> streams)
        {
            var r = false;
            try{
                this.createWriterIfNot();
                r = writer.add(streams);
            }catch(AuthorScriptException e){
                throw new ProxyException(e);
            }
            return r;
        }

        public void buildMenu(IMenuData data)
        {
            Debug.DebugAssert(null != writer);

            try{
                // The cast needs the MenuDataProxy that createMenuData returns. Any other
                // IMenuData throws InvalidCastException.
                var menu = (MenuDataProxy)data;
                writer.buildMenu(menu.Top, menu.Chapters);
            }catch(AuthorScriptException e){
                throw new ProxyException(e);
            }
        }

        public void setupLinks()
        {
            Debug.DebugAssert(null != writer);

            try{
                writer.setupLinks();
            }catch(AuthorScriptException e){
                throw new ProxyException(e);
            }
        }

        public void write(IDriveLock drive_lock)
        {
            Debug.DebugAssert(null != writer);

            try{
                // The lock must be a DriveLockProxy, such as one obtained from DriveProxy.Lock.
                // Otherwise the cast throws.
                writer.write(((DriveLockProxy)drive_lock).Lock);
            }catch(AuthorScriptException e){
                throw new ProxyException(e);
            }
        }

        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The finally block disposes the temp files even if closing the writer throws.
                try
                {
                    this.closeCreator();
                }
                finally
                {
                    tempFiles.Dispose();
                }
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public sealed class MenuDataProxy : IMenuData
    {
        public Writer.TopMenuData Top { get; set; }

        public List<Writer.ChapterMenuData> Chapters { get; set; }
    }

    public sealed class ProxyException : LibraryError
    {
        /// <summary>
        /// Keeps the message, the inner exception and the cancellation flag, so callers of the
        /// library interface can still tell a cancel from a failure.
        /// </summary>
        internal ProxyException(AuthorScriptException e):
            base(e.Message, e)
        {
            this.IsCancelled = e.IsCancelled;
        }
    }
}
