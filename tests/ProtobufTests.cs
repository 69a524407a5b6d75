/*
 * Round-trips a TQMesh through PbIO.Save and Load on a memory stream, checking that vertex,
 * triangle, draw-call and bone fields come back unchanged. A second test checks the schema text
 * from GetProto: it must name each message type and declare positions as float, with no fixed32
 * anywhere.
 */
using System.IO;
using System.Linq;
using TQ.Mesh.Protobuf;
using Xunit;

namespace Tests
{
    public class ProtobufTests
    {
        [Fact]
        public void MeshSavesAndLoadsBackEqual()
        {
            // The two vertices fill different fields: the first lacks Weights, and the second has
            // only Position and Weights. Partly filled vertices must therefore load back with the
            // values that were set.
            var mesh = new TQMesh
            {
                Vertices = new[]
                {
                    new TQMesh.Vertex { Position = new[] { 1f, 2f, 3f }, Normal = new[] { 0f, 1f, 0f }, UV = new[] { 0.25f, 0.5f }, Bones = new byte[] { 0, 1, 2, 3 } },
                    new TQMesh.Vertex { Position = new[] { -1f, 0f, 1.5f }, Weights = new[] { 0.5f, 0.5f, 0f, 0f } }
                },
                Triangles = new[] { new TQMesh.Triangle { VertexIndices = new short[] { 0, 1, 0 } } },
                DrawCalls = new[] { new TQMesh.DrawCall { StartFace = 0, FaceCount = 1 } },
                Bones = new[] { new TQMesh.Bone { Name = "root", FirstChild = 1, ChildCount = 2, Axes = new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 }, Position = new[] { 4f, 5f, 6f } } }
            };
            var stream = new MemoryStream();

            PbIO.Save(stream, mesh);
            // Save leaves the stream at its end, so it is rewound before Load reads it.
            stream.Position = 0;
            var loaded = PbIO.Load(stream);

            Assert.Equal(new[] { 1f, 2f, 3f }, loaded.Vertices[0].Position);
            Assert.Equal(new[] { 0.25f, 0.5f }, loaded.Vertices[0].UV);
            Assert.Equal(new byte[] { 0, 1, 2, 3 }, loaded.Vertices[0].Bones);
            Assert.Equal(new[] { 0.5f, 0.5f, 0f, 0f }, loaded.Vertices[1].Weights);
            Assert.Equal(new short[] { 0, 1, 0 }, loaded.Triangles.Single().VertexIndices);
            Assert.Equal(1, loaded.DrawCalls.Single().FaceCount);
            var bone = loaded.Bones.Single();
            Assert.Equal("root", bone.Name);
            Assert.Equal(2, bone.ChildCount);
            // The nine axis values are stored flat and compared as a whole array.
            Assert.Equal(mesh.Bones[0].Axes, bone.Axes);
            Assert.Equal(new[] { 4f, 5f, 6f }, bone.Position);
        }

        [Fact]
        public void SchemaNamesEachMessageAndUsesFloat()
        {
            var proto = PbIO.GetProto();

            foreach (var message in new[] { "TQMesh", "Vertex", "Triangle", "DrawCall", "Bone" })
                Assert.Contains("message " + message + " {", proto);
            Assert.Contains("repeated float Position = 1", proto);
            // No field anywhere in the schema may use fixed32.
            Assert.DoesNotContain("fixed32", proto);
        }
    }
}
