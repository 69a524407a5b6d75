using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using TQ.Mesh;
namespace ColladaIO
{
	public static class Extensions
	{
		/// <summary>
		/// Builds one tree per bone not already reachable from an existing root; construction of
		/// children is left to BoneTreeElement. Empty input gives an empty array.
		/// </summary>
		public static BoneTreeElement[] GetBoneTree(this Bone[] bones)
		{
			List<BoneTreeElement> list = new List<BoneTreeElement>();
			Bone[] array = bones;
			foreach (Bone bone in array)
			{
				// A bone already found in an earlier tree is skipped, so it never starts a second
				// root.
				if (list.Select((BoneTreeElement x) => x.FindBone(bone)).Where((BoneTreeElement x) => x != null).Count() == 0)
				{
					list.Add(new BoneTreeElement(bone, bones, null));
				}
			}
			return list.ToArray();
		}

		/// <summary>
		/// Returns the first match in root order, or null when no tree holds the bone.
		/// </summary>
		public static BoneTreeElement FindBone(this BoneTreeElement[] boneTreeRoots, Bone bone)
		{
			BoneTreeElement[] array = boneTreeRoots;
			foreach (BoneTreeElement boneTreeElement in array)
			{
				BoneTreeElement boneTreeElement2 = boneTreeElement.FindBone(bone);
				if (boneTreeElement2 != null)
				{
					return boneTreeElement2;
				}
			}
			return null;
		}

		public static XElement[] GetRigNodes(this BoneTreeElement[] boneTreeRoots)
		{
			return boneTreeRoots.Select((BoneTreeElement x) => x.GetRigNode()).ToArray();
		}
	}
}
