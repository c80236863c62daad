/*
 * Calls helper rules of the patch code directly; the constructor runs shared startup before each
 * test.
 */
using System.Collections.Generic;
using System.Linq;
using Core.Deployables;
using Xunit;

public class RuleTests : Server
{
    public RuleTests() => Bootstrap.StartupShared();

    /// <summary>
    /// The fourth colon-separated field is returned and later fields are ignored. Fewer fields, an
    /// empty string or null give an empty string.
    /// </summary>
    [Theory]
    [InlineData("a:b:c:profile", "profile")]
    [InlineData("a:b:c:profile:more", "profile")]
    [InlineData("a:b:c", "")]
    [InlineData("", "")]
    [InlineData(null, "")]
    public void GetContainerInfo_TakesFourthField(string category, string expected) => Assert.Equal(expected, Main.GetContainerInfo(category));

    [Fact]
    public void GetPrefabName_PicksByWeightAndNoneWithoutWeight()
    {
        var group = new UnityEngine.GameObject("g").AddComponent<SpawnGroup>();
        group.prefabs = new List<SpawnGroup.SpawnEntry>
        {
            new SpawnGroup.SpawnEntry { prefab = new GameObjectRef { resourcePath = "a" }, weight = 3 },
            new SpawnGroup.SpawnEntry { prefab = new GameObjectRef { resourcePath = "b" }, weight = 1 },
            new SpawnGroup.SpawnEntry { prefab = new GameObjectRef { resourcePath = "c" }, weight = 0 },
        };
        // Weights 3, 1 and 0 over 4000 picks should give about 3000 and 1000, allowing 200 either
        // way. Weight 0 is never picked, and all weights 0 give null.
        var picks = Enumerable.Range(0, 4000).Select(_ => Main.GetPrefabName(group)).ToList();
        Assert.InRange(picks.Count(p => p == "a"), 2800, 3200);
        Assert.InRange(picks.Count(p => p == "b"), 800, 1200);
        Assert.DoesNotContain("c", picks);

        group.prefabs.ForEach(e => e.weight = 0);
        Assert.Null(Main.GetPrefabName(group));
    }

    [Fact]
    public void HexUrls_CheckedAndDecoded()
    {
        // Hex digits of either case pass, and the empty string fails. Decoding takes two digits
        // per byte, and Hex round-trips text through it.
        Assert.True(Main.OnlyHexInString("0aFF68"));
        Assert.False(Main.OnlyHexInString("0ag"));
        Assert.False(Main.OnlyHexInString(""));
        Assert.Equal(new byte[] { 0x0a, 0xff }, Main.StringToByteArray("0aff"));
        Assert.Equal("a.png", System.Text.Encoding.UTF8.GetString(Main.StringToByteArray(Hex("a.png"))));
    }
}
