/*
 * Writes coloured one-line console records when GL-backed objects are created, deleted or updated.
 * Each public method passes a two-letter tag to TraceCreate, TraceDelete or TraceUpdate. Those
 * forward to a writer that prints a sign plus the tag in green, red or yellow, then the object's
 * name in white, and then restores the previous console colour. Every public method is marked
 * Conditional("TRACE"), so calls to it are dropped at compile time unless TRACE is defined where
 * they are made; builds without it pay nothing for tracing.
 */
using System;

namespace OOTK
{
    internal static class Trace
    {
        /// <summary>
        /// The Conditional attribute removes the whole call, including the evaluation of its
        /// argument, from callers compiled without TRACE.
        /// </summary>
        [System.Diagnostics.Conditional("TRACE")]
        public static void TraceCreateProgram(string name)
        {
            TraceCreate("PR", name);
        }

        [System.Diagnostics.Conditional("TRACE")]
        public static void TraceDeleteProgram(string name)
        {
            TraceDelete("PR", name);
        }

        [System.Diagnostics.Conditional("TRACE")]
        public static void TraceCreateShader(string name)
        {
            TraceCreate("SH", name);
        }

        [System.Diagnostics.Conditional("TRACE")]
        public static void TraceDeleteShader(string name)
        {
            TraceDelete("SH", name);
        }

        [System.Diagnostics.Conditional("TRACE")]
        internal static void TraceCreateBuffer(string name)
        {
            TraceCreate("BU", name);
        }

        [System.Diagnostics.Conditional("TRACE")]
        internal static void TraceDeleteBuffer(string name)
        {
            TraceDelete("BU", name);
        }

        [System.Diagnostics.Conditional("TRACE")]
        internal static void TraceUpdateBuffer(string name)
        {
            TraceUpdate("BU", name);
        }

        [System.Diagnostics.Conditional("TRACE")]
        internal static void TraceCreateVertexArrayObject(string name)
        {
            TraceCreate("VA", name);
        }

        [System.Diagnostics.Conditional("TRACE")]
        internal static void TraceDeleteVertexArrayObject(string name)
        {
            TraceDelete("VA", name);
        }

        [System.Diagnostics.Conditional("TRACE")]
        internal static void TraceCreateTexture(string name)
        {
            TraceCreate("TE", name);
        }

        [System.Diagnostics.Conditional("TRACE")]
        public static void TraceDeleteTexture(string name)
        {
            TraceDelete("TE", name);
        }

        [System.Diagnostics.Conditional("TRACE")]
        internal static void TraceUpdateTexture(string name)
        {
            TraceUpdate("TE", name);
        }

        [System.Diagnostics.Conditional("TRACE")]
        internal static void TraceCreateFramebuffer(string name)
        {
            TraceCreate("FB", name);
        }

        [System.Diagnostics.Conditional("TRACE")]
        public static void TraceDeleteFramebuffer(string name)
        {
            TraceDelete("FB", name);
        }

        [System.Diagnostics.Conditional("TRACE")]
        internal static void TraceCreateRenderbuffer(string name)
        {
            TraceCreate("RB", name);
        }

        [System.Diagnostics.Conditional("TRACE")]
        public static void TraceDeleteRenderbuffer(string name)
        {
            TraceDelete("RB", name);
        }

        /// <summary>
        /// The private helpers carry no Conditional attribute; they are reached only through the
        /// conditional public methods above.
        /// </summary>
        private static void TraceCreate(string type, string name)
        {
            WriteCreate(type, name);
        }

        /// <summary>
        /// '+' + type joins a char and a string, so with type "VA" and name "cube" the console
        /// shows "+VA" in green followed directly by "cube" in white, with no separator.
        /// </summary>
        private static void WriteCreate(string type, string name)
        {
            // The caller's console colour is saved here so it can be restored after the line is
            // written.
            var colorWas = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Green;
            Console.Write('+' + type);
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(name);
            Console.ForegroundColor = colorWas;
        }
        private static void TraceDelete(string type, string name)
        {
            WriteDelete(type, name);
        }
        /// <summary>
        /// Same layout as WriteCreate but with a red '-' sign, for example "-TEfont".
        /// </summary>
        private static void WriteDelete(string type, string name)
        {
            var colorWas = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Red;
            Console.Write('-' + type);
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(name);
            Console.ForegroundColor = colorWas;
        }
        private static void TraceUpdate(string type, string name)
        {
            WriteUpdate(type, name);
        }
        /// <summary>
        /// Same layout with a yellow '~' sign, used for buffer and texture updates.
        /// </summary>
        private static void WriteUpdate(string type, string name)
        {
            var colorWas = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.Write('~' + type);
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(name);
            Console.ForegroundColor = colorWas;
        }
    }
}
