/*
 * One save slot row: the input field's text is the save name, and the row shows the file's write
 * time, its thumbnail, and a title colour by version and autosave. A Selected event either saves
 * into this slot or loads it, with a confirmation chosen by VersionSupportedType. Renames go
 * through PrepareFilenameUpdate and then UpdateFilename, which refuses blank or taken names and
 * restores the previous title two frames later through the RevertFilename event. Saving captures a
 * thumbnail, writes the file, then refreshes the row and moves it to sibling index 1.
 */
using System;
using System.Collections;
using System.Drawing;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Rect = UnityEngine.Rect;
using Color = UnityEngine.Color;
using UnityEngine.Events;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Extensions.GameObject;
using MileRel.GameSession;

namespace MileRel.Pelbelia.UI
{
    public class SaveFileScript : MonoBehaviour
    {
        /// <summary>
        /// Set by UpdateColor and read to decide how loading is confirmed.
        /// </summary>
        enum VersionType
        {
            Supported,
            Outdated,
            Unsupported
        }

        public bool Saving = true;
        [SerializeField]
        private TMP_InputField TitleText;
        public Image Thumbnail;
        public Color NormalColor = Color.black;
        public Color AutosaveColor = new Color32(0, 185, 100, 255);
        public Color OldVersionColor = new Color(255, 255, 0);
        public Color UnsupportedVersionColor = new Color(255, 0, 0);
        [SerializeField]
        private TMP_Text DateText;
        private VersionType VersionSupportedType;

        /// <summary>
        /// The name before the current edit: the source for renames and the text restored on
        /// RevertFilename.
        /// </summary>
        private string LastTitle = "Empty Save";

        public string SaveFileName { get => TitleText.text; }
        public DateTime LastDateTime { get; private set; }

        void Awake()
        {
            if (!TitleText)
            {
                TitleText = GetComponentInChildren<TMP_InputField>();
            }
            EventSystem.Connect(gameObject, "Selected", OnSelected);
            EventSystem.Connect(gameObject, "RevertFilename", OnRevertFilename);
        }

        void OnLoadButton()
        {
            UnityAction loadAction = new UnityAction(() =>
            {
                // LoadFile reads the title when the confirmation is accepted, not when the action
                // is built.
                LoadFile();
            });
            switch (VersionSupportedType)
            {
                case VersionType.Supported:
                    GameGlobals.SpawnYesNoConfirmation("Are you sure?\nAny unsaved progress will be lost.", loadAction);
                    break;
                case VersionType.Outdated:
                    GameGlobals.SpawnYesNoConfirmation("This save file is outdated and loading it may cause bugs.\nWould you like to load it anyways?", loadAction);
                    break;
                // Unsupported saves only get an OK message; loadAction is never offered, so they
                // can't be loaded here.
                case VersionType.Unsupported:
                    GameGlobals.SpawnOkConfirmation("This save file is depricated, and cannot be loaded.\nI'm sorry. :(");
                    break;
            }
        }

        private void OnRevertFilename(EventData obj)
        {
            TitleText.text = LastTitle;
        }

        void Start()
        {
            
        }

        void OnEnable()
        {
            
        }

        public void SetFileName(string name, bool createFile = false)
        {
            LastTitle = name;
            TitleText.text = name;
            // A new file is saved at once with no end-of-frame wait; an existing one only has its
            // details read.
            if (createFile)
            {
                SaveFile(false);
            }
            else
                UpdateDateTimeAndThumbnail();
        }

        public void UpdateDateTimeAndThumbnail()
        {
            if (SaveGameManager.TryGetSaveGame(SaveFileName, out var save))
            {
                LastDateTime = System.IO.File.GetLastWriteTime(save.FullPath);

                // Fields aren't zero-padded, so 9 hours 5 minutes shows as 9:5.
                DateText.text = $"{LastDateTime.Hour}:{LastDateTime.Minute} {LastDateTime.Year}/{LastDateTime.Month}/{LastDateTime.Day}";

                // The file's data is loaded to read its thumbnail and version flags.
                save.Load(false);
                if (!string.IsNullOrEmpty(save.saveData.Base64Thumbnail))
                {
                    Texture2D texture = new Texture2D(save.saveData.TextureDimensions.x, save.saveData.TextureDimensions.y);
                    // LoadImage resizes the texture to the decoded image, so the sprite rect uses
                    // the texture's own width and height.
                    texture.LoadImage(Convert.FromBase64String(save.saveData.Base64Thumbnail));
                    Thumbnail.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));

                    UpdateColor(save);
                }
                else
                    Thumbnail.sprite = null;
            }
            else
            {
                // With no save of this name, the row shows placeholders, including the title.
                TitleText.text = "Empty Save";
                Thumbnail.sprite = null;
                DateText.text = "--:-- --/--/--";
            }
        }

        private void UpdateColor(SaveableFile.SaveableFile<SaveGameManager.SaveFileInfo> file)
        {
            // Not latest but supported gives Outdated, and not latest and not supported gives
            // Unsupported. Latest gives Supported, coloured as autosave or normal.
            if (!file.saveData.IsLatestVersion)
            {
                if (file.saveData.IsSupportedVersion)
                {
                    TitleText.textComponent.color = OldVersionColor;
                    VersionSupportedType = VersionType.Outdated;
                }
                else
                {
                    TitleText.textComponent.color = UnsupportedVersionColor;
                    VersionSupportedType = VersionType.Unsupported;
                }
                return;
            }
            else
            {
                if (file.saveData.IsAutosave)
                    TitleText.textComponent.color = AutosaveColor;
                else
                    TitleText.textComponent.color = NormalColor;
                VersionSupportedType = VersionType.Supported;
            }
        }

        IEnumerator SaveGameWithThumbnailRoutine(bool wait = true)
        {
            // With no main camera, nothing is saved.
            if (!Camera.main)
                yield break;

            if (wait) yield return new WaitForEndOfFrame();

            var texture = SaveGameManager.GenerateThumbnail();
            SaveGameManager.SaveGame(SaveFileName, texture, false, (val) =>
            {
                // After a failed save the row is left as it was; after a successful one it
                // refreshes and moves to the top of the list.
                if (!val) return;
                UpdateDateTimeAndThumbnail();
                this.transform.SetSiblingIndex(1);
            });
        }

        public void PrepareFilenameUpdate()
        {
            // Must run before editing starts, since UpdateFilename compares the edited name
            // against this one.
            LastTitle = SaveFileName;
        }

        public void UpdateFilename()
        {
            if (LastTitle == SaveFileName) return;

            // A blank or whitespace-only name is refused, and the title is restored two frames
            // later through RevertFilename.
            if (string.IsNullOrEmpty(SaveFileName.Trim()))
            {
                GameGlobals.SpawnOkConfirmation($"Please enter a valid file name.");
                EventSystem.DispatchEvent(gameObject, "InvalidName");
                this.gameObject.DispatchEventNextTwoFrames("RevertFilename");
                return;
            }
            else if (SaveGameManager.SaveExists(TitleText.text))
            {
                // A name already used by another save is refused the same way, with NameExists
                // sent instead of InvalidName.
                GameGlobals.SpawnOkConfirmation($"A save named {TitleText.text} already exists.");
                EventSystem.DispatchEvent(gameObject, "NameExists");
                this.gameObject.DispatchEventNextTwoFrames("RevertFilename");
                return;
            }

            // Renames the save from the pre-edit name to the one now in the field.
            SaveGameManager.RenameSaveGame(LastTitle, SaveFileName);
        }

        private void OnSelected(EventData obj)
        {
            // In saving mode, selecting a row overwrites that slot after the frame ends.
            if (Saving)
                SaveFile();
            else
            {
                // On the main menu a supported save loads without the confirmation, since there
                // is no progress to lose; other versions still get their notice.
                if (RoomManager.CurrentRoomName == "MainMenu" && VersionSupportedType == VersionType.Supported)
                {
                    SaveGameManager.LoadGame(TitleText.text);
                }
                else
                    OnLoadButton();
            }
        }

        public void SelectInputField()
        {
            TitleText.enabled = true;
            TitleText.Select();
        }

        public void SaveFile()
        {
            StartCoroutine(SaveGameWithThumbnailRoutine());
        }

        void SaveFile(bool wait)
        {
            StartCoroutine(SaveGameWithThumbnailRoutine(wait));
        }

        public void LoadFile()
        {
            SaveGameManager.LoadGame(TitleText.text);
        }

        public void DeleteFile()
        {
            SaveGameManager.DeleteSaveGame(TitleText.text);
            // The row stays and refreshes to its empty placeholders.
            UpdateDateTimeAndThumbnail();
        }

        public void DeleteFileAndDestroy()
        {
            SaveGameManager.DeleteSaveGame(TitleText.text);
            gameObject.Destroy();
        }

        private void OnDestroy()
        {
            // The sprite and texture were created for this row in UpdateDateTimeAndThumbnail, so
            // they are destroyed with it.
            if (Thumbnail && Thumbnail.sprite)
            {
                Destroy(Thumbnail.sprite.texture);
                Destroy(Thumbnail.sprite);
            }
        }
    }
}
