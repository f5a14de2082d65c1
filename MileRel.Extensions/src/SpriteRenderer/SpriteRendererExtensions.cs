using UnityEngine;

namespace MileRel.Extensions.SpriteRenderer
{
	#region Structure
	/// <summary>
	/// Extension Functions for Unity SpriteRenderer class
	/// </summary>
	public static class SpriteRendererExtensions
	{
		/// <summary>
		/// Sets the alpha of the sprite renderer's color
		/// </summary>
		/// <param name="alpha">Alpha value</param>
		public static void SetAlpha(this UnityEngine.SpriteRenderer instance, float alpha)
		{
			UnityEngine.Color color = instance.color;
			color.a = alpha;
			// Color is a struct, so the changed copy has to be assigned back for the renderer to
			// see it.
			instance.color = color;
		}
	}
	#endregion
}
