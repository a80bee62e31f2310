/*
 * Holds the native writer session and the data shapes that describe the menus it builds. Writer
 * owns a native handle, which closeWriter_ releases at most once. Its options configure the write.
 * Its Progress and Message events are raised through protected methods, which the private *_sender
 * forwarders call. The nested Button, Overlay and menu data types carry the title page and the
 * chapter pages that CreatorProxy fills in and passes to the writer.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Globalization;
using System.IO;


namespace melvimex.DVDWriter
{
    public static class Engine
    {
        /// <summary>
        /// Starts the native engine and sets the language of its messages.
        /// </summary>
        public static void initialize(string lang_code)
        {
            Module1.ThrowIfFailed(Module1.NativeStartup());
            Module1.ThrowIfFailed(Module1.SetNativeOption((uint)new CultureInfo(lang_code).LCID));
        }

        /// <summary>
        /// Shuts down the native engine through as_.uninitialize. LibraryProxy.uninitialize reaches
        /// it this way.
        /// </summary>
        public static void uninitialize()
        {
            as_.uninitialize();
        }
    }

    /// <summary>
    /// The engine's own calls: its shutdown and the text of its errors.
    /// </summary>
    public static unsafe class as_
    {
        public static void uninitialize()
        {
            Module1.NativeTerminate();
        }

        /// <summary>
        /// The code with the engine's text for its last error.
        /// </summary>
        public static string format_error(int error)
        {
            sbyte* text = stackalloc sbyte[512];
            text[0] = 0;
            Module1.GetNativeText(512u, text);
            return string.Format("AuthorScript error {0}: {1}", error, new string(text));
        }

        public static string format_error(int error, HpHandle* project)
        {
            return format_error(error);
        }

        /// <summary>
        /// As format_error(error), naming the drive.
        /// </summary>
        public static string format_error(int error, DeviceContext* device)
        {
            PwHandle name;
            if (0 != Module1.GetDeviceName(device, &name))
            {
                return format_error(error);
            }
            var x = string.Format("{0} ({1})", format_error(error), new string(name.text));
            Module1.FreeNativeString(&name);
            return x;
        }
    }

    public sealed class Writer : IDisposable
    {
        /// <summary>
        /// Creates the engine project for the video standard; the engine reports its progress and
        /// messages to the Progress and Message events and asks isCancelled whether to stop.
        /// </summary>
        public unsafe Writer(VideoType videoType, Func<bool> isCancelled)
        {
            QeHandle* h = (QeHandle*)Module1.NativeAlloc((uint)sizeof(QeHandle));
            *h = default(QeHandle);
            this.m_writer = h;
            try
            {
                Module1.SetRmCallback(Module1.AllocRmHandle(&h->message), this.raise_Message_sender);
                Module1.SetRnCallback(Module1.AllocRnHandle(&h->progress), this.raise_Progress_sender);
                Module1.SetRoPredicate(Module1.AllocRoHandle(&h->cancelled), isCancelled);
                Module1.ResetRdState(&h->smoothing);
                HpHandle.Callbacks callbacks;
                callbacks.context = h;
                callbacks.progress = (delegate*<void*, uint, uint, double, int>)&onEngineProgress;
                callbacks.message = (delegate*<void*, char*, void>)&onEngineMessage;
                UnicodeHandle work;
                Module1.AllocUnicodeString(&work, Path.GetTempPath());
                try
                {
                    Module1.ThrowIfFailed(Module1.CreateHp((PwHandle*)&work, (HpHandle.VideoStandard)videoType, callbacks, &h->project));
                }
                finally
                {
                    Module1.FreeUnicodeString(&work);
                }
                Module1.ThrowIfFailedWithHp(Module1.GetHpRf(&h->project, &h->menus), &h->project);
                Module1.InitReHandle(&h->titles, &h->menus);
            }
            catch
            {
                this.closeWriter_();
                throw;
            }
        }

        /// <summary>
        /// The engine's progress: smoothed over its steps and raised; a nonzero answer cancels.
        /// </summary>
        static unsafe int onEngineProgress(void* context, uint step, uint stepCount, double progress)
        {
            QeHandle* h = (QeHandle*)context;
            Module1.GetRnCallback(&h->progress)(Module1.ComputeSmoothedValue(&h->smoothing, progress, step, stepCount));
            Func<bool> cancelled = Module1.GetRoPredicate(&h->cancelled);
            return (cancelled != null && cancelled()) ? 1 : 0;
        }

        static unsafe void onEngineMessage(void* context, char* text)
        {
            Module1.GetRmCallback(&((QeHandle*)context)->message)(new string(text));
        }

        public bool add(string movie)
        {
            return this.add(new[] { movie });
        }

        /// <summary>
        /// Imports the streams of one movie as the next title and records its title number under
        /// the movie's index. Returns false, adding nothing, when the engine refuses a stream.
        /// </summary>
        public unsafe bool add(IEnumerable<string> streams)
        {
            QeHandle* h = this.m_writer;
            var files = new List<string>(streams);
            foreach (var x in files)
            {
                if (0 != this.withText(x, p => Module1.ValidatePath(p)))
                {
                    return false;
                }
            }
            TtHandle* titleSet = stackalloc TtHandle[1];
            *titleSet = default(TtHandle);
            foreach (var x in files)
            {
                Module1.ThrowIfFailedWithHp(this.withText(x, p => Module1.GetHpTt(&h->project, p, titleSet)), &h->project);
            }
            TiHandle title;
            Module1.ThrowIfFailedWithHp(Module1.GetTtItem(titleSet, 0u, &title), &h->project);
            Module1.InsertQfPair((QfTree*)&h->titles.map, h->titles.count, title.number);
            h->titles.count++;
            return true;
        }

        /// <summary>
        /// Creates the top menu and the chapter pages and keeps their buttons until setupLinks.
        /// Play starts the first movie; Chapter opens the first page; on a page, Prev and Next go
        /// one page back and on (staying at either end), First to the first page, Top to the top
        /// menu and each chapter button to its movie.
        /// </summary>
        public unsafe void buildMenu(TopMenuData top, List<ChapterMenuData> chapters)
        {
            QeHandle* h = this.m_writer;
            h->topMenu = this.createMenu(ToHandle.ToTp.TopMenu, top.BackgroundMovie, top.Overlay);
            var pages = new int[chapters.Count];
            for (int i = 0; i < pages.Length; i++)
            {
                pages[i] = this.createMenu(ToHandle.ToTp.ChapterMenu, chapters[i].BackgroundMovie, chapters[i].Overlay);
            }
            var records = new List<RrItem>();
            records.Add(record(h->topMenu, top.PlayButton, top.Overlay, movieLink(0)));
            records.Add(record(h->topMenu, top.ChapterButton, top.Overlay, menuLink(pages.Length > 0 ? pages[0] : h->topMenu)));
            for (int i = 0; i < pages.Length; i++)
            {
                var page = chapters[i];
                foreach (var button in page.ChapterButtons)
                {
                    records.Add(record(pages[i], button.button, page.Overlay, movieLink(button.movieIndex)));
                }
                records.Add(record(pages[i], page.TopButton, page.Overlay, menuLink(h->topMenu)));
                records.Add(record(pages[i], page.PrevButton, page.Overlay, menuLink(pages[Math.Max(i - 1, 0)])));
                records.Add(record(pages[i], page.NextButton, page.Overlay, menuLink(pages[Math.Min(i + 1, pages.Length - 1)])));
                if (page.FirstButton.HasValue)
                {
                    records.Add(record(pages[i], page.FirstButton.Value, page.Overlay, menuLink(pages[0])));
                }
            }
            RrItem blank = default(RrItem);
            Module1.ClearRq(&h->buttons);
            if (Module1.ResizeRq(&h->buttons, (uint)records.Count))
            {
                h->buttons.last = (nint)Module1.MoveRr(&h->buttons, (RrItem*)h->buttons.first, (uint)records.Count, &blank);
            }
            for (int i = 0; i < records.Count; i++)
            {
                *Module1.GetRrAt(&h->buttons, (uint)i) = records[i];
            }
        }

        /// <summary>
        /// Hands the buttons to the engine with their movies resolved to titles, sets where each
        /// title goes when it ends (RepeatMode: None plays on and returns to the top menu after the
        /// last, RepeatEach repeats it, RepeatAll plays on and starts over) and the first play.
        /// </summary>
        public unsafe void setupLinks()
        {
            QeHandle* h = this.m_writer;
            QfTree* titles = (QfTree*)&h->titles.map;
            for (uint i = 0; i < Module1.GetRqCount(&h->buttons); i++)
            {
                RrItem* button = Module1.GetRrAt(&h->buttons, i);
                if (button->link > 0)
                {
                    button->link = titleOf(titles, button->link - 1);
                }
                Module1.ThrowIfFailedWithHp(Module1.AddHpRr(&h->project, button), &h->project);
            }
            int count = h->titles.count;
            for (int i = 0; i < count; i++)
            {
                TiHandle title;
                title.project = h->project.value;
                title.number = titleOf(titles, i);
                TlHandle end;
                switch (this.RepeatMode)
                {
                    case RepeatMode.RepeatEach:
                        end.target = title.number;
                        break;
                    case RepeatMode.RepeatAll:
                        end.target = titleOf(titles, (i + 1) % count);
                        break;
                    default:
                        end.target = (i + 1 < count) ? titleOf(titles, i + 1) : menuLink(h->topMenu);
                        break;
                }
                Module1.ThrowIfFailedWithHp(Module1.AddTiTl(&title, &end), &h->project);
            }
            Module1.ThrowIfFailedWithHp(Module1.SetHpFlag(&h->project, this.SkipMenuOnFirstPlay), &h->project);
        }

        /// <summary>
        /// Burns the project onto the locked drive under VolumeLabel, ejecting after when Eject is
        /// set. Progress is smoothed over the engine's steps and ends at 1.
        /// </summary>
        public unsafe void write(DriveLock drive_lock)
        {
            QeHandle* h = this.m_writer;
            DeviceContext* device = Module1.GetDeviceContext(drive_lock.GetHandle());
            Module1.ThrowIfFailedWithDevice(Module1.SetDeviceOption(device, this.Eject), device);
            Module1.ResetRdState(&h->smoothing);
            Module1.ThrowIfFailedWithHp(this.withText(this.VolumeLabel ?? "", p => Module1.RunHpOnDevice(&h->project, device, p)), &h->project);
            this.raise_Progress(1.0);
        }

        /// <summary>
        /// Calls the engine with text as a native wide string that lives for the call.
        /// </summary>
        unsafe delegate int TextCall(PwHandle* text);

        unsafe int withText(string text, TextCall call)
        {
            UnicodeHandle x;
            Module1.AllocUnicodeString(&x, text);
            try
            {
                return call((PwHandle*)&x);
            }
            finally
            {
                Module1.FreeUnicodeString(&x);
            }
        }

        unsafe int createMenu(ToHandle.ToTp kind, string background, Overlay overlay)
        {
            QeHandle* h = this.m_writer;
            ToHandle* menu = stackalloc ToHandle[1];
            *menu = default(ToHandle);
            Module1.ThrowIfFailedWithHp(this.withText(background, b => this.withText(overlay != null ? overlay.ImageFile : null, o =>
            {
                menu->background = b->text;
                menu->overlay = o->text;
                return Module1.CreateRfTo(&h->menus, kind, menu);
            })), &h->project);
            return (int)menu->value;
        }

        /// <summary>
        /// Links before setupLinks: a movie as its index plus 1, a menu page as its negated number.
        /// </summary>
        static int movieLink(int movieIndex)
        {
            return movieIndex + 1;
        }

        static int menuLink(int menu)
        {
            return -menu;
        }

        static unsafe RrItem record(int menu, Button button, Overlay overlay, int link)
        {
            RrItem x = default(RrItem);
            x.menu = menu;
            x.left = button.Bounds.X;
            x.top = button.Bounds.Y;
            x.width = button.Bounds.Width;
            x.height = button.Bounds.Height;
            if (overlay != null)
            {
                var colors = overlay.Colors[button.OverlayColorIndex];
                x.color1 = Module1.ColorToRgb(colors.Color1);
                x.color2 = Module1.ColorToRgb(colors.Color2);
                x.color3 = Module1.ColorToRgb(colors.Color3);
            }
            x.link = link;
            return x;
        }

        /// <summary>
        /// The title number recorded for a movie index.
        /// </summary>
        static unsafe int titleOf(QfTree* titles, int movieIndex)
        {
            SfTree.SfNode* node = Module1.FindQfNode(titles, &movieIndex);
            if (0 != *Module1.GetSgBytes(node) || node->pair.key != movieIndex)
            {
                throw new ArgumentOutOfRangeException("movieIndex", movieIndex, "No movie was added at this index.");
            }
            return node->pair.value;
        }

        private void closeWriter()
        {
            closeWriter_();
        }

        private unsafe void closeWriter_()
        {
            // Copies the field, frees the block if one is set, then nulls the field, so a repeated
            // call does nothing.
            QeHandle* handle = this.m_writer;
            if (handle != null)
            {
                Module1.FreeQeBlock(handle, 1u);
            }
            this.m_writer = null;
        }

        public struct Button
        {
            public Rectangle Bounds { get; set; }
            public int OverlayColorIndex { get; set; }
        }

        public struct ChapterButton
        {
            public Button button { get; set; }
            /// <summary>
            /// The movie this button links to. CreatorProxy takes it from the background's
            /// linkedMovieIndex.
            /// </summary>
            public int movieIndex { get; set; }
        }

        public class Overlay
        {
            /// <summary>
            /// CreatorProxy.resizeOverlay replaces this path with a scaled copy in a temporary
            /// file.
            /// </summary>
            public string ImageFile { get; set; }
            public struct ColorSet
            {
                public Color Color1 { get; set; }
                public Color Color2 { get; set; }
                public Color Color3 { get; set; }
            }
            /// <summary>
            /// Colour sets that belong to the overlay image.
            /// </summary>
            public ColorSet[] Colors { get; set; }
        }

        public class TopMenuData
        {
            public string BackgroundMovie { get; set; }
            public Overlay Overlay { get; set; }
            public Button PlayButton { get; set; }
            public Button ChapterButton { get; set; }
        }

        public class ChapterMenuData
        {
            public string BackgroundMovie { get; set; }
            public Overlay Overlay { get; set; }
            public List<ChapterButton> ChapterButtons { get; set; }
            public Button TopButton { get; set; }
            public Button PrevButton { get; set; }
            public Button NextButton { get; set; }
            /// <summary>
            /// Nullable because the template's First button is optional. It stays null when the
            /// template has none.
            /// </summary>
            public Button? FirstButton { get; set; }
        }

        #region Options

        public bool Eject{get;set;}

        public bool SkipMenuOnFirstPlay{get;set;}

        public RepeatMode RepeatMode{get;set;}

        public string VolumeLabel{get;set;}
        #endregion
        //================
        #region Events
        public event Action<double> Progress;
        protected void raise_Progress(double value0)
        {
            // The delegate is copied to a local before the null check. Without the copy, a handler
            // removed between the test and the call could lead to a call on null.
            Action<double> action = null;
            action = this.Progress;
            if (action != null)
            {
                action(value0);
            }
        }

        public event Action<string> Message;
        protected void raise_Message(string value0)
        {
            // The same local copy protects the null check here.
            Action<string> action = null;
            action = this.Message;
            if (action != null)
            {
                action(value0);
            }
        }
        #endregion

        private void raise_Progress_sender(double n)
        {
            this.raise_Progress(n);
        }

        private void raise_Message_sender(string msg)
        {
            this.raise_Message(msg);
        }

        /// <summary>
        /// Native writer handle. It is null until one is assigned and again after closeWriter_
        /// runs.
        /// </summary>
        unsafe QeHandle* m_writer = null;

        // call close writer
        protected void Dispose(bool disposing)
        {
            // Both branches end in closeWriter_, so the handle is freed whether or not disposing
            // is true.
            if (disposing)
            {
                this.closeWriter();
            }
            else
            {
                this.closeWriter_();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
