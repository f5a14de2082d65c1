using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MileRel.GameSession;
using MileRel.Pelbelia;
using MileRel.Pelbelia.Animations;
using MileRel.Pelbelia.AnimatorBehaviours;
using MileRel.Pelbelia.AnimatorUtils;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.Utility;
using MileRel.Pelbelia.Yarn;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// Characters, poses and character nodes as the game's scenes hold them: a DialogueManager with the
/// scripts, characters in AssetManager.Characters with their pose prefabs in the catalogue, loaded by a
/// Settings object, and CharacterNodes in the scene.
/// </summary>
public class CharacterTests
{
    static readonly List<string> Errors = new List<string>();
    static CharacterTests() => Application.logMessageReceived += (m, st, t) => { if (t == LogType.Error || t == LogType.Exception) Errors.Add(m); };

    static void AddToDatabase(AssetReferenceDatabase db, string label, string key, Object asset)
    {
        ((IDictionary)typeof(AssetReferenceDatabase).GetField("AssetMap", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(db))[label] = new AssetReferenceObject(key);
        Addressables.Register(key, asset);
    }

    /// <summary>Boots the game with the dialogue object, whose scripts are this one only, and waits until they are loaded.</summary>
    static GameObject Stage(string script)
    {
        var session = BootedGame.Fresh();
        JsonUtility.FromJsonOverwrite("{\"YarnScripts\":{\"AssetMap\":{\"keys\":[],\"values\":[]}}}", AssetManager.Instance);
        AddToDatabase(AssetManager.Instance.YarnScripts, "CharacterTests", "yarn/" + Guid.NewGuid(), new TextAsset(script ?? "title: Nothing\n---\n===\n"));
        bool done = false;
        EventRoutine.Create(session, "AllTextsLoaded", () => done = true);
        var dialogue = new GameObject("DialogueManager");
        dialogue.SetActive(false);
        dialogue.AddComponent<DialogueManager>().VariableStorageObject = dialogue.AddComponent<VariableStorageManager>();
        dialogue.SetActive(true);
        Assert.True(Host.RunUntil(() => { System.Threading.Thread.Sleep(1); return done; }, 3000), "the scripts did not load");
        return session;
    }

    /// <summary>Puts the characters into AssetManager.Characters and the catalogue, then loads them through a Settings object.</summary>
    static void Load(GameObject session, params CharacterSettings[] characters)
    {
        foreach (var c in characters)
            AddToDatabase(AssetManager.Instance.Characters, c.YarnInitials, "character/" + c.YarnInitials + Guid.NewGuid(), c);
        bool done = false;
        EventRoutine.Create(session, "AllCharactersLoaded", () => done = true);
        new GameObject("Settings").AddComponent<Settings>();
        // The game's own Settings may still be loading and refilling the same map.
        Assert.True(Host.RunUntil(() => done && characters.All(Settings.CharacterList.Contains), 100), "the characters did not load");
        Host.RunFrames(5);
        Errors.Clear();
    }

    /// <summary>A character asset as loaded: its fields filled before OnEnable; poses map to prefabs registered under their ids.</summary>
    static CharacterSettings Character(string initials, params (string pose, GameObject prefab)[] poses)
    {
        var template = new CharacterSettings();
        var json = "{'_YarnInitials':'@','_FirstName':{'Tag':'@_F','Name':'Ann'},'_LastName':{'Tag':'@_L','Name':'Lee'},'_Nickname':{'Tag':'@_N','Name':'Annie'},'_NameColor':{'r':1,'g':0,'b':0,'a':1},"
            + "'PoseDatabase':{'AssetMap':{'keys':[" + string.Join(",", poses.Select(p => "'" + p.pose + "'")) + "],'values':["
            + string.Join(",", poses.Select(p => "{'m_AssetGUID':'" + p.prefab.GetComponent<UniqueIdentifier>().Id + "'}")) + "]}}}";
        JsonUtility.FromJsonOverwrite(json.Replace('\'', '"').Replace("@", initials), template);
        var c = Object.Instantiate(template);
        c.name = initials;
        return c;
    }

    /// <summary>A pose prefab: a BasicCharacter with an Animator and a sprite child, found by its UniqueIdentifier.</summary>
    static GameObject Prefab(string id)
    {
        var p = Host.NewAsset(id);
        p.AddComponent<Animator>();
        p.AddComponent<BasicCharacter>();
        p.AddComponent<UniqueIdentifier>().Id = id + Guid.NewGuid();
        var child = Host.NewAsset("Sprite");
        child.transform.SetParent(p.transform, false);
        child.AddComponent<SpriteRenderer>();
        Addressables.Register(p.GetComponent<UniqueIdentifier>().Id, p);
        return p;
    }

    static CharacterNode Node(string name, CharacterNode.NodeType type, Vector3 position, string fields = "")
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = position;
        var node = go.AddComponent<CharacterNode>();
        JsonUtility.FromJsonOverwrite("{\"_TypeOfNode\":" + (int)type + fields + "}", node);
        go.SetActive(true);
        return node;
    }

    static GameObject Instance(string initials) => PoseManager.GetNodeByInitials(initials)?.CharacterInstance;
    static SpriteRenderer Sprite(string initials) => Instance(initials).GetComponentInChildren<SpriteRenderer>();

    static StartDialogueOnInventoryObjectUse.ObjectEventPair Pair(string item, string node) => new StartDialogueOnInventoryObjectUse.ObjectEventPair { ObjectName = item, NodeName = node };

    [Fact]
    public void CharactersLoadWithTheirNamesTagsVoiceDatesAndSetupNode()
    {
        var session = Stage("title: Setup_QA\n---\n<<set $QA.Mood to \"happy\">>\n===\n");
        var qa = Character("QA", ("Default", Prefab("QA_Default")));
        var date = ScriptableObject.CreateInstance<DateInfo>();
        date.name = "Picnic";
        date.Character = qa;
        AddToDatabase(AssetManager.Instance.Dates, "QA_Picnic", "date/" + Guid.NewGuid(), date);
        var voice = Object.Instantiate(new CharacterVoice { name = "QAVoice" });
        qa.Voice = voice;
        Load(session, qa);

        Assert.Same(qa, Settings.GetCharacterSettings("QA"));
        VariableStorage.SetVariable("$CurrentCharacter", new Yarn.Value("QA"));
        Assert.Same(qa, Settings.GetCharacterSettings("CC"));
        VariableStorage.RemoveVariable("$CurrentCharacter");
        Assert.Equal("happy", VariableStorage.GetVariable("$QA.Mood").AsString);
        Assert.Contains(date, qa.AvailableDates);
        Assert.Equal("QA_Date_Picnic", date.DateName);
        Assert.Same(voice, CharacterVoice.AllVoices[VariableStorage.GetVariable("$QA.VoiceName").AsString]);
        Assert.Equal("<color=#FF0000FF>Ann</color> <color=#FF0000FF>Lee</color>", qa.FullName);
        Assert.Equal("<color=#FF0000FF>Ann Lee</color>", CustomTags.CustomTagsList["QA_F+QA_L"].GetFullTag());
        Assert.Equal("<color=#FF0000FF>Annie</color>", CustomTags.CustomTagsList["QA_N"].GetFullTag());

        qa.Rename("Bo");
        qa.NameColor = Color.blue;
        Assert.Equal(("<color=#0000FFFF>Bo</color>", "<color=#0000FFFF>hi</color>", true),
            (CustomTags.CustomTagsList["QA_F+QA_L"].GetFullTag(), qa.ColorTextToCharacter("hi"), qa.HasBeenRenamed));
        qa.ResetNamesToDefault();
        Assert.Equal(("<color=#FF0000FF>Ann</color> <color=#FF0000FF>Lee</color>", false), (qa.FullName, qa.HasBeenRenamed));
        Assert.Empty(Errors);
    }

    [Fact]
    public void ResetVariablesRestoresTheSetupStateAndKeepsTheDefaultsApart()
    {
        var session = Stage("title: Setup_QB\n---\n<<set $QB.Mood to \"happy\">>\n===\n");
        var qb = Character("QB", ("Default", Prefab("QB_Default")));
        Load(session, qb);
        qb.AddPersistentPose("QB_Room", "Default", "QB_Chat", setPose: false);
        EventSystem.DispatchEvent(session, "AllTextsInitialized");
        VariableStorage.SetVariable("$QB.Mood", new Yarn.Value("sad"));
        qb.AddPersistentPose("QB_Hall", "Default", setPose: false);

        EventSystem.DispatchEvent(session, "ResetVariables");
        Assert.Equal("happy", VariableStorage.GetVariable("$QB.Mood")?.AsString);
        Assert.Equal(new[] { "QB_Room" }, qb.PersistentPoses.Select(p => p.NodeName));
        Assert.Equal(qb.NameColor, qb.Tags.WrappingColor);
        qb.ClearPersistentPoses();
        EventSystem.DispatchEvent(session, "ResetVariables");
        Assert.Equal(new[] { "QB_Room" }, qb.PersistentPoses.Select(p => p.NodeName));
        Assert.Empty(Errors);
    }

    [Fact]
    public void PoseManagerStagesACharacterWithFadesPosesAndOverrides()
    {
        var session = Stage(null);
        var prefab = Prefab("QC_Default");
        var dim = Host.NewAsset("Dim");
        dim.transform.SetParent(prefab.transform, false);
        dim.AddComponent<SpriteRenderer>().color = new Color(1, 1, 1, 0.5f);
        dim.AddComponent<MileRel.Pelbelia.Posing.SpriteRendererDefaults>();
        var glow = Host.NewAsset("Glow");
        glow.transform.SetParent(prefab.transform, false);
        glow.AddComponent<SpriteRenderer>();
        glow.AddComponent<MileRel.Pelbelia.Posing.IgnoreFadeChild>();
        var coat = Prefab("QC_Coat");
        var qc = Character("QC", ("Default", prefab), ("Coat", coat));
        Load(session, qc);
        Node("QC_Left", CharacterNode.NodeType.DialogueNode, new Vector3(2, 0, 0), ",\"FadeInDir\":1");
        Node("QC_Right", CharacterNode.NodeType.DialogueNode, new Vector3(-2, 0, 0));

        Assert.True(PoseManager.SetCharacterAtNode("QC", "QC_Left"));
        Host.RunFrames(2);
        var first = Instance("QC");
        var renderers = first.GetComponentsInChildren<SpriteRenderer>();
        Assert.True(first.transform.position.x < 0 && renderers[0].color.a < 0.2f, "it fades in from the left");
        Host.RunFrames(40);
        Assert.Equal((new Vector3(2, 0, 0), 1f, 0.5f, 0f), (first.transform.position, renderers[0].color.a, renderers[1].color.a, renderers[2].color.a));
        Assert.Equal("Default", VariableStorage.GetVariable("$QC.CurrentPose").AsString);

        PoseManager.SetCharacterPose("QC", "Smile");
        Assert.True(first.GetComponent<Animator>().GetBool("Smile"));
        PoseManager.SetCharacterPose("QC", "Coat");
        Host.RunFrames(40);
        Assert.False(first);
        Assert.Equal(coat.GetComponent<UniqueIdentifier>().Id, Instance("QC").GetComponent<UniqueIdentifier>().Id);

        PoseManager.SetCharacterColor("QC", Color.green, 0);
        PoseManager.SetCharacterAlpha("QC", 0.4f, 0);
        PoseManager.SetCharacterFlipX("QC", true);
        Assert.Equal((new Color(0, 1, 0, 0.4f), true), (Sprite("QC").color, Sprite("QC").flipX));
        Assert.Equal("#00FF00FF", VariableStorage.GetVariable("$QC.ColorOverride").AsString);

        PoseManager.MoveCharacter("QC", "QC_Right");
        Host.RunFrames(80);
        Assert.Equal(("QC_Right", new Vector3(-2, 0, 0)), (PoseManager.GetNodeByInitials("QC").NodeName, Instance("QC").transform.position));
        var moved = Instance("QC");
        PoseManager.ClearNode("QC_Right");
        Host.RunFrames(10);
        Assert.True(moved && Instance("QC") == null, "it fades out first");
        Host.RunFrames(40);
        Assert.False(moved);
        Assert.False(qc.LocalVariables.Contains("AlphaOverride"));

        // A pose whose state overrides its colour is cleared with the override holding a value.
        var controller = new RuntimeAnimatorController();
        controller.AddState("Stand", 1, ScriptableObject.CreateInstance<ScriptColorOverride>());
        prefab.GetComponent<Animator>().runtimeAnimatorController = controller;
        PoseManager.SetCharacterAtNode("QC", "QC_Left", instant: true);
        Host.RunFrames(2);
        PoseManager.SetCharacterAlpha("QC", 0.5f, 0);
        Host.RunFrames(2);
        moved = Instance("QC");
        PoseManager.ClearAllNodes(true);
        Host.RunFrames(3);
        Assert.False(moved);
        Assert.Empty(Errors);
    }

    [Fact]
    public void PoseClassCharacterShowsOnePoseClassAtATime()
    {
        var session = Stage(null);
        var prefab = Host.NewAsset("QI_Default");
        var id = "QI_Default" + Guid.NewGuid();
        prefab.AddComponent<UniqueIdentifier>().Id = id;
        Addressables.Register(id, prefab);
        var offset = Host.NewAsset("Offset");
        offset.transform.SetParent(prefab.transform, false);
        PoseClass Class(string name, params string[] poses)
        {
            var go = Host.NewAsset(name);
            go.transform.SetParent(offset.transform, false);
            var poseClass = go.AddComponent<PoseClass>();
            foreach (var pose in poses)
            {
                var child = Host.NewAsset(pose);
                child.transform.SetParent(go.transform, false);
                child.AddComponent<SpriteRenderer>();
                poseClass.Poses.Add(child);
            }
            return poseClass;
        }
        var character = prefab.AddComponent<PoseClassCharacter>();
        character.LocalOffset = offset.transform;
        character.PoseClasses.Add(Class("Body", "Stand", "Sit"));
        character.PoseClasses.Add(Class("Face", "Smile", "Frown"));
        Load(session, Character("QI", ("Stand", prefab)));
        Node("QI_Node", CharacterNode.NodeType.DialogueNode, Vector3.zero);

        PoseManager.SetCharacterAtNode("QI", "QI_Node", startingPose: "Stand");
        Host.RunFrames(40);
        var instance = Instance("QI").GetComponent<PoseClassCharacter>();
        SpriteRenderer Part(string name) => instance.GetComponentsInChildren<SpriteRenderer>(true).Single(r => r.name == name);
        Assert.Equal(("Stand", true, false, 1f, 0f), (instance.Pose, Part("Stand").gameObject.activeSelf, Part("Sit").gameObject.activeSelf, Part("Stand").color.a, Part("Smile").color.a));
        PoseManager.SetCharacterPose("QI", "Smile");
        Host.RunFrames(40);
        Assert.Equal(("Smile", 1f, 0f), (instance.Pose, Part("Smile").color.a, Part("Stand").color.a));
        PoseManager.SetCharacterColor("QI", Color.red, 0);
        PoseManager.SetCharacterAlpha("QI", 0.5f, 0);
        PoseManager.SetCharacterFlipX("QI", true);
        Host.RunFrame();
        Assert.Equal((new Color(1, 0, 0, 0.5f), true), (Part("Smile").color, instance.FlipX));
        Assert.Empty(Errors);
    }

    [Fact]
    public void PoseLoadsGoOnAfterFailedLoads()
    {
        var session = Stage(null);
        Load(session, Character("QD", ("Default", Prefab("QD_Default"))));
        Node("QD_Node", CharacterNode.NodeType.DialogueNode, Vector3.zero);
        for (int i = 0; i < 100; i++)
        {
            Assert.ThrowsAny<Exception>(() => PoseManager.SetCharacterAtNode("QD", "QD_Node", startingPose: "Missing"));
            PoseManager.SetCharacterAtNode("QD", "QD_Node");
            Assert.Null(PoseManager.GetNodeWithCharacter("QD"));
            PoseManager.ClearNode("QD_Node");
        }
        Host.RunFrames(2);
        PoseManager.SetCharacterAtNode("QD", "QD_Node", instant: true);
        Host.RunFrames(2);
        Assert.True(Instance("QD"));
        Assert.Empty(Errors);
    }

    [Fact]
    public void PersistentPoseWithoutItemDialoguesTakesANodeAnotherCharacterHoldsInTheSamePose()
    {
        var session = Stage(null);
        var qk = Character("QK", ("Default", Prefab("QK_Default")));
        Load(session, Character("QJ", ("Default", Prefab("QJ_Default"))), qk);
        Node("QK_Node", CharacterNode.NodeType.DialogueNode, Vector3.zero);
        PoseManager.SetCharacterAtNode("QJ", "QK_Node", instant: true);
        Host.RunFrames(2);
        qk.AddPersistentPose("QK_Node", "Default", "QK_Chat", instant: true);
        qk.EditPersistentPose("QK_Node", dialogueNode: "QK_Talk", setPose: false);
        Host.RunFrames(2);
        Assert.Equal("QK", PoseManager.GetNodeWithCharacter("QK")?.YarnInitials);
        qk.EditPersistentPose("QK_Node", dialogueNode: "QK_Talk", setPose: false);
        Assert.Equal("QK_Talk", Instance("QK").GetComponent<StartDialogueOnInventoryObjectUse>().NoItemDialogue);
        Assert.Empty(Errors);
    }

    [Fact]
    public void RoomNodeBuildsItemDialoguesAndGetsItsCharacterBackAfterADialogue()
    {
        var session = Stage(null);
        var qe = Character("QE", ("Default", Prefab("QE_Default")));
        Load(session, qe);
        var room = Node("QE_Room", CharacterNode.NodeType.RoomNode, new Vector3(1, 1, 0));
        Node("QE_Talk", CharacterNode.NodeType.DialogueNode, Vector3.zero);
        qe.AddPersistentPose("QE_Room", "Default", "QE_Chat", itemDialogues: new List<StartDialogueOnInventoryObjectUse.ObjectEventPair> { Pair("Key", "QE_Key") });
        Host.RunFrames(3);
        string Room() => Instance("QE").transform.parent?.name + " " + Instance("QE").transform.position + " " + Instance("QE").GetComponent<StartDialogueOnInventoryObjectUse>()?.NoItemDialogue + " "
            + string.Join(",", Instance("QE").GetComponent<StartDialogueOnInventoryObjectUse>()?.ItemDialoguePairs.Select(p => p.ObjectName + ">" + p.NodeName).Distinct() ?? new string[0]) + " " + Instance("QE").GetComponent<Collider2D>()?.enabled;
        Assert.Equal("QE_Room (1.00, 1.00, 0.00) QE_Chat Key>QE_Key True", Room());
        Assert.Equal("QE_Chat", VariableStorage.GetVariable("$QE.TalkNode").AsString);

        PoseManager.SetCharacterAtNode("QE", "QE_Talk");
        Host.RunFrames(40);
        Assert.Equal(("QE_Talk", "QE"), (PoseManager.GetNodeByInitials("QE").NodeName, room.StoredNodeInfo.YarnInitials));
        Assert.Null(Instance("QE").transform.parent);
        EventSystem.DispatchEvent(session, "DialogueClosed");
        Host.RunFrames(40);
        Assert.Equal("QE_Room (1.00, 1.00, 0.00) QE_Chat Key>QE_Key True", Room());
        Assert.False(room.StoredNodeInfo.IsOccupied);
        qe.EditPersistentPose("QE_Room", poseName: "Default", setPose: false, itemDialogues: new List<StartDialogueOnInventoryObjectUse.ObjectEventPair> { Pair("Key", "QE_Key") });
        Assert.Equal("QE_Room (1.00, 1.00, 0.00) QE_Chat Key>QE_Key True", Room());

        PoseManager.ClearAllNodes(true);
        EventSystem.DispatchEvent(session, "PreTimePassed");
        Host.RunFrames(2);
        Assert.Equal("QE_Room (1.00, 1.00, 0.00) QE_Chat Key>QE_Key True", Room());
        qe.RemovePersistentPoses(new[] { "QE_Room" }, true);
        PoseManager.ClearAllNodes(true);
        EventSystem.DispatchEvent(session, "PreRoomLoaded");
        Host.RunFrames(2);
        Assert.Null(Instance("QE"));
        Assert.Empty(Errors);
    }

    [Fact]
    public void NodeTransformationArgumentsMoveTheNodeFromItsStart()
    {
        BootedGame.Fresh();
        var node = Node("QF_Node", CharacterNode.NodeType.DialogueNode, new Vector3(1, 1, 0));
        var moves = new NodeTransformation();
        Assert.True(NodeTransformation.IsTransformationArgName("rotation-") && !NodeTransformation.IsTransformationArgName("size"));
        Assert.True(moves.ParseTransformationArg("position+", "(1, 0, 0)") && moves.ParseTransformationArg("position+", "(1, 0, 0)")
            && moves.ParseTransformationArg("rotation+", "(0, 0, 90)") && moves.ParseTransformationArg("scale", "(2, 2, 1)"));
        Assert.False(moves.ParseTransformationArg("size", "(1, 1, 1)") || moves.ParseTransformationArg("scale", "big"));
        node.ApplyTransformation(moves);
        Assert.Equal((new Vector3(3, 1, 0), 90f, new Vector3(2, 2, 1)), (node.transform.position, Mathf.Round(node.transform.eulerAngles.z), node.transform.localScale));

        var back = new NodeTransformation();
        Assert.True(back.ParseTransformationArg("position", "default") && back.ParseTransformationArg("rotation-", "(0, 0, 30)"));
        node.ApplyTransformation(back);
        Assert.Equal((new Vector3(1, 1, 0), 60f), (node.transform.position, Mathf.Round(node.transform.eulerAngles.z)));
        node.ResetTransform();
        Assert.Equal((Quaternion.identity, Vector3.one), (node.transform.rotation, node.transform.localScale));
    }
    [Fact]
    public void StagingAndAnimatorTriggersAreSavedAndRestoredWithAGame()
    {
        var session = Stage(null);
        var prefab = Prefab("QG_Default");
        prefab.AddComponent<SaveAnimationTrigger>();
        Load(session, Character("QG", ("Default", prefab)));
        Node("QG_Room", CharacterNode.NodeType.RoomNode, new Vector3(4, 0, 0));
        PoseManager.SetCharacterAtNode("QG", "QG_Room", instant: true);
        Host.RunFrames(2);
        PoseManager.SetCharacterAlpha("QG", 0.5f, 0);
        PoseManager.SetCharacterFlipX("QG", true);
        EventSystem.DispatchEvent(Instance("QG"), "SetTrigger", new StringEvent("Wave"));
        // A colour override that does not parse is not applied.
        VariableStorage.SetVariable("$QG.ColorOverride", new Yarn.Value("bogus"));
        // What a save holds of these, written as the save writes it.
        var save = new SaveGameManager.SaveFileInfo
        {
            PoseManagerJSON = JsonUtility.ToJson(PoseManager.Instance),
            CharacterNodes = SerializedBehaviour<CharacterNode>.GetSerializedObjects(),
            SavedAnimationTriggers = SerializedBehaviour<SaveAnimationTrigger>.GetSerializedObjects(),
            WorldManagerJSON = JsonUtility.ToJson(WorldManager.Instance),
            PlayerInventories = new InventoryManager.InventoryStorage(InventoryManager.Instance.Inventories),
            RoomInfoData = new SaveGameManager.SaveFileInfo.RoomInfo { CurrentRoomName = "QG_Nowhere", VisitedNodes = new MileRel.Collections.StringIntDict(new Dictionary<string, int>()), DialogueQueue = new List<string>() },
        };
        PoseManager.ClearAllNodes(true, false);
        Host.RunFrame();

        EventSystem.DispatchEvent(session, "GameLoaded", new EventData<SaveGameManager.SaveFileInfo>(save));
        EventSystem.DispatchEvent(session, "PreRoomLoaded");
        Host.RunFrames(3);
        SerializedBehaviour<SaveAnimationTrigger>.DeserializeObjects(save.SavedAnimationTriggers);
        Assert.Equal((new Vector3(4, 0, 0), 0.5f, true, true), (Instance("QG").transform.position, Sprite("QG").color.a, Sprite("QG").flipX, Instance("QG").GetComponent<Animator>().GetBool("Wave")));
        // With no Animator the trigger is still recorded.
        var still = new GameObject("QG_Still").AddComponent<SaveAnimationTrigger>();
        still.SetTrigger("Nod");
        Assert.Contains("\"Nod\"", JsonUtility.ToJson(still));
        Assert.Empty(Errors);
    }

    static T Behaviour<T>(Action<T> set) where T : StateMachineBehaviour
    {
        var b = ScriptableObject.CreateInstance<T>();
        set(b);
        return b;
    }

    [Fact]
    public void StateMachineBehavioursDriveTheirAnimator()
    {
        var session = BootedGame.Fresh();
        var controller = new RuntimeAnimatorController();
        controller.AddParameter("AutoChange", AnimatorControllerParameterType.Bool).defaultBool = true;
        controller.AddParameter("Old", AnimatorControllerParameterType.Trigger);
        controller.AddState("Idle", 1, ScriptableObject.CreateInstance<ResetTransform>(), ScriptableObject.CreateInstance<ResetTriggers>(),
            Behaviour<DispatchEvents>(b => { b.OnStateEnterEvents.Add(new DispatchEvents.EventInfo { EventName = "IdleIn" }); b.OnStateExitEvents.Add(new DispatchEvents.EventInfo { EventName = "IdleOut", Target = DispatchEvents.EventInfo.EventTarget.GameSession }); }),
            Behaviour<DelayedTrigger>(b => { b.DelayTime = 0.5f; b.TriggerNames.Add("Blink"); }),
            Behaviour<DelayedParameter>(b => { b.AfterAnimation = false; b.DelayTime = 0.2f; b.Parameters.Add(new SerializedAnimatorControllerParameter("Speed", 2f)); }),
            Behaviour<DelayedParameterRanges>(b => { b.AfterAnimation = false; b.DelayTime = 0; b.ParameterRanges.Add(new SerializedAnimatorControllerParameterRange { ParameterType = AnimatorControllerParameterType.Int, Name = "Mood", IntRange = new Vector2Int(2, 2) }); }),
            Behaviour<RandomTriggerOnTrigger>(b => { b.ListenTrigger = "Poke"; b.TriggerNames.Add("Jump"); }));
        controller.AddState("Walk", 1, ScriptableObject.CreateInstance<ResetTransform>(), ScriptableObject.CreateInstance<ScriptColorOverride>(),
            Behaviour<RandomNextState>(b => { b.MinNumberOfLoops = 1; b.MaxNumberOfLoops = 2; b.TriggerNames.Add("Run"); }));
        var go = new GameObject("Puppet");
        go.SetActive(false);
        go.transform.position = new Vector3(3, 0, 0);
        var anim = go.AddComponent<Animator>();
        anim.runtimeAnimatorController = controller;
        go.AddComponent<BasicCharacter>();
        var sprite = go.AddComponent<SpriteRenderer>();
        go.SetActive(true);
        var seen = new List<string>();
        EventSystem.Connect(go, "IdleIn", () => seen.Add("IdleIn"));
        EventSystem.Connect(session, "IdleOut", () => seen.Add("IdleOut"));
        anim.SetTrigger("Old");
        Errors.Clear();

        Host.RunFrames(2);
        Assert.Equal((false, 2, "IdleIn"), (anim.GetBool("Old"), anim.GetInteger("Mood"), string.Join(",", seen)));
        Host.RunFrames(15);
        Assert.Equal((2f, false), (anim.GetFloat("Speed"), anim.GetBool("Blink")));
        anim.SetTrigger("Poke");
        Host.RunFrame();
        Assert.Equal((true, false), (anim.GetBool("Jump"), anim.GetBool("Poke")));
        Host.RunFrames(80);
        Assert.True(anim.GetBool("Blink"));

        go.transform.position = new Vector3(5, 0, 0);
        anim.CrossFade("Walk", 0.5f);
        Host.RunFrames(2);
        Assert.Equal((new Vector3(5, 0, 0), Vector3.one), (go.transform.position, go.transform.localScale));
        EventSystem.DispatchEvent(go, "ChangeAlpha", new EventData<Animator, float>(anim, 0.3f));
        sprite.color = Color.white;
        Host.RunFrame();
        Assert.Equal(0.3f, sprite.color.a);
        // The loops are over after a second; the trigger waits for 75% of the next loop.
        Host.RunFrames(80);
        Assert.False(anim.GetBool("Run"));
        Host.RunFrames(30);
        Assert.Equal((true, "IdleIn,IdleOut"), (anim.GetBool("Run"), string.Join(",", seen)));
        anim.CrossFade("Idle", 0.5f);
        Host.RunFrames(40);
        sprite.color = Color.white;
        Host.RunFrame();
        Assert.Equal((new Vector3(3, 0, 0), 1f), (go.transform.position, sprite.color.a));
        Assert.Empty(Errors);
    }

    [Fact]
    public void SpriteFadeFollowsATransitionToItsEndAndRgbKeepsAlpha()
    {
        BootedGame.Fresh();
        var controller = new RuntimeAnimatorController();
        controller.AddState("Idle", 1);
        controller.AddState("Gone", 1);
        var go = new GameObject("Ghost");
        go.AddComponent<Animator>().runtimeAnimatorController = controller;
        var sprite = go.AddComponent<SpriteRenderer>();
        bool done = false;
        go.GetComponent<Animator>().CrossFade("Gone", 0.5f);
        go.AddComponent<ObjectActions>().StartCoroutine(ProgrammedAnimations.FadeSpriteWithAnimator(sprite, go.GetComponent<Animator>(), 0.25f, callback: () => done = true));
        Host.RunFrames(40);
        Assert.Equal((0.25f, true), (sprite.color.a, done));
        go.SetRGBAll(Color.red);
        Assert.Equal(new Color(1, 0, 0, 0.25f), sprite.color);
    }

    [Fact]
    public void LoadWithAssetKeysKeepsTheEntriesOfKeysItHolds()
    {
        var date = ScriptableObject.CreateInstance<DateInfo>();
        Resources.Add("QL_Date", date);
        var values = new Dictionary<DateInfo, int> { [date] = 5 };
        values.LoadWithAssetKeys("*", d => d == date, false);
        Assert.Equal(5, values[date]);
    }

    static AnimatorParameter Parameter(string name, AnimatorParameter.ParameterType type, float value) => new AnimatorParameter { parameterName = name, parameterType = type, parameterValue = value };

    [Fact]
    public void AnimatorComponentsSetParametersOnEvents()
    {
        var session = BootedGame.Fresh();
        var controller = new RuntimeAnimatorController();
        controller.AddLayer("Glow");
        var go = new GameObject("Door");
        go.SetActive(false);
        var anim = go.AddComponent<Animator>();
        anim.runtimeAnimatorController = controller;
        var set = go.AddComponent<SetAnimatorParametersOnEvent>();
        set.listenEventName = "Open";
        set.parametersToSet = new List<AnimatorParameter> { Parameter("Speed", AnimatorParameter.ParameterType.Float, 2.5f), Parameter("Count", AnimatorParameter.ParameterType.Int, 2.9f),
            Parameter("Lit", AnimatorParameter.ParameterType.Bool, 1), Parameter("Go", AnimatorParameter.ParameterType.Trigger, 1), Parameter("Stop", AnimatorParameter.ParameterType.Trigger, 0) };
        var conditional = go.AddComponent<SetYarnConditionalAnimatorParametersOnEvent>();
        conditional.listenEventName = "Open";
        conditional.comparisons = new List<SetYarnConditionalAnimatorParametersOnEvent.AnimationComparison>
        {
            new SetYarnConditionalAnimatorParametersOnEvent.AnimationComparison { variableName = "$QH_Open", layersToSet = new List<AnimatorLayerWeight> { new AnimatorLayerWeight { layerName = "Glow", layerWeight = 0.7f } }, parametersToSet = new List<AnimatorParameter> { Parameter("Ajar", AnimatorParameter.ParameterType.Bool, 1) } },
            new SetYarnConditionalAnimatorParametersOnEvent.AnimationComparison { variableName = "$QH_Locked", layersToSet = new List<AnimatorLayerWeight>(), parametersToSet = new List<AnimatorParameter> { Parameter("Rattle", AnimatorParameter.ParameterType.Trigger, 1) } },
        };
        go.AddComponent<InstantCompleteAnimatorOnEvent>().listenEventName = "Skip";
        go.SetActive(true);
        VariableStorage.SetVariable("$QH_Open", new Yarn.Value(true));
        VariableStorage.SetVariable("$QH_Locked", new Yarn.Value(false));
        anim.SetTrigger("Stop");
        Errors.Clear();

        EventSystem.DispatchEvent(go, "Open");
        Assert.Equal((2.5f, 2, true, true, false, true, 0.7f, false), (anim.GetFloat("Speed"), anim.GetInteger("Count"), anim.GetBool("Lit"), anim.GetBool("Go"), anim.GetBool("Stop"), anim.GetBool("Ajar"), anim.GetLayerWeight(1), anim.GetBool("Rattle")));
        EventSystem.DispatchEvent(go, "Skip");
        Assert.Equal(float.MaxValue, anim.GetFloat("InstantCompleteSpeed"));
        Host.RunFrames(2);
        Assert.Equal(1f, anim.GetFloat("InstantCompleteSpeed"));

        go.LerpToPosition(new Vector3(4, 0, 0));
        Host.RunFrames(3);
        Assert.InRange(go.transform.position.x, 0.01f, 3.9f);
        EventSystem.DispatchEvent(session, "LineStarted");
        Host.RunFrame();
        Assert.Equal(new Vector3(4, 0, 0), go.transform.position);
        Assert.Empty(Errors);
    }
}
