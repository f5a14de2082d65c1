using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MileRel.Pelbelia.UI
{
    /// <summary>
    /// Shows a face, chosen by sprite name, in the dialogue UI's portrait image.
    /// </summary>
    public class PortraitLogic : MonoBehaviour
    {
        public static PortraitLogic Instance { get; private set; }

        public Image Portrait;
        public List<Sprite> Faces = new List<Sprite>();

        private void Awake() => Instance = this;

        /// <summary>
        /// An unknown name is logged and leaves the portrait as it was.
        /// </summary>
        public void SetFace(string faceName)
        {
            var face = Faces.Find(x => x && x.name == faceName);
            if (!face)
            {
                Debug.LogWarning("No portrait face named '" + faceName + "'");
                return;
            }
            Portrait.sprite = face;
            Portrait.enabled = true;
        }

        public void ClearFace()
        {
            Portrait.sprite = null;
            Portrait.enabled = false;
        }
    }
}
