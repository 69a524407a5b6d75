/*
 * Holds a mesh's vertices together with the chunk list that sets each vertex's binary layout. It
 * converts them to and from a block of three int32 headers (chunk count, bytes per vertex and
 * vertex count), then the chunk ints, then the fixed-size vertex records. The indexer, both
 * enumerators and the Vertices property all work on the same backing array.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TQ.Mesh
{
    public class VertexArray : IEnumerable<Vertex>
    {
        private Vertex[] _vertices;

        public VertexArray(Vertex[] vertices, int[] chunks)
        {
            Vertices = vertices;
            Chunks = chunks;
        }

        public int Length { get { return Vertices.Length; } }

        public Vertex this[int index]
        {
            get { return _vertices[index]; }
            set { _vertices[index] = value; }
        }

        public Vertex[] Vertices { get { return _vertices; } set { _vertices = value; } }
        public int[] Chunks { get; set; }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Vertices.GetEnumerator();
        }

        IEnumerator<Vertex> IEnumerable<Vertex>.GetEnumerator()
        {
            return ((IEnumerable<Vertex>)this.Vertices).GetEnumerator();
        }

        public byte[] GetBytes()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Chunks.Length);
            // The per-vertex byte size is derived from the chunk list, so Parse can cut the vertex
            // data into equal-sized records.
            w.Write(Vertex.CalculateBinaryLength(Chunks));
            w.Write(Vertices.Length);
            foreach (var chunk in Chunks)
                w.Write(chunk);
            // Every vertex is written with the same chunks, and the records follow one another
            // with no separators.
            w.Write(Vertices.SelectMany(x => x.GetBytes(Chunks)).ToArray());
            return ms.ToArray();
        }

        public static VertexArray Parse(byte[] buffer, int offset = 0)
        {
            // Reading starts at offset, so the header fields are taken from buffer[offset] onward.
            var r = new BinaryReader(new MemoryStream(buffer, offset, buffer.Length - offset));
            var numChunks = r.ReadInt32();
            var vertexLength = r.ReadInt32();
            var numVertices = r.ReadInt32();
            var chunks = new int[numChunks];
            for (var i = 0; i < chunks.Length; i++)
                chunks[i] = r.ReadInt32();
            var vertices = new Vertex[numVertices];
            for (var i = 0; i < vertices.Length; i++)
            {
                // Each vertex gets exactly vertexLength bytes, so a layout the parser does not
                // fully consume still keeps later vertices aligned.
                var vertexBytes = r.ReadBytes(vertexLength);
                // The offset is 0 because vertexBytes is a new array that holds only this vertex.
                vertices[i] = Vertex.Parse(vertexBytes, chunks, 0);
            }
            return new VertexArray(vertices, chunks);
        }
    }
}
