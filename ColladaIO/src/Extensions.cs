/*
 * Groups a flat bone array into root trees, searches those trees for a bone, and turns each root
 * into an XML rig node.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using TQ.Mesh;
namespace ColladaIO
{
	public static class Extensions
	{
		public static BoneTreeElement[] GetBoneTree(this Bone[] bones)
		{
			List<BoneTreeElement> list = new List<BoneTreeElement>();
			foreach (Bone bone in bones)
			{
				// A bone starts a new root only when no tree built so far already contains it, so
				// the roots depend on the array order.
				if (list.Select(x => x.FindBone(bone)).Where(x => x != null).Count() == 0)
				{
					list.Add(new BoneTreeElement(bone, bones));
				}
			}
			return list.ToArray();
		}

		public static BoneTreeElement FindBone(this BoneTreeElement[] boneTreeRoots, Bone bone)
		{
			foreach (BoneTreeElement root in boneTreeRoots)
			{
				// The first tree, in root order, that holds the bone wins.
				BoneTreeElement result = root.FindBone(bone);
				if (result != null)
				{
					return result;
				}
			}
			return null;
		}

		public static XElement[] GetRigNodes(this BoneTreeElement[] boneTreeRoots)
		{
			return boneTreeRoots.Select(x => x.GetRigNode()).ToArray();
		}
	}
}
