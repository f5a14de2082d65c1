using System.Collections.Generic;
using System.Linq;
using MileRel.Pelbelia.InputManager;
using MileRel.Pelbelia.Scenes.TwilightLabGame;
using MileRel.Pelbelia.UI;
using UnityEngine;
using UnityEngine.Analytics;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

/// <summary>The lab's quick-time minigame as its scene holds it: the machine, the bar, the reticle and the arrow prefab.</summary>
public class LabGameTests
{
    readonly List<string> m_Events = new List<string>();
    readonly List<string> m_Errors = SceneComponentTests.Errors();
    GameObject m_Lab;
    MinMaxSlider m_Bar;
    PostProcessVolume m_Volume;
    Sprite m_Cracked = SceneComponentTests.NewSprite("cracked"), m_Broken = SceneComponentTests.NewSprite("broken");

    void Start(float bar)
    {
        var session = BootedGame.Fresh();
        Random.InitState(7);
        Analytics.Sent.Clear();
        var camera = new GameObject("Main Camera", typeof(Camera), typeof(PostProcessVolume)) { tag = "MainCamera" };
        m_Volume = camera.GetComponent<PostProcessVolume>();
        var arrow = Host.NewAsset("Arrow");
        arrow.AddComponent<SpriteRenderer>();
        arrow.AddComponent<BoxCollider2D>();
        arrow.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        arrow.AddComponent<QTEArrow>().ColoredSprite = arrow.GetComponent<SpriteRenderer>();
        var reticle = new GameObject("Reticle", typeof(BoxCollider2D));
        reticle.GetComponent<BoxCollider2D>().isTrigger = true;
        reticle.GetComponent<BoxCollider2D>().size = new Vector2(2, 2);
        m_Bar = new GameObject("Bar").AddComponent<MinMaxSlider>();
        m_Bar.MaxHandleValue = bar;

        m_Lab = SceneComponentTests.Make("Lab", typeof(LabGameController), typeof(LabGameSpriteStates));
        var lab = m_Lab.GetComponent<LabGameController>();
        lab.PostProcessProfile = ScriptableObject.CreateInstance<PostProcessProfile>();
        (lab.QTEArrowPrefab, lab.ProgressSlider, lab.Reticle) = (arrow.GetComponent<QTEArrow>(), m_Bar, reticle);
        var states = m_Lab.GetComponent<LabGameSpriteStates>();
        states.MachineSprite = new GameObject("Machine").AddComponent<SpriteRenderer>();
        states.States.Add(new LabGameSpriteStates.StateInfo { StateTriggeredVal = 0.7f, MachineSprite = m_Cracked });
        states.States.Add(new LabGameSpriteStates.StateInfo { StateTriggeredVal = 0.9f, MachineSprite = m_Broken });
        m_Lab.SetActive(true);
        foreach (var name in new[] { "TentacleMove", "KeyPassed", "KeyFailed", "QTESuccess", "QTEFailure", "QTEFinished", "MachineBreak" })
            EventSystem.Connect(m_Lab, name, () => m_Events.Add(name));
        EventSystem.Connect<MileRel.Pelbelia.ShakeOnEvent.ShakeEvent>(session, "ScreenShake", e => m_Events.Add("ScreenShake"));
        Host.RunFrame();
        Assert.Same(lab.PostProcessProfile, m_Volume.profile);
        EventSystem.DispatchEvent(m_Lab, "QTEStart");
    }

    /// <summary>Runs frames until the minigame ends; a good player presses the front arrow's key while it is in the reticle.</summary>
    void Play(bool good)
    {
        var player = PelbeliaInputActions.Instance.Player;
        Assert.True(Host.RunUntil(() =>
        {
            var front = m_Lab.GetComponentsInChildren<QTEArrow>().FirstOrDefault(a => a.ColoredSprite.color != Color.black);
            if (good && front && front.Colliding) new[] { player.Up, player.Down, player.Left, player.Right }[(int)front.KeyDirection].Trigger();
            return m_Events.Contains("QTEFinished");
        }, 2000), string.Join(",", m_Events));
    }

    int Count(string name) => m_Events.Count(e => e == name);

    [Fact]
    public void PassingArrowsFillsTheBarBreaksTheMachineAndWins()
    {
        Start(0.65f);
        int attempts = (int)Analytics.Sent[0].data["times_attempted"];
        Play(true);
        Assert.Equal(new[] { "KeyPassed", "QTESuccess", "QTEFinished" }, m_Events.Skip(m_Events.Count - 3));
        Assert.Equal(("MachineBreak", 2), (m_Events.First(e => e != "KeyPassed" && e != "ScreenShake"), Count("MachineBreak")));
        Assert.Same(m_Broken, m_Lab.GetComponent<LabGameSpriteStates>().MachineSprite.sprite);
        Assert.Equal(1f, m_Bar.MaxHandleValue);
        var end = Analytics.Sent[1];
        Assert.Equal(("Lab_QTE_Start", "Lab_QTE_Success"), (Analytics.Sent[0].name, end.name));
        Assert.Equal((Count("KeyPassed"), Count("KeyFailed"), attempts + 1), ((int)end.data["arrows_passed"], (int)end.data["arrows_failed"], (int)end.data["times_attempted"]));

        // Nothing drains or spawns once it has ended; left arrows fade away; disabling drops the camera's profile.
        Host.RunFrames(60);
        Assert.Equal(1f, m_Bar.MaxHandleValue);
        Assert.Empty(m_Lab.GetComponentsInChildren<QTEArrow>());
        m_Lab.SetActive(false);
        Assert.Null(m_Volume.profile);
        Assert.Empty(m_Errors);
    }

    [Fact]
    public void AnArrowFailedByAWrongKeyDoesNotPassDuringItsFade()
    {
        Start(0.5f);
        var keys = PelbeliaInputActions.Instance.Player;
        var all = new[] { keys.Up, keys.Down, keys.Left, keys.Right };
        QTEArrow front = null;
        Assert.True(Host.RunUntil(() => (front = m_Lab.GetComponentsInChildren<QTEArrow>().FirstOrDefault(a => a.Colliding)) != null, 2000));
        var sent = new List<string>();
        foreach (var name in new[] { "Passed", "Failed" }) EventSystem.Connect(front.gameObject, name, () => sent.Add(name));
        all[((int)front.KeyDirection + 1) % 4].Trigger();
        Host.RunFrame();
        all[(int)front.KeyDirection].Trigger();
        Host.RunFrame();
        front.CheckState();
        Assert.Equal(new[] { "Failed" }, sent);
    }

    [Fact]
    public void MissedArrowsAndTheDrainLoseAfterTheTentacleComesOut()
    {
        Start(1f);
        Play(false);
        Assert.True(Count("KeyFailed") > 0 && Count("KeyPassed") == 0);
        Assert.Equal(Count("KeyFailed") + Count("MachineBreak") + 1, Count("ScreenShake"));
        Assert.Equal(new[] { "QTEFailure", "QTEFinished" }, m_Events.Skip(m_Events.Count - 2));
        Assert.Contains("TentacleMove", m_Events);
        Assert.True(m_Bar.MinHandleValue > 0);
        Assert.Equal(m_Bar.MinHandleValue + 0.015f, m_Bar.MaxHandleValue, 5);
        var end = Analytics.Sent[1];
        Assert.Equal(("Lab_QTE_Fail", Count("KeyFailed")), (end.name, (int)end.data["arrows_failed"]));
        Assert.Empty(m_Errors);
    }
}
