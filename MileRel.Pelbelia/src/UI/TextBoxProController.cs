/*
 * Reveals dialogue text one character at a time in a TextMeshPro component, driven by events sent
 * to this object and to the game session. SetText looks up a localized line, appends or replaces
 * the text and calls RunCurrentPage, which either finishes the page on the next update or connects
 * OnLogicUpdate to run every frame. Each step raises CurrentVisibleCharacters and waits out a
 * per-character delay until the page or the text ends. FinishPage shows the whole page,
 * disconnects the per-frame handler and reports PageFinished, plus TextFinished on the last page.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using MileRel.Extensions.Component;
using MileRel.GameSession;
using MileRel.Pelbelia.Yarn;
using MileRel.Pelbelia.ScriptableObjects;

namespace MileRel.Pelbelia.UI
{
    public class TextBoxProController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the last controller to wake is the one reached here.
        /// </summary>
        public static TextBoxProController Instance;

        public MileRel.Pelbelia.ScriptableObjects.TextSettings Settings;

        public TextMeshProUGUI TextComp;
        public bool IsRunning { get; set; }

        private string lineID;
        public string LineID => lineID;
        /// <summary>
        /// Text without rich-text tags, indexed by CurrentVisibleCharacters to find the character
        /// just shown.
        /// </summary>
        private string ParsedLine;
        /// <summary>
        /// Frame time gathered since the last character; UpdateCharacterDelay can push it below
        /// zero to lengthen the next wait.
        /// </summary>
        private float TimePassed;
        /// <summary>
        /// Counts from the start of the whole text, not the page, because maxVisibleCharacters
        /// does.
        /// </summary>
        private int CurrentVisibleCharacters;
        /// <summary>
        /// When false, new text is appended after what is already shown instead of replacing it.
        /// </summary>
        public bool ClearText = true;
        /// <summary>
        /// Gets the current page. If the page number is past the last page, it will clamp to the last page number
        /// and return that PageInfo.
        /// </summary>
        /// <returns>The PageInfo of the currently displayed page.</returns>
        public TMP_PageInfo CurrentPage
        {
            get
            {
                // pageToDisplay counts from 1 while pageInfo is indexed from 0; the second bound
                // keeps the index from going negative when pageToDisplay is 0 or there is no page.
                int currentPage = Mathf.Min(TextComp.textInfo.pageCount - 1, TextComp.pageToDisplay - 1);
                currentPage = Mathf.Max(0, currentPage);
                return TextComp.textInfo.pageInfo[currentPage];
            }
        }

        /// <summary>
        /// The last index is zero-based, so a page ending at index 41 gives 42.
        /// </summary>
        int MaxVisibleCharacters => CurrentPage.lastCharacterIndex + 1;

        public bool IsLastWord => (TextComp.maxVisibleWords >= TextComp.textInfo.wordCount);

        /// <summary>
        /// TextBoxInitialized is sent only after the handlers are connected, so a listener can
        /// reply with SetText straight away.
        /// </summary>
        public void Awake()
        {
            Instance = this;
            if (!TextComp)
            {
                TextComp = this.GetOrAddComponent<TextMeshProUGUI>();
            }

            EventSystem.Connect(gameObject, "SetText", OnStartText);
            EventSystem.Connect(gameObject, "NextPage", OnNextPage);
            EventSystem.Connect(gameObject, "SetClearText", OnSetClearText);
            EventSystem.Connect(Game.GameSession, "GameLoaded", OnGameLoaded);
            EventSystem.Connect(Game.GameSession, "SetPage", OnSetPage);
            EventSystem.Connect(Game.GameSession, "ResetState", OnResetState);

            EventSystem.DispatchEvent(Game.GameSession, "TextBoxInitialized");
        }

        /// <summary>
        /// Finishing first stops a running reveal and disconnects its per-frame handler before the
        /// text is emptied.
        /// </summary>
        private void OnResetState(EventData obj)
        {
            FinishPage();

            TextComp.text = "";
        }

        /// <summary>
        /// The mesh refresh and the parsed text are deferred; TextEnabled is what OnStartText waits
        /// on when it was called while inactive.
        /// </summary>
        private void OnEnable()
        {   
            gameObject.CallFunctionOnLateUpdate(() =>
            {                
                TextComp.ForceMeshUpdate();
            });

            gameObject.CallFunctionNextFrame(UpdateParsedLine);

            EventSystem.DispatchEvent(TextComp.gameObject, "TextEnabled");
        }

        void UpdateParsedLine()
        {
            ParsedLine = TextComp.GetParsedText();
        }

        private void OnDisable()
        {
            EventSystem.DispatchEvent(TextComp.gameObject, "TextDisabled");
        }

        private void OnGameLoaded(EventData eventData)
        {            
            FinishPage();
        }

        /// <summary>
        /// The reveal restarts at the page's first character; a page beginning at index 120 gives
        /// 121 visible characters.
        /// </summary>
        private void OnSetPage(EventData eventData)
        {
            int page = (int)(eventData as IntEvent);
            TextComp.pageToDisplay = page;
            CurrentVisibleCharacters = CurrentPage.firstCharacterIndex + 1;
            TextComp.maxVisibleCharacters = CurrentVisibleCharacters;
            ParsedLine = TextComp.GetParsedText();
        }

        private void OnSetClearText(EventData data)
        {
            ClearText = (bool)(data as BoolEvent);
        }

        /// <summary>
        /// While the text object is inactive, the call is retried once TextEnabled arrives and
        /// nothing else happens now.
        /// </summary>
        private void OnStartText(EventData data)
        {                       
            Debug.LogFormat("OnStartText: \n{0}", (data as StringEvent).value);

            if (!TextComp.gameObject.activeInHierarchy)
            {
                EventRoutine.Create(TextComp.gameObject, "TextEnabled", () =>
                {
                    OnStartText(data);
                }, queue: false);
                return;
            }

            if (IsRunning)
            {
                FinishPage();
            }

            // lineID is null when the event is not a LineEvent, so LookupStringTable returns the
            // event's own string.
            lineID = (data as LineEvent)?.lineID;

            string text = LookupStringTable((string)(data as StringEvent), lineID);

            if (text.EndsWith("-"))
            {
                text += " ";
            }

            // Without clearing, the count carries on from the text already shown.
            if (ClearText)// if we want to clear the text
            {
                TextComp.text = "";
                TextComp.pageToDisplay = 1;
                CurrentVisibleCharacters = 0;
            }

            // The + 1 makes the first step show one character.
            CurrentVisibleCharacters += 1;

            TextComp.SetTextTypographic(TextComp.text + text);

            RunCurrentPage();
        }

        /// <summary>
        /// If pageToDisplay passes pageCount, CurrentPage clamps to the last page, so
        /// RunCurrentPage finds the page already complete and finishes it.
        /// </summary>
        private void OnNextPage(EventData data)
        {
            TextComp.pageToDisplay++;
            RunCurrentPage();
            EventSystem.DispatchEvent(gameObject, "NextPageUpdated");
        }
        
        private void OnPageFinished()
        {
            EventSystem.DispatchEvent(gameObject, "PageFinished");

            // Also true once pageToDisplay goes past the last page.
            if (TextComp.pageToDisplay >= TextComp.textInfo.pageCount)
            {
                EventSystem.DispatchEvent(gameObject, "TextFinished");
            }
        }

        /// <summary>
        /// The layout rebuild and mesh update refresh the page data that MaxVisibleCharacters
        /// reads.
        /// </summary>
        public void RunCurrentPage()
        {
            TimePassed = 0;

            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);

            TextComp.ForceMeshUpdate();

            var settings = Settings;
            if (settings.InstantCompleteText || CurrentVisibleCharacters >= MaxVisibleCharacters)// if the text completes instantly or if at the end of page
            {
                // IsRunning must be true here, or the deferred FinishPage would return without
                // doing anything.
                IsRunning = true;
                EventRoutine.Create(Game.GameSession, "Update/LateUpdate", (data) => FinishPage(), queue: false);
                return;
            }

            if (gameObject.activeInHierarchy)
            {
                ParsedLine = TextComp.GetParsedText();
            }

            // When appending, the characters already shown stay visible.
            if (ClearText)
            {
                TextComp.maxVisibleCharacters = 0;
            }

            IsRunning = true;            

            // Applies the pause owed to the character before the first new one.
            UpdateCharacterDelay();

            EventSystem.Connect(Game.GameSession, "Update/Update", OnLogicUpdate);
        }

        /// <summary>
        /// Runs once per frame while a page is revealing.
        /// </summary>
        private void OnLogicUpdate(EventData data)
        {
            // Returning before time is added freezes the reveal while inactive, paused or loading
            // a room.
            if (!isActiveAndEnabled ||
                RoomManager.IsRoomBeingLoaded ||
                Game.Paused)
            {
                return;
            }

            if (!IsRunning)
            {
                EventSystem.Disconnect(Game.GameSession, "Update/Update", OnLogicUpdate);
            }

            TimePassed += Time.deltaTime;

            // The delay scales with $TextSpeed, 1 when unset: 0.05 * 2 waits 0.1 seconds per
            // character, so higher values are slower.
            if (!VariableStorage.TryGetVariable("$TextSpeed", out global::Yarn.Value textSpeed))
            {
                textSpeed = new global::Yarn.Value(1);
            }

            var settings = Settings;
            var adjustedCharacterDelay = settings.CharacterDelay * textSpeed.AsNumber;

            if (settings.InstantCompleteText)
            {
                FinishPage();
                return;
            }
            else if (TimePassed < adjustedCharacterDelay)
            {
                return;
            }

            // CharacterPlaced is not sent while the speaking character's local "Speaking" variable
            // is true.
            bool canDispatchSpeakingSFX = true;
            if (DialogueManager.CharacterSpeaking &&
                DialogueManager.CharacterSpeaking.LocalVariables.TryGetValue("Speaking", out global::Yarn.Value speaking) &&
                speaking.AsBool)
            {
                canDispatchSpeakingSFX = false;
            }
            if (canDispatchSpeakingSFX)
            {
                EventSystem.DispatchEvent(gameObject, "CharacterPlaced");
            }

            // Reset before UpdateCharacterDelay subtracts the new character's extra pause.
            TimePassed = 0;

            var maxVisible = MaxVisibleCharacters;

            // The character counted last frame becomes visible now; the count is raised at the end
            // for the next step.
            TextComp.maxVisibleCharacters = CurrentVisibleCharacters;

            if (ParsedLine.Length <= CurrentVisibleCharacters)
            {
                FinishPage();
                return;
            }

            UpdateCharacterDelay();

            // After FinishPage sets the count to maxVisible, the increment below makes it
            // maxVisible + 1: with a page ending at index 41, that is 43, one past the next page's
            // first index 42, as OnSetPage also does.
            if (CurrentVisibleCharacters == maxVisible)
            {
                FinishPage();
            }

            CurrentVisibleCharacters += 1;
        }

        /// <summary>
        /// Subtracts the pause tied to the character just shown (index count - 1), so an extra
        /// delay of 0.2 leaves TimePassed at -0.2, and the next character waits that much longer
        /// than the base delay.
        /// </summary>
        void UpdateCharacterDelay()
        {
            if (CurrentVisibleCharacters >= ParsedLine.Length)
            {
                return;
            }

            var afterCharacterDelay = Settings.GetAfterCharacterDelay(ParsedLine[CurrentVisibleCharacters - 1]);
            TimePassed -= afterCharacterDelay;
        }


        /// <summary>
        /// The IsRunning guard turns repeated calls into no-ops; passing false skips PageFinished
        /// and TextFinished.
        /// </summary>
        public void FinishPage(bool dispatchEvents = true)
        {
            if (!IsRunning)
            {
                return;
            }

            IsRunning = false;
            CurrentVisibleCharacters = MaxVisibleCharacters;
            TextComp.maxVisibleCharacters = CurrentVisibleCharacters;

            // Removes every Update/Update handler this object connected, ending OnLogicUpdate.
            EventSystem.EventDisconnect(Game.GameSession, "Update/Update", this);

            if (dispatchEvents)
            {
                OnPageFinished();
            }
        }

        /// <summary>
        /// Shows a page of a line at once with no reveal and no events.
        /// </summary>
        public void SetTextAndPage(string text, string lineID, int page = 1)
        {
            if (IsRunning)
            {
                FinishPage();
            }

            this.lineID = lineID;
            var parsedText = LookupStringTable(text, lineID);
            TextComp.SetTextTypographic(parsedText);
            // The first mesh update builds the pages that pageToDisplay and CurrentPage depend on;
            // the second applies the new visible count.
            TextComp.ForceMeshUpdate();
            TextComp.pageToDisplay = page;
            TextComp.maxVisibleCharacters = CurrentPage.lastCharacterIndex + 1;
            TextComp.ForceMeshUpdate();
            // Marked running so the finish below counts the shown page as revealed for the new
            // text, without events.
            IsRunning = true;
            FinishPage(dispatchEvents: false);
        }

        /// <summary>
        /// The localized text is used only when lineID is non-empty and found in the string table,
        /// and is preprocessed; otherwise fallback is returned as given.
        /// </summary>
        string LookupStringTable(string fallback, string lineID)
        {
            if (!string.IsNullOrEmpty(lineID) && DialogueManager.Instance.Dialogue.GetStringTable().TryGetValue(lineID, out string localizedText))
            {
                return TextPreprocessor.PreprocessText(localizedText);
            }
            return fallback;
        }
    }
}
