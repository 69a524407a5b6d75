/*
 * Wraps one OpenGL vertex array object. The constructor generates it, Bind and Release switch the
 * GL binding, and a static field remembers which wrapper was last bound. EnableVertexAttribPointer
 * records an attribute layout into the bound object. Deletion happens either through Delete or
 * later from the finalizer.
 */
using OpenTK.Graphics.OpenGL;
using System;

namespace OOTK
{
    public class VertexArrayObject
    {
        private string _name;
        private int _vaoId = -1;
        /// <summary>
        /// Tracks only bindings made through this class; a direct GL.BindVertexArray call elsewhere
        /// does not update it.
        /// </summary>
        private static VertexArrayObject _boundVertexArrayObject;

        /// <summary>
        /// A GL context must be current here, because Generate calls GL immediately.
        /// </summary>
        public VertexArrayObject(string name)
        {
            _name = name;

            Generate();
        }

        private void Generate()
        {
            GL.GenVertexArrays(1, out _vaoId);
            Trace.TraceCreateVertexArrayObject(_name);
        }

        public void Bind()
        {
            GL.BindVertexArray(_vaoId);
            _boundVertexArrayObject = this;
        }

        /// <summary>
        /// Unbinds whatever object is bound, not only this one, exactly as ReleaseCurrent does.
        /// </summary>
        public void Release()
        {
            GL.BindVertexArray(0);
            _boundVertexArrayObject = null;
        }

        public static void ReleaseCurrent()
        {
            GL.BindVertexArray(0);
            _boundVertexArrayObject = null;
        }

        /// <summary>
        /// Stride and offset are in bytes and refer to the buffer bound to ArrayBuffer at call
        /// time.
        /// </summary>
        public void EnableVertexAttribPointer(Program program, string attributeName, int size,
            VertexAttribPointerType type, bool normalized, int stride, int offset)
        {
            EnsureBound();
            ValidateId();

            var attribLocation = program.GetAttribLocation(attributeName);
            GL.VertexAttribPointer(attribLocation, size, type, normalized, stride, offset);
            GL.EnableVertexAttribArray(attribLocation);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private void EnsureBound()
        {
            if (_boundVertexArrayObject != this)
            {
                throw new Exception(_name + "not currently bound!");
            }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private void ValidateId()
        {
            if (!GL.IsVertexArray(_vaoId))
            {
                throw new Exception("Vertex array object not valid!");
            }
        }

        public static explicit operator int(VertexArrayObject vertexArrayObject)
        {
            return vertexArrayObject._vaoId;
        }

        public void Delete()
        {
            GL.DeleteVertexArrays(1, ref _vaoId);
            Trace.TraceDeleteVertexArrayObject(_name);

            // Stops the finalizer from queueing a second delete of the same id.
            System.GC.SuppressFinalize(this);
        }

        ~VertexArrayObject()
        {
            // The finalizer makes no GL call itself; the delete is queued as a closure on
            // DeletionQueue.
            DeletionQueue.Enqueue(() =>
            {
                GL.DeleteVertexArrays(1, ref _vaoId);
                Trace.TraceDeleteVertexArrayObject(_name);
            });
        }
    }
}
