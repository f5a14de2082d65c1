/*
 * Mirrors one sprite property onto another: on enable, on every inspector change, and each time a
 * camera is about to render the object, the value read from FromProp is written into ToProp.
 */
using MileRel.SaveableFile;
using MileRel.Pelbelia.ScriptableObjects;
using UnityEngine;

namespace MileRel.Pelbelia
{
    [ExecuteAlways]
    public class MatchSpriteProperty : MonoBehaviour
    {
        public SpritePropertyDelegate FromProp;
        public SpritePropertyDelegate ToProp;

        private void OnEnable()
        {
            CopyTo();
        }

        private void OnWillRenderObject()
        {
            CopyTo();
        }

        private void OnValidate()
        {
            CopyTo();
        }

        public void CopyTo()
        {
            // When either delegate is unassigned or cannot read or write, the component does
            // nothing.
            if (FromProp != null && ToProp != null
                                && FromProp.CanGet
                                && ToProp.CanSet
                )
            {
                ToProp.SetValue(FromProp.GetValue());
            }
        }
    }
}
