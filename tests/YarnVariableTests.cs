using System.Collections.Generic;
using System.Linq;
using MileRel.GameSession;
using MileRel.Pelbelia;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.Utility;
using MileRel.Pelbelia.Yarn;
using TMPro;
using UnityEngine;
using Xunit;
using Value = Yarn.Value;
using Cmp = MileRel.Pelbelia.Yarn.YarnComparison.ComparisonType;

/// <summary>The script functions, family by family, and the variable storage jobs, run through the game's DialogueManager.</summary>
public class YarnVariableTests
{
    /// <summary>The value of an expression, as a script line sets it.</summary>
    static Value Eval(string expression)
    {
        DialogueScene.Run("<<set $H13 to " + expression + ">>");
        return VariableStorage.GetVariable("H13");
    }

    static string S(string expression) => Eval(expression).AsString;

    [Fact]
    public void EventAndCommandFunctions()
    {
        DialogueScene.Make();
        DialogueScene.LoadCharacters(DialogueScene.Character("AN", "Ann"));
        var pong = DialogueScene.Record("Pong");
        var flash = DialogueScene.Record("TriggerFlash");
        var finished = DialogueScene.Record("CommandFinished");
        var click = DialogueScene.Record("Click");
        DialogueScene.Run("<<DispatchEventData(\"Pong\", 3)>>\n<<DispatchEventOnClick(\"Click\")>>\n<<Command(\"flash\")>>\n<<InstantCommand(\"flash\")>>\n"
            + "<<Commands(\"dispatchEvent Pong\", \"\")>>\n<<Command(\"AN\")>>");
        Assert.Equal(3f, ((Value)(EventData<Value>)pong[0]).AsNumber);
        Assert.Equal(2, pong.Count);
        Assert.Single(flash);
        Assert.Empty(click);
        Assert.Empty(finished);
        DialogueScene.NextLine();
        Assert.Equal(2, flash.Count);
        Assert.Single(click);
        Assert.Equal("Ann", DialogueManager.CharacterSpeaking.FirstName.Name);
        DialogueScene.NoErrors();
    }

    [Fact]
    public void RandomMathAndTimeFunctions()
    {
        DialogueScene.Make();
        Assert.Contains(S("RandomFrom(\"a\", \"b\")"), new[] { "a", "b" });
        DialogueScene.Run("<<set $idx to 0>>\n<<set $pick to RandomFromWithIndex($idx, \"a\", \"b\")>>");
        Assert.Equal(new[] { "a", "b" }[(int)VariableStorage.GetVariable("idx").AsNumber], VariableStorage.GetVariable("pick").AsString);
        Assert.Equal(new[] { "b", "c", "a" }, new[] { "1", "9", "-1" }.Select(i => S($"SelectIndexFrom({i}, \"a\", \"b\", \"c\")")));
        Assert.Equal(1f, Eval("RandomInt(1, 2)").AsNumber);
        Assert.Equal(2f, Eval("RandomFloat(2, 2)").AsNumber);
        Assert.Equal(new[] { 5f, 0f, 5f, 10f }, new[] { "Max(1, 5, 3)", "Min()", "ClampOver(3, 5)", "ClampUnder(12, 10)" }.Select(e => Eval(e).AsNumber));

        WorldManager.Instance.CurrentTime = WorldManager.WorldTime.Night;
        Assert.Equal("False True False False", string.Join(" ", new[] { "IsMorning()", "IsNight()", "IsAfternoon()", "IsPassingTime()" }.Select(S)));
        DialogueScene.NoErrors();
    }

    [Fact]
    public void DialogueAndSceneFunctions()
    {
        DialogueScene.Make("title: H13Other\n---\n<<set $ran to $ran + 1>>\nHi. #line:h13hi\n===\n");
        Host.RegisterScene("H13Scene", Host.NewAsset("H13Root"));
        Assert.Equal("True False", S("NodeExists(\"H13Other\")") + " " + S("NodeExists(\"Nope\")"));
        DialogueScene.Run("<<set $ran to 0>>\n<<ExecuteNode(\"H13Other\")>>\n<<ExecuteExistingNode(\"H13Other\")>>\n<<ExecuteLine(\"set $line to 4\")>>\n<<ExecuteRaw(\"<<set $raw to 5>>\")>>");
        Assert.Equal((2f, 4f, 5f), (VariableStorage.GetVariable("ran").AsNumber, VariableStorage.GetVariable("line").AsNumber, VariableStorage.GetVariable("raw").AsNumber));
        Assert.Equal(3f, Eval("ExecuteStatement(\"1 +\", 2)").AsNumber);
        Assert.Equal("Hi.", S("GetLineByTag(\"#line:h13hi\")"));
        Assert.Equal("False", S("IsGalleryScene()"));
        DialogueScene.Run("<<LoadScene(\"H13Scene\")>>");
        Assert.Equal("H13Scene", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        DialogueScene.Run("<<StartDialogue(\"H13Other\")>>");
        Assert.True(DialogueManager.Instance.IsDialogueRunning);
        Assert.Equal("H13Other", S("CurrentNodeName()"));
        DialogueScene.NoErrors();
    }

    [Fact]
    public void StringAndValueFunctions()
    {
        DialogueScene.Make();
        DialogueScene.Run("<<set $src to \"v\">>");
        Assert.Equal(new[] { "a1", "v", "x", "v", "ab", "y", "a-2", "c", "Go left", "L", "glad", "abc", "ABC", "True", "aXc" }, new[]
        {
            "Var(\"a\", 1)", "FromString(\"src\")", "Literal(\"x\")", "Clone($src)", "Cat(\"a\", \"b\")", "Cond(false, \"x\", \"y\")",
            "FormatString(\"{0}-{1}\", \"a\", 2)", "SplitStringReturnIndex(\"a,b;c\", \",;\", 2)", "ChoiceName(\"Go left | Label: L\")",
            "ChoiceLabel(\"Go left | Label: L\")", "ChoiceTagValue(\"x | Mood: glad\", \"Mood\")", "ToLower(\"ABC\")", "ToUpper(\"abc\")",
            "StringContains(\"abc\", \"b\")", "StringReplace(\"abc\", \"b\", \"X\")",
        }.Select(S));
        Assert.Equal("True", S("SavedVersionLessThanOrEqualTo(CurrentVersion())"));
        Assert.Equal(S("CurrentVersion()"), S("Version(CurrentVersion())"));
        DialogueScene.NoErrors();
    }

    [Fact]
    public void ArrayAndPriorityQueueFunctions()
    {
        DialogueScene.Make();
        var seen = new List<string>();
        foreach (var name in new[] { "E1", "E2" }) EventSystem.Connect(Game.GameSession, name, () => seen.Add(name));
        string Items(string name) => string.Join(",", YarnArrayStorage.GetYarnArrayFromName(name)?.Select(v => v.AsString) ?? new string[0]);
        Assert.Equal("Temp.list", S("YarnArray(\"Temp.list\", \"a\", \"b\", \"a\", \"c\")"));
        Assert.Equal(new[] { 4f, 5f, 1f, -1f }, new[] { "ArrayCount(\"Temp.list\")", "ArrayAddTo(\"Temp.list\", \"d\")", "ArrayIndexOf(\"Temp.list\", \"b\")", "ArrayIndexOf(\"Temp.list\", \"z\")" }.Select(e => Eval(e).AsNumber));
        Assert.Equal("True b", S("ArrayContains(\"Temp.list\", \"c\")") + " " + S("ArrayGetIndex(\"Temp.list\", 1)"));
        DialogueScene.Run("<<ArraySetIndex(\"Temp.list\", 1, \"B\")>>\n<<ArrayRemoveFrom(\"Temp.list\", \"a\")>>");
        Assert.Equal("B,a,c,d", Items("Temp.list"));
        Assert.Equal("d", S("ArrayRemoveIndex(\"Temp.list\", 3)"));
        DialogueScene.Run("<<ArrayRemoveAll(\"Temp.list\", \"a\", \"c\")>>\n<<ArrayTransform(\"Temp.list\", \"ToLower\", \"Temp.copy\")>>");
        Assert.Equal("B b", Items("Temp.list") + " " + Items("Temp.copy"));
        DialogueScene.Run("<<YarnArraySize(\"empty\", 2, 0)>>\n<<ArrayRemoveAll(\"empty\", 0)>>\n<<YarnArraySize(\"none\", 0)>>\n<<RemoveArray(\"Temp.copy\")>>");
        Assert.Equal(0f, Eval("ArrayCount(\"empty\")").AsNumber);
        Assert.Equal(Value.Type.Null, Eval("ArrayRandomFrom(\"none\")").type);
        Assert.Null(YarnArrayStorage.GetYarnArrayFromName("Temp.copy"));

        Assert.Equal(3f, Eval("PriorityQueueAddTo(YarnPriorityQueue(\"q\", \"E2\", \"E2\"), -1, \"E1\")").AsNumber);
        DialogueScene.Run("<<PriorityQueueApply(\"q\", \"DispatchEvent\")>>\n<<ConvertArrayToPriorityQueue(\"Temp.list\", \"q2\")>>\n<<YarnPriorityQueueSize(\"q3\", 2, 1)>>");
        Assert.Equal(new[] { "E1", "E2", "E2" }, seen);
        Assert.Equal(new[] { 3f, 1f, 2f }, new[] { "q", "q2", "q3" }.Select(q => Eval($"PriorityQueueCount(\"{q}\")").AsNumber));
        DialogueScene.Run("<<RemovePriorityQueue(\"q\")>>");
        Assert.Equal(0f, Eval("PriorityQueueCount(\"q\")").AsNumber);
        DialogueScene.NoErrors();
    }

    [Fact]
    public void InventoryPrefAndCharacterFunctions()
    {
        DialogueScene.Make();
        InventoryManager.SelectedObjectInfo = null;
        InventoryManager.Instance.Inventories = new Dictionary<string, SerializableInventory> { { InventoryManager.PlayerInventoryLabel, new SerializableInventory() } };
        var ann = DialogueScene.Character("AN", "Ann");
        DialogueScene.LoadCharacters(ann);
        var key = ScriptableObject.CreateInstance<InventoryObject>();
        (key.name, key.Stackable) = ("H13Key", true);
        DialogueScene.Catalogue(AssetManager.Instance.InventoryObjects, key);
        DialogueScene.Run("<<addItem H13Key count=3>>\n<<addItem H13Key label=H13Shop>>\n<<setPlayerPref H13Pref 3>>");
        DialogueScene.NextLine();
        Host.RunFrames(2);
        DialogueScene.Run("<<removeItem H13Key>>");
        DialogueScene.NextLine();
        Assert.Equal("2 True False 1 True  ", string.Join(" ", new[] { "ItemCount(\"H13Key\")", "HasItem(\"H13Key\")", "HasItem(\"Nope\")",
            "ShopItemCount(\"H13Shop\", \"H13Key\")", "ShopHasItem(\"H13Shop\", \"H13Key\")", "ShopDisplayName(\"Nope\")", "SelectedItem()" }.Select(S)));
        Assert.Equal("3", S("PlayerPref(\"H13Pref\")"));
        Assert.Equal("FF0000FF ", S("GetCharacterColor(\"AN\")") + " " + S("GetCharacterColor(\"ZZ\")"));
        Assert.Contains("hi", S("ColorTextToCharacter(\"AN\", \"hi\")"));
        Assert.Equal("False ", S("IsCharacterActive(\"AN\")") + " " + S("GetCharacterNode(\"AN\")"));
        DialogueScene.Run("<<removeItem H13Key count=2>>");
        DialogueScene.NextLine();
        Assert.Equal(0, InventoryManager.Instance.Inventories[InventoryManager.PlayerInventoryLabel].Count);
        DialogueScene.NoErrors();
    }

    [Fact]
    public void StorageRoutesNamesByTheirHolder()
    {
        DialogueScene.Make();
        var ann = DialogueScene.Character("AN", "Ann");
        DialogueScene.LoadCharacters(ann);
        DialogueScene.Run("<<set $plain to 1>>\n<<set $Yarn.y to 2>>\n<<set $Temp.t to 3>>\n<<set $DTemp.d to 4>>\n<<set $PTemp.p to 5>>\n<<set $Date.x to 6>>\n"
            + "<<set $Prefs.H13n to 7>>\n<<set $Prefs.H13b to \"true\">>\n<<set $AN.mood to \"glad\">>\n<<set $CurrentCharacter to \"AN\">>\n<<set $Nobody.x to 1>>");
        Assert.Equal(new[] { 1f, 2f }, new[] { "plain", "y" }.Select(n => WorldManager.Instance.GlobalVariables.GetValue(n).AsNumber));
        foreach (var (holder, name, value) in new[] { ("Temp", "t", 3f), ("DTemp", "d", 4f), ("PTemp", "p", 5f), ("Date", "x", 6f), ("Prefs", "H13n", 7f) })
        {
            Assert.True(VariableStorageManager.TryGetVariableHolder(holder, out var storage));
            Assert.True(storage.TryGetValue(name, out var stored));
            Assert.Equal(value, stored.AsNumber);
        }
        Assert.Equal("7 True", PlayerPrefs.GetString("H13n") + " " + S("$Prefs.H13b && true"));
        Assert.Equal("glad glad", ann.LocalVariables.GetValue("mood").AsString + " " + S("$CC.mood"));
        Assert.Equal(Value.Type.Null, Eval("$Nobody.x").type);
        DialogueScene.Run("<<remove Nobody.x,plain>>");
        Assert.False(VariableStorage.TryGetVariable("plain", out _));

        VariableStorage.SetVariable("$copy", new Value { type = Value.Type.Var, variableName = "y" });
        Assert.Equal(2f, VariableStorage.GetVariable("copy").AsNumber);
        Assert.Throws<System.MemberAccessException>(() => VariableStorage.SetVariable("$copy", new Value { type = Value.Type.Var, variableName = "gone" }));
        VariableStorageManager.Instance.Clear();
        Assert.False(VariableStorage.TryGetVariable("y", out _));
        DialogueScene.NoErrors();
    }

    [Fact]
    public void SavedStoragesKeepTheirValuesAndPrefsKeepTheirType()
    {
        DialogueScene.Make();
        var storage = new VariableStorage();
        storage.SetValue("a", new Value("x"));
        Assert.Equal("x", JsonUtility.FromJson<VariableStorage>(JsonUtility.ToJson(storage)).GetValue("a").AsString);
        DialogueScene.Run("<<YarnArray(\"Temp.arr\", 1, 2)>>\n<<YarnPriorityQueue(\"Temp.q\", \"a\")>>\n<<set $Temp.old to 1>>");
        Assert.True(VariableStorageManager.TryGetYarnArrayHolder("Temp", out var arrays));
        var copy = JsonUtility.FromJson<YarnArrayStorage>(JsonUtility.ToJson(arrays));
        Assert.Equal(2, copy.GetArray("arr").Count);
        Assert.Equal(1, copy.GetPriorityQueue("q").Count);
        VariableStorage.GetVariable("Temp.old").type = Value.Type.Float;
        VariableStorageManager.UpgradeFromV5_3_0();
        Assert.Equal((Value.Type.Number, 1f), (VariableStorage.GetVariable("Temp.old").type, VariableStorage.GetVariable("Temp.old").numberValue));

        PlayerPrefsManager.Set("H13num", new Value(2.5f));
        PlayerPrefsManager.Set("H13bool", new Value(true));
        PlayerPrefsManager.Set("H13str", new Value("s"));
        Assert.Equal(new[] { Value.Type.Number, Value.Type.Bool, Value.Type.String, Value.Type.Null },
            new[] { "H13num", "H13bool", "H13str", "H13none" }.Select(n => PlayerPrefsManager.Get(n).type));
        Assert.Equal(2.5f, PlayerPrefsManager.Get("H13num").AsNumber);
        DialogueScene.NoErrors();
    }

    [Fact]
    public void YarnVariableAndComparisonReadTheStorage()
    {
        DialogueScene.Make();
        var go = new GameObject("Bound");
        go.SetActive(false);
        var bound = go.AddComponent<YarnVariable>();
        bound.VariableName = "$yv";
        bound.SetOnAwake = true;
        bound.DefaultValue = new Value(5);
        go.SetActive(true);
        Host.RunFrame();
        Assert.Equal(5, bound.IntValue);
        bound.StringValue = "s";
        Assert.Equal("s", VariableStorage.GetVariable("yv").AsString);
        bound.VariableName = "$missing";
        Assert.Equal((false, 0f, 0), (bound.BoolValue, bound.FloatValue, bound.IntValue));

        VariableStorage.SetVariable("$n", new Value(5));
        bool Compare(float value, Cmp type, string name = "$n", bool useDefault = true) => new YarnComparison(new Value(value), type, name).Evaluate(useDefault);
        Assert.Equal(new[] { true, true, false, true, false, false },
            new[] { Cmp.LessThan, Cmp.LessThanOrEqualTo, Cmp.EqualTo, Cmp.NotEqualTo, Cmp.GreaterThanOrEqualTo, Cmp.GreaterThan }.Select(t => Compare(3, t)));
        Assert.True(Compare(0, Cmp.EqualTo, "$absent"));
        Assert.False(Compare(0, Cmp.EqualTo, "$absent", false));
        DialogueScene.NoErrors();
    }

    [Fact]
    public void VariableOnEventComponents()
    {
        DialogueScene.Make("title: H13Talk\n---\nHello.\n===\n");
        var go = new GameObject("Switch");
        go.SetActive(false);
        var set = go.AddComponent<SetYarnVariableOnEvent>();
        (set.listenEventName, set.VariableName, set.Value) = ((Events)"Go", "$onev", new Value("x"));
        var cycle = go.AddComponent<CycleYarnVariableOnEvent>();
        (cycle.listenEventName, cycle.VariableName, cycle.VariableList) = ((Events)"Go", "$cyc", new List<Value> { new Value(1), new Value(2) });
        var label = go.AddComponent<TextMeshProUGUI>();
        label.text = "n={0}";
        var format = go.AddComponent<FormatStringFromYarnVariablesOnEvent>();
        (format.listenEventName, format.UpdateOnEnable, format.VariableNames) = ((Events)"Go", false, new List<string> { "$cyc" });
        format.StringProp.SetTargetObject(label, UnityPropertyDelegate.TargetObjectType.Component);
        format.StringProp.SetMemberInfo(typeof(TMP_Text).GetProperty(nameof(TMP_Text.text)));
        var condition = go.AddComponent<DispatchYarnConditionalEventOnEvent>();
        (condition.listenEventName, condition.VariableName, condition.Value) = ((Events)"Go", "$cyc", new Value(1));
        var remove = go.AddComponent<RemoveYarnVariablesOnEvent>();
        (remove.listenEventName, remove.VariableNames) = ((Events)"Remove", new List<string> { "$onev" });
        var talk = go.AddComponent<StartDialogueOnEvent>();
        (talk.listenEventName, talk.StartNode) = ((Events)"Talk", "H13Talk\n");
        go.SetActive(true);
        var results = new List<string>();
        foreach (var name in new[] { "ConditionTrue", "ConditionFalse" }) EventSystem.Connect(go, name, () => results.Add(name));

        for (int i = 0; i < 3; i++)
        {
            EventSystem.DispatchEvent(go, "Go");
            results.Add(label.text);
        }
        Assert.Equal(new[] { "ConditionTrue", "n=1", "ConditionFalse", "n=2", "ConditionTrue", "n=1" }, results);
        Assert.Equal("x", VariableStorage.GetVariable("onev").AsString);
        EventSystem.DispatchEvent(go, "Remove");
        Assert.False(VariableStorage.TryGetVariable("onev", out _));
        EventSystem.DispatchEvent(go, "Talk");
        Assert.True(DialogueManager.Instance.IsDialogueRunning);
        Assert.Equal("H13Talk", DialogueManager.Instance.CurrentNodeName);
        DialogueScene.NoErrors();
    }
}
