using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MileRel.Extensions.Array;
using MileRel.Extensions.ArraySegment;
using MileRel.Extensions.Assembly;
using MileRel.Extensions.BoxCollider2D;
using MileRel.Extensions.Color;
using MileRel.Extensions.Component;
using MileRel.Extensions.GameObject;
using MileRel.Extensions.ICustomAttributeProvider;
using MileRel.Extensions.IList;
using MileRel.Extensions.Linq;
using MileRel.Extensions.MonoBehaviour;
using MileRel.Extensions.Quaternion;
using MileRel.Extensions.Sprite;
using MileRel.Extensions.SpriteBone;
using MileRel.Extensions.SpriteRenderer;
using MileRel.Extensions.SystemObject;
using MileRel.Extensions.Transform;
using MileRel.Extensions.Type;
using UnityEngine;
using UnityEngine.U2D;
using Xunit;

public class ExtensionsTests
{
    public class Probe : MonoBehaviour { }
    class Marked : Attribute { }
    [Marked] class Tagged { }
    class SubTagged : Tagged { }

    static GameObject Make(string name, GameObject parent = null)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent.transform, false);
        return go;
    }

    static Sprite MakeSprite(int w, int h) => Sprite.Create(new Texture2D(200, 100), new Rect(50, 0, w, h), new Vector2(0.5f, 0.5f), 100f);

    [Fact]
    public void ComponentsAreFoundOrAdded()
    {
        Host.Reset();
        var root = Make("root"); var a = Make("a", root); var b = Make("b", a);
        var col = root.GetOrAddComponent<BoxCollider2D>();
        Assert.Same(col, root.transform.GetOrAddComponent<BoxCollider2D>());
        UnityEngine.Object.DestroyImmediate(col);
        Assert.NotSame(col, root.GetOrAddComponent<BoxCollider2D>());

        var sr = b.AddComponent<SpriteRenderer>();
        Assert.Same(sr, root.GetOrAddComponentInChildren<SpriteRenderer>());
        var probe = a.GetOrAddComponentInChildren<Probe>();
        Assert.Same(a, probe.gameObject);
        Assert.Same(probe, probe.GetOrAddComponent<Probe>());

        var top = root.AddComponent<Probe>();
        Assert.Same(top, b.GetLastComponentInParent<Probe>());
        root.SetActive(false);
        Assert.Same(top, b.GetLastComponentInParent<Probe>(true));
        root.SetActive(true);
        Assert.Equal(new[] { probe }, root.GetComponentsInDirectChildren<Probe>());
        Assert.Equal(new UnityEngine.Component[] { sr }, a.GetComponentsInDirectChildren(typeof(SpriteRenderer)));

        root.SetComponentsEnabledRecursive<Probe>(false);
        root.SetComponentsEnabledRecursive<SpriteRenderer>(false);
        Assert.False(top.enabled || probe.enabled || sr.enabled);
        root.SetComponentsEnabledRecursive<Transform>(false); // no enabled flag: left alone
    }

    [Fact]
    public void LayersAndSortingOrder()
    {
        Host.Reset();
        var root = Make("root"); var a = Make("a", root); var b = Make("b", a);
        b.layer = 5;
        root.SetLayerRecursively(3, true, 1 << 5);
        Assert.Equal(new[] { 3, 3, 5 }, new[] { root.layer, a.layer, b.layer });
        a.AddComponent<Probe>().SetLayerRecursively("UI");
        Assert.Equal(new[] { 3, 5, 5 }, new[] { root.layer, a.layer, b.layer });
        root.SetLayerRecursively(0);
        Assert.Equal(0, b.layer);

        var rs = new[] { root, a, b }.Select(g => g.AddComponent<SpriteRenderer>()).ToArray();
        a.ShiftSpriteSortingOrder(2);
        Assert.Equal(new[] { 2, 2, 0 }, rs.Select(r => r.sortingOrder));
    }

    [Fact]
    public async Task DestroyHelpersRemoveAtTheEndOfTheFrame()
    {
        Host.Reset();
        var root = Make("root(Clone)"); Make("a", root); Make("b", root);
        root.RemoveCloneLabel();
        Assert.Equal("root", root.name);
        var t = root.transform;
        var run = Task.Run(() => t.DestroyAllChildren());
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(5000))); // it returns while Destroy is deferred
        Assert.Equal(2, t.childCount);
        Host.RunFrame();
        Assert.Equal(0, t.childCount);

        var sr = root.AddComponent<SpriteRenderer>();
        root.RemoveAllComponentsInChildren<SpriteRenderer>();
        root.DestroyAgnostic();
        Assert.True(root && sr);
        Host.RunFrame();
        Assert.False(root || sr);
        root.Destroy(); // already gone: nothing happens
    }

    [Fact]
    public void HierarchyQueries()
    {
        Host.Reset();
        var root = Make("Root"); var arm = Make("Arm", root); var hand = Make("Hand", arm); var leg = Make("Leg", root);
        Assert.Equal(2, root.GetDepth());
        Assert.Equal(0, leg.transform.GetDepth());
        Assert.Equal(2, hand.transform.GetParentCount());
        Assert.Same(hand.transform, root.transform.FindRecursive("Hand"));
        Assert.Null(root.transform.FindRecursive("Root"));
        Assert.Same(hand.transform, root.transform.FindAtPath("Root/Arm/Hand"));
        Assert.Null(root.transform.FindAtPath("X/Arm/Hand"));
        Assert.Same(hand.transform, root.transform.FindAtPath("X/Arm/Hand", true));
        Assert.Null(root.transform.FindAtPath("Root/Leg/Hand"));
        Assert.True(hand.transform.HasParent(root.transform));
        Assert.True(hand.transform.HasParent(hand.transform));
        Assert.False(hand.transform.HasParent(hand.transform, false));
        Assert.False(arm.transform.HasParent(leg.transform));
        Assert.Same(root.transform, hand.transform.GetOffsetParentFromRoot(0));
        Assert.Same(arm.transform, hand.transform.GetOffsetParentFromRoot(1));
        Assert.Same(hand.transform, hand.transform.GetOffsetParentFromRoot(9));

        var target = Make("target").transform;
        target.position = new Vector3(0, 1, 0);
        root.transform.LookAt2D(target);
        Assert.Equal(270f, root.transform.eulerAngles.z, 3);
        root.transform.LookAt2D(target, 180);
        Assert.Equal(90f, root.transform.eulerAngles.z, 3);
    }

    [Fact]
    public void CollectionHelpers()
    {
        IList<int> list = new List<int> { 1, 2, 3, 4 };
        Assert.True(list.IsInBounds(3));
        Assert.False(list.IsInBounds(4) || list.IsInBounds(-1));
        Assert.Equal(2, list.IndexOf(x => x > 2));
        Assert.Equal(-1, list.IndexOf(x => x > 9));
        list.Swap(0, 3);
        Assert.Equal(new[] { 4, 2, 3, 1 }, list);
        Assert.Equal(1, list.PopBack());
        Assert.Equal(3, list.Back());
        Assert.Equal(4, list.Front());
        Assert.Contains(list.RandomFrom(), list);
        Assert.Equal(0, new List<int>().RandomFrom());

        var arr = new[] { "a", "b", "c", "d" };
        Assert.True(arr.Contains("c"));
        Assert.True(new[] { null, "a" }.Contains("a"));
        Assert.Equal(-1, arr.IndexOf("x"));
        Assert.Same(arr, arr.Reorder(0, 2));
        Assert.Equal(new[] { "b", "c", "a", "d" }, arr);
        Assert.Equal(new[] { "b", "a", "c", "d" }, arr.Reorder(2, 1));
        Assert.Throws<Exception>(() => arr.Reorder(0, 4));
        Assert.Equal(new[] { "b", "a", "c", "d", "e" }, arr.Append(new[] { "e" }));

        var seg = new ArraySegment<int>(new int[10], 2, 3);
        Assert.True(seg.IsIndexInRange(2) && seg.IsIndexInRange(4));
        Assert.False(seg.IsIndexInRange(1) || seg.IsIndexInRange(5));

        var joined = new[] { 1, 2 }.LeftOuterJoin(new[] { "1x" }, o => o.ToString(), i => i.Substring(0, 1), (o, i) => o + ":" + i);
        Assert.Equal(new[] { "1:1x", "2:" }, joined);
    }

    [Fact]
    public void ReflectionHelpers()
    {
        Assert.True(typeof(SubTagged).IsDerivedFrom(typeof(Tagged), false));
        Assert.False(typeof(Tagged).IsDerivedFrom(typeof(Tagged), false));
        Assert.True(typeof(Tagged).IsDerivedFrom(typeof(Tagged), true));
        var asm = typeof(ExtensionsTests).Assembly;
        Assert.Equal(new[] { typeof(SubTagged) }, asm.GetDerivedTypes(typeof(Tagged)));
        Assert.Equal(new[] { typeof(SubTagged), typeof(Tagged) }, asm.GetDerivedTypes(typeof(Tagged), true).OrderBy(t => t.Name));
        Assert.Equal(new[] { typeof(SubTagged), typeof(Tagged) }, asm.GetTypesWithAttribute(typeof(Marked)).OrderBy(t => t.Name));

        Assert.Single(typeof(Tagged).GetCustomAttributes<Marked>());
        Assert.Empty(typeof(SubTagged).GetCustomAttributes<Marked>());
        Assert.Single(typeof(SubTagged).GetCustomAttributes<Marked>(true));
        Assert.True(typeof(SubTagged).HasAttribute(typeof(Marked), out var found) && found[0] is Marked);
        Assert.False(typeof(ExtensionsTests).HasAttribute(typeof(Marked)));

        Assert.True(new List<int> { 1, 2 }.IsBinaryEqualTo(new List<int> { 1, 2 }));
        Assert.False(new List<int> { 1, 2 }.IsBinaryEqualTo(new List<int> { 1, 3 }));
        Assert.True(((object)null).IsBinaryEqualTo(null));
        Assert.False("a".IsBinaryEqualTo(null));
    }

    [Fact]
    public void SpriteColourAndMathsHelpers()
    {
        Host.Reset();
        var sr = new GameObject("s").AddComponent<SpriteRenderer>();
        sr.color = new Color(0.2f, 0.4f, 0.6f, 1f);
        sr.SetAlpha(0.25f);
        Assert.Equal(new Color(0.2f, 0.4f, 0.6f, 0.25f), sr.color);
        Assert.True(new Color(0.8f, 0.6f, 0.4f, 0.75f) == sr.color.Inverted());
        Assert.True(new Color(0.8f, 0.6f, 0.4f, 0.25f) == sr.color.InvertedRGB());

        var sprite = MakeSprite(100, 50);
        Assert.Equal(new Rect(0.25f, 0, 0.5f, 0.5f), sprite.GetUVRect());
        Assert.Equal(2f, sprite.GetAspect());

        var q = new UnityEngine.Quaternion(0.1f, 0.2f, 0.3f, 0.9f);
        Assert.Equal(new Vector4(0.1f, 0.2f, 0.3f, 0.9f), q.ToVector4());
        Assert.Equal(q, UnityEngine.Quaternion.identity.FromVector4(q.ToVector4()));
    }

    [Fact]
    public void BoxColliderFitsItsSprites()
    {
        Host.Reset();
        var root = Make("root");
        var mid = Make("mid", root);
        mid.transform.localPosition = new Vector3(1, 0, 0);
        var child = Make("child", mid);
        child.transform.localPosition = new Vector3(1, 0, 0);
        child.AddComponent<SpriteRenderer>().sprite = MakeSprite(200, 200); // 2 x 2 units
        var col = root.AddComponent<BoxCollider2D>();
        col.ResizeToRenderer();
        Assert.True(col.size == new Vector2(2, 2) && col.offset == new Vector2(2, 0), $"{col.size} {col.offset}");

        root.transform.localScale = new Vector3(2, 2, 1);
        col.ResizeToRenderer();
        Assert.True(col.size == new Vector2(2, 2) && col.offset == new Vector2(2, 0), $"{col.size} {col.offset}"); // world extents back in collider units

        root.AddComponent<SpriteRenderer>().sprite = MakeSprite(100, 100);
        col.ResizeToRenderer(false);
        Assert.True(col.size == new Vector2(2, 2), col.size.ToString());
    }

    static SpriteBone Bone(string name, int parent) => new SpriteBone { name = name, guid = name, parentId = parent };

    [Theory]
    [InlineData(true, "B-1 C0 D0 E1")]
    [InlineData(false, "C-1 D-1 E0")]
    public void SpriteBoneSkeletonOperations(bool includeSelf, string expected)
    {
        var bones = new[] { Bone("A", -1), Bone("B", 0), Bone("C", 1), Bone("D", 1), Bone("E", 2) };
        Assert.True(bones[4].HasAsParent(bones, bones[1]));
        Assert.False(bones[3].HasAsParent(bones, bones[2]));
        Assert.True(bones[2].HasAsDirectParent(bones, bones[1]));
        Assert.False(bones[4].HasAsDirectParent(bones, bones[1]));
        Assert.False(Bone("X", 9).HasAsParent(bones, bones[0]));

        var skeleton = bones.GetSkeletonWithParent(bones[1], includeSelf);
        Assert.Equal(expected, string.Join(" ", skeleton.Select(b => b.name + b.parentId)));
        skeleton.ShiftSpriteBonesByAmount(3);
        Assert.Equal(expected.Split(' ').Select(s => s.EndsWith("-1") ? -1 : int.Parse(s.Substring(1)) + 3), skeleton.Select(b => b.parentId));
    }
}
