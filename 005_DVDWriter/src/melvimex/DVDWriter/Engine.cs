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


namespace melvimex.DVDWriter
{
    public static class Engine
    {
        /// <summary>
        /// Shuts down the native engine through as_.uninitialize. LibraryProxy.uninitialize reaches
        /// it this way.
        /// </summary>
        public static void uninitialize()
        {
            as_.uninitialize();
        }
    }

    public sealed class Writer : IDisposable
    {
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
