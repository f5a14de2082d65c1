/*
 * Keeps a renderer's material on the rounded-corners shader and feeds that shader per-corner radii
 * and the object's scale. Awake swaps in a fresh material when the current one is missing or uses
 * another shader, then seeds the four radius fields from whatever material is on the renderer. The
 * property setters write each new radius back to the material, and Update pushes the x and y scale
 * every frame.
 */
using UnityEngine;

namespace MileRel.Pelbelia
{
    [ExecuteInEditMode]
    [RequireComponent (typeof(Renderer))]
    public class RoundedCorners : MonoBehaviour
    {
        #region Constants

        private const string DefaultShaderPath = "Custom/RoundedCorners";
        private const string TopLeftName = "_TopLeftRadius";
        private const string TopRightName = "_TopRightRadius";
        private const string BottomLeftName = "_BottomLeftRadius";
        private const string BottomRightName = "_BottomRightRadius";

        #endregion

        #region Serialized fields

        /// <summary>
        /// Awake overwrites these from the material, so the values set in the inspector are
        /// replaced by what the material already holds.
        /// </summary>
        [SerializeField] private float _TopLeft = 0;
        [SerializeField] private float _TopRight = 0;
        [SerializeField] private float _BottomLeft = 0;
        [SerializeField] private float _BottomRight = 0;

        [SerializeField] private Renderer MyRenderer;

        #endregion

        #region Properties

        /// <summary>
        /// Each setter stores the radius, then reads it back through the getter and writes it to
        /// the shared material, so every renderer using that same material sees the change.
        /// </summary>
        public float TopLeft
        {
            get
            {
                return _TopLeft;
            }
            set
            {
                _TopLeft = value;
                MyRenderer.sharedMaterial.SetFloat(TopLeftName, TopLeft);
            }
        }

        public float TopRight
        {
            get
            {
                return _TopRight;
            }
            set
            {
                _TopRight = value;
                MyRenderer.sharedMaterial.SetFloat(TopRightName, TopRight);
            }
        }

        public float BottomLeft
        {
            get
            {
                return _BottomLeft;
            }
            set
            {
                _BottomLeft = value;
                MyRenderer.sharedMaterial.SetFloat(BottomLeftName, BottomLeft);
            }
        }

        public float BottomRight
        {
            get
            {
                return _BottomRight;
            }
            set
            {
                _BottomRight = value;
                MyRenderer.sharedMaterial.SetFloat(BottomRightName, BottomRight);
            }
        }

        #endregion

        #region MonoBehaviour methods

        private void Awake()
        {
            MyRenderer = GetComponent<Renderer>();

            // If the shader can't be found, the existing material is kept as it is and the radii
            // below are still read from it.
            Shader MyShader = Shader.Find(DefaultShaderPath);
            if (MyShader)
            {
                // A new material is made only when there is none or it uses another shader, so a
                // material already on this shader keeps its radii for the reads below.
                if (!MyRenderer.sharedMaterial || MyRenderer.sharedMaterial.shader != MyShader)
                {
                    MyRenderer.sharedMaterial = new Material(MyShader);
                }
            }

            // Read the initial radii from the material
            _TopLeft = MyRenderer.sharedMaterial.GetFloat(TopLeftName);
            _TopRight = MyRenderer.sharedMaterial.GetFloat(TopRightName);
            _BottomLeft = MyRenderer.sharedMaterial.GetFloat(BottomLeftName);
            _BottomRight = MyRenderer.sharedMaterial.GetFloat(BottomRightName);
        }

        /// <summary>
        /// Scale is sent every frame rather than on change; for example, a transform scaled to (2,
        /// 0.5, 1) sets _ScaleX to 2 and _ScaleY to 0.5.
        /// </summary>
        private void Update()
        {
            MyRenderer.sharedMaterial.SetFloat("_ScaleX", transform.localScale.x);
            MyRenderer.sharedMaterial.SetFloat("_ScaleY", transform.localScale.y);
        }

        #endregion
    }
}
