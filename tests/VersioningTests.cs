using System;
using MileRel.Versioning;
using UnityEngine;
using Xunit;

public class VersioningTests
{
    static string S(UnityApplicationVersion v) => v.ToString();

    [Fact]
    public void ParsesComparesAndSerializes()
    {
        Assert.Equal("1.2", S(UnityApplicationVersion.Parse(" -1.2. ")));
        Assert.Equal("5.0", S(UnityApplicationVersion.Parse("5")));
        Assert.Equal("2.5", S(2.5f));
        Assert.Equal("3.1.4", S(new UnityApplicationVersion(3, 1, 4)));
        Assert.Equal("1.0", S(UnityApplicationVersion.Current));
        Assert.Equal("0.0", S(new UnityApplicationVersion()));
        Assert.Throws<FormatException>(() => UnityApplicationVersion.Parse("a.b"));

        UnityApplicationVersion a = "1.2", b = "1.10";
        Assert.True(a < b && b > a && a <= "1.2" && a >= "1.2" && a != b);
        Assert.Equal(-1, a.CompareTo((object)b));
        Assert.True(a.Equals(new Version(1, 2)));
        Assert.Throws<ArgumentException>(() => a.CompareTo((object)"1.2"));

        a.Revision = 5;
        Assert.Equal("1.2.0.5", S(a));
        a.Build = -1;
        a.Major = -3;
        Assert.Equal("0.2", S(a));

        var back = JsonUtility.FromJson<UnityApplicationVersion>(JsonUtility.ToJson(new UnityApplicationVersion("4.3.2")));
        Assert.Equal("4.3.2", S(back));
    }

    [Theory]
    [InlineData("1.2", '+', "0.1", "1.3")]
    [InlineData("1.2.3", '+', "0.1", "1.3.3")]
    [InlineData("1.2", '+', "0.0.0.4", "1.2.0.4")]
    [InlineData("1.2", '-', "0.1", "1.1")]
    [InlineData("1.2.3", '-', "0.0.5", "1.2")]
    [InlineData("1.2.3", '-', "0.1", "1.1.3")]
    [InlineData("1.0", '-', "2.0", "0.0")]
    [InlineData("1.2.3", '*', "2", "2.4.6")]
    [InlineData("1.2", '*', "0", "0.0")]
    [InlineData("1.2", '*', "-4", "0.0")]
    [InlineData("4.2", '/', "2", "2.1")]
    [InlineData("4.2.6", '/', "2", "2.1.3")]
    public void ArithmeticLeavesUndefinedPartsUndefined(string lhs, char op, string rhs, string expected)
    {
        UnityApplicationVersion l = lhs;
        var result = op == '+' ? l + rhs : op == '-' ? l - rhs : op == '*' ? l * int.Parse(rhs) : l / int.Parse(rhs);
        Assert.Equal(expected, S(result));
    }

    [Fact]
    public void CloneAndParseEdges()
    {
        UnityApplicationVersion v = "1.2.3";
        Assert.Equal(v, Assert.IsType<UnityApplicationVersion>(v.Clone()));
        Assert.Throws<ArgumentException>(() => UnityApplicationVersion.Parse(null));
        Assert.Throws<ArgumentException>(() => UnityApplicationVersion.Parse(""));
        Assert.False(UnityApplicationVersion.TryParse(null, out var none));
        Assert.Equal("0.0", S(none));
        Assert.True(UnityApplicationVersion.TryParse("5", out var five));
        Assert.Equal(UnityApplicationVersion.Parse("5"), five);
        Assert.False(UnityApplicationVersion.TryParse("x.1", out _));
    }
}
