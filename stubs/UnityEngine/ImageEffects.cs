// Stand-in for the standard image effect Blur (UnityStandardAssets.ImageEffects) in the form the game calls it
// (a public material and a static RenderWithParams), written for this build: nothing is drawn; the last
// parameters are kept.
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    public class Blur : MonoBehaviour
    {
        Material m_Material;
        public Material material => m_Material ?? (m_Material = new Material((Shader)null));

        /// <summary>Not the asset's API: the iterations and spread of the last blur.</summary>
        public static (float iterations, float spread) LastBlur { get; private set; }

        public static void RenderWithParams(RenderTexture source, RenderTexture destination, Material material, float iterations, float spread) => LastBlur = (iterations, spread);
    }
}
