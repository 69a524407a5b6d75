/*
 * Exception that carries the details of a failed shader program: its name, the shaders it was
 * built from, the GL info log, the GL program id and the Program object itself. A handler can use
 * these to report or inspect the failure.
 */
using System;

namespace OOTK.Exceptions
{
    [Serializable()]
    public class ProgramException : Exception
    {
        public string ProgramName
        {
            get;
            private set;
        }

        public Shader[] Shaders
        {
            get;
            private set;
        }

        public string ProgramInfoLog
        {
            get;
            private set;
        }

        public int ProgramId
        {
            get;
            private set;
        }

        public Program Program
        {
            get;
            private set;
        }

        /// <summary>
        /// Without a message argument the base Exception supplies its default message, but all five
        /// details are still stored.
        /// </summary>
        public ProgramException(string name, Shader[] shaders, string infoLog, int programId, Program program)
        {
            ProgramName = name;
            Shaders = shaders;
            ProgramInfoLog = infoLog;
            ProgramId = programId;
            this.Program = program;
        }

        public ProgramException(string name, Shader[] shaders, string infoLog, int programId, Program program, string message) : base(message)
        {
            ProgramName = name;
            Shaders = shaders;
            ProgramInfoLog = infoLog;
            ProgramId = programId;
            this.Program = program;
        }

        public ProgramException(string name, Shader[] shaders, string infoLog, int programId, Program program, string message, Exception inner) : base(message, inner)
        {
            ProgramName = name;
            Shaders = shaders;
            ProgramInfoLog = infoLog;
            ProgramId = programId;
            this.Program = program;
        }

        /// <summary>
        /// Serialization constructor: only the base Exception state is read back, so the five
        /// detail properties keep their default values after deserialization.
        /// </summary>
        protected ProgramException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
