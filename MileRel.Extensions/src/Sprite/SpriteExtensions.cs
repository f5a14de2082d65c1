/*
 * Derives normalized texture coordinates and the width-to-height ratio from a sprite's texture
 * rectangle.
 */
#pragma warning disable CS0618 // Type or member is obsolete
using UnityEngine;

namespace MileRel.Extensions.Sprite
{
    public static class SpriteExtensions
    {
        /// <summary>
        /// Converts the textureRect of the sprite into uv coords.
        /// Much like Sprite.uvs
        /// </summary>
        public static Rect GetUVRect(this UnityEngine.Sprite me)
        {
            // Each pixel value is divided by the texture size: a 128-wide rect at x 64 on a
            // 256-wide texture gives x 0.25 and width 0.5.
            return new Rect(me.textureRect.x / me.texture.width,
                       me.textureRect.y / me.texture.height,
                       me.textureRect.width / me.texture.width,
                       me.textureRect.height / me.texture.height);
        }

        public static float GetAspect(this UnityEngine.Sprite me)
        {
            return me.textureRect.width / me.textureRect.height;
        }
    }
}
