using System;
using UnityEngine;
using Xunit;

public class PropertyDelegateTests
{
    public class Holder
    {
        public float field = 1;
        public float Prop { get; set; } = 2;
        public string Text { get; set; } = "t";
        public int WriteOnly { set => field = value; }
        public static int Shared { get; set; } = 7;
    }
    public class SubHolder : Holder { }
    public class Mover : MonoBehaviour
    {
        public float speed = 3;
        public Vector3 Offset { get; set; }
    }

    [Fact]
    public void GetsAndSetsByMemberAndByExpression()
    {
        var h = new Holder();
        var prop = new PropertyDelegate<float>(h, typeof(Holder).GetProperty("Prop"));
        Assert.False(prop.IsDynamic);
        prop.SetValue(5);
        Assert.Equal(5f, h.Prop);

        var field = PropertyDelegate<float>.FromExpression(h, x => x.field);
        Assert.True(field.IsDynamic && field.CanGetSet && field.MemberInfoType == PropertyDelegate.MemberType.Field);
        field.SetValue(4);
        Assert.Equal(4f, field.GetValue());

        var boxed = new PropertyDelegate(); // object-typed: a string getter goes through reflection
        boxed.SetTargetAndMember(h, typeof(Holder).GetProperty("Text"));
        Assert.Equal("t", boxed.GetValue());
        boxed.SetValue("u");
        Assert.Equal("u", h.Text);

        var byCallbacks = new PropertyDelegate<int>(() => 9, null);
        Assert.Equal(9, byCallbacks.GetValue());
        Assert.False(byCallbacks.IsValid);
        Assert.Equal(7, new PropertyDelegate<int>(null, typeof(Holder).GetProperty("Shared")).GetValue());
    }

    [Fact]
    public void RetargetingFollowsTheNewTarget()
    {
        Holder a = new Holder { Prop = 1 }, b = new Holder { Prop = 2 };
        var d = new PropertyDelegate<float>(a, typeof(Holder).GetProperty("Prop"));
        d.SetTargetObject(b);
        Assert.Equal(2f, d.GetValue());
        d.SetValue(3);
        Assert.Equal(new[] { 1f, 3f }, new[] { a.Prop, b.Prop });

        d.SetTargetObject(new SubHolder { Prop = 6 }); // derived target: kept, through reflection
        Assert.True(d.IsDynamic);
        Assert.Equal(6f, d.GetValue());
        d.SetTargetObject("not a holder");
        Assert.False(d.IsValid);
    }

    [Fact]
    public void RulesAndErrors()
    {
        var h = new Holder();
        Assert.Throws<ArgumentException>(() => PropertyDelegate<float>.FromExpression(h, x => x.field * 2));
        Assert.Throws<InvalidPropertyException>(() => new PropertyDelegate<float>().GetValue());
        Assert.Throws<InvalidPropertyException>(() => new PropertyDelegate<float>().SetValue(1));

        var wo = new PropertyDelegate<int>(h, typeof(Holder).GetProperty("WriteOnly"));
        Assert.True(wo.IsValid && wo.CanSet && !wo.CanGet);
        Assert.Throws<InvalidPropertyException>(() => wo.GetValue());
        var ro = new PropertyDelegate<int>(() => 1, null);
        Assert.Throws<InvalidPropertyException>(() => ro.SetValue(1));

        // Type mismatch and a missing target leave the delegate empty.
        Assert.False(new PropertyDelegate<int>(h, typeof(Holder).GetProperty("Text")).IsValid);
        Assert.False(new PropertyDelegate<float>(null, typeof(Holder).GetProperty("Prop")).IsValid);

        var conv = new PropertyDelegate();
        conv.SetTargetAndMember(h, typeof(Holder).GetField("field"));
        conv.SetValue(8); // int converted to the float field
        Assert.Equal(8f, h.field);
        Assert.Throws<FormatException>(() => conv.SetValue("x"));
        new PropertyDelegate<int>(h, typeof(Holder).GetField("field")).SetValue(6);
        Assert.Equal(6f, h.field);
    }

    [Fact]
    public void UnityDelegateKeepsItsTargetThroughSerialization()
    {
        Host.Reset();
        var mover = new GameObject("m").AddComponent<Mover>();
        var d = UnityPropertyDelegate.FromExpression(mover, m => m.speed);
        Assert.Equal(UnityPropertyDelegate.TargetObjectType.Component, d.TargetType);
        Assert.Same(mover, d.TargetObject);

        var f = new FloatPropertyDelegate();
        f.SetTargetObject(mover, UnityPropertyDelegate.TargetObjectType.Component);
        f.SetMemberInfo(typeof(Mover).GetField("speed"));
        var copy = JsonUtility.FromJson<FloatPropertyDelegate>(JsonUtility.ToJson(f));
        copy.SetValue(4);
        Assert.Equal(4f, mover.speed);
        Assert.Equal("speed", copy.MemberName);

        var go = new GameObject("named");
        var byName = JsonUtility.FromJson<StringPropertyDelegate>(JsonUtility.ToJson(new UnityPropertyDelegate<string>(go, typeof(UnityEngine.Object).GetProperty("name"))));
        Assert.Equal("named", byName.GetValue());

        // A member the new target lacks is dropped; the target stays.
        f.SetTargetObject(go, UnityPropertyDelegate.TargetObjectType.Object);
        Assert.False(f.IsValid);
        Assert.Same(go, f.TargetObject);
        Assert.Equal("", f.MemberName);
        f.Clear();
        Assert.Null(f.TargetObject);
    }

    [Fact]
    public void ValueRefReadsTheConstantOrTheReference()
    {
        Host.Reset();
        var mover = new GameObject("m").AddComponent<Mover>();
        var r = new Vector3ValueRef();
        r.SetValue(Vector3.one);
        Assert.True(r.IsValue);
        Assert.Equal(Vector3.one, (Vector3)r);

        r.ToggleType();
        r.reference = new Vector3PropertyDelegate();
        r.reference.SetTargetObject(mover, UnityPropertyDelegate.TargetObjectType.Component);
        r.reference.SetMemberInfo(typeof(Mover).GetProperty("Offset"));
        r.SetValue(Vector3.up);
        Assert.True(r.IsReference);
        Assert.Equal(Vector3.up, mover.Offset);
        Assert.Equal(Vector3.one, r.Value);
        mover.Offset = Vector3.right;
        Assert.Equal(Vector3.right, r.GetValue());
        r.IsReference = false;
        Assert.Equal(Vector3.one, r.GetValue());
        r.IsReference = true;
        r.reference = null;
        Assert.Throws<NullReferenceException>(() => r.GetValue());
    }
}
