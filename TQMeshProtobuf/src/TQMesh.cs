/*
 * Saves a mesh to a stream and loads it back in protobuf-net's binary format, and produces a
 * .proto schema describing that format. PbIO wraps protobuf-net's Serializer, and TQMesh and its
 * nested classes carry the field numbers that set the wire layout. Renumbering a ProtoMember stops
 * previously saved data from reading back correctly.
 */
using System;
using ProtoBuf;
using System.IO;

namespace TQ.Mesh.Protobuf
{
    public static class PbIO
    {
        public static void Save(Stream destination, TQMesh data)
        {
            // The message has no length prefix, so Load expects the stream to hold only this one
            // mesh.
            Serializer.Serialize(destination, data);
        }

        public static TQMesh Load(Stream source)
        {
            return Serializer.Deserialize<TQMesh>(source);
        }

        /// <summary>
        /// The replace is plain text over the whole schema, so it changes every "fixed32"
        /// substring, not only the type names.
        /// </summary>
        public static string GetProto()
        {
            // fixed32 should be float
            return Serializer.GetProto<TQMesh>().Replace("fixed32", "float");
        }
    }

    [ProtoContract]
    public class TQMesh
    {
        [ProtoContract]
        public class Vertex
        {
            [ProtoMember(1)]
            public float[] Position { get; set; }

            [ProtoMember(2)]
            public float[] Normal { get; set; }

            [ProtoMember(3)]
            public float[] Tangent { get; set; }

            [ProtoMember(4)]
            public float[] Bitangent { get; set; }

            [ProtoMember(5)]
            public float[] UV { get; set; }

            [ProtoMember(6)]
            public float[] Weights { get; set; }

            [ProtoMember(7)]
            public byte[] Bones { get; set; }
        }

        [ProtoContract]
        public class Triangle
        {
            /// <summary>
            /// Indices are 16-bit signed, so the mesh can only reference vertices at positions up
            /// to 32767.
            /// </summary>
            [ProtoMember(1)]
            public short[] VertexIndices { get; set; }
        }

        [ProtoContract]
        public class DrawCall
        {
            [ProtoMember(1)]
            public int StartFace { get; set; }

            [ProtoMember(2)]
            public int FaceCount { get; set; }
        }

        [ProtoContract]
        public class Bone
        {
            [ProtoMember(1)]
            public string Name { get; set; }

            [ProtoMember(2)]
            public int FirstChild { get; set; }

            [ProtoMember(3)]
            public int ChildCount { get; set; }

            [ProtoMember(4)]
            public float[] Axes { get; set; }

            [ProtoMember(5)]
            public float[] Position { get; set; }
        }

        [ProtoMember(1)]
        public Vertex[] Vertices { get; set; }

        [ProtoMember(2)]
        public Triangle[] Triangles { get; set; }

        [ProtoMember(3)]
        public DrawCall[] DrawCalls { get; set; }

        [ProtoMember(4)]
        public Bone[] Bones { get; set; }
    }
}
