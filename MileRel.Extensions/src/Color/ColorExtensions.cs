/*
 * Inverts colours by subtracting each channel from 1; Inverted reuses InvertedRGB and then flips
 * alpha too.
 */
using UnityEngine;

namespace MileRel.Extensions.Color
{
	public static class ColorExtensions
	{
		public static UnityEngine.Color Inverted(this UnityEngine.Color me)
		{
			UnityEngine.Color col = InvertedRGB(me);
			col.a = 1 - col.a;
			return col;
		}

		public static UnityEngine.Color InvertedRGB(this UnityEngine.Color me)
		{
			UnityEngine.Color col = me;
			// Nothing is clamped, so 0.25 becomes 0.75 but 1.5 becomes -0.5.
			col.r = 1 - col.r;
			col.g = 1 - col.g;
			col.b = 1 - col.b;
			return col;
		}
	}
}
