/*
 * When the player is in click-build mode holding a prefab flagged as both vein miner and vein
 * collector, TryPlace looks for the nearest solid vein group around the cursor and places one
 * machine over it. Positions and yaws are scored first by pure geometry: Evaluate counts the veins
 * that fall inside a rectangle in front of each pose. A separate BuildTool_Click then runs the
 * game's own build check on the best poses in sort order. A narrow quick pass around the group
 * center runs first, and the wide coarse, refine and extended search runs only if that fails.
 * Place briefly overwrites the player's cmd.test and hides the live ghost models, then restores
 * both. On success it writes the chosen yaw and position back into the live click tool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace AutoPlaceMiner.V1
{
    internal static class MinerPlacer
    {
        /// <summary>
        /// Grid spacing for the search, in world units for centers and degrees for yaw. The coarse
        /// pass steps centers by 2 and yaw by 10. The refine pass walks ±2.5 in 0.5 steps and ±5°
        /// in 0.5° steps around up to 8 seeds. The extended pass walks ±3 in 1 steps and ±10° in 1°
        /// steps around up to 12 seeds.
        /// </summary>
        private const float CoarseAngleStep = 10f;
        private const float FineAngleStep = 0.5f;
        private const float CoarseCenterStep = 2f;
        private const float FineCenterStep = 0.5f;
        private const float RefineCenterRadius = 2.5f;
        private const float RefineAngleRadius = 5f;
        private const int RefineSeedCount = 8;
        private const int ExtendedSeedCount = 12;
        private const float ExtendedCenterRadius = 3f;
        private const float ExtendedCenterStep = 1f;
        private const float ExtendedAngleRadius = 10f;
        private const float ExtendedAngleStep = 1f;
        /// <summary>
        /// NearbyRadius is added to the search radius when veins are collected, so veins just
        /// outside the grid still count or conflict. TargetGroupRadius limits how far the aim point
        /// may be from the chosen group's nearest vein.
        /// </summary>
        private const float NearbyRadius = 24f;
        private const float TargetGroupRadius = 35f;
        /// <summary>
        /// Place runs the native check on at most 512 candidates in sorted order. If none pass, it
        /// samples the rest with a stride of Count / 256.
        /// </summary>
        private const int MaxNativeChecks = 512;
        private const int MaxSampledChecks = 256;
        /// <summary>
        /// First index of preview.parameters that Validate counts as covered veins.
        /// </summary>
        private const int VeinParameterOffset = 2048;

        /// <summary>
        /// Reflection handles to non-public members, each null if the member is absent.
        /// PrepareValidator checks the three BuildTool fields, and HideLivePreviewModels checks
        /// PreviewModelsField.
        /// </summary>
        private static readonly FieldInfo TmpPackageField = typeof(BuildTool).GetField("tmpPackage", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo TmpInhandIdField = typeof(BuildTool).GetField("tmpInhandId", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo TmpInhandCountField = typeof(BuildTool).GetField("tmpInhandCount", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo PreviewModelsField = typeof(BuildModel).GetField("previewModels", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Minimal copy of a vein that Evaluate tests against each pose.
        /// </summary>
        private readonly struct NearbyVein
        {
            public readonly Vector3 Normalized;
            public readonly int Group;
            public readonly EVeinType Type;

            public NearbyVein(VeinData vein)
            {
                // Scaling the direction to length 200 puts every vein on one common sphere.
                // Evaluate builds modelVeinCenter on the same sphere, so planet radius and terrain
                // height drop out of the comparison.
                Normalized = vein.pos.normalized * 200f;
                Group = vein.groupIndex;
                Type = vein.type;
            }
        }

        /// <summary>
        /// One scored pose. The list order from Compare drives both the native checks and the early
        /// exit in Place.
        /// </summary>
        private sealed class Candidate
        {
            /// <summary>
            /// FieldCenter is the surface point passed to Evaluate, and the refine passes grow
            /// their grids from it. Position is the lifted surface point 10 units ahead along Yaw,
            /// where the machine is actually placed.
            /// </summary>
            public Vector3 FieldCenter;
            public Vector3 Position;
            public float Yaw;
            /// <summary>
            /// TargetCount counts covered veins of the target group only. TotalCount counts covered
            /// veins of the target type from any group.
            /// </summary>
            public int TargetCount;
            public int TotalCount;
        }

        /// <summary>
        /// Entry point. Each early return leaves the game state untouched, and the user-facing tips
        /// cover a missing item, no vein group, and no coverable position.
        /// </summary>
        internal static void TryPlace()
        {
            if (!GameMain.isRunning || GameMain.isPaused || DSPGame.IsMenuDemo) return;

            Player player = GameMain.mainPlayer;
            PlanetData planet = GameMain.localPlanet;
            if (player == null || planet == null || !planet.factoryLoaded) return;
            PlanetFactory factory = planet.factory;
            PlanetPhysics physics = planet.physics;
            if (factory == null || physics == null || physics.nearColliderLogic == null) return;

            PlayerAction_Build action = player.controller?.actionBuild;
            // Only acts while the single-click tool is the active build tool, because its cursor,
            // yaw and previews are read and later overwritten.
            if (action == null || !action.active || action.activeTool != action.clickTool) return;
            BuildTool_Click click = action.clickTool;
            if (!click.cursorValid) return;

            ItemProto item = LDB.items.Select(player.inhandItemId);
            if (item == null) return;
            PrefabDesc desc = click.handPrefabDesc ?? item.prefabDesc;
            // Prefers the prefab the click tool is holding and falls back to the item's own
            // prefab. Anything other than a vein-collecting miner is ignored.
            if (desc == null || !desc.veinMiner || !desc.isVeinCollector) return;

            // A position within 1 unit of the planet origin means no cursor hit. In that case the
            // player's build target is tried before giving up.
            Vector3 searchCenter = click.castGroundPosSnapped;
            if (searchCenter.sqrMagnitude < 1f) searchCenter = player.buildTarget.position;
            if (searchCenter.sqrMagnitude < 1f) return;
            // Accepts either the stack in hand or any count in the package.
            if (!HasItem(player, item.ID))
            {
                AutoPlaceMinerPlugin.Tip("背包中没有大型采矿机");
                return;
            }

            // Fixes the group, type, centroid, radius and vein count that every later search
            // targets.
            if (!FindTargetGroup(factory, searchCenter, planet.realRadius, out int group, out EVeinType targetType,
                out Vector3 groupCenter, out float groupRadius, out int groupVeinCount))
            {
                AutoPlaceMinerPlugin.Tip("附近没有可开采的固体矿脉");
                return;
            }

            // The center candidates are checked first. The full search runs if none of them can be placed.
            List<Candidate> quickCandidates = BuildQuickCandidates(factory, planet, player, group, targetType,
                groupCenter, groupRadius, groupVeinCount, searchCenter, click.yaw);
            // The quick pass calls Place with reportFailure false, so a failure shows no tip and
            // falls through to the full search.
            if (quickCandidates.Count > 0 && Place(player, planet, factory, physics, click, item, desc,
                quickCandidates, groupCenter, groupRadius, groupVeinCount, false))
            {
                AutoPlaceMinerPlugin.Log?.LogInfo("大型采矿机使用中心快速候选完成放置");
                return;
            }

            // The stopwatch times only the candidate search, and the result is used only in the
            // log line.
            var stopwatch = Stopwatch.StartNew();
            List<Candidate> candidates = BuildCandidates(factory, planet, player, group, targetType,
                groupCenter, groupRadius, groupVeinCount, searchCenter, click.yaw);
            stopwatch.Stop();
            if (candidates.Count == 0)
            {
                AutoPlaceMinerPlugin.Tip("当前矿脉附近没有可覆盖的建造位置");
                return;
            }

            AutoPlaceMinerPlugin.Log?.LogInfo($"目标矿脉群 {group}（{targetType}），共 {groupVeinCount} 条，中心 {groupCenter}，半径 {groupRadius:0.0}m，候选最大覆盖 {candidates[0].TargetCount}/{groupVeinCount} 条，{candidates.Count} 个位置/角度候选（搜索 {stopwatch.ElapsedMilliseconds}ms），开始原生建造校验");
            // The return value is ignored here because Place shows its own tip on each failure
            // path.
            Place(player, planet, factory, physics, click, item, desc, candidates,
                groupCenter, groupRadius, groupVeinCount, true);
        }

        /// <summary>
        /// Runs native validation over the sorted candidates, then creates one prebuild for the
        /// best one that passes. Returns false on any failure and shows a tip only when
        /// reportFailure is set.
        /// </summary>
        private static bool Place(Player player, PlanetData planet, PlanetFactory factory, PlanetPhysics physics,
            BuildTool_Click click, ItemProto item, PrefabDesc desc, List<Candidate> candidates,
            Vector3 searchCenter, float searchRadius, int groupVeinCount, bool reportFailure)
        {
            // A private click tool is used so the live tool's previews and state are not disturbed
            // during checks. The outer finally frees it.
            var validator = new BuildTool_Click();
            validator._Init(GameMain.data);
            try
            {
                validator.planet = planet;
                validator.factory = factory;
                validator.handItem = item;
                validator.handPrefabDesc = desc;
                validator.castGroundPosSnapped = candidates[0].Position;
                if (!PrepareValidator(validator))
                {
                    if (reportFailure) AutoPlaceMinerPlugin.Tip("无法初始化建造校验器，请查看日志");
                    return false;
                }

                var preview = new BuildPreview();
                // This single preview is reset and reused by Validate for every candidate, so its
                // contents always reflect the last candidate checked.
                validator.buildPreviews.Add(preview);
                // The live preview's index is copied onto each test preview, or -1 when the live
                // tool has no previews.
                int livePreviewIndex = click.buildPreviews != null && click.buildPreviews.Count > 0
                    ? click.buildPreviews[0].previewIndex : -1;
                // Validate overwrites cmd.test on the shared controller, so the old value is saved
                // and restored in the finally block.
                Vector3 previousTest = player.controller.cmd.test;
                List<GameObject> hiddenPreviewModels = HideLivePreviewModels(click.actionBuild.model);
                try
                {
                    // Activates colliders around the group before any check. Example: a group
                    // radius of 20 gives Max(64, 72) = 72.
                    physics.RefreshColliders();
                    physics.nearColliderLogic.ActiveCollidersInArea(searchCenter,
                        Mathf.Max(64f, searchRadius + 52f));
                    // Pushes the ghost deactivation and the collider changes into the physics
                    // scene so the overlap tests see them.
                    Physics.SyncTransforms();

                    Candidate best = null;
                    int bestTotal = 0;
                    var rejections = new Dictionary<EBuildCondition, int>();
                    int checks = 0;
                    foreach (Candidate candidate in candidates)
                    {
                        // Candidates are sorted by TargetCount and then TotalCount, both
                        // descending. Once a candidate has a lower target count than the best, or
                        // ties it with an estimated total no higher than the best's native total,
                        // the loop stops.
                        if (best != null)
                        {
                            if (candidate.TargetCount < best.TargetCount) break;
                            if (candidate.TargetCount == best.TargetCount && candidate.TotalCount <= bestTotal) break;
                        }
                        if (checks++ >= MaxNativeChecks) break;

                        if (!Validate(validator, preview, item, desc, candidate, livePreviewIndex,
                            out int total, out EBuildCondition condition))
                        {
                            // Counts rejections per condition, only for the warning log.
                            rejections[condition] = rejections.TryGetValue(condition, out int count) ? count + 1 : 1;
                            continue;
                        }
                        // Ties are broken by the total that the native check reports, not by
                        // Evaluate's estimate.
                        if (best == null || candidate.TargetCount > best.TargetCount ||
                            (candidate.TargetCount == best.TargetCount && total > bestTotal))
                        {
                            best = candidate;
                            bestTotal = total;
                        }
                    }

                    // Only when no candidate among the first 512 passes. Example: 2000 candidates
                    // gives a step of 7, checking indices 512, 519, … for about 213 more checks
                    // with no early exit.
                    if (best == null && candidates.Count > MaxNativeChecks)
                    {
                        int step = Mathf.Max(1, candidates.Count / MaxSampledChecks);
                        for (int i = MaxNativeChecks; i < candidates.Count; i += step)
                        {
                            Candidate candidate = candidates[i];
                            if (!Validate(validator, preview, item, desc, candidate, livePreviewIndex,
                                out int total, out EBuildCondition condition))
                            {
                                rejections[condition] = rejections.TryGetValue(condition, out int count) ? count + 1 : 1;
                                continue;
                            }
                            if (best == null || candidate.TargetCount > best.TargetCount ||
                                (candidate.TargetCount == best.TargetCount && total > bestTotal))
                            {
                                best = candidate;
                                bestTotal = total;
                            }
                        }
                    }

                    if (best == null)
                    {
                        var summary = new List<string>();
                        foreach (var pair in rejections) summary.Add($"{pair.Key}×{pair.Value}");
                        AutoPlaceMinerPlugin.Log?.LogWarning("大型采矿机候选位置被原生规则拒绝：" +
                            string.Join(", ", summary) + (reportFailure ? "" : "（快速候选，接着做完整搜索）"));
                        if (reportFailure) AutoPlaceMinerPlugin.Tip("未找到无碰撞的摆放位置");
                        return false;
                    }
                    // The preview and validator hold the last candidate checked, which may not be
                    // best. Re-running Validate restores best's state for CreatePrebuilds and
                    // refreshes bestTotal for the log.
                    if (!Validate(validator, preview, item, desc, best, livePreviewIndex,
                        out bestTotal, out EBuildCondition bestCondition))
                    {
                        if (reportFailure) AutoPlaceMinerPlugin.Tip("选中的位置已失效，请重试");
                        return false;
                    }

                    // Moves the live tool's cursor and yaw to the placed pose so the ghost matches
                    // the new machine.
                    click.yaw = best.Yaw;
                    click.castGroundPosSnapped = best.Position;
                    click.actionBuild.buildTargetPositionWanted = best.Position;
                    validator.castGroundPosSnapped = best.Position;
                    validator.CreatePrebuilds();

                    // After CreatePrebuilds, a negative objId is the new prebuild's id negated, so
                    // -57 gives 57. Zero or positive means nothing was created.
                    int createdId = preview.objId < 0 ? -preview.objId : 0;
                    if (createdId <= 0)
                    {
                        if (reportFailure) AutoPlaceMinerPlugin.Tip("放置失败：物品不足或位置无效");
                        return false;
                    }

                    AutoPlaceMinerPlugin.Log?.LogInfo($"已放置大型采矿机：预建造 {createdId}，位置 {best.Position}，角度 {best.Yaw:0.0}°，矿脉群共 {groupVeinCount} 条，本机覆盖当前群 {best.TargetCount} 条，同类型总覆盖 {bestTotal} 条");
                    return true;
                }
                finally
                {
                    // Runs even if a check throws, so the player's command and the ghost models
                    // are always put back.
                    player.controller.cmd.test = previousTest;
                    RestoreLivePreviewModels(hiddenPreviewModels);
                }
            }
            finally
            {
                validator._Free();
            }
        }

        /// <summary>
        /// Returns false with a log entry and a tip if any BuildTool field needed by Validate is
        /// missing. Otherwise gives the validator a one-slot tmpPackage when it has none.
        /// </summary>
        private static bool PrepareValidator(BuildTool validator)
        {
            if (TmpPackageField == null || TmpInhandIdField == null || TmpInhandCountField == null)
            {
                AutoPlaceMinerPlugin.Log?.LogError("找不到 BuildTool 的 tmpPackage/tmpInhandId/tmpInhandCount 字段，游戏版本可能已变更");
                AutoPlaceMinerPlugin.Tip("游戏版本不兼容：找不到建造校验字段");
                return false;
            }
            if (TmpPackageField.GetValue(validator) == null)
                TmpPackageField.SetValue(validator, new StorageComponent(1));
            return true;
        }

        /// <summary>
        /// Loads one candidate into the shared preview and runs the game's build check. Passes only
        /// when the condition is Ok, nothing is covered, and at least one parameter from
        /// VeinParameterOffset onward is positive. That count is returned in total.
        /// </summary>
        private static bool Validate(BuildTool_Click validator, BuildPreview preview, ItemProto item,
            PrefabDesc desc, Candidate candidate, int livePreviewIndex,
            out int total, out EBuildCondition condition)
        {
            total = 0;
            condition = EBuildCondition.Failure;
            Vector3 position = candidate.Position;
            // Clears everything the previous candidate left in the preview before it is refilled.
            preview.ResetAll();
            preview.item = item;
            preview.desc = desc;
            preview.lpos = preview.lpos2 = position;
            // Both position pairs and both rotation pairs get the same pose, so the preview is
            // treated as a single-point building.
            preview.lrot = preview.lrot2 = Maths.SphericalRotation(position, candidate.Yaw);
            preview.previewIndex = livePreviewIndex;
            preview.condition = EBuildCondition.Ok;
            validator.castGroundPosSnapped = position;
            // The build check reads the cursor from both the cast position and the controller's
            // test vector, so both are set to the candidate.
            validator.controller.cmd.test = position;
            // Presents the item as in hand with a count of 1, regardless of the player's real
            // inventory.
            TmpInhandIdField.SetValue(validator, item.ID);
            TmpInhandCountField.SetValue(validator, 1);

            // The condition is copied out on both paths so Place can tally why candidates fail.
            if (!validator.CheckBuildConditions())
            {
                condition = preview.condition;
                return false;
            }
            condition = preview.condition;
            // A nonzero coverObjId, meaning the pose lands on an existing object, is treated as a
            // failure even when the condition is Ok.
            if (preview.condition != EBuildCondition.Ok || preview.coverObjId != 0)
                return false;
            // Without parameters beyond the offset, no vein coverage can be read, so the pose is
            // rejected.
            if (preview.parameters == null || preview.paramCount <= VeinParameterOffset) return false;
            for (int i = VeinParameterOffset; i < preview.paramCount; i++)
                if (preview.parameters[i] > 0) total++;
            return total > 0;
        }

        /// <summary>
        /// Checks 3 × 3 field centers at offsets -2, 0 and 2 around the group center, each with 36
        /// yaws, for 324 evaluations. Only poses that cover every vein in the group are kept.
        /// </summary>
        private static List<Candidate> BuildQuickCandidates(PlanetFactory factory, PlanetData planet, Player player,
            int targetGroup, EVeinType targetType, Vector3 groupCenter, float groupRadius,
            int groupVeinCount, Vector3 currentPosition, float currentYaw)
        {
            var candidates = new List<Candidate>();
            if (groupVeinCount <= 0) return candidates;
            // Example: a group radius of 3 gives 11, and a radius of 30 is capped at 32. Veins are
            // then gathered within this value plus 24.
            float radius = Mathf.Clamp(groupRadius + 8f, 8f, 32f);
            var nearbyVeins = CollectNearbyVeins(factory, groupCenter, radius + NearbyRadius, planet.realRadius);
            // The tangent axes at the group center are reused for every offset, so the grid is
            // flat in that local frame.
            Quaternion tangent = Maths.SphericalRotation(groupCenter, 0f);
            Vector3 right = tangent * Vector3.right;
            Vector3 forward = tangent * Vector3.forward;
            // Poses beyond the mecha's build reach plus 1 unit are dropped inside Evaluate.
            float maxDistance = player.mecha.buildArea + 1f;
            float maxDistanceSquared = maxDistance * maxDistance;
            for (float centerOffset = -2f; centerOffset <= 2f; centerOffset += 2f)
            {
                for (float forwardOffset = -2f; forwardOffset <= 2f; forwardOffset += 2f)
                {
                    Vector3 fieldCenter = (groupCenter + right * centerOffset + forward * forwardOffset).normalized;
                    // The height lookup falls back to the group center's distance from the planet
                    // origin when terrain data gives nothing.
                    Vector3 surface = fieldCenter * QueryHeight(planet, fieldCenter, groupCenter.magnitude);
                    for (float yaw = 0f; yaw < 360f; yaw += CoarseAngleStep)
                    {
                        Candidate candidate = Evaluate(planet, surface, yaw, nearbyVeins, targetGroup, targetType,
                            player.position, maxDistanceSquared);
                        if (candidate != null && candidate.TargetCount >= groupVeinCount)
                            candidates.Add(candidate);
                    }
                }
            }
            // Ties on coverage are broken by closeness to the cursor and then by closeness to the
            // current yaw.
            candidates.Sort((a, b) => Compare(a, b, currentPosition, currentYaw));
            return candidates;
        }

        /// <summary>
        /// Full search in up to three stages. It returns early once any pose covers the whole
        /// group; otherwise it refines around distinct good poses and, if still short, widens
        /// around more of them.
        /// </summary>
        private static List<Candidate> BuildCandidates(PlanetFactory factory, PlanetData planet, Player player,
            int targetGroup, EVeinType targetType, Vector3 groupCenter, float groupRadius,
            int groupVeinCount, Vector3 currentPosition, float currentYaw)
        {
            Quaternion tangent = Maths.SphericalRotation(groupCenter, 0f);
            Vector3 right = tangent * Vector3.right;
            Vector3 forward = tangent * Vector3.forward;
            // Keep the search near the current target group instead of spiralling across
            // unrelated nearby groups.
            float searchRadius = Mathf.Clamp(groupRadius + 8f, 8f, 32f);
            var nearbyVeins = CollectNearbyVeins(factory, groupCenter, searchRadius + NearbyRadius, planet.realRadius);
            float maxDistance = player.mecha.buildArea + 1f;
            float maxDistanceSquared = maxDistance * maxDistance;
            var candidates = new List<Candidate>();
            // Evaluate places the machine 10 units ahead of its field center. Stepping 10 back
            // along the current yaw first makes the evaluated machine sit at the cursor with the
            // current yaw.
            Vector3 currentForward = Maths.SphericalRotation(currentPosition, currentYaw) * Vector3.forward;
            Candidate current = Evaluate(planet, currentPosition - currentForward * 10f, currentYaw, nearbyVeins,
                targetGroup, targetType, player.position, maxDistanceSquared);
            if (current != null) candidates.Add(current);
            // Example: a search radius of 32 gives 33 × 33 centers times 36 yaws, about 39,000
            // evaluations. The minimum radius of 8 gives 9 × 9 × 36 = 2,916.
            for (float centerOffset = -searchRadius; centerOffset <= searchRadius; centerOffset += CoarseCenterStep)
            {
                for (float forwardOffset = -searchRadius; forwardOffset <= searchRadius; forwardOffset += CoarseCenterStep)
                {
                    Vector3 field = groupCenter + right * centerOffset + forward * forwardOffset;
                    Vector3 normalized = field.normalized;
                    Vector3 surface = normalized * QueryHeight(planet, normalized, groupCenter.magnitude);
                    for (float yaw = 0f; yaw < 360f; yaw += CoarseAngleStep)
                    {
                        Candidate candidate = Evaluate(planet, surface, yaw, nearbyVeins, targetGroup, targetType,
                            player.position, maxDistanceSquared);
                        if (candidate != null) candidates.Add(candidate);
                    }
                }
            }
            candidates.Sort((a, b) => Compare(a, b, currentPosition, currentYaw));
            // Any full-coverage pose ends the search, and the whole sorted list is returned for
            // Place to check.
            foreach (Candidate candidate in candidates)
                if (candidate.TargetCount >= groupVeinCount) return candidates;

            // Takes up to 8 of the best poses, skipping any whose field center lies within 3 units
            // of a seed already taken, so refinement spreads out.
            var seeds = new List<Candidate>();
            foreach (Candidate candidate in candidates)
            {
                if (seeds.Count >= RefineSeedCount) break;
                bool duplicate = false;
                foreach (Candidate seed in seeds)
                {
                    Vector3 centerDelta = seed.FieldCenter - candidate.FieldCenter;
                    if (centerDelta.sqrMagnitude < 9f) { duplicate = true; break; }
                }
                if (!duplicate) seeds.Add(candidate);
            }
            // Starts from a copy of the coarse list, so coarse poses stay eligible next to the
            // refined ones.
            var refined = new List<Candidate>(candidates);
            foreach (Candidate seed in seeds)
            {
                // Each seed adds 11 × 11 centers times 21 yaws, or 2,541 evaluations.
                for (float centerOffset = -RefineCenterRadius; centerOffset <= RefineCenterRadius; centerOffset += FineCenterStep)
                {
                    for (float forwardOffset = -RefineCenterRadius; forwardOffset <= RefineCenterRadius; forwardOffset += FineCenterStep)
                    {
                        Vector3 field = seed.FieldCenter + right * centerOffset + forward * forwardOffset;
                        Vector3 normalized = field.normalized;
                        // Here the height fallback is the seed's own distance from the origin.
                        Vector3 surface = normalized * QueryHeight(planet, normalized, seed.FieldCenter.magnitude);
                        for (float yawOffset = -RefineAngleRadius; yawOffset <= RefineAngleRadius; yawOffset += FineAngleStep)
                        {
                            Candidate candidate = Evaluate(planet, surface, seed.Yaw + yawOffset, nearbyVeins,
                                targetGroup, targetType, player.position, maxDistanceSquared);
                            if (candidate != null) refined.Add(candidate);
                        }
                    }
                }
            }
            refined.Sort((a, b) => Compare(a, b, currentPosition, currentYaw));
            // Runs only when even the best refined pose misses some vein of the group.
            if (refined.Count > 0 && refined[0].TargetCount < groupVeinCount)
            {
                // The coarse result can be shifted past one machine edge. Use a denser local center and angle
                // search around the best failed placements without scanning the whole planet again.
                var extendedSeeds = new List<Candidate>();
                foreach (Candidate candidate in refined)
                {
                    if (extendedSeeds.Count >= ExtendedSeedCount) break;
                    bool duplicate = false;
                    foreach (Candidate seed in extendedSeeds)
                    {
                        Vector3 centerDelta = seed.FieldCenter - candidate.FieldCenter;
                        // Extended seeds must be at least 5 units apart, a wider spacing than the
                        // 3 used for refine seeds.
                        if (centerDelta.sqrMagnitude < 25f) { duplicate = true; break; }
                    }
                    if (!duplicate) extendedSeeds.Add(candidate);
                }
                foreach (Candidate seed in extendedSeeds)
                {
                    // Each seed adds 7 × 7 centers times 21 yaws, or 1,029 evaluations. New poses
                    // go into the same refined list, which is sorted again afterwards.
                    for (float centerOffset = -ExtendedCenterRadius; centerOffset <= ExtendedCenterRadius; centerOffset += ExtendedCenterStep)
                    {
                        for (float forwardOffset = -ExtendedCenterRadius; forwardOffset <= ExtendedCenterRadius; forwardOffset += ExtendedCenterStep)
                        {
                            Vector3 field = seed.FieldCenter + right * centerOffset + forward * forwardOffset;
                            Vector3 normalized = field.normalized;
                            Vector3 surface = normalized * QueryHeight(planet, normalized, seed.FieldCenter.magnitude);
                            for (float yawOffset = -ExtendedAngleRadius; yawOffset <= ExtendedAngleRadius; yawOffset += ExtendedAngleStep)
                            {
                                Candidate candidate = Evaluate(planet, surface, seed.Yaw + yawOffset, nearbyVeins,
                                    targetGroup, targetType, player.position, maxDistanceSquared);
                                if (candidate != null) refined.Add(candidate);
                            }
                        }
                    }
                }
                refined.Sort((a, b) => Compare(a, b, currentPosition, currentYaw));
            }
            return refined;
        }

        /// <summary>
        /// Scores one pose geometrically. Returns null if a vein of another solid type lies inside
        /// the footprint, if no target-group vein is covered, or if the machine would be out of the
        /// player's reach.
        /// </summary>
        private static Candidate Evaluate(PlanetData planet, Vector3 fieldCenter, float yaw,
            List<NearbyVein> nearby, int targetGroup, EVeinType targetType,
            Vector3 playerPosition, float maxDistanceSquared)
        {
            Vector3 gameForward = Maths.SphericalRotation(fieldCenter, yaw) * Vector3.forward;
            // The machine center is the field center moved 10 units along the yaw and kept as a
            // direction. Its rotation is then recomputed at that direction.
            Vector3 modelCenter = (fieldCenter + gameForward * 10f).normalized;
            Quaternion modelRotation = Maths.SphericalRotation(modelCenter, yaw);
            Vector3 modelRight = modelRotation * Vector3.right;
            Vector3 modelForward = modelRotation * Vector3.forward;
            // Builds the footprint center on the radius-200 sphere, 10 units back from the machine
            // center toward the field center, to match NearbyVein.Normalized.
            Vector3 modelVeinCenter = modelCenter * 200f - modelForward * 10f;
            Vector3 veinNormal = -modelForward;
            int targetCount = 0;
            int totalCount = 0;
            bool conflict = false;
            foreach (NearbyVein vein in nearby)
            {
                // Oil veins are neither counted nor treated as conflicts.
                if (vein.Type == EVeinType.Oil) continue;
                Vector3 delta = vein.Normalized - modelVeinCenter;
                // A vein must lie within 10 units of the footprint center and inside a box of
                // ±7.75 along the forward axis and ±6.25 along the right axis.
                if (delta.sqrMagnitude > 100f) continue;
                if (Mathf.Abs(Vector3.Dot(delta, veinNormal)) > 7.75f) continue;
                if (Mathf.Abs(Vector3.Dot(delta, modelRight)) > 6.25f) continue;
                // A single vein of a different solid type inside the box rejects the whole pose.
                if (vein.Type != targetType) { conflict = true; break; }
                totalCount++;
                if (vein.Group == targetGroup) targetCount++;
            }
            if (conflict || targetCount == 0) return null;
            // The machine sits on the terrain at the machine-center direction, with the field
            // center's distance from the origin as the height fallback.
            Vector3 position = modelCenter * QueryHeight(planet, modelCenter, fieldCenter.magnitude);
            if ((position - playerPosition).sqrMagnitude > maxDistanceSquared) return null;
            return new Candidate { FieldCenter = fieldCenter, Position = position, Yaw = yaw, TargetCount = targetCount, TotalCount = totalCount };
        }

        /// <summary>
        /// Collects live veins within radius of center, measured as straight-line distance, and
        /// includes every type so Evaluate can detect conflicts.
        /// </summary>
        private static List<NearbyVein> CollectNearbyVeins(PlanetFactory factory, Vector3 center, float radius, float realRadius)
        {
            var result = new List<NearbyVein>();
            VeinData[] pool = factory.veinPool;
            float radiusSquared = radius * radius;
            float minimumHeight = realRadius - 40f;
            // Slot 0 is skipped, and a slot counts only when its stored id equals its index. Veins
            // with no amount, no collider, no type, or lying more than 40 below the planet radius
            // are ignored.
            for (int i = 1; i < factory.veinCursor && i < pool.Length; i++)
            {
                ref VeinData vein = ref pool[i];
                if (vein.id != i || vein.amount <= 0 || vein.type == EVeinType.None ||
                    vein.colliderId <= 0 || vein.pos.magnitude < minimumHeight) continue;
                if ((vein.pos - center).sqrMagnitude > radiusSquared) continue;
                result.Add(new NearbyVein(vein));
            }
            return result;
        }

        /// <summary>
        /// Picks the nearest eligible solid vein strictly within 35 units of the position and
        /// adopts its group index and type. It then returns that group's centroid, vein count and
        /// radius, counting only veins of the same type.
        /// </summary>
        private static bool FindTargetGroup(PlanetFactory factory, Vector3 position, float realRadius,
            out int group, out EVeinType type, out Vector3 center, out float radius, out int veinCount)
        {
            group = 0; type = EVeinType.None; center = position; radius = 0f; veinCount = 0;
            bool found = false;
            // The aiming center may be between veins, but it must not choose a distant neighbouring
            // field. This still allows several far-apart machines in one larger target field.
            float maximumSelectionDistanceSquared = TargetGroupRadius * TargetGroupRadius;
            // Starting the best distance at 35² means only a vein strictly closer than 35 can be
            // selected.
            float nearestSquared = maximumSelectionDistanceSquared;
            float minimumHeight = realRadius - 40f;
            VeinData[] pool = factory.veinPool;
            for (int i = 1; i < factory.veinCursor && i < pool.Length; i++)
            {
                ref VeinData vein = ref pool[i];
                if (vein.id != i || vein.amount <= 0 || vein.type == EVeinType.None ||
                    vein.type == EVeinType.Oil || vein.colliderId <= 0 ||
                    vein.pos.magnitude < minimumHeight) continue;
                float distance = (vein.pos - position).sqrMagnitude;
                if (distance >= nearestSquared) continue;
                nearestSquared = distance;
                group = vein.groupIndex;
                type = vein.type;
                found = true;
            }
            if (!found) return false;

            // The centroid is an average of 3D positions, so it sits slightly below the surface.
            // Callers normalize it or re-query the height before use.
            var sum = Vector3.zero;
            int count = 0;
            for (int i = 1; i < factory.veinCursor && i < pool.Length; i++)
            {
                ref VeinData vein = ref pool[i];
                if (vein.id != i || vein.amount <= 0 || vein.groupIndex != group ||
                    vein.type != type || vein.colliderId <= 0 ||
                    vein.pos.magnitude < minimumHeight) continue;
                sum += vein.pos; count++;
            }
            if (count == 0) return false;
            center = sum / count; veinCount = count;
            // The radius is the largest distance from the centroid. Example: two veins 10 apart
            // give a centroid at their midpoint and a radius of 5.
            float maxDistanceSquared = 0f;
            for (int i = 1; i < factory.veinCursor && i < pool.Length; i++)
            {
                ref VeinData vein = ref pool[i];
                if (vein.id != i || vein.amount <= 0 || vein.groupIndex != group ||
                    vein.type != type || vein.colliderId <= 0 ||
                    vein.pos.magnitude < minimumHeight) continue;
                maxDistanceSquared = Mathf.Max(maxDistanceSquared, (vein.pos - center).sqrMagnitude);
            }
            radius = Mathf.Sqrt(maxDistanceSquared);
            return true;
        }

        /// <summary>
        /// Returns the modified terrain height along the direction, or the fallback when the lookup
        /// gives 1 or less. Either way 0.1 is added.
        /// </summary>
        private static float QueryHeight(PlanetData planet, Vector3 direction, float fallback)
        {
            if (planet?.data != null)
            {
                float height = planet.data.QueryModifiedHeight(direction);
                if (height > 1f) return height + 0.1f;
            }
            return fallback + 0.1f;
        }

        /// <summary>
        /// Orders candidates by higher TargetCount, then higher TotalCount, then nearer to the
        /// cursor, then smaller yaw difference, then smaller yaw. Example: at equal counts, a pose
        /// 4 units from the cursor comes before one 9 units away.
        /// </summary>
        private static int Compare(Candidate a, Candidate b, Vector3 currentPosition, float currentYaw)
        {
            int result = b.TargetCount.CompareTo(a.TargetCount);
            if (result != 0) return result;
            result = b.TotalCount.CompareTo(a.TotalCount);
            if (result != 0) return result;
            float aDistance = (a.Position - currentPosition).sqrMagnitude;
            result = aDistance.CompareTo((b.Position - currentPosition).sqrMagnitude);
            if (result != 0) return result;
            float aYaw = YawDistance(a.Yaw, currentYaw);
            result = aYaw.CompareTo(YawDistance(b.Yaw, currentYaw));
            return result == 0 ? a.Yaw.CompareTo(b.Yaw) : result;
        }

        /// <summary>
        /// True when the item is in hand with a positive count, or when the package holds at least
        /// one.
        /// </summary>
        private static bool HasItem(Player player, int itemId)
        {
            if (player.inhandItemId == itemId && player.inhandItemCount > 0) return true;
            return player.package != null && player.package.GetItemCount(itemId) > 0;
        }

        /// <summary>
        /// Shortest angular gap in degrees. Example: a = 350 and b = 10 give Repeat(340) = 340, and
        /// the result is min(340, 20) = 20.
        /// </summary>
        private static float YawDistance(float a, float b)
        {
            float difference = Mathf.Abs(Mathf.Repeat(a - b, 360f));
            return Mathf.Min(difference, 360f - difference);
        }

        // The live preview is hidden temporarily during the collider checks and restored afterwards.
        // This prevents the ghost from participating in the search.
        private static List<GameObject> HideLivePreviewModels(BuildModel model)
        {
            var hidden = new List<GameObject>();
            // Returns an empty list when there is no model or the field could not be found, so
            // restoring then does nothing.
            if (model == null || PreviewModelsField == null) return hidden;
            try
            {
                // Bails out quietly if the field does not hold a List<BuildPreviewModel>.
                if (!(PreviewModelsField.GetValue(model) is List<BuildPreviewModel> previewModels)) return hidden;
                foreach (BuildPreviewModel previewModel in previewModels)
                {
                    // Only models that are currently active are hidden and recorded, so restoring
                    // never activates a model that was already hidden.
                    if (previewModel == null || previewModel.gameObject == null || !previewModel.gameObject.activeSelf)
                        continue;
                    previewModel.gameObject.SetActive(false);
                    hidden.Add(previewModel.gameObject);
                }
            }
            catch (Exception exception)
            {
                // A failure here is logged and the models hidden so far are still returned for
                // restoring.
                AutoPlaceMinerPlugin.Log?.LogWarning("隐藏建造预览模型失败：" + exception.Message);
            }
            return hidden;
        }

        /// <summary>
        /// Reactivates each recorded ghost model. Objects destroyed in the meantime compare equal
        /// to null in Unity and are skipped.
        /// </summary>
        private static void RestoreLivePreviewModels(List<GameObject> hidden)
        {
            foreach (GameObject gameObject in hidden)
            {
                if (gameObject == null) continue;
                try { gameObject.SetActive(true); }
                catch (Exception exception)
                {
                    // A failure on one model is logged and the remaining models are still
                    // restored.
                    AutoPlaceMinerPlugin.Log?.LogWarning("恢复建造预览模型失败：" + exception.Message);
                }
            }
        }
    }
}
