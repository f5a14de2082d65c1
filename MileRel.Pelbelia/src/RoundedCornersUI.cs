/*
 * Drives the rounded-corners shader for a UI Image, keeping the four radii packed into a Rect and
 * sending the image's size as a ratio of a reference BaseSize. The MyImage getter finds the Image
 * lazily and makes sure its material uses the shader on every access. The radius setters, OnEnable
 * and the layout's dimension callback all go through MyImage to push their values. OnEnable runs
 * the dimension handler and then writes all four radii, so a freshly enabled image starts with the
 * material in sync.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace MileRel.Pelbelia
{
    [ExecuteInEditMode]
    [RequireComponent (typeof(Image))]
    public class RoundedCornersUI : UIBehaviour
    {
        #region Constants

        private const string DefaultShaderPath = "Custom/RoundedCorners";
        private const string TopLeftName = "_TopLeftRadius";
        private const string TopRightName = "_TopRightRadius";
        private const string BottomLeftName = "_BottomLeftRadius";
        private const string BottomRightName = "_BottomRightRadius";

        #endregion

        /// <summary>
        /// Radii live in the Corners rect instead of separate fields; each setter updates one
        /// component of it and pushes that value to the image's material through MyImage.
        /// </summary>
        public float TopLeft
        {
            get
            {
                return Corners.x;
            }
            set
            {
                Corners.x = value;
                MyImage.material.SetFloat(TopLeftName, TopLeft);
            }
        }

        public float TopRight
        {
            get
            {
                return Corners.y;
            }
            set
            {
                Corners.y = value;
                MyImage.material.SetFloat(TopRightName, TopRight);
            }
        }

        public float BottomLeft
        {
            get
            {
                return Corners.width;
            }
            set
            {
                Corners.width = value;
                MyImage.material.SetFloat(BottomLeftName, BottomLeft);
            }
        }

        public float BottomRight
        {
            get
            {
                return Corners.height;
            }
            set
            {
                Corners.height = value;
                MyImage.material.SetFloat(BottomRightName, BottomRight);
            }
        }

        /// <summary>
        /// The values passed to the material are radii as a percentage of the test image, 
        /// which is how we estimate the dimensions on an image. This variable is what is used to 
        /// define the "test" dimensions.
        /// </summary>
        [Range(0, 1000)]
        public float BaseSize = 100;
        /// <summary>
        /// x: top left
        /// 
        /// y: top right
        /// 
        /// width: bottom left
        /// 
        /// height: bottom right
        /// </summary>
        public Rect Corners = new Rect(.12f, .12f, .12f, .12f);

        /// <summary>
        /// Cached references; the properties below fill them with GetComponent when they are empty,
        /// so they can be left unassigned in the inspector.
        /// </summary>
        [SerializeField] protected Image _MyImage;
        [SerializeField] protected RectTransform _MyTransform;

        protected Image MyImage
        {
            get
            {
                if (!_MyImage)
                {
                    _MyImage = GetComponent<Image>();
                }

                // Runs on every access, not only the first, so each setter or resize checks the
                // shader again; a material already using it is kept, otherwise a new one replaces
                // it.
                Shader MyShader = Shader.Find(DefaultShaderPath);
                if (MyShader)
                {
                    if (!_MyImage.material || _MyImage.material.shader != MyShader)
                    {
                        _MyImage.material = new Material(MyShader);
                    }
                }

                return _MyImage;
            }
        }

        protected RectTransform MyTransform
        {
            get
            {
                if (!_MyTransform)
                {
                    _MyTransform = GetComponent<RectTransform>();
                }

                return _MyTransform;
            }
        }

        /// <summary>
        /// The UI layout calls this when the RectTransform's size changes, so the shader gets the
        /// new size relative to BaseSize.
        /// </summary>
        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            // Scale is rect size over BaseSize: a 250 by 50 rect with BaseSize 100 sends _ScaleX
            // 2.5 and _ScaleY 0.5.
            MyImage.material.SetFloat("_ScaleX", MyTransform.rect.width / BaseSize);
            MyImage.material.SetFloat("_ScaleY", MyTransform.rect.height / BaseSize);


        }

        protected override void OnEnable()
        {
            // Pushes the current size and radii on enable, since no dimension change or setter
            // has run yet.
            OnRectTransformDimensionsChange();
            MyImage.material.SetFloat(TopLeftName, TopLeft);
            MyImage.material.SetFloat(TopRightName, TopRight);
            MyImage.material.SetFloat(BottomLeftName, BottomLeft);
            MyImage.material.SetFloat(BottomRightName, BottomRight);
        }
    }
}
