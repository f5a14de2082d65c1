using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MileRel.SaveableFile
{
    /// <summary>
    /// Opens and lists the JSON files of one kind: a folder, a file name and an extension with its
    /// leading dot.
    /// </summary>
    public static class SaveableFile
    {
        /// <summary>
        /// With load set, an existing file is read at once, so the data's OnAfterDeserialize runs
        /// before this returns.
        /// </summary>
        public static SaveableFile<T> Open<T>(string directory, string fileName, string extension, bool load = false) where T : new()
        {
            var file = new SaveableFile<T>(default, directory, fileName, extension);
            if (load)
            {
                file.Load();
            }
            return file;
        }

        /// <summary>
        /// Lists every file with the extension in the folder, unread; a missing folder gives an
        /// empty list.
        /// </summary>
        public static void GetAllFilesAtPath<T>(string directory, string extension, out List<SaveableFile<T>> files) where T : new()
        {
            files = new List<SaveableFile<T>>();
            if (!Directory.Exists(directory))
            {
                return;
            }
            foreach (var path in Directory.GetFiles(directory, "*" + extension))
            {
                var name = Path.GetFileName(path);
                files.Add(new SaveableFile<T>(default, directory, name.Substring(0, name.Length - extension.Length), extension));
            }
        }

        /// <summary>
        /// Reads a file into a new T without keeping it open; false leaves data at its default.
        /// </summary>
        public static bool LoadDataFromFile<T>(string fullPath, out T data) where T : new()
        {
            data = new T();
            if (!File.Exists(fullPath))
            {
                return false;
            }
            try
            {
                data = JsonUtility.FromJson<T>(File.ReadAllText(fullPath));
                return true;
            }
            catch (ArgumentException e)
            {
                Debug.LogWarning($"{fullPath}: {e.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// One JSON file (JsonUtility format) holding a T. The data's serialization callbacks run on
    /// every write and read.
    /// </summary>
    public class SaveableFile<T> where T : new()
    {
        public T saveData;

        private readonly string directory;
        private readonly string extension;
        private bool prettyPrint;
        // The text last read or written, which Modified compares against.
        private string lastJson;

        public string FileName { get; private set; }
        public string FullPath => Path.Combine(directory, FileName + extension);
        public bool Exists => File.Exists(FullPath);
        public bool Modified => saveData != null && ToJson() != lastJson;

        /// <summary>
        /// With save set, the file is written at once, so the data's OnBeforeSerialize captures
        /// its state now.
        /// </summary>
        public SaveableFile(T data, string directory, string fileName, string extension, bool save = false, bool prettyPrint = false)
        {
            saveData = data;
            this.directory = directory;
            FileName = fileName;
            this.extension = extension;
            this.prettyPrint = prettyPrint;
            if (save)
            {
                Save();
            }
        }

        public string ToJson() => JsonUtility.ToJson(saveData, prettyPrint);

        public void Save()
        {
            Directory.CreateDirectory(directory);
            var json = ToJson();
            File.WriteAllText(FullPath, json);
            lastJson = json;
        }

        public void SaveFromData(T data)
        {
            saveData = data;
            Save();
        }

        /// <summary>
        /// With overwrite, the file is read into the current data object so references to it
        /// stay valid; otherwise into a new T. False when the file is missing or unreadable.
        /// </summary>
        public bool Load(bool overwrite = true)
        {
            if (!Exists)
            {
                return false;
            }
            var json = File.ReadAllText(FullPath);
            object data = overwrite && saveData != null ? saveData : new T();
            try
            {
                JsonUtility.FromJsonOverwrite(json, data);
            }
            catch (ArgumentException e)
            {
                Debug.LogWarning($"{FullPath}: {e.Message}");
                return false;
            }
            saveData = (T)data;
            lastJson = json;
            // Compact JSON has no line breaks (strings escape them), so the file keeps its format.
            prettyPrint = json.IndexOf('\n') >= 0;
            return true;
        }

        public void RenameFile(string newName)
        {
            var oldPath = FullPath;
            FileName = newName;
            if (File.Exists(oldPath))
            {
                File.Move(oldPath, FullPath);
            }
        }

        public void Delete()
        {
            if (Exists)
            {
                File.Delete(FullPath);
            }
            lastJson = null;
        }
    }
}
