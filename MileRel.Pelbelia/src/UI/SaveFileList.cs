/*
 * Shows save slots as SaveFileScript rows under this object: enabling creates one row per known
 * save, ordered newest first from sibling index 1, and disabling destroys them. AddSaveFile
 * derives an unused name from the active scene's name, then, after the frame ends, creates and
 * saves a new row at the top and focuses its name field. Saving is passed to each row to choose
 * between saving and loading.
 */
using System.Collections;
using System.Collections.Generic;
using MileRel.SaveableFile;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Extensions.GameObject;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MileRel.Pelbelia.UI
{
    public class SaveFileList : MonoBehaviour
    {
        public SaveFileScript SaveFilePrefab;
        public bool Saving = true;

        void Awake()
        {
        }

        void Start()
        {
            
        }

        public void AddSaveFile()
        {
            var sceneName = SceneManager.GetActiveScene().name;
            if (SaveGameManager.SaveExists(sceneName))
            {
                // Suffixes are tried upward: if Town and Town_1 exist, the new save is Town_2. The
                // search gives up once Town_1 through Town_1000 all exist.
                int num = 1;
                string newName = $"{sceneName}_{num}";
                while (SaveGameManager.SaveExists(newName))
                {
                    if (num >= 1000)
                    {
                        GameGlobals.SpawnOkConfirmation("You have too many saves.\nPlease delete some.");
                        return;
                    }
                    
                    num++;
                    newName = $"{sceneName}_{num}";
                }
                sceneName = newName;
            }

            StartCoroutine(AddSaveFile(sceneName));
        }

        private IEnumerator AddSaveFile(string name)
        {
            // CreateSaveFile with createNewSave set saves without its own end-of-frame wait, so
            // the thumbnail capture relies on this wait.
            yield return new WaitForEndOfFrame();

            var gameObj = CreateSaveFile(name, true);
            // Index 1 keeps whatever sits at index 0 ahead of the rows.
            gameObj.transform.SetSiblingIndex(1);
            gameObj.SelectInputField();
        }

        void OnEnable()
        {
            var saveFiles = SaveGameManager.Instance.SaveFileList.Values;
            List<SaveFileScript> saveFileScripts = new List<SaveFileScript>(saveFiles.Count);
            foreach (var saveFile in saveFiles)
            {
                saveFileScripts.Add(CreateSaveFile(saveFile.FileName));
            }

            // Sorted newest first by LastDateTime, which each row read from its file's write time.
            saveFileScripts.Sort((x, y) => x.LastDateTime > y.LastDateTime ? -1 : 1);
            for (int i = 0; i < saveFileScripts.Count; i++)
            {
                saveFileScripts[i].transform.SetSiblingIndex(i + 1);
            }
        }

        private SaveFileScript CreateSaveFile(string name, bool createNewSave = false)
        {
            var newSaveFile = Instantiate(SaveFilePrefab.gameObject, this.transform);
            SaveFileScript saveFileScript = newSaveFile.GetComponent<SaveFileScript>();
            saveFileScript.Saving = this.Saving;
            saveFileScript.SetFileName(name, createNewSave);
            return saveFileScript;
        }

        void OnDisable()
        {
            foreach (Transform child in this.transform)
            {
                // Only save rows are destroyed; other children stay.
                if (child.GetComponent<SaveFileScript>()) child.gameObject.Destroy();
            }
        }
    }
}
