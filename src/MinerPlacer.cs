/*
 * Finds the solid vein group nearest the build cursor, can lift its buried veins back to the
 * surface, and searches yaw angles and field centres for the vein-miner placement that covers the
 * most veins of that group. It then creates either a real prebuild or an item-free ghost prebuild.
 * TryPlace and TryPlaceOtherGroups collect the game state and give each group to TryPlaceGroup,
 * which tries a projected-geometry scan (BuildDirectCandidates) first and a brute grid search
 * (BuildCandidates) second. Every candidate list is ranked by Compare and handed to Place, which
 * prefilters with collider geometry, confirms with the game's own build check through a private
 * BuildTool_Click, may pave foundations, and commits the winner. Place changes the mecha build
 * area, the controller test position and live preview visibility for the duration of the search,
 * and its finally blocks put them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AutoPlaceMiner
{
    internal static class MinerPlacer
    {
        /// <summary>
        /// Private BuildTool members reached through reflection. Each is null if the member does
        /// not exist; PrepareValidator then refuses to validate, so Validate never calls SetValue
        /// on a null field.
        /// </summary>
        private static readonly FieldInfo TmpPackageField = typeof(BuildTool).GetField("tmpPackage", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo TmpInhandIdField = typeof(BuildTool).GetField("tmpInhandId", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo TmpInhandCountField = typeof(BuildTool).GetField("tmpInhandCount", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Read by HideLivePreviewModels; if it is null, nothing is hidden and placement still goes
        /// ahead.
        /// </summary>
        private static readonly FieldInfo PreviewModelsField = typeof(BuildModel).GetField("previewModels", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Step sizes for the BuildCandidates grid search. The coarse pass moves the field centre
        /// in 2-unit steps and turns the yaw in 10° steps; each refine seed is then searched ±2.5
        /// units in 0.5 steps and ±5° in 0.5° steps.
        /// </summary>
        private const float CoarseAngleStep = 10f;
        private const float FineAngleStep = 0.5f;
        private const float CoarseCenterStep = 2f;
        private const float FineCenterStep = 0.5f;
        private const float RefineCenterRadius = 2.5f;
        private const float RefineAngleRadius = 5f;
        /// <summary>
        /// Refine pass: up to 8 seeds at least 3 units apart. Extended pass, run only when full
        /// coverage is still missing: up to 12 seeds at least 5 units apart, searched ±3 units in
        /// 1-unit steps and ±10° in 1° steps.
        /// </summary>
        private const int RefineSeedCount = 8;
        private const int ExtendedSeedCount = 12;
        private const float ExtendedCenterRadius = 3f;
        private const float ExtendedCenterStep = 1f;
        private const float ExtendedAngleRadius = 10f;
        private const float ExtendedAngleStep = 1f;
        /// <summary>
        /// Margin added to the grid extent when collecting veins for BuildCandidates. It makes sure
        /// that veins of other types just outside the grid are still seen by Evaluate's blocking
        /// check.
        /// </summary>
        private const float NearbyRadius = 24f;
        private const float TargetGroupRadius = 35f;
        /// <summary>
        /// Half extents of the mining rectangle on the 200-unit projection sphere: 12.5 units
        /// across (right axis) by 15.5 units deep (forward axis).
        /// </summary>
        private const float FieldHalfWidth = 6.25f;
        private const float FieldHalfDepth = 7.75f;
        /// <summary>
        /// BuildDirectCandidates yaw steps: 4° gives 90 angles for the coarse scan, 0.5° gives 720
        /// angles for the fine scan.
        /// </summary>
        private const float DirectAngleStep = 0.5f;
        private const float CoarseDirectAngleStep = 4f;
        /// <summary>
        /// Per angle, at most 12 in-range partial-coverage centres are evaluated; full-coverage
        /// centres are not limited by this count.
        /// </summary>
        private const int DirectCentersPerAngle = 12;
        /// <summary>
        /// Above this many direct candidates, SelectDiverseCandidates trims the list to 48, spread
        /// across yaw bins.
        /// </summary>
        private const int MaxFullCandidates = 48;
        /// <summary>
        /// Radius beyond the group radius used when collecting veins and obstacles for the direct
        /// scan and for Place's obstacle list.
        /// </summary>
        private const float DirectNearbyRadius = 36f;
        /// <summary>
        /// Place runs the native check on at most 512 candidates in ranked order. If none passes,
        /// it samples the remainder with a stride sized to give about 256 more checks.
        /// </summary>
        private const int MaxNativeChecks = 512;
        private const int MaxSampledChecks = 256;
        /// <summary>
        /// Upper bound on successful placements in one batch run.
        /// </summary>
        private const int MaxBatchGroups = 32;
        /// <summary>
        /// Validate counts covered veins only in preview parameter slots at this index and above.
        /// </summary>
        private const int VeinParameterOffset = 2048;
        /// <summary>
        /// Lightweight snapshot of one vein taken when the search starts, so the many Evaluate
        /// calls do not re-read the vein pool.
        /// </summary>
        private readonly struct NearbyVein
        {
            public readonly Vector3 Normalized;
            public readonly int Group;
            public readonly EVeinType Type;

            public NearbyVein(VeinData vein)
            {
                // Scaling the direction to radius 200 puts every vein on one common sphere, so
                // differences in terrain height never change the coverage tests.
                Normalized = vein.pos.normalized * 200f;
                Group = vein.groupIndex;
                Type = vein.type;
            }
        }

        /// <summary>
        /// One possible placement. Instances are mutable because Place moves Position and
        /// FinalPosition after paving a foundation.
        /// </summary>
        private sealed class Candidate
        {
            /// <summary>
            /// Field centre on the 200-unit sphere before Evaluate's 10-unit shift; refine passes
            /// use it to generate their neighbourhood grids.
            /// </summary>
            public Vector3 FieldCenter;
            /// <summary>
            /// Direction scaled to terrain height plus 0.1. Used for validation, for the
            /// build-range distance and for ranking.
            /// </summary>
            public Vector3 Position;
            /// <summary>
            /// Direction scaled to realRadius + 0.2. This is the position actually written to the
            /// click tool and the prebuild.
            /// </summary>
            public Vector3 FinalPosition;
            public float Yaw;
            /// <summary>
            /// TargetCount counts veins of the target group inside the rectangle; TotalCount counts
            /// all veins of the target type inside it, from any group.
            /// </summary>
            public int TargetCount;
            public int TotalCount;
        }

        /// <summary>
        /// Single placement for the group under the cursor. Every precondition returns silently
        /// except a missing miner item, no nearby group, or an existing miner on the group, which
        /// show a tip. The real work is done by TryPlaceGroup with batchMode false.
        /// </summary>
        internal static void TryPlace()
        {
            if (!GameMain.isRunning || GameMain.isPaused || DSPGame.IsMenuDemo)
            {
                return;
            }

            Player player = GameMain.mainPlayer;
            PlanetData planet = GameMain.localPlanet;
            if (player == null || planet == null || !planet.factoryLoaded)
            {
                return;
            }

            PlanetFactory factory = planet.factory;
            PlanetPhysics physics = planet.physics;
            if (factory == null || physics == null || physics.nearColliderLogic == null)
            {
                return;
            }

            PlayerAction_Build action = player.controller?.actionBuild;
            if (action == null || !action.active || action.activeTool != action.clickTool)
            {
                return;
            }

            BuildTool_Click click = action.clickTool;
            if (!click.cursorValid)
            {
                return;
            }

            ItemProto item = LDB.items.Select(player.inhandItemId);
            if (item == null)
            {
                return;
            }

            // The click tool's prefab is preferred over the item's. Only a prefab flagged as both
            // vein miner and vein collector moves on.
            PrefabDesc desc = click.handPrefabDesc ?? item.prefabDesc;
            if (desc == null || !desc.veinMiner || !desc.isVeinCollector)
            {
                return;
            }

            // A snapped cast position within 1 unit of the planet centre means no ground hit, so
            // the player's build target is used in its place. If that is also near the origin,
            // there is nothing to aim at.
            Vector3 position = click.castGroundPosSnapped;
            if (position.sqrMagnitude < 1f)
            {
                position = player.buildTarget.position;
            }
            if (position.sqrMagnitude < 1f)
            {
                return;
            }

            // The item check runs before any search, so an empty inventory never triggers vein
            // restoration or foundation paving.
            if (!HasItem(player, item.ID))
            {
                AutoPlaceMinerPlugin.Tip(L10n.T("背包中没有大型采矿机", "No Advanced Mining Machine in the inventory."));
                return;
            }

            bool autoFoundation = AutoPlaceMinerPlugin.AutoFoundation?.Value ?? true;
            bool restoreBuried = AutoPlaceMinerPlugin.RestoreBuriedVeins?.Value ?? true;
            // With restoreBuried on, buried veins count when choosing the group, so a fully buried
            // cluster can still be targeted and restored.
            if (!FindTargetGroup(factory, position, planet.realRadius, restoreBuried, out int group, out EVeinType type, out Vector3 groupCenter, out float groupRadius, out int groupVeinCount))
            {
                AutoPlaceMinerPlugin.Tip(L10n.T("附近没有可开采的固体矿脉", "No minable solid veins nearby."));
                return;
            }

            // Any prebuild or entity of the same item within groupRadius + 12 of the centre blocks
            // a second machine on the same cluster.
            if (HasExistingMiner(factory, item.ID, groupCenter, groupRadius))
            {
                AutoPlaceMinerPlugin.Tip(L10n.T("该矿脉群已有大型采矿机或虚影", "This vein group already has an Advanced Mining Machine or ghost."));
                return;
            }

            TryPlaceGroup(player, planet, factory, physics, click, item, desc, group, type, position, autoFoundation, restoreBuried, false, out _ );
        }

        /// <summary>
        /// Runs the placement pipeline for one group. It computes stats, may restore buried veins,
        /// tries direct geometric candidates (coarse scan, then fine scan), reports full-coverage
        /// failures, and finally falls back to the grid search. Batch mode suppresses tips and lets
        /// Place make out-of-range or partial-coverage ghosts. ghostPlaced is true only when Place
        /// reports it used a ghost. Returns false without side effects when the group no longer has
        /// valid veins.
        /// </summary>
        private static bool TryPlaceGroup(
            Player player, PlanetData planet, PlanetFactory factory, PlanetPhysics physics, BuildTool_Click click,
            ItemProto item, PrefabDesc desc, int group, EVeinType type, Vector3 position, bool autoFoundation, bool restoreBuried,
            bool batchMode, out bool ghostPlaced)
        {
            ghostPlaced = false;
            // Buried veins are included here so that the group radius covers them;
            // RestoreTargetVeins sizes its obstacle search from this radius.
            if (!ComputeGroupStats(factory, group, type, planet.realRadius, true, out Vector3 groupCenter, out float groupRadius, out int groupVeinCount))
            {
                return false;
            }

            // 先复位埋在地下的矿脉，再重新计算中心、半径和矿脉数。
            if (restoreBuried)
            {
                int restored = RestoreTargetVeins(factory, planet, physics, group, type, groupRadius);
                // Stats are computed again with buried veins excluded, because only surface veins
                // can be covered. Any vein that could not be restored therefore drops out of
                // groupVeinCount and no longer counts toward full coverage.
                if (!ComputeGroupStats(factory, group, type, planet.realRadius, false, out groupCenter, out groupRadius, out groupVeinCount))
                {
                    if (!batchMode)
                    {
                        AutoPlaceMinerPlugin.Tip(restored > 0 ? L10n.T("被掩埋的矿脉恢复后仍没有可用矿脉", "No usable veins remain after restoring buried veins.") : L10n.T("矿脉被完全掩埋，且无法安全恢复", "The veins are fully buried and could not be safely restored."));
                    }
                    return false;
                }
                if (restored > 0)
                {
                    AutoPlaceMinerPlugin.VerboseInfo($"恢复被掩埋矿脉 {restored} 条，矿脉群共 {groupVeinCount} 条");
                }
            }
            else if (!ComputeGroupStats(factory, group, type, planet.realRadius, false, out groupCenter, out groupRadius, out groupVeinCount))
            {
                return false;
            }

            AutoPlaceMinerPlugin.VerboseInfo($"搜索目标：group={group}，type={type}，矿脉 {groupVeinCount} 条，" +
                $"center={groupCenter}，radius={groupRadius:0.0}，" +
                $"player={player.position}，buildArea={player.mecha.buildArea:0.0}");
            var searchTimer = System.Diagnostics.Stopwatch.StartNew();
            // The 4° pass evaluates 90 angles. Only when it yields nothing is the 720-angle 0.5°
            // pass run at once. When the coarse pass does yield candidates, the fine pass runs
            // only after all of them fail in Place.
            List<Candidate> directCandidates = BuildDirectCandidates(factory, planet, player, group, type, groupVeinCount, groupCenter, groupRadius, position, click.yaw, out bool directOutOfRange, batchMode, desc, physics, CoarseDirectAngleStep);
            bool coarseHadCandidates = directCandidates.Count > 0;
            if (!coarseHadCandidates)
            {
                List<Candidate> fine = BuildDirectCandidates(factory, planet, player, group, type, groupVeinCount, groupCenter, groupRadius, position, click.yaw, out directOutOfRange, batchMode, desc, physics, DirectAngleStep);
                if (fine.Count > 0) directCandidates = fine;
                AutoPlaceMinerPlugin.VerboseInfo($"几何扫描：90 角度粗扫无候选，0.5° 精扫得到 {directCandidates.Count} 个候选");
            }
            bool directSupplyMissing = false;
            bool directFullCollision = false;
            bool placedAsGhost = false;
            // Calls Place with reportFailure false, so direct attempts never show a tip and the
            // caller chooses the message. Each call overwrites directSupplyMissing and
            // directFullCollision, so after the fine retry they describe the last list tried.
            bool TryDirect(List<Candidate> list)
            {
                if (list.Count == 0) return false;
                var placeTimer = System.Diagnostics.Stopwatch.StartNew();
                bool placed = Place(player, planet, factory, physics, click, item, desc, list, groupCenter, groupRadius, groupVeinCount, autoFoundation, out directSupplyMissing, out directFullCollision, out bool usedGhost, false, batchMode, ghost: false, autoRangeGhost: batchMode);
                placeTimer.Stop();
                if (placed)
                {
                    placedAsGhost = usedGhost;
                    AutoPlaceMinerPlugin.VerboseInfo($"大型采矿机使用几何扫描候选完成放置（{list.Count} 个候选）；" +
                        $"几何搜索 {searchTimer.ElapsedMilliseconds}ms，原生校验+放置 {placeTimer.ElapsedMilliseconds}ms");
                }
                return placed;
            }
            if (TryDirect(directCandidates))
            {
                ghostPlaced = placedAsGhost;
                return true;
            }

            // 粗扫可能漏掉 0.5° 细扫才能找到的满覆盖候选：
            //   先试原始候选，仍不成功就做一次精扫再试。
            if (coarseHadCandidates)
            {
                List<Candidate> fine = BuildDirectCandidates(factory, planet, player, group, type, groupVeinCount, groupCenter, groupRadius, position, click.yaw, out directOutOfRange, batchMode, desc, physics, DirectAngleStep);
                if (fine.Count > 0)
                {
                    directCandidates = fine;
                    AutoPlaceMinerPlugin.VerboseInfo($"几何扫描：粗扫候选全部校验失败，0.5° 精扫得到 {directCandidates.Count} 个候选");
                    if (TryDirect(directCandidates))
                    {
                        ghostPlaced = placedAsGhost;
                        return true;
                    }
                }
            }

            searchTimer.Stop();
            // In single mode, a best geometric position beyond build range stops the run and asks
            // the player to move closer. Batch mode passes this point because it may place ghosts
            // out of range.
            if (directOutOfRange && !batchMode)
            {
                AutoPlaceMinerPlugin.VerboseWarning($"几何最优位置超出建造范围（候选 {directCandidates.Count} 个）");
                AutoPlaceMinerPlugin.Tip(L10n.T("最优摆放位置超出建造范围，请靠近矿脉后再试。", "The best placement position is outside build range. Move closer to the veins and try again."));
                return false;
            }
            // 最优候选已经是满覆盖，校验又失败——直接报告原因更便于排查。
            if (directCandidates.Count > 0 && directCandidates[0].TargetCount >= groupVeinCount)
            {
                if (directSupplyMissing)
                {
                    AutoPlaceMinerPlugin.VerboseWarning("满覆盖候选需要地基，但地基物品或沙土不足");
                    if (!batchMode)
                    {
                        AutoPlaceMinerPlugin.Tip(L10n.T("地基物品或沙土不足，无法为水中矿脉铺设地基。", "Not enough foundation items or soil to pave the underwater vein placement."));
                    }
                    return false;
                }

                // When the full-coverage failure was not caused by a collision, single mode stops
                // instead of placing a worse partial machine. Batch mode and collision failures go
                // on to the grid search.
                if (!directFullCollision)
                {
                    if (!batchMode)
                    {
                        AutoPlaceMinerPlugin.VerboseWarning($"满覆盖候选均未通过原生建造校验（{directCandidates.Count} 个候选），不回退低覆盖位置");
                        AutoPlaceMinerPlugin.Tip(L10n.T("找到满覆盖位置，但原生建造校验未通过。请清理碰撞或换一个矿脉群边缘再试。", "A full-coverage position was found but failed native build checks. Clear obstructions or try another edge of the vein group."));
                        return false;
                    }
                    AutoPlaceMinerPlugin.VerboseInfo("批量模式：满覆盖候选原生校验失败，回退低覆盖位置生成虚影");
                }
                else
                {
                    AutoPlaceMinerPlugin.VerboseInfo("满覆盖候选仅因矿脉碰撞失败，回退低覆盖位置");
                }
            }

            var buildTimer = System.Diagnostics.Stopwatch.StartNew();
            // The grid fallback only produces candidates within build range (Evaluate keeps its
            // range check), ranked best first.
            List<Candidate> candidates = BuildCandidates(factory, planet, player, group, type, groupCenter, groupRadius, groupVeinCount, position, click.yaw);
            buildTimer.Stop();

            if (candidates.Count == 0)
            {
                if (!batchMode)
                {
                    AutoPlaceMinerPlugin.Tip(L10n.T("当前矿脉附近没有可覆盖的建造位置", "No valid placement position near the current veins."));
                }
                return false;
            }

            AutoPlaceMinerPlugin.VerboseInfo($"目标矿脉群 {group}（{type}），共 {groupVeinCount} 条，中心 {groupCenter}，半径 {groupRadius:0.0}m，" +
                $"几何候选 {directCandidates.Count} 个（{searchTimer.ElapsedMilliseconds}ms），" +
                $"兜底网格候选 {candidates.Count} 个（{buildTimer.ElapsedMilliseconds}ms），" +
                $"兜底最大覆盖 {candidates[0].TargetCount}/{groupVeinCount} 条");

            // Only this final attempt reports failures to the player, and only in single mode. In
            // batch mode the build area is widened and ghosts are decided automatically.
            bool success = Place(player, planet, factory, physics, click, item, desc, candidates, groupCenter, groupRadius, groupVeinCount, autoFoundation, out _, out _, out bool fallbackGhost, !batchMode, batchMode, ghost: false, autoRangeGhost: batchMode);
            if (success) ghostPlaced = fallbackGhost;
            return success;
        }

        /// <summary>
        /// Batch action. It finds the ore type of the group near the cursor and runs TryPlaceGroup
        /// on every group of that type on the planet, nearest to the player first. Groups that
        /// already have a miner or ghost are skipped. One summary tip reports placements, ghosts,
        /// failures and whether the cap was reached.
        /// </summary>
        internal static void TryPlaceOtherGroups()
        {
            if (!GameMain.isRunning || GameMain.isPaused || DSPGame.IsMenuDemo)
            {
                return;
            }

            Player player = GameMain.mainPlayer;
            PlanetData planet = GameMain.localPlanet;
            if (player == null || planet == null || !planet.factoryLoaded)
            {
                return;
            }

            PlanetFactory factory = planet.factory;
            PlanetPhysics physics = planet.physics;
            if (factory == null || physics == null || physics.nearColliderLogic == null)
            {
                return;
            }

            PlayerAction_Build action = player.controller?.actionBuild;
            if (action == null || !action.active || action.activeTool != action.clickTool)
            {
                return;
            }

            BuildTool_Click click = action.clickTool;
            if (!click.cursorValid)
            {
                return;
            }

            ItemProto item = LDB.items.Select(player.inhandItemId);
            if (item == null)
            {
                AutoPlaceMinerPlugin.Tip(L10n.T("背包中没有大型采矿机", "No Advanced Mining Machine in the inventory."));
                return;
            }

            PrefabDesc desc = click.handPrefabDesc ?? item.prefabDesc;
            if (desc == null || !desc.veinMiner || !desc.isVeinCollector)
            {
                return;
            }

            Vector3 position = click.castGroundPosSnapped;
            if (position.sqrMagnitude < 1f)
            {
                position = player.buildTarget.position;
            }
            if (position.sqrMagnitude < 1f)
            {
                return;
            }

            bool autoFoundation = AutoPlaceMinerPlugin.AutoFoundation?.Value ?? true;
            bool restoreBuried = AutoPlaceMinerPlugin.RestoreBuriedVeins?.Value ?? true;
            if (!FindTargetGroup(factory, position, planet.realRadius, restoreBuried, out int sourceGroup, out EVeinType type, out _, out _, out _))
            {
                AutoPlaceMinerPlugin.Tip(L10n.T("附近没有可确定类型的固体矿脉", "No minable solid vein group nearby to determine the ore type."));
                return;
            }

            // Groups come back sorted by distance from the player, so when the cap is hit the
            // nearest groups are the ones handled.
            var groups = FindSameTypeGroups(factory, sourceGroup, type, planet.realRadius, player.position, restoreBuried);
            if (groups.Count == 0)
            {
                AutoPlaceMinerPlugin.Tip(L10n.T("当前星球没有其它同类矿脉群", "No other vein groups of the same type on this planet."));
                return;
            }

            int placed = 0;
            int ghosts = 0;
            int failed = 0;
            // Reported whenever more groups exist than the cap, even if skipped or failed groups
            // mean the cap is never reached.
            bool limited = groups.Count > MaxBatchGroups;
            foreach (var group in groups)
            {
                // Only successes count toward the cap; skipped and failed groups do not use it up.
                if (placed >= MaxBatchGroups)
                {
                    break;
                }

                // The check is repeated on every iteration, so a miner placed earlier in this loop
                // near another group's centre also causes that group to be skipped.
                if (HasExistingMiner(factory, item.ID, group.Center, group.Radius))
                {
                    continue;
                }

                // The group centre takes the place of the cursor position, so Compare prefers
                // candidates near the centre of each cluster.
                if (!TryPlaceGroup(player, planet, factory, physics, click, item, desc, group.Group, type, group.Center, autoFoundation, restoreBuried, true, out bool ghost))
                {
                    failed++;
                    continue;
                }

                placed++;
                if (ghost)
                {
                    ghosts++;
                }
            }

            AutoPlaceMinerPlugin.Tip(L10n.T(
                $"已为 {placed} 个同类矿脉群放置大型采矿机" + (ghosts > 0 ? $"，其中 {ghosts} 个为范围外虚影" : "") + (failed > 0 ? $"，{failed} 个失败" : "") + (limited ? $"，本次最多处理 {MaxBatchGroups} 个" : ""),
                $"Placed miners for {placed} same-type vein groups" + (ghosts > 0 ? $", {ghosts} as out-of-range ghosts" : "") + (failed > 0 ? $", {failed} failed" : "") + (limited ? $", limited to {MaxBatchGroups} this time" : "")));
        }

        /// <summary>
        /// Collects the distinct group indexes of live veins of the given type that have colliders
        /// and a positive group index. It keeps only those whose stats still yield at least one
        /// vein, and sorts them by squared distance from group centre to the player.
        /// </summary>
        private static List<VeinGroupInfo> FindSameTypeGroups(PlanetFactory factory, int currentGroup, EVeinType type, float realRadius, Vector3 playerPosition, bool includeBuried)
        {
            // The set removes duplicates, because every vein of a group reports the same
            // groupIndex.
            var indexes = new HashSet<int>();
            VeinData[] veins = factory.veinPool;
            for (int i = 1; i < factory.veinCursor && i < veins.Length; i++)
            {
                ref VeinData vein = ref veins[i];
                if (vein.id == i && vein.amount > 0 && vein.type == type && vein.colliderId > 0 && vein.groupIndex > 0)
                {
                    indexes.Add(vein.groupIndex);
                }
            }

            var result = new List<VeinGroupInfo>();
            foreach (int group in indexes)
            {
                if (ComputeGroupStats(factory, group, type, realRadius, includeBuried, out Vector3 center, out float radius, out int veinCount))
                {
                    result.Add(new VeinGroupInfo { Group = group, Center = center, Radius = radius, VeinCount = veinCount });
                }
            }

            result.Sort((a, b) => (a.Center - playerPosition).sqrMagnitude.CompareTo((b.Center - playerPosition).sqrMagnitude));
            return result;
        }

        /// <summary>
        /// Summary of one vein group for batch processing; Center and Radius come from
        /// ComputeGroupStats.
        /// </summary>
        private sealed class VeinGroupInfo
        {
            public int Group;
            public Vector3 Center;
            public float Radius;
            public int VeinCount;
        }

        /// <summary>
        /// Looks for a prebuild (ghost or pending build) or a finished entity of the same item near
        /// the group. With radius 10 the search distance is 22, compared as squared values (484).
        /// Pool slots whose id does not match their index are treated as free and skipped.
        /// </summary>
        private static bool HasExistingMiner(PlanetFactory factory, int itemId, Vector3 center, float radius)
        {
            float maximum = radius + 12f;
            float maximumSqr = maximum * maximum;
            PrebuildData[] prebuilds = factory.prebuildPool;
            for (int i = 1; i < factory.prebuildCursor && i < prebuilds.Length; i++)
            {
                ref PrebuildData prebuild = ref prebuilds[i];
                if (prebuild.id == i && prebuild.protoId == itemId && (prebuild.pos - center).sqrMagnitude <= maximumSqr)
                {
                    return true;
                }
            }

            EntityData[] entities = factory.entityPool;
            for (int i = 1; i < factory.entityCursor && i < entities.Length; i++)
            {
                ref EntityData entity = ref entities[i];
                if (entity.id == i && entity.protoId == itemId && (entity.pos - center).sqrMagnitude <= maximumSqr)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds PrebuildData straight from the validated preview, so the ghost gets the same
        /// position, rotation and parameters (including the counted vein slots) that the native
        /// check saw. It returns the new prebuild id from AddPrebuildDataWithComponents; Place
        /// treats a value ≤ 0 as failure.
        /// </summary>
        private static int CreateGhostPrebuild(PlanetFactory factory, BuildPreview preview)
        {
            // 只创建预建造，不消耗物品。
            var data = new PrebuildData
            {
                isDestroyed = false,
                protoId = (short)preview.item.ID,
                modelIndex = (short)preview.desc.modelIndex,
                pos = preview.lpos,
                pos2 = preview.lpos2,
                rot = preview.lrot,
                rot2 = preview.lrot2,
                tilt = preview.tilt,
                pickOffset = (short)preview.inputOffset,
                insertOffset = (short)preview.outputOffset,
                recipeId = preview.recipeId,
                filterId = preview.filterId,
                content = preview.content,
                itemRequired = 1
            };
            // The parameter array is sized from the preview's paramCount and copied element by
            // element.
            data.InitParametersArray(preview.paramCount);
            for (int i = 0; i < preview.paramCount; i++)
            {
                data.parameters[i] = preview.parameters[i];
            }

            return factory.AddPrebuildDataWithComponents(data);
        }

        /// <summary>
        /// Picks the best candidate and commits it. Candidates must arrive sorted by Compare.
        /// Steps: geometric collision prefilter, native Validate in ranked order with a cap,
        /// sampled checks beyond the cap, optional foundation paving for candidates that could beat
        /// the best, revalidation of the winner, then a ghost or a real prebuild. The out flags
        /// report whether foundation supplies ran short, whether a full-coverage candidate
        /// collided, and whether a ghost was used. Any failure returns false.
        /// </summary>
        private static bool Place(
            Player player, PlanetData planet, PlanetFactory factory, PlanetPhysics physics, BuildTool_Click click,
            ItemProto item, PrefabDesc desc, List<Candidate> candidates,
            Vector3 searchCenter, float searchRadius, int groupVeinCount,
            bool autoFoundation, out bool foundationSupplyMissing,
            out bool fullCoverageCollision, out bool usedGhost, bool reportFailure,
            bool allowOutOfRange = false, bool ghost = false, bool autoRangeGhost = false)
        {
            foundationSupplyMissing = false;
            fullCoverageCollision = false;
            usedGhost = ghost;
            // The real build area is kept because allowOutOfRange overwrites it and the auto-ghost
            // range test must use the unlocked value.
            float originalBuildArea = player.mecha.buildArea;
            if (allowOutOfRange)
            {
                // Widening the build area to the planet's diameter plus 100 puts every point on
                // the planet within range, so the native check never rejects a candidate for
                // distance.
                player.mecha.buildArea = planet.realRadius * 2f + 100f;
            }
            // A separate click tool lets validation run without disturbing the player's live tool;
            // it is freed in the outer finally.
            var validator = new BuildTool_Click();
            validator._Init(GameMain.data);
            try
            {
                validator.planet = planet;
                validator.factory = factory;
                validator.handItem = item;
                validator.handPrefabDesc = desc;
                // The validator needs a cast position before PrepareValidator; Validate replaces
                // it with each candidate's position.
                validator.castGroundPosSnapped = candidates[0].Position;
                if (!PrepareValidator(validator))
                {
                    if (reportFailure)
                    {
                        AutoPlaceMinerPlugin.Tip(L10n.T("无法初始化建造校验器，请查看日志", "Could not initialize the build validator. Check the log."));
                    }
                    return false;
                }
                // The only preview held by the validator. Validate resets and refills it for each
                // candidate, so after the loop it holds whichever candidate was checked last.
                var check = new BuildPreview();
                validator.buildPreviews.Add(check);
                // The live tool's first preview index is reused so the native check treats the
                // candidate preview like the one on screen; -1 when the live tool has none.
                int livePreviewIndex = click.buildPreviews != null && click.buildPreviews.Count > 0 ? click.buildPreviews[0].previewIndex : -1;

                // Validate writes controller.cmd.test for every candidate; the player's value is
                // saved here and put back in the inner finally.
                Vector3 originalTest = player.controller.cmd.test;
                // 隐藏实时预览模型，避免在建造蓝图上绘制候选位置。
                List<GameObject> hiddenPreviewModels = HideLivePreviewModels(click.actionBuild.model);
                try
                {
                    // Colliders are refreshed and activated around the group, and transforms
                    // synced, so that the native check sees current buildings and veins before any
                    // candidate is tested.
                    physics.RefreshColliders();
                    physics.nearColliderLogic.ActiveCollidersInArea(searchCenter, Mathf.Max(64f, searchRadius + 52f));
                    Physics.SyncTransforms();
                // Obstacle list for the geometric prefilter, reused for every candidate and again
                // for the final ghost check.
                List<ColliderData> placementObstacles = CollectPlacementObstacles(physics, searchCenter, Mathf.Max(48f, searchRadius + DirectNearbyRadius));

                int collisionPrefilterCount = 0;
                int collisionVeinCount = 0;
                int collisionBuiltInCount = 0;
                Candidate best = null;
                // Holds the native vein count returned by Validate for the current best candidate,
                // not the geometric TotalCount.
                int bestTotal = 0;
                var conditionCounts = new Dictionary<EBuildCondition, int>();
                int nativeChecks = 0;
                int foundationAreas = 0;
                int foundationItems = 0;
                int foundationSand = 0;
                // Candidates rejected for ground or water conditions; the foundation pass uses
                // this set to tell terrain failures from other failures.
                var notOnGround = new HashSet<Candidate>();
                foreach (Candidate candidate in candidates)
                {
                    // 按覆盖量降序枚举：一旦当前候选不能超过现有最优，后续均不可能更优。
                    if (best != null && (candidate.TargetCount < best.TargetCount
                        || (candidate.TargetCount == best.TargetCount && candidate.TotalCount <= bestTotal)))
                    {
                        break;
                    }

                    // The counter goes up before the comparison, so exactly 512 candidates reach
                    // this point before the loop stops.
                    if (nativeChecks++ >= MaxNativeChecks)
                    {
                        break;
                    }

                    // The geometric prefilter runs only where it matters: for ghosts, which are
                    // placed without native rules, and for full-coverage candidates, where a
                    // precise collision reason is worth logging.
                    if (ghost || autoRangeGhost || candidate.TargetCount >= groupVeinCount)
                    {
                        // 虚影候选可以位于建造范围外，但不能包含矿脉或其它实体碰撞。
                        if (GeometryCollides(desc, candidate, placementObstacles, out string collisionDetail, out bool veinCollision))
                        {
                            collisionPrefilterCount++;
                            if (veinCollision) collisionVeinCount++;
                            else collisionBuiltInCount++;
                            if (candidate.TargetCount >= groupVeinCount) fullCoverageCollision = true;
                            if (AutoPlaceMinerPlugin.Verbose && collisionPrefilterCount <= 5)
                            {
                                AutoPlaceMinerPlugin.VerboseWarning((ghost ? "虚影" : "满覆盖") + "候选几何碰撞：" + collisionDetail);
                            }
                            // Geometric rejections are tallied as Collide, so the summary log
                            // merges them with native Collide failures.
                            conditionCounts[EBuildCondition.Collide] = conditionCounts.TryGetValue(EBuildCondition.Collide, out int geometricCollisions) ? geometricCollisions + 1 : 1;
                            continue;
                        }
                    }

                    if (Validate(validator, check, item, desc, candidate, livePreviewIndex, out int total, out EBuildCondition condition))
                    {
                        if (best == null || candidate.TargetCount > best.TargetCount || (candidate.TargetCount == best.TargetCount && total > bestTotal))
                        {
                            best = candidate;
                            bestTotal = total;
                        }
                    }
                    else
                    {
                        conditionCounts[condition] = conditionCounts.TryGetValue(condition, out int count) ? count + 1 : 1;
                        // Ground and water failures are remembered so the foundation pass can try
                        // paving under these positions.
                        if (condition == EBuildCondition.NeedGround || condition == EBuildCondition.NeedWater)
                        {
                            notOnGround.Add(candidate);
                        }
                        // A full-coverage candidate that fails only by collision sets the flag;
                        // TryPlaceGroup then moves on to lower coverage instead of stopping.
                        if (candidate.TargetCount >= groupVeinCount && condition == EBuildCondition.Collide)
                        {
                            fullCoverageCollision = true;
                        }
                    }
                }

                // With 2048 candidates the step is 2048 / 256 = 8, so indices 512, 520, 528 and so
                // on are checked, about 192 more checks. With fewer than 256 candidates the step
                // is clamped to 1.
                if (best == null && candidates.Count > MaxNativeChecks)
                {
                    // 兜底候选可能极多；按固定步长均匀抽样，避免全量 Validate 卡住游戏。
                    int step = Mathf.Max(1, candidates.Count / MaxSampledChecks);
                    for (int i = MaxNativeChecks; i < candidates.Count; i += step)
                    {
                        Candidate candidate = candidates[i];
                        if (Validate(validator, check, item, desc, candidate, livePreviewIndex, out int total, out EBuildCondition condition))
                        {
                            if (best == null || candidate.TargetCount > best.TargetCount || (candidate.TargetCount == best.TargetCount && total > bestTotal))
                            {
                                best = candidate;
                                bestTotal = total;
                            }
                        }
                        else
                        {
                            conditionCounts[condition] = conditionCounts.TryGetValue(condition, out int count) ? count + 1 : 1;
                            if (condition == EBuildCondition.NeedGround || condition == EBuildCondition.NeedWater)
                            {
                                notOnGround.Add(candidate);
                            }
                            if (candidate.TargetCount >= groupVeinCount && condition == EBuildCondition.Collide)
                            {
                                fullCoverageCollision = true;
                            }
                        }
                    }
                }

                if (autoFoundation && (best == null || best.TargetCount < groupVeinCount))
                {
                    // 只在原生建造校验之后自动铺地基：地形修复、地基物品消耗、
                    // 沙土铺设和 RefreshColliders 都会改变世界状态。
                    int foundationSize = FoundationHelper.GetFoundationSize(desc);
                    // At most four paving attempts per Place call, because each attempt spends
                    // items and changes the terrain.
                    int attempts = 0;
                    AutoPlaceMinerPlugin.VerboseInfo($"自动地基检查：水面判定 {NeedsFoundation(planet, candidates[0].Position, candidates[0].Yaw, desc)}，" +
                                      $"NeedGround/NeedWater 失败候选 {notOnGround.Count} 个，地基尺寸 {foundationSize}×{foundationSize}");
                    foreach (Candidate candidate in candidates)
                    {
                        // Candidates are sorted, so once one cannot cover more target veins than
                        // the current best, paving further down the list cannot improve the
                        // result.
                        if (best != null && candidate.TargetCount <= best.TargetCount)
                        {
                            break;
                        }

                        if (attempts >= 4)
                        {
                            break;
                        }

                        // A candidate qualifies when its spot or most of its footprint is
                        // underwater, or when the native check rejected it for ground and the
                        // terrain is low or the planet is lava or acid.
                        bool needsFoundation = NeedsFoundation(planet, candidate.Position, candidate.Yaw, desc);
                        bool failedOnGround = notOnGround.Contains(candidate);
                        bool lowTerrain = failedOnGround && FoundationHelper.IsLowTerrain(planet, candidate.Position);
                        bool lavaOrAcid = failedOnGround && FoundationHelper.IsLavaOrAcid(planet);
                        if (!needsFoundation && !lowTerrain && !lavaOrAcid)
                        {
                            continue;
                        }

                        // Supplies are checked before paving. A shortfall sets
                        // foundationSupplyMissing, which TryPlaceGroup turns into the foundation
                        // tip.
                        if (!FoundationHelper.CanAttempt(player))
                        {
                            foundationSupplyMissing = true;
                            AutoPlaceMinerPlugin.VerboseWarning("自动地基材料不足：需要地基物品和沙土");
                            break;
                        }
                        attempts++;
                        // A failure caused by missing supplies ends the paving pass; any other
                        // failure skips only this candidate.
                        if (!FoundationHelper.TryPave(planet, factory, player, candidate.Position, foundationSize, out int itemsUsed, out int sandUsed, out bool supplyMissing, out string failure))
                        {
                            if (supplyMissing)
                            {
                                foundationSupplyMissing = true;
                            }
                            AutoPlaceMinerPlugin.VerboseWarning($"水中矿脉铺地基失败：{failure ?? "未知原因"}（位置 {candidate.Position}）");
                            if (!supplyMissing)
                            {
                                continue;
                            }
                            break;
                        }

                        foundationAreas++;
                        foundationItems += itemsUsed;
                        foundationSand += sandUsed;
                        // After paving, the candidate is moved to realRadius + 0.2 (the paved
                        // surface), and Position and FinalPosition now coincide.
                        candidate.Position = candidate.Position.normalized * (planet.realRadius + 0.2f);
                        candidate.FinalPosition = candidate.Position;
                        // Physics is refreshed and marked dirty around the new foundation before
                        // revalidating, so the native check sees the paved ground.
                        physics.RefreshColliders();
                        physics.SetPlanetPhysicsColliderDirty();
                        physics.nearColliderLogic.ActiveCollidersInArea(candidate.Position, 48f);
                        Physics.SyncTransforms();
                        if (Validate(validator, check, item, desc, candidate, livePreviewIndex, out int terrainTotal, out EBuildCondition terrainCondition))
                        {
                            if (best == null || candidate.TargetCount > best.TargetCount || (candidate.TargetCount == best.TargetCount && terrainTotal > bestTotal))
                            {
                                best = candidate;
                                bestTotal = terrainTotal;
                            }
                        }
                        else
                        {
                            conditionCounts[terrainCondition] = conditionCounts.TryGetValue(terrainCondition, out int count) ? count + 1 : 1;
                            if (candidate.TargetCount >= groupVeinCount && terrainCondition == EBuildCondition.Collide)
                            {
                                fullCoverageCollision = true;
                            }
                            AutoPlaceMinerPlugin.VerboseWarning($"水中矿脉铺地基后仍无法建造：{terrainCondition}（位置 {candidate.Position}）");
                        }
                    }
                }

                // No candidate passed. The rejection tally is always logged. A tip is shown only
                // when reportFailure is set, naming missing foundation supplies if that was the
                // cause.
                if (best == null)
                {
                    var counts = new List<string>();
                    foreach (var pair in conditionCounts)
                    {
                        counts.Add($"{pair.Key}×{pair.Value}");
                    }
                    AutoPlaceMinerPlugin.VerboseWarning($"大型采矿机候选位置被原生规则拒绝：{string.Join(", ", counts)}" + (reportFailure ? "" : "（快速候选，接着做完整搜索）"));
                    if (reportFailure)
                    {
                        AutoPlaceMinerPlugin.Tip(foundationSupplyMissing ? L10n.T("地基物品或沙土不足，无法为水中矿脉铺设地基。", "Not enough foundation items or soil to pave the underwater vein placement.") : L10n.T("未找到无碰撞的摆放位置", "No collision-free placement position was found."));
                    }
                    return false;
                }

                // Validation runs again on best because later candidates overwrote the shared
                // preview. This fills the preview with best's data for CreatePrebuilds or
                // CreateGhostPrebuild, and also catches changes made by paving.
                if (!Validate(validator, check, item, desc, best, livePreviewIndex, out bestTotal, out _))
                {
                    if (reportFailure)
                    {
                        AutoPlaceMinerPlugin.Tip(L10n.T("选中的位置已失效，请重试", "The selected position is no longer valid. Try again."));
                    }
                    return false;
                }

                // 批量大型采矿机可越过已解锁建造范围生成虚影；最终实体只在范围内才可成功。
                bool finalGhost = ghost;
                if (autoRangeGhost)
                {
                    // Build range uses the saved build area plus 1, not the widened value. A
                    // partial-coverage best always becomes a ghost in this mode.
                    float maximum = originalBuildArea + 1f;
                    finalGhost = best.TargetCount < groupVeinCount || (best.Position - player.position).sqrMagnitude > maximum * maximum;
                }
                usedGhost = finalGhost;
                // 创建虚影前再做一次几何碰撞判定。
                if (finalGhost && GeometryCollides(desc, best, placementObstacles, out string ghostCollisionDetail, out bool ghostVeinCollision))
                {
                    conditionCounts[EBuildCondition.Collide] = conditionCounts.TryGetValue(EBuildCondition.Collide, out int furtherCollisions) ? furtherCollisions + 1 : 1;
                    if (ghostVeinCollision) collisionVeinCount++;
                    else collisionBuiltInCount++;
                    AutoPlaceMinerPlugin.VerboseWarning("虚影候选几何碰撞，跳过：" + ghostCollisionDetail);
                    if (reportFailure)
                    {
                        AutoPlaceMinerPlugin.Tip(L10n.T("虚影位置与矿脉或建筑碰撞，未放置", "The ghost position collides with veins or buildings, so it was not placed."));
                    }
                    return false;
                }
                // Placement uses FinalPosition, at the fixed realRadius + 0.2 height, while
                // validation used the terrain-height Position.
                Vector3 finalPosition = best.FinalPosition;
                // The live click tool is moved to the chosen pose, so the on-screen cursor matches
                // what was placed.
                click.yaw = best.Yaw;
                click.castGroundPosSnapped = finalPosition;
                click.actionBuild.buildTargetPositionWanted = finalPosition;
                validator.castGroundPosSnapped = finalPosition;
                check.lpos2 = check.lpos = finalPosition;
                // The preview rotation is rebuilt for the final position, because the rotation
                // from validation was for the terrain-height position.
                check.lrot = check.lrot2 = Maths.SphericalRotation(finalPosition, best.Yaw);
                int prebuildId;
                if (finalGhost)
                {
                    // A ghost prebuild uses no items. Its id is stored as a negative objId, the
                    // same way CreatePrebuilds reports prebuilds.
                    prebuildId = CreateGhostPrebuild(factory, check);
                    check.objId = prebuildId > 0 ? -prebuildId : 0;
                }
                else
                {
                    // Real placement goes through the validator's own CreatePrebuilds. The new
                    // prebuild id is read back from the negative objId it leaves on the preview,
                    // or 0 if none was created.
                    validator.CreatePrebuilds();
                    prebuildId = check.objId < 0 ? -check.objId : 0;
                }
                if (prebuildId <= 0)
                {
                    if (reportFailure)
                    {
                        AutoPlaceMinerPlugin.Tip(L10n.T("放置失败：物品不足或位置无效", "Placement failed: missing items or invalid position."));
                    }
                    return false;
                }

                if (collisionPrefilterCount > 0)
                {
                    AutoPlaceMinerPlugin.VerboseInfo($"几何预筛跳过 {collisionPrefilterCount} 个满覆盖候选" +
                        $"（矿脉 {collisionVeinCount}，建筑/矿机 {collisionBuiltInCount}）");
                }
                if (conditionCounts.Count > 0)
                {
                    var counts = new List<string>();
                    foreach (var pair in conditionCounts)
                    {
                        counts.Add($"{pair.Key}×{pair.Value}");
                    }
                    AutoPlaceMinerPlugin.VerboseInfo("本次原生校验拒绝统计：" + string.Join(", ", counts));
                }
                AutoPlaceMinerPlugin.LogInfo($"已放置大型采矿机：预建造 {prebuildId}，位置 {best.Position}，角度 {best.Yaw:0.0}°，" +
                          $"矿脉群共 {groupVeinCount} 条，本机覆盖当前群 {best.TargetCount} 条，同类型总覆盖 {bestTotal} 条" +
                          (foundationAreas > 0 ? $"，水中地基 {foundationAreas} 处（地基 {foundationItems}，沙土 {foundationSand}）" : ""));
                return true;
                }
                finally
                {
                    player.controller.cmd.test = originalTest;
                    RestoreLivePreviewModels(hiddenPreviewModels);
                }
            }
            finally
            {
                player.mecha.buildArea = originalBuildArea;
                validator._Free();
            }
        }

        /// <summary>
        /// True when the centre is underwater, or when more than half of the prefab's land points
        /// are. With 4 land points, 3 underwater gives 6 &gt; 4 (true) and 2 gives 4 &gt; 4
        /// (false). A prefab without land points is judged by its centre alone.
        /// </summary>
        private static bool NeedsFoundation(PlanetData planet, Vector3 position, float yaw, PrefabDesc desc)
        {
            if (FoundationHelper.IsUnderwater(planet, position))
            {
                return true;
            }

            Vector3[] points = desc?.landPoints;
            if (points == null || points.Length == 0)
            {
                return false;
            }

            Quaternion rotation = Maths.SphericalRotation(position, yaw);
            int underwater = 0;
            foreach (Vector3 point in points)
            {
                // Land points are flattened to y = 0 and rotated onto the tangent plane, so only
                // their horizontal footprint is tested.
                Vector3 globalPoint = position + rotation * new Vector3(point.x, 0f, point.z);
                if (FoundationHelper.IsUnderwater(planet, globalPoint))
                {
                    underwater++;
                }
            }

            return underwater * 2 > points.Length;
        }

        /// <summary>
        /// Gathers build colliders and vein colliders near the search area for the geometric
        /// prefilter. Returns an empty list when there are no collider chunks.
        /// </summary>
        private static List<ColliderData> CollectPlacementObstacles(PlanetPhysics physics, Vector3 center, float radius)
        {
            var result = new List<ColliderData>();
            if (physics?.colChunks == null)
            {
                return result;
            }

            foreach (ColliderContainer container in physics.colChunks)
            {
                for (int i = 1; i < container.cursor; i++)
                {
                    ColliderData collider = container.colliderPool[i];
                    // Empty slots (idType 0) are skipped. Only build colliders and veins count as
                    // obstacles; other non-build colliders do not.
                    if (collider.idType == 0 || (!collider.isForBuild && collider.objType != EObjectType.Vein))
                    {
                        continue;
                    }

                    // AABB/球实际占用必须完整纳入预筛，否则大型组件只以中心点判断会漏掉边角碰撞。
                    if (collider.shape != EColliderShape.Box && collider.shape != EColliderShape.Sphere && collider.shape != EColliderShape.Capsule)
                    {
                        continue;
                    }
                    // Each collider's extent and radius are added to the search radius, so a large
                    // collider whose centre lies outside the area but whose body reaches into it
                    // is still collected.
                    float maximumOffset = radius + collider.ext.magnitude + collider.radius;
                    if ((collider.pos - center).sqrMagnitude <= maximumOffset * maximumOffset)
                    {
                        result.Add(collider);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Overload for callers that need only a yes/no answer.
        /// </summary>
        private static bool GeometryCollides(PrefabDesc desc, Candidate candidate, List<ColliderData> obstacles)
        {
            return GeometryCollides(desc, candidate, obstacles, out _, out _);
        }

        /// <summary>
        /// Moves each of the prefab's build colliders to the candidate's position and yaw and tests
        /// it against every obstacle, stopping at the first overlap. veinCollision and detail
        /// describe only that first hit. A prefab without build colliders never collides.
        /// </summary>
        private static bool GeometryCollides(PrefabDesc desc, Candidate candidate, List<ColliderData> obstacles, out string detail, out bool veinCollision)
        {
            detail = null;
            veinCollision = false;
            if (!desc.hasBuildCollider || desc.buildColliders == null)
            {
                return false;
            }

            // 建筑碰撞体先变换到候选位置和朝向，再与障碍物逐一做精确相交判定。
            Quaternion rotation = Maths.SphericalRotation(candidate.Position, candidate.Yaw);
            for (int index = 0; index < desc.buildColliders.Length; index++)
            {
                ColliderData local = desc.buildColliders[index];
                ColliderData transformed = local;
                transformed.pos = candidate.Position + rotation * local.pos;
                transformed.q = rotation * local.q;

                // Every build collider is turned into a box for the intersection test, whatever
                // its shape.
                var box = new MinerPlacementGeometry.Box(transformed);
                foreach (ColliderData obstacle in obstacles)
                {
                    if (!MinerPlacementGeometry.Intersects(box, obstacle))
                    {
                        continue;
                    }

                    veinCollision = obstacle.objType == EObjectType.Vein;
                    detail = $"build[{index}] {transformed.shape} {transformed.pos} vs " +
                        $"{obstacle.objType}#{obstacle.objId} {obstacle.shape} {obstacle.pos}";
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false, with a log entry and a tip, when the reflected fields are missing.
        /// Otherwise it makes sure the validator has a one-slot package object before any native
        /// check runs.
        /// </summary>
        private static bool PrepareValidator(BuildTool validator)
        {
            if (TmpPackageField == null || TmpInhandIdField == null || TmpInhandCountField == null)
            {
                AutoPlaceMinerPlugin.LogError("找不到 BuildTool 的 tmpPackage/tmpInhandId/tmpInhandCount 字段，游戏版本可能已变更");
                AutoPlaceMinerPlugin.Tip(L10n.T("游戏版本不兼容：找不到建造校验字段", "Incompatible game version: build validator fields not found."));
                return false;
            }

            // PreviewUpdate 发现需求物品不足时会访问 tmpPackage。校验器仅读取数量。
            if (TmpPackageField.GetValue(validator) == null)
            {
                TmpPackageField.SetValue(validator, new StorageComponent(1));
            }

            return true;
        }

        /// <summary>
        /// Runs the game's build-condition check on one candidate and counts the vein parameter
        /// slots above zero from VeinParameterOffset onward. The candidate is accepted only if the
        /// check passes, the condition is Ok, nothing is covered (coverObjId 0), and at least one
        /// slot is positive. condition always reflects the preview after the native check.
        /// </summary>
        private static bool Validate(BuildTool_Click validator, BuildPreview preview, ItemProto item, PrefabDesc desc, Candidate candidate, int livePreviewIndex, out int total, out EBuildCondition condition)
        {
            total = 0;
            condition = EBuildCondition.NotInConstructArea;
            Vector3 position = candidate.Position;
            // Resetting clears the previous candidate's parameters and flags, because the same
            // preview object is reused for every candidate.
            preview.ResetAll();
            preview.item = item;
            preview.desc = desc;
            preview.lpos = preview.lpos2 = position;
            preview.lrot = preview.lrot2 = Maths.SphericalRotation(position, candidate.Yaw);
            preview.previewIndex = livePreviewIndex;
            preview.condition = EBuildCondition.Ok;
            validator.castGroundPosSnapped = position;
            validator.controller.cmd.test = position;
            // 候选校验只记录数量，不扣除物品。
            TmpInhandIdField.SetValue(validator, item.ID);
            TmpInhandCountField.SetValue(validator, 1);

            // 这是游戏原生建造校验，包括连接、覆盖、碰撞和建造范围。
            if (!validator.CheckBuildConditions())
            {
                condition = preview.condition;
                return false;
            }
            condition = preview.condition;
            // A nonzero coverObjId means the preview would replace an existing object, which is
            // not accepted.
            if (preview.condition != EBuildCondition.Ok || preview.coverObjId != 0)
            {
                return false;
            }
            // With paramCount at or below the offset there are no vein slots to count, so the
            // candidate is rejected.
            if (preview.parameters == null || preview.paramCount <= VeinParameterOffset)
            {
                return false;
            }

            for (int i = VeinParameterOffset; i < preview.paramCount; i++)
            {
                if (preview.parameters[i] > 0)
                {
                    total++;
                }
            }
            return total > 0;
        }

        /// <summary>
        /// Fast geometric search. For each yaw, target-group veins are projected onto a tangent
        /// plane and candidate rectangle centres are derived from them, best counts first. Each
        /// centre is scored with Evaluate without the range filter, full-coverage ones are checked
        /// for geometric collisions, and candidates in range (or any when allowOutOfRange) are
        /// kept. optimalOutOfRange is set when the best target count found is never reached in
        /// range.
        /// </summary>
        private static List<Candidate> BuildDirectCandidates(PlanetFactory factory, PlanetData planet, Player player, int targetGroup, EVeinType targetType, int groupVeinCount, Vector3 groupCenter, float groupRadius, Vector3 currentPosition, float currentYaw, out bool optimalOutOfRange, bool allowOutOfRange = false, PrefabDesc desc = null, PlanetPhysics physics = null, float angleStep = DirectAngleStep)
        {
            optimalOutOfRange = false;
            var result = new List<Candidate>();
            // Covers every vein type, so Evaluate can reject rectangles that contain other ores.
            var nearby = CollectNearbyVeins(factory, groupCenter, groupRadius + DirectNearbyRadius, planet.realRadius);
            var local = new List<Vector2>();
            var angleCenters = new List<AngleCenter>();
            var window = new List<Vector2>();
            // Projection origin for this call: the group centre scaled to the 200-unit sphere.
            Vector3 fieldReference = groupCenter.normalized * 200f;
            float distanceLimit = player.mecha.buildArea + 1f;
            float distanceLimitSqr = distanceLimit * distanceLimit;
            // 360 / 4 gives 90 angles and 360 / 0.5 gives 720. RoundToInt guards against float
            // error in the division.
            int angleCount = Mathf.RoundToInt(360f / angleStep);
            int bestTarget = 0;
            int bestInRange = 0;
            bool foundFull = false;
            int fullCandidateCount = 0;
            int fullCollisionCount = 0;
            // Obstacles for the full-coverage collision check are gathered only when both desc and
            // physics are given.
            List<ColliderData> directObstacles = desc != null && physics != null ? CollectPlacementObstacles(physics, groupCenter, groupRadius + DirectNearbyRadius + 20f) : null;
            for (int angleIndex = 0; angleIndex < angleCount; angleIndex++)
            {
                float yaw = angleIndex * angleStep;
                Quaternion rotation = Maths.SphericalRotation(groupCenter, yaw);
                // The tangent axes for this yaw are taken at the group centre, so every vein in
                // the cluster is projected with the same axes.
                Vector3 right = rotation * Vector3.right;
                Vector3 forward = rotation * Vector3.forward;
                local.Clear();
                foreach (NearbyVein vein in nearby)
                {
                    if (vein.Group != targetGroup || vein.Type != targetType)
                    {
                        continue;
                    }
                    // The vein's offset from the reference point is split into right (x) and
                    // forward (y) components, giving plane coordinates in projection-sphere units.
                    Vector3 offset = vein.Normalized - fieldReference;
                    local.Add(new Vector2(Vector3.Dot(offset, right), Vector3.Dot(offset, forward)));
                }
                if (local.Count == 0)
                {
                    continue;
                }

                // Sorting by y, then x, is required by AddRectangleCenters, whose sliding window
                // assumes the points are in ascending y.
                local.Sort((a, b) =>
                {
                    int c = a.y.CompareTo(b.y);
                    return c == 0 ? a.x.CompareTo(b.x) : c;
                });

                angleCenters.Clear();
                // Each vein yields two column windows: one with the vein on the left edge and one
                // with it on the right edge (left − 12.5). Together they cover every column
                // boundary that can change which veins are inside.
                for (int i = 0; i < local.Count; i++)
                {
                    float left = local[i].x;
                    AddRectangleCenters(local, left, window, angleCenters);
                    AddRectangleCenters(local, left - FieldHalfWidth * 2f, window, angleCenters);
                }
                if (angleCenters.Count == 0)
                {
                    continue;
                }

                // 首先验证目标最多、且与中心最近的角度中心；若建造范围内不足，才扩大到更多角度中心。
                angleCenters.Sort((a, b) =>
                {
                    int c = b.Count.CompareTo(a.Count);
                    if (c != 0) return c;
                    c = a.U.CompareTo(b.U);
                    return c == 0 ? a.V.CompareTo(b.V) : c;
                });
                // Centres already scored for this yaw; another centre within 0.5 units (0.25
                // squared) of one of them is skipped.
                var localUsedCenters = new List<AngleCenter>();
                int evaluatedForAngle = 0;
                for (int seedIndex = 0; seedIndex < angleCenters.Count; seedIndex++)
                {
                    // Partial-coverage centres stop after 12 have been added for this angle.
                    // Full-coverage centres are still evaluated after that, because the condition
                    // checks the centre's Count.
                    if (angleCenters[seedIndex].Count < groupVeinCount && evaluatedForAngle >= DirectCentersPerAngle)
                    {
                        break;
                    }

                    bool duplicate = false;
                    foreach (AngleCenter used in localUsedCenters)
                    {
                        if ((used.U - angleCenters[seedIndex].U) * (used.U - angleCenters[seedIndex].U) + (used.V - angleCenters[seedIndex].V) * (used.V - angleCenters[seedIndex].V) < 0.25f)
                        {
                            duplicate = true;
                            break;
                        }
                    }
                    if (duplicate)
                    {
                        continue;
                    }
                    localUsedCenters.Add(angleCenters[seedIndex]);

                    // The plane coordinates are mapped back to the projection sphere before
                    // Evaluate. Evaluate recounts the veins precisely, so the centre's own Count
                    // only sets the order.
                    Vector3 centerPx = (fieldReference + right * angleCenters[seedIndex].U + forward * angleCenters[seedIndex].V).normalized * 200f;
                    // The build-range filter is off here; range is tracked separately so the
                    // out-of-range flag can be computed.
                    Candidate candidate = Evaluate(planet, centerPx, yaw, nearby, targetGroup, targetType, player.position, distanceLimitSqr, false);
                    if (candidate == null)
                    {
                        continue;
                    }
                    // A higher target count resets bestInRange; an in-range candidate that equals
                    // the current best then sets it. For example, if the best 10 is reached only
                    // out of range while 8 is in range, bestInRange ends at 0 and the flag is
                    // raised.
                    if (candidate.TargetCount > bestTarget)
                    {
                        bestTarget = candidate.TargetCount;
                        bestInRange = 0;
                    }
                    bool inRange = (candidate.Position - player.position).sqrMagnitude <= distanceLimitSqr;
                    bool fullCoverage = candidate.TargetCount >= groupVeinCount;
                    if (inRange && candidate.TargetCount == bestTarget)
                    {
                        bestInRange = bestTarget;
                    }
                    if (fullCoverage)
                    {
                        foundFull = true;
                        if (inRange || allowOutOfRange)
                        {
                            fullCandidateCount++;
                        }
                        // A full-coverage candidate that collides is dropped here. It still sets
                        // foundFull and, if in range, counts toward fullCandidateCount for the
                        // log.
                        if (desc != null && directObstacles != null && GeometryCollides(desc, candidate, directObstacles))
                        {
                            fullCollisionCount++;
                            continue;
                        }
                    }

                    if (inRange || allowOutOfRange)
                    {
                        result.Add(candidate);
                        // Once a full-coverage candidate is accepted for this yaw, no other centre
                        // at this yaw is evaluated. evaluatedForAngle grows only for partial
                        // candidates.
                        if (fullCoverage)
                        {
                            break;
                        }
                        evaluatedForAngle++;
                    }
                }
            }

            optimalOutOfRange = bestTarget > 0 && bestInRange < bestTarget;
            if (foundFull)
            {
                // When any full-coverage candidate survived, the partial ones are removed. If none
                // survived, the partial ones are kept so that ghost or fallback placement still
                // has options.
                if (result.Exists(candidate => candidate.TargetCount >= groupVeinCount))
                {
                    result.RemoveAll(candidate => candidate.TargetCount < groupVeinCount);
                }
                else
                {
                    AutoPlaceMinerPlugin.VerboseInfo($"几何扫描：{fullCandidateCount} 个满覆盖候选均被几何碰撞排除，" +
                        $"保留 {result.Count} 个低覆盖候选用于虚影回退");
                }
                result = SelectDiverseCandidates(result, currentPosition, currentYaw);
                AutoPlaceMinerPlugin.VerboseInfo($"几何扫描：收集到 {fullCandidateCount} 个满覆盖候选，几何碰撞排除 {fullCollisionCount} 个，" +
                    $"选取 {result.Count} 个不同朝向的候选进行校验（目标 {groupVeinCount} 条）");
            }
            // The final list is always sorted by Compare, because Place's early break relies on
            // ranked order.
            result.Sort((a, b) => Compare(a, b, currentPosition, currentYaw));
            return result;
        }

        /// <summary>
        /// Trims a long list to 48 while keeping variety of yaw. First it keeps the best candidate
        /// in each 10° bin (up to 36), then fills the remaining slots in ranked order. Lists of 48
        /// or fewer come back unchanged. This sorts the input list in place.
        /// </summary>
        private static List<Candidate> SelectDiverseCandidates(List<Candidate> candidates, Vector3 currentPosition, float currentYaw)
        {
            if (candidates.Count <= MaxFullCandidates)
            {
                return candidates;
            }

            // 按 10° 分桶，每个朝向保留最优候选，其余名额按排序补齐。
            const int bins = 36;
            var best = new Candidate[bins];
            foreach (Candidate candidate in candidates)
            {
                // Repeat folds negative or wrapped angles into [0, 360). For example, yaw 365 goes
                // to 5 and lands in bin 0, and −0.5 goes to 359.5 and lands in bin 35.
                int bin = Mathf.Clamp(Mathf.FloorToInt(Mathf.Repeat(candidate.Yaw, 360f) / 10f), 0, bins - 1);
                if (best[bin] == null || Compare(candidate, best[bin], currentPosition, currentYaw) < 0)
                {
                    best[bin] = candidate;
                }
            }

            var result = new List<Candidate>(MaxFullCandidates);
            foreach (Candidate candidate in best)
            {
                if (candidate != null) result.Add(candidate);
            }
            candidates.Sort((a, b) => Compare(a, b, currentPosition, currentYaw));
            foreach (Candidate candidate in candidates)
            {
                if (result.Count >= MaxFullCandidates)
                {
                    break;
                }

                // Contains compares by reference, so the bin winners already added are not added
                // twice.
                if (!result.Contains(candidate))
                {
                    result.Add(candidate);
                }
            }
            return result;
        }

        /// <summary>
        /// For one column of width 12.5 starting at left, slides a window over the points inside it
        /// (already in ascending y). For every end point it adds a centre whose rows span at most
        /// 15.5 units, together with the number of points covered. The window list is a scratch
        /// buffer that is cleared on every call.
        /// </summary>
        private static void AddRectangleCenters(List<Vector2> points, float left, List<Vector2> window, List<AngleCenter> centers)
        {
            window.Clear();
            float rightEdge = left + FieldHalfWidth * 2f;
            foreach (Vector2 point in points)
            {
                if (point.x >= left && point.x <= rightEdge)
                {
                    window.Add(point);
                }
            }
            if (window.Count == 0)
            {
                return;
            }

            // The full depth of the rectangle.
            const float depth = FieldHalfDepth * 2f;
            int start = 0;
            for (int end = 0; end < window.Count; end++)
            {
                // The start moves forward until the y span from start to end fits the depth. For
                // example, points at y 0, 5, 16, 20 give counts 1, 2, 2 (y 5–16) and 2 (y 16–20).
                while (window[end].y - window[start].y > depth)
                {
                    start++;
                }
                int count = end - start + 1;
                // The centre sits in the middle of the column and at the midpoint of the covered y
                // range, so the rectangle is centred on the points it covers.
                float u = left + FieldHalfWidth;
                float v = (window[start].y + window[end].y) * 0.5f;
                centers.Add(new AngleCenter(u, v, count));
            }
        }

         private static List<Candidate> BuildQuickCandidates(
            PlanetFactory factory,
            PlanetData planet,
            Player player,
            int targetGroup,
            EVeinType targetType,
            Vector3 groupCenter,
            float groupRadius,
            int groupVeinCount,
            Vector3 currentPosition,
            float currentYaw)
        {
            var result = new List<Candidate>();
            if (groupVeinCount <= 0)
            {
                return result;
            }

            float extent = Mathf.Clamp(groupRadius + 8f, 8f, 32f);
            List<NearbyVein> nearby = CollectNearbyVeins(factory, groupCenter, extent + NearbyRadius, planet.realRadius);
            Quaternion field = Maths.SphericalRotation(groupCenter, 0f);
            Vector3 right = field * Vector3.right;
            Vector3 forward = field * Vector3.forward;
            float buildDistance = player.mecha.buildArea + 1f;
            float distanceSqr = buildDistance * buildDistance;

            for (float u = -2f; u <= 2f; u += CoarseCenterStep)
            {
                for (float v = -2f; v <= 2f; v += CoarseCenterStep)
                {
                    Vector3 centerPx = (groupCenter + right * u + forward * v).normalized * 200f;
                    for (float yaw = 0f; yaw < 360f; yaw += CoarseAngleStep)
                    {
                        Candidate candidate = Evaluate(planet, centerPx, yaw, nearby, targetGroup, targetType, player.position, distanceSqr);
                        if (candidate != null && candidate.TargetCount >= groupVeinCount)
                        {
                            result.Add(candidate);
                        }
                    }
                }
            }

            result.Sort((a, b) => Compare(a, b, currentPosition, currentYaw));
            return result;
        }


        /// <summary>
        /// Brute-force fallback over a square grid of field centres around the group, at every 10°
        /// yaw. Only in-range candidates are kept. If none reaches full coverage, it refines around
        /// the best separated seeds, then does a wider extended refine. The result is always sorted
        /// by Compare and may be very large, which is why Place caps and samples its checks.
        /// </summary>
        private static List<Candidate> BuildCandidates(
            PlanetFactory factory,
            PlanetData planet,
            Player player,
            int targetGroup,
            EVeinType targetType,
            Vector3 groupCenter,
            float groupRadius,
            int groupVeinCount,
            Vector3 currentPosition,
            float currentYaw)
        {
            Quaternion field = Maths.SphericalRotation(groupCenter, 0f);
            Vector3 right = field * Vector3.right;
            Vector3 forward = field * Vector3.forward;
            // The grid half-size is kept between 8 and 32. With radius 10 the extent is 18, giving
            // 19 × 19 = 361 centres × 36 yaws = 12,996 Evaluate calls in the coarse pass.
            float extent = Mathf.Clamp(groupRadius + 8f, 8f, 32f);
            List<NearbyVein> nearby = CollectNearbyVeins(factory, groupCenter, extent + NearbyRadius, planet.realRadius);
            float buildDistance = player.mecha.buildArea + 1f;
            float distanceSqr = buildDistance * buildDistance;
            var coarse = new List<Candidate>();

            for (float worldU = -extent; worldU <= extent; worldU += CoarseCenterStep)
            {
                for (float worldV = -extent; worldV <= extent; worldV += CoarseCenterStep)
                {
                    Vector3 fieldCenterWorld = groupCenter + right * worldU + forward * worldV;
                    Vector3 fieldCenterPx = fieldCenterWorld.normalized * 200f;
                    for (float yaw = 0f; yaw < 360f; yaw += CoarseAngleStep)
                    {
                        Candidate candidate = Evaluate(planet, fieldCenterPx, yaw, nearby, targetGroup, targetType, player.position, distanceSqr);
                        if (candidate != null)
                        {
                            coarse.Add(candidate);
                        }
                    }
                }
            }

            coarse.Sort((a, b) => Compare(a, b, currentPosition, currentYaw));
            // If the coarse pass already reaches full coverage, refinement is skipped and the
            // coarse list is returned.
            foreach (Candidate candidate in coarse)
            {
                if (candidate.TargetCount >= groupVeinCount)
                {
                    return coarse;
                }
            }

            // Seeds are the highest-ranked coarse candidates, with field centres at least 3 units
            // apart (9 squared), so the refine passes search different areas instead of one peak
            // repeatedly.
            var seeds = new List<Candidate>();
            foreach (Candidate candidate in coarse)
            {
                if (seeds.Count >= RefineSeedCount)
                {
                    break;
                }

                bool independent = true;
                foreach (Candidate used in seeds)
                {
                    Vector3 offset = used.FieldCenter - candidate.FieldCenter;
                    if (offset.sqrMagnitude < 9f)
                    {
                        independent = false;
                        break;
                    }
                }
                if (independent)
                {
                    seeds.Add(candidate);
                }
            }

            // Coarse candidates stay in the result, so refinement can only add options.
            var result = new List<Candidate>(coarse);
            foreach (Candidate seed in seeds)
            {
                // Each seed gets an 11 × 11 centre grid (±2.5, step 0.5) times 21 yaw offsets
                // (±5°, step 0.5), 2,541 evaluations. The +0.001 keeps the upper bound despite
                // float step error.
                for (float uOffset = -RefineCenterRadius; uOffset <= RefineCenterRadius + 0.001f; uOffset += FineCenterStep)
                {
                    for (float vOffset = -RefineCenterRadius; vOffset <= RefineCenterRadius + 0.001f; vOffset += FineCenterStep)
                    {
                        Vector3 fieldCenterWorld = seed.FieldCenter + right * uOffset + forward * vOffset;
                        Vector3 fieldCenterPx = fieldCenterWorld.normalized * 200f;
                        for (float yawOffset = -RefineAngleRadius; yawOffset <= RefineAngleRadius + 0.001f; yawOffset += FineAngleStep)
                        {
                            Candidate candidate = Evaluate(planet, fieldCenterPx, seed.Yaw + yawOffset, nearby, targetGroup, targetType, player.position, distanceSqr);
                            if (candidate != null)
                            {
                                result.Add(candidate);
                            }
                        }
                    }
                }
            }

            result.Sort((a, b) => Compare(a, b, currentPosition, currentYaw));
            // The extended pass runs only when the best result is still short of full coverage. It
            // uses up to 12 seeds at least 5 units apart (25 squared), each with 7 × 7 centres ×
            // 21 yaws = 1,029 evaluations.
            if (result.Count > 0 && result[0].TargetCount < groupVeinCount)
            {
                var extendedSeeds = new List<Candidate>();
                foreach (Candidate candidate in result)
                {
                    if (extendedSeeds.Count >= ExtendedSeedCount)
                    {
                        break;
                    }
                    bool independent = true;
                    foreach (Candidate used in extendedSeeds)
                    {
                        Vector3 offset = used.FieldCenter - candidate.FieldCenter;
                        if (offset.sqrMagnitude < 25f)
                        {
                            independent = false;
                            break;
                        }
                    }
                    if (independent)
                    {
                        extendedSeeds.Add(candidate);
                    }
                }

                foreach (Candidate seed in extendedSeeds)
                {
                    for (float uOffset = -ExtendedCenterRadius; uOffset <= ExtendedCenterRadius + 0.001f; uOffset += ExtendedCenterStep)
                    {
                        for (float vOffset = -ExtendedCenterRadius; vOffset <= ExtendedCenterRadius + 0.001f; vOffset += ExtendedCenterStep)
                        {
                            Vector3 fieldCenterWorld = seed.FieldCenter + right * uOffset + forward * vOffset;
                            Vector3 fieldCenterPx = fieldCenterWorld.normalized * 200f;
                            for (float yawOffset = -ExtendedAngleRadius; yawOffset <= ExtendedAngleRadius + 0.001f; yawOffset += ExtendedAngleStep)
                            {
                                Candidate candidate = Evaluate(planet, fieldCenterPx, seed.Yaw + yawOffset, nearby, targetGroup, targetType, player.position, distanceSqr);
                                if (candidate != null)
                                {
                                    result.Add(candidate);
                                }
                            }
                        }
                    }
                }
                result.Sort((a, b) => Compare(a, b, currentPosition, currentYaw));
            }

            return result;
        }

        /// <summary>
        /// Scores one placement. The machine sits 10 units ahead of the given field centre along
        /// the yaw's forward axis; the rectangle is then rebuilt around the point 10 units back
        /// from the machine, using axes taken at the machine's own position. It returns null when
        /// no target-group vein is inside, when any vein of a different non-oil type is inside, or
        /// when build range is required and exceeded.
        /// </summary>
        private static Candidate Evaluate(PlanetData planet, Vector3 fieldCenter, float yaw, List<NearbyVein> nearby, int targetGroup, EVeinType targetType, Vector3 playerPosition, float maxDistanceSquared, bool requireBuildRange = true)
        {
            Vector3 rawNorth = Maths.SphericalRotation(fieldCenter, yaw) * Vector3.forward;
            Vector3 sampleDirection = (fieldCenter + rawNorth * 10f).normalized;
            Quaternion rotation = Maths.SphericalRotation(sampleDirection, yaw);
            Vector3 right = rotation * Vector3.right;
            Vector3 forward = rotation * Vector3.forward;
            // Rebuilding the rectangle centre from the machine direction keeps rectangle and
            // machine consistent on the curved sphere, instead of reusing the caller's centre.
            Vector3 fieldCenterPx = sampleDirection * 200f - forward * 10f;
            Vector3 northDirection = -forward;
            int target = 0;
            int total = 0;
            bool blockingVeinInArea = false;

            foreach (NearbyVein vein in nearby)
            {
                // Oil veins never count as coverage and never block a rectangle.
                if (vein.Type == EVeinType.Oil)
                {
                    continue;
                }

                Vector3 offset = vein.Normalized - fieldCenterPx;
                // Cheap circle test first. The rectangle's corner lies at √(6.25² + 7.75²) ≈ 9.96
                // < 10, so a radius of 10 (100 squared) never rejects a vein inside the rectangle.
                if (offset.sqrMagnitude > 100f)
                {
                    continue;
                }
                if (Mathf.Abs(Vector3.Dot(offset, northDirection)) > FieldHalfDepth ||
                    Mathf.Abs(Vector3.Dot(offset, right)) > FieldHalfWidth)
                {
                    continue;
                }

                // A single vein of another ore inside the rectangle rejects the whole candidate.
                if (vein.Type != targetType)
                {
                    blockingVeinInArea = true;
                    break;
                }

                // Target-type veins from neighbouring groups add to TotalCount, which Compare uses
                // to break ties.
                total++;
                if (vein.Group == targetGroup)
                {
                    target++;
                }
            }
            if (blockingVeinInArea || target == 0)
            {
                return null;
            }

            // Validation position follows the terrain height (see QueryHeight). The placement
            // position uses a fixed height above the nominal radius.
            Vector3 position = sampleDirection * QueryHeight(planet, sampleDirection, planet.realRadius);
            Vector3 finalPosition = sampleDirection * (planet.realRadius + 0.2f);
            // The range test uses the terrain-height position measured from the player.
            if (requireBuildRange && (position - playerPosition).sqrMagnitude > maxDistanceSquared)
            {
                return null;
            }
            return new Candidate
            {
                FieldCenter = fieldCenter,
                Position = position,
                FinalPosition = finalPosition,
                Yaw = yaw,
                TargetCount = target,
                TotalCount = total
            };
        }

        /// <summary>
        /// Returns the modified terrain height plus 0.1. A height of 1 or less, or missing planet
        /// data, falls back to the given radius plus 0.1.
        /// </summary>
        private static float QueryHeight(PlanetData planet, Vector3 direction, float fallback)
        {
            if (planet?.data != null)
            {
                float surface = planet.data.QueryModifiedHeight(direction);
                if (surface > 1f)
                {
                    return surface + 0.1f;
                }
            }
            return fallback + 0.1f;
        }

        /// <summary>
        /// Snapshot of every valid surface vein of any non-zero type within radius of center. Veins
        /// without a collider, with zero amount, or in stale pool slots are skipped.
        /// </summary>
        private static List<NearbyVein> CollectNearbyVeins(PlanetFactory factory, Vector3 center, float radius, float realRadius)
        {
            var result = new List<NearbyVein>();
            VeinData[] veins = factory.veinPool;
            float maximumDistanceSqr = radius * radius;
            // A vein closer to the planet centre than realRadius − 40 is treated as buried; with
            // realRadius 200 the cut-off is 160.
            float minimumHeight = realRadius - 40f;
            for (int i = 1; i < factory.veinCursor && i < veins.Length; i++)
            {
                ref VeinData vein = ref veins[i];
                // 只收集有效且未埋在地下的矿脉。
                if (vein.id != i || vein.amount <= 0 || vein.type == 0 || vein.colliderId <= 0 || vein.pos.magnitude < minimumHeight) continue;
                if ((vein.pos - center).sqrMagnitude <= maximumDistanceSqr) result.Add(new NearbyVein(vein));
            }
            return result;
        }

        /// <summary>
        /// Moves buried veins of the target group and type back to the terrain surface, one at a
        /// time, unless the vein's relocated collider would overlap a nearby building collider.
        /// Veins that have miners, no collider, or are not buried are left alone. Returns the
        /// number moved and refreshes physics and GPU instancing only when at least one vein moved.
        /// </summary>
        private static int RestoreTargetVeins(PlanetFactory factory, PlanetData planet, PlanetPhysics physics, int group, EVeinType type, float groupRadius)
        {
            if (factory?.veinPool == null || planet?.data == null || physics == null)
            {
                return 0;
            }

            Vector3 centerDirection = Vector3.zero;
            int veinCount = 0;
            VeinData[] veins = factory.veinPool;
            float minimumHeight = planet.realRadius - 40f;
            for (int i = 1; i < factory.veinCursor && i < veins.Length; i++)
            {
                ref VeinData vein = ref veins[i];
                // The centre direction averages every live vein of the group, of any type and
                // buried or not, and is then placed at realRadius + 0.2.
                if (vein.id == i && vein.amount > 0 && vein.groupIndex == group)
                {
                    centerDirection += vein.pos.normalized;
                    veinCount++;
                }
            }
            if (veinCount == 0)
            {
                return 0;
            }

            centerDirection = centerDirection.normalized * (planet.realRadius + 0.2f);
            var obstacles = new List<ColliderData>();
            // The building search radius is at least 16, or the group radius plus 12 when that is
            // larger. As with CollectPlacementObstacles, each collider's own extent is added so
            // that large buildings are not missed.
            float obstacleRadius = Mathf.Max(16f, groupRadius + 12f);
            foreach (ColliderContainer container in physics.colChunks)
            {
                for (int i = 1; i < container.cursor; i++)
                {
                    ColliderData collider = container.colliderPool[i];
                    float maximumOffset = obstacleRadius + collider.ext.magnitude + collider.radius;
                    if (collider.idType == 0 || !collider.isForBuild || (collider.pos - centerDirection).sqrMagnitude > maximumOffset * maximumOffset) continue;
                    obstacles.Add(collider);
                }
            }

            int restored = 0;
            for (int i = 1; i < factory.veinCursor && i < veins.Length; i++)
            {
                ref VeinData vein = ref veins[i];
                if (vein.id != i || vein.amount <= 0 || vein.groupIndex != group) continue;
                // Only veins deeper than realRadius − 40 qualify, and only those with no miners
                // attached, so nothing already being mined is moved.
                if (vein.type != type || vein.colliderId <= 0 || vein.minerCount > 0 || vein.pos.sqrMagnitude < 1f || vein.pos.magnitude >= minimumHeight)
                {
                    continue;
                }

                Vector3 heightDirection = vein.pos.normalized;
                // The new vein position is 0.13 below the modified surface height along the vein's
                // own direction; its collider is tested 0.4 above that position, the same offset
                // SetVeinPosition uses.
                Vector3 position = heightDirection * (planet.data.QueryModifiedHeight(vein.pos) - 0.13f);
                ColliderData collider = physics.GetColliderData(vein.colliderId);
                collider.pos = position + position.normalized * 0.4f;
                bool blocked = false;
                foreach (ColliderData obstacle in obstacles)
                {
                    var transformed = obstacle;
                    // Non-box obstacles are turned into axis-aligned boxes grown by their radius
                    // before testing, which makes the overlap test more conservative for spheres
                    // and capsules.
                    if (transformed.shape != EColliderShape.Box)
                    {
                        transformed.idType = 50331648;
                        transformed.q = Quaternion.identity;
                        transformed.ext = new Vector3(
                            Mathf.Abs(obstacle.ext.x),
                            Mathf.Abs(obstacle.ext.y),
                            Mathf.Abs(obstacle.ext.z)) + Vector3.one * obstacle.radius;
                    }
                    var box = new MinerPlacementGeometry.Box(transformed);
                    if (MinerPlacementGeometry.Intersects(box, collider))
                    {
                        blocked = true;
                        break;
                    }
                }
                if (!blocked)
                {
                    SetVeinPosition(factory, physics, i, position);
                    restored++;
                }
            }

            // Collider refresh, GPU buffer sync and the scenario notice run once after all moves
            // rather than once per vein.
            if (restored > 0)
            {
                physics.RefreshColliders();
                if (GameMain.gpuiManager != null)
                {
                    GameMain.gpuiManager.SyncAllGPUBuffer();
                }
                GameMain.gameScenario?.NotifyOnVeinReformed(2);
            }
            return restored;
        }

        /// <summary>
        /// Writes a vein's new position and keeps its collider (0.4 above) and its rendered models
        /// in step. Attached miner base and circle models are moved to 0.1, 0.4, 0.6, 0.8 and 1.0
        /// above the vein, depending on which miner slot is filled. Without a GPU instancing
        /// manager only the data and the collider are updated.
        /// </summary>
        private static void SetVeinPosition(PlanetFactory factory, PlanetPhysics physics, int id, Vector3 position)
        {
            ref VeinData vein = ref factory.veinPool[id];
            vein.pos = position;
            physics.GetColliderDataRef(vein.colliderId).pos = position + position.normalized * 0.4f;
            physics.SetPlanetPhysicsColliderDirty();
            if (GameMain.gpuiManager != null)
            {
                GameMain.gpuiManager.AlterModel(vein.modelIndex, vein.modelId, id, position, false);
            }

            VeinProto vp = LDB.veins.Select((int)vein.type);
            if (vp == null || GameMain.gpuiManager == null)
            {
                return;
            }

            Vector3 up = position.normalized;
            if (vein.minerId0 > 0)
            {
                GameMain.gpuiManager.AlterModel(vp.MinerBaseModelIndex, vein.minerBaseModelId, vein.minerId0, position + up * 0.1f, false);
                GameMain.gpuiManager.AlterModel(vp.MinerCircleModelIndex, vein.minerCircleModelId0, vein.minerId0, position + up * 0.4f, false);
            }
            if (vein.minerId1 > 0)
            {
                GameMain.gpuiManager.AlterModel(vp.MinerCircleModelIndex, vein.minerCircleModelId1, vein.minerId1, position + up * 0.6f, false);
            }
            if (vein.minerId2 > 0)
            {
                GameMain.gpuiManager.AlterModel(vp.MinerCircleModelIndex, vein.minerCircleModelId2, vein.minerId2, position + up * 0.8f, false);
            }
            if (vein.minerId3 > 0)
            {
                GameMain.gpuiManager.AlterModel(vp.MinerCircleModelIndex, vein.minerCircleModelId3, vein.minerId3, position + up, false);
            }
        }

        /// <summary>
        /// Chooses the vein nearest the cursor within 35 units, comparing surface-projected
        /// positions, and returns its group and type together with the group's stats. Oil, empty,
        /// collider-less, stale and near-origin veins are skipped; buried veins are skipped unless
        /// includeBuried is set.
        /// </summary>
        private static bool FindTargetGroup(
            PlanetFactory factory,
            Vector3 position,
            float realRadius,
            bool includeBuried,
            out int group,
            out EVeinType type,
            out Vector3 center,
            out float radius,
            out int veinCount)
        {
            group = 0;
            type = EVeinType.None;
            center = position;
            radius = 0f;
            veinCount = 0;

            bool found = false;
            // Starting at 35² = 1225 means a vein farther than 35 units is never chosen. Strict
            // less-than keeps the earlier vein on ties.
            float best = TargetGroupRadius * TargetGroupRadius;
            float minimumHeight = realRadius - 40f;
            VeinData[] veins = factory.veinPool;
            for (int i = 1; i < factory.veinCursor && i < veins.Length; i++)
            {
                ref VeinData vein = ref veins[i];
                if (vein.id != i || vein.amount <= 0 || vein.type == 0 || vein.type == EVeinType.Oil ||
                    vein.colliderId <= 0 || vein.pos.sqrMagnitude < 1f)
                {
                    continue;
                }
                if (!includeBuried && vein.pos.magnitude < minimumHeight)
                {
                    continue;
                }

                // The vein is projected to the nominal radius before measuring, so a buried vein
                // is compared as if it were on the surface.
                float distance = (vein.pos.normalized * realRadius - position).sqrMagnitude;
                if (distance >= best)
                {
                    continue;
                }

                best = distance;
                group = vein.groupIndex;
                type = vein.type;
                found = true;
            }

            if (!found)
            {
                return false;
            }
            return ComputeGroupStats(factory, group, type, realRadius, includeBuried, out center, out radius, out veinCount);
        }

        /// <summary>
        /// Computes a group's centre as the mean of its veins' positions projected onto realRadius,
        /// its radius as the largest distance from that centre, and its vein count. Only live veins
        /// of the given type with colliders count. Returns false with zeroed outputs when no vein
        /// qualifies.
        /// </summary>
        private static bool ComputeGroupStats(PlanetFactory factory, int group, EVeinType type, float realRadius, bool includeBuried, out Vector3 center, out float radius, out int veinCount)
        {
            center = Vector3.zero;
            radius = 0f;
            veinCount = 0;

            Vector3 direction = Vector3.zero;
            int count = 0;
            float minimumHeight = realRadius - 40f;
            VeinData[] veins = factory.veinPool;
            for (int i = 1; i < factory.veinCursor && i < veins.Length; i++)
            {
                ref VeinData vein = ref veins[i];
                if (vein.id != i || vein.amount <= 0 || vein.groupIndex != group || vein.type != type || vein.colliderId <= 0 ||
                    (!includeBuried && vein.pos.magnitude < minimumHeight))
                {
                    continue;
                }

                direction += vein.pos.normalized * realRadius;
                count++;
            }

            if (count == 0)
            {
                return false;
            }

            // Averaging points on a sphere gives a point slightly inside it, so center's length is
            // a little below realRadius; callers normalise it when they need a direction.
            center = direction / count;
            veinCount = count;
            float maxDistanceSqr = 0f;
            for (int i = 1; i < factory.veinCursor && i < veins.Length; i++)
            {
                ref VeinData vein = ref veins[i];
                if (vein.id != i || vein.amount <= 0 || vein.groupIndex != group || vein.type != type || vein.colliderId <= 0 ||
                    (!includeBuried && vein.pos.magnitude < minimumHeight))
                {
                    continue;
                }
                // Radius is measured in world units to projected positions. For example, two veins
                // 8 apart give a centre between them and a radius of about 4.
                maxDistanceSqr = Mathf.Max(maxDistanceSqr, (vein.pos.normalized * realRadius - center).sqrMagnitude);
            }
            radius = Mathf.Sqrt(maxDistanceSqr);

            return true;
        }

        /// <summary>
        /// Ranking used by every candidate list: more target-group veins first, then more same-type
        /// veins, then nearer to the reference position, then yaw nearer to the reference yaw, then
        /// smaller yaw. The last key makes the order total, so sorts are repeatable.
        /// </summary>
        private static int Compare(Candidate a, Candidate b, Vector3 currentPosition, float currentYaw)
        {
            int result = b.TargetCount.CompareTo(a.TargetCount);
            if (result != 0)
            {
                return result;
            }

            result = b.TotalCount.CompareTo(a.TotalCount);
            if (result != 0)
            {
                return result;
            }

            float distanceA = (a.Position - currentPosition).sqrMagnitude;
            result = distanceA.CompareTo((b.Position - currentPosition).sqrMagnitude);
            if (result != 0)
            {
                return result;
            }

            float yawA = YawDistance(a.Yaw, currentYaw);
            result = yawA.CompareTo(YawDistance(b.Yaw, currentYaw));
            if (result == 0)
            {
                return a.Yaw.CompareTo(b.Yaw);
            }
            return result;
        }

        /// <summary>
        /// Accepts either the item in hand with a positive count or at least one in the player's
        /// package.
        /// </summary>
        private static bool HasItem(Player player, int itemId)
        {
            if (player.inhandItemId == itemId && player.inhandItemCount > 0)
            {
                return true;
            }
            return player.package != null && player.package.GetItemCount(itemId) > 0;
        }

        /// <summary>
        /// Smallest angle between two yaws in degrees, from 0 to 180. For example, 350 and 10 give
        /// d = 340 and a result of 20.
        /// </summary>
        private static float YawDistance(float a, float b)
        {
            float d = Mathf.Abs(Mathf.Repeat(a - b, 360f));
            return Mathf.Min(d, 360f - d);
        }

        /// <summary>
        /// Turns off every active live preview model through reflection and returns exactly those
        /// objects, so the restore step only re-enables what it disabled. A reflection failure is
        /// logged and yields the models hidden so far.
        /// </summary>
        private static List<GameObject> HideLivePreviewModels(BuildModel model)
        {
            var hidden = new List<GameObject>();
            if (model == null || PreviewModelsField == null)
            {
                return hidden;
            }

            try
            {
                var models = PreviewModelsField.GetValue(model) as List<BuildPreviewModel>;
                if (models == null)
                {
                    return hidden;
                }
                foreach (BuildPreviewModel previewModel in models)
                {
                    if (previewModel == null || previewModel.gameObject == null || !previewModel.gameObject.activeSelf)
                    {
                        continue;
                    }
                    previewModel.gameObject.SetActive(false);
                    hidden.Add(previewModel.gameObject);
                }
            }
            catch (Exception ex)
            {
                // 预览模型隐藏失败不影响放置结果，只影响建造蓝图显示；记录后继续原生校验。
                AutoPlaceMinerPlugin.LogWarning("隐藏建造预览模型失败：" + ex.Message);
            }

            return hidden;
        }

        /// <summary>
        /// Re-enables the models hidden earlier; destroyed objects are skipped and each failure is
        /// logged on its own, so one bad model does not stop the rest.
        /// </summary>
        private static void RestoreLivePreviewModels(List<GameObject> hidden)
        {
            foreach (GameObject gameObject in hidden)
            {
                if (gameObject == null)
                {
                    continue;
                }
                try
                {
                    gameObject.SetActive(true);
                }
                catch (Exception ex)
                {
                    AutoPlaceMinerPlugin.LogWarning("恢复建造预览模型失败：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Candidate rectangle centre in one yaw's tangent-plane coordinates, with the number of
        /// projected target veins it covers; BuildDirectCandidates orders centres by Count before
        /// scoring them.
        /// </summary>
        private readonly struct AngleCenter
        {
            public readonly float U;
            public readonly float V;
            public readonly int Count;

            public AngleCenter(float u, float v, int count)
            {
                U = u;
                V = v;
                Count = count;
            }
        }
    }
}
