namespace MileRel.Pelbelia.Yarn
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using UnityEngine;
    using System;
    using UnityEngine.Localization.Tables;
    using global::Yarn;
    using global::Yarn.Unity;
    using UnityEngine.ResourceManagement.AsyncOperations;
    using MileRel.Pelbelia.ScriptableObjects;
    using MileRel.Pelbelia.UI;
    using MileRel.Extensions.IList;
    using MileRel.GameSession;
    using MileRel.SingletonScriptableObject;
    using UnityEngine.Localization.Settings;
    using Newtonsoft.Json;

    /// <summary>
    /// Controls the conversation flow in the game. This class loads Yarn scripts, runs their nodes
    /// and dispatches Yarn events to the rest of the game.
    /// </summary>
    public class DialogueManager : MonoBehaviour
    {
        private static CharacterSettings _CharacterSpeaking;

        /// <summary>
        /// Singleton instance for this Dialogue Manager.
        /// </summary>
        public static DialogueManager Instance;

        [SerializeField]
        private GameObject _DispatchTarget;

        public string DefaultStartNode = "Start";
        public List<string> DialogueQueue = new List<string>();
        public bool StartAutomatically = true;
        public TextAsset[] SourceTexts;
        public VariableStorageManager VariableStorageObject;

        public List<int> ChoiceResults = new List<int>();

        /// <summary>
        /// Returns true while the Yarn scripts are still being loaded
        /// </summary>
        public static bool IsYarnTextLoading { get; private set; } = true;
        public static bool IsDialogueLoading { get; private set; }

        public static CharacterSettings LastCharacterSpeaking { get; private set; }
        public static CharacterSettings CharacterSpeaking
        {
            get
            {
                return _CharacterSpeaking;
            }
            set
            {
                // The previous speaker is recorded before the new value is stored, so
                // LastCharacterSpeaking always lags by one assignment.
                LastCharacterSpeaking = _CharacterSpeaking;

                _CharacterSpeaking = value;

                // A null speaker takes the else branch and shows the name box.
                if (value != null && !value.ShowNameBox)
                {
                    EventSystem.DispatchEvent(Game.GameSession, "HideCharacterName");
                }
                else
                {
                    EventSystem.DispatchEvent(Game.GameSession, "ShowCharacterName");
                }

                EventSystem.DispatchEvent(Game.GameSession, "CharacterSpeaking", new StringEvent(value?.FullName));
                EventSystem.DispatchEvent(Game.GameSession, "CharacterSpeakingInfo", new EventData<CharacterSettings>(value));

                // A null speaker leaves the text box's style and colour as they are.
                if (value == null) return;

                // The character's style and colour are applied to the shared text box only when
                // the global settings opt in. Otherwise the text box keeps whatever it had.
                if (SingletonScriptableObject<GameGlobals>.Instance.UseCharacterTextStyle)
                {
                    TextBoxProController.Instance.TextComp.fontStyle = value.DefaultDialogueStyle;
                }

                if (SingletonScriptableObject<GameGlobals>.Instance.UseCharacterTextColor)
                {
                    TextBoxProController.Instance.TextComp.color = value.DefaultDialogueColor;
                }
            }
        }

        private IEnumerable<global::Yarn.Dialogue.RunnerResult> CurrentDialogue;
        private IEnumerator<global::Yarn.Dialogue.RunnerResult> CurrentLine;
        private global::Yarn.Dialogue _Dialogue;

        public static NodeType LastNodeType { get; private set; }

        public GameObject DispatchTarget
        {
            get
            {
                if(_DispatchTarget == null)
                {
                    _DispatchTarget = gameObject;
                }

                return _DispatchTarget;
            }
            set
            {
                _DispatchTarget = value;
            }
        }

        public bool InstantComplete { get; set; }

        public bool IsDialogueRunning { get; private set; }

        public global::Yarn.Dialogue Dialogue
        {
            get
            {
                if (_Dialogue == null)
                {
                    _Dialogue = new global::Yarn.Dialogue(VariableStorageObject);
                    _Dialogue.LogDebugMessage = new global::Yarn.Logger(UnityEngine.Debug.Log);
                    _Dialogue.LogErrorMessage = new global::Yarn.Logger(UnityEngine.Debug.LogError);
                }

                return _Dialogue;
            }
        }

        private string _CurrentNodeName;
        public string CurrentNodeName
        {
            get
            {
                // When no node is active and the UI is off, the name reads as empty even if a
                // stale cached value remains. Otherwise an empty cache is filled from the runner's
                // current node on first read.
                if (string.IsNullOrEmpty(Dialogue.currentNode) && !UIVisibilityController.IsUIOn)
                {
                    return "";
                }
                else if (string.IsNullOrEmpty(_CurrentNodeName))
                {
                    _CurrentNodeName = Dialogue.currentNode;
                }

                return _CurrentNodeName;
            }
            private set
            {
                _CurrentNodeName = value;
            }
        }

        [Serializable]
        private struct YarnSerializationInfo
        {
            [Serializable]
            public struct State
            {
                public string currentNodeName;
                public int programCounter;
            }

            public State state;
        }

        DialogueAssetPreloader preloader;

        // Cache for storing the results from LocalizationLoader.GetStringTable()
        private Dictionary<string, string> stringTableBuffer;

        // Tracks the number of nested levels we've currently entered.
        // Used to determine if we should end the Dialogue.
        int ExecutionDepth = 0;

        #region Initializer Methods
        private void Awake()
        {
            // The last instance to wake replaces any earlier one.
            Instance = this;

            LastNodeType = NodeType.NodeComplete;

            // If the variable storage object is unset, log an error
            if (VariableStorageObject == null)
            {
                Debug.LogError("Variable storage was not set! Can't run the dialogue!");

                // Escape the Awake method, since we don't have a valid
                // dialogueRunner without a variable storage.
                return;
            }

            // Import the standard library
            Dialogue.library.ImportLibrary(YarnLibrary.Instance);

            EventSystem.Connect(Game.GameSession, "StartDialogue", OnStartDialogue);
            EventSystem.Connect(Game.GameSession, "EndDialogue", OnEndDialogue);
            EventSystem.Connect(gameObject, "StartDialogue", OnStartDialogue);
            EventSystem.Connect(gameObject, "PostRunLine", OnRunNextLine);
            EventSystem.Connect(gameObject, "OptionPicked", OnOptionPicked);
            EventSystem.Connect(Game.GameSession, "GameLoaded", OnGameLoaded);
            EventSystem.Connect(Game.GameSession, "CommandsReset", OnEndDialogue);

            // Sends the closed events at startup, so listeners begin in the closed state.
            SendDialogueClosedEvents();
        }

        private void Start()
        {
            // One count per Yarn script plus one for the final link step. Each compiled script
            // decrements it once, and the Task.WhenAll continuation decrements it once more. With
            // 3 scripts the counter rises by 4 and returns to its start only after all have
            // compiled and been linked.
            AssetManager.OtherAssetsLoading += SingletonScriptableObject<AssetManager>.Instance.YarnScripts.Count + 1;

            // Load all Yarn scripts, then compile them into the dialogue
            StartCoroutine(SingletonScriptableObject<AssetManager>.Instance.YarnScripts.LoadAllAssetsRoutine(
                x =>
                {
                    StartCoroutine(OnDialogueLoaded(x, false));
                }));
        }

        private IEnumerator OnDialogueLoaded(AsyncOperationHandle<TextAsset>[] texts, bool instant)
        {
            List<Task<Program>> programTasks = new List<Task<Program>>();

            foreach (AsyncOperationHandle<TextAsset> operation in texts)
            {
                if (operation.Status == AsyncOperationStatus.Succeeded)
                {
                    Task<Program> programTask = LoadProgramStringAsync(operation.Result.text, operation.Result.name).ContinueWith((loadTask) =>
                    {
                        // Runs on a task continuation, not the Unity main thread, once this script
                        // has compiled or failed to. Failed loads are logged instead and decrement
                        // there. Scripts finish on several threads at once, so each decrement holds
                        // the lock.
                        lock (programTasks) AssetManager.OtherAssetsLoading--;
                        return loadTask.Result;
                    });

                    programTasks.Add(programTask);
                }
                else
                {
                    Debug.LogError($"Failed to load text {operation.DebugName}.");
                    lock (programTasks) AssetManager.OtherAssetsLoading--;
                }
            }

            Task loadDialogueTask = Task.WhenAll(programTasks).ContinueWith(t =>
            {
                // The link step is counted done first, as t.Result rethrows a compile exception.
                AssetManager.OtherAssetsLoading--;
                Program[] programResults = t.Result;
                // With no successful loads the existing program is left untouched, and the
                // loading counter stays balanced.
                if (programResults.Length > 0)
                {
                    // Each program includes the one before it, so the last program holds all of
                    // them. With programs A, B and C, B includes A and C includes B, and C becomes
                    // the dialogue program. Order follows the loaded handles.
                    for (int i = 1; i < programResults.Length; i++)
                    {
                        programResults[i].Include(programResults[i - 1]);
                    }

                    this.Dialogue.program = programResults[programResults.Length - 1];
                }
            });

            if (instant)
            {
                // Blocks the calling thread until every script has compiled.
                loadDialogueTask.Wait();
            }
            else
            {
                yield return new WaitUntil(() => loadDialogueTask.IsCompleted);
                // The task is already complete here. Wait rethrows any compile or link exception,
                // where awaiting IsCompleted alone would swallow it.
                loadDialogueTask.Wait();
            }

            // A table set before the program existed was parked in the buffer. It is applied only
            // after the program is assigned and is applied once.
            if (this.stringTableBuffer != null)
            {
                // We have a string table buffer, which means that the dialogue
                // was executed before the scripts had finished loading.
                // Process it.
                this.Dialogue.AddStringTable(this.stringTableBuffer);
                this.stringTableBuffer = null;
            }

            preloader = new DialogueAssetPreloader(this.Dialogue.program);

            yield return LocalizationSettings.InitializationOperation;

            // Cleared only after the program is set and localization has initialized. Until then
            // StartDialogue queues nodes instead of running them.
            IsYarnTextLoading = false;

            yield return SingletonScriptableObject<TextSettings>.Instance.FirstLoadLocaleAsync();

            EventSystem.DispatchEvent(Game.GameSession, "AllTextsLoaded");

            // Only the first queued node is started here. The rest are drained one at a time as
            // each dialogue closes, in SendDialogueClosedEvents and at node completion.
            if(DialogueQueue.Count > 0)
            {
                string node = DialogueQueue.Front();
                DialogueQueue.RemoveAt(0);
                StartDialogue(node, true);
            }
        }

        private Task<Program> LoadProgramStringAsync(
            string text,
            string fileName = "<input>",
            bool showTokens = false,
            bool showParseTree = false,
            string onlyConsiderNode = null)
        {

            if (this.Dialogue.LogDebugMessage == null)
            {
                throw new YarnException("LogDebugMessage must be set before loading");
            }

            if (this.Dialogue.LogErrorMessage == null)
            {
                throw new YarnException("LogErrorMessage must be set before loading");
            }

            NodeFormat format;

            // The format is guessed from the text. A leading '[' means JSON, any "---" separator
            // means multi-node text, and anything else is one node body.
            if (text.StartsWith("[", StringComparison.Ordinal))
            {
                format = NodeFormat.JSON;
            }
            else if (text.Contains("---"))
            {
                format = NodeFormat.Text;
            }
            else
            {
                format = NodeFormat.SingleNodeText;
            }

            // Compilation runs on the thread pool, so several scripts can load at once, and all of
            // them share the same library and loader.
            return (Task.Run(() => this.Dialogue.loader.Load(
                text,
                this.Dialogue.library,
                fileName,
                null,
                showTokens,
                showParseTree,
                onlyConsiderNode,
                format,
                this.Dialogue.experimentalMode)));
        }
        #endregion

        /// <summary>
        /// Used to add a localized string table to the dialogue
        /// </summary>
        public void SetLocalization(StringTable asset)
        {
            if (!asset)
                return;

            Dictionary<string, string> table = LocalizationLoader.GetStringTable(asset);

            // Ignore keys with no value.  This can occur when
            // Unity initialises a newly-created StringTable asset.
            table = new Dictionary<string, string>(
                from pair in table
                where !string.IsNullOrEmpty(pair.Value)
                select pair);

            // If we've already loaded scripts, add this string table immediately.
            if (this.Dialogue.program != null)
            {
                this.Dialogue.AddStringTable(table);
            }
            else
            {
                // Hold onto this string table until script loading has completed.
                this.stringTableBuffer = table;
            }
        }


        /// <summary>
        /// Executes a piece of Yarn code without adding it to the current dialogue.
        /// </summary>
        public Value ExecuteRaw(string line)
        {
            // The depth counter is raised for the length of the call. If a nested run reaches the
            // end of its enumerator, RunNextLine sees a non-zero depth and does not end the outer
            // dialogue. Every path out of the call lowers it again.
            ExecutionDepth++;
            Value result;
            try
            {
                result = Dialogue.ExecuteRaw(line, trackStringId: false, markAsVisited: false, CommandCompletedHandler: OnCommandResult);
            }
            catch(Exception e)
            {
                ExecutionDepth--;
                throw e;
            }
            ExecutionDepth--;

            return result;
        }

        public Value ExecuteLine(string line)
        {
            ExecutionDepth++;
            Value result;
            try
            {
                result = Dialogue.ExecuteLine(line, trackStringId: false, markAsVisited: false, CommandCompletedHandler: OnCommandResult);
            }
            catch(Exception e)
            {
                ExecutionDepth--;
                throw e;
            }
            ExecutionDepth--;

            return result;
        }

        public Value ExecuteStatement(string statement)
        {
            ExecutionDepth++;
            Value result;
            try
            {
                result = Dialogue.ExecuteStatement(statement, trackStringId: false, markAsVisited: false);
            }
            catch(Exception e)
            {
                ExecutionDepth--;
                throw e;
            }
            ExecutionDepth--;

            return result;
        }

        public Value ExecuteNode(string node)
        {
            ExecutionDepth++;
            Value result;
            try
            {
                result = Dialogue.ExecuteNode(node, trackStringId: false, markAsVisited: false, CommandCompletedHandler: OnCommandResult);
            }
            catch(Exception e)
            {
                ExecutionDepth--;
                throw e;
            }
            ExecutionDepth--;

            return result;
        }

        public Value ExecuteExistingNode(string nodeName)
        {
            // The finally block lowers the depth on both return and throw, so the counter cannot
            // drift.
            ExecutionDepth++;
            try
            {
                return Dialogue.ExecuteExistingNode(nodeName, trackStringId: false, markAsVisited: false, CommandCompletedHandler: OnCommandResult); ;
            }
            catch
            {
                throw;
            }
            finally
            {
                ExecutionDepth--;
            }
        }

        // At the end of the conversation, reset the dialogue system
        private void OnEndDialogue(EventData obj)
        {
            // Cleared before the closed events, which may start the next queued node.
            CurrentNodeName = "";
            CurrentDialogue = null;
            CurrentLine = null;
            IsDialogueRunning = false;
            SendDialogueClosedEvents();
        }

        private void OnOptionPicked(EventData obj)
        {
            // The event is expected to carry an int. Choices are appended in pick order and
            // cleared when a dialogue is started by event.
            var choice = (int)(obj as IntEvent);
            ChoiceResults.Add(choice);
        }

        public void OnGameLoaded(EventData eventData)
        {
            EventSystem.DispatchEvent(gameObject, "DialogueEnded");
            EventSystem.DispatchEvent(Game.GameSession, "UIOff");

            // The event is expected to carry SaveFileInfo, and the cast relies on that.
            SaveGameManager.SaveFileInfo info = (SaveGameManager.SaveFileInfo)(eventData as EventData<SaveGameManager.SaveFileInfo>);

            // Runtime state is cleared before the saved visit counts, queue and page are applied,
            // so nothing from the previous session carries over.
            IsDialogueRunning = false;
            CurrentNodeName = "";
            CurrentDialogue = null;
            CurrentLine = null;

            string lastLine = info.RoomInfoData.LastLine;
            string lastLineID = info.RoomInfoData.LastLineID;
            string initials = info.RoomInfoData.CharacterSpeakingInitials;

            Dialogue.visitedNodeCount = info.RoomInfoData.VisitedNodes.ToDictionary();
            DialogueQueue = info.RoomInfoData.DialogueQueue;
            DialogueNavigator.CurrentPage = info.RoomInfoData.CurrentPageNumber;

            // A saved mid-dialogue state can only be resumed after the room has finished loading,
            // so the restore is deferred to PostRoomLoaded. The flags are set now so that
            // StartDialogue queues incoming nodes in the meantime.
            if (!string.IsNullOrEmpty(info.RoomInfoData.SerializedDialogue))
            {
                IsDialogueLoading = true;
                IsDialogueRunning = true;

                EventRoutine.Create(Game.GameSession, (Events)"PostRoomLoaded", () =>
                {
                    if (!string.IsNullOrEmpty(initials))
                    {
                        CharacterSpeaking = Settings.GetCharacterSettings(initials);
                    }

                    // Variable storage is turned off while the saved runner state is replayed,
                    // then turned back on after the first step.
                    Dialogue.storeVariables = false;

                    // moveNext is false here so that the single advance below is chosen from the
                    // saved page flags.
                    LoadDialogue(info.RoomInfoData.SerializedDialogue, false);

                    if (info.RoomInfoData.WasPageRunning || info.RoomInfoData.WasNotFinalPage)
                    {
                        CurrentLine.MoveNext();
                    }
                    else
                    {
                        // With no page pending, the next end of dialogue closes immediately
                        // instead of waiting for NextPage.
                        Instance.InstantComplete = true;
                    }

                    Dialogue.storeVariables = true;

                    LastNodeType = info.RoomInfoData.LastNodeType;

                    SerializedBehaviour<SaveAnimationTrigger>.DeserializeObjects(info.SavedAnimationTriggers);

                    StringEvent dialogueLoadedEvent;
                    // A saved line with no ID is sent as a plain string event, and one with an ID
                    // as a LineEvent.
                    if (string.IsNullOrEmpty(lastLineID))
                    {
                        dialogueLoadedEvent = new StringEvent(lastLine);
                    }
                    else
                    {
                        dialogueLoadedEvent = new LineEvent(lastLine, lastLineID);
                    }

                    EventSystem.DispatchEvent(Game.GameSession, "DialogueLoaded", dialogueLoadedEvent);

                    // The loading flag is cleared before SetPage, so handlers of SetPage can
                    // already start dialogue.
                    IsDialogueLoading = false;

                    EventSystem.DispatchEvent(Game.GameSession, "SetPage", new IntEvent(info.RoomInfoData.CurrentPageNumber));
                }, false);
            }
            else
            {
                Instance.InstantComplete = true;
            }
        }

        public void AddScript(string text)
        {
            Dialogue.LoadString(text);
        }

        public void AddScript(TextAsset asset)
        {
            Dialogue.LoadString(asset.text);
        }
        #region ControlRegion
        /// <summary>
        /// Will start at the default Yarn node
        /// </summary>
        /// <param name="moveNext">If TRUE, moves to the fist line</param>
        public void ResetDialogue(bool moveNext = true)
        {
            StartDialogue(DefaultStartNode, moveNext);
        }

        public void OnStartDialogue(EventData eventData)
        {
            ChoiceResults.Clear();

            if (eventData is StringEvent data)
            {
                StartDialogue((string)data);
            }
            else
            {
                StartDialogue(DefaultStartNode);
            }
        }

        /// <summary>
        /// Will start a new dialogue from a valid Yarn node
        /// </summary>
        /// <param name="startNode">The initial node to load</param>
        /// <param name="moveNext">If TRUE, moves to the fist line</param>
        public void StartDialogue(string startNode, bool moveNext = true, bool dispatchEvents = true)
        {
            // Nodes requested during script loading are queued without checking that they exist.
            // They are checked when dequeued.
            if (IsYarnTextLoading)
            {
                DialogueQueue.Add(startNode);
                return;
            }

            // An unknown node never starts. If a dialogue is running, that dialogue is ended
            // instead.
            if (!Dialogue.NodeExists(startNode))
            {
                Debug.LogWarning($"No Yarn node named: {startNode}" +
                    $"\nAvailable nodes:\n" +
                    $"{string.Join("\n", Dialogue.allNodes)}");

                if(IsDialogueRunning)
                {
                    EndDialogue();
                }

                return;
            }

            // Only one dialogue runs at a time. Later requests wait in FIFO order.
            if (IsDialogueRunning || IsDialogueLoading)
            {
                DialogueQueue.Add(startNode);
                return;
            }

            // Set true until a line is shown, so a node that produces no lines closes without
            // waiting for NextPage.
            InstantComplete = true;

            LastNodeType = NodeType.NodeComplete;

            if (dispatchEvents)
            {
                EventSystem.DispatchEvent(Game.GameSession, "UIOn");

                EventSystem.DispatchEvent(DispatchTarget, "DialogueStarted");
                EventSystem.DispatchEvent(Game.GameSession, "DialogueStarted");
            }

            NextNode(startNode, moveNext);
        }

        public void LoadDialogue(string json, bool moveNext = true)
        {
            LastNodeType = NodeType.NodeComplete;

            EventSystem.DispatchEvent(Game.GameSession, "UIOn");

            EventSystem.DispatchEvent(DispatchTarget, "DialogueStarted");
            EventSystem.DispatchEvent(Game.GameSession, "DialogueStarted");

            InstantComplete = false;
            IsDialogueRunning = true;

            // The JSON holds runner state. Only the node name and program counter are read here,
            // to label the node and to preload assets from that point on.
            CurrentDialogue = Dialogue.Load(json);

            YarnSerializationInfo.State state = JsonUtility.FromJson<YarnSerializationInfo>(json).state;

            CurrentNodeName = state.currentNodeName;
            CurrentLine = CurrentDialogue.GetEnumerator();

            preloader.PreloadAsync(state.currentNodeName, state.programCounter);

            if (moveNext)
            {
                RunNextLine(true);
            }
        }

        private void NextNode(string nodeName, bool moveNext = true)
        {
            LastNodeType = NodeType.NodeComplete;

            IsDialogueRunning = true;
            CurrentNodeName = nodeName;

            EventSystem.DispatchEvent(DispatchTarget, "NodeStarted", new StringEvent(nodeName));

            // The enumerator is lazy, and no step runs until RunNextLine moves it.
            CurrentDialogue = Dialogue.Run(nodeName);
            CurrentLine = CurrentDialogue.GetEnumerator();

            preloader.PreloadAsync(nodeName);

            if (moveNext)
            {
                RunNextLine(true);
            }
        }

        public void OnRunNextLine(EventData eventData)
        {
            RunNextLine(true);
        }

        private void OnCommandResult(global::Yarn.Dialogue.CommandResult commandResult)
        {
            if (Debug.isDebugBuild)
            {
                Debug.Log("Command: " + commandResult.command.text);
            }

            CommandEventData eventData = new CommandEventData(commandResult.command.text);
            EventSystem.DispatchEvent(DispatchTarget, "CommandResult", eventData);
            LastNodeType = NodeType.Command;
        }

        /// <summary>
        /// Will iterate until the next dialogue margin trigger, or the end of the story node
        /// </summary>
        /// <param name="moveNext">Will only move to the next line if TRUE</param>
        public void RunNextLine(bool moveNext = true)
        {
            // With no active enumerator, as after a node completes or a dialogue ends, calls do
            // nothing.
            if (CurrentLine == null) 
                return;

            // If our enumerator has advanced to the end of the dialogue, we're done.

            if (moveNext == true)
            {
                if (!CurrentLine.MoveNext())
                {
                    // The end of the enumerator ends the dialogue only at depth 0. During a nested
                    // Execute call the outer dialogue keeps running.
                    if (ExecutionDepth == 0) // Nested nodes should not send this
                    {
                        EndDialogue(InstantComplete);
                    }
                    return;
                }
            }

            // The current step is a line, an option set, a command or the end of the node.
            // We'll dispatch it appropriately
            global::Yarn.Dialogue.RunnerResult step = CurrentLine.Current;

            // If we're running a line, it'll be contained here if so we can up date textbox.
            if (step is global::Yarn.Dialogue.LineResult)
            {
                global::Yarn.Dialogue.LineResult line = (step as global::Yarn.Dialogue.LineResult);

                //The text to pass to the Textbox
                line.line.text = TextPreprocessor.PreprocessText(line.line.text);

                EventSystem.DispatchEvent(DispatchTarget, "LineResult", new LineEvent(line.line.text, line.line.lineID));

                // A shown line means the close must wait for the next page.
                InstantComplete = false;
                LastNodeType = NodeType.Line;
            }
            // Or, if we're running an options block, it'll be in here.
            // Deal with it accordingly; we'll dispatch it to the rest of the game
            else if (step is global::Yarn.Dialogue.OptionSetResult)
            {
                global::Yarn.Dialogue.OptionSetResult options = (step as global::Yarn.Dialogue.OptionSetResult);

                EventSystem.DispatchEvent(DispatchTarget, "PickOptionResult", new EventData<global::Yarn.Dialogue.OptionSetResult>(options));
                LastNodeType = NodeType.OptionSet;
                // The close after an option set is immediate, since the option UI replaces the
                // page.
                InstantComplete = true;
            }
            // Or maybe we're here because of a command.
            else if (step is global::Yarn.Dialogue.CommandResult)
            {
                global::Yarn.Dialogue.CommandResult command = (step as global::Yarn.Dialogue.CommandResult);

                OnCommandResult(command);

            }
            // Or maybe we're here because we're at the end of the node.
            else if (step is global::Yarn.Dialogue.NodeCompleteResult)
            {
                // The enumerator is dropped before choosing the next node, so further RunNextLine
                // calls do nothing until NextNode installs a new one.
                CurrentLine = null;

                LastNodeType = NodeType.NodeComplete;

                global::Yarn.Dialogue.NodeCompleteResult node = (step as global::Yarn.Dialogue.NodeCompleteResult);

                string next = node.nextNode;

                // A node with no explicit jump continues with the front of the queue. Only an
                // empty queue ends the dialogue.
                if (next == null)
                {
                    if (DialogueQueue.Count == 0)
                    {
                        EndDialogue(InstantComplete);
                        return;
                    }
                    else
                    {
                        next = DialogueQueue.Front();
                        DialogueQueue.RemoveAt(0);
                    }
                }

                // A missing next node is logged and ends the dialogue, as an empty queue would.
                if (!Dialogue.NodeExists(next))
                {
                    Debug.LogWarning($"No Yarn node named: {next}");
                    EndDialogue(InstantComplete);
                    return;
                }

                // While a room is loading, the next node is deferred to PostRoomLoaded so its
                // commands run against the new room.
                if (RoomManager.IsRoomBeingLoaded)
                {
                    EventRoutine.Create(Game.GameSession, (Events)"PostRoomLoaded", () => {
                        NextNode(next);
                    }, false);
                }
                else
                {
                    NextNode(next);
                }
            }
        }

        private void CheckContinueNextNode(global::Yarn.Dialogue.NodeCompleteResult node, bool dispatchEvents)
        {
        }

        public void PreloadAssets(IEnumerable<string> pendingCommands)
        {
            // The runner's saved state gives the current node and program counter, so preloading
            // starts from where execution now is.
            string json = Dialogue.Save();

            YarnSerializationInfo.State state = JsonUtility.FromJson<YarnSerializationInfo>(json).state;

            preloader.PreloadAsync(state.currentNodeName, state.programCounter, pendingCommands);
        }

        /// <summary>
        /// Will dispatch the dialogue ended events and close the dialogue once the queue is empty
        /// </summary>
        public void EndDialogue(bool instant = false)
        {
            EventSystem.DispatchEvent(DispatchTarget, "DialogueEnded");
            EventSystem.DispatchEvent(Game.GameSession, "DialogueEnded");

            // With nodes still queued behind a running node, the closed events are not sent here;
            // that node's completion drains the queue. With no node left to complete, they drain it.
            if (DialogueQueue.Count == 0 || CurrentLine == null)
            {
                if (instant)
                {
                    SendDialogueClosedEvents();
                }
                else
                {
                    // The closed events wait for the player to turn the page, so the last line
                    // stays readable.
                    EventRoutine.Create(Game.GameSession, (Events)"NextPage", SendDialogueClosedEvents, false);
                }
            }
        }

        private void SendDialogueClosedEvents()
        {
            // IsDialogueRunning is cleared before any queued node starts, otherwise StartDialogue
            // would queue that node again.
            EventSystem.DispatchEvent(Game.GameSession, "FinishCommands");
            IsDialogueRunning = false;

            if (DialogueQueue.Count == 0)
            {
                EventSystem.DispatchEvent(Game.GameSession, "DialogueClosed");
                EventSystem.DispatchEvent(gameObject, "DialogueClosed");

                // Preloaded prefabs are released only when nothing else is queued. The preloader
                // can still be null if this runs from Awake before scripts have loaded.
                preloader?.UnloadPreloadedPrefabs();
            }
            else
            {
                string node = DialogueQueue.Front();
                DialogueQueue.RemoveAt(0);
                StartDialogue(node);
            }
        }

        /// <summary>
        /// Will end the current node and clear the dialogue queue
        /// </summary>
        public void Stop()
        {
            if (CurrentLine != null)
            {
                // The active enumerator is swapped for one yielding a single completion result
                // with no next node set. Because the queue is also cleared, the next RunNextLine
                // ends the dialogue.
                CurrentLine = k_NodeCompleteResultWithNoNextNode.GetEnumerator();
            }

            DialogueQueue.Clear();
        }

        static readonly IEnumerable<global::Yarn.Dialogue.RunnerResult> k_NodeCompleteResultWithNoNextNode
            = new[] { new global::Yarn.Dialogue.NodeCompleteResult() };

        /// <summary>
        /// If the node is loaded and correctly named, then it will exist
        /// </summary>
        /// <param name="nodeName">Name of the node to compare</param>
        /// <returns>Return TRUE if the node is in Yarn's memory</returns>
        public bool NodeExists(string nodeName)
        {
            return Dialogue.NodeExists(nodeName);
        }

        public enum NodeType
        {
            Line,
            OptionSet,
            Command,
            NodeComplete,
        }
        #endregion
    }
}
