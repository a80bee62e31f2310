using System;
using System.Drawing;
using System.Collections.Generic;

namespace melvimex.BDWriter
{
    public sealed class Writer : IDisposable
    {
        unsafe cs_media_writer* m_writer;

        void release()
        {
            releaseMediaWriter();
        }

        unsafe void releaseMediaWriter()
        {
            if (m_writer != null) engine.releaseMediaWriter(m_writer);
            m_writer = null;
        }

        public bool Eject { get; set; }
        public bool SkipMenuOnFirstPlay { get; set; }
        public RepeatMode RepeatMode { get; set; }
        public string VolumeLabel { get; set; }

        public event Action<double> Progress;
        public event Action<string> Message;
        
        void raiseProgress(double value)
        {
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
            public Button? FirstButton { get; set; }
        }
    }
}
