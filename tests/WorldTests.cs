using System.Collections.Generic;
using System.Linq;
using MileRel.Pelbelia;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.UI;
using MileRel.Pelbelia.UI.ScriptedUI;
using MileRel.Pelbelia.Yarn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using WorldTime = MileRel.Pelbelia.ScriptableObjects.WorldManager.WorldTime;

public class WorldTests
{
    static List<string> RecordTimes(GameObject session)
    {
        var seen = new List<string>();
        foreach (var name in new[] { "PreTimePassed", "TimePassed", "WorldTimeUpdated" })
            EventSystem.Connect(session, name, data => seen.Add(name + ":" + (WorldTime)(data as EventData<WorldTime>)));
        EventSystem.Connect(session, "NextDayStarted", data => seen.Add("NextDayStarted:" + (int)(data as IntEvent)));
        return seen;
    }

    static Sprite NewSprite() => Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);

    [Fact]
    public void ProgressTimeFadesThroughTheTimesOfDayIntoTheNextDay()
    {
        var session = RoomScene.Boot();
        var fader = RoomScene.PersistentUI(uiOn: true, commands: true);
        var world = WorldManager.Instance;
        var globals = GameGlobals.Instance;
        globals.MorningSky = NewSprite();
        globals.NightSky = NewSprite();
        world.CurrentDay = 3;
        world.CurrentTime = WorldTime.Afternoon;
        var sky = new GameObject("Sky").AddComponent<RoomSky>();
        var nights = 0;
        var clock = new GameObject("Clock").AddComponent<CallUnityEventsOnTimeChange>();
        clock.OnNight.AddListener(() => nights++);
        var seen = RecordTimes(session);

        world.ProgressTime(null, 0.5f);
        Assert.True(WorldManager.PassingTime);
        Assert.False(UIVisibilityController.IsUIOn);
        Host.RunFrames(15);
        Assert.InRange(fader.FadeInOutSprite.color.a, 0.1f, 0.9f);
        Assert.True(RoomScene.Run(() => !WorldManager.PassingTime));
        Assert.Equal(new[] { "WorldTimeUpdated:Night", "PreTimePassed:Night", "TimePassed:Night" }, seen);
        Assert.Equal("Night", VariableStorage.GetVariable("CurrentTime").AsString);
        Assert.Equal(1, nights);
        Assert.Same(globals.NightSky, sky.GetComponentInChildren<SpriteRenderer>().sprite);
        Assert.Equal(globals.NightLighting, globals.CurrentLightingColor);
        Assert.Equal(fader.InitialFadeDuration, fader.FadeDuration);
        Assert.True(PauseMenuManager.IsPauseMenuEnabled);

        seen.Clear();
        world.ProgressTime(null);
        Assert.True(RoomScene.Run(() => !WorldManager.PassingTime));
        Assert.Equal(new[] { "WorldTimeUpdated:Morning", "NextDayStarted:4", "PreTimePassed:Morning", "TimePassed:Morning" }, seen);
        Assert.Equal(4, VariableStorage.GetVariable("CurrentDay").AsNumber);
        Assert.Same(globals.MorningSky, sky.GetComponentInChildren<SpriteRenderer>().sprite);
        RoomScene.NoErrors();
    }

    [Fact]
    public void ProgressTimeStillPassesWhenTheScreenIsAlreadyDark()
    {
        var session = RoomScene.Boot();
        var fader = RoomScene.PersistentUI(commands: true);
        WorldManager.Instance.CurrentTime = WorldTime.Morning;
        fader.FadeOut();
        Host.RunFrames(20);
        var seen = RecordTimes(session);
        WorldManager.Instance.ProgressTime("");
        Assert.True(RoomScene.Run(() => !WorldManager.PassingTime));
        Assert.Equal(WorldTime.Afternoon, WorldManager.Instance.CurrentTime);
        Assert.Contains("TimePassed:Afternoon", seen);
        RoomScene.NoErrors();
    }

    [Fact]
    public void ProgressTimeWithARoomPassesTimeOnceWhileTheRoomLoads()
    {
        var session = RoomScene.Boot();
        RoomScene.PersistentUI(commands: true);
        RoomScene.AddScene("Farm", "Barn", "Field");
        RoomScene.Enter("Barn");
        WorldManager.Instance.CurrentTime = WorldTime.Morning;
        var seen = RecordTimes(session);
        var rooms = RoomScene.Record(session, "PreRoomLoaded", "RoomLoaded");
        EventSystem.Connect(session, "TimePassed", () => seen.Add("in " + RoomLoader.CurrentRoom.Name + " after " + string.Join(",", rooms)));

        WorldManager.Instance.ProgressTime("Field");
        Assert.True(RoomScene.Run(() => rooms.Contains("RoomLoaded") && !WorldManager.PassingTime));
        Assert.Equal(new[] { "WorldTimeUpdated:Morning", "WorldTimeUpdated:Afternoon", "PreTimePassed:Afternoon", "TimePassed:Afternoon", "in Field after PreRoomLoaded,RoomLoaded" }, seen);
        RoomScene.NoErrors();
    }

    [Fact]
    public void WorldVariableHoldersKeepOrDropTheirVariablesOnDialogueCloseAndReset()
    {
        var session = RoomScene.Boot();
        VariableStorage.SetVariable("$Temp.Choice", new Yarn.Value(1));
        VariableStorage.SetVariable("$PTemp.Kept", new Yarn.Value(2));
        VariableStorage.SetVariable("$Date.AB_Date_Walk", new Yarn.Value(true));
        EventSystem.DispatchEvent(session, "DialogueClosed");
        Assert.False(VariableStorage.TryGetVariable("$Temp.Choice", out _));
        Assert.Equal(2, VariableStorage.GetVariable("$PTemp.Kept").AsNumber);
        Assert.True(WorldManager.Instance.CompletedDates.GetValue("AB_Date_Walk").AsBool);

        VariableStorage.SetVariable("$Temp.Choice", new Yarn.Value(1));
        WorldManager.Instance.ResetToDefault();
        Assert.False(VariableStorage.TryGetVariable("$Temp.Choice", out _));
        RoomScene.NoErrors();
    }

    [Fact]
    public void DatesArePickedByChanceStartedAndEnded()
    {
        var session = RoomScene.Boot();
        RoomScene.PersistentUI();
        VariableStorage.SetVariable("DisableAutosave", new Yarn.Value(true));
        var character = ScriptableObject.CreateInstance<CharacterSettings>();
        JsonUtility.FromJsonOverwrite("{\"_YarnInitials\":\"DT\"}", character);
        // Made empty, the character could not register its variables under its initials; a loaded asset has them.
        RoomScene.Errors.Clear();
        DateInfo Date(string name, string chance, params DateInfo[] required)
        {
            var template = ScriptableObject.CreateInstance<DateInfo>();
            template.Character = character;
            template.DynamicConditions = chance;
            template.RequiredDates.AddRange(required);
            var date = Object.Instantiate(template);
            date.name = name;
            return date;
        }
        var picnic = Date("Picnic" + System.Guid.NewGuid().ToString("N"), "1");
        var dance = Date("Dance" + System.Guid.NewGuid().ToString("N"), "100", picnic);
        EventSystem.DispatchEvent(session, "WorldManagerLoaded");
        Assert.Equal(new[] { picnic, dance }, character.AvailableDates);
        Assert.Equal(0, dance.GetChance());

        character.PickNewDate();
        Assert.Same(picnic, character.CurrentDate);
        Assert.True(character.LocalVariables.GetValue("LockDate").AsBool);
        picnic.Start();
        // An unknown name leaves the running date as it is.
        character.PickDateByName("Nope");
        Assert.Equal((picnic.DateName, true), (VariableStorage.GetVariable("CurrentDate").AsString, character.LocalVariables.GetValue("LockDate").AsBool));
        picnic.End();
        Assert.True(picnic.IsCompleted);
        Assert.Equal(0, picnic.GetChance());
        Assert.Equal(new[] { dance }, character.AvailableDates);

        character.LocalVariables.SetValue("LockDate", new Yarn.Value(false));
        character.PickNewDate();
        Assert.Same(dance, character.CurrentDate);
        Assert.False(VariableStorage.TryGetVariable("CurrentDate", out _));
        VariableStorage.RemoveVariable("DisableAutosave");
        RoomScene.NoErrors();
    }

    [Fact]
    public void GameGlobalsRestoreTheirLabelsAndSpawnConfirmations()
    {
        RoomScene.Boot();
        var template = ScriptableObject.CreateInstance<GameGlobals>();
        template.Labels.Add(new CustomName { TagName = "Home", ActualName = "Cottage" });
        var globals = Object.Instantiate(template);
        globals.Labels[0].ActualName = "Manor";
        globals.ResetToDefault();
        Assert.Equal("Cottage", globals.Labels[0].ActualName);

        var canvas = new GameObject("Canvas") { tag = "MainCanvas" };
        canvas.AddComponent<Canvas>();
        var popup = Host.NewAsset("Popup").AddComponent<ConfirmationObject>();
        var title = new GameObject("Title");
        title.transform.SetParent(popup.transform);
        popup.Title = title.AddComponent<TextMeshProUGUI>();
        popup.ButtonParent = popup.transform;
        var label = new GameObject("Label");
        label.transform.SetParent(Host.NewAsset("Button").transform);
        label.AddComponent<TextMeshProUGUI>();
        popup.ButtonPrefab = label.transform.parent.gameObject.AddComponent<Button>();
        GameGlobals.Instance.ConfirmationPrefab = popup;
        bool yes = false;
        var asked = GameGlobals.SpawnYesNoConfirmation("Leave?", () => yes = true);
        Assert.Equal("Leave?", asked.Title.text);
        var buttons = asked.GetComponentsInChildren<Button>();
        Assert.Equal(new[] { "Yes", "No" }, buttons.Select(b => b.GetComponentInChildren<TMP_Text>().text));
        buttons[0].onClick.Invoke();
        Host.RunFrame();
        Assert.True(yes);
        Assert.False(asked);
        Assert.Single(GameGlobals.SpawnOkConfirmation("Saved").GetComponentsInChildren<Button>());
        RoomScene.NoErrors();
    }

    [Fact]
    public void WithNoRemoteValuesTheLocalVersionStandsAndTheGameIsNotLocked()
    {
        RoomScene.Boot();
        var label = new GameObject("Version");
        label.SetActive(false);
        var version = label.AddComponent<GameVersionScript>();
        version.VersionText = label.AddComponent<TextMeshProUGUI>();
        version.VersionText.text = "Version {0}";
        bool locked = false;
        label.AddComponent<GameLocker>().onGameLocked.AddListener(() => locked = true);
        label.SetActive(true);
        Unity.Services.RemoteConfig.RuntimeConfig config = null;
        ConfigManager.GetApplicationConfig(c => config = c);
        Assert.True(RoomScene.Run(() => config != null && version.VersionText.text != "Version {0}"));
        Host.RunFrames(5);
        Assert.Equal($"Version {GameGlobals.CurrentVersion}", version.VersionText.text);
        Assert.Null(label.GetComponent<MileRel.OnEvent.OpenUrlOnEvent>());
        Assert.Equal(Unity.Services.RemoteConfig.ConfigOrigin.Default, config.origin);
        Assert.False(locked);
        RoomScene.NoErrors();
    }
}
