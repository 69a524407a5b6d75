/*
 * Round-trips meshes through their binary form. MakeMesh fills every section, GetBytes serialises
 * the mesh and Mesh.Parse reads it back. The first test compares both the re-serialised bytes and
 * single fields. Other tests check that a version 10 mesh reads back without a sub-shader. Others
 * patch bytes at computed offsets to check that a wrong header, a count larger than its section
 * and an unknown shader-parameter type are each rejected.
 */
using System;
using System.IO;
using System.Linq;
using TQ.Mesh;
using TQ.Mesh.ShaderParameters;
using Xunit;

namespace Tests
{
    public class MeshTests
    {
        /// <summary>
        /// Tangent is not among the chunk ids, so parsed vertices come back with a null Tangent, as
        /// the round-trip test asserts.
        /// </summary>
        internal static Mesh MakeMesh()
        {
            var chunks = new[] { Vertex.PositionId, Vertex.NormalId, Vertex.UVId, Vertex.WeightsId, Vertex.BonesId };
            // Vertex i sits at (i, i + 0.5, -i), so vertex 2 is (2, 2.5, -2). Every vertex puts
            // its full weight on its first bone slot.
            var vertices = Enumerable.Range(0, 3).Select(i => new Vertex
            {
                Position = new[] { i, i + 0.5f, -i },
                Normal = new[] { 0f, 0f, 1f },
                UV = new[] { i / 2f, 1f - i / 2f },
                Weights = new[] { 1f, 0f, 0f, 0f },
                Bones = new byte[] { 0, 1, 0, 0 }
            }).ToArray();
            // One string parameter and float-array parameters of two, three and one values, so the
            // parser must handle differing array lengths.
            var diffuse = new StringParameter("wood.tex") { Name = "texDiffuse" };
            var scale = new FloatsParameter(new[] { 0.5f, 2f }) { Name = "scale" };
            var color = new FloatsParameter(new[] { 1f, 0.5f, 0.25f }) { Name = "color" };
            var gloss = new FloatsParameter(new[] { 0.75f }) { Name = "gloss" };
            // Version 11 keeps the draw call's sub-shader (3 here) through a round trip, whereas
            // the version 10 mesh in the next test reads back a null SubShader.
            return new Mesh(
                11,
                "mif text",
                textData: new TextData("attachPoint = 1"),
                vertices: new VertexArray(vertices, chunks),
                triangles: new short[,] { { 0, 1, 2 }, { 2, 1, 0 } },
                drawCalls: new[] { new DrawCall(0, 0, 2, new[] { 0, 1 }, 3, new float[,] { { 1, 2 }, { 3, 4 }, { 5, 6 } }) },
                bones: new[]
                {
                    new Bone("root", 1, 1, new float[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } }, new[] { 0f, 0f, 0f }),
                    new Bone("child", 0, 0, new float[,] { { 0, 1, 0 }, { -1, 0, 0 }, { 0, 0, 1 } }, new[] { 1f, 2f, 3f })
                },
                shaders: new[] { new Shader("simple.ssh", new ShaderParameter[] { diffuse, scale, color, gloss }) },
                hitboxes: new[] { new Hitbox("box", new float[,] { { 1, 2, 3 }, { 4, 5, 6 } }, new float[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } }, new byte[] { 1, 2, 3, 4 }) },
                extents: new float[,] { { -1, 1 }, { -2, 2 }, { -3, 3 } },
                shorts: new short[,] { { 1, 2, 3 }, { 4, 5, 6 } },
                strings: new[] { "first", "second" },
                section2: new byte[] { 2, 2 },
                section9: new byte[] { 9 },
                section12: new byte[] { 12, 12, 12 });
        }

        [Fact]
        public void MeshWithEverySectionParsesBackEqual()
        {
            var bytes = MakeMesh().GetBytes();
            var mesh = Mesh.Parse(bytes);

            // The reparsed mesh must serialise to the very same bytes, so any section dropped or
            // reordered by the parser fails here before the field checks.
            Assert.Equal(bytes, mesh.GetBytes());
            Assert.Equal(11, mesh.Version);
            Assert.Equal("mif text", mesh.MIF);
            Assert.Equal("attachPoint = 1", mesh.TextData.Text);
            Assert.Equal(new[] { 2f, 2.5f, -2f }, mesh.Vertices[2].Position);
            Assert.Equal(new byte[] { 0, 1, 0, 0 }, mesh.Vertices[1].Bones);
            Assert.Null(mesh.Vertices[0].Tangent);
            Assert.Equal(2, mesh.Triangles[1, 0]);
            Assert.Equal(3, mesh.DrawCalls[0].SubShader);
            Assert.Equal(new[] { 0, 1 }, mesh.DrawCalls[0].BoneMap);
            Assert.Equal("child", mesh.Bones[1].Name);
            Assert.Equal(-1f, mesh.Bones[1].Axes[1, 0]);
            Assert.Equal(3f, mesh.Bones[1].Position[2]);
            var parameters = mesh.Shaders[0].Parameters;
            Assert.Equal("simple.ssh", mesh.Shaders[0].FileName);
            Assert.Equal("wood.tex", Assert.IsType<StringParameter>(parameters[0]).Value);
            Assert.Equal(new[] { "texDiffuse", "scale", "color", "gloss" }, parameters.Select(x => x.Name));
            Assert.Equal(new[] { 0.5f, 2f }, ((FloatsParameter)parameters[1]).Values);
            Assert.Equal(new[] { 1f, 0.5f, 0.25f }, ((FloatsParameter)parameters[2]).Values);
            Assert.Equal(new[] { 0.75f }, ((FloatsParameter)parameters[3]).Values);
            Assert.Equal(5f, mesh.Hitboxes[0].Positions[1, 1]);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, mesh.Hitboxes[0].Bytes);
            Assert.Equal(-2f, mesh.Extents[1, 0]);
            Assert.Equal(6, mesh.Shorts[1, 2]);
            Assert.Equal(new[] { "first", "second" }, mesh.Strings);
            Assert.Equal(new byte[] { 2, 2 }, mesh.Section2);
            Assert.Equal(new byte[] { 9 }, mesh.Section9);
            Assert.Equal(new byte[] { 12, 12, 12 }, mesh.Section12);
            // An explicit length counts the whole mesh, header included.
            Assert.Equal(bytes, Mesh.Parse(bytes, 0, bytes.Length).GetBytes());
        }

        [Fact]
        public void OtherVersionsReadShortDrawCalls()
        {
            // A version 10 mesh with one draw call that has no bone map and no sub-shader.
            var mesh = new Mesh(10, triangles: new short[,] { { 0, 1, 2 } }, drawCalls: new[] { new DrawCall(1, 0, 1, new int[0]) });

            var parsed = Mesh.Parse(mesh.GetBytes());

            Assert.Null(parsed.DrawCalls[0].SubShader);
            Assert.Equal(1, parsed.DrawCalls[0].Shader);
        }

        [Fact]
        public void WrongHeaderIsRejected()
        {
            var bytes = MakeMesh().GetBytes();
            // Overwriting the first byte spoils the header, and Parse must throw ArgumentException
            // before it reads any section.
            bytes[0] = (byte)'X';

            Assert.Throws<ArgumentException>(() => Mesh.Parse(bytes));
        }

        [Fact]
        public void CountLargerThanItsSectionIsRejected()
        {
            // A single bone whose axes and position are all zero.
            var bytes = new Mesh(bones: new[] { new Bone("b", 0, 0, new float[3, 3], new float[3]) }).GetBytes();
            // The bone count follows the header (4 bytes) and the section's id and length.
            BitConverter.GetBytes(2).CopyTo(bytes, 12);

            // The count now claims two bones while the section holds bytes for only one. Parse
            // must report this as InvalidDataException rather than read on into what follows.
            Assert.Throws<InvalidDataException>(() => Mesh.Parse(bytes));
        }

        [Fact]
        public void ShaderParameterOfUnknownTypeIsRejected()
        {
            var bytes = new Mesh(shaders: new[] { new Shader("s", new ShaderParameter[] { new FloatsParameter(new[] { 1f }) { Name = "p" } }) }).GetBytes();
            // The type id follows the shader name, the parameter count and the parameter name.
            var typeOffset = 4 + 8 + 4 + 4 + 1 + 4 + 4 + 1;
            // Reading 10 here confirms the offset lands on the float parameter's type id before it
            // is replaced with 42, which has no parameter type.
            Assert.Equal(10, BitConverter.ToInt32(bytes, typeOffset));
            BitConverter.GetBytes(42).CopyTo(bytes, typeOffset);

            // An unknown type id gives ArgumentException, unlike the oversized count above.
            Assert.Throws<ArgumentException>(() => Mesh.Parse(bytes));
        }
    }
}
