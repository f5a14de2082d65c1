/*
 * Keeps the settings file, the character names file and the save games on disk under
 * Application.persistentDataPath. Awake indexes the existing saves. Start deletes saves whose
 * major version VersionManager does not support, then loads the settings file. The names file is
 * loaded once "AllCharactersLoaded" fires. A save is a SaveFileInfo whose OnBeforeSerialize
 * snapshots singletons, scene behaviours, inventories and dialogue state. Loading applies that
 * data through DeserializeFile, then pauses the game until "NewSceneLoaded". IsSavingGameAllowed
 * gates every save: it turns false while a gallery scene is loaded, and back to true on ResetState
 * or a normal load.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using MileRel.Collections;
using MileRel.Extensions;
using MileRel.Extensions.IList;
using MileRel.GameSession;
using MileRel.Versioning;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.UI;
using MileRel.Pelbelia.Utility;
using MileRel.Pelbelia.Yarn;
using MileRel.SaveableFile;
using MileRel.SingletonScriptableObject;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using static MileRel.Pelbelia.ScriptableObjects.InventoryManager;
using static MileRel.Pelbelia.Yarn.DialogueManager;
using static MileRel.Pelbelia.Yarn.WaybackMachine;




namespace MileRel.Pelbelia
{
    public class SaveGameManager : MonoBehaviour
    {
        /// <summary>
        /// Only used to read a file's version: its Version field has the same name as
        /// ObjectSerializer's serialized Version field, so the loaded value comes from that field.
        /// </summary>
        [Serializable]
        private struct FileVersionInfo
        {
            public FileVersion Version;

            public FileVersionInfo(FileVersion version)
            {
                Version = version;
            }
        }

        /// <summary>
        /// Saves every ScriptableObject in the shared settings list. On load, each entry's object
        /// is found by loading an addressable asset named after the entry, instead of searching
        /// ObjectList. Its MajorVersion field is separate from the inherited Version.
        /// </summary>
        [Serializable]
        public class SettingsInfo : ObjectSerializer<ScriptableObject>
        {
            public const int LatestMajorVersion = 2;

            public bool IsLatestMajorVersion => MajorVersion == LatestMajorVersion;

            public int MajorVersion = LatestMajorVersion;

            public List<ScriptableObject> SettingsList => Settings.Instance.SettingsList;

            public SettingsInfo()
            {
                // This is the shared Settings.Instance.SettingsList itself, not a copy, so the
                // objects saved are whatever that list holds at serialization time.
                ObjectList = SettingsList;
            }

            public override ScriptableObject GetObjectForData(NameObjectPair dataPair)
            {
                // Builds the asset path from the stored name, e.g. an entry named "Audio" loads
                // ".../Settings/Audio.asset". WaitForCompletion blocks until that load finishes.
                return Addressables.LoadAssetAsync<ScriptableObject>($"Assets/Addressable/ScriptableObjects/Settings/{dataPair.Name}.asset").WaitForCompletion();
            }
        }

        /// <summary>
        /// Stores only each character's names, name colour and voice mute flag, via NameInfo,
        /// together with the location labels from GameGlobals. Characters are matched by object
        /// name through the base GetObjectForData.
        /// </summary>
        [Serializable]
        public class CharacterNamesInfo : ObjectSerializer<CharacterSettings>, IVersionable
        {
            public const int LatestMajorVersion = 1;
            public const int LatestMinorVersion = 0;

            public FileVersion FileVersion => Version;

            /// <summary>
            /// Only the major number is compared, so a file at version 1.3 counts as latest.
            /// </summary>
            public bool IsLatestVersion => Version.MajorVersion == LatestMajorVersion;

            public bool IsSupportedVersion => VersionManager.IsVersionSupported(Version.MajorVersion);

            // CharacterSettings
            // GameGlobals
            public List<CustomName> LocationNames;

            public CharacterNamesInfo()
            {
                Version = new FileVersion(LatestMajorVersion, LatestMinorVersion);
                LocationNames = GameGlobals.Instance.Labels;
                // A new list over the current characters, so later changes to
                // Settings.CharacterList do not change which characters this instance serializes.
                ObjectList = new List<CharacterSettings>(Settings.CharacterList);
            }

            public override string SerializeObject(CharacterSettings obj)
            {
                return JsonUtility.ToJson(new NameInfo(obj));
            }

            public override void DeserializeObject(string data, CharacterSettings objToOverwrite)
            {
                JsonUtility.FromJson<NameInfo>(data).LoadNames(objToOverwrite);
            }

            public override void OnBeforeSerialize()
            {
                base.OnBeforeSerialize();
                // Re-read on each save so that a Labels list replaced since construction is the
                // one written out.
                LocationNames = GameGlobals.Instance.Labels;
            }

            public override void OnAfterDeserialize()
            {
                base.OnAfterDeserialize();
                // Runs after the base call has written the names onto the characters, and hands
                // the loaded list back to GameGlobals.
                GameGlobals.Instance.Labels = LocationNames;
            }

            /// <summary>
            /// A flat, JsonUtility-friendly copy of the name fields, used in place of the whole
            /// CharacterSettings object.
            /// </summary>
            [Serializable]
            struct NameInfo
            {
                public string FirstName;
                public string LastName;
                public string Nickname;
                public Color Color;
                public bool MuteVoice;

                public NameInfo(CharacterSettings character)
                {
                    FirstName = character.FirstName.Name;
                    LastName = character.LastName.Name;
                    Nickname = character.Nickname.Name;
                    Color = character.NameColor;
                    MuteVoice = character.MuteVoice;
                }

                public void LoadNames(CharacterSettings character)
                {
                    character?.LoadNames(FirstName, LastName, Nickname, Color, MuteVoice);
                }
            }
        }

        /// <summary>
        /// A full game snapshot. Character state goes through ObjectData as CharacterSettingsInfo
        /// JSON. Singleton systems are kept as JSON strings and scene behaviours as
        /// SerializationPair lists. Inventories, the dialogue and text box state in RoomInfo, and
        /// an optional PNG thumbnail are stored too.
        /// </summary>
        [Serializable]
        public class SaveFileInfo : ObjectSerializer<CharacterSettings>, IVersionable
        {
            public const int LatestMajorVersion = 6;
            public const int LatestMinorVersion = 5;
            public const string GlobalVariablesName = "GlobalVariables";

            public FileVersion FileVersion => Version;

            public bool IsLatestVersion => Version.MajorVersion == LatestMajorVersion;

            public bool IsSupportedVersion => VersionManager.IsVersionSupported(Version.MajorVersion);

            // GameGlobals
            public UnityApplicationVersion GameVersion;

            public string WaybackMachineJSON;
            public string PoseManagerJSON;
            public string CommandHandlerJSON;
            public string MusicControllerJSON;
            public string WorldManagerJSON;

            public RoomInfo RoomInfoData;

            // scene management
            public List<SerializationPair> FadeControllers;
            public List<SerializationPair> SavedAnimationTriggers;

            // characters
            public List<SerializationPair> CharacterNodes;

            // inventories
            public InventoryStorage PlayerInventories;

            // thumbnail
            public bool IsAutosave;
            public string Base64Thumbnail;
            /// <summary>
            /// 53x30 is only the default. NewSaveGameInternal replaces it with the thumbnail's
            /// size, or with (0,0) when there is no thumbnail.
            /// </summary>
            public Vector2Int TextureDimensions = new Vector2Int(53, 30);

            public SaveFileInfo()
            {
                Version = new FileVersion(LatestMajorVersion, LatestMinorVersion);
                ObjectList = new List<CharacterSettings>(Settings.CharacterList);
            }

            /// <summary>
            /// Unity calls this whenever the info is serialized, so even a bare new SaveFileInfo
            /// turned into JSON captures the live game state. The base call fills ObjectData with
            /// each character's save data first.
            /// </summary>
            public override void OnBeforeSerialize()
            {
                base.OnBeforeSerialize();

                GameVersion = GameGlobals.CurrentVersion;
                // Each singleton is turned into its own JSON string, and the save file holds those
                // strings as plain fields.
                MusicControllerJSON = JsonUtility.ToJson(MusicController.Instance);
                WaybackMachineJSON = JsonUtility.ToJson(WaybackMachine.Instance);
                PoseManagerJSON = JsonUtility.ToJson(PoseManager.Instance);
                CommandHandlerJSON = JsonUtility.ToJson(CommandHandler.Instance);
                WorldManagerJSON = JsonUtility.ToJson(WorldManager.Instance);

                FadeControllers = SerializedBehaviour<FadeController>.GetSerializedObjects();
                SavedAnimationTriggers = SerializedBehaviour<SaveAnimationTrigger>.GetSerializedObjects();
                CharacterNodes = SerializedBehaviour<CharacterNode>.GetSerializedObjects();

                // generate a new storage to prevent extra inventory data from being saved
                PlayerInventories = new InventoryStorage(InventoryManager.Instance.Inventories);

                var currentCharacter = DialogueManager.CharacterSpeaking;
                // Stays empty when nobody is speaking.
                string currentCharInitials = string.Empty;
                if (currentCharacter)
                {
                    currentCharInitials = currentCharacter.YarnInitials;
                }

                // The room name is null when no room is loaded. Dialogue state is saved only while
                // dialogue is running. WasNotFinalPage is true when the shown page is below the
                // page count, e.g. page 2 of 3.
                RoomInfoData = new RoomInfo(
                    RoomLoader.CurrentRoom ? RoomLoader.CurrentRoom.Name : null,

                    // extract the seed and position of the randomizer
                    DialogueManager.Instance.IsDialogueRunning ? DialogueManager.Instance.Dialogue.Save() : null,
                    DialogueManager.Instance.Dialogue.visitedNodeCount,

                    // store our waybackmachine pointer location
                    TextBoxProController.Instance.TextComp.pageToDisplay,
                    TextBoxProController.Instance.TextComp.pageToDisplay < TextBoxProController.Instance.TextComp.textInfo.pageCount,
                    currentCharInitials,
                    TextBoxProController.Instance.TextComp.text,
                    TextBoxProController.Instance.LineID,
                    TextBoxProController.Instance.IsRunning,
                    LastNodeType,
                    DialogueManager.Instance.DialogueQueue);

                // While the player is browsing history, the text box shows an older page. The last
                // line, page and speaker are therefore taken from the entry returned by
                // PageList.Back() and FinalCurrentPage, replacing the values read from the text
                // box above.
                if (WaybackMachine.Instance.IsInHistory)
                {
                    RoomInfoData.LastLine = WaybackMachine.Instance.PageList.Back().Text;
                    RoomInfoData.CurrentPageNumber = WaybackMachine.Instance.FinalCurrentPage;

                    var currentLineCharacter = WaybackMachine.Instance.PageList.Back().Character;
                    if (currentLineCharacter)
                    {
                        RoomInfoData.CharacterSpeakingInitials = currentLineCharacter.YarnInitials;
                    }
                    else { RoomInfoData.CharacterSpeakingInitials = null; }
                }
            }

            /// <summary>
            /// Left empty so that JsonUtility.FromJson on a SaveFileInfo does not write character
            /// data during parsing. The characters are only changed when DeserializeFile is called.
            /// </summary>
            public override void OnAfterDeserialize()
            {
            }

            public void DeserializeFile()
            {
                VersionManager.DeserializeSaveFile(this);
                // VersionManager runs on the info before the base call applies ObjectData to the
                // characters. The base call then clears ObjectData, so a second call changes no
                // characters.
                base.OnAfterDeserialize();
            }

            public override string SerializeObject(CharacterSettings obj)
            {
                return JsonUtility.ToJson(new CharacterSettings.CharacterSettingsInfo(obj));
            }

            public override void DeserializeObject(string data, CharacterSettings objToOverwrite)
            {
                JsonUtility.FromJson<CharacterSettings.CharacterSettingsInfo>(data).LoadSaveData(objToOverwrite);
            }

            /// <summary>
            /// The dialogue and text box state needed to resume a scene at the same room, dialogue
            /// position, page and speaker.
            /// </summary>
            [Serializable]
            public struct RoomInfo
            {
                public string CurrentRoomName;

                public string SerializedDialogue;
                public StringIntDict VisitedNodes;

                public int CurrentPageNumber;
                public bool WasNotFinalPage;

                public string CharacterSpeakingInitials;

                public string LastLine;
                public string LastLineID;
                public bool WasPageRunning;

                public NodeType LastNodeType;

                public List<string> DialogueQueue;

                public RoomInfo(string currentRoomName,
                    string serializedDialogue,
                    Dictionary<string, int> visitedNodes,
                    int currentPageNumber, bool wasNotFinalPage,
                    string characterSpeakingInitials,
                    string lastLine, string lastLineID,
                    bool wasPageRunning,
                    NodeType lastNodeType,
                    List<string> dialogueQueue)
                {
                    CurrentRoomName = currentRoomName;
                    SerializedDialogue = serializedDialogue;
                    VisitedNodes = new StringIntDict(visitedNodes);
                    CurrentPageNumber = currentPageNumber;
                    WasNotFinalPage = wasNotFinalPage;
                    CharacterSpeakingInitials = characterSpeakingInitials;
                    LastLine = lastLine;
                    LastLineID = lastLineID;
                    WasPageRunning = wasPageRunning;
                    LastNodeType = lastNodeType;
                    DialogueQueue = dialogueQueue;
                }
            }


        }

        /// <summary>
        /// Used for the settings and names files. Save games use SaveFileExtension from GameGlobals
        /// instead.
        /// </summary>
        public const string c_DefaultSaveExtension = ".pone";
        const bool PrettyPrint = false;

        /// <summary>
        /// Set in Awake. The static methods dereference it directly, except SaveSettings, so they
        /// need Awake to have run first.
        /// </summary>
        public static SaveGameManager Instance;

        public GameObject ConfirmationPrefab;

        public RenderTexture ThumbnailTexture;

        public SaveableFile<SettingsInfo> SettingsFile;
        public SaveableFile<CharacterNamesInfo> CharacterNamesFile;
        /// <summary>
        /// Keyed by SaveableFile.FileName. NewSaveGameInternal, RenameSaveGame and DeleteSaveGame
        /// keep it in step with the files on disk.
        /// </summary>
        public Dictionary<string, SaveableFile<SaveFileInfo>> SaveFileList;
        string SaveFileLocation = "";

        const string SaveFileFolder = "Saves";
        const string SettingsFileName = "Settings";
        const string CharacterNamesFileName = "CharacterNames";

        public static bool SettingsChanged => Instance.SettingsFile.Modified || Instance.CharacterNamesFile.Modified;
        /// <summary>
        /// True from LoadGameInternal until the "NewSceneLoaded" routine it registers runs.
        /// </summary>
        public static bool LoadingGame { get; private set; }
        /// <summary>
        /// False until ResetState or a load sets it. LoadGalleryScene sets it to false.
        /// </summary>
        public static bool IsSavingGameAllowed { get; private set; }

        /// <summary>
        /// The JSON snapshot of the game taken when the first gallery scene is entered. It is null
        /// when no gallery scene is in progress.
        /// </summary>
        public static string GalleryOriginatingState { get; private set; }

        /// <summary>
        /// Makes sure the extension has a leading dot, e.g. "sav" becomes ".sav" and ".sav" is left
        /// as it is.
        /// </summary>
        static string SaveFileExtension =>
            SingletonScriptableObject<GameGlobals>.Instance.SaveFileExtension.StartsWith(".") ?
            SingletonScriptableObject<GameGlobals>.Instance.SaveFileExtension :
            "." + SingletonScriptableObject<GameGlobals>.Instance.SaveFileExtension;

        private void Awake()
        {
            Instance = this;
            SaveFileLocation = Application.persistentDataPath;

            EventSystem.Connect(Game.GameSession, "LoadSettings", OnLoadSettings);

            // Save games live in a "Saves" subfolder and are found by the GameGlobals extension,
            // not by c_DefaultSaveExtension.
            MileRel.SaveableFile.SaveableFile.GetAllFilesAtPath<SaveFileInfo>(SaveFileLocation + "/Saves", SaveFileExtension, out var files);

            SaveFileList = new Dictionary<string, SaveableFile<SaveFileInfo>>(files.Count);
            foreach (var file in files)
            {
                SaveFileList.Add(file.FileName, file);
            }
        }

        // Start is called before the first frame update
        void Start()
        {
            // Runs before the settings load below. It first opens the settings file itself, then
            // LoadFile reopens and, if missing or unreadable, writes it.
            DeleteIncompatibleFiles();

            // Runs after DeleteIncompatibleFiles, so "SettingsLoaded" is dispatched only once the
            // incompatible saves are gone.
            LoadFile(out SettingsFile, SaveFileLocation, SettingsFileName, c_DefaultSaveExtension);
            EventSystem.DispatchEvent(Game.GameSession, "SettingsLoaded");

            EventSystem.Connect(Game.GameSession, "AllCharactersLoaded", OnAllCharactersLoaded);
            EventSystem.Connect(Game.GameSession, "ResetState", OnResetState);
        }

        private void OnResetState()
        {
            IsSavingGameAllowed = true;
        }

        /// <summary>
        /// Returns the key of the save with the latest last-write time, or null when there are no
        /// saves. The empty check makes the first entry the starting candidate. On equal times the
        /// entry met first is kept.
        /// </summary>
        public static string GetNewestSaveFileName()
        {
            if (Instance.SaveFileList.Count == 0)
            {
                return null;
            }

            string newestFile = null;
            DateTime newestModifiedTime = DateTime.MinValue;

            foreach (var saveFile in Instance.SaveFileList)
            {
                var modifiedTime = File.GetLastWriteTime(saveFile.Value.FullPath);
                if (modifiedTime > newestModifiedTime || string.IsNullOrEmpty(newestFile))
                {
                    newestModifiedTime = modifiedTime;
                    newestFile = saveFile.Key;
                }
            }

            return newestFile;
        }

        private void OnAllCharactersLoaded(EventData _)
        {
            // The names file is loaded only now, because its constructor and its deserialization
            // work on Settings.CharacterList.
            LoadFile(out CharacterNamesFile, SaveFileLocation, CharacterNamesFileName, c_DefaultSaveExtension);

            foreach (var character in Settings.CharacterList)
            {
                var color = character.NameColor;
                // Forces every name colour to be opaque, e.g. (1,0,0,0.5) becomes (1,0,0,1).
                // Colours whose alpha is already exactly 1 are left untouched.
                if (color.a != 1)
                {
                    color.a = 1;
                    character.NameColor = color;
                }
            }
        }


        private void DeleteIncompatibleFiles()
        {
            PlayerPrefs.DeleteKey("ResetNumber");
            SettingsFile = MileRel.SaveableFile.SaveableFile.Open<SettingsInfo>(SaveFileLocation, SettingsFileName, c_DefaultSaveExtension, true);

            if (SaveFileList.Count > 0)
            {
                bool deleted = false;
                // Iterates over a copy of the values, because DeleteSaveGame removes entries from
                // SaveFileList and changing a dictionary while enumerating it throws.
                foreach (var saveFile in new List<SaveableFile<SaveFileInfo>>(SaveFileList.Values))
                {
                    // Reads only the version from each file through GetFileVersion, without
                    // loading the whole save.
                    if (!VersionManager.IsVersionSupported(GetFileVersion(saveFile.FullPath).MajorVersion))
                    {
                        DeleteSaveGame(saveFile.FileName);
                        deleted = true;
                    }
                }
                
                // One notice covers any number of deleted files. It is handed to an EventRoutine
                // tied to "ResetState" rather than spawned here.
                if (deleted)
                {
                    EventRoutine.Create(Game.GameSession, "ResetState", () =>
                    {
                        GameGlobals.SpawnOkConfirmation("Older save files were incompatable and have been cleared.");
                    });
                }
            }
        }

        void OnLoadSettings(EventData obj)
        {
            LoadSettings();
        }

        /// <summary>
        /// Opens the file and, if it does not exist yet or cannot be read, writes a default T so
        /// later loads find a file.
        /// </summary>
        void LoadFile<T>(out SaveableFile<T> saveableFile, string fileLocation, string fileName,
            string fileExtension = c_DefaultSaveExtension) where T : new()
        {
            saveableFile = MileRel.SaveableFile.SaveableFile.Open<T>(fileLocation, fileName, fileExtension, true);

            // A null saveData means the open produced no data. A default T is saved in its place.
            if (saveableFile.saveData == null)
            {
                saveableFile.SaveFromData(new T());
            }
        }

        /// <summary>
        /// An instance wrapper for callers that need an instance method, e.g. UnityEvent bindings.
        /// "SettingsSaved" is dispatched only when a save actually happened.
        /// </summary>
        public void SaveSettingsInstance()
        {
            if (SaveSettings())
            {
                EventSystem.DispatchEvent(Game.GameSession, "SettingsSaved");
            }
        }

        public static bool SaveSettings()
        {
            // The null-conditional makes this return false even before Awake has set Instance.
            if (Instance?.SettingsFile == null)
            {
                return false;
            }

            Instance.SettingsFile.Save();
            return true;
        }

        public static bool SaveExists(string fileName)
        {
            return Instance.SaveFileList.ContainsKey(fileName);
        }

        public void LoadSettingsInstance() => LoadSettings();
        public void SaveNamesInstance() => SaveNames();

        public static void SaveNames()
        {
            // The names file is still null until "AllCharactersLoaded" has fired, so this returns
            // silently before then.
            if (Instance.CharacterNamesFile == null)
            {
                return;
            }

            Instance.CharacterNamesFile.Save();
            EventSystem.DispatchEvent(Game.GameSession, "NamesSaved");
        }

        public static void LoadNames()
        {
            if (Instance.CharacterNamesFile == null)
            {
                return;
            }

            Instance.CharacterNamesFile.Load();
            EventSystem.DispatchEvent(Game.GameSession, "NamesLoaded");
        }

        public void LoadNamesInstance() => LoadNames();


        public static void LoadSettings()
        {
            if (Instance.SettingsFile == null)
            {
                return;
            }

            Instance.SettingsFile.Load();
            EventSystem.DispatchEvent(Game.GameSession, "SettingsLoaded");
        }

        public static void SaveGame(string fileName)
        {
            SaveGame(fileName, null);
        }

        /// <summary>
        /// A new name is written at once and reports true. An existing name raises a confirmation
        /// dialog. "Yes" overwrites the save. "No" destroys the thumbnail and reports false. If
        /// NewSaveGameInternal throws, the callback is not invoked.
        /// </summary>
        public static void SaveGame(string fileName, Texture2D thumbnail, bool isAutosave = false, Action<bool> onSaveResult = null)
        {
            if (!Instance.SaveFileList.TryGetValue(fileName, out var saveFile))
            {
                NewSaveGameInternal(fileName, thumbnail, isAutosave);

                onSaveResult?.Invoke(true);
                return;
            }

            var yesAction = new UnityAction(() =>
            {
                // The old file is deleted before the new one is made, because NewSaveGameInternal
                // adds to SaveFileList and Add would throw on an existing key. A blocked save
                // throws there before the Add, so the old file is kept.
                if (IsSavingGameAllowed) DeleteSaveGame(fileName);
                NewSaveGameInternal(fileName, thumbnail, isAutosave);
                onSaveResult?.Invoke(true);
            });

            var noAction = new UnityAction(() =>
            {
                DestroyImmediate(thumbnail);
                onSaveResult?.Invoke(false);
            });

            GameGlobals.SpawnYesNoConfirmation("Are you sure you want to overwrite this save?", yesAction, noAction);
        }

        public static bool TryGetSaveGame(string fileName, out SaveableFile<SaveFileInfo> file)
        {
            return Instance.SaveFileList.TryGetValue(fileName, out file);
        }

        /// <summary>
        /// Returns false when the new name is already taken or the old name is unknown, so renaming
        /// a save to its own name also returns false. The entry is re-keyed around the file rename
        /// so the dictionary key matches the new name.
        /// </summary>
        public static bool RenameSaveGame(string fileName, string newName)
        {
            if (Instance.SaveFileList.TryGetValue(newName, out _))
            {
                return false;
            }

            if (!Instance.SaveFileList.TryGetValue(fileName, out var saveFile))
            {
                return false;
            }

            Instance.SaveFileList.Remove(fileName);
            saveFile.RenameFile(newName);
            Instance.SaveFileList.Add(newName, saveFile);

            return true;
        }

        /// <summary>
        /// Throws when saving is not allowed. No game state is gathered here: the snapshot is taken
        /// when the new SaveFileInfo is serialized, which runs its OnBeforeSerialize.
        /// </summary>
        private static void NewSaveGameInternal(string fileName, Texture2D thumbnail, bool autoSave = false)
        {
            if (!IsSavingGameAllowed)
            {
                throw new InvalidOperationException("Saving this game is not allowed.");
            }

            var saveInfo = new SaveFileInfo
            {
                IsAutosave = autoSave
            };

            if (thumbnail)
            {
                // The thumbnail is kept as Base64 PNG text inside the save, with its size stored
                // next to it.
                saveInfo.Base64Thumbnail = Convert.ToBase64String(thumbnail.EncodeToPNG());
                saveInfo.TextureDimensions.x = thumbnail.width;
                saveInfo.TextureDimensions.y = thumbnail.height;
            }
            else
            {
                saveInfo.TextureDimensions = default;
            }

            var saveFile = new SaveableFile<SaveFileInfo>(saveInfo, Instance.SaveFileLocation + "/Saves", fileName, SaveFileExtension, true, true);
            // Add throws on an existing key, which is why callers delete an old save of the same
            // name first.
            Instance.SaveFileList.Add(fileName, saveFile);
        }

        public static void DeleteSaveGame(string fileName)
        {
            if (TryGetSaveGame(fileName, out var file))
            {
                Instance.SaveFileList.Remove(file.FileName);
                file.Delete();
            }
        }

        public static string GetSettingsJson()
        {
            return Instance.SettingsFile.ToJson();
        }

        /// <summary>
        /// The new instance's OnBeforeSerialize runs during ToJson, so the result is the current
        /// game state, not an empty save.
        /// </summary>
        public static string GetSaveJson()
        {
            return JsonUtility.ToJson(new SaveFileInfo());
        }

        public static void LoadGame(string fileName)
        {
            Debug.Log("Loading Save: " + fileName);

            // An unknown name returns silently. Likewise, nothing happens if Load fails.
            if (!Instance.SaveFileList.TryGetValue(fileName, out var file))
            {
                return;
            }

            if (file.Load())
            {
                // A normal load ends any gallery session, so the saved originating state is
                // dropped.
                GalleryOriginatingState = null;
                LoadGameInternal(file.saveData, true);
            }
        }

        /// <summary>
        /// The current state is snapshotted only when no snapshot exists yet. Moving between
        /// gallery scenes therefore keeps the state from before the first one. Saving is disabled
        /// while the gallery scene is loaded.
        /// </summary>
        public static void LoadGalleryScene(GalleryScene galleryScene)
        {
            Debug.Log($"Loading gallery scene {galleryScene.name}");
            if (GalleryOriginatingState == null)
            {
                GalleryOriginatingState = JsonUtility.ToJson(new SaveFileInfo());
            }

            LoadGameInternal(JsonUtility.FromJson<SaveFileInfo>(galleryScene.TextAsset.text), false);
        }

        public static void LoadGalleryOriginatingState()
        {
            if (GalleryOriginatingState == null)
            {
                throw new InvalidOperationException("There is no originating state for the loaded gallery scene.");
            }

            var info = JsonUtility.FromJson<SaveFileInfo>(GalleryOriginatingState);
            // Cleared before loading, so the next gallery visit takes a fresh snapshot. Saving is
            // allowed again for the restored state.
            GalleryOriginatingState = null;
            LoadGameInternal(info, true);
        }
        


        /// <summary>
        /// The data is applied first, then the game is frozen with Game.Paused and a time scale of
        /// 0. Events are dispatched in a fixed order: "PreGameLoaded", "CullEventRoutines", then
        /// "GameLoaded". The unfreeze and "PostGameLoaded" wait for "NewSceneLoaded".
        /// </summary>
        private static void LoadGameInternal(SaveFileInfo saveFileInfo, bool isSavingGameAllowed)
        {
            IsSavingGameAllowed = isSavingGameAllowed;
            saveFileInfo.DeserializeFile();

            LoadingGame = true;

            Game.Paused = true;
            Time.timeScale = 0;

            EventSystem.DispatchEvent(Game.GameSession, "PreGameLoaded");
            EventSystem.DispatchEvent(Game.GameSession, "CullEventRoutines");

            EventRoutine.Create(Game.GameSession, "NewSceneLoaded", () =>
            {
                LoadingGame = false;
                Game.Paused = false;
                Time.timeScale = 1;
                EventSystem.DispatchEvent(Game.GameSession, "PostGameLoaded", new EventData<SaveFileInfo>(saveFileInfo));
            });

            EventSystem.DispatchEvent(Game.GameSession, "GameLoaded", new EventData<SaveFileInfo>(saveFileInfo));
        }

        public static void Autosave()
        {
            // A blocked autosave would throw after the delete below and lose the last autosave.
            if (!IsSavingGameAllowed) return;
            // Deleting first means SaveGame takes its new-file path, so an autosave never shows
            // the overwrite prompt.
            DeleteSaveGame("Autosave");
            Instance.StartCoroutine(SaveWithThumbnail("Autosave", true));
        }

        private static void SaveGameWithThumbnail(string fileName, bool isAutosave = false)
        {
            Instance.StartCoroutine(SaveWithThumbnail(fileName, isAutosave));
        }

        static IEnumerator SaveWithThumbnail(string fileName, bool isAutosave = false)
        {
            // Waiting for the end of the frame lets rendering finish before the camera is
            // re-rendered and its pixels read.
            yield return new WaitForEndOfFrame();
            Texture2D screenShotTexture = GenerateThumbnail();

            SaveGame(fileName, screenShotTexture, isAutosave);
        }

        /// <summary>
        /// Renders the main camera into ThumbnailTexture and copies that into a new Texture2D of
        /// the same size. The camera's target and rect are restored afterwards. The caller owns the
        /// returned texture. SaveGame destroys it when an overwrite is declined.
        /// </summary>
        public static Texture2D GenerateThumbnail()
        {
            var camera = Camera.main;
            var oldTexture = camera.targetTexture;

            var outline = camera.GetComponent<OutlinePostProcess>();

            var renderTexture = Instance.ThumbnailTexture;
            Texture2D screenShotTexture = new Texture2D(renderTexture.width, renderTexture.height);

            var aspectRatio = camera.aspect;
            // The size of the camera's own frames, before the rect and target change below.
            int frameWidth = camera.pixelWidth, frameHeight = camera.pixelHeight;

            Rect cameraRect = camera.rect;
            // A full-viewport rect makes the render fill the whole texture, even when the camera
            // normally draws into a sub-rectangle such as (0, 0.1, 1, 0.8).
            camera.rect = new Rect(0, 0, 1, 1);
            camera.targetTexture = renderTexture; //temporary set camera's targetTexture to renderTexture
            camera.Render(); //render camera to the renderTexture

            if (outline)
            {
                var tmp = RenderTexture.GetTemporary(frameWidth, frameHeight);
                Graphics.Blit(renderTexture, tmp);
                // The outline effect is not applied by camera.Render, so the frame is copied to a
                // temporary texture and the effect is written back into the render texture. The
                // temporary has the size of the camera's frames, so the effect sees no resolution
                // change.
                outline.OnRenderImage(tmp, renderTexture);
                RenderTexture.ReleaseTemporary(tmp);
            }

            // ReadPixels reads from RenderTexture.active, so the render texture must be made
            // active first.
            RenderTexture.active = renderTexture; //set RenderTexture.active

            screenShotTexture.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);
            screenShotTexture.Apply();

            Camera.main.targetTexture = oldTexture;
            // Drops the render texture's contents once its pixels have been copied into the
            // Texture2D.
            renderTexture.DiscardContents(true, true);

            camera.rect = cameraRect;
            return screenShotTexture;
        }

        /// <summary>
        /// Loads the file into FileVersionInfo, so only the version field is taken from it.
        /// </summary>
        public static FileVersion GetFileVersion(string path)
        {
            MileRel.SaveableFile.SaveableFile.LoadDataFromFile<FileVersionInfo>(path, out FileVersionInfo info);
            return info.Version;
        }
    }
}
