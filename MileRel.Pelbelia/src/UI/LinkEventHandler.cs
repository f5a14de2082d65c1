/*
 * Highlights the TextMeshPro link under the pointer by wrapping its raw markup in a LinkHover
 * style tag. It reports LinkEnter, LinkStay and LinkExit to EventTarget. Tracking is tied to the
 * per-frame Update/Update event and is connected only while the text is enabled. The unhighlighted
 * text is saved on enter and restored on exit.
 */
using MileRel.Pelbelia.InputManager;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MileRel.Pelbelia.UI
{
    public class LinkEventData : EventData
    {
        public TMP_LinkInfo Info;
        public TextMeshProUGUI TextMesh;
    }

    public class LinkEventHandler : MonoBehaviour
    {
        private static readonly Pair<string, string> HighlightStyle = new Pair<string, string>("<style=\"LinkHover\">", "</style>");

        public GameObject EventTarget;
        public TextMeshProUGUI TextMesh;
        public Camera UICamera;

        /// <summary>
        /// Text as it was before the highlight tags were inserted; null means there is nothing to
        /// restore.
        /// </summary>
        private string OriginalText;
        LinkEventData LinkInfoData = new LinkEventData();
        /// <summary>
        /// -1 means no link is under the pointer.
        /// </summary>
        int CurrentLink = -1;
        int LastLink = -1;

        void Start()
        {
            LinkInfoData.TextMesh = TextMesh;

            if (!UICamera)
            {
                var uiCameraGameObject = GameObject.FindGameObjectWithTag("UICamera");
                if (uiCameraGameObject)
                    UICamera = uiCameraGameObject.GetComponent<Camera>();
            }

            EventSystem.Connect(this.gameObject, "SetText", OnSetText);
            EventSystem.Connect(TextMesh.gameObject, "TextEnabled", OnTextEnabled);
            EventSystem.Connect(TextMesh.gameObject, "TextDisabled", OnTextDisabled);

            // The text may already be enabled before these connections exist, so tracking is
            // started by hand here.
            if (TextMesh.isActiveAndEnabled)
                OnTextEnabled(null);
        }

        void OnTextDisabled(EventData obj)
        {
            // Hover tracking runs only while the text is enabled.
            EventSystem.Disconnect(MileRel.GameSession.Game.GameSession, "Update/Update", OnLogicUpdate);
        }

        void OnTextEnabled(EventData obj)
        {
            EventSystem.Connect(MileRel.GameSession.Game.GameSession, "Update/Update", OnLogicUpdate);
        }

        /// <summary>
        /// New text has replaced the highlighted one, so restoring the saved copy on exit would
        /// overwrite it.
        /// </summary>
        void OnSetText(EventData data)
        {
            OriginalText = null;
        }

        /// <summary>
        /// Switching from one link straight to another first restores the old text, then highlights
        /// the new link. ForceMeshUpdate rebuilds textInfo so the next hit test sees the tagged
        /// text.
        /// </summary>
        void OnLogicUpdate(EventData data)
        {
            CurrentLink = TMP_TextUtilities.FindIntersectingLink(TextMesh, PelbeliaInputActions.Instance.UI.Point.ReadValue<Vector2>(), UICamera);

            if (CurrentLink != -1)
            {
                if (CurrentLink != LastLink)
                {
                    if (LastLink != -1)
                    {
                        LinkExit();
                    }

                    LinkInfoData.Info = TextMesh.textInfo.linkInfo[CurrentLink];
                    OriginalText = TextMesh.text;

                    int startIndex;
                    int length;
                    GetStartIndexAndLengthFromLinkInfo(LinkInfoData.Info, out startIndex, out length);

                    TextMesh.text = InsertPairedTag(TextMesh.text, HighlightStyle.First, HighlightStyle.Second, startIndex, length);
                    TextMesh.ForceMeshUpdate();

                    EventSystem.DispatchEvent(EventTarget, "LinkEnter", LinkInfoData);
                }
                else
                {
                    LinkInfoData.Info = TextMesh.textInfo.linkInfo[CurrentLink];
                    EventSystem.DispatchEvent(EventTarget, "LinkStay", LinkInfoData);
                }
            }
            else if (LastLink != -1)
            {
                LinkExit();
            }
            LastLink = CurrentLink;
        }

        void LinkExit()
        {
            if (OriginalText != null)
            {
                TextMesh.text = OriginalText;
                TextMesh.ForceMeshUpdate();
            }

            EventSystem.DispatchEvent(EventTarget, "LinkExit", LinkInfoData);
        }

        /// <summary>
        /// Works back from the link id to the start of the opening tag and forward to the end of
        /// the closing tag, for quoted or bare ids. For &lt;link="id"&gt;word&lt;/link&gt; the id
        /// starts at 7: 7-2-5 gives start 0, and 7+2+2+4+7-0 gives length 22. For
        /// &lt;link=id&gt;word&lt;/link&gt; the values are start 0 and length 20.
        /// </summary>
        private static void GetStartIndexAndLengthFromLinkInfo(TMP_LinkInfo info, out int startIndex, out int length)
        {
            string text = info.textComponent.text;
            startIndex = info.linkIdFirstCharacterIndex;
            if (text[startIndex - 1] == '=')
            {
                startIndex = startIndex - 1;
            }
            else
            {
                startIndex = startIndex - "=\"".Length;
            }
            startIndex = startIndex - "<link".Length;

            length = info.linkIdFirstCharacterIndex;
            length = length + info.linkIdLength;
            if (text[length] == '>')
            {
                length = length + 1;
            }
            else
            {
                length = length + "\">".Length;
            }
            length = length + info.linkTextLength;
            length = length + "</link>".Length;
            length = length - startIndex;
        }

        /// <summary>
        /// The end tag is inserted first, so startIndex still points at the same character when the
        /// begin tag goes in.
        /// </summary>
        private static string InsertPairedTag(string text, string beginTag, string endTag, int startIndex, int lengthBetween)
        {
            text = text.Insert(startIndex + lengthBetween, endTag);
            return text.Insert(startIndex, beginTag);
        }

        private static string RemovePairedTag(string text, string beginTag, string endTag, int startIndex, int lengthBetween)
        {
            text = text.Remove(startIndex, beginTag.Length);
            return text.Remove((startIndex + lengthBetween), endTag.Length);
        }
    }
}
