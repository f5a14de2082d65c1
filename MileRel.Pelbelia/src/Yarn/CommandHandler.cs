/*
 * Dispatches Yarn dialogue commands by name to handler delegates and can hold them back for later
 * dialogue lines. The dialogue manager's CommandResult event reaches OnCommandResult, which looks
 * the name up in the static CommandMap that Awake fills, runs the handler, and then finishes the
 * command unless the handler cleared FinishImmediately. Deferrable handlers put their data in
 * DelayedCommands with a count, and each LineStarted or FinishCommands event counts the queue down
 * and re-runs the entries that are due; handlers treat WasDelayed as the mark of that second run.
 * A room command sets RoomWillBeLoaded, and while it is set many handlers postpone their visible
 * effect to the PreRoomLoaded event. Named YarnTrigger objects listen for game-session events to
 * start a node, send an event or run a command, and both the queue and the triggers are written to
 * and read back from save JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

using Newtonsoft.Json.Linq;

using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Rendering.PostProcessing;

using Yarn;
using Yarn.Unity;

using MileRel.AgnosticCoroutines;
using MileRel.Extensions;
using MileRel.Versioning;
using MileRel.GameSession;
using MileRel.SingletonScriptableObject;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.UEATResources;
using MileRel.Pelbelia.Yarn.CommandParser;
using MileRel.Pelbelia.UI;
using MileRel.Pelbelia.ErrorStreamScripts;

#pragma warning disable IDE0090

namespace MileRel.Pelbelia.Yarn
{
    /// <summary>
    /// Scene component that owns the delayed-command queue and the trigger table; it implements
    /// ISerializationCallbackReceiver so that the static trigger table can pass through Unity's
    /// serialized YarnTriggers list.
    /// </summary>
    public class CommandHandler : MonoBehaviour, ISerializationCallbackReceiver
    {
        #region Properties
        /// <summary>
        /// Set in Awake and used by every static handler and by the readonly command fields, so
        /// commands can only be dispatched once an instance has woken; a later instance replaces
        /// it.
        /// </summary>
        public static CommandHandler Instance { get; private set; }
        #endregion

        #region Fields
        #region Mappings
        /// <summary>
        /// Signature shared by every handler; each receives the parsed command, including its
        /// arguments, text, delay count and FinishImmediately flag.
        /// </summary>
        public delegate void Command(CommandEventData data);

        /// <summary>
        /// Command name to handler, created in the static constructor and shared by all instances;
        /// OnCommandResult reads it, RegisterCommand writes it.
        /// </summary>
        private static Dictionary<string, Command> CommandMap;
        /// <summary>
        /// Trigger name to live trigger, static like CommandMap; at most one trigger exists per
        /// name because AddYarnTrigger disconnects and overwrites an existing entry.
        /// </summary>
        private static Dictionary<string, YarnTrigger> TriggerMap;
        #endregion

        /// <summary>
        /// Commands waiting for later lines, each with its remaining DelayCount; serialized by
        /// Unity and replaced wholesale from save JSON in DeserializeFromJson.
        /// </summary>
        [SerializeField, HideInInspector] protected List<CommandEventData> DelayedCommands = new List<CommandEventData>();
        /// <summary>
        /// Transfer list only: OnBeforeSerialize copies TriggerMap into it, and OnAfterDeserialize
        /// moves its entries back into TriggerMap and then empties it.
        /// </summary>
        [SerializeField, HideInInspector] protected List<YarnTrigger> YarnTriggers;

        protected FadeController fadeInOut;
        protected FadeController fadeInOutBelowUI;

        /// <summary>
        /// Non-null only while OnLineStarted runs its due commands; it holds the current command
        /// and those after it so a room change among them can preload the text of the rest.
        /// </summary>
        IEnumerable<CommandEventData> commandsToComplete;
        #endregion

        #region Properties
        /// <summary>
        /// Looked up by the "FadeInOut" tag on first use and cached in the field for later calls; a
        /// scene without that tag makes GetComponent run on a null result.
        /// </summary>
        public FadeController FadeInOut => fadeInOut ??= GameObject.FindGameObjectWithTag("FadeInOut").GetComponent<FadeController>();
        public FadeController FadeInOutBelowUI => fadeInOutBelowUI ??= GameObject.FindGameObjectWithTag("FadeInOutBelowUI").GetComponent<FadeController>();

        /// <summary>
        /// When the dialogue manager asks for instant completion, every deferral check in this
        /// class lets the command run on its first pass instead of queueing it.
        /// </summary>
        private static bool ShouldInstantComplete => DialogueManager.Instance.InstantComplete;
        #endregion

        #region Command RegisterMapping
        /// <summary>
        /// Marks a command as delayable, sets the delay and fills out the event data.
        /// </summary>
        /// <param name="f">The command</param>
        /// <returns>A command wrapped around the provided command.</returns>
        private static Command Delayable(Command f)
        {
            // Example: "flash" arrives fresh with InstantComplete off, so DelayCommand gives it
            // DelayCount 1 and it returns; the next LineStarted drops the count to 0, dispatches
            // the same data again, and that run, carrying WasDelayed, reaches f.
            return (CommandEventData data) => {
                if (!ShouldInstantComplete && !data.WasDelayed)
                {
                    DelayCommand(data);
                    return;
                }
                f(data);
            };
        }

        /// <summary>
        /// Marks a command as delayable, allowing for a command to be called before waiting for the delay.
        /// </summary>
        /// <param name="f">The command</param>
        /// <param name="onBeforeDelay">The command to execute directly before the wait.</param>
        /// <returns>A command wrapped around the provided command, called by an earlier function.</returns>
        private static Command DelayableCallback(Command f, Command onBeforeDelay)
        {
            // Same gate as Delayable, but onBeforeDelay runs at queue time, a line before f;
            // passTime uses this to raise TimeWillPass at once and lower it when the body runs.
            return (CommandEventData data) => {
                if (!ShouldInstantComplete && !data.WasDelayed)
                {
                    onBeforeDelay(data);
                    DelayCommand(data);
                    return;
                }
                f(data);
            };
        }
        #region Registration
        public static void RegisterCommand(string commandName, Command func)
        {
            // CommandMap is static: a later instance's Awake registers the names again and its
            // handlers replace the old ones, so commands run on the live instance.
            CommandMap[commandName] = func;
        }

        /// <summary>
        /// Only the name is used to remove the entry; afterwards OnCommandResult treats the name
        /// like any unknown one and tries it as character initials.
        /// </summary>
        public static void DeregisterCommand(string commandName, Command func)
        {
            CommandMap.Remove(commandName);
        }
        #endregion
        #endregion

        #region Initialization
        /// <summary>
        /// Only "print" is registered here, since its handler is static; every other handler is an
        /// instance method or instance field, so Awake registers those.
        /// </summary>
        static CommandHandler()
        {
            CommandMap = new Dictionary<string, Command>();
            TriggerMap = new Dictionary<string, YarnTrigger>();

            RegisterCommand("print", OnPrintCommand);
        }

        #region Command Paramater Checking
        private static bool ParameterCountIsShort(string name, int expected, CommandEventData data)
        {
            return ParamaterCountIsShort(name, expected, null, data);
        }

        private static bool ParamaterCountIsShort(string name, int expected, string extraMessage, CommandEventData data)
        {
            IReadOnlyList<CommandArgument> args = data.Arguments;
            bool isShort = args.Count < expected;
            if (isShort)
            {
                // Example: "move AB" reaches a MinParamaters wrapper expecting 2, which logs "Not
                // enough arguments to move, expected 2 but found 1" with " : " and the extra
                // message appended when one was given.
                Debug.LogWarningFormat("Not enough arguments to {0}, expected {1} but found {2}{3}", name, expected, args.Count,
                    string.IsNullOrEmpty(extraMessage) ? string.Empty : " : " + extraMessage);
            }
            return isShort;
        }

        private static Command MinParamaters(string name, int expected, Command func)
        {
            return MinParamaters(name, expected, null, func);
        }

        private static Command MinParamaters(string name, int expected, string extraMessage, Command func)
        {
            // The check runs when the wrapper is called, so inside Delayable it happens on the
            // deferred run: a short command is still queued for a line and only then warns and
            // does nothing.
            return (CommandEventData data) => {
                if (ParamaterCountIsShort(name, expected, extraMessage, data))
                {
                    return;
                }
                func(data);
            };
        }
        #endregion

        #region Warnings
        private static void WarnName(string name, string tag)
        {
            // Called from the default branch of each argument switch, so an unrecognised name only
            // logs and the command carries on with its defaults.
            Debug.LogWarningFormat("Command '{0}' does not accept any parameters with tag {1} but one was found.", name, tag);
        }
        #endregion
        #endregion

        #region Lifecycle Functions
        void Awake()
        {
            // The trigger table is static, so triggers left by a previous instance are still
            // connected to session events; they are disconnected and dropped before this instance
            // takes over.
            ClearYarnTriggers();

            // Instance is set before any registration so the readonly command fields, already
            // built by field initialisers, find this object when they run.
            Instance = this;

            // Registration overwrites by name, so the handlers bound to this instance replace
            // those of any earlier instance.
            RegisterCommand("room", OnRoomChangeCommand);
            RegisterCommand("speaking", OnSpeakingCommand);
            RegisterCommand("passTime", OnPassTimeCommand);

            RegisterCommand("mysterySpeaking", OnMysterySpeakingCommand);

            RegisterCommand("place", OnPlaceCharacterCommand);
            RegisterCommand("placePersistent", OnPlacePersistentCommand);
            RegisterCommand("updatePersistent", OnUpdatePersistentCommand);
            RegisterCommand("placeImmediately", OnPlaceImmediatelyCommand);

            RegisterCommand("pose", OnPoseCommand);
            RegisterCommand("poseNode", OnPoseNodeCommand);
            RegisterCommand("flipxOn", OnFlipxOn);
            RegisterCommand("flipxOff", OnFlipxOff);

            RegisterCommand("clear", OnClearNodeCommand);
            RegisterCommand("clearCharacter", OnClearCharacterCommand);
            RegisterCommand("clearPersistent", OnClearPersistentCommand);
            RegisterCommand("editPersistent", OnEditPersistentCommand);
            RegisterCommand("editAddPersistent", OnEditAddPersistentCommand);

            RegisterCommand("setAlpha", OnSetAlphaCommand);
            RegisterCommand("setColor", OnSetColorCommand);

            RegisterCommand("setObjectTrigger", OnSetObjectTrigger);
            RegisterCommand("setCharacterTrigger", OnSetCharacterTrigger);
            RegisterCommand("setNodeTrigger", OnSetNodeTrigger);

            RegisterCommand("waitLine", OnWaitLineCommand);
            RegisterCommand("delay", OnDelayCommand);

            RegisterCommand("fadeIn", OnFadeInCommand);
            RegisterCommand("fadeOut", OnFadeOutCommand);
            RegisterCommand("fadeOutIn", OnFadeOutInCommand);
            RegisterCommand("fadeInBelowUI", OnFadeInBelowUICommand);
            RegisterCommand("fadeOutBelowUI", OnFadeOutBelowUICommand);
            RegisterCommand("fadeOutInBelowUI", OnFadeOutInBelowUICommand);

            RegisterCommand("dispatchEvent", OnDispatchEvent);
            RegisterCommand("dispatchEventOnClick", OnDispatchEventOnClick);

            RegisterCommand("uiOff", OnUIOff);
            RegisterCommand("uiOn", OnUIOn);
            RegisterCommand("autosave", OnAutosave);

            RegisterCommand("screenShake", OnScreenShakeCommand);
            RegisterCommand("flash", OnFlash);

            RegisterCommand("transformNode", OnTransformNode);
            RegisterCommand("setNodeFade", OnSetNodeFade);
            // Both names share one handler; setNodeFade itself resolves its first argument as
            // character initials first and as a node name second.
            RegisterCommand("setCharacterFade", OnSetNodeFade);
            RegisterCommand("setMysteryCharacter", OnSetMysteryCharacterCommand);

            RegisterCommand("stopMusic", OnStopMusicCommand);
            RegisterCommand("setMusic", OnSetMusicCommand);
            RegisterCommand("setMusicToRoomDefault", OnSetMusicToRoomDefaultCommand);
            RegisterCommand("playSound", OnPlaySoundCommand);
            RegisterCommand("playVoice", OnPlayVoiceCommand);

            RegisterCommand("setTime", OnSetTimeCommand);
            RegisterCommand("remove", OnRemoveVariableCommand);

            RegisterCommand("yarnTrigger", OnYarnTriggerCommand);
            RegisterCommand("trigger", OnTriggerCommand);
            RegisterCommand("removeYarnTrigger", OnRemoveYarnTriggerCommand);
            RegisterCommand("clearYarnTriggers", OnClearYarnTriggersCommand);

            RegisterCommand("blurOn", OnSetBlurOn);
            RegisterCommand("blurOff", OnSetBlurOff);
            RegisterCommand("desaturationOn", OnSetDesaturationOn);
            RegisterCommand("desaturationOff", OnSetDesaturationOff);

            RegisterCommand("startDate", OnStartDate);
            RegisterCommand("pickDates", OnPickDates);
            RegisterCommand("pickDate", OnPickDate);
            RegisterCommand("clearDate", OnClearDate);
            RegisterCommand("endDate", OnEndDate);

            RegisterCommand("queueDialogue", OnQueueDialogue);

            RegisterCommand("addItem", OnAddItem);
            RegisterCommand("removeItem", OnRemoveItem);

            RegisterCommand("openShop", OnOpenShop);

            RegisterCommand("noop", Noop);

            RegisterCommand("openInventory", OnOpenInventory);
            RegisterCommand("closeInventory", OnCloseInventory);

            RegisterCommand("setLightingColor", OnSetLightingColor);
            RegisterCommand("setPlayerPref", OnSetPlayerPref);

            RegisterCommand("playLoop", OnPlayLoop);
            RegisterCommand("setVolume", OnSetVolume);
            RegisterCommand("resetName", OnResetName);

            RegisterCommand("confetti", OnConfetti);

            RegisterCommand("move", OnMove);
            RegisterCommand("setOnClick", OnSetOnClick);

            RegisterCommand("setPortrait", OnSetPortrait);
            RegisterCommand("clearPortrait", OnClearPortrait);

            RegisterCommand("endGalleryScene", OnEndGalleryScene);

            // Every command the dialogue manager reports arrives here; Trigger on a Command-type
            // YarnTrigger calls OnCommandResult directly as well.
            EventSystem.Connect(DialogueManager.Instance.gameObject, "CommandResult", OnCommandResult);

            // FinishCommands reuses the line handler, so it counts the delay queue down exactly as
            // a new line does.
            EventSystem.Connect(Game.GameSession, "LineStarted", OnLineStarted);
            EventSystem.Connect(Game.GameSession, "FinishCommands", OnLineStarted);
            EventSystem.Connect(Game.GameSession, "PreGameLoaded", OnPreGameLoaded);
            EventSystem.Connect(Game.GameSession, "GameLoaded", OnGameLoaded);
            EventSystem.Connect(Game.GameSession, "ResetState", OnResetState);

            EventSystem.Connect(Game.GameSession, "RemoveYarnTrigger", OnRemoveYarnTrigger);
        }

        /// <summary>
        /// Still worth mapping: because OnCommandResult finishes any command left with
        /// FinishImmediately set, "noop" completes without side effects rather than falling through
        /// to the character lookup.
        /// </summary>
        private void Noop(CommandEventData data)
        {
            // Do Nothing
        }

        /// <summary>
        /// Shared body of addItem and removeItem. Named arguments set the label (default "Player"),
        /// the count (default 1) and infinite stock, and "array" pulls item names from a stored
        /// Yarn array; each resulting item is passed to the inventory manager with the same count
        /// and label.
        /// </summary>
        private void AddOrRemoveItem(CommandEventData data, bool adding)
        {
            List<string> items = new List<string>();
            int count = 1;
            string label = "Player";
            bool infiniteStock = false;
            foreach (CommandArgument arg in data.Arguments)
            {
                switch (arg.FuzzyName())
                {
                case "label":
                    label = arg.AsString();
                    break;
                case "count":
                    // A count that does not parse as an int keeps the previous value, so "count=x"
                    // leaves 1.
                    count = arg.AsInt() ?? count;
                    break;
                case "array":
                    var list = YarnArrayStorage.GetYarnArrayFromName(arg.AsString());
                    if (list == null)
                    {
                        // An array name that is not found skips only this argument; the loop moves
                        // to the next one.
                        continue;
                    }
                    items.AddRange(list.Select(o => o.AsString));
                    break;
                case "infinitestock":
                    // Unlike count, a value that does not parse resets this to false rather than
                    // keeping an earlier setting.
                    infiniteStock = arg.AsBool() ?? false;
                    break;
                default:
                    WarnName("addItem/removeItem", arg.FuzzyName());
                    break;
                }
            }

            // With no array items gathered, the first argument's raw value is the single item:
            // "addItem Key count=2" adds two of "Key" for "Player".
            if (items.Count == 0)
            {
                items = new List<string>{data.Arguments[0].Value};
            }

            foreach (var item in items)
            {
                if (adding)
                {
                    InventoryManager.AddItem(item, count, infiniteStock, label);
                }
                else
                {
                    InventoryManager.RemoveItem(item, count, infiniteStock, label);
                }
            }
        }

        /// <summary>
        /// Splits ending a date into three parts that share one text: it appends "endDates=true"
        /// and then builds clearDate and passTime commands from it, followed by the room's default
        /// music. For "endDate AB" the clear command reads "clearDate AB endDates=true", so the
        /// dates are ended as well as cleared.
        /// </summary>
        private void OnEndDate(CommandEventData data)
        {
            data.SetText(data.Text + " endDates=true");
            // Only the first "endDate " with its trailing space is replaced, so the appended
            // "endDates=true" survives; the new data object goes through the delayable wrapper of
            // clearDate on its own, copying the delay count and finish flag.
            OnClearDate(new CommandEventData(data.Text.Replace("endDate ", "clearDate "))
            {
                DelayCount = data.DelayCount,
                FinishImmediately = data.FinishImmediately,
            });
            // The same text, rewritten to start with "passTime", so any "room=" argument given to
            // endDate moves the player as part of passing time.
            OnPassTimeCommand(new CommandEventData(data.Text.Replace("endDate ", "passTime "))
            {
                DelayCount = data.DelayCount,
                FinishImmediately = data.FinishImmediately,
            });
            // Not wrapped in a deferral, so the default-music request is made on this pass,
            // waiting only for a pending room load.
            OnSetMusicToRoomDefaultCommand(data);
        }

        /// <summary>
        /// Turns clearDate into a pickDate with "clearDates=true", so the comma-separated initials
        /// in the first argument each have their current date cleared.
        /// </summary>
        private void OnClearDate(CommandEventData data)
        {
            data.SetText(data.Text + " clearDates=true");
            OnPickDate(data);
        }

        /// <summary>
        /// Does nothing when the initials match no character or the character has no current date.
        /// </summary>
        private static void StartDateOnCharacter(string yarnInitials)
        {
            var character = Settings.GetCharacterSettings(yarnInitials);
            if (character && character.CurrentDate)
            {
                character.CurrentDate.Start();
            }
        }

        private static void PickDateOnCharacter(string yarnInitials, bool overrideExisting = true)
        {
            var character = Settings.GetCharacterSettings(yarnInitials);
            if (character)
            {
                // Reduces to "no current date, or override allowed": with overrideExisting false,
                // a character that already has a date keeps it.
                if (!character.CurrentDate || (character.CurrentDate && overrideExisting))
                {
                    character.PickNewDate();
                }
            }
        }

        /// <summary>
        /// End is called only when endDates is set; in both cases a character that had a date is
        /// left without one.
        /// </summary>
        private static void ClearDateOnCharacter(string yarnInitials, bool endDates = false)
        {
            var character = Settings.GetCharacterSettings(yarnInitials);
            if (character && character.CurrentDate)
            {
                if (endDates)
                {
                    character.CurrentDate.End();
                }
                character.CurrentDate = null;
            }
        }

        /// <summary>
        /// Before a save is applied, live triggers are disconnected and dropped so that only those
        /// restored from the save remain.
        /// </summary>
        private void OnPreGameLoaded(EventData obj)
        {
            ClearYarnTriggers();
        }

        /// <summary>
        /// Parses "instant" and "endWithDialogue", applies the blur at once, and with
        /// endWithDialogue registers a routine on DialogueClosed that turns blur off without the
        /// instant flag.
        /// </summary>
        private void SetBlur(CommandEventData data, bool setBlurOn)
        {
            bool removeAtEnd = false;
            bool instant = false;
            foreach (CommandArgument arg in data.Arguments)
            {
                switch (arg.FuzzyName())
                {
                case "instant":
                    instant = arg.AsBool() ?? instant;
                    break;
                case "endwithdialogue":
                    removeAtEnd = arg.AsBool() ?? removeAtEnd;
                    break;
                default:
                    WarnName("setBlurOn/setBlurOff", arg.FuzzyName());
                    break;
                }
            }

            WorldManager.Instance.SetBlur(setBlurOn, instant);

            if (removeAtEnd)
            {
                EventRoutine.Create(Game.GameSession, "DialogueClosed", () => WorldManager.Instance.SetBlur(false, false), false);
            }
        }

        /// <summary>
        /// Drives the "Desaturation" bool of the Animator on the main camera; a camera without an
        /// Animator leaves cameraAnim null.
        /// </summary>
        private void SetDesaturation(bool setDesaturationOn)
        {
            var cam = Camera.main;
            Animator cameraAnim = cam.GetComponent<Animator>();
            cameraAnim.SetBool("Desaturation", setDesaturationOn);
        }

        /// <summary>
        /// Appends "addifnotfound=true" so the edit creates the persistent pose when the node has
        /// none.
        /// </summary>
        private void OnEditAddPersistentCommand(CommandEventData data)
        {
            data.SetText(data.Text + " addifnotfound=true");
            OnEditPersistentCommand(data);
        }

        /// <summary>
        /// Appends "persistent=true" and goes through the delayable place command, so the pose is
        /// stored on the character rather than placed once.
        /// </summary>
        private void OnPlacePersistentCommand(CommandEventData data)
        {
            data.SetText(data.Text + " persistent=true");
            OnPlaceCharacterCommand(data);
        }

        /// <summary>
        /// A trigger with an existing name disconnects the old one first, so one event never fires
        /// both; the new one is connected before it is stored.
        /// </summary>
        public void AddYarnTrigger(YarnTrigger trigger)
        {
            if (TriggerMap.TryGetValue(trigger.Name, out var existing))
            {
                existing.Disconnect();
            }
            trigger.Connect();
            TriggerMap[trigger.Name] = trigger;
        }

        /// <summary>
        /// Every trigger is disconnected before the table is emptied so none keeps listening to
        /// session events after removal.
        /// </summary>
        private void ClearYarnTriggers()
        {
            foreach (var trigger in TriggerMap.Values)
            {
                trigger.Disconnect();
            }
            TriggerMap.Clear();
        }

        /// <summary>
        /// Receives the event a trigger sends from RemoveTrigger; it disconnects that trigger and
        /// removes the table entry under its name.
        /// </summary>
        private void OnRemoveYarnTrigger(EventData obj)
        {
            var trigger = (YarnTrigger) (obj as EventData<YarnTrigger>);
            trigger.Disconnect();
            TriggerMap.Remove(trigger.Name);
        }

        /// <summary>
        /// An unknown name does nothing.
        /// </summary>
        public static void RemoveYarnTrigger(string triggerName)
        {
            if (TriggerMap.TryGetValue(triggerName, out var trigger))
            {
                trigger.Disconnect();
                TriggerMap.Remove(triggerName);
            }
        }

        /// <summary>
        /// Lets other code read a trigger without removing or firing it.
        /// </summary>
        public static bool TryGetYarnTrigger(string triggerName, out YarnTrigger trigger)
        {
            return TriggerMap.TryGetValue(triggerName, out trigger);
        }
        #endregion
        #region Command Functions
        /// <summary>
        /// Stops music by sending a SetMusic event with a null cue; "duration" and "channel" are
        /// passed through, and a channel that does not name a MusicChannelType, case ignored, stays
        /// null.
        /// </summary>
        private void OnStopMusicCommand(CommandEventData data)
        {
            bool instant = ShouldInstantComplete;

            float? duration = null;
            MusicController.MusicChannelType? channel = null;

            var args = data.Arguments;
            if (args.Count >= 1)
            {
                foreach (var arg in args)
                {
                    switch (arg.FuzzyName())
                    {
                    case "instant":
                        // "instant" only matters on a first pass: when instant completion is
                        // already on or this is the deferred run, the command runs now anyway.
                        if (instant || data.WasDelayed)
                        {
                            break;
                        }
                        instant = true;
                        break;
                    case "duration":
                        duration = arg.AsFloat();
                        break;
                    case "channel":
                        if (Enum.TryParse<MusicController.MusicChannelType>(arg.AsString(), true, out var type))
                        {
                            channel = type;
                        }
                        break;
                    }
                }
            }

            // Without instant, the stop waits one line; the queued run, marked WasDelayed, takes
            // the else branch.
            if (!instant && !data.WasDelayed)
            {
                DelayCommand(data);
            }
            else
            {
                EventSystem.DispatchEvent(Game.GameSession, "SetMusic", new MusicController.SetMusicCueEvent(null, duration, channel));
            }
        }

        /// <summary>
        /// The first argument is the cue name and options start at the second; with no arguments
        /// the command does nothing.
        /// </summary>
        private void OnSetMusicCommand(CommandEventData data)
        {
            // instant
            // skipIfSame
            // duration
            // channel

            bool instant = ShouldInstantComplete;
            bool skipIfSame = false;
            float? duration = null;
            MusicController.MusicChannelType? channel = null;

            var args = data.Arguments;
            if (args.Count == 0)
            {
                return;
            }

            if (args.Count >= 2)
            {
                foreach (var arg in args.Skip(1))
                {
                    switch (arg.FuzzyName())
                    {
                    case "instant":
                        if (instant || data.WasDelayed)
                        {
                            // Here continue moves to the next argument, which has the same effect
                            // as breaking out of the switch.
                            continue;
                        }
                        instant = true;
                        break;
                    case "skipifsame":
                        skipIfSame = arg.AsBool() ?? skipIfSame;
                        break;
                    case "duration":
                        duration = arg.AsFloat();
                        break;
                    case "channel":
                        if (Enum.TryParse<MusicController.MusicChannelType>(arg.AsString(), true, out var type))
                        {
                            channel = type;
                        }
                        break;
                    }
                }
            }

            if (!instant && !data.WasDelayed)
            {
                DelayCommand(data);
            }
            else
            {
                // The cue loads asynchronously; the SetMusic event is sent from the completion
                // callback with the loaded cue.
                string cueName = args[0].Value;
                var handle = AssetManager.Instance.MusicCues.LoadAsset(cueName, false, o =>
                {
                    // If skipIfSame is true, then check if the current cue is the same as the one being passed in
                    if (skipIfSame && o.Result == MusicController.CurrentCue)
                    {
                        return;
                    }

                    EventSystem.DispatchEvent(Game.GameSession, "SetMusic", new MusicController.SetMusicCueEvent(o.Result, duration, channel));
                });
                // An unknown cue name gives an invalid handle, and the music is then stopped
                // through a null cue with the same duration and channel.
                if (!handle.IsValid())
                {
                    Debug.LogWarning("No music cue of name: " + cueName);
                    EventSystem.DispatchEvent(Game.GameSession, "SetMusic", new MusicController.SetMusicCueEvent(null, duration, channel));
                }
            }
        }

        /// <summary>
        /// Never queued: the default-music request is sent now, or once PreRoomLoaded fires when a
        /// room change is pending, so it matches the room about to load.
        /// </summary>
        private void OnSetMusicToRoomDefaultCommand(CommandEventData data)
        {
            void Callback()
            {
                EventSystem.DispatchEvent(Game.GameSession, "SetDefaultMusic");
            }

            // Wait until the room loads, if the room is being loaded
            if (Instance.RoomWillBeLoaded)
            {
                EventRoutine.Create(Game.GameSession, "PreRoomLoaded", Callback, false);
            }
            else
            {
                Callback();
            }
        }

        private void OnMysterySpeakingCommand(CommandEventData data)
        {
            bool rerun = data.WasDelayed;
            // On the first pass this only queues the mystery-character command; on the deferred
            // run it copies the voice.
            OnSetMysteryCharacterCommand(data);

            // The mystery speaker is set through the normal speaking path using the "???"
            // character initials, queued on the first pass only; the deferred re-run of data
            // only sets the voice.
            if (rerun) return;
            OnSpeakingCommand(new CommandEventData("speaking ???"));
        }

        /// <summary>
        /// "autosave delayed" waits one line before saving; without that argument the save is
        /// attempted on this pass.
        /// </summary>
        private void OnAutosave(CommandEventData data)
        {
            void MaybeAutosave()
            {
                if (SaveGameManager.IsSavingGameAllowed)
                {
                    SaveGameManager.Autosave();
                }
                else
                {
                    Debug.Log("Autosave ignored, saving game is disallowed.");
                }
            }

            if (data.Arguments.Count >= 1)
            {
                if (data.Arguments[0].Value.ToLower() == "delayed" && !ShouldInstantComplete && !data.WasDelayed)
                {
                    DelayCommand(data);
                    return;
                }
            }

            // Saving waits for RoomLoaded, after the room has loaded, rather than PreRoomLoaded,
            // so the save reflects the new room; IsSavingGameAllowed is read when the save runs.
            if (RoomManager.IsRoomBeingLoaded || RoomWillBeLoaded)
            {
                EventRoutine.Create(Game.GameSession, "RoomLoaded", MaybeAutosave, false);
            }
            else
            {
                MaybeAutosave();
            }
        }

        /// <summary>
        /// Dropping the queue and the triggers discards everything the previous state scheduled;
        /// CommandsReset tells listeners that this has happened.
        /// </summary>
        private void OnResetState(EventData data)
        {
            DelayedCommands.Clear();
            ClearYarnTriggers();

            EventSystem.DispatchEvent(Game.GameSession, "CommandsReset");
        }

        /// <summary>
        /// "instant" as the first argument runs the command on its first pass; otherwise it waits
        /// one line, and either way it then waits for PreRoomLoaded when a room change is pending.
        /// </summary>
        private void OnUIOn(CommandEventData data)
        {
            bool instant = ShouldInstantComplete;

            if (data.Arguments.Count >= 1)
            {
                if (data.Arguments[0].Value.ToLower() == "instant")
                {
                    if (!instant && !data.WasDelayed)
                    {
                        instant = true;
                    }
                }
            }

            if (!instant && !data.WasDelayed)
            {
                DelayCommand(data);
            }
            else
            {
                void Callback()
                {
                    EventSystem.DispatchEvent(Game.GameSession, "SetUIVisualsOn");
                }

                // Wait until the room loads, if the room is being loaded
                if (Instance.RoomWillBeLoaded)
                {
                    EventRoutine.Create(Game.GameSession, "PreRoomLoaded", Callback, false);
                }
                else
                {
                    Callback();
                }

            }
        }

        /// <summary>
        /// Mirror of OnUIOn with the SetUIVisualsOff event.
        /// </summary>
        private void OnUIOff(CommandEventData data)
        {
            bool instant = ShouldInstantComplete;

            if (data.Arguments.Count >= 1)
            {
                if (data.Arguments[0].Value.ToLower() == "instant")
                {
                    if (!instant && !data.WasDelayed)
                    {
                        instant = true;
                    }
                }
            }

            if (!instant && !data.WasDelayed)
            {
                DelayCommand(data);
            }
            else
            {
                void Callback()
                {
                    EventSystem.DispatchEvent(Game.GameSession, "SetUIVisualsOff");
                }

                // Wait until the room loads, if the room is being loaded
                if (Instance.RoomWillBeLoaded)
                {
                    EventRoutine.Create(Game.GameSession, "PreRoomLoaded", Callback, false);
                }
                else
                {
                    Callback();
                }

            }
        }

        private void OnFadeInCommand(CommandEventData data)
        {
            Fade(data, FadeInOut, true);
        }

        private void OnFadeOutCommand(CommandEventData data)
        {
            Fade(data, FadeInOut, false);
        }

        /// <summary>
        /// Fades out and passes a callback that runs the fade-in handler on the same data once the
        /// fade-out completes.
        /// </summary>
        private void OnFadeOutInCommand(CommandEventData data)
        {
            Fade(data, FadeInOut, false, () => OnFadeInCommand(data));
        }

        private void OnFadeInBelowUICommand(CommandEventData data)
        {
            Fade(data, FadeInOutBelowUI, true);
        }

        private void OnFadeOutBelowUICommand(CommandEventData data)
        {
            Fade(data, FadeInOutBelowUI, false);
        }

        private void OnFadeOutInBelowUICommand(CommandEventData data)
        {
            Fade(data, FadeInOutBelowUI, false, () => OnFadeInBelowUICommand(data));
        }

        /// <summary>
        /// Shared body of the fade commands: the instant gate first, then "color" (default black)
        /// and "duration" are parsed and applied to the given controller before fading in or out.
        /// </summary>
        private void Fade(CommandEventData data, FadeController controller, bool fadingIn, Action onFadeFinished = null)
        {
            var args = data.Arguments;

            bool instant = ShouldInstantComplete;
            // Only the first argument can request instant, and unlike the UI commands it does so
            // even on a deferred run.
            if (args.Count >= 1)
            {
                if (args[0].Value.ToLower() == "instant")
                {
                    instant = true;
                }
            }

            if (!instant && !data.WasDelayed)
            {
                DelayCommand(data);
            }
            else
            {
                // The default duration comes from FadeController.Instance, not from the controller
                // passed in, so both fade layers start from the same value.
                var duration = FadeController.Instance.InitialFadeDuration;
                var color = Color.black;

                foreach (CommandArgument arg in args)
                {
                    switch (arg.FuzzyName())
                    {
                    case "color":
                        color = arg.AsColor() ?? color;
                        break;
                    case "duration":
                        duration = arg.AsFloat() ?? duration;
                        break;
                    default:
                        WarnName("fade", arg.FuzzyName());
                        break;
                    }
                }

                // Colour and duration are set on the controller before the fade starts so this
                // fade uses them.
                controller.SetFadeColor(color);
                controller.SetFadeDuration(duration);
                if (fadingIn)
                {
                    controller.FadeIn(onFadeFinished);
                }
                else
                {
                    controller.FadeOut(onFadeFinished);
                }
            }

        }

        /// <summary>
        /// The queue is dropped now, but restoring it and the triggers waits for PreRoomLoaded, so
        /// restored commands do not run against the room being replaced.
        /// </summary>
        private void OnGameLoaded(EventData obj)
        {
            var info = (SaveGameManager.SaveFileInfo) (obj as EventData<SaveGameManager.SaveFileInfo>);

            DelayedCommands.Clear();

            string json = info.CommandHandlerJSON;

            EventRoutine.Create(Game.GameSession, "PreRoomLoaded", () =>
            {
                // OnAfterDeserialize clears TriggerMap without disconnecting, so the current
                // triggers are disconnected here first or they would keep firing on session
                // events.
                foreach (var trigger in TriggerMap.Values)
                {
                    trigger.Disconnect();
                }

                DeserializeFromJson(json);
            }, false);
        }

        /// <summary>
        /// Replaces the queue and trigger list from save JSON and then rebuilds TriggerMap through
        /// OnAfterDeserialize.
        /// </summary>
        private void DeserializeFromJson(string json)
        {
            // Clear the active queue of commands
            DelayedCommands.Clear();
            YarnTriggers.Clear();

            // Deserialize the loaded json, overwriting the delayed command list
            JToken root = JToken.Parse(json);
            // The JSON property names are the field names through nameof, so renaming either field
            // changes the save format it reads.
            JToken commandJson = root[nameof(DelayedCommands)];
            JToken triggerJson = root[nameof(YarnTriggers)];

            DelayedCommands.AddRange(commandJson.Select(CommandEventData.FromJToken));
            YarnTriggers.AddRange(triggerJson.Select(YarnTrigger.FromJToken));

            // Remove any commands with a negative delay, which means the command was already completed
            DelayedCommands.RemoveAll(command => command.DelayCount < 0);

            // Entries saved with DelayCount 0 are kept; the next line drops them to -1 and they
            // run then.
            OnAfterDeserialize();
        }

        /// <summary>
        /// Runs on each new line and on FinishCommands, except while dialogue is loading, in which
        /// case nothing is counted down.
        /// </summary>
        private void OnLineStarted(EventData obj)
        {
            static bool ShouldComplete(CommandEventData command)
            {
                return command.DelayCount <= 0;
            }

            if (DialogueManager.IsDialogueLoading)
            {
                return;
            }

            // Example: two queued commands with counts 1 and 2 become 0 and 1; only the first is
            // due and the second waits another line.
            foreach (var command in DelayedCommands)
            {
                command.DelayCount--;
            }

            // The due commands are copied and then removed before any runs, so a handler that
            // queues itself or another command adds to the list without that entry being picked up
            // in this pass.
            var completedCommands = DelayedCommands.Where(ShouldComplete).ToArray();
            DelayedCommands.RemoveAll(ShouldComplete);

            for (int i = 0; i < completedCommands.Length; i++)
            {
                var command = completedCommands[i];
                // Gives a room change among the due commands the text of the commands that run
                // after it, so their assets can be preloaded.
                commandsToComplete = completedCommands.Skip(i);
                // Cleared so OnCommandResult does not finish commands run from the queue; the
                // dialogue manager is not waiting on them again.
                command.FinishImmediately = false;
                OnCommandResult(command);
            }
            commandsToComplete = null;
        }

        /// <summary>
        /// Central dispatch: the handler registered under the command name runs, otherwise a name
        /// that matches character initials is treated as a speaking command, and then the command
        /// is finished if FinishImmediately is still set.
        /// </summary>
        private void OnCommandResult(EventData data)
        {
            CommandEventData commandEventData = (CommandEventData) data;
            // Handlers that must finish later, such as delay, waitLine and playLoop, clear
            // FinishImmediately before returning so the finish below is skipped.
            if (CommandMap.TryGetValue(commandEventData.CommandName, out var command))
            {
                command(commandEventData);
            }
            else if (Settings.GetCharacterSettings(commandEventData.CommandName))
            {
                // The replacement data is new and not delayed, so the speaking command is queued
                // one line through its Delayable wrapper; it is finished as the original would be.
                commandEventData = new CommandEventData("speaking " + commandEventData.Text) { FinishImmediately = commandEventData.FinishImmediately };
                OnSpeakingCommand(commandEventData);
            }

            // An unknown name that is not a character runs nothing but is still finished here, so
            // dialogue goes on.
            if (commandEventData.FinishImmediately)
            {
                commandEventData.Finish();
            }
        }

        /// <summary>
        /// Logs each argument between separator lines; an argument starting with "$" is logged with
        /// its current value from variable storage.
        /// </summary>
        private static void OnPrintCommand(CommandEventData data)
        {
            var args = data.Arguments;
            Debug.Log("----------- Yarn Print -----------");
            foreach (var arg in args)
            {
                if (arg.Value[0] == '$')
                {
                    Debug.Log("<b>" + arg.ToString() + "</b>: " + VariableStorage.GetVariable(arg.Value));
                }
                else
                {
                    Debug.Log(arg);
                }
            }
            Debug.Log("----------------------------------");
        }

        /// <summary>
        /// A null character leaves the current speaker unchanged.
        /// </summary>
        private void SetSpeakingCharacter(CharacterSettings character, bool setImmediately = false)
        {
            if (character != null)
            {
                DialogueManager.CharacterSpeaking = character;
            }
        }

        /// <summary>
        /// Raised by the room command as soon as it is queued or run and lowered on PreRoomLoaded,
        /// or when skipIfSame skips the load; many handlers postpone their effect to PreRoomLoaded
        /// while it is true.
        /// </summary>
        public bool RoomWillBeLoaded { get; private set; } = false;
        /// <summary>
        /// Raised when passTime is queued and lowered when its body runs, so other code can see
        /// that time is about to pass.
        /// </summary>
        public bool TimeWillPass { get; private set; } = false;

        /// <summary>
        /// Loads a room, or passes time into one, with fade options. On the first pass it only
        /// raises RoomWillBeLoaded and queues itself, so commands handled before the room changes
        /// already defer their effects to PreRoomLoaded.
        /// </summary>
        private void OnRoomChangeCommand(CommandEventData data)
        {
            if (!ShouldInstantComplete && !data.WasDelayed)
            {
                Instance.RoomWillBeLoaded = true;

                DelayCommand(data);

                return;
            }
            #region Command Setup
            bool passTime = false;
            // The room name defaults to the first argument; a named "room" argument overrides it,
            // which is how passTime forwards its target.
            string roomName = data.Arguments[0].Value;
            Instance.RoomWillBeLoaded = true;

            Color color = Color.black;
            float duration = FadeController.Instance.InitialFadeDuration;
            bool? showUI = null;
            bool skipIfSame = false;

            foreach (var arg in data.Arguments)
            {
                switch (arg.FuzzyName())
                {
                // ClearNodes disconnects itself after it runs, so each room load clears nodes only
                // when asked.
                case "clearnodes":
                    if (arg.AsBool() ?? false)
                    {
                        EventSystem.Connect(Game.GameSession, "PreRoomLoaded", ClearNodes);
                    }
                    break;
                // The fade colour is set now for the outgoing fade; ResetColor puts it back to
                // black after the load and disconnects itself.
                case "color":
                    color = arg.AsColor() ?? color;
                    Instance.FadeInOut.SetFadeColor(color);
                    EventSystem.Connect(Game.GameSession, "PostRoomLoaded", ResetColor);
                    break;
                case "duration":
                    duration = arg.AsFloat() ?? duration;
                    EventSystem.Connect(Game.GameSession, "PostRoomLoaded", ResetDuration);
                    break;
                case "room":
                    roomName = arg.AsString() ?? roomName;
                    break;
                // A bare flag with no parseable value counts as true; passTime relies on this when
                // it appends "passingtime".
                case "passingtime":
                    passTime = arg.AsBool() ?? true;
                    break;
                // The wait is set up on the same data, which clears FinishImmediately so this
                // command finishes on the next page rather than at once.
                case "waitline":
                    Instance.OnWaitLineCommand(data);
                    break;
                case "showui":
                    showUI = arg.AsBool() ?? showUI;
                    break;
                case "skipifsame":
                    skipIfSame = arg.AsBool() ?? skipIfSame;
                    break;
                default:
                    WarnName("room", arg.FuzzyName());
                    break;
                }
            }

            // Skipping lowers the flag again, since no PreRoomLoaded will come to do it.
            if (skipIfSame && RoomManager.CurrentRoomName == roomName)
            {
                Instance.RoomWillBeLoaded = false;
                return;
            }

            // The UI state is set after the load completes, so the new room appears with it.
            if (showUI is not null)
            {
                EventRoutine.Create(Game.GameSession, "PostRoomLoaded", () =>
                {
                    EventSystem.DispatchEvent(Game.GameSession, (bool)showUI ? "SetUIVisualsOn" : "SetUIVisualsOff");
                }, false);
            }
            
            EventSystem.Connect(Game.GameSession, "PreRoomLoaded", () => Instance.RoomWillBeLoaded = false);
            #endregion

            // With passingtime the time system gets the room and fade duration; otherwise the room
            // loads here with that duration on the fade controller. When passTime forwards here,
            // its own body only ran once its gate passed, so this handler's gate is passed as well
            // and the command goes straight to loading.
            if (passTime)
            {
                WorldManager.Instance.ProgressTime(roomName, duration);
            }
            else
            {
                Instance.FadeInOut.SetFadeDuration(duration);

                RoomManager.LoadRoom(roomName);

                // Null when the command is not running from the delay queue, in which case nothing
                // is preloaded.
                DialogueManager.Instance.PreloadAssets(commandsToComplete?.Select(command => command.Text));
            }
        }

        /// <summary>
        /// Parses a fade duration: a number sends SetFadeDuration with that value, "default" in any
        /// case sends it with no value, and anything else only logs a warning.
        /// </summary>
        private void SetDurationFromString(string duration)
        {
            float? parsedDuration = ParamaterParser.AsFloat(duration);
            if (parsedDuration != null)
            {
                EventSystem.DispatchEvent(Game.GameSession, "SetFadeDuration", new FloatEvent((float) parsedDuration));
            }
            else if (duration.ToLower() == "default")
            {
                EventSystem.DispatchEvent(Game.GameSession, "SetFadeDuration");
            }
            else
            {
                Debug.LogWarning("Invalid float parsed from Yarn: " + duration);
            }
        }

        /// <summary>
        /// Runs once per connect: it clears all nodes on PreRoomLoaded and then disconnects itself.
        /// </summary>
        private static void ClearNodes(EventData data)
        {
            PoseManager.ClearAllNodes(true, true);
            EventSystem.Disconnect(Game.GameSession, "PreRoomLoaded", ClearNodes);
        }

        /// <summary>
        /// Restores the black fade colour after a coloured room transition and disconnects itself
        /// so it runs once.
        /// </summary>
        private static void ResetColor(EventData data)
        {
            EventSystem.DispatchEvent(Game.GameSession, "SetFadeColor", new EventData<Color>(Color.black));
            EventSystem.Disconnect(Game.GameSession, "PostRoomLoaded", ResetColor);
        }

        /// <summary>
        /// Sends SetFadeDuration with no value after a room load and disconnects itself.
        /// </summary>
        private static void ResetDuration(EventData data)
        {
            EventSystem.DispatchEvent(Game.GameSession, "SetFadeDuration");
            EventSystem.Disconnect(Game.GameSession, "PostRoomLoaded", ResetDuration);
        }

        /// <summary>
        /// The same one-line deferral as the Delayable wrapper, written inline.
        /// </summary>
        private void OnOpenInventory(CommandEventData data)
        {
            if (!ShouldInstantComplete && !data.WasDelayed)
            {
                DelayCommand(data);

                return;
            }

            EventSystem.DispatchEvent(Game.GameSession, "OpenInventory");
        }

        private void OnCloseInventory(CommandEventData data)
        {
            if (!ShouldInstantComplete && !data.WasDelayed)
            {
                DelayCommand(data);

                return;
            }

            EventSystem.DispatchEvent(Game.GameSession, "CloseInventory");
        }

        /// <summary>
        /// Places or re-poses a character at a node from the parsed place arguments. Hidden
        /// placements only record the character and pose on the node; otherwise a persistent pose
        /// is stored, the character is placed, or only the pose changes, and colour, alpha and flip
        /// are applied after. While a room change is pending, all of this waits for PreRoomLoaded.
        /// </summary>
        private void PlaceImmediately(
            string yarnInitials,
            string node,
            string pose = null,
            string id = null,

            bool swap = false,
            bool instant = false,
            bool? flipX = null,
            bool? allowMultiple = null,
            bool hidden = false,

            bool persistent = false,
            bool skipIfSame = false,
            bool skipIfNotFound = false,
            bool replace = true,

            // Optional settings
            string dialogue = null,
            List<StartDialogueOnInventoryObjectUse.ObjectEventPair> itemDialogues = null,
            string conditions = null,
            Color? color = null, float? alpha = null,
            NodeTransformation transformation = null
            )
        {
            // Callers may pass null, and the persistent pose path needs a list.
            itemDialogues ??= new List<StartDialogueOnInventoryObjectUse.ObjectEventPair>();

            var character = Settings.GetCharacterSettings(yarnInitials);
            // Missing settings only log; the method carries on with the initials and node as
            // given.
            if (character == null)
            {
                Debug.LogWarningFormat("No character settings for initials: {0}", yarnInitials);
            }

            // If skipIfNotFound is true, check if the character has the pose, and if not, return
            if (skipIfNotFound && !character.PoseDatabase.AssetLabels.Contains(pose))
            {
                return;
            }

            // If allowMultiple is null, set it to the character's AllowMultiplePoses, if the character exists and the allowMultiple paramater
            // wasn't explicitly set
            allowMultiple ??= character && character.AllowMultiplePoses;

            // If replace is false, but the character isn't where they're supposed to be, replace them anyway
            replace = replace || character.ActiveNode == null || character.ActiveNode.NodeName != node;

            // A persistent pose keeps its dialogue on the pose; a one-off placement stores it in
            // the "<initials>.TalkNode" variable instead.
            if (!persistent && dialogue != null)
            {
                VariableStorage.SetVariable(yarnInitials + ".TalkNode", new Value(dialogue), true);
            }

            Debug.LogFormat("= Placing =\nyarnInitials: {3}\nnode: {4}\nhidden: {0}\npersistent: {1}\nreplace: {2}", hidden, persistent, replace, yarnInitials, node);

            // If hidden, just inform the node. The node itself will figure out if there's a character or not.
            if (hidden)
            {
                // An unknown node name leaves the hidden placement with no effect.
                if (PoseManager.TryGetCharacterNode(node, out var nodeInfo))
                {
                    nodeInfo.Node.SetNodeInfo(yarnInitials, pose);
                }
            }
            else
            {
                // Colour and alpha are set with zero duration so they are in place as the
                // character appears.
                Action setFunc = () =>
                {
                    if (color is not null)
                    {
                        PoseManager.SetCharacterColor(yarnInitials, (Color) color, 0f);
                    }

                    if (alpha is not null)
                    {
                        PoseManager.SetCharacterAlpha(yarnInitials, (float) alpha, 0f);
                    }

                    if (flipX.HasValue)
                    {
                        PoseManager.SetCharacterFlipX(yarnInitials, (bool) flipX);
                    }
                };
                
                // The three branches are exclusive: persistent first, then replace, then a plain
                // pose change that honours skipIfSame.
                Action placeFunc = () =>
                {
                    if (persistent)
                    {
                        character?.AddPersistentPose(node, pose, dialogue, swap: swap, instant: instant,
                            allowMultiple: (bool) allowMultiple, transformation: transformation,
                            conditional: conditions, id: id, itemDialogues: itemDialogues);
                    }
                    else if (replace)
                    {
                        PoseManager.SetCharacterAtNode(yarnInitials, node, swap, pose,
                            instant: instant, allowMultiple: (bool)allowMultiple, clearVariables: true,
                            transformation);
                    }
                    else
                    {
                        PoseManager.SetCharacterPose(yarnInitials, pose, instant, skipIfSame);
                    }
                
                    // NOTE: The below is technically a call to a yarn command, but doesn't affect things while it's loading
                    // It also is just more performant in this case, so fuck it
                    setFunc();
                };
                
                // Placement waits for PreRoomLoaded while a room change is pending, so the
                // character lands in the new room rather than the one being unloaded.
                if (Instance.RoomWillBeLoaded)
                {
                    EventRoutine.Create(Game.GameSession, "PreRoomLoaded", placeFunc, false);
                }
                else
                {
                    placeFunc();
                    
                    // NOTE: It should be safe to set this outside of the above code, since nothing changed about either the character
                    // objects or Yarn, meaning this is allowed to be a normal Yarn function call
                    setFunc();
                }
            }
        }

        /// <summary>
        /// Appends "poseNode=true", so the pose command treats its first argument as a node name
        /// and calls SetNodePose.
        /// </summary>
        private void OnPoseNodeCommand(CommandEventData data)
        {
            data.SetText(data.Text + " poseNode=true");
            OnPoseCommand(data);
        }

        /// <summary>
        /// Fires an Animator trigger on every Animator under each active object with the given tag;
        /// "camera" is mapped to Unity's "MainCamera" tag.
        /// </summary>
        private void OnSetObjectTrigger(CommandEventData data)
        {
            bool instant = ShouldInstantComplete;

            var args = data.Arguments;
            if (args.Count >= 3)
            {
                // "instant" as the third argument forces immediacy.
                instant = instant || args[2].Value == "instant";
            }

            if (!instant && !data.WasDelayed)
            {
                DelayCommand(data);
                return;
            }

            // The argument count is checked after the deferral, so a short command waits a line
            // and then logs the error.
            if (args.Count < 2)
            {
                Debug.LogError("pose command is missing tag and pose.");
                return;
            }

            string tag = args[0].Value;
            string trigger = args[1].Value;

            if (tag.ToLower() == "camera")
            {
                tag = "MainCamera";
            }

            // Inactive objects are skipped; every Animator under an active one gets the trigger,
            // and a SetTrigger event is sent to that Animator's GameObject.
            void SetTrigger()
            {
                var objects = GameObject.FindGameObjectsWithTag(tag);
                foreach (var obj in objects)
                {
                    if (obj.activeInHierarchy)
                    {
                        var animators = obj.GetComponentsInChildren<Animator>();
                        foreach (var anim in animators)
                        {
                            anim.SetTrigger(trigger);
                            EventSystem.DispatchEvent(anim.gameObject, "SetTrigger", new StringEvent(trigger));
                        }
                    }
                }
            }

            // Wait until the room loads, if the room is being loaded
            if (Instance.RoomWillBeLoaded)
            {
                EventRoutine.Create(Game.GameSession, "PreRoomLoaded", SetTrigger, false);
            }
            else
            {
                SetTrigger();
            }
        }

        /// <summary>
        /// Fires an Animator trigger on the character's active node instance, the first two
        /// arguments being initials and trigger name and an optional third "instant".
        /// </summary>
        private void OnSetCharacterTrigger(CommandEventData data)
        {
            bool instant = ShouldInstantComplete;

            var args = data.Arguments;
            if (args.Count >= 3)
            {
                instant = instant || args[2].Value == "instant";
            }

            if (!instant && !data.WasDelayed)
            {
                DelayCommand(data);
                return;
            }

            if (args.Count < 2)
            {
                Debug.LogError("pose command is missing initials and pose.");
                return;
            }

            string initials = args[0].Value;
            string trigger = args[1].Value;

            void Callback()
            {
                CharacterSettings character = Settings.GetCharacterSettings(initials);

                // The node info passed in is not read; the Animator is taken from the character's
                // current active node when this runs.
                void setTrigger(PoseManager.NodeInfo info)
                {
                    var anim = character.ActiveNode.CharacterInstance.GetComponentInChildren<Animator>();
                    anim.SetTrigger(trigger);
                    EventSystem.DispatchEvent(anim.gameObject, "SetTrigger", new StringEvent(trigger));
                }

                // A character still loading gets the trigger through OnAfterCharacterLoadedReset
                // once loading completes; one with no instance and not loading gets nothing.
                if (character && character.ActiveNode != null)
                {
                    if (character.ActiveNode.CharacterInstance)
                    {
                        setTrigger(character.ActiveNode);
                    }
                    else if (character.ActiveNode.IsCharacterLoading)
                    {
                        character.ActiveNode.OnAfterCharacterLoadedReset += setTrigger;
                    }
                }
            }

            // Wait until the room loads, if the room is being loaded
            if (Instance.RoomWillBeLoaded)
            {
                EventRoutine.Create(Game.GameSession, "PreRoomLoaded", Callback, false);
            }
            else
            {
                Callback();
            }
        }

        /// <summary>
        /// Like the character trigger, but keyed by node name, so it also works on nodes that hold
        /// no character.
        /// </summary>
        private void OnSetNodeTrigger(CommandEventData data)
        {
            bool instant = ShouldInstantComplete;

            var args = data.Arguments;
            if (args.Count >= 3)
            {
                instant = instant || args[2].Value == "instant";
            }

            if (!instant && !data.WasDelayed)
            {
                DelayCommand(data);
                return;
            }

            if (args.Count < 2)
            {
                Debug.LogError("pose command is missing initials and pose.");
                return;
            }

            string node = args[0].Value;
            string trigger = args[1].Value;

            void Callback()
            {
                // The result of the lookup is not checked; a missing node leaves foundNode null,
                // and both branches below skip it.
                PoseManager.TryGetCharacterNode(node, out var foundNode);
                if (foundNode != null && foundNode.Character != null)
                {
                    void setTrigger(PoseManager.NodeInfo info)
                    {
                        var anim = info.CharacterInstance.GetComponentInChildren<Animator>();
                        anim.SetTrigger(trigger);
                        EventSystem.DispatchEvent(anim.gameObject, "SetTrigger", new StringEvent(trigger));
                    }

                    if (foundNode.CharacterInstance)
                    {
                        setTrigger(foundNode);
                    }
                    else if (foundNode.IsCharacterLoading)
                    {
                        foundNode.OnAfterCharacterLoadedReset += setTrigger;
                    }
                }
                else if (foundNode != null)
                {
                    // An empty node uses an Animator on the node object itself, and no SetTrigger
                    // event is sent in that case.
                    var animator = foundNode.Node.GetComponentInChildren<Animator>();
                    if (animator)
                    {
                        animator.SetTrigger(trigger);
                    }
                }
            }

            // Wait until the room loads, if the room is being loaded
            if (Instance.RoomWillBeLoaded)
            {
                EventRoutine.Create(Game.GameSession, "PreRoomLoaded", Callback, false);
            }
            else
            {
                Callback();
            }
        }

        /// <summary>
        /// Holds dialogue until the player moves to the next page. Clearing FinishImmediately stops
        /// OnCommandResult from finishing the command now; the NextPage routine finishes it.
        /// </summary>
        private void OnWaitLineCommand(CommandEventData data)
        {
            data.FinishImmediately = false;

            // Tells the dialogue view to wait on a command.
            EventSystem.DispatchEvent(Game.GameSession, "WaitForCommand", new BoolEvent(true));

            EventRoutine.Create(Game.GameSession, "NextPage", () =>
            {
                // The wait ends before the finish, so the dialogue goes on as after a delay.
                EventSystem.DispatchEvent(Game.GameSession, "WaitForCommand", new BoolEvent(false));
                EventSystem.DispatchEvent(Game.GameSession, "LineStarted");

                data.Finish();
            }, false);
        }

        /// <summary>
        /// Returns to the state the gallery scene was opened from. Nothing happens when there is no
        /// such state; the first pass queues itself and stops the dialogue, and the deferred run
        /// loads the state on the next Update/LateUpdate event.
        /// </summary>
        private void OnEndGalleryScene(CommandEventData data)
        {
            if (SaveGameManager.GalleryOriginatingState == null) return;

            if (data.WasDelayed)
            {
                EventRoutine.Create(Game.GameSession, "Update/LateUpdate", () =>
                {
                    SaveGameManager.LoadGalleryOriginatingState();
                }, false);
            }
            else
            {
                DelayCommand(data);
                DialogueManager.Instance.Stop();
            }
        }

        /// <summary>
        /// Stores the same data object with the given count, 1 by default, so the first following
        /// LineStarted makes it due. It uses Instance, so it needs an awake handler.
        /// </summary>
        private static void DelayCommand(CommandEventData data, int delayCount = 1)
        {
            data.DelayCount = delayCount;
            Instance.DelayedCommands.Add(data);
        }
        #endregion

        #region Utility
        /// <summary>
        /// Wraps the parser's nullable result as a try pattern; on failure vec is the zero vector.
        /// </summary>
        public static bool TryParseVector3(string vecString, out Vector3 vec)
        {
            if (ParamaterParser.AsVector3(vecString) is Vector3 result)
            {
                vec = result;
                return true;
            }
            vec = default;
            return false;
        }
        #endregion


        #region Serialization

        /// <summary>
        /// Unity cannot serialize the static dictionary, so its triggers are copied into the
        /// serialized list before each save of this object.
        /// </summary>
        public void OnBeforeSerialize()
        {
            YarnTriggers = new List<YarnTrigger>(TriggerMap.Values);
        }

        /// <summary>
        /// Rebuilds TriggerMap from YarnTriggers and connects each trigger. TriggerMap is cleared
        /// without disconnecting, so callers that have live triggers disconnect them first, as
        /// OnGameLoaded does.
        /// </summary>
        public void OnAfterDeserialize()
        {
            TriggerMap.Clear();
            if (YarnTriggers is null) return;

            foreach (var trigger in YarnTriggers)
            {
                TriggerMap[trigger.Name] = trigger;
                trigger.Connect();
            }

            // The list is emptied once the table owns the triggers, so a later deserialize does
            // not connect them twice.
            YarnTriggers.Clear();
        }
        #endregion

        #region Command Definitions
        /// <summary>
        /// Changes the scene lighting colour over a duration (0.5 seconds, or 0 with instant). A
        /// first argument named "default" returns to the room's override colour or the global one
        /// and removes the stored override; any other colour is stored in "LightingColorOverride"
        /// so it can be reapplied later.
        /// </summary>
        private readonly Command OnSetLightingColor = Delayable(MinParamaters("setLightingColor", 1, data =>
        {
            var args = data.Arguments;
            bool isDefault = args[0].FuzzyName() == "default";
            float duration = 0.5f;
            foreach (CommandArgument arg in args.Skip(1))
            {
                switch (arg.FuzzyName())
                {
                case "instant":
                    duration = (arg.AsBool() ?? false) ? 0f : duration;
                    break;
                case "duration":
                    duration = arg.AsFloat() ?? duration;
                    break;
                default:
                    WarnName("setLightingColor", arg.FuzzyName());
                    break;
                }
            }

            void SetLightingColor()
            {
                Color targetColor;
                if (isDefault)
                {
                    targetColor = RoomLoader.CurrentRoom.OverrideLightingColor ? RoomLoader.CurrentRoom.LightingColor : GameGlobals.Instance.CurrentLightingColor;
                    VariableStorage.RemoveVariable("LightingColorOverride");
                }
                else
                {
                    // A colour that does not parse falls back to white.
                    targetColor = args[0].AsColor() ?? Color.white;
                    VariableStorage.SetVariable("LightingColorOverride", new Value(targetColor.ToHTMLStringRGBA(true)), true);
                }
                // The lerp runs on the main camera's OutlinePostProcess; the colour is picked when
                // this runs, so after a pending room load "default" uses the new room.
                Camera.main.GetComponent<OutlinePostProcess>().LerpLightingColor(targetColor, duration);
            }

            if (Instance.RoomWillBeLoaded)
            {
                EventRoutine.Create(Game.GameSession, "PreRoomLoaded", SetLightingColor, false);
            }
            else
            {
                SetLightingColor();
            }
        }));

        /// <summary>
        /// Stores the second argument's raw text as the value of the preference named by the first.
        /// </summary>
        private readonly Command OnSetPlayerPref = Delayable(MinParamaters("setPlayerPref", 2, data =>
        {
            PlayerPrefsManager.Set(data.Arguments[0].Value, new Value(data.Arguments[1].Value));
        }));

        /// <summary>
        /// Not delayable: it clears FinishImmediately and waits for the next page, then loads the
        /// "next" and "transition" music cues and plays the loop on the LoopController of the
        /// YarnGameUI object. When the loop finishes, the command is reported finished and the
        /// dialogue advances.
        /// </summary>
        private readonly Command OnPlayLoop = data =>
        {
            Debug.Log("Playloop");
            // The UI is found by its instantiated object name; without it the command warns and
            // returns while FinishImmediately is still set, so it is finished at once.
            GameObject yarnGameUI = GameObject.Find("YarnGameUI(Clone)");
            if (yarnGameUI == null)
            {
                Debug.LogWarning("Attempted run command 'playLoop' without YarnGameUI.");
                return;
            }

            data.FinishImmediately = false;

            string next = null;
            string transition = null;
            foreach (CommandArgument arg in data.Arguments)
            {
                switch (arg.FuzzyName())
                {
                case "next":
                    next = arg.AsString();
                    break;
                case "transition":
                    transition = arg.AsString();
                    break;
                default:
                    WarnName("playLoop", arg.FuzzyName());
                    break;
                }
            }

            // Reports the command finished, lifts the wait, starts a line for the delay queue and
            // sends TriggerNextPage twice.
            Action onLoopFinished = () =>
            {
                EventSystem.DispatchEvent(Game.GameSession, "CommandFinished", data);
                EventSystem.DispatchEvent(Game.GameSession, "WaitForCommand", new BoolEvent(false));
                EventSystem.DispatchEvent(Game.GameSession, "LineStarted");
                EventSystem.DispatchEvent(Game.GameSession, "TriggerNextPage");
                EventSystem.DispatchEvent(Game.GameSession, "TriggerNextPage");
            };

            EventSystem.DispatchEvent(Game.GameSession, "WaitForCommand", new BoolEvent(true));

            // Filled by the load callbacks; each callback starts the loop only once every
            // requested cue has loaded, so PlayLoop gets both at once.
            MusicCue nextLoaded = null;
            MusicCue transitionLoaded = null;

            EventRoutine.Create(Game.GameSession, "NextPage", () =>
            {
                if (next != null)
                {
                    var nextHandle = AssetManager.Instance.MusicCues.LoadAsset(next, false, o =>
                    {
                        nextLoaded = o.Result;
                        // Example: with both cues requested and the transition loading first, its
                        // callback waits because nextLoaded is still null; this callback then
                        // finds transitionLoaded set and plays with both.
                        if (transition == null || transitionLoaded != null)
                        {
                            yarnGameUI.GetComponent<LoopController>().PlayLoop(nextLoaded, onLoopFinished, transitionLoaded);
                        }
                    });
                    if (!nextHandle.IsValid())
                    {
                        Debug.LogWarning("No music cue of name: " + next);
                        // An unknown cue is skipped, so the loop still plays and finishes.
                        next = null;
                    }
                }

                if (transition != null)
                {
                    var transitionHandle = AssetManager.Instance.MusicCues.LoadAsset(transition, false, o =>
                    {
                        transitionLoaded = o.Result;
                        if (next == null || nextLoaded != null)
                        {
                            yarnGameUI.GetComponent<LoopController>().PlayLoop(nextLoaded, onLoopFinished, transitionLoaded);
                        }
                    });
                    // With a bad transition name the loop no longer waits for it: it plays at once
                    // if next has already loaded, and otherwise the next callback sees transition
                    // null and plays alone.
                    if (!transitionHandle.IsValid())
                    {
                        Debug.LogWarning("No music cue of name: " + transition);
                        transition = null;
                        if (nextLoaded != null)
                        {
                            yarnGameUI.GetComponent<LoopController>().PlayLoop(nextLoaded, onLoopFinished, null);
                        }
                    }
                }

                // When neither cue is requested, or both names were unknown, PlayLoop still runs
                // with null cues so the finish callback fires.
                if (next == null && transition == null)
                {
                    yarnGameUI.GetComponent<LoopController>().PlayLoop(null, onLoopFinished, null);
                }
            }, false);
        };

        /// <summary>
        /// Takes volume and fade time positionally; missing or unparseable values fall back to the
        /// music controller's default volume and 0.5 seconds.
        /// </summary>
        private readonly Command OnSetVolume = Delayable(data =>
        {
            var args = data.Arguments;
            float volume = args.Count < 1 ? MusicController.DefaultVolume : (args[0].AsFloat() ?? MusicController.DefaultVolume);
            float duration = args.Count < 2 ? 0.5f : (args[1].AsFloat() ?? 0.5f);

            // Extra arguments only warn; the first two are still used.
            if (args.Count > 2)
            {
                Debug.LogWarning("Too many paramaters passed to 'setVolume'");
            }

            if (MusicController.Instance != null)
            {
                MusicController.Instance.FadeVolume(volume, duration);
            }
            else
            {
                Debug.LogWarning("Attempted to setVolume when no MusicController instance exists.");
            }
        });

        /// <summary>
        /// Restores the default names of the character whose initials are the first argument.
        /// </summary>
        private readonly Command OnResetName = Delayable(MinParamaters("resetName", 1, data =>
        {
            var args = data.Arguments;
            var character = Settings.GetCharacterSettings(args[0].Value);
            if (character != null)
            {
                character.ResetNamesToDefault();
            }
            else
            {
                Debug.LogWarningFormat("Could not find character with yarn initials '{0}'", args[0]);
            }
        }));

        /// <summary>
        /// Emits confetti with default angle, force and position; "position" names a character node
        /// whose transform position replaces the default, and an unknown node only warns.
        /// </summary>
        private readonly Command OnConfetti = Delayable(data =>
        {
            float angle = -45f;
            float force = 80f;
            Vector3 position = new Vector3(18.42f, -6.11f, 0f);
            foreach (CommandArgument arg in data.Arguments)
            {
                switch (arg.FuzzyName())
                {
                case "position":
                    string nodeName = arg.AsString();
                    if (PoseManager.TryGetCharacterNode(nodeName, out var nodeInfo))
                    {
                        position = nodeInfo.NodePos.position;
                    }
                    else
                    {
                        Debug.LogWarningFormat("Could not find character node of name '{0}'.", nodeName);
                    }
                    break;
                case "angle":
                    angle = arg.AsFloat() ?? angle;
                    break;
                case "force":
                    force = arg.AsFloat() ?? force;
                    break;
                default:
                    WarnName("confetti", arg.FuzzyName());
                    break;
                }
            }

            ConfettiEmitterController.Confetti(angle, force, position);
        });

        /// <summary>
        /// Moves the character named by the first argument to the node named by the second, with
        /// optional pose and flip, waiting for PreRoomLoaded while a room change is pending.
        /// </summary>
        private readonly Command OnMove = Delayable(MinParamaters("move", 2, data =>
        {
            string yarnInitials = data.Arguments[0].Value;
            string targetNode = data.Arguments[1].Value;
            string pose = null;
            bool? flipX = null;
            foreach (CommandArgument arg in data.Arguments.Skip(2))
            {
                switch (arg.FuzzyName())
                {
                case "pose":
                    pose = arg.AsString();
                    break;
                case "flipx":
                    flipX = arg.AsBool() ?? flipX;
                    break;
                default:
                    WarnName("move", arg.FuzzyName());
                    break;
                }
            }

            if (Instance.RoomWillBeLoaded)
            {
                EventRoutine.Create(Game.GameSession, "PreRoomLoaded", () => PoseManager.MoveCharacter(yarnInitials, targetNode, flipX, pose), false);
            }
            else
            {
                PoseManager.MoveCharacter(yarnInitials, targetNode, flipX, pose);
            }
        }));

        /// <summary>
        /// Sets a variable to the result of a Yarn statement: the first raw argument is the
        /// variable name and the third is evaluated by the dialogue manager; the second raw
        /// argument is not read.
        /// </summary>
        private readonly Command OnSetOnClick = Delayable(MinParamaters("setOnClick", 3, data =>
        {
            // UnprocessedArguments is used so the statement text reaches ExecuteStatement as
            // written.
            string variableName = data.UnprocessedArguments[0].Value;
            var value = DialogueManager.Instance.ExecuteStatement(data.UnprocessedArguments[2].Value);
            VariableStorage.SetVariable(variableName, value, true);
            Debug.Log("Set variable '" + variableName + "' to " + value.ToStringDebug());
        }));

        /// <summary>
        /// Shows the portrait face named by the first argument; clearPortrait removes it.
        /// </summary>
        private readonly Command OnSetPortrait = Delayable(MinParamaters("setPortrait", 1, data =>
        {
            PortraitLogic.Instance.SetFace(data.Arguments[0].Value);
        }));

        private readonly Command OnClearPortrait = Delayable(data =>
        {
            PortraitLogic.Instance.ClearFace();
        });

        /// <summary>
        /// Flips the character named by the first argument; flipxOff sets it back.
        /// </summary>
        private readonly Command OnFlipxOn = Delayable(MinParamaters("flipxOn", 1, data =>
        {
            PoseManager.SetCharacterFlipX(data.Arguments[0].Value, true);
        }));

        private readonly Command OnFlipxOff = Delayable(MinParamaters("flipxOff", 1, data =>
        {
            PoseManager.SetCharacterFlipX(data.Arguments[0].Value, false);
        }));

        /// <summary>
        /// Rebuilds the character's persistent poses, for every node when "node" is not given and
        /// for that one node when it is.
        /// </summary>
        private readonly Command OnUpdatePersistentCommand = Delayable(MinParamaters("updatePersistent", 1, data =>
        {
            string yarnInitials = data.Arguments[0].Value;
            string node = null;
            bool instant = false;
            foreach (CommandArgument arg in data.Arguments.Skip(1))
            {
                switch (arg.FuzzyName())
                {
                case "instant":
                    instant = arg.AsBool() ?? instant;
                    break;
                case "node":
                    node = arg.AsString();
                    break;
                default:
                    WarnName("updatePersistent", arg.FuzzyName());
                    break;
                }
            }

            var character = Settings.GetCharacterSettings(yarnInitials);
            if (character)
            {
                if (string.IsNullOrEmpty(node))
                {
                    character.SetupPoses(instant);
                }
                else
                {
                    character.SetupPosesAtNode(node, instant);
                }
            }
        }));

        /// <summary>
        /// Opens the shop named by the first argument.
        /// </summary>
        private readonly Command OnOpenShop = Delayable(MinParamaters("openShop", 1, data =>
        {
            ShopUI.OpenShop(data.Arguments[0].Value);
        }));

        /// <summary>
        /// Both item commands need one argument and go through AddOrRemoveItem after a one-line
        /// wait.
        /// </summary>
        private readonly Command OnAddItem = Delayable(MinParamaters("addItem", 1, data =>
        {
            Instance.AddOrRemoveItem(data, true);
        }));

        private readonly Command OnRemoveItem = Delayable(MinParamaters("removeItem", 1, data =>
        {
            Instance.AddOrRemoveItem(data, false);
        }));

        /// <summary>
        /// Each comma-separated node in the first argument is passed to StartDialogue in order.
        /// </summary>
        private readonly Command OnQueueDialogue = Delayable(MinParamaters("queueDialogue", 1, data =>
        {
            CommandArgument nodes = data.Arguments[0];
            foreach (string node in nodes.Value.Split(','))
            {
                DialogueManager.Instance.StartDialogue(node, true, true);
            }
        }));

        /// <summary>
        /// Acts on each comma-separated initial in the first argument, choosing one action per run:
        /// clearDates clears (ending the date too when endDates is set), else "date" picks that
        /// named date, else a new date is picked, respecting "override".
        /// </summary>
        private readonly Command OnPickDate = Delayable(MinParamaters("pickDate", 1, data =>
        {
            string[] characters = data.Arguments[0].Value.Split(',');
            bool endDates = false;
            bool clearDates = false;
            bool overrideExisting = true;
            string date = null;
            foreach (CommandArgument arg in data.Arguments.Skip(1))
            {
                switch (arg.FuzzyName())
                {
                case "override":
                    overrideExisting = arg.AsBool() ?? overrideExisting;
                    break;
                case "cleardates":
                    clearDates = arg.AsBool() ?? clearDates;
                    break;
                case "enddates":
                    endDates = arg.AsBool() ?? endDates;
                    break;
                case "date":
                    date = arg.AsString();
                    break;
                default:
                    WarnName("pickDate", arg.FuzzyName());
                    break;
                }
            }

            foreach (string yarnInitials in characters)
            {
                if (clearDates)
                {
                    ClearDateOnCharacter(yarnInitials, endDates);
                }
                else if (!string.IsNullOrEmpty(date))
                {
                    var character = Settings.GetCharacterSettings(yarnInitials);
                    if (character)
                    {
                        character.PickDateByName(date);
                    }
                }
                else
                {
                    PickDateOnCharacter(yarnInitials, overrideExisting);
                }
            }
        }));

        /// <summary>
        /// Starts the current date of the given character, after PreRoomLoaded while a room change
        /// is pending.
        /// </summary>
        private readonly Command OnStartDate = Delayable(MinParamaters("startDate", 1, "startDate command is missing yarn initials.", data =>
        {
            string yarnInitials = data.Arguments[0].Value;
            if (Instance.RoomWillBeLoaded)
            {
                EventRoutine.Create(Game.GameSession, "PreRoomLoaded", () => StartDateOnCharacter(yarnInitials), false);
            }
            else
            {
                StartDateOnCharacter(yarnInitials);
            }
        }));

        /// <summary>
        /// Picks a new date for every character in CharacterSettings.AllCharacters, replacing any
        /// current one.
        /// </summary>
        private readonly Command OnPickDates = Delayable(data =>
        {
            foreach (CharacterSettings character in CharacterSettings.AllCharacters)
            {
                character.PickNewDate();
            }
        });

        /// <summary>
        /// The effect commands are delayable, so their visible change happens on the line after the
        /// command.
        /// </summary>
        private readonly Command OnSetBlurOn = Delayable(data => Instance.SetBlur(data, true));
        private readonly Command OnSetBlurOff = Delayable(data => Instance.SetBlur(data, false));
        private readonly Command OnSetDesaturationOn = Delayable(data => Instance.SetDesaturation(true));
        private readonly Command OnSetDesaturationOff = Delayable(data => Instance.SetDesaturation(false));

        /// <summary>
        /// Advances time with a fade of 0.75 seconds by default. A "room" argument naming a room
        /// other than "0" turns the command into a room change with "passingtime" appended, so time
        /// passes while that room loads; the callback raises TimeWillPass when the command is first
        /// queued.
        /// </summary>
        private readonly Command OnPassTimeCommand = DelayableCallback(data =>
        {
            Instance.TimeWillPass = false;
            float duration = 0.75f;
            bool hideUI = false;
            foreach (CommandArgument arg in data.Arguments)
            {
                switch (arg.FuzzyName())
                {
                case "room":
                    string room = arg.AsString();
                    if (room != "0" && !string.IsNullOrEmpty(room))
                    {
                        data.SetText(data.Text + " passingtime");
                        Instance.OnRoomChangeCommand(data);
                        return;
                    }
                    break;
                case "duration":
                    duration = arg.AsFloat() ?? duration;
                    break;
                case "hideui":
                    hideUI = arg.AsBool() ?? hideUI;
                    break;
                default:
                    WarnName("passTime", arg.FuzzyName());
                    break;
                }
            }

            // A null room tells the time system to pass time without loading a room.
            WorldManager.Instance.ProgressTime(null, duration);
        }, info => Instance.TimeWillPass = true);

        /// <summary>
        /// Not delayable, so variables are removed at once. Example: "remove $a,$b" splits on
        /// commas and removes "$a" and "$b"; a double quote at either end of a piece is stripped
        /// first.
        /// </summary>
        private readonly Command OnRemoveVariableCommand = MinParamaters("remove", 1, "No variables to remove", data =>
        {
            CommandArgument variables = data.Arguments[0];
            foreach (string variable in variables.Value.Split(','))
            {
                VariableStorage.RemoveVariable(variable.Trim('"'));
            }
        });

        private readonly Command OnSetTimeCommand = Delayable(MinParamaters("setTime", 1, "onSetTimeCommand missing time.", data =>
        {
            // The argument must name a WorldTime member, case ignored; Enum.Parse throws for any
            // other text. The parse happens when setTime runs, which can be after PreRoomLoaded.
            Action setTime = () =>
                WorldManager.Instance.CurrentTime = (WorldManager.WorldTime) Enum.Parse(typeof(WorldManager.WorldTime), data.Arguments[0].Value, true);

            if (Instance.RoomWillBeLoaded)
            {
                EventRoutine.Create(Game.GameSession, "PreRoomLoaded", setTime, false);
            }
            else
            {
                setTime();
            }
        }));

        /// <summary>
        /// Edits a character's persistent pose at a node: initials first, node second, then named
        /// options that are passed to EditPersistentPose.
        /// </summary>
        private readonly Command OnEditPersistentCommand = Delayable(MinParamaters("editPersistent", 2, "editPersistent command is missing yarn initials or node name.", data =>
        {
            string yarnInitials = data.Arguments[0].Value;
            string node = data.Arguments[1].Value;
            // The second argument may be written either as a bare node name or as "node=Left";
            // both give "Left".
            if (node.StartsWith("node="))
            {
                node = node.Remove(0, "node=".Length);
            }

            bool setPose = true;
            bool instant = false;
            bool addIfNotFound = false;
            var character = Settings.GetCharacterSettings(yarnInitials);
            // allowMultiple defaults to the character's setting, and a missing character makes it
            // false.
            bool allowMultiple = character && character.AllowMultiplePoses;
            var itemDialogues = new List<StartDialogueOnInventoryObjectUse.ObjectEventPair>();
            string pose = null;
            string dialogue = null;
            string conditions = null;
            string id = null;
            NodeTransformation transformation = null;

            foreach (CommandArgument arg in data.Arguments.Skip(1))
            {
                switch (arg.FuzzyName())
                {
                case "node":
                    node = arg.AsString();
                    break;
                case "pose":
                    pose = arg.AsString();
                    break;
                case "dialogue":
                    dialogue = arg.AsString();
                    break;
                case "addifnotfound":
                    addIfNotFound = arg.AsBool() ?? addIfNotFound;
                    break;
                case "allowmultiple":
                    allowMultiple = arg.AsBool() ?? allowMultiple;
                    break;
                case "conditions":
                    conditions = arg.AsString();
                    break;
                case "setpose":
                    setPose = arg.AsBool() ?? setPose;
                    break;
                case "instant":
                    instant = arg.AsBool() ?? instant;
                    break;
                case "id":
                    id = arg.AsString();
                    break;
                case "item":
                    // "item=Key|NodeA" ties the object to that node; a bare "item=Key" uses the
                    // dialogue parsed so far, so "dialogue" must come before it to be used.
                    string[] itemParts = arg.AsString().Split('|');
                    itemDialogues.Add(new StartDialogueOnInventoryObjectUse.ObjectEventPair
                    {
                        ObjectName = itemParts[0],
                        NodeName = itemParts.Length == 1 ? dialogue : itemParts[1],
                    });
                    break;
                default:
                    if (NodeTransformation.IsTransformationArgName(arg.FuzzyName()))
                    {
                        transformation ??= new NodeTransformation();
                        transformation.ParseTransformationArg(arg.FuzzyName(), arg.AsString());
                    }
                    else
                    {
                        WarnName("editPersistent", arg.FuzzyName());
                    }
                    break;
                }
            }

            // The settings are looked up again after parsing and the edit is skipped when the
            // initials match no character.
            character = Settings.GetCharacterSettings(yarnInitials);
            if (character)
            {
                character.EditPersistentPose(node, pose, dialogue, addIfNotFound, transformation, conditions, setPose, instant, allowMultiple, id, itemDialogues);
            }
        }));

        /// <summary>
        /// Clears the character's active node with options. Nothing happens when the character is
        /// not placed; while a room change is pending the clear is made instant and waits for
        /// PreRoomLoaded.
        /// </summary>
        private readonly Command OnClearCharacterCommand = Delayable(MinParamaters("clearCharacter", 1, "clearCharacter command is missing yarn initials.", data =>
        {
            string yarnInitials = data.Arguments[0].Value;
            bool instant = false;
            bool clearVariables = true;
            bool clearStoredInfo = true;
            bool resetTransform = true;
            var direction = PoseManager.FadeDirection.None;
            foreach (CommandArgument arg in data.Arguments.Skip(1))
            {
                switch (arg.FuzzyName())
                {
                case "instant":
                    instant = arg.AsBool() ?? instant;
                    break;
                case "clearvariables":
                    clearVariables = arg.AsBool() ?? clearVariables;
                    break;
                case "clearstoredinfo":
                    clearStoredInfo = arg.AsBool() ?? clearStoredInfo;
                    break;
                case "reset":
                    resetTransform = arg.AsBool() ?? resetTransform;
                    break;
                case "direction":
                    if (Enum.TryParse<PoseManager.FadeDirection>(arg.AsString(), true, out var parsedDirection))
                    {
                        direction = parsedDirection;
                    }
                    break;
                default:
                    WarnName("clearCharacter", arg.FuzzyName());
                    break;
                }
            }

            var settings = Settings.GetCharacterSettings(yarnInitials);
            if (settings && settings.ActiveNode != null)
            {
                void ClearCharacter()
                {
                    // Checked again because the character may have left its node before the
                    // deferred clear runs.
                    if (settings.ActiveNode == null)
                    {
                        return;
                    }
                    settings.ActiveNode.ClearNode(instant, clearVariables, clearStoredInfo, resetTransform, direction);
                    PoseManager.SetCharacterFlipX(yarnInitials, false);
                }

                if (Instance.RoomWillBeLoaded)
                {
                    // Set before the routine is created; the local function reads the variable
                    // when it runs, so the deferred clear is instant.
                    instant = true;
                    EventRoutine.Create(Game.GameSession, "PreRoomLoaded", ClearCharacter, false);
                }
                else
                {
                    ClearCharacter();
                }
            }
        }));

        /// <summary>
        /// Removes persistent poses for a character by node, by id, or all of them. Example:
        /// "clearPersistent AB Left,Right" removes the poses at those two nodes, while
        /// "clearPersistent AB" with no nodes or ids clears every persistent pose.
        /// </summary>
        private readonly Command OnClearPersistentCommand = Delayable(MinParamaters("clearPersistent", 1, "clearPersistent command is missing yarn initials.", data =>
        {
            string yarnInitials = data.Arguments[0].Value;
            bool all = false;
            bool clearCurrent = false;
            bool instant = false;
            string[] ids = new string[0];
            string[] nodes = new string[0];
            foreach (CommandArgument arg in data.Arguments.Skip(1))
            {
                switch (arg.FuzzyName())
                {
                case "all":
                    all = arg.AsBool() ?? all;
                    break;
                case "instant":
                    instant = arg.AsBool() ?? instant;
                    break;
                // "node=all" selects everything; any other value is taken as a comma list and all
                // is turned off.
                case "nodes":
                case "node":
                    all = arg.AsString() == "all";
                    if (!all)
                    {
                        nodes = arg.AsString().Split(',');
                    }
                    break;
                case "clearcurrent":
                    clearCurrent = arg.AsBool() ?? clearCurrent;
                    break;
                case "ids":
                case "id":
                    ids = arg.AsString().Split(',');
                    break;
                // Unrecognised arguments are read as node lists rather than warned about, which is
                // how bare node names work.
                default:
                    nodes = arg.Value.Split(',');
                    break;
                }
            }

            all = all || (nodes.Length == 0 && ids.Length == 0);

            var character = Settings.GetCharacterSettings(yarnInitials);
            if (character)
            {
                if (all)
                {
                    character.ClearPersistentPoses();
                }
                else
                {
                    character.RemovePersistentPoses(nodes, clearCurrent);
                    character.RemovePersistentPosesById(ids, clearCurrent);
                }
            }
        }));

        /// <summary>
        /// Fires the named trigger now, which may also remove it if it removes on trigger; an
        /// unknown name only warns.
        /// </summary>
        private readonly Command OnTriggerCommand = Delayable(MinParamaters("trigger", 1, data =>
        {
            if (TriggerMap.TryGetValue(data.Arguments[0].Value, out var trigger))
            {
                trigger.Trigger();
            }
            else
            {
                Debug.LogWarning("No trigger of name: " + data.Arguments[0].Value);
            }
        }));

        /// <summary>
        /// Creates a trigger from name and data, with type (YarnNode by default), removeOnTrigger
        /// (true by default) and comma lists of event names that fire or remove it, and registers
        /// it in place of any trigger with the same name.
        /// </summary>
        private readonly Command OnYarnTriggerCommand = Delayable(MinParamaters("yarnTrigger", 2, data =>
        {
            var args = data.Arguments;
            string triggerName = args[0].Value;
            string triggerData = args[1].Value;
            var type = YarnTrigger.TriggerType.YarnNode;
            bool removeOnTrigger = true;
            string[] triggerEventNames = null;
            string[] removeEventNames = null;
            foreach (CommandArgument arg in args.Skip(2))
            {
                switch (arg.FuzzyName())
                {
                case "triggerevents":
                    triggerEventNames = arg.AsString().Split(',');
                    break;
                case "removeevents":
                    removeEventNames = arg.AsString().Split(',');
                    break;
                case "type":
                    // The type must name a TriggerType member, case ignored; Enum.Parse throws for
                    // any other text.
                    type = (YarnTrigger.TriggerType) Enum.Parse(typeof(YarnTrigger.TriggerType), arg.AsString(), true);
                    break;
                case "removeontrigger":
                    removeOnTrigger = arg.AsBool() ?? removeOnTrigger;
                    break;
                default:
                    WarnName("yarnTrigger", arg.FuzzyName());
                    break;
                }
            }

            var trigger = new YarnTrigger(triggerName, triggerData, type, removeOnTrigger, triggerEventNames, removeEventNames);
            Instance.AddYarnTrigger(trigger);
        }));

        /// <summary>
        /// Removes and disconnects the named trigger after one line; unknown names do nothing.
        /// </summary>
        private readonly Command OnRemoveYarnTriggerCommand = Delayable(MinParamaters("removeYarnTrigger", 1, data =>
        {
            RemoveYarnTrigger(data.Arguments[0].Value);
        }));

        /// <summary>
        /// Disconnects and drops every trigger after one line.
        /// </summary>
        private readonly Command OnClearYarnTriggersCommand = Delayable(data =>
        {
            Instance.ClearYarnTriggers();
        });

        /// <summary>
        /// Plays a sound cue with delay, endOnNextLine, dontDestroyOnLoad and repeat options once
        /// the asset loads; the command itself does not wait for the sound.
        /// </summary>
        private readonly Command OnPlaySoundCommand = Delayable(MinParamaters("playSound", 1, data =>
        {
            string cueName = data.Arguments[0].Value;
            float delay = 0f;
            bool endOnNextLine = false;
            bool dontDestroyOnLoad = false;
            int repeat = 1;
            foreach (CommandArgument arg in data.Arguments.Skip(1))
            {
                switch (arg.FuzzyName())
                {
                case "delay":
                    delay = arg.AsFloat() ?? delay;
                    break;
                case "endonnextline":
                    endOnNextLine = arg.AsBool() ?? endOnNextLine;
                    break;
                case "dontdestroyonload":
                    dontDestroyOnLoad = arg.AsBool() ?? dontDestroyOnLoad;
                    break;
                case "repeat":
                    repeat = arg.AsInt() ?? repeat;
                    break;
                default:
                    WarnName("playSound", arg.FuzzyName());
                    break;
                }
            }

            var handle = AssetManager.Instance.SoundCues.LoadAsset(cueName, false, o =>
            {
                void Play()
                {
                    o.Result.Play(delay, endOnNextLine, dontDestroyOnLoad, repeat, null);
                }

                // The pending-room check happens in the load callback, so a load that completes
                // during a room change still waits for PreRoomLoaded.
                if (Instance.RoomWillBeLoaded)
                {
                    EventRoutine.Create(Game.GameSession, "PreRoomLoaded", Play, false);
                }
                else
                {
                    Play();
                }
            });
            if (!handle.IsValid())
            {
                Debug.LogWarning("No sound cue of name: " + cueName);
            }
        }));

        /// <summary>
        /// Plays a voice cue for a character: initials first, cue second. Warnings name "playSound"
        /// because that is the name passed to the wrappers.
        /// </summary>
        private readonly Command OnPlayVoiceCommand = Delayable(MinParamaters("playSound", 2, data =>
        {
            // During a room load the command is sent through the wrapper again on RoomLoaded with
            // the same data.
            if (RoomManager.IsRoomBeingLoaded)
            {
                EventRoutine.Create(Game.GameSession, "RoomLoaded", () => Instance.OnPlayVoiceCommand(data), false);
                return;
            }

            string yarnInitials = data.Arguments[0].Value;
            string cueName = data.Arguments[1].Value;
            var settings = Settings.GetCharacterSettings(yarnInitials);
            // Characters without a voice, or with their voice muted, play nothing and the
            // "Speaking" flag is not set.
            if (!settings || !settings.HasVoice || settings.MuteVoice)
            {
                return;
            }

            // The flag stays set while the sound plays and is removed by onSoundEnd.
            settings.LocalVariables.SetValue("Speaking", new Value(true), false);

            float delay = 0f;
            bool endOnNextLine = true;
            bool dontDestroyOnLoad = false;
            int repeat = 1;
            foreach (CommandArgument arg in data.Arguments.Skip(2))
            {
                switch (arg.FuzzyName())
                {
                case "delay":
                    delay = arg.AsFloat() ?? delay;
                    break;
                case "endonnextline":
                    endOnNextLine = arg.AsBool() ?? endOnNextLine;
                    break;
                case "dontdestroyonload":
                    dontDestroyOnLoad = arg.AsBool() ?? dontDestroyOnLoad;
                    break;
                case "repeat":
                    repeat = arg.AsInt() ?? repeat;
                    break;
                default:
                    WarnName("playSound", arg.FuzzyName());
                    break;
                }
            }

            Action onSoundEnd = () => settings.LocalVariables.RemoveValue("Speaking", true);
            var handle = AssetManager.Instance.SoundCues.LoadAsset(cueName, false, o =>
            {
                o.Result.Play(delay, endOnNextLine, dontDestroyOnLoad, repeat, onSoundEnd);
            });
            if (!handle.IsValid())
            {
                Debug.LogWarning("No sound cue of name: " + cueName);
            }
        }));

        /// <summary>
        /// Sets the fade-in and fade-out directions of a node, found through character initials
        /// first and a node name second. With "reset", the current directions are restored when the
        /// dialogue closes.
        /// </summary>
        private readonly Command OnSetNodeFade = Delayable(MinParamaters("setNodeFade", 1, data =>
        {
            Debug.Log("Setting node fade");
            string nodeName = data.Arguments[0].Value;
            PoseManager.NodeInfo nodeInfo;
            var character = Settings.GetCharacterSettings(nodeName);
            if (character)
            {
                nodeInfo = character.ActiveNode;
            }
            else if (!PoseManager.TryGetCharacterNode(nodeName, out nodeInfo) || nodeInfo == null)
            {
                Debug.LogWarning("Could not find node with name: " + nodeName);
                return;
            }

            bool reset = false;
            var fadeIn = nodeInfo.FadeInDirection;
            var fadeOut = nodeInfo.FadeOutDirection;
            var directionType = typeof(PoseManager.FadeDirection);
            foreach (CommandArgument arg in data.Arguments.Skip(1))
            {
                switch (arg.FuzzyName())
                {
                case "in":
                    fadeIn = (PoseManager.FadeDirection) Enum.Parse(directionType, arg.AsString(), true);
                    break;
                case "out":
                    fadeOut = (PoseManager.FadeDirection) Enum.Parse(directionType, arg.AsString(), true);
                    break;
                case "reset":
                    reset = arg.AsBool() ?? reset;
                    break;
                }
            }

            Debug.Log("resetFadeDirOnEnd: " + reset);
            // Example: node "Left" fading None/None given "in=Right reset=true" registers trigger
            // "Reset_Left" that runs "setNodeFade Left in=None out=None" on DialogueClosed and
            // removes itself after firing.
            if (reset)
            {
                Debug.Log("Reset for node: Reset_" + nodeInfo.NodeName);
                var previousIn = nodeInfo.FadeInDirection;
                var previousOut = nodeInfo.FadeOutDirection;
                string resetCommand = string.Format("setNodeFade {0} in={1} out={2}", nodeInfo.NodeName, previousIn.ToString(), previousOut.ToString());
                Debug.Log("Reset Command: " + resetCommand);
                // The trigger is built from the previous directions before they are overwritten
                // below, and a second reset on the same node replaces it.
                Instance.AddYarnTrigger(new YarnTrigger("Reset_" + nodeInfo.NodeName, resetCommand, YarnTrigger.TriggerType.Command, true,
                    new string[] { "DialogueClosed" }, null));
            }

            nodeInfo.FadeInDirection = fadeIn;
            nodeInfo.FadeOutDirection = fadeOut;
        }));

        /// <summary>
        /// Applies position, rotation or scale arguments to a node's transform and updates its pose
        /// settings with lerp, speed and an optional line to run when finished; "reset" is parsed
        /// but not passed on.
        /// </summary>
        private readonly Command OnTransformNode = Delayable(MinParamaters("transformNode", 1, data =>
        {
            string nodeName = data.Arguments[0].Value;
            if (!PoseManager.TryGetCharacterNode(nodeName, out var nodeInfo))
            {
                Debug.LogWarning("Could not find node with name: " + nodeName);
                return;
            }

            Transform nodeTransform = nodeInfo.NodePos;
            bool lerp = false;
            bool reset = true;
            float speed = 1f;
            string onFinished = null;
            // The character's world position is saved before the node moves and put back after, so
            // the character stays where it is.
            Vector3 characterPosition = nodeInfo.IsOccupied ? nodeInfo.CharacterInstance.transform.position : Vector3.zero;
            NodeTransformation transformation = null;
            foreach (CommandArgument arg in data.Arguments.Skip(1))
            {
                switch (arg.FuzzyName())
                {
                case "lerp":
                    lerp = arg.AsBool() ?? lerp;
                    break;
                case "speed":
                    speed = arg.AsFloat() ?? speed;
                    break;
                case "reset":
                    reset = arg.AsBool() ?? reset;
                    break;
                case "onfinished":
                    onFinished = arg.AsString() ?? onFinished;
                    break;
                default:
                    if (NodeTransformation.IsTransformationArgName(arg.FuzzyName()))
                    {
                        transformation ??= new NodeTransformation();
                        transformation.ParseTransformationArg(arg.FuzzyName(), arg.AsString());
                    }
                    else
                    {
                        WarnName("transformNode", arg.FuzzyName());
                    }
                    break;
                }
            }

            if (transformation != null)
            {
                transformation.ApplyTransformation(nodeTransform.transform, nodeInfo.Node.InitialTransformData);
            }

            if (nodeInfo.IsOccupied)
            {
                nodeInfo.CharacterInstance.transform.position = characterPosition;
            }

            // The finished line is run with its surrounding quotes trimmed; no callback is passed
            // when onFinished is empty.
            Action onFinishedAction = () => DialogueManager.Instance.ExecuteLine(onFinished.Trim('"'));
            nodeInfo.UpdatePoseSettings(lerp, speed, string.IsNullOrEmpty(onFinished) ? null : onFinishedAction);
        }));

        /// <summary>
        /// The click variant is delayable, so the event is sent a line later; plain dispatchEvent
        /// is not.
        /// </summary>
        private readonly Command OnDispatchEventOnClick = Delayable(data =>
        {
            Instance.OnDispatchEvent(data);
        });

        /// <summary>
        /// Sends the event named by the first argument at once. With exactly two arguments, the
        /// second being "waitRoomLoad", it waits for PreRoomLoaded while a room change is pending.
        /// </summary>
        private readonly Command OnDispatchEvent = MinParamaters("dispatchEvent", 1, "No event specified to be dispatched.", data =>
        {
            var args = data.Arguments;
            if (args.Count == 2 && args[1].Value == "waitRoomLoad")
            {
                Debug.Log("Waiting for room to load");
                if (Instance.RoomWillBeLoaded)
                {
                    EventRoutine.Create(Game.GameSession, "PreRoomLoaded", () =>
                    {
                        EventSystem.DispatchEvent(Game.GameSession, args[0].Value);
                    }, false);
                    return;
                }
            }

            EventSystem.DispatchEvent(Game.GameSession, args[0].Value);
        });

        /// <summary>
        /// Shakes the screen for 0.66 seconds at intensity 0.8 in both directions by default; the
        /// event is sent after PreRoomLoaded while a room change is pending.
        /// </summary>
        private readonly Command OnScreenShakeCommand = Delayable(data =>
        {
            float duration = 0.66f;
            float intensity = 0.8f;
            string direction = "both";
            foreach (CommandArgument arg in data.Arguments)
            {
                switch (arg.FuzzyName())
                {
                case "intensity":
                    intensity = arg.AsFloat() ?? intensity;
                    break;
                case "duration":
                    // "duration=infinite" makes the shake run without end; other text that does
                    // not parse keeps the default.
                    duration = arg.AsString() == "infinite" ? float.PositiveInfinity : (arg.AsFloat() ?? duration);
                    break;
                case "horizontal":
                    // When both horizontal and vertical are true, the later argument wins.
                    direction = (arg.AsBool() ?? false) ? "horizontal" : direction;
                    break;
                case "vertical":
                    direction = (arg.AsBool() ?? false) ? "vertical" : direction;
                    break;
                default:
                    WarnName("screenShake", arg.FuzzyName());
                    break;
                }
            }

            var shakeEventData = new ShakeOnEvent.ShakeEvent(duration, intensity, direction);
            if (Instance.RoomWillBeLoaded)
            {
                EventRoutine.Create(Game.GameSession, "PreRoomLoaded", (EventRoutine routine) =>
                {
                    EventSystem.DispatchEvent(Game.GameSession, "ScreenShake", shakeEventData);
                }, false);
            }
            else
            {
                EventSystem.DispatchEvent(Game.GameSession, "ScreenShake", shakeEventData);
            }
        });

        /// <summary>
        /// Sends TriggerFlash a line after the command.
        /// </summary>
        private readonly Command OnFlash = Delayable(data =>
        {
            Debug.Log("Dispatching TriggerFlash.");
            EventSystem.DispatchEvent(Game.GameSession, "TriggerFlash");
        });

        /// <summary>
        /// Makes a character the current speaker, with optional pose, name colour and rename. A
        /// pose change is applied on this run, but the speaker, colour and name wait for
        /// PreRoomLoaded while a room change is pending.
        /// </summary>
        private readonly Command OnSpeakingCommand = Delayable(data =>
        {
            string yarnInitials = data.Arguments[0].Value;
            var args = data.Arguments;
            string rename = null;
            Color? color = null;
            string pose = null;
            bool instant = GameGlobals.Instance.DefaultInstantPoseChange;
            bool skipIfSame = false;

            for (int i = 1; i < args.Count; i++)
            {
                CommandArgument arg = args[i];
                string argName = arg.FuzzyName();
                string argValue = arg.Value;
                if (argName == "instant")
                {
                    // bool.TryParse sets its out value to false when parsing fails, so
                    // "instant=yes" turns instant off rather than keeping the default.
                    bool.TryParse(argValue.ToLower(), out instant);
                }
                else if (argName == "pose")
                {
                    pose = argValue;
                }
                else if (argName == "skipifsame")
                {
                    bool.TryParse(argValue.ToLower(), out skipIfSame);
                }
                else if (argName == "rename")
                {
                    rename = argValue;
                }
                else if (argName == "color")
                {
                    color = ParamaterParser.AsColor(argValue) ?? color;
                }
            }

            if (!string.IsNullOrEmpty(pose))
            {
                PoseManager.SetCharacterPose(yarnInitials, pose, instant, skipIfSame);
            }

            void SetSpeaking()
            {
                var character = Settings.GetCharacterSettings(yarnInitials);
                if (color.HasValue)
                {
                    character.NameColor = color.Value;
                }
                if (rename != null)
                {
                    character.Rename(rename);
                }
                Instance.SetSpeakingCharacter(character);
            }

            if (Instance.RoomWillBeLoaded)
            {
                EventRoutine.Create(Game.GameSession, "PreRoomLoaded", SetSpeaking, false);
            }
            else
            {
                SetSpeaking();
            }
        });

        /// <summary>
        /// Copies the named character's voice onto the "???" character so the mystery speaker
        /// sounds like them.
        /// </summary>
        private readonly Command OnSetMysteryCharacterCommand = Delayable(MinParamaters("setMysteryCharacter", 1, "setMysteryCharacter command is missing character initials.", data =>
        {
            var mysteryCharacter = Settings.GetCharacterSettings("???");
            var character = Settings.GetCharacterSettings(data.Arguments[0].Value);
            if (character)
            {
                mysteryCharacter.Voice = character.Voice;
            }
        }));

        /// <summary>
        /// place runs the placeImmediately handler one line later; placeImmediately itself is not
        /// delayable.
        /// </summary>
        private readonly Command OnPlaceCharacterCommand = Delayable(data =>
        {
            Instance.OnPlaceImmediatelyCommand(data);
        });

        /// <summary>
        /// Reads every place option into locals with defaults, node "Center" among them, and passes
        /// them to PlaceImmediately.
        /// </summary>
        private readonly Command OnPlaceImmediatelyCommand = MinParamaters("placeImmediately", 1, "place command is missing character initials.", data =>
        {
            var args = data.Arguments;
            string yarnInitials = args[0].Value;
            string node = "Center";
            string pose = null;
            string id = null;
            bool swap = false;
            bool instant = false;
            bool? flipX = null;
            bool? allowMultiple = null;
            bool hidden = false;
            bool persistent = false;
            bool skipIfSame = false;
            bool skipIfNotFound = false;
            bool replace = true;
            string dialogue = null;
            var itemDialogues = new List<StartDialogueOnInventoryObjectUse.ObjectEventPair>();
            string conditions = null;
            Color? color = null;
            float? alpha = null;
            NodeTransformation transformation = null;

            foreach (CommandArgument arg in args.Skip(1))
            {
                switch (arg.FuzzyName())
                {
                case "instant":
                    instant = arg.AsBool() ?? instant;
                    break;
                case "flipx":
                    flipX = arg.AsBool() ?? flipX;
                    break;
                case "node":
                    node = arg.AsString();
                    break;
                case "pose":
                    pose = arg.AsString();
                    break;
                case "swap":
                    swap = arg.AsBool() ?? swap;
                    break;
                case "color":
                    color = arg.AsColor() ?? color;
                    break;
                case "alpha":
                    alpha = arg.AsFloat() ?? alpha;
                    break;
                case "dialogue":
                    dialogue = arg.AsString();
                    break;
                case "hidden":
                    hidden = arg.AsBool() ?? hidden;
                    break;
                case "persistent":
                    persistent = arg.AsBool() ?? persistent;
                    break;
                case "allowmultiple":
                    allowMultiple = arg.AsBool() ?? allowMultiple;
                    break;
                case "conditions":
                    conditions = arg.AsString();
                    break;
                case "skipifsame":
                    skipIfSame = arg.AsBool() ?? skipIfSame;
                    break;
                case "skipifnotfound":
                    skipIfNotFound = arg.AsBool() ?? skipIfNotFound;
                    break;
                case "replace":
                    replace = arg.AsBool() ?? replace;
                    break;
                case "id":
                    id = arg.AsString();
                    break;
                case "item":
                    string[] itemParts = arg.AsString().Split('|');
                    itemDialogues.Add(new StartDialogueOnInventoryObjectUse.ObjectEventPair
                    {
                        ObjectName = itemParts[0],
                        NodeName = itemParts.Length == 1 ? dialogue : itemParts[1],
                    });
                    break;
                default:
                    if (NodeTransformation.IsTransformationArgName(arg.FuzzyName()))
                    {
                        transformation ??= new NodeTransformation();
                        transformation.ParseTransformationArg(arg.FuzzyName(), arg.AsString());
                    }
                    else
                    {
                        WarnName("placeImmediately", arg.FuzzyName());
                    }
                    break;
                }
            }

            Instance.PlaceImmediately(yarnInitials, node, pose, id, swap, instant, flipX, allowMultiple, hidden, persistent,
                skipIfSame, skipIfNotFound, replace, dialogue, itemDialogues, conditions, color, alpha, transformation);
        });

        /// <summary>
        /// Changes a character's pose, or a node's when "poseNode" is set; skipIfNotFound returns
        /// when the pose is not among the character's pose asset labels.
        /// </summary>
        private readonly Command OnPoseCommand = Delayable(MinParamaters("pose", 2, "pose command is missing character initials/node name and pose.", data =>
        {
            string yarnInitials = data.Arguments[0].Value;
            string pose = data.Arguments[1].Value;
            bool placeNode = false;
            bool instant = GameGlobals.Instance.DefaultInstantPoseChange;
            bool skipIfNotFound = false;
            bool skipIfSame = false;
            bool? flipX = null;
            foreach (CommandArgument arg in data.Arguments.Skip(2))
            {
                switch (arg.FuzzyName())
                {
                case "instant":
                    instant = arg.AsBool() ?? instant;
                    break;
                case "flipx":
                    flipX = arg.AsBool() ?? flipX;
                    break;
                case "skipifsame":
                    skipIfSame = arg.AsBool() ?? skipIfSame;
                    break;
                case "skipifnotfound":
                    skipIfNotFound = arg.AsBool() ?? skipIfNotFound;
                    break;
                case "posenode":
                    placeNode = arg.AsBool() ?? placeNode;
                    break;
                default:
                    WarnName("pose", arg.FuzzyName());
                    break;
                }
            }

            if (skipIfNotFound && !Settings.GetCharacterSettings(yarnInitials).PoseDatabase.AssetLabels.Contains(pose))
            {
                return;
            }

            void SetPose()
            {
                // With placeNode, the first argument is passed to SetNodePose as a node name
                // instead of initials.
                if (!placeNode)
                {
                    PoseManager.SetCharacterPose(yarnInitials, pose, instant, skipIfSame);
                }
                else
                {
                    PoseManager.SetNodePose(yarnInitials, pose, instant, skipIfSame);
                }

                if (flipX.HasValue)
                {
                    PoseManager.SetCharacterFlipX(yarnInitials, flipX.Value);
                }
            }

            if (Instance.RoomWillBeLoaded)
            {
                EventRoutine.Create(Game.GameSession, "PreRoomLoaded", SetPose, false);
            }
            else
            {
                SetPose();
            }
        }));

        /// <summary>
        /// Not delayable, so the pause starts on the current line; dialogue is held with
        /// WaitForCommand while a delay is queued on the dialogue manager's action sequence.
        /// </summary>
        private readonly Command OnDelayCommand = MinParamaters("delay", 1, data =>
        {
            // A missing or non-positive delay returns and is finished like any command.
            float delay = data.Arguments[0].AsFloat() ?? 0f;
            if (delay <= 0f)
            {
                return;
            }
            data.FinishImmediately = false;

            bool hideText = false;
            foreach (CommandArgument arg in data.Arguments.Skip(1))
            {
                if (arg.FuzzyName() == "hidetext")
                {
                    hideText = arg.AsBool() ?? hideText;
                }
                else
                {
                    WarnName("delay", arg.FuzzyName());
                }
            }

            EventSystem.DispatchEvent(Game.GameSession, "WaitForCommand", new BoolEvent(true));

            // Example: "delay 1.5 hideText=true" hides the UI, waits 1.5 seconds on the sequence,
            // then shows the UI again, lifts the wait, starts a line for the delay queue and
            // finishes the command.
            var sequence = ActionSystem.Action.Sequence(DialogueManager.Instance.GetActions(), false);
            ActionSystem.Action.Delay(sequence, delay);

            if (hideText)
            {
                EventSystem.DispatchEvent(Game.GameSession, "SetUIVisualsOff");
            }

            ActionSystem.Action.Call(sequence, () =>
            {
                if (hideText)
                {
                    EventSystem.DispatchEvent(Game.GameSession, "SetUIVisualsOn");
                }

                EventSystem.DispatchEvent(Game.GameSession, "WaitForCommand", new BoolEvent(false));
                EventSystem.DispatchEvent(Game.GameSession, "LineStarted");
                data.Finish();
            });
        });

        /// <summary>
        /// Clears character nodes named in a comma list, "Center" when no argument is given, or all
        /// of them; the clear waits for PreRoomLoaded while a room change is pending.
        /// </summary>
        private readonly Command OnClearNodeCommand = Delayable(data =>
        {
            var args = data.Arguments;
            string[] nodes = args.Count < 1 ? new string[] { "Center" } : args[0].Value.Split(',');

            bool instant = false;
            bool typeSet = false;
            bool clearVariables = true;
            bool clearStoredInfo = true;
            bool resetTransform = true;
            var type = CharacterNode.NodeType.DialogueNode;
            var direction = PoseManager.FadeDirection.None;

            foreach (CommandArgument arg in data.Arguments.Skip(1))
            {
                switch (arg.FuzzyName())
                {
                case "instant":
                    instant = arg.AsBool() ?? instant;
                    break;
                case "clearvariables":
                    clearVariables = arg.AsBool() ?? clearVariables;
                    break;
                case "clearstoredinfo":
                    clearStoredInfo = arg.AsBool() ?? clearStoredInfo;
                    break;
                case "reset":
                    resetTransform = arg.AsBool() ?? resetTransform;
                    break;
                case "type":
                    typeSet = true;
                    // Unlike the direction option, the node type is matched with case, and
                    // Enum.Parse throws for a name that is not a NodeType member.
                    type = (CharacterNode.NodeType) Enum.Parse(typeof(CharacterNode.NodeType), arg.AsString());
                    break;
                case "direction":
                    if (Enum.TryParse<PoseManager.FadeDirection>(arg.AsString(), true, out var parsedDirection))
                    {
                        direction = parsedDirection;
                    }
                    break;
                default:
                    WarnName("clearCharacter", arg.FuzzyName());
                    break;
                }
            }

            Action clear = null;
            if (nodes[0].ToLower() == "all")
            {
                if (typeSet)
                {
                    clear = () => PoseManager.ClearAllNodesOfType(type, instant, clearVariables, clearStoredInfo, resetTransform, direction);
                }
                else
                {
                    // Without a type, clearing all nodes passes only instant and clearVariables;
                    // the stored info, reset and direction options are not used.
                    clear = () => PoseManager.ClearAllNodes(instant, clearVariables);
                }
            }
            else
            {
                // Each node adds its own call to the delegate, and each lambda captures its own
                // loop variable, so "Left,Right" clears both nodes when the delegate runs.
                foreach (string node in nodes)
                {
                    clear += () => PoseManager.ClearNode(node, instant, clearVariables, clearStoredInfo, resetTransform, direction);
                }
            }

            if (Instance.RoomWillBeLoaded)
            {
                EventRoutine.Create(Game.GameSession, "PreRoomLoaded", clear, false);
            }
            else
            {
                clear();
            }
        });

        /// <summary>
        /// Fades the character's alpha to the second argument over 0.5 seconds by default, or 0
        /// with instant; an alpha that does not parse becomes 1.
        /// </summary>
        private readonly Command OnSetAlphaCommand = Delayable(MinParamaters("setAlpha", 2, "setAlpha command is missing character initials and alpha value.", data =>
        {
            string yarnInitials = data.Arguments[0].Value;
            float alpha = data.Arguments[1].AsFloat() ?? 1f;
            float duration = 0.5f;
            foreach (CommandArgument arg in data.Arguments.Skip(2))
            {
                switch (arg.FuzzyName())
                {
                case "duration":
                    duration = arg.AsFloat() ?? duration;
                    break;
                case "instant":
                    duration = (arg.AsBool() ?? false) ? 0f : duration;
                    break;
                default:
                    WarnName("setAlpha", arg.FuzzyName());
                    break;
                }
            }

            PoseManager.SetCharacterAlpha(yarnInitials, alpha, duration);
        }));

        /// <summary>
        /// Fades the character's colour to the HTML colour in the second argument over 0.5 seconds
        /// by default, or 0 with instant.
        /// </summary>
        private readonly Command OnSetColorCommand = Delayable(MinParamaters("setColor", 2, "setColor command is missing character initials and color value.", data =>
        {
            string yarnInitials = data.Arguments[0].Value;
            ColorUtility.TryParseHtmlString(data.Arguments[1].Value, out Color color);
            float duration = 0.5f;
            foreach (CommandArgument arg in data.Arguments.Skip(2))
            {
                switch (arg.FuzzyName())
                {
                case "duration":
                    duration = arg.AsFloat() ?? duration;
                    break;
                case "instant":
                    duration = (arg.AsBool() ?? false) ? 0f : duration;
                    break;
                default:
                    WarnName("setColor", arg.FuzzyName());
                    break;
                }
            }

            PoseManager.SetCharacterColor(yarnInitials, color, duration);
        }));
        #endregion

        #region Cleanup
        /// <summary>
        /// Empties the transfer list and disconnects every trigger so none fires after this object
        /// is gone.
        /// </summary>
        private void OnDestroy()
        {
            YarnTriggers.Clear();
            ClearYarnTriggers();

            // The next scene's handler connects its own listeners in Awake.
            EventSystem.Disconnect(Game.GameSession, "LineStarted", OnLineStarted);
            EventSystem.Disconnect(Game.GameSession, "FinishCommands", OnLineStarted);
            EventSystem.Disconnect(Game.GameSession, "PreGameLoaded", OnPreGameLoaded);
            EventSystem.Disconnect(Game.GameSession, "GameLoaded", OnGameLoaded);
            EventSystem.Disconnect(Game.GameSession, "ResetState", OnResetState);
            EventSystem.Disconnect(Game.GameSession, "RemoveYarnTrigger", OnRemoveYarnTrigger);
            // Last, as the dialogue manager may be destroyed in the same unload.
            EventSystem.Disconnect(DialogueManager.Instance.gameObject, "CommandResult", OnCommandResult);
        }

        /// <summary>
        /// A named action that fires on game-session events: it starts a Yarn node, sends an event,
        /// or runs a command line, and may remove itself after firing. Its public fields are what
        /// JsonUtility and Unity serialization read and write.
        /// </summary>
        [Serializable]
        public class YarnTrigger
        {
            #region Classes
            [Serializable]
            public enum TriggerType
            {
                YarnNode,
                EventSend,
                Command
            }
            #endregion

            #region Fields
            public string Name;
            public YarnTrigger.TriggerType Type;

            public bool RemoveOnTrigger;

            public string[] TriggerEventNames;
            public string[] RemoveEventNames;

            public string TriggerData;
            #endregion

            /// <summary>
            /// Uses Unity's JsonUtility on the token's JSON text, so only the public serializable
            /// fields are restored.
            /// </summary>
            public static YarnTrigger FromJToken(JToken jToken)
            {
                return JsonUtility.FromJson<YarnTrigger>(jToken.ToString());
            }

            #region Initialization
            /// <summary>
            /// Null event lists are allowed; Connect and Disconnect skip them.
            /// </summary>
            public YarnTrigger(string name, string triggerData, YarnTrigger.TriggerType type = YarnTrigger.TriggerType.YarnNode,
                bool removeOnTrigger = true, string[] triggerEventNames = null, string[] removeEventNames = null)
            {
                Name = name;
                Type = type;
                RemoveOnTrigger = removeOnTrigger;
                TriggerEventNames = triggerEventNames;
                RemoveEventNames = removeEventNames;
                TriggerData = triggerData;
            }
            #endregion

            #region Connection
            /// <summary>
            /// Each trigger event name fires the trigger and each remove event name removes it, all
            /// on the game session object.
            /// </summary>
            public void Connect()
            {
                ConnectAll(TriggerEventNames, OnEventFunc);
                ConnectAll(RemoveEventNames, OnRemoveTrigger);
            }

            /// <summary>
            /// Passes the same method groups as Connect; delegates built from the same method on
            /// the same object compare equal, so the listeners are matched for removal.
            /// </summary>
            public void Disconnect()
            {
                DisconnectAll(TriggerEventNames, OnEventFunc);
                DisconnectAll(RemoveEventNames, OnRemoveTrigger);
            }

            private static void ConnectAll(IEnumerable<string> names, Action<EventData> eventFunc)
            {
                if (names == null) return;
                foreach (var name in names)
                {
                    EventSystem.Connect(Game.GameSession, name, eventFunc);
                }
            }

            private static void DisconnectAll(IEnumerable<string> names, Action<EventData> eventFunc)
            {
                if (names == null) return;
                foreach (var name in names)
                {
                    EventSystem.Disconnect(Game.GameSession, name, eventFunc);
                }
            }
            #endregion

            #region Triggering
            private void OnEventFunc(EventData data)
            {
                Trigger();
            }

            /// <summary>
            /// Runs the action for its Type and then, if RemoveOnTrigger, asks for its own removal.
            /// </summary>
            public void Trigger()
            {
                if (Debug.isDebugBuild)
                {
                    Debug.Log($"Yarn Trigger: {Name} ({TriggerData}))");
                }

                switch (Type)
                {
                case TriggerType.YarnNode:
                    DialogueManager.Instance.StartDialogue(TriggerData, true, true);
                    break;
                case TriggerType.EventSend:
                    EventSystem.DispatchEvent(Game.GameSession, TriggerData);
                    break;
                // Goes through OnCommandResult as a fresh command, so delayable commands still
                // wait a line after the trigger fires.
                case TriggerType.Command:
                    Instance.OnCommandResult(new CommandEventData(TriggerData));
                    break;
                }
                // Removal happens after the action, so a trigger that removes itself still fires
                // once.
                if (RemoveOnTrigger)
                {
                    RemoveTrigger();
                }
            }

            /// <summary>
            /// Removal is sent as an event that the handler's OnRemoveYarnTrigger receives, which
            /// disconnects this trigger and drops it from TriggerMap.
            /// </summary>
            public void RemoveTrigger()
            {
                EventSystem.DispatchEvent(Game.GameSession, "RemoveYarnTrigger", new EventData<YarnTrigger>(this));
            }
            #endregion

            #region Event Callbacks
            /// <summary>
            /// Lets a remove event name drop the trigger without firing it.
            /// </summary>
            private void OnRemoveTrigger(EventData data)
            {
                RemoveTrigger();
            }
            #endregion

            #region Cleanup
            ~YarnTrigger()
            {
            }
            #endregion
        }
        #endregion
    }
}
