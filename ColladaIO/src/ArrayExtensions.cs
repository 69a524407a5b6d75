/*
 * Lazily turns arrays into typed sequences, including triangle index rows whose vertex order is
 * reversed.
 */
using System;
using System.Collections.Generic;

namespace ColladaIO
{
	public static class ArrayExtensions
	{
		public static IEnumerable<T> ToEnumerable<T>(this Array array)
		{
			foreach (var t in array)
			{
				yield return (T)t;
			}
		}

		public static IEnumerable<short> GetPrereversedFlatVertexIndexArray(this short[,] triangles)
		{
			for (int i = 0; i < triangles.GetLength(0); i++)
			{
				// A row {a, b, c} yields c, b, a.
				for (int j = 2; j >= 0; j--)
				{
					yield return triangles[i, j];
				}
			}
		}
	}
}
