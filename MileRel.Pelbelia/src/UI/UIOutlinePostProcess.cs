/*
 * Draws a coloured outline around UI on the UIOutline layer while HighlightedUICount is above zero
 * and no dialogue is running. A hidden camera set up like this object's camera renders that layer
 * to a transparent texture; the result is resized and drawn back over the frame through a material
 * built from PostOutlineShader. Awake must create the camera and material before Start and
 * OnValidate set them up.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using MileRel.Pelbelia.ScriptableObjects;

namespace MileRel.Pelbelia.UI
{
    public class UIOutlinePostProcess : MonoBehaviour
    {
        public const string UIOutlineLayer = "UIOutline";

        public Shader PostOutlineShader;

        public Canvas outlineCanvas;
        CanvasScaler outlineCanvasScalar;
        
        public Color OutlineColor = Color.yellow;
        public float BlurIntensity = 1f;

        Material _outlineMaterial;

        int _outlineLayer;

        Camera Cam;

        Camera _outlineCamera;

        RenderTexture OutlineTex;

        /// <summary>
        /// Only read here; a count above zero turns the effect on.
        /// </summary>
        public static int HighlightedUICount { get; set; }

        // Called when the script first evaluates
        public void Awake()
        {
            _outlineLayer = LayerMask.NameToLayer(UIOutlineLayer);

            _outlineCamera = new GameObject("OutlineCamera").AddComponent<Camera>();
            _outlineCamera.transform.parent = this.transform;

            _outlineMaterial = new Material(PostOutlineShader);

            outlineCanvasScalar = outlineCanvas.GetComponent<CanvasScaler>();
            Cam = GetComponent<Camera>();
        }

        void Start()
        {
            // Runs the setup once after Awake has created the camera and material it configures.
            OnValidate();
        }

        // Used to update the various cameras
        void UpdateCameras()
        {
            // Null checks let OnValidate run on inspector edits before Awake has created these
            // objects.
            if (_outlineCamera)
            {
                ConfigureOutlineCamera();
            }
        }

        // Makes the OutlineCamera proper
        void ConfigureOutlineCamera()
        {
            DefaultEffectConfiguration(_outlineCamera);
            // Renders only the outline layer; for layer 8 the mask is 256.
            _outlineCamera.cullingMask = 1 << _outlineLayer;
        }

        // Setup the given camera to be a secondary option for hovering outline and UI clipping
        void DefaultEffectConfiguration(Camera cam)
        {
            // Disabled so Unity never renders it on its own; it renders only through the Render
            // call below, and it clears to transparent so only outline-layer pixels have alpha.
            cam.enabled = false;
            cam.CopyFrom(Cam);
            cam.clearFlags = CameraClearFlags.Color;
            cam.backgroundColor = Color.clear;
            cam.rect = new Rect(0f, 0f, 1f, 1f);
        }      

        private RenderTexture TempTexture(int width, int height)
        {
            // Each texture taken here is handed back with ReleaseTemporary in the same frame.
            return RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.Default);
        }

        void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            if (HighlightedUICount > 0 &&
               !Yarn.DialogueManager.Instance.IsDialogueRunning)
            {
                RenderTexture tempRT = TempTexture(source.width, source.height);
                _outlineCamera.targetTexture = tempRT;

                //hide regular UI from outline camera
                Canvas[] orgCanvases = FindObjectsByType<Canvas>(FindObjectsSortMode.None).Where((canvas) => canvas.worldCamera == Cam).ToArray();

                foreach (Canvas canv in orgCanvases)
                {
                    canv.worldCamera = _outlineCamera;
                }

                _outlineCamera.Render();

                //show UI again
                foreach (Canvas canv in orgCanvases)
                {
                    canv.worldCamera = Cam;
                }

                var bestOutlineResolution = GraphicsSettings.GetBestOutlineResolution();
                RenderTexture blurryTempRT = TempTexture(bestOutlineResolution.x, bestOutlineResolution.y);
                // Copying into a texture sized by GraphicsSettings rescales the outline before the
                // material draws it onto source.
                Graphics.Blit(tempRT, blurryTempRT);
                RenderTexture.ReleaseTemporary(tempRT);

                Graphics.Blit(blurryTempRT, source, _outlineMaterial);
                RenderTexture.ReleaseTemporary(blurryTempRT);
            }

            _outlineCamera.targetTexture = source;
            Graphics.Blit(source, destination);
        }

        void OnValidate()
        {
            UpdateCameras();


            if (_outlineMaterial)
            {
                _outlineMaterial.SetColor("_OutlineColor", OutlineColor);
                _outlineMaterial.SetFloat("_BlurIntensity", BlurIntensity);
            }
        }
    }
}
