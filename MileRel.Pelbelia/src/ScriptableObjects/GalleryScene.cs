/*
 * Wraps one TextAsset in a ScriptableObject. Create is the only way to set that asset from code,
 * since the field is private.
 */
using UnityEngine;

namespace MileRel.Pelbelia.ScriptableObjects
{
    public class GalleryScene : ScriptableObject
    {
        [SerializeField] private TextAsset textAsset = null;

        public static GalleryScene Create(TextAsset textAsset)
        {
            var scene = CreateInstance<GalleryScene>();
            scene.textAsset = textAsset;
            return scene;
        }

        public TextAsset TextAsset => textAsset;
    }
}
