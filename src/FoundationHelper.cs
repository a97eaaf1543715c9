/*
 * Decides whether a spot lies below the water line and paves a square of foundation cells around
 * it, charging the player items and sand. TryPave snaps a size×size brush with
 * planet.aux.ReformSnap and returns early when every snapped cell is already paved. It then checks
 * items and sand before it calls FlattenTerrainReform, SetSandCount or takes any item, so a
 * shortage is reported before any of those changes happen. GetFoundationSize supplies the brush
 * width from the building's colliders and land points. CanAttempt is a cheap pre-check ahead of
 * the exact counts in TryPave.
 */
using UnityEngine;

namespace AutoPlaceMiner;

internal static class FoundationHelper
{
    /// <summary>
    /// Used both as the brush type passed to ReformSnap and as the reform type that marks a cell as
    /// paved.
    /// </summary>
    private const int FoundationBrushType = 1;
    /// <summary>
    /// Width of one foundation cell in world units, used to turn a footprint diameter into a cell
    /// count.
    /// </summary>
    private const float FoundationCellSize = 1.3333333f;
    /// <summary>
    /// Multiplied by size to give the same flatten radius to both ComputeFlattenTerrainReform and
    /// FlattenTerrainReform.
    /// </summary>
    private const float FoundationBrushScale = 0.990946f;

    public static bool IsUnderwater(PlanetData planet, Vector3 position)
    {
        if (planet?.data == null) return false;
        // A waterItemId of 0 or -2 never counts as underwater, whatever the terrain height.
        if (planet.waterItemId == 0 || planet.waterItemId == -2) return false;
        return IsLowTerrain(planet, position);
    }

    public static bool IsLowTerrain(PlanetData planet, Vector3 position)
    {
        if (planet?.data == null) return false;
        // Negative water heights are clamped to 0, so the threshold never drops below the planet
        // radius: realRadius 200 with waterHeight -1 gives 200.
        float waterRadius = planet.realRadius + Mathf.Max(0f, planet.waterHeight);
        return planet.data.QueryHeight(position) < waterRadius;
    }

    public static bool IsLavaOrAcid(PlanetData planet) =>
        planet != null && (planet.waterItemId == -1 || planet.waterItemId == 1116);

    public static int GetFoundationSize(PrefabDesc desc)
    {
        float radius = 0f;
        if (desc != null)
        {
            // A collider adds its centre distance plus its extent length, which bounds how far any
            // of its corners reaches from the origin; land points count only their horizontal x,z
            // distance.
            if (desc.buildColliders != null)
            {
                foreach (ColliderData col in desc.buildColliders)
                    radius = Mathf.Max(radius, col.pos.magnitude + col.ext.magnitude);
            }
            if (desc.landPoints != null)
            {
                foreach (Vector3 p in desc.landPoints)
                    radius = Mathf.Max(radius, new Vector2(p.x, p.z).magnitude);
            }
        }
        // Turns the diameter into cells plus two cells of margin, forces an odd count so the
        // square has a centre cell, and clamps it to 5..9. Radius 2.5 gives 5/1.333 = 3.75, ceil
        // 4, plus 2 = 6, made odd to 7. A null desc gives 0 + 2 = 2, then 3, clamped up to 5.
        int size = Mathf.CeilToInt(radius * 2f / FoundationCellSize) + 2;
        if ((size & 1) == 0) size++;
        return Mathf.Clamp(size, 5, 9);
    }

    public static bool HasInfiniteSand()
    {
        return GameMain.sandboxToolsEnabled && GameMain.data?.history != null && GameMain.data.history.HasFeatureKey(1100001);
    }

    public static bool CanAttempt(Player player)
    {
        if (player == null) return false;
        // Counts item 1131 in the package, plus the held stack when the hand holds that item. It
        // only checks that some stock exists; TryPave compares exact amounts.
        int itemCount = player.package.GetItemCount(1131) + (player.inhandItemId == 1131 ? player.inhandItemCount : 0);
        return itemCount > 0 && (player.sandCount > 0 || HasInfiniteSand());
    }

    public static bool TryPave(PlanetData planet, PlanetFactory factory, Player player, Vector3 position,
        int size, out int itemsUsed, out int sandUsed, out bool supplyMissing, out string error)
    {
        // All out values are set first, so every return path leaves them defined and an early true
        // return reports zero usage.
        itemsUsed = 0;
        sandUsed = 0;
        supplyMissing = false;
        error = null;
        if (planet == null || factory == null || player == null || size <= 0)
        {
            error = "地基参数无效";
            return false;
        }

        PlatformSystem platforms = factory.platformSystem;
        if (platforms == null)
        {
            error = "当前星球没有地基系统";
            return false;
        }

        // ReformSnap fills at most size×size points and indexes, and only the first available
        // entries are valid.
        int count = size * size;
        Vector3[] points = new Vector3[count];
        int[] reformIndexes = new int[count];
        // Runs before ReformSnap and before every reform index or type lookup below.
        platforms.EnsureReformData();
        Vector3 snappedCenter = default;
        int available = planet.aux.ReformSnap(position, 0, size, FoundationBrushType, 0, points, reformIndexes, platforms, ref snappedCenter);
        if (available <= 0)
        {
            // 无法取得地基格时，若中心已是地基，视为已成功。
            int centerIndex = platforms.GetReformIndexForPosition(position);
            if (centerIndex >= 0 && platforms.IsTerrainReformed(platforms.GetReformType(centerIndex)))
            {
                return true;
            }
            error = "无法在该位置生成地基格";
            return false;
        }

        bool alreadyDone = true;
        int needed = 0;
        // Any negative index, or any cell of another reform type, means work remains; only a fully
        // paved square returns without cost.
        for (int i = 0; i < available; i++)
        {
            int index = reformIndexes[i];
            if (index < 0 || platforms.GetReformType(index) != FoundationBrushType)
            {
                alreadyDone = false;
                if (index >= 0) needed++;
            }
        }
        if (alreadyDone) return true;

        // The requirement is needed, the number of snapped cells that are not yet paved.
        int itemCount = player.package.GetItemCount(1131) + (player.inhandItemId == 1131 ? player.inhandItemCount : 0);
        if (itemCount < needed)
        {
            supplyMissing = true;
            error = $"地基不足（需要 {needed}，现有 {itemCount}）";
            return false;
        }

        int totalSand = 0;
        int preexisting = 0;
        factory.ComputeFlattenTerrainReform(points, snappedCenter, FoundationBrushScale * size,
            available, ref totalSand, ref preexisting, 3f, 1f);
        // Sand needed is the flatten total minus what is reported as preexisting, or zero with
        // infinite sand. For example, 120 total and 30 preexisting needs 90, so a player holding
        // 50 ends at -40 and fails.
        int required = HasInfiniteSand() ? 0 : totalSand - preexisting;
        long inventoryFinalSand = player.sandCount - required;
        if (inventoryFinalSand < 0)
        {
            factory.BeginFlattenTerrain();
            supplyMissing = true;
            error = $"沙土不足（需要 {required}，现有 {player.sandCount}）";
            return false;
        }

        // Flattening happens only after both supply checks pass.
        factory.FlattenTerrainReform(snappedCenter, FoundationBrushScale * size, size, false, 3f);
        // A zero or negative requirement leaves the sand count untouched, so a surplus is never
        // credited.
        if (required > 0) player.SetSandCount(inventoryFinalSand, default);
        // Every valid snapped cell gets the foundation reform type and colour 0, and a value is
        // written only where it differs.
        for (int i = 0; i < available; i++)
        {
            int index = reformIndexes[i];
            if (index < 0) continue;
            if (platforms.GetReformType(index) != FoundationBrushType)
            {
                platforms.SetReformType(index, FoundationBrushType);
            }
            if (platforms.GetReformColor(index) != 0) platforms.SetReformColor(index, 0);
        }
        if (platforms.reformDataBuffer != null)
        {
            // Copies reformData into reformDataBuffer; any failure there is swallowed and the
            // paving still returns success.
            try { platforms.reformDataBuffer.SetData(platforms.reformData); } catch { }
        }

        // 优先消费手上的地基，再消费背包。
        int remaining = needed;
        // inc is shared by both takes, and its value is not read afterwards.
        int inc = 0;
        if (player.inhandItemId == 1131 && player.inhandItemCount > 0)
        {
            int fromHand = Mathf.Min(remaining, player.inhandItemCount);
            player.UseHandItems(fromHand, ref inc);
            remaining -= fromHand;
        }
        if (remaining > 0)
        {
            int itemId = 1131;
            int fromPackage = remaining;
            // The rest comes from the package; itemsUsed is set from needed, not from fromPackage.
            player.package.TakeTailItems(ref itemId, ref fromPackage, ref inc, false);
        }

        itemsUsed = needed;
        sandUsed = Mathf.Max(0, required);

        // Records needed foundation items as built in the game history.
        if (GameMain.history != null) GameMain.history.MarkItemBuilt(1131, needed);

        factory.BeginFlattenTerrain();
        return true;
    }
}
