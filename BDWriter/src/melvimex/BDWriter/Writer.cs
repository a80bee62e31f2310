/*
 * Wraps a native media writer handle that the constructor creates and Dispose or the finalizer
 * releases. Titles are registered with add, buildMenu creates a top menu and chapter pages with
 * their buttons, setupLinks wires first play, title ends and button targets, and write burns the
 * disc. setupLinks depends on state left by the earlier calls: the title count, the saved menu
 * data and the menu ids. Every engine call goes through Module1.ThrowIfFailed with the writer as
 * error source. Engine progress and messages come back through callbacks and are raised as the
 * Progress and Message events.
 */
using System;
using System.Drawing;
using System.Collections.Generic;

namespace melvimex.BDWriter
{
    public sealed class Writer : IDisposable
    {
        /// <summary>
        /// Owned native handle; set to null once released, and releaseMediaWriter checks for that.
        /// </summary>
        unsafe cs_media_writer* m_writer;
        /// <summary>
        /// Counts successful add calls; setupLinks uses 0 to m_titleCount - 1 as title indices, and
        /// the index the engine returns is discarded.
        /// </summary>
        int m_titleCount;
        TopMenuData m_top;
        List<ChapterMenuData> m_chapters;
        int m_topMenu;
        /// <summary>
        /// Parallel to m_chapters: entry i is the menu id of chapter page i.
        /// </summary>
        List<int> m_chapterMenus;
        /// <summary>
        /// Reset at the start of write and pinned with fixed for each native call that reads it.
        /// </summary>
        ProgressState m_progressState;

        public unsafe Writer()
        {
            cs_media_writer* writer = null;
            // No error info is passed here because there is no writer yet to read it from.
            Module1.ThrowIfFailed(engine.createMediaWriter(&writer));
            m_writer = writer;
        }

        /// <summary>
        /// Lets ThrowIfFailed read error details from the writer handle.
        /// </summary>
        unsafe cs_object* ErrorInfo { get { return (cs_object*)m_writer; } }

        public bool add(string file)
        {
            return add(new[] { file });
        }

        public unsafe bool add(IEnumerable<string> streams)
        {
            int title;
            // The count grows only if addTitle did not throw.
            Module1.ThrowIfFailed(engine.addTitle(m_writer, new List<string>(streams).ToArray(), &title), ErrorInfo);
            m_titleCount++;
            return true;
        }

        unsafe int addMenu(string background)
        {
            int menu;
            Module1.ThrowIfFailed(engine.addMenu(m_writer, background, &menu), ErrorInfo);
            return menu;
        }

        unsafe void addButton(int menu, string name, Button button)
        {
            int index;
            // The returned index is dropped; setupLinks instead counts buttons in the order they
            // were added here.
            Module1.ThrowIfFailed(engine.addButton(m_writer, menu, name, button.Position, button.Overlay, &index), ErrorInfo);
        }

        /// <summary>
        /// Top menu buttons: play, chapter. Chapter menu buttons: one per chapter, then top, prev,
        /// next and, when given, first (setupLinks links them in this order).
        /// </summary>
        public void buildMenu(TopMenuData top, List<ChapterMenuData> chapters)
        {
            m_topMenu = addMenu(top.BackgroundMovie);
            addButton(m_topMenu, "play", top.PlayButton);
            addButton(m_topMenu, "chapter", top.ChapterButton);
            m_chapterMenus = new List<int>();
            foreach (var chapter in chapters)
            {
                int menu = addMenu(chapter.BackgroundMovie);
                // Buttons are named from 1: a page with 3 chapters gets indices 0 to 2, top 3,
                // prev 4, next 5 and first 6.
                for (int i = 0; i < chapter.ChapterButtons.Count; i++)
                    addButton(menu, "chapter " + (i + 1), chapter.ChapterButtons[i].button);
                addButton(menu, "top", chapter.TopButton);
                addButton(menu, "prev", chapter.PrevButton);
                addButton(menu, "next", chapter.NextButton);
                if (chapter.FirstButton.HasValue) addButton(menu, "first", chapter.FirstButton.Value);
                m_chapterMenus.Add(menu);
            }
            // Stored only after every menu and button was added, so a throw midway leaves m_top
            // unset and setupLinks links as if there were no menu.
            m_top = top;
            m_chapters = chapters;
        }

        unsafe void linkButton(int menu, int button, engine.LinkTarget target, int index)
        {
            Module1.ThrowIfFailed(engine.linkButton(m_writer, menu, button, target, index), ErrorInfo);
        }

        /// <summary>
        /// First play goes to the top menu, or to the first movie when the menu is skipped or there
        /// is none. A movie ends in itself (RepeatEach), in the next one, after the last in the first
        /// (RepeatAll) or the top menu (None). Prev and next wrap around the chapter pages; first
        /// goes to the first page.
        /// </summary>
        public unsafe void setupLinks()
        {
            // A menu exists only once buildMenu has finished.
            bool has_menu = m_top != null;
            if (has_menu && !SkipMenuOnFirstPlay) Module1.ThrowIfFailed(engine.linkFirstPlay(m_writer, engine.LinkTarget.Menu, m_topMenu), ErrorInfo);
            else Module1.ThrowIfFailed(engine.linkFirstPlay(m_writer, engine.LinkTarget.Title, 0), ErrorInfo);
            // With 3 titles and None: 0 goes to 1, 1 goes to 2, and 2 goes to the top menu; with
            // RepeatAll 2 goes to 0; with no menu the last title gets no end link.
            for (int title = 0; title < m_titleCount; title++)
            {
                bool last = title + 1 == m_titleCount;
                if (RepeatMode == RepeatMode.RepeatEach) Module1.ThrowIfFailed(engine.linkTitleEnd(m_writer, title, engine.LinkTarget.Title, title), ErrorInfo);
                else if (!last || RepeatMode == RepeatMode.RepeatAll) Module1.ThrowIfFailed(engine.linkTitleEnd(m_writer, title, engine.LinkTarget.Title, last ? 0 : title + 1), ErrorInfo);
                else if (has_menu) Module1.ThrowIfFailed(engine.linkTitleEnd(m_writer, title, engine.LinkTarget.Menu, m_topMenu), ErrorInfo);
            }
            if (!has_menu) return;
            linkButton(m_topMenu, 0, engine.LinkTarget.Title, 0);
            // Indices 0 and 1 are play and chapter, in buildMenu's order; chapter is linked only
            // when there is at least one page.
            if (m_chapterMenus.Count > 0) linkButton(m_topMenu, 1, engine.LinkTarget.Menu, m_chapterMenus[0]);
            for (int page = 0; page < m_chapters.Count; page++)
            {
                var chapter = m_chapters[page];
                int menu = m_chapterMenus[page], count = m_chapterMenus.Count;
                int button = 0;
                foreach (var chapter_button in chapter.ChapterButtons)
                    linkButton(menu, button++, engine.LinkTarget.Title, chapter_button.movieIndex);
                linkButton(menu, button++, engine.LinkTarget.Menu, m_topMenu);
                // Adding count before subtracting keeps the modulo non-negative: with 3 pages,
                // page 0's prev is 2 and page 2's next is 0; with one page both point to itself.
                linkButton(menu, button++, engine.LinkTarget.Menu, m_chapterMenus[(page + count - 1) % count]);
                linkButton(menu, button++, engine.LinkTarget.Menu, m_chapterMenus[(page + 1) % count]);
                // button is not incremented because first is always the last button on the page.
                if (chapter.FirstButton.HasValue) linkButton(menu, button, engine.LinkTarget.Menu, m_chapterMenus[0]);
            }
        }

        /// <summary>
        /// Writes the disc, turning the engine's progress per stage into one overall progress
        /// (Module1.ComputeOverallProgress) and 1 when the disc is written.
        /// </summary>
        public unsafe void write(DriveLock drive_lock)
        {
            // fixed is needed because the field lives inside a movable object.
            fixed (ProgressState* state = &m_progressState) Module1.InitializeProgressState(state);
            Module1.ThrowIfFailed(engine.write(m_writer, drive_lock.GetHandle(), VolumeLabel, Eject, onEngineProgress, onMessage), ErrorInfo);
            // Reached only if the engine call did not throw, so 1 is reported only for a written
            // disc.
            onProgress(1.0);
        }

        unsafe bool onEngineProgress(double stage_progress, uint stage, uint stage_count)
        {
            fixed (ProgressState* state = &m_progressState) onProgress(Module1.ComputeOverallProgress(state, stage_progress, stage, stage_count));
            // Returns false once IsCancelled returns true; with no callback set it always returns
            // true.
            return !(IsCancelled != null && IsCancelled());
        }

        void release()
        {
            releaseMediaWriter();
        }

        unsafe void releaseMediaWriter()
        {
            // The null check makes repeated release harmless, whether it comes from Dispose or the
            // finalizer.
            if (m_writer != null) engine.releaseMediaWriter(m_writer);
            m_writer = null;
        }

        public bool Eject { get; set; }
        public bool SkipMenuOnFirstPlay { get; set; }
        public RepeatMode RepeatMode { get; set; }
        public string VolumeLabel { get; set; }
        public Func<bool> IsCancelled { get; set; }

        public event Action<double> Progress;
        public event Action<string> Message;
        
        void raiseProgress(double value)
        {
            // Copying the delegate first keeps a handler that is removed between the check and the
            // call from causing a null call.
            var ev = Progress;
            if (ev != null) ev(value);
        }

        void raiseMessage(string value)
        {
            var ev = Message;
            if (ev != null) ev(value);
        }

        void onProgress(double progress) { raiseProgress(progress); }
        void onMessage(string message) { raiseMessage(message); }


        ~Writer()
        {
            Dispose(false);
        }

        /// <summary>
        /// Both branches end in releaseMediaWriter; the disposing path reaches it through release.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing) release();
            else
            {
                releaseMediaWriter();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // struct
        public struct Button
        {
            public System.Drawing.Point Position { get; set; }
            public string Overlay { get; set; }
        };

        public struct ChapterButton
        {
            public Button button { get; set; }
            /// <summary>
            /// Title index in the order of the add calls, used as the chapter button's target.
            /// </summary>
            public int movieIndex { get; set; }
        };

        public class TopMenuData
        {
            public string BackgroundMovie { get; set; }
            public Button PlayButton { get; set; }
            public Button ChapterButton { get; set; }
        };

        public class ChapterMenuData
        {
            public string BackgroundMovie { get; set; }
            public List<ChapterButton> ChapterButtons { get; set; }
            public Button TopButton { get; set; }
            public Button PrevButton { get; set; }
            public Button NextButton { get; set; }
            /// <summary>
            /// When null, the page has no first button and is not linked to one.
            /// </summary>
            public Button? FirstButton { get; set; }
        }
    }
}
