/*
 * Holds one character's settings as an asset: its Yarn initials, pose database, name parts with
 * rich-text tags, colors, voice, local Yarn variables and arrays, and a list of persistent poses
 * tied to scene nodes. OnEnable waits until the game is ready to load. It then adds the asset to a
 * static list, registers name replacement tags and its variable holders under the initials,
 * records defaults, and subscribes to session events so persistent poses are reapplied before
 * rooms load and before time passes. Each NodeInfo pairs a node with a pose and an optional Yarn
 * condition, and places the character through PoseManager. CharacterSettingsInfo carries the
 * variable storage, arrays and pose list into save data and assigns them back on load. Dates are
 * picked from AvailableDates by weighted chance, and the picked date's name is kept in a local
 * variable.
 */
using MileRel.Extensions.GameObject;
using MileRel.GameSession;
using MileRel.SingletonScriptableObject;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.UI;
using MileRel.Pelbelia.Utility;
using MileRel.Pelbelia.Yarn;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using TMPro;

using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Serialization;

using Yarn;

using Object = UnityEngine.Object;

namespace MileRel.Pelbelia.ScriptableObjects
{
    [CreateAssetMenu(fileName = "CharacterSettings", menuName = "Settings/CharacterSettings", order = 3)]
    public class CharacterSettings : ScriptableObject, ISerializationCallbackReceiver, IConstantIdentifier
    {
        /// <summary>
        /// The initials prefix the Yarn names built here, such as "AB.TalkNode", "AB.ItemDialogues"
        /// and the setup node "Setup_AB". They are also the key under which the variable and array
        /// holders are registered.
        /// </summary>
        [SerializeField, Tooltip("How a character is referenced in Yarn."), FormerlySerializedAs("YarnInitials")]
        private string _YarnInitials;
        [SerializeField]
        public PoseDatabase PoseDatabase = new();
        [SerializeField]
        private string _DefaultPose;
        /// <summary>
        /// Name is changed at runtime by LoadNames, Rename and the *NameString setters. A non-empty
        /// Tag registers a replacement tag in OnEnable.
        /// </summary>
        [SerializeField, FormerlySerializedAs("FirstName")]
        private NameTagPair _FirstName = new NameTagPair();
        [SerializeField, FormerlySerializedAs("LastName")]
        private NameTagPair _LastName = new NameTagPair();
        [SerializeField, FormerlySerializedAs("Nickname")]
        private NameTagPair _Nickname = new NameTagPair();
        /// <summary>
        /// Becomes Tags.WrappingColor, so name tags are wrapped in this color.
        /// </summary>
        [SerializeField]
        private Color _NameColor = Color.white;
        [SerializeField, FormerlySerializedAs("AllowMultiplePoses")]
        private bool _AllowMultiplePoses;
        [SerializeField, FormerlySerializedAs("VisibleInSettings")]
        private bool _VisibleInSettings = true;
        [SerializeField, FormerlySerializedAs("ShowNameBox")]
        private bool _ShowNameBox = true;
        [SerializeField]
        private bool _HasVoice;
        [SerializeField]
        private bool _MuteVoice;
        /// <summary>
        /// One shared instance is handed to all four name tag settings, and UpdateTags rewrites its
        /// prefix and postfix.
        /// </summary>
        public RichTextTags Tags = new RichTextTags();
        [SerializeField, FormerlySerializedAs("DefaultDialogueStyle")]
        private FontStyles _DefaultDialogueStyle = FontStyles.Normal;
        [SerializeField, FormerlySerializedAs("DefaultDialogueColor")]
        private Color _DefaultDialogueColor = new Color(0.235f, 0.235f, .235f, 1f);
        [SerializeField]
        private CharacterVoice _Voice;
        /// <summary>
        /// The keys "VoiceName", "CurrentDate" and "LockDate" are read and written here. A JSON
        /// snapshot of this storage in DefaultVariables is what ResetToDefault restores.
        /// </summary>
        [SerializeField, FormerlySerializedAs("LocalVariables")]
        private VariableStorage _LocalVariables = new VariableStorage();
        [SerializeField]
        private List<NodeInfo> _PersistentPoses = new();
        /// <summary>
        /// Not serialized. PickNewDate, PickDateByName and LoadDate choose from it, and it is
        /// cleared on disable and on game load.
        /// </summary>
        [NonSerialized]
        public List<DateInfo> AvailableDates = new();
        /// <summary>
        /// Cache for CurrentDate. It is null until a date is set or the getter resolves it from the
        /// "CurrentDate" variable.
        /// </summary>
        [NonSerialized]
        private DateInfo currentDate;
        /// <summary>
        /// JSON of LocalVariables, taken after the character's setup node has run.
        /// </summary>
        private string DefaultVariables;

        /// <summary>
        /// Bound to the name pairs and Tags in OnEnable and registered as replacement tags. The
        /// full-name tag is named "&lt;first tag&gt;+&lt;last tag&gt;".
        /// </summary>
        private readonly CustomNameTag FirstNameSettings = new();
        private readonly CustomNameTag LastNameSettings = new();
        private readonly CustomNameTag NicknameSettings = new();
        private readonly CustomGroupedTags FullNameSettings = new();

        /// <summary>
        /// Captured from the serialized names once the game is ready. HasBeenRenamed and
        /// ResetNamesToDefault compare against or restore these values.
        /// </summary>
        private string DefaultFirstName;
        private string DefaultLastName;
        private string DefaultNickname;
        private Color DefaultNameColor;

        [SerializeField]
        public YarnArrayStorage YarnArrays = new YarnArrayStorage();

        #region Localization Support
        /// <summary>
        /// Set by the asynchronous font load in UpdateTags. It is reset to null on completion
        /// before the result is checked.
        /// </summary>
        private TMP_FontAsset _TagFontAsset;
        #endregion

        #region NodeInfo Struct
        [Serializable]
        public struct NodeInfo
        {
            /// <summary>
            /// Entries with a non-empty Id survive AddPersistentPose for the same node, and
            /// EditPersistentPose can target them by Id.
            /// </summary>
            [SerializeField, FormerlySerializedAs("Id")] private string _Id;

            public string ConditionalStatement;
            public string NodeName;
            public string PoseName;
            public string DialogueNode;
            public NodeTransformation Transformation;
            public List<StartDialogueOnInventoryObjectUse.ObjectEventPair> ItemDialogues;

            /// <summary>
            /// A null or empty condition counts as enabled. Otherwise the Yarn statement is
            /// executed on every read, so the result follows the current variable values.
            /// </summary>
            public bool IsEnabled => string.IsNullOrEmpty(ConditionalStatement) || DialogueManager.Instance.ExecuteStatement(ConditionalStatement).AsBool;
            public string Id => _Id;

            public NodeInfo(string nodeName, string poseName, string dialogueNode = "", NodeTransformation transformation = null,
                string conditional = null, string id = null, List<StartDialogueOnInventoryObjectUse.ObjectEventPair> itemDialogues = null)
            {
                _Id = id;
                NodeName = nodeName;
                PoseName = poseName;
                DialogueNode = dialogueNode;
                Transformation = transformation;
                if (!string.IsNullOrEmpty(conditional))
                {
                    Debug.Log(conditional);
                    // Trim strips every leading and trailing quote, so "\"$met\"" is stored as
                    // "$met". A lone quote character becomes an empty string, which counts as
                    // enabled.
                    if (conditional.StartsWith('"') && conditional.EndsWith('"'))
                        conditional = conditional.Trim('"');
                }
                ConditionalStatement = conditional;
                // A null list becomes an empty one, so the item dialogue loops and AddRange can
                // iterate it.
                ItemDialogues = itemDialogues ?? new();
            }

            public bool TrySetCharacterPose(string yarnInitials, bool instant)
            {
                return TrySetCharacterPose(yarnInitials, instant, out _);
            }

            /// <summary>
            /// Returns true when the character was placed or refreshed at the node. It returns
            /// false when the node is missing or inactive, or when the condition fails. The node's
            /// transform is reset before the condition is checked, so a failing condition still
            /// resets it.
            /// </summary>
            public bool TrySetCharacterPose(string yarnInitials, bool instant, out PoseManager.NodeInfo info)
            {
                if (PoseManager.TryGetCharacterNode(NodeName, out info))
                {
                    if (!info.Node.isActiveAndEnabled)
                        return false;

                    info.Node.ResetTransform();

                    var enabled = IsEnabled;
                    // Refresh path: the same character already shows this pose at the node. If no
                    // instance exists yet, control falls through to a full placement.
                    if (info.CurrentPose == PoseName && info.YarnInitials == yarnInitials)
                    {
                        if (info.CharacterInstance)
                        {
                            if (!enabled)
                            {
                                // The condition turned false while the character stood here, so
                                // the node is cleared instead of refreshed.
                                info.ClearNode(true, true, true, false, PoseManager.FadeDirection.None);
                                return false;
                            }

                            info.SetPose(PoseName, true, false);

                            // A character still loading gets its dialogue data from the reset
                            // callback; otherwise the data is applied at once.
                            if (info.IsCharacterLoading)
                                info.OnAfterCharacterLoadedReset += SetDialogueInformationOnCharacter;
                            else
                                SetDialogueInformationOnCharacter(info);

                            return true;
                        }
                    }

                    if (!enabled)
                        return false;

                    // Read from the settings found by initials. It defaults to false when no
                    // character matches.
                    var allowMultiple = Settings.GetCharacterSettings(yarnInitials)?.AllowMultiplePoses ?? false;
                    Action<PoseManager.NodeInfo> onCharacterCreated = null;
                    // A lambda in a struct cannot capture this, so a copy is captured. The
                    // callback sees the node's fields as they were at this call.
                    var @this = this;
                    onCharacterCreated = node =>
                    {
                        // For initials "AB" this writes "AB.TalkNode" and rebuilds
                        // "AB.ItemDialogues". When multiple poses are allowed, the talk node
                        // variable is cleared again at the end.
                        var variableName = yarnInitials + ".TalkNode";
                        VariableStorage.SetVariable(variableName,
                            new Value(@this.DialogueNode), true);

                        //the dialogue stuff
                        @this.SetItemDialogueYarnArray(yarnInitials, @this.ItemDialogues);

                        node.UpdatePoseSettings(false, 1f, null);

                        if (allowMultiple)
                            VariableStorage.SetVariable(variableName, null, true);
                    };

                    PoseManager.SetCharacterAtNode(yarnInitials, NodeName, false, PoseName, instant, allowMultiple, false, Transformation, onCharacterCreated);
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Makes the character's item-use component start this node's dialogue. It records that
            /// component as JSON on the node info and then applies the node transformation.
            /// </summary>
            void SetDialogueInformationOnCharacter(PoseManager.NodeInfo info)
            {
                //the dialogue stuff
                var itemUseComp = info.CharacterInstance.GetOrAddComponentInChildren<StartDialogueOnInventoryObjectUse>();
                if (itemUseComp)
                {
                    itemUseComp.NoItemDialogue = DialogueNode;
                    // The list is rebuilt from InitialPairs so repeated refreshes do not pile up
                    // earlier nodes' pairs.
                    itemUseComp.ItemDialoguePairs = new List<StartDialogueOnInventoryObjectUse.ObjectEventPair>(itemUseComp.InitialPairs);
                    itemUseComp.ItemDialoguePairs.AddRange(ItemDialogues);
                    info.Node.UpdateInteractiveAndCollider(info.CharacterInstance);
                    info.Node.CurrentNodeInfo.CurrentDialogueJson = JsonUtility.ToJson(itemUseComp);
                }

                if (Transformation != null)
                    Transformation.ApplyTransformation(info.Node.transform, default);
            }

            /// <summary>
            /// The array is removed and recreated so pairs from an earlier node do not remain. Each
            /// entry reads "ObjectName|NodeName", such as "Key|Door_Open".
            /// </summary>
            void SetItemDialogueYarnArray(string yarnInitials, List<StartDialogueOnInventoryObjectUse.ObjectEventPair> itemDialogues)
            {
                var arrayName = yarnInitials + ".ItemDialogues";
                YarnArrayStorage.RemoveYarnArray(arrayName);
                var yarnArray = YarnArrayStorage.AddYarnArray(arrayName, out _, null);
                foreach (var pair in itemDialogues)
                {
                    var pairEntry = string.Join('|', pair.ObjectName, pair.NodeName);
                    yarnArray.Add(new Value(pairEntry));
                }
            }
        }
        #endregion

        #region Save File Intergration
        /// <summary>
        /// Holds the character's storage objects for a save file. LoadSaveData assigns them back to
        /// the character.
        /// </summary>
        [Serializable]
        public struct CharacterSettingsInfo
        {
            public VariableStorage Variables;
            public YarnArrayStorage YarnArrays;
            public List<NodeInfo> PersistentPoses;

            public CharacterSettingsInfo(CharacterSettings character)
            {
                Variables = character.LocalVariables;
                YarnArrays = character.YarnArrays;
                PersistentPoses = character.PersistentPoses;
            }

            public void LoadSaveData(CharacterSettings character)
            {
                // Unity's bool conversion skips a null or destroyed character.
                if (!character) return;
                character.LocalVariables = Variables;
                character.YarnArrays = YarnArrays;
                character.PersistentPoses = PersistentPoses;
            }
        }
        #endregion

        #region Getters
        /// <summary>
        /// A read-only view over the static list that OnEnable appends to.
        /// </summary>
        public static ReadOnlyCollection<CharacterSettings> AllCharacters => _AllCharacters.AsReadOnly();

        public string DefaultPose => _DefaultPose;
        public string YarnInitials => _YarnInitials;

        public NameTagPair FirstName => _FirstName;
        public NameTagPair LastName => _LastName;
        public NameTagPair Nickname => _Nickname;

        /// <summary>
        /// The setter re-hands Tags to all four name settings, recomputes prefix and postfix, and
        /// refreshes the dialogue manager if this character is speaking.
        /// </summary>
        public Color NameColor
        {
            get => _NameColor;
            set
            {
                _NameColor = value;
                Tags.WrappingColor = value;
                FirstNameSettings.Tags = Tags;
                LastNameSettings.Tags = Tags;
                NicknameSettings.Tags = Tags;
                FullNameSettings.Tags = Tags;
                UpdateTags();
                UpdateSpeakingCharacter();
            }
        }

        public bool AllowMultiplePoses => _AllowMultiplePoses;
        public bool VisibleInSettings => _VisibleInSettings;
        public bool ShowNameBox => _ShowNameBox;
        public bool HasVoice => _HasVoice;
        public bool MuteVoice
        {
            get => _MuteVoice;
            set => _MuteVoice = value;
        }

        public FontStyles DefaultDialogueStyle => _DefaultDialogueStyle;
        public Color DefaultDialogueColor => _DefaultDialogueColor;

        public VariableStorage LocalVariables { get => _LocalVariables; private set => _LocalVariables = value; }
        public List<NodeInfo> PersistentPoses { get => _PersistentPoses; private set => _PersistentPoses = value; }

        /// <summary>
        /// Setting NameColor last also triggers UpdateTags and UpdateSpeakingCharacter, because the
        /// names are written straight to the pairs.
        /// </summary>
        public void LoadNames(string first_name, string last_name, string nickname, Color nameColor, bool muteVoice)
        {
            FirstName.Name = first_name;
            LastName.Name = last_name;
            Nickname.Name = nickname;
            NameColor = nameColor;
            MuteVoice = muteVoice;
        }
        #endregion

        /// <summary>
        /// Looked up by initials on every read. The persistent pose methods read it several times
        /// per call.
        /// </summary>
        public PoseManager.NodeInfo ActiveNode => PoseManager.GetNodeByInitials(YarnInitials);

        /// <summary>
        /// Returns null when the name box is hidden. Otherwise it joins the tagged first and last
        /// names with a space and trims the ends.
        /// </summary>
        public string FullName
        {
            get
            {
                if (!ShowNameBox) return null;
                return (FirstNameString + " " + LastNameString).Trim();
            }
        }

        /// <summary>
        /// Only the three names are compared; a changed name color does not count.
        /// </summary>
        public bool HasBeenRenamed => FirstName.Name != DefaultFirstName || LastName.Name != DefaultLastName || Nickname.Name != DefaultNickname;

        /// <summary>
        /// The whole new name goes into the first name, and the last name is emptied.
        /// </summary>
        public void Rename(string newName)
        {
            FirstNameString = newName;
            LastNameString = string.Empty;
        }

        /// <summary>
        /// For example, white produces "&lt;color=#FFFFFFFF&gt;".
        /// </summary>
        private string ColorOpeningTag => $"<color=#{ColorUtility.ToHtmlStringRGBA(NameColor)}>";
        private string ColorClosingTag => "</color>";

        /// <summary>
        /// The getter returns the tagged form built by the settings object, while the setter writes
        /// the plain name to the pair.
        /// </summary>
        public string FirstNameString
        {
            get => FirstNameSettings.GetFullTag();
            set
            {
                FirstName.Name = value;
                UpdateSpeakingCharacter();
            }
        }
        public string LastNameString
        {
            get => LastNameSettings.GetFullTag();
            set
            {
                LastName.Name = value;
                UpdateSpeakingCharacter();
            }
        }
        public string NicknameString
        {
            get => NicknameSettings.GetFullTag();
            set
            {
                Nickname.Name = value;
                UpdateSpeakingCharacter();
            }
        }

        /// <summary>
        /// The setter mirrors the voice asset's name into the "VoiceName" variable, or "" for none,
        /// so LoadVoice can resolve it after a save is loaded.
        /// </summary>
        public CharacterVoice Voice
        {
            get => _Voice;
            set
            {
                _Voice = value;
                if (_Voice)
                    VoiceName = _Voice.name;
                else
                    VoiceName = "";
            }
        }

        /// <summary>
        /// Returns an empty string when the variable has not been set.
        /// </summary>
        string VoiceName
        {
            get
            {
                if (LocalVariables.TryGetValue("VoiceName", out Value value))
                    return value.stringValue;
                return "";
            }
            set => LocalVariables.SetValue("VoiceName", new Value(value));
        }

        /// <summary>
        /// The getter resolves lazily from the stored date name. The setter clears the previous
        /// date, even when it is the same one, then sets up the new one and stores its name, or a
        /// null string.
        /// </summary>
        public DateInfo CurrentDate
        {
            get
            {
                if (!currentDate)
                {
                    LoadDate();
                }
                return currentDate;
            }
            set
            {
                if (currentDate)
                    currentDate.Clear();

                if (value)
                {
                    value.Setup();
                    LocalVariables.SetValue("CurrentDate", new Value(value.DateName));
                }
                else
                {
                    LocalVariables.SetValue("CurrentDate", new Value((string)null));
                }

                currentDate = value;
            }
        }

        public string ConstantIdentifier => YarnInitials;

        /// <summary>
        /// Looks up the pose's asset reference and loads it, passing the prefab and reference to
        /// the callback. If the pose is unknown, it throws with the database's asset labels listed.
        /// </summary>
        public AssetReference InstantiatePrefabForPose(string pose, Action<GameObject, AssetReference> onPrefabLoaded)
        {
            var assetRef = PoseDatabase.GetAsset(pose);
            if (assetRef is not null)
                PoseDatabase.LoadAsset(assetRef, true, h => onPrefabLoaded(h.Result, assetRef));
            else
            {
                var options = string.Join('\n', PoseDatabase.AssetLabels);
                throw new Exception("Failed to find pose \"" + pose + "\" on character " + name + ".\n=Available poses=\n" + options);
            }

            return assetRef;
        }

        /// <summary>
        /// Compares the UniqueIdentifier found on the prefab or its children with the reference's
        /// runtime key. A missing prefab or identifier gives false, and an empty Id throws.
        /// </summary>
        public static bool IsKeySame(GameObject prefab, AssetReference reference)
        {
            if (!prefab) return false;

            var identifier = prefab.GetComponentInChildren<UniqueIdentifier>();
            if (identifier)
            {
                if (string.IsNullOrEmpty(identifier.Id))
                    throw new Exception("CONSTANT IDENTIFIER ON PREFAB " + prefab.name + " SHOULD NOT BE NULL");
                return identifier.Id == (string)reference.RuntimeKey;
            }
            return false;
        }

        /// <summary>
        /// Keeps the wrapping color in step with NameColor after inspector edits.
        /// </summary>
        public void OnValidate()
        {
            Tags.WrappingColor = NameColor;
            UpdateSpeakingCharacter();
        }

        /// <summary>
        /// Assigning the speaking character to itself makes the manager's setter run again with the
        /// updated name data. Nothing happens when another character is speaking.
        /// </summary>
        void UpdateSpeakingCharacter()
        {
            if (DialogueManager.CharacterSpeaking == this)
                DialogueManager.CharacterSpeaking = this;
        }

        /// <summary>
        /// Wraps the text with the first-name tag settings.
        /// </summary>
        public string ColorTextToCharacter(string text)
        {
            return FirstNameSettings.WrapText(text);
        }

        static List<CharacterSettings> _AllCharacters = new();

        #region Enable/Disable Events
        /// <summary>
        /// All setup is deferred until the game is ready to load, because it uses the session, the
        /// tag registry and the variable managers.
        /// </summary>
        void OnEnable()
        {
            Game.WhenGameIsReadyToLoad((s, e) =>
            {
                // UpdateTags runs before the prefix and postfix are copied, so InitialTags holds
                // the tags computed at startup for ResetToDefault.
                UpdateTags();
                InitialTags.PrefixTags = Tags.PrefixTags;
                InitialTags.PostfixTags = Tags.PostfixTags;
                // The serialized pose list is discarded, so persistent poses start empty until
                // something adds them.
                ClearPersistentPoses();
                // Reassigning the voice writes its name into the "VoiceName" variable.
                Voice = _Voice;

                _AllCharacters.Add(this);

                Tags.WrappingColor = NameColor;

                FirstNameSettings.NameTagPair = FirstName;
                FirstNameSettings.Tags = Tags;

                LastNameSettings.NameTagPair = LastName;
                LastNameSettings.Tags = Tags;

                NicknameSettings.NameTagPair = Nickname;
                NicknameSettings.Tags = Tags;

                // Each name part with an empty tag is left unregistered.
                if (!string.IsNullOrEmpty(FirstName.Tag))
                    CustomTags.AddReplacementTag(FirstNameSettings);

                if (!string.IsNullOrEmpty(LastName.Tag))
                    CustomTags.AddReplacementTag(LastNameSettings);

                if (!string.IsNullOrEmpty(Nickname.Tag))
                    CustomTags.AddReplacementTag(NicknameSettings);

                // Registered even when tags are empty. For tags "ann" and "lee" the name is
                // "ann+lee"; with an empty last tag it is "ann+".
                FullNameSettings.TagName = FirstName.Tag + '+' + LastName.Tag;
                FullNameSettings.Tags = Tags;
                CustomTags.AddReplacementTag(FullNameSettings);

                VariableStorageManager.RegisterVariableHolder(YarnInitials, LocalVariables);
                VariableStorageManager.RegisterYarnArrayHolder(YarnInitials, YarnArrays);

                DefaultFirstName = FirstName.Name;
                DefaultLastName = LastName.Name;
                DefaultNickname = Nickname.Name;
                DefaultNameColor = NameColor;

                EventSystem.Connect(Game.GameSession, "PreRoomLoaded", SetupPersistentPoses);
                EventSystem.Connect(Game.GameSession, "PreTimePassed", SetupPersistentPoses);
                EventSystem.Connect(Game.GameSession, "GameLoaded", OnGameLoaded);
                EventSystem.Connect(Game.GameSession, "TextBoxInitialized", OnTextBoxInitialized);

                // While Yarn text is still loading, the setup node waits for AllTextsLoaded.
                // Otherwise it runs now, and its self-disconnect simply finds nothing to remove.
                if (DialogueManager.IsYarnTextLoading)
                    EventSystem.Connect(Game.GameSession, "AllTextsLoaded", OnAllTextsLoaded);
                else
                    OnAllTextsLoaded(null);

                EventSystem.Connect(Game.GameSession, "ResetState", OnResetState);
                EventSystem.Connect(Game.GameSession, "AllTextsInitialized", OnAllTextsInitialized);
            });
        }

        /// <summary>
        /// A new list is built so later edits do not change the default snapshot. The NodeInfo
        /// values are copied, but their ItemDialogues lists and Transformation references are
        /// shared.
        /// </summary>
        private void OnResetState()
        {
            PersistentPoses = new(DefaultPersistentPoses);
        }

        private void OnAllTextsInitialized(EventData obj)
        {
            // Snapshot of the poses that setup produced, used by OnResetState and ResetToDefault.
            DefaultPersistentPoses = new(PersistentPoses);
        }

        private void OnAllTextsLoaded(EventData obj)
        {
            // For initials "AB" this runs node "Setup_AB" when it exists.
            var setupNodeName = "Setup_" + YarnInitials;
            if (DialogueManager.Instance.NodeExists(setupNodeName))
                DialogueManager.Instance.ExecuteExistingNode(setupNodeName);
            // The starting variables, with what the setup node set, are what ResetToDefault
            // restores.
            DefaultVariables = JsonUtility.ToJson(LocalVariables);

            // Disconnects so the setup node and snapshot happen once per subscription.
            EventSystem.Disconnect(Game.GameSession, "AllTextsLoaded", OnAllTextsLoaded);
        }

        void OnTextBoxInitialized(EventData obj)
        {
            UpdateTags();
        }

        /// <summary>
        /// When a text box and a name material exist, names are wrapped in bold plus a font tag
        /// naming the text box's font and the name material. Otherwise both tags are empty.
        /// </summary>
        void UpdateTags()
        {
            var nameMaterial = SingletonScriptableObject<GameGlobals>.Instance.NameMaterial;

            if (TextBoxProController.Instance && nameMaterial)
            {
                string fontAssetName = TextBoxProController.Instance.TextComp.font.name;

                // Loads the font asset from TMP's default font asset path under the same name,
                // leaving _TagFontAsset null if the result is not a TMP_FontAsset.
                Resources.LoadAsync(TMP_Settings.defaultFontAssetPath + fontAssetName).completed += op =>
                  {
                      _TagFontAsset = null;
                      if (op is ResourceRequest request)
                          if (request.asset is TMP_FontAsset fontAsset)
                              _TagFontAsset = fontAsset;
                  };

                Tags.PrefixTags = $"<b><font=\"{fontAssetName}\" material=\"{nameMaterial.name}\">";
                Tags.PostfixTags = "</font></b>";
            }
            else
            {
                Tags.PrefixTags = string.Empty;
                Tags.PostfixTags = string.Empty;
            }
        }

        /// <summary>
        /// Dates are cleared at once. The room, time, load and text-box handlers are disconnected
        /// once the session is ready.
        /// </summary>
        void OnDisable()
        {
            AvailableDates.Clear();

            Game.WhenGameSessionIsReady((s, e) =>
            {
                EventSystem.Disconnect(Game.GameSession, "PreRoomLoaded", SetupPersistentPoses);
                EventSystem.Disconnect(Game.GameSession, "PreTimePassed", SetupPersistentPoses);
                EventSystem.Disconnect(Game.GameSession, "GameLoaded", OnGameLoaded);
                EventSystem.Disconnect(Game.GameSession, "TextBoxInitialized", OnTextBoxInitialized);
            });
        }
        #endregion
        /// <summary>
        /// Matches DateName exactly, and the first match wins.
        /// </summary>
        public void PickDateByName(string name)
        {
            // An unknown name keeps the current date, running as it is.
            var picked = AvailableDates.Find(date => date.DateName == name);
            if (picked) CurrentDate = picked;
        }

        /// <summary>
        /// Does nothing when there are no dates or "LockDate" is true. A chance of -1 or 100 or
        /// more picks that date at once, in list order. Otherwise each date gets as many entries as
        /// its chance, so chances 30 and 10 give odds of 30/40 and 10/40. Chances of zero or below
        /// add no entries, and if nothing is entered the date becomes null.
        /// </summary>
        public void PickNewDate()
        {
            if (AvailableDates.Count == 0) return;

            LocalVariables.TryGetValue("LockDate", out Value value);

            if (value.AsBool) return;

            List<DateInfo> chancedDates = new(AvailableDates.Count);

            foreach (var date in AvailableDates)
            {
                var chance = date.GetChance();

                if (chance == -1 || chance >= 100)
                {
                    CurrentDate = date;
                    return;
                }

                for (var i = 0; i < chance; i++)
                    chancedDates.Add(date);
            }

            if (chancedDates.Count > 0)
            {
                // Unity's integer Random.Range excludes the maximum, so every index from 0 to
                // Count-1 can be chosen.
                CurrentDate = chancedDates[UnityEngine.Random.Range(0, chancedDates.Count)];
                return;
            }

            CurrentDate = null;
        }

        /// <summary>
        /// Removes entries whose node name is listed; clearIfFound also empties those nodes while
        /// this character stands on them.
        /// </summary>
        public void RemovePersistentPoses(string[] nodeNames, bool clearIfFound = false)
        {
            RemovePersistentPosesByPredicate(pose => nodeNames.Contains(pose.NodeName), clearIfFound);
        }

        /// <summary>
        /// Same as the node-name form, but matches on Id.
        /// </summary>
        public void RemovePersistentPosesById(string[] ids, bool clearIfFound = false)
        {
            RemovePersistentPosesByPredicate(pose => ids.Contains(pose.Id), clearIfFound);
        }

        /// <summary>
        /// Splits the list by the predicate. For example, with entries A, B, C where only B
        /// matches, the list becomes A, C and only B's node may be cleared. A node holding another
        /// character is left alone.
        /// </summary>
        void RemovePersistentPosesByPredicate(Func<NodeInfo, bool> pred, bool clearIfFound = false)
        {
            var grouped = PersistentPoses.GroupBy(pred).ToDictionary(x => x.Key);

            if (grouped.ContainsKey(false))
                PersistentPoses = grouped[false].ToList();
            else
                PersistentPoses = new();

            if (clearIfFound)
            {
                if (grouped.ContainsKey(true))
                {
                    foreach (var node in grouped[true])
                    {
                        if (PoseManager.TryGetCharacterNode(node.NodeName, out PoseManager.NodeInfo info))
                        {
                            if (info.IsOccupied)
                            {
                                if(info.YarnInitials == YarnInitials)
                                info.ClearNode(false, true, true, false, PoseManager.FadeDirection.None);
                            }                            
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces earlier entries for this node that have no Id; entries with an Id stay, so
        /// several can share a node. The new entry is appended last, so SetupPoses tries it after
        /// the older ones.
        /// </summary>
        public void AddPersistentPose(string nodeName, string poseName, string dialogueNode = "", bool swap = true, bool instant = false, bool allowMultiple = false, NodeTransformation transformation = null, string conditional = null, string id = null, List<StartDialogueOnInventoryObjectUse.ObjectEventPair> itemDialogues = null, bool setPose = true)
        {
            NodeInfo node = new(nodeName, poseName, dialogueNode, transformation, conditional, id, itemDialogues);

            PersistentPoses = PersistentPoses.Where(pose => pose.NodeName != nodeName || !string.IsNullOrEmpty(pose.Id)).ToList();
            PersistentPoses.Add(node);

            // Without swap or multiple poses, the character is removed from the node it occupies
            // now when that node differs from the new one.
            if (!allowMultiple && !swap && ActiveNode != null)
            {
                if (ActiveNode.NodeName != nodeName)
                {
                    PoseManager.ClearNode(ActiveNode.NodeName, false, true, true, false, PoseManager.FadeDirection.None);
                }
            }

            if (setPose)
                node.TrySetCharacterPose(YarnInitials, instant);
        }

        /// <summary>
        /// Edits the first entry for the node, or the first with the given Id when one is passed.
        /// Null arguments leave fields unchanged, and a transformation is merged into an existing
        /// one. When nothing matches, addIfNotFound adds the entry with swap on.
        /// </summary>
        public void EditPersistentPose(string nodeName, string poseName = null, string dialogueNode = null,
            bool addIfNotFound = false, NodeTransformation transformation = null, string conditional = null, bool setPose = true, bool instant = false, bool allowMultiple = false, string id = null, List<StartDialogueOnInventoryObjectUse.ObjectEventPair> itemDialogues = null)
        {
            for (var i = 0; i < PersistentPoses.Count; i++)
            {
                var node = PersistentPoses[i];
                if (node.NodeName == nodeName)
                {
                    if (id != null)
                        if (node.Id != id) continue;
                    if (poseName != null)
                        node.PoseName = poseName;
                    if (dialogueNode != null)
                        node.DialogueNode = dialogueNode;

                    // This runs before ItemDialogues is assigned below, so it falls back to the
                    // entry's old list when none is passed.
                    if (ActiveNode != null && ActiveNode.IsOccupied && ActiveNode.NodeName == node.NodeName)
                    {
                        var startDialogue = ActiveNode.CharacterInstance.GetOrAddComponentInChildren<StartDialogueOnInventoryObjectUse>();
                        startDialogue.NoItemDialogue = node.DialogueNode;
                        startDialogue.ItemDialoguePairs = new(startDialogue.InitialPairs);
                        startDialogue.ItemDialoguePairs.AddRange(itemDialogues ?? node.ItemDialogues);
                        ActiveNode.Node.UpdateInteractiveAndCollider(ActiveNode.CharacterInstance);
                        ActiveNode.Node.CurrentNodeInfo.CurrentDialogueJson = JsonUtility.ToJson(startDialogue);
                    }

                    if (itemDialogues != null)
                        node.ItemDialogues = itemDialogues;

                    if (transformation != null)
                        if (node.Transformation != null)
                            node.Transformation.MergeWith(transformation);
                        else
                            node.Transformation = transformation;

                    if (conditional != null)
                        node.ConditionalStatement = conditional;

                    // NodeInfo is a struct, so the edited copy must be written back into the list.
                    PersistentPoses[i] = node;

                    if(setPose)
                        PersistentPoses[i].TrySetCharacterPose(YarnInitials, instant);
                    return;
                }
            }

            if (addIfNotFound)
                AddPersistentPose(nodeName, poseName, dialogueNode, true, instant, allowMultiple, transformation, conditional, id, itemDialogues, setPose);
        }

        public void ClearPersistentPoses()
        {
            PersistentPoses.Clear();
        }

        void SetupPersistentPoses(EventData data)
        {
            SetupPoses();
        }

        /// <summary>
        /// Walks entries in list order. Unless multiple poses are allowed, it stops at the first
        /// one that places the character, so entries with failing conditions are skipped in favor
        /// of later ones.
        /// </summary>
        public void SetupPoses(bool instant = true)
        {
            foreach (var pose in PersistentPoses)
                if (pose.TrySetCharacterPose(YarnInitials, instant))
                    if (!AllowMultiplePoses)
                        return;
        }

        /// <summary>
        /// Same as SetupPoses, restricted to entries for one node.
        /// </summary>
        public void SetupPosesAtNode(string nodeName, bool instant = true)
        {
            foreach (var pose in PersistentPoses)
                if (pose.NodeName == nodeName)
                    if (pose.TrySetCharacterPose(YarnInitials, instant))
                        if (!AllowMultiplePoses)
                            return;
        }

        /// <summary>
        /// LoadSaveData can have replaced LocalVariables and YarnArrays, so they are registered
        /// again. The cached date is dropped so it resolves from the loaded variable, and the voice
        /// is reloaded by name.
        /// </summary>
        void OnGameLoaded(EventData obj)
        {
            currentDate = null;
            VariableStorageManager.RegisterVariableHolder(YarnInitials, LocalVariables);
            VariableStorageManager.RegisterYarnArrayHolder(YarnInitials, YarnArrays);
            LoadVoice();
            AvailableDates.Clear();
        }
        /// <summary>
        /// Depends on the snapshots taken after text loading: the variables JSON and the default
        /// poses. The Yarn arrays are cleared outright.
        /// </summary>
        public void ResetToDefault()
        {
            JsonUtility.FromJsonOverwrite(DefaultVariables, LocalVariables);
            PersistentPoses = new(DefaultPersistentPoses);
            Tags.PrefixTags = InitialTags.PrefixTags;
            Tags.PostfixTags = InitialTags.PostfixTags;
            YarnArrays.Clear();
        }

        /// <summary>
        /// Restoring the color through NameColor also refreshes the tags and the speaking
        /// character.
        /// </summary>
        public void ResetNamesToDefault()
        {
            FirstName.Name = DefaultFirstName;
            LastName.Name = DefaultLastName;
            Nickname.Name = DefaultNickname;
            NameColor = DefaultNameColor;
        }

        /// <summary>
        /// Filled on AllTextsInitialized.
        /// </summary>
        private List<NodeInfo> DefaultPersistentPoses = new();

        /// <summary>
        /// Holds the prefix and postfix tags captured in OnEnable.
        /// </summary>
        readonly RichTextTags InitialTags = new();

        public void OnBeforeSerialize()
        {
        }

        /// <summary>
        /// Reading Application.isPlaying from a serialization callback can throw UnityException,
        /// which leaves isPlaying false and skips the refresh.
        /// </summary>
        public void OnAfterDeserialize()
        {
            var isPlaying = false;

            try
            {
                isPlaying = Application.isPlaying;
            }
            catch (UnityException) { }

            if (isPlaying)
                UpdateSpeakingCharacter();
        }

        /// <summary>
        /// Leaves currentDate unchanged when the variable is missing or names no available date.
        /// </summary>
        void LoadDate()
        {
            if (LocalVariables.TryGetValue("CurrentDate", out Value value))
            {
                foreach (var date in AvailableDates)
                {
                    if (date.DateName == value.stringValue)
                    {
                        currentDate = date;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the field directly, bypassing the Voice setter, so the "VoiceName" variable is not
        /// rewritten.
        /// </summary>
        void LoadVoice()
        {
            var voiceName = VoiceName;

            CharacterVoice.AllVoices.TryGetValue(voiceName, out var voice);

            _Voice = voice;
        }

        /// <summary>
        /// Returns true when the pose is not in the database. Otherwise the prefab's identifier
        /// must match the pose's runtime key.
        /// </summary>
        public bool IsPoseOnSamePrefab(string pose, GameObject prefab)
        {
            var assetRef = PoseDatabase.GetAsset(pose);
            if (assetRef is not null)
            {
                if (!IsKeySame(prefab, assetRef))
                    return false;

                var uniqueID = prefab.GetOrAddComponentInChildren<UniqueIdentifier>();

                return uniqueID.Id == (string)assetRef.RuntimeKey;
            }

            return true;
        }
    }
}
