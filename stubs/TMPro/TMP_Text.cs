// Stand-in for TextMeshPro's text components written for this build: the text is parsed for its rich-text tags into
// textInfo (characters, words, pages, links) and laid out in a plain fixed-advance grid; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public int pageNumber;
        public Vector3 bottomLeft, topRight;
    }

    public struct TMP_PageInfo
    {
        public int firstCharacterIndex;
        public int lastCharacterIndex;
    }

    public struct TMP_LinkInfo
    {
        public TMP_Text textComponent;
        public int linkIdFirstCharacterIndex;
        public int linkIdLength;
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;
        internal string m_Id, m_Text;
        public string GetLinkID() => m_Id;
        public string GetLinkText() => m_Text;
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount, wordCount, pageCount, linkCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        // One entry more than pageCount, so reading the page after the last gives an empty page.
        public TMP_PageInfo[] pageInfo = new TMP_PageInfo[1];
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
        public TMP_TextInfo(TMP_Text component) { textComponent = component; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        /// <summary>Stand-in setting: a page holds at most this many characters, breaking after the last space
        /// within it when there is one; a &lt;page&gt; tag also starts a new page.</summary>
        public static int CharactersPerPage = 300;

        static readonly HashSet<string> s_Tags = new HashSet<string> {
            "b", "i", "u", "s", "sup", "sub", "mark", "color", "alpha", "size", "font", "font-weight", "material", "style", "link", "page",
            "sprite", "br", "noparse", "nobr", "align", "cspace", "indent", "line-indent", "line-height", "margin", "mspace", "pos",
            "rotate", "voffset", "width", "space", "lowercase", "uppercase", "allcaps", "smallcaps", "gradient" };

        [SerializeField] protected string m_text = "";
        [SerializeField] FontStyles m_fontStyle;
        [SerializeField] float m_fontSize = 36f;
        [SerializeField] float m_lineSpacing;
        [SerializeField] Vector4 m_margin;
        [SerializeField] bool m_isRichText = true;
        [SerializeField] TMP_FontAsset m_fontAsset;
        [SerializeField] Material m_sharedMaterial;
        [SerializeField] int m_maxVisibleCharacters = 99999;
        [SerializeField] int m_maxVisibleWords = 99999;
        [SerializeField] int m_pageToDisplay = 1;
        TMP_TextInfo m_textInfo;
        string m_parsed = "";

        public bool havePropertiesChanged { get; set; } = true;

        public virtual string text { get => m_text; set { if (m_text == value) return; m_text = value ?? ""; havePropertiesChanged = true; } }
        public void SetText(string sourceText) => text = sourceText;
        public FontStyles fontStyle { get => m_fontStyle; set => m_fontStyle = value; }
        public float fontSize { get => m_fontSize; set { m_fontSize = value; havePropertiesChanged = true; } }
        public float lineSpacing { get => m_lineSpacing; set { m_lineSpacing = value; havePropertiesChanged = true; } }
        public Vector4 margin { get => m_margin; set { m_margin = value; havePropertiesChanged = true; } }
        public bool richText { get => m_isRichText; set { m_isRichText = value; havePropertiesChanged = true; } }
        public TMP_FontAsset font { get => m_fontAsset != null ? m_fontAsset : (m_fontAsset = TMP_Settings.defaultFontAsset); set => m_fontAsset = value; }
        public Material fontSharedMaterial { get => m_sharedMaterial; set => m_sharedMaterial = value; }
        public int maxVisibleCharacters { get => m_maxVisibleCharacters; set => m_maxVisibleCharacters = value; }
        public int maxVisibleWords { get => m_maxVisibleWords; set => m_maxVisibleWords = value; }
        public int pageToDisplay { get => m_pageToDisplay; set => m_pageToDisplay = value; }

        // Read while stale, the info is rebuilt first, as a rendered frame would have done.
        public TMP_TextInfo textInfo { get { if (havePropertiesChanged || m_textInfo == null) ForceMeshUpdate(); return m_textInfo; } }
        public string GetParsedText() { var _ = textInfo; return m_parsed; }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            havePropertiesChanged = false;
            var info = new TMP_TextInfo(this);
            var chars = new List<TMP_CharacterInfo>();
            var parsed = new StringBuilder();
            var links = new List<TMP_LinkInfo>();
            var pageBreaks = new HashSet<int>();
            string s = m_text ?? "";
            bool noparse = false;
            int openLink = -1;
            void Add(char c, int index) { chars.Add(new TMP_CharacterInfo { character = c, index = index }); parsed.Append(c); }
            void CloseLink()
            {
                var l = links[openLink];
                l.linkTextLength = chars.Count - l.linkTextfirstCharacterIndex;
                l.m_Text = parsed.ToString(l.linkTextfirstCharacterIndex, l.linkTextLength);
                links[openLink] = l;
                openLink = -1;
            }
            for (int i = 0; i < s.Length; i++)
            {
                if (m_isRichText && s[i] == '<' && TryTag(s, i, noparse, out int end, out string name, out bool closing))
                {
                    if (name == "br") Add('\n', i);
                    else if (name == "sprite") Add('\u25A1', i);
                    else if (name == "page") pageBreaks.Add(chars.Count);
                    else if (name == "noparse") noparse = !closing;
                    else if (name == "link")
                    {
                        if (openLink >= 0) CloseLink();
                        if (!closing)
                        {
                            int idStart = s.IndexOf('=', i, end - i) + 1;
                            int idEnd = end;
                            if (idStart <= 0) idStart = end;
                            else if (s[idStart] == '"' || s[idStart] == '\'') { idEnd = s.IndexOf(s[idStart], idStart + 1, end - idStart - 1); idStart++; if (idEnd < 0) idEnd = end; }
                            links.Add(new TMP_LinkInfo { textComponent = this, linkIdFirstCharacterIndex = idStart, linkIdLength = idEnd - idStart, m_Id = s.Substring(idStart, idEnd - idStart), linkTextfirstCharacterIndex = chars.Count });
                            openLink = links.Count - 1;
                        }
                    }
                    i = end;
                    continue;
                }
                Add(s[i], i);
            }
            if (openLink >= 0) CloseLink();

            // Pages by the stand-in's character count or by <page>, then each page laid out from the rect's top-left in a
            // grid of half-em advances and em-high lines, wrapping at the rect's width.
            var pages = new List<TMP_PageInfo>();
            int start = 0, n = chars.Count;
            for (int k = 0; k <= n; k++)
            {
                bool forced = k < n && k > start && pageBreaks.Contains(k);
                bool full = k < n && CharactersPerPage > 0 && k - start >= CharactersPerPage;
                if (k < n && !forced && !full) continue;
                int last = k - 1;
                if (full && !forced)
                    for (int w = k - 1; w > start; w--)
                        if (char.IsWhiteSpace(chars[w].character)) { last = w; break; }
                if (last >= start) pages.Add(new TMP_PageInfo { firstCharacterIndex = start, lastCharacterIndex = last });
                if (k == n) break;
                start = last + 1;
                k = last;
            }
            Rect r = rectTransform != null ? rectTransform.rect : new Rect(0, 0, 0, 0);
            float left = r.xMin + m_margin.x, top = r.yMax - m_margin.y, width = r.width - m_margin.x - m_margin.z;
            float advance = m_fontSize * 0.5f, lineHeight = m_fontSize * (1f + m_lineSpacing / 100f);
            for (int p = 0; p < pages.Count; p++)
            {
                float x = 0;
                int pageLine = 0;
                for (int c = pages[p].firstCharacterIndex; c <= pages[p].lastCharacterIndex; c++)
                {
                    var ci = chars[c];
                    if (ci.character != '\n' && x > 0 && x + advance > width) { x = 0; pageLine++; }
                    ci.pageNumber = p;
                    ci.bottomLeft = new Vector3(left + x, top - (pageLine + 1) * lineHeight);
                    ci.topRight = ci.character == '\n' ? ci.bottomLeft : new Vector3(left + x + advance, top - pageLine * lineHeight);
                    chars[c] = ci;
                    if (ci.character == '\n') { x = 0; pageLine++; }
                    else x += advance;
                }
            }

            int words = 0;
            for (int c = 0; c < n; c++)
                if (char.IsLetterOrDigit(chars[c].character) && (c == 0 || !(char.IsLetterOrDigit(chars[c - 1].character) || chars[c - 1].character == '\''))) words++;

            info.characterCount = n;
            info.characterInfo = chars.ToArray();
            info.wordCount = words;
            info.pageCount = pages.Count;
            pages.Add(default);
            info.pageInfo = pages.ToArray();
            info.linkCount = links.Count;
            info.linkInfo = links.ToArray();
            m_textInfo = info;
            m_parsed = parsed.ToString();
        }

        // A tag is a known name (or a #colour) between < and > with no < inside; anything else is literal text. Inside
        // <noparse> only its closing tag counts.
        static bool TryTag(string s, int i, bool noparse, out int end, out string name, out bool closing)
        {
            name = null;
            closing = false;
            end = s.IndexOf('>', i + 1);
            if (end < 0) return false;
            int lt = s.IndexOf('<', i + 1, end - i - 1);
            if (lt >= 0) return false;
            string inner = s.Substring(i + 1, end - i - 1);
            closing = inner.StartsWith("/");
            if (closing) inner = inner.Substring(1);
            int stop = inner.IndexOfAny(new[] { '=', ' ' });
            name = (stop < 0 ? inner : inner.Substring(0, stop)).ToLowerInvariant();
            if (noparse) return closing && name == "noparse";
            return s_Tags.Contains(name) || (name.StartsWith("#") && !closing);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public static class TMP_TextUtilities
    {
        // The index of the link that has a character of the shown page under the pointer, or -1.
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            var info = text.textInfo;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(text.rectTransform, position, camera, out Vector2 p)) return -1;
            for (int l = 0; l < info.linkCount; l++)
            {
                var link = info.linkInfo[l];
                for (int c = link.linkTextfirstCharacterIndex; c < link.linkTextfirstCharacterIndex + link.linkTextLength; c++)
                {
                    var ci = info.characterInfo[c];
                    if (ci.pageNumber == text.pageToDisplay - 1 && p.x >= ci.bottomLeft.x && p.x < ci.topRight.x && p.y >= ci.bottomLeft.y && p.y < ci.topRight.y) return l;
                }
            }
            return -1;
        }
    }
}
