using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MileRel.AddressableAssets;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using Xunit;

public class AddressablesTests
{
    public class Item : ScriptableObject { }
    public class Tool : Item { }

    class BrokenLocator : IResourceLocator
    {
        public IEnumerable<IResourceLocation> AllLocations => throw new InvalidOperationException("catalogue unreadable");
    }

    static void Fresh()
    {
        Host.Reset();
        Addressables.Clear();
        MileRelAddressables.FlushCache();
    }

    [Fact]
    public void FindsAssetsByExactAndByAssignableType()
    {
        Fresh();
        Addressables.Register("prefab", Host.NewAsset("prefab"));
        Addressables.Register("item", ScriptableObject.CreateInstance<Item>());
        Addressables.Register("tool", ScriptableObject.CreateInstance<Tool>());
        var exact = MileRelAddressables.LocateAssetsOfTypeExact<Item>();
        var slow = MileRelAddressables.LocateAssetsOfTypeSlow<Item>();
        Assert.True(Host.RunUntil(() => { Thread.Sleep(1); return exact.IsDone && slow.IsDone; }));
        Assert.Equal(new[] { "item" }, exact.Result.Select(l => l.PrimaryKey));
        Assert.Equal(new[] { "item", "tool" }, slow.Result.Select(l => l.PrimaryKey).OrderBy(k => k));
    }

    [Fact]
    public void FaultedScanFailsTheOperationWhenWaitedFor()
    {
        Fresh();
        Addressables.AddResourceLocator(new BrokenLocator());
        var op = MileRelAddressables.LocateAssetsOfTypeExact<Item>();
        op.WaitForCompletion();
        Assert.Equal(AsyncOperationStatus.Failed, op.Status);
        Assert.NotNull(op.OperationException);
    }

    [Fact]
    public void ScanWaitedForCompletesOnce()
    {
        Fresh();
        Addressables.Register("item", ScriptableObject.CreateInstance<Item>());
        var op = MileRelAddressables.EnsureTypeCache();
        int completed = 0;
        op.Completed += _ => completed++;
        Host.RunFrame();
        // Lets the background scan end and its continuation wait for the main thread.
        Thread.Sleep(200);
        MileRelAddressables.LocateAssetsOfTypeExact<Item>().WaitForCompletion();
        Host.RunFrames(3);
        Assert.Equal(1, completed);
    }
}
