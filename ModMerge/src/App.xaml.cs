using System.Windows;

namespace ModMerge
{
	public partial class App
	{
		/// <summary>
		/// Puts every entry of the given dictionary into the application's resources. The entries
		/// are merged rather than copied, so non-shared ones still give a new element on each
		/// lookup.
		/// </summary>
		public void ReplaceResources(ResourceDictionary resources)
		{
			foreach(var key in resources.Keys)
				Resources.Remove(key);
			Resources.MergedDictionaries.Add(resources);
		}
	}
}
