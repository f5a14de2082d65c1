using System;
using System.Collections.Generic;
using System.IO;
using MileRel.Collections;
using MileRel.Collections.Serializable;
using MileRel.OnEvent;
using MileRel.SaveableFile;
using UnityEngine;
using Xunit;

public class SaveableFileTests
{
    [Serializable]
    public class Data : ISerializationCallbackReceiver
    {
        public int Value;
        [NonSerialized] public int Reads;

        public void OnBeforeSerialize() { }
        public void OnAfterDeserialize() => Reads++;
    }

    [Serializable]
    public class Holder
    {
        public SerializableDictionary<string, int> Map = new SerializableDictionary<string, int>();
        public StringIntDict Visits;
    }

    public class Counter : OnEvent
    {
        public int Calls;
        public override void OnEventFunc(EventData data) => Calls++;
    }

    [Fact]
    public void FilesSaveOpenRenameListAndDelete()
    {
        var dir = Path.Combine(Application.persistentDataPath, "h9-" + Guid.NewGuid().ToString("N"), "Saves");
        try
        {
            new SaveableFile<Data>(new Data { Value = 7 }, dir, "one", ".sav", true, true);
            SaveableFile.GetAllFilesAtPath<Data>(dir, ".sav", out var files);
            Assert.Equal("one", Assert.Single(files).FileName);

            var file = SaveableFile.Open<Data>(dir, "one", ".sav", true);
            Assert.Equal(7, file.saveData.Value);
            Assert.Equal(1, file.saveData.Reads);
            Assert.False(file.Modified);
            file.saveData.Value = 8;
            Assert.True(file.Modified);

            file.RenameFile("two");
            Assert.True(file.Exists);
            Assert.False(File.Exists(Path.Combine(dir, "one.sav")));
            Assert.True(file.Load());
            Assert.Equal(7, file.saveData.Value);

            file.Delete();
            SaveableFile.GetAllFilesAtPath<Data>(dir, ".sav", out files);
            Assert.Empty(files);
            Assert.False(SaveableFile.LoadDataFromFile<Data>(file.FullPath, out _));
        }
        finally { Directory.Delete(Path.GetDirectoryName(dir), true); }
    }

    [Fact]
    public void DictionariesSurviveJsonFields()
    {
        var holder = new Holder { Visits = new StringIntDict(new Dictionary<string, int> { ["Start"] = 2 }) };
        holder.Map.Add("a", 1);
        holder.Map.Add("b", 2);

        var copy = JsonUtility.FromJson<Holder>(JsonUtility.ToJson(holder));

        Assert.Equal(2, copy.Map.Count);
        Assert.Equal(2, copy.Map["b"]);
        Assert.Equal(2, copy.Visits.ToDictionary()["Start"]);
    }

    [Fact]
    public void OnEventDispatchesItsFollowUpUnlessDelayed()
    {
        Host.Reset();
        var go = new GameObject("obj");
        var onEvent = go.AddComponent<Counter>();
        onEvent.ListenEventName = "Go";
        onEvent.dispatchEventData = new EventsWithData("Done", null, null);
        int done = 0;
        EventSystem.Connect(go, "Done", () => done++);

        EventSystem.DispatchEvent(go, "Go");
        Assert.Equal((1, 1), (onEvent.Calls, done));

        onEvent.delayedDispatch = true;
        EventSystem.DispatchEvent(go, "Go");
        Assert.Equal((2, 1), (onEvent.Calls, done));
        onEvent.DispatchEvent();
        Assert.Equal(2, done);
    }
}
