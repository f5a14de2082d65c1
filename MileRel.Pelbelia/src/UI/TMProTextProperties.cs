/*
 * Wraps a TMP_Text on the same GameObject and exposes its colour as an HTML string and its bold,
 * italic and underline styles as separate bools, so each can be read or set on its own. Every
 * property goes through TextComp, which finds the component on first use.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace MileRel.Pelbelia.UI
{
    public class TMProTextProperties : MonoBehaviour
    {
        [SerializeField]
        protected TMP_Text _TextComp;
        /// <summary>
        /// The Unity null check makes the getter look the component up again whenever the field is
        /// unassigned or its component was destroyed; a value that has been set is kept until then.
        /// </summary>
        public TMP_Text TextComp
        {
            get
            {
                if (!_TextComp)
                {
                    _TextComp = GetComponent<TMP_Text>();
                }

                return _TextComp;
            }
            set
            {
                _TextComp = value;
            }
        }

        /// <summary>
        /// The string read back includes alpha, e.g. opaque red gives "#FF0000FF"; a string that
        /// fails to parse leaves the colour unchanged.
        /// </summary>
        public string TextColorHTML
        {
            get
            {
                return "#" + ColorUtility.ToHtmlStringRGBA(TextComp.color);
            }

            set
            {
                Color output;
                if (ColorUtility.TryParseHtmlString(value, out output))
                {
                    TextComp.color = output;
                }
            }
        }

        /// <summary>
        /// Tests and flips only the Bold flag, so other styles survive: clearing Bold from
        /// Bold|Italic leaves Italic. Italic and Underline work the same way.
        /// </summary>
        public bool Bold
        {
            get
            {
                return ((FontStyles.Bold & TextComp.fontStyle) != 0);
            }
            set
            {
                if (value)
                {
                    TextComp.fontStyle |= FontStyles.Bold;
                }
                else
                {
                    TextComp.fontStyle &= ~FontStyles.Bold;
                }
            }
        }
        public bool Italic
        {
            get
            {
                return ((FontStyles.Italic & TextComp.fontStyle) != 0);
            }
            set
            {
                if (value)
                {
                    TextComp.fontStyle |= FontStyles.Italic;
                }
                else
                {
                    TextComp.fontStyle &= ~FontStyles.Italic;
                }
            }
        }
        public bool Underline
        {
            get
            {
                return ((FontStyles.Underline & TextComp.fontStyle) != 0);
            }
            set
            {
                if (value)
                {
                    TextComp.fontStyle |= FontStyles.Underline;
                }
                else
                {
                    TextComp.fontStyle &= ~FontStyles.Underline;
                }
            }
        }
    }
}
