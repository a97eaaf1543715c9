/*
 * The rules the jobs rest on: collision geometry, foundation size, water and paving supplies,
 * the placement rules seen through a press, and the language fallback.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace AutoPlaceMiner.Tests;

/// <summary>
/// Some tests call World.Load directly without a Host, so no plugin exists; the helpers under test
/// read the static GameMain state that Load sets.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// A box with extent (1,1,1) turned yaw degrees about up. The tests treat ext as half-size: two
    /// boxes touch below a centre distance of 2.
    /// </summary>
    private static MinerPlacementGeometry.Box Box(Vector3 pos, float yaw = 0f) => new(new ColliderData
    {
        shape = EColliderShape.Box, pos = pos, ext = Vector3.one, q = Quaternion.AngleAxis(yaw, Vector3.up)
    });

    [Fact]
    public void BoxesIntersectUnlessAnAxisSeparatesThem()
    {
        // Centres 3 apart with half-size 1 each leave a gap of 1.
        Assert.False(MinerPlacementGeometry.Intersects(Box(new Vector3(3f, 0f, 0f)), Box(Vector3.zero)));
        // An x distance of 1.5 is under 2 and the y offset of 0.5 is under 2, so every axis
        // overlaps.
        Assert.True(MinerPlacementGeometry.Intersects(Box(new Vector3(1.5f, 0.5f, 0f)), Box(Vector3.zero)));
        // Both turned 45°: their world-aligned bounds overlap either way, only their own x axis
        // tells touching (1.99 apart) from separated (2.01 apart).
        Vector3 axis = Quaternion.AngleAxis(45f, Vector3.up) * Vector3.right;
        Assert.True(MinerPlacementGeometry.Intersects(Box(axis * 1.99f, 45f), Box(Vector3.zero, 45f)));
        Assert.False(MinerPlacementGeometry.Intersects(Box(axis * 2.01f, 45f), Box(Vector3.zero, 45f)));
    }

    [Fact]
    public void SpheresAndCapsulesReachABoxWithinTheirRadius()
    {
        var box = Box(Vector3.zero);
        var sphere = new ColliderData { shape = EColliderShape.Sphere, pos = new Vector3(2f, 0f, 0f), radius = 1.1f };
        // The sphere centre is at x 2 and the box face at x 1, so the gap is 1: a radius of 1.1
        // reaches the box and 0.9 falls 0.1 short.
        Assert.True(MinerPlacementGeometry.Intersects(box, sphere));
        sphere.radius = 0.9f;
        Assert.False(MinerPlacementGeometry.Intersects(box, sphere));
        // The capsule's core runs beside the box from y -5 to 5: only its middle comes within 1.
        var capsule = new ColliderData
        {
            shape = EColliderShape.Capsule, pos = new Vector3(2f, 0f, 0f), ext = new Vector3(0f, 5f, 0f), radius = 1.1f
        };
        Assert.True(MinerPlacementGeometry.Intersects(box, capsule));
        // The capsule's nearest core point, (2,0,0), is 1 from the box face, the same margin as
        // the sphere.
        capsule.radius = 0.9f;
        Assert.False(MinerPlacementGeometry.Intersects(box, capsule));
        Assert.Equal(1f, MinerPlacementGeometry.SegmentDistanceSquared(new Vector3(-2f, 2f, 0f), new Vector3(2f, 2f, 0f), Vector3.one), 4);
    }

    [Fact]
    public void FoundationSizeIsOddAndClampedFromFiveToNine()
    {
        // A PrefabDesc whose single land point lies radius out along x.
        static int Size(float radius) => FoundationHelper.GetFoundationSize(new PrefabDesc { landPoints = new[] { new Vector3(radius, 0f, 0f) } });
        // Without a prefab the size falls back to the lower bound 5.
        Assert.Equal(5, FoundationHelper.GetFoundationSize(null));
        Assert.Equal(7, Size(2.5f));
        // A radius of 2.5 gives the odd size 7, and 20 is clamped to the upper bound 9.
        Assert.Equal(9, Size(20f));
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(-2, false)]
    [InlineData(1000, true)]
    public void OnlyASeaMakesLowTerrainUnderwater(int waterItemId, bool underwater)
    {
        // The test point is the lake's centre, so it lies in the lowered ground. Only the sea's
        // item id decides the result: 1000 counts as a sea, while 0 and -2 do not.
        World.Load($"water 0 {waterItemId}\nlake 200 0 0 20 3\n");
        Assert.Equal(underwater, FoundationHelper.IsUnderwater(GameMain.localPlanet, new Vector3(200f, 0f, 0f)));
    }

    [Theory]
    [InlineData(48, 5000)]
    [InlineData(49, 100)]
    public void TryPaveRefusesAShortageWithoutTouchingTerrainItemsOrSand(int foundations, int sand)
    {
        // Each row is short of exactly one supply: 48 foundations is one below the 49 that a
        // size-7 square needs, and 100 sand is the shortage in the other row.
        World.Load($"water 0 1000\nlake 200 0 0 20 3\npackage 1131 {foundations}\nsand {sand}\n");
        PlanetData planet = GameMain.localPlanet;
        Assert.False(FoundationHelper.TryPave(planet, planet.factory, Host.Player, new Vector3(200f, 0f, 0f), 7,
            out _, out _, out bool supplyMissing, out _));
        Assert.True(supplyMissing);
        // A refusal must come before any change: no cell is flattened, no reform cell is set, and
        // the foundation and sand counts stay as loaded.
        Assert.Empty(planet.data.flattened);
        Assert.All(planet.factory.platformSystem.reformData, cell => Assert.Equal(0, cell));
        Assert.Equal(foundations, Host.Player.package.GetItemCount(1131));
        Assert.Equal(sand, Host.Player.sandCount);
    }

    [Fact]
    public void AVeinOfAnotherOreInTheRectangleRulesThatSpotOut()
    {
        // Copper vein 7 lies amid the iron, so no rectangle holds all six iron veins without it.
        const string world = "player 200 0 0\ncursor 200 0 0\nhand 2316 5\n" +
            "vein Iron 1 200 0 0\nvein Iron 1 200 0 2\nvein Iron 1 200 0 4\n" +
            "vein Iron 1 200 0 8\nvein Iron 1 200 0 10\nvein Iron 1 200 0 12\nvein Copper 2 200 0 6\n";
        Host.Run(world, null, "Q");
        // A machine is still placed over a subset of the iron veins, and the copper vein id 7 must
        // not be among them.
        int[] veins = Assert.Single(Host.Prebuilds()).Veins;
        Assert.NotEmpty(veins);
        Assert.DoesNotContain(7, veins);
    }

    [Theory]
    [InlineData("typing")]
    [InlineData("gui")]
    [InlineData("unfocused")]
    [InlineData("hand 2301 5")]
    public void TheHotkeyIsIgnoredWhileTypingInAUiUnfocusedOrHoldingAnOrdinaryMiner(string line)
    {
        // The appended line comes last, and World.Load applies lines in order, so "hand 2301 5"
        // overrides the example's hand line. Neither Q nor Alt+Q may place anything.
        Host.Run(Host.ExampleWorld + line + "\n", null, "Q", "Alt+Q");
        Assert.Empty(Host.Prebuilds());
    }

    [Fact]
    public void TextIsEnglishWithoutAValidLanguage()
    {
        // "language zh" sets index 0 of the two languages that World.Load lists, giving the
        // Chinese text.
        World.Load("language zh\n");
        Assert.Equal("中文", L10n.T("中文", "English"));
        // Index 2 is past the two listed languages, so the English text is used.
        Localization.CurrentLanguageIndex = 2;
        Assert.Equal("English", L10n.T("中文", "English"));
        // With no language list at all the English text is used as well.
        Localization.Languages = null;
        Assert.Equal("English", L10n.T("中文", "English"));
    }
}
