/*
 * Shared conversions for the writer proxies: menu-template buttons to writer buttons, and engine
 * error codes to messages. Also holds a debug-only assert.
 */
using System;

namespace melvimex.BDWriter
{
    internal static class Common
    {
        internal static Writer.Button convert(melvimex.DiscCreator.MenuTemplate.Button button)
        {
            return Module1.ToWriterButton(button);
        }

        internal static Writer.ChapterButton convert(melvimex.DiscCreator.MenuTemplate.Button button, int movie_index)
        {
            return Module1.ToChapterButton(button, movie_index);
        }

        /// <summary>The text for an engine error code, with the reason the engine left on the object.</summary>
        internal static unsafe string convert(int error, cs_object* error_info)
        {
            // Code 33 reads as Cancelled. Any other code is reported by its number, with the
            // engine's reason appended when it gives one.
            string text = 33 == error ? "Cancelled" : String.Format("Blu-ray authoring error {0}", error);
            string info = error_info != null ? engine.getErrorInfo(error_info) : null;
            return String.IsNullOrEmpty(info) ? text : text + ": " + info;
        }
    }

    internal static class Debug
    {
        /// <summary>
        /// Conditional on DEBUG, so outside debug builds both the call and the evaluation of its
        /// argument are dropped.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        internal static void DebugAssert(bool condition)
        {
            System.Diagnostics.Debug.Assert(condition);
        }
    }
}
