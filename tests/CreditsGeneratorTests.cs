using MileRel.CreditsGenerator;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;

public class CreditsGeneratorTests
{
    [Fact]
    public void ScrollsToTheBottomThenEndsOnce()
    {
        Host.Reset();
        var scroll = new GameObject("scroll").AddComponent<ScrollRect>();
        var content = new GameObject("content").AddComponent<RectTransform>();
        content.SetParent(scroll.transform);
        content.sizeDelta = new Vector2(100, 600);
        var credits = new GameObject("credits").AddComponent<MileRel.CreditsGenerator.CreditsGenerator>();
        credits.ContentChild = content;
        credits.StartDelay = 1;
        credits.EndDelay = 1;
        credits.ScrollSpeed = 300;
        credits.onCreditsEnd = new UnityEvent();
        int ended = 0;
        credits.onCreditsEnd.AddListener(() => ended++);

        Host.RunFrames(60, 1 / 60f);
        Assert.Equal(1f, scroll.verticalNormalizedPosition);
        Host.RunFrames(60, 1 / 60f);
        Assert.InRange(scroll.verticalNormalizedPosition, 0.45f, 0.55f);
        Assert.True(Host.RunUntil(() => scroll.verticalNormalizedPosition == 0, 120));
        Assert.Equal(0, ended);
        Assert.True(Host.RunUntil(() => ended > 0, 120));
        credits.OnCreditsEnd();
        Host.RunFrames(10);
        Assert.Equal(1, ended);
    }
}
