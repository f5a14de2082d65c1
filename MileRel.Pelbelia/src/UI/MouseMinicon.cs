/*
 * Replaces the system cursor with a sprite that follows the pointer, and exposes that state
 * through static members so other code can query or highlight it. Session events drive it:
 * GameLoaded and ResetState clear the sprite, SetMinicon sets it, DialogueStarted hides the object
 * unless the Yarn variable ShowMiniconWithDialogue is true, and DialogueClosed shows it again.
 * While a sprite is set, the image tracks the pointer every frame and the system cursor is hidden.
 * Highlighting moves the object onto the UIOutline layer and keeps
 * UIOutlinePostProcess.HighlightedUICount in step, counting the minicon only while it is active.
 */
using MileRel.Pelbelia.InputManager;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.Yarn;
using UnityEngine;
using UnityEngine.UI;

namespace MileRel.Pelbelia.UI
{
    public class MouseMinicon : MonoBehaviour
    {
        public static Vector2 DefaultOffset = new(0.5f, 0.5f);

        public Camera UICamera;

        public Image MiniconImage;
        public Image MiniconCollider;

        /// <summary>
        /// Set in Awake to this object; with several instances the last Awake wins.
        /// </summary>
        public static GameObject MiniconObject { get; private set; }

        /// <summary>
        /// True while a sprite is shown; cleared when the object is disabled.
        /// </summary>
        public static bool MiniconActive { get; private set; }

        private static int OriginalLayer;
        private static int OutlineLayer;

        public static bool MiniconHighlight
        {
            get => MiniconObject && MiniconObject.layer == OutlineLayer;
            set
            {
                // Setting the current value again returns early, so the outline counter is never
                // adjusted twice for one change.
                if (value == MiniconHighlight || !MiniconObject) return;

                if (value)
                {
                    OriginalLayer = MiniconObject.layer;
                    MiniconObject.layer = OutlineLayer;
                    // The counter only includes the minicon while it is active; SetMinicon adds or
                    // removes it when a sprite appears or is cleared during a highlight.
                    if (MiniconActive) UIOutlinePostProcess.HighlightedUICount++;
                }
                else
                {
                    MiniconObject.layer = OriginalLayer;
                    if (MiniconActive) UIOutlinePostProcess.HighlightedUICount--;
                }
            }
        }

        public static bool MiniconIsRaycastTarget
        {
            get
            {
                var raycaster = MiniconObject?.GetComponent<GraphicRaycaster>();
                return raycaster && raycaster.enabled;
            }
            set
            {
                var raycaster = MiniconObject?.GetComponent<GraphicRaycaster>();
                if (raycaster) raycaster.enabled = value;
            }
        }

        public static Vector2 Offset
        {
            // The offset is the RectTransform pivot, so it needs MiniconObject set and holding a
            // RectTransform.
            get => ((RectTransform)MiniconObject.transform).pivot;
            set => ((RectTransform)MiniconObject.transform).pivot = value;
        }

        public static void SetPivot(Sprite sprite)
        {
            Vector2 offset = DefaultOffset;
            if (sprite)
            {
                // Sprite pivots are in pixels, and dividing by the rect size normalises them:
                // pivot (16, 48) on a 64x64 sprite gives (0.25, 0.75).
                offset = sprite.pivot;
                offset.x /= sprite.rect.width;
                offset.y /= sprite.rect.height;
            }
            Offset = offset;
        }

        private void Awake()
        {
            // The object and outline layer are stored before SetMinicon runs, because SetMinicon
            // reads MiniconHighlight, which compares against OutlineLayer.
            MiniconObject = this.gameObject;
            OutlineLayer = LayerMask.NameToLayer("UIOutline");
            SetMinicon(MiniconImage.sprite);
            EventSystem.Connect(MileRel.GameSession.Game.GameSession, "GameLoaded", OnGameLoaded);
            EventSystem.Connect(MileRel.GameSession.Game.GameSession, "ResetState", OnGameLoaded);
            EventSystem.Connect(MileRel.GameSession.Game.GameSession, "SetMinicon", OnSetMinicon);
            EventSystem.Connect(MileRel.GameSession.Game.GameSession, "SetMiniconRaycastTarget", OnSetMiniconRaycastTarget);
            EventSystem.Connect(MileRel.GameSession.Game.GameSession, "DialogueStarted", OnDialogueStarted);
            EventSystem.Connect(MileRel.GameSession.Game.GameSession, "DialogueClosed", OnDialogueEnded);
        }

        private void OnDialogueStarted(EventData obj)
        {
            // Hides the object unless the variable exists and is true, so a missing variable also
            // hides it.
            if (!(VariableStorage.TryGetVariable("ShowMiniconWithDialogue", out global::Yarn.Value showMiniconWithDialogue) && showMiniconWithDialogue.AsBool))
                this.gameObject.SetActive(false);
        }

        private void OnDialogueEnded(EventData obj) => this.gameObject.SetActive(true);

        private void OnSetMinicon(EventData obj)
        {
            var sprite = (Sprite)(obj as EventData<Sprite>);
            SetMinicon(sprite);
        }

        private void OnGameLoaded(EventData obj)
        {
            SetMinicon(null);
        }

        private void SetMinicon(Sprite sprite)
        {
            // Adds one when a sprite appears and removes one when it is cleared, both only while
            // highlighted. Swapping one sprite for another leaves the count unchanged.
            if (((!MiniconImage.sprite && sprite) || (!sprite && MiniconImage.sprite)) && MiniconHighlight)
                UIOutlinePostProcess.HighlightedUICount += sprite ? 1 : -1;

            // A sprite set during dialogue makes the object visible again when the variable allows
            // it.
            if (VariableStorage.TryGetVariable("ShowMiniconWithDialogue", out global::Yarn.Value showMiniconWithDialogue) && showMiniconWithDialogue.AsBool)
                this.gameObject.SetActive(true);

            // A Sprite converts to bool by being non-null: a null sprite disables the image and
            // collider, shows the system cursor and marks the minicon inactive.
            MiniconImage.enabled = sprite;
            MiniconCollider.gameObject.SetActive(sprite);
            MiniconImage.sprite = sprite;
            Cursor.visible = !sprite;
            MiniconActive = sprite;
            // Snaps to the pointer at once, so the new sprite is never drawn at its old position.
            MoveToMousePos();
        }
        private void OnSetMiniconRaycastTarget(EventData eventData)
        {
            bool raycastTarget = (eventData as EventData<bool>).value;
            MiniconImage.raycastTarget = raycastTarget;
            MiniconCollider.raycastTarget = raycastTarget;
        }

        private void Update()
        {
            if (MiniconImage.sprite) MoveToMousePos();
        }
        private void MoveToMousePos()
        {
            // The pointer's screen position is converted through the UI camera and given the
            // image's current z, so only x and y move.
            float z = MiniconImage.gameObject.transform.position.z;
            var mousePosInWorld = UICamera.ScreenToWorldPoint(PelbeliaInputActions.Instance.UI.Point.ReadValue<Vector2>());
            mousePosInWorld.z = z;
            MiniconImage.gameObject.transform.position = mousePosInWorld;
        }

        private void OnDisable()
        {
            Cursor.visible = true;
            MiniconActive = false;
        }

        // This prevents the minicon from reverting to inactive if user clicks off of window
        private void OnApplicationFocus(bool focus)
        {
            if (focus && MiniconActive)
                Cursor.visible = false;
        }

        private void OnEnable()
        {
            // Re-enabling with a sprite still set hides the cursor and marks the minicon active
            // again.
            if (MiniconImage.sprite)
            {
                Cursor.visible = false;
                MiniconActive = true;
            }
            MoveToMousePos();
        }
    }
}
