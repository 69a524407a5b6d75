/*
 * Builds a bone tree from a flat array, where a bone's children are the ChildCount entries
 * starting at index FirstChild. Each node derives 4x4 matrices and caches them: a joint matrix
 * from axes and position, a bind pose chained from the root, and that pose's inverse. GetRigNode
 * writes the tree as nested COLLADA joint nodes.
 */
using System.Linq;
using System.Xml.Linq;

using TQ.Mesh;

using MathNet.Numerics.LinearAlgebra.Single;

namespace ColladaIO
{
	public class BoneTreeElement
	{
		public Bone Bone { get; set; }
		public BoneTreeElement Parent { get; set; }
		public BoneTreeElement[] Children { get; set; }

		private DenseMatrix jointMatrix;
		private DenseMatrix bindPoseMatrix;
		private DenseMatrix inverseBindPoseMatrix;

		public BoneTreeElement(Bone bone, Bone[] boneArray, BoneTreeElement parent = null)
		{
			this.Bone = bone;
			this.Parent = parent;

			// Children are built recursively, so the whole subtree exists once this constructor
			// returns; a bone with ChildCount 0 gets an empty array.
			this.Children = boneArray
				.Where((x, index) => Bone.FirstChild <= index && index < Bone.FirstChild + Bone.ChildCount)
				.Select(x => new BoneTreeElement(x, boneArray, this)).ToArray();
		}

		public DenseMatrix GetJointMatrix()
		{
			if (jointMatrix != null)
				return jointMatrix;

			jointMatrix = new DenseMatrix(4);

			for (int r = 0; r < 3; r++)
			{
				for (int c = 0; c < 3; c++)
				{
					// The indices are swapped, so row r of Axes becomes column r of the rotation
					// block.
					jointMatrix[c, r] = Bone.Axes[r, c];
				}
				jointMatrix[r, 3] = Bone.Position[r];
			}

			jointMatrix[3, 3] = 1;

			return jointMatrix;
		}

		public DenseMatrix GetBindPoseMatrix()
		{
			if (bindPoseMatrix != null)
				return bindPoseMatrix;

			if (Parent == null)
				bindPoseMatrix = GetJointMatrix();
			else
				bindPoseMatrix = Parent.GetBindPoseMatrix() * GetJointMatrix();

			return bindPoseMatrix;
		}

		public DenseMatrix GetInverseBindPoseMatrix()
		{
			if (inverseBindPoseMatrix != null)
				return inverseBindPoseMatrix;

			inverseBindPoseMatrix = (DenseMatrix)GetBindPoseMatrix().Inverse();

			return inverseBindPoseMatrix;
		}

		public BoneTreeElement FindBone(Bone bone)
		{
			if (Bone == bone)
				return this;

			foreach (var child in Children)
			{
				var result = child.FindBone(bone);
				if (result != null)
					return result;
			}

			return null;
		}

		public XElement GetRigNode()
		{
			var result = new XElement("node",
				new XAttribute("id", Bone.Name),
				new XAttribute("name", Bone.Name),
				new XAttribute("sid", "_" + Bone.Name),
				new XAttribute("type", "JOINT"));

			var matrixNode = new XElement("matrix");

			for (int r = 0; r < 4; r++)
			{
				for (int c = 0; c < 4; c++)
				{
					// Entries are written in row-major order with the invariant culture, so the
					// decimal separator stays '.' under any locale.
					matrixNode.Add(new XText(GetJointMatrix()[r, c].ToString(System.Globalization.CultureInfo.InvariantCulture) + " "));
				}
			}

			result.Add(matrixNode);

			result.Add(Children.Select(x => x.GetRigNode()).ToArray());

			return result;
		}
	}
}
