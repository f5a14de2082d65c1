/*
 * Loads the assigned gallery scene on Dispatch, first clearing the text box by passing null text
 * and page; an unset or destroyed scene asset only logs a warning naming this object.
 */
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.UI;
using UnityEngine;

namespace MileRel.Pelbelia
{
    public class GallerySceneDispatcher : MonoBehaviour
    {
        [SerializeField]
        private GalleryScene galleryScene;

        public GalleryScene GalleryScene
        {
            get { return galleryScene; }
            set { galleryScene = value; }
        }

        public void Dispatch()
        {
            if (galleryScene)
            {
                TextBoxProController.Instance.SetTextAndPage(null, null);
                SaveGameManager.LoadGalleryScene(galleryScene);
            }
            else
            {
                Debug.LogWarning("GalleryScene is invalid in " + gameObject.name + ".");
            }
        }
    }
}
