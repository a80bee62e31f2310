/*
 * Adapts the BDWriter engine classes to the DiscCreator library interfaces. LibraryProxy starts
 * and stops the engine and lists drives as DriveProxy. DriveProxy opens a DriveLockProxy and turns
 * the lock's media errors into DriveLockException codes. CreatorProxy collects settings, creates
 * the Writer on the first addMovie, and forwards menu, link and write calls to it, wrapping
 * AuthorScriptException in ProxyException. addMovie must therefore come first, because buildMenu,
 * setupLinks and write only assert in debug builds that the writer exists.
 */
using System;
using System.Collections.Generic;
using melvimex.DiscCreator;
using Writer = melvimex.BDWriter.Writer;

namespace melvimex.BDWriter
{
    [Library]
    public sealed class LibraryProxy : ILibrary
    {
        public void initialize(string lang_code)
        {
            // A nonzero engine result throws AuthorScriptException through Module1.ThrowIfFailed,
            // and it is not wrapped here.
            Engine.initialize(lang_code);
        }

        public void uninitialize()
        {
            Engine.uninitialize();
        }

        public IEnumerable<IDrive> Drives
        {
            get
            {
                // Queries the engine again on every get and wraps each Drive in a new DriveProxy.
                // An engine failure escapes as an unwrapped AuthorScriptException.
                var drives = new List<IDrive>();
                foreach (Drive drv in BDWriter.Drives.get())
                {
                    drives.Add(new DriveProxy(drv));
                }
                return drives;
            }
        }

        public ICreator createCreator()
        {
            ICreator obj = new CreatorProxy();
            return obj;
        }
    }

    public sealed class DriveProxy : IDrive
    {
        readonly Drive m_drive;
        internal DriveProxy(Drive drv) { m_drive = drv; }

        public IDriveLock Lock
        {
            get
            {
                // Each get opens a new lock, which the caller owns and must dispose. The three
                // media errors map to their own codes and DeviceError maps to Unknown. Any other
                // exception passes through.
                try
                {
                    return new DriveLockProxy(m_drive);
                }
                catch (MediaWriteProtected exc)
                {
                    throw new DriveLockException(DriveLockException.Code.WriteProtected, exc);
                }
                catch (MediaIncompatible exc)
                {
                    throw new DriveLockException(DriveLockException.Code.MediaIncompatible, exc);
                }
                catch (MediaNotPresent exc)
                {
                    throw new DriveLockException(DriveLockException.Code.MediaNotPresent, exc);
                }
                catch (DeviceError exc)
                {
                    throw new DriveLockException(DriveLockException.Code.Unknown, exc);
                }
            }
        }

        public ulong? MediaCapacity { get { return m_drive.MediaCapacity; } }

        public override string ToString()
        {
            return m_drive.ToString();
        }
    }

    public sealed class DriveLockProxy : IDriveLock
    {
        readonly DriveLock m_lock;

        internal DriveLockProxy(Drive drv) { m_lock = new DriveLock(drv); }

        void releaseHandle()
        {
        }

        internal DriveLock Lock { get { return m_lock; } }

        /// <summary>
        /// The finally releases the drive lock even if releaseHandle throws. Nothing is done when
        /// disposing is false.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    releaseHandle();
                }
                finally
                {
                    m_lock.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public sealed partial class CreatorProxy : ICreator
    {
        /// <summary>
        /// VolumeLabel, Eject, SkipMenuOnFirstPlay and RepeatMode are copied into the Writer only
        /// when it is created, so changes made after the first addMovie do not reach it.
        /// </summary>
        string m_volumeLabel;
        bool m_eject;
        bool m_skipMenu;
        melvimex.DiscCreator.RepeatMode m_repeatMode;
        Action<string> m_onMessage;
        Action<double> m_onProgress;
        Func<bool> m_isCancelled;
        bool m_isNtsc;
        Writer m_writer;

        internal CreatorProxy() { }

        /// <summary>
        /// Nulling the field lets a later addMovie build a fresh Writer and makes a second Dispose
        /// do nothing.
        /// </summary>
        void releaseWriter()
        {
            if (m_writer != null) m_writer.Dispose();
            m_writer = null;
        }

        /// <summary>
        /// The cancel, progress and message hooks point back at this proxy. Callbacks set after
        /// creation therefore still take effect, unlike the copied settings.
        /// </summary>
        void createWriterIfNot()
        {
            if (m_writer != null) return;
            m_writer = new Writer();
            m_writer.VolumeLabel = m_volumeLabel;
            m_writer.Eject = m_eject;
            m_writer.SkipMenuOnFirstPlay = m_skipMenu;
            // Converts between the two RepeatMode enums by underlying value, so their members must
            // keep matching numbers.
            m_writer.RepeatMode = (RepeatMode)m_repeatMode;
            m_writer.IsCancelled = isWriterCancelled;
            m_writer.Progress += onWriterProgress;
            m_writer.Message += onWriterMessage;
        }

        bool isWriterCancelled()
        {
            // With no callback set, the writer is never told to cancel.
            return IsCancelled != null && IsCancelled();
        }

        /// <summary>
        /// Does not use the writer, so it can run before addMovie. Each chapter background gets one
        /// button per template chapter slot, paired by position with linkedMovieIndex, and the
        /// shorter of the two sets the count. For example, 6 slots and 4 linked indices give 4
        /// buttons.
        /// </summary>
        public IMenuData createMenuData(MenuTemplate menu_template, string top_bg_movie, IEnumerable<ChapterBgInfo> chapter_bg_movies)
        {
            try
            {
                var menu_data = new MenuDataProxy();
                menu_data.Top = new Writer.TopMenuData();
                menu_data.Top.BackgroundMovie = top_bg_movie;
                menu_data.Top.PlayButton = Common.convert(menu_template.Top.Play);
                menu_data.Top.ChapterButton = Common.convert(menu_template.Top.Chapter);
                menu_data.Chapters = new List<Writer.ChapterMenuData>();
                foreach (var bg_info in chapter_bg_movies)
                {
                    var chapter_menu = new Writer.ChapterMenuData();
                    chapter_menu.BackgroundMovie = bg_info.file;
                    chapter_menu.ChapterButtons = new List<Writer.ChapterButton>();
                    int i = 0;
                    foreach (var tcb in menu_template.Chapter.Chapters)
                    {
                        if (i >= bg_info.linkedMovieIndex.Length) break;
                        int movie_index = bg_info.linkedMovieIndex[i];
                        i++;
                        var button = Common.convert(tcb, movie_index);
                        chapter_menu.ChapterButtons.Add(button);
                    }
                    chapter_menu.TopButton = Common.convert(menu_template.Chapter.Top);
                    chapter_menu.PrevButton = Common.convert(menu_template.Chapter.Prev);
                    chapter_menu.NextButton = Common.convert(menu_template.Chapter.Next);
                    // First is optional in the template and stays unset when absent.
                    if (menu_template.Chapter.First != null) chapter_menu.FirstButton = Common.convert(menu_template.Chapter.First);
                    menu_data.Chapters.Add(chapter_menu);
                }
                return menu_data;
            }
            catch (AuthorScriptException exc)
            {
                throw new ProxyException(exc);
            }
        }

        public bool addMovie(IEnumerable<string> streams)
        {
            try
            {
                // The first addMovie creates the writer from the settings held at that moment.
                createWriterIfNot();
                return m_writer.add(streams);
            }
            catch (AuthorScriptException exc)
            {
                throw new ProxyException(exc);
            }
        }

        public bool addMovie(string movie_file)
        {
            try
            {
                createWriterIfNot();
                return m_writer.add(movie_file);
            }
            catch (AuthorScriptException exc)
            {
                throw new ProxyException(exc);
            }
        }

        public void buildMenu(IMenuData data)
        {
            Debug.DebugAssert(null != m_writer);
            try
            {
                // Only a MenuDataProxy from createMenuData is accepted; another IMenuData
                // implementation fails this cast.
                var menu_data = (MenuDataProxy)data;
                m_writer.buildMenu(menu_data.Top, menu_data.Chapters);
            }
            catch (AuthorScriptException exc)
            {
                throw new ProxyException(exc);
            }
        }

        public void setupLinks()
        {
            Debug.DebugAssert(null != m_writer);
            try
            {
                m_writer.setupLinks();
            }
            catch (AuthorScriptException exc)
            {
                throw new ProxyException(exc);
            }
        }

        public void write(IDriveLock drive_lock)
        {
            Debug.DebugAssert(null != m_writer);
            try
            {
                // drive_lock must be the DriveLockProxy returned by DriveProxy.Lock, because the
                // writer takes its inner DriveLock.
                m_writer.write(((DriveLockProxy)drive_lock).Lock);
            }
            catch (AuthorScriptException exc)
            {
                throw new ProxyException(exc);
            }
        }

        public string VolumeLabel { get { return m_volumeLabel; } set { m_volumeLabel = value; } }
        public bool Eject { get { return m_eject; } set { m_eject = value; } }
        public bool SkipMenuOnFirstPlay { get { return m_skipMenu; } set { m_skipMenu = value; } }
        public Action<string> OnMessage { get { return m_onMessage; } set { m_onMessage = value; } }
        public Action<double> OnProgress { get { return m_onProgress; } set { m_onProgress = value; } }
        public Func<bool> IsCancelled { get { return m_isCancelled; } set { m_isCancelled = value; } }
        public bool IsNtsc { get { return m_isNtsc; } set { m_isNtsc = value; } }

        /// <summary>
        /// Reads OnMessage on each call, so the callback can be replaced or cleared while writing.
        /// </summary>
        void onWriterMessage(string message)
        {
            if (OnMessage != null) OnMessage(message);
        }

        void onWriterProgress(double progress)
        {
            if (OnProgress != null) OnProgress(progress);
        }

        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposes only the writer; any drive lock stays the caller's to dispose.
                releaseWriter();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public sealed class MenuDataProxy : IMenuData
    {
        Writer.TopMenuData m_top;
        List<Writer.ChapterMenuData> m_chapters;

        public Writer.TopMenuData Top { get { return m_top; } set { m_top = value; } }
        public List<Writer.ChapterMenuData> Chapters { get { return m_chapters; } set { m_chapters = value; } }
    }

    public sealed class ProxyException : LibraryError
    {
        /// <summary>
        /// Keeps the engine message and its cancel flag, so callers can tell a cancel from a
        /// failure.
        /// </summary>
        internal ProxyException(AuthorScriptException exc) : base(exc.Message, exc) { IsCancelled = exc.IsCancelled; }
    }
}
