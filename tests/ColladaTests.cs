/*
 * Checks the conversion of a skeleton into COLLADA data. MakeBones gives a flat bone array,
 * GetBoneTree links it into parent and child nodes, and those nodes yield joint, bind-pose and
 * inverse bind-pose matrices. GetRigNodes turns the tree into nested XML node elements. A last
 * test checks that a triangle index array flattens with each triangle's order reversed.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using ColladaIO;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra.Single;
using TQ.Mesh;
using Xunit;

namespace Tests
{
    public class ColladaTests
    {
        static readonly float[,] Identity = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };

        // Roots "a" (children b, c; b has child d) and "e".
        static Bone[] MakeBones()
        {
            // The two numbers after each name read as first-child index and child count. a's 1, 2
            // selects bones 1 and 2 (b, c), and b's 3, 1 selects bone 3 (d). No bone lists e as a
            // child, so e becomes the second root. b's axes are a quarter turn about z.
            return new[]
            {
                new Bone("a", 1, 2, Identity, new[] { 1.5f, 0f, 0f }),
                new Bone("b", 3, 1, new float[,] { { 0, 1, 0 }, { -1, 0, 0 }, { 0, 0, 1 } }, new[] { 0f, 2f, 0f }),
                new Bone("c", 0, 0, Identity, new[] { 0f, 0f, 3f }),
                new Bone("d", 0, 0, Identity, new[] { 1f, 1f, 1f }),
                new Bone("e", 0, 0, Identity, new[] { 0f, 0f, 0f })
            };
        }

        [Fact]
        public void BoneTreeHasEachChildUnderItsParentWithChainedMatrices()
        {
            var bones = MakeBones();

            var roots = bones.GetBoneTree();

            Assert.Equal(new[] { "a", "e" }, roots.Select(x => x.Bone.Name));
            Assert.Equal(new[] { "b", "c" }, roots[0].Children.Select(x => x.Bone.Name));
            var d = roots.FindBone(bones[3]);
            Assert.Equal("b", d.Parent.Bone.Name);
            Assert.Empty(roots[1].Children);
            var b = d.Parent;
            // The joint matrix holds b's axes transposed, so Axes[1,0] = -1 appears at [0,1]. The
            // position sits in the last column, so y = 2 appears at [1,3].
            Assert.Equal(-1f, b.GetJointMatrix()[0, 1]);
            Assert.Equal(2f, b.GetJointMatrix()[1, 3]);
            // A node's bind pose is its parent's bind pose times its own joint matrix, checked
            // here at two levels of the chain.
            Assert.True((b.Parent.GetBindPoseMatrix() * b.GetJointMatrix()).AlmostEqual(b.GetBindPoseMatrix(), 1e-6));
            Assert.True((b.GetBindPoseMatrix() * d.GetJointMatrix()).AlmostEqual(d.GetBindPoseMatrix(), 1e-6));
            // The inverse must undo the bind pose to identity, with a looser tolerance than the
            // products above.
            Assert.True((d.GetInverseBindPoseMatrix() * d.GetBindPoseMatrix()).AlmostEqual(DenseMatrix.CreateIdentity(4), 1e-5));
        }

        [Fact]
        public void RigNodesNestLikeTheTreeAndWriteMatricesRowByRow()
        {
            // German culture writes 1.5 as "1,5", so the expected text below fails unless numbers
            // are formatted without regard to the thread's culture. The finally block restores the
            // thread's culture whether or not the asserts pass.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var nodes = MakeBones().GetBoneTree().GetRigNodes();

                Assert.Equal(new[] { "a", "e" }, nodes.Select(x => (string)x.Attribute("id")));
                var a = nodes[0];
                // The sid is the bone name with an underscore in front.
                Assert.Equal("_a", (string)a.Attribute("sid"));
                Assert.Equal("JOINT", (string)a.Attribute("type"));
                // The 4×4 matrix is written a row at a time with a space after every value, the
                // last one included. a's x position, 1.5, ends the first row.
                Assert.Equal("1 0 0 1.5 0 1 0 0 0 0 1 0 0 0 0 1 ", a.Element("matrix").Value);
                Assert.Equal(new[] { "b", "c" }, a.Elements("node").Select(x => (string)x.Attribute("name")));
                Assert.Equal("d", (string)a.Elements("node").First().Element("node").Attribute("name"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void FlatIndicesReverseEachTriangle()
        {
            // {0,1,2} and {3,4,5} become 2,1,0 then 5,4,3: triangles keep their order, and the
            // vertices within each are reversed.
            Assert.Equal(new short[] { 2, 1, 0, 5, 4, 3 }, new short[,] { { 0, 1, 2 }, { 3, 4, 5 } }.GetPrereversedFlatVertexIndexArray());
        }
    }
}
