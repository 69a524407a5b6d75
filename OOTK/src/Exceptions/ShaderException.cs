/*
 * Exception for a failed shader that keeps its name, source text, GL info log, GL shader id and
 * Shader object, and overrides ToString to print them all in one readable block. The three public
 * constructors store the same five values and differ only in the message and inner exception
 * passed to the base.
 */
using System;

namespace OOTK.Exceptions
{
    [Serializable()]
    public class ShaderException : Exception
    {
        public string ShaderName
        {
            get;
            private set;
        }

        public string ShaderSource
        {
            get;
            private set;
        }

        public string ShaderInfoLog
        {
            get;
            private set;
        }

        public int ShaderId
        {
            get;
            private set;
        }

        public Shader Shader
        {
            get;
            private set;
        }

        public ShaderException(string name, string source, string infoLog, int shaderId, Shader shader)
        {
            ShaderName = name;
            ShaderSource = source;
            ShaderInfoLog = infoLog;
            ShaderId = shaderId;
            this.Shader = shader;
        }

        public ShaderException(string name, string source, string infoLog, int shaderId, Shader shader, string message) : base(message)
        {
            ShaderName = name;
            ShaderSource = source;
            ShaderInfoLog = infoLog;
            ShaderId = shaderId;
            this.Shader = shader;
        }

        public ShaderException(string name, string source, string infoLog, int shaderId, Shader shader, string message, Exception inner) : base(message, inner)
        {
            ShaderName = name;
            ShaderSource = source;
            ShaderInfoLog = infoLog;
            ShaderId = shaderId;
            this.Shader = shader;
        }

        /// <summary>
        /// Serialization constructor: only base Exception state is read, so the five shader
        /// properties are left at their defaults.
        /// </summary>
        protected ShaderException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

        /// <summary>
        /// Builds a multi-line report: the message, then the id, name and info log on indented
        /// lines, then the full source starting on its own line, then base.ToString(), which adds
        /// the type, message and stack trace after "Trace:".
        /// </summary>
        public override string ToString()
        {
            return string.Format("[ShaderException: {0}" +
                "\n  ShaderId={1}" +
                "\n  ShaderName={2}" +
                "\n  ShaderInfoLog={3}" +
                "\n  ShaderSource=" +
                "\n{4}" +
                "\n]\nTrace:\n  {5}",
                Message, ShaderId, ShaderName, ShaderInfoLog, this.ShaderSource, base.ToString());
        }
    }
}
