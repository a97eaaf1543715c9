/*
 * Registers the plugin's settings, patches the camera roll-left input and, each frame, turns a
 * press of the configured key into a placement call. Alt plus the key calls
 * MinerPlacer.TryPlaceOtherGroups, and the key alone calls MinerPlacer.TryPlace. The static config
 * entries, logger and helpers set in Awake are shared with the rest of the mod, so Awake must run
 * before anything reads them. The null checks in Tip, Verbose and the log helpers make earlier
 * calls do nothing instead of throwing. Placement exceptions are caught, logged and shown as a
 * localized tip.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AutoPlaceMiner;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInProcess("DSPGAME.exe")]
public sealed class AutoPlaceMinerPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "Talbeza.dsp.AutoPlaceMiner";
    public const string PluginName = "AutoPlaceMiner";
    public const string PluginVersion = "1.3.1";

    internal static ManualLogSource Log;
    internal static ConfigEntry<KeyCode> Hotkey;
    internal static ConfigEntry<bool> SuppressCameraRoll;
    internal static ConfigEntry<bool> AutoFoundation;
    internal static ConfigEntry<bool> RestoreBuriedVeins;
    internal static ConfigEntry<bool> ShowResult;
    internal static ConfigEntry<bool> VerboseLog;

    private Harmony _harmony;

    private void Awake()
    {
        Log = Logger;
        Hotkey = Config.Bind("General", "Hotkey", KeyCode.Q, "按下此键时，自动搜索大型采矿机覆盖矿脉最多的位置和角度并放置。");
        // 只有当前手持大型采矿机时本开关才生效，避免影响普通建造。
        SuppressCameraRoll = Config.Bind("General", "SuppressCameraRoll", true, "手持大型采矿机时，拦截 Q 的相机横滚功能，避免自动摆放时相机同时滚动。");
        AutoFoundation = Config.Bind("General", "AutoFoundation", true,
            "水中矿脉自动铺地基。仅在没有更好的陆地位置时，为大型采矿机落点铺设地基，消耗地基物品和沙土；默认开启。");
        RestoreBuriedVeins = Config.Bind("General", "RestoreBuriedVeins", true,
            "搜索前恢复当前矿脉群中被完全掩埋在地下的矿脉，恢复后再计算覆盖；被建筑/虚影占用的矿脉会跳过。默认开启。");
        ShowResult = Config.Bind("General", "ShowResult", true, "在屏幕上显示自动摆放结果提示。");
        VerboseLog = Config.Bind("General", "VerboseLog", false, "输出搜索、候选校验、地基等详细日志。Output detailed search, validation, and foundation logs.");
        _harmony = new Harmony(PluginGuid);
        // A failed patch only costs the roll suppression: the plugin still loads and the hotkey
        // still works.
        try
        {
            _harmony.CreateClassProcessor(typeof(CameraRollPatch)).Patch();
        }
        catch (Exception e)
        {
            LogWarning($"无法拦截相机横滚键，Q 可能同时滚动相机：{e.Message}");
        }
        LogInfo($"{PluginName} v{PluginVersion} 已加载，快捷键：{Hotkey.Value}，批量：Alt+{Hotkey.Value}");
    }

    private void OnDestroy()
    {
        // Removes only the patches applied under this plugin's Harmony id; the null check covers
        // an Awake that never created the instance.
        _harmony?.UnpatchAll(_harmony.Id);
    }

    private void Update()
    {
        // KeyCode.None turns the feature off, and GetKeyDown fires once per press rather than on
        // every frame the key is held.
        if (Hotkey.Value == KeyCode.None || !Input.GetKeyDown(Hotkey.Value)) return;
        // A press is ignored while the window is unfocused or VFInput reports GUI or text input,
        // so typing the key into a field does not place anything.
        if (!Application.isFocused || VFInput.onGUI || VFInput.inputing) return;
        try
        {
            // Either Alt key switches to the batch call.
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) MinerPlacer.TryPlaceOtherGroups();
            else MinerPlacer.TryPlace();
        }
        catch (Exception e)
        {
            // Logging the whole exception, not just its message, keeps the stack trace in the
            // BepInEx log.
            LogError($"自动摆放大型采矿机失败：{e}");
            Tip(L10n.T("自动摆放失败，请查看 BepInEx 日志", "Auto placement failed. Check the BepInEx log."));
        }
    }

    internal static void Tip(string message)
    {
        // Null messages are dropped, and nothing is shown while ShowResult is off or not yet
        // bound.
        if (message != null && ShowResult != null && ShowResult.Value)
        {
            UIRealtimeTip.Popup(message, true, 0);
        }
    }

    internal static bool Verbose => VerboseLog != null && VerboseLog.Value;
    /// <summary>
    /// Each line gets a local clock prefix with milliseconds, for example [14:03:07.125]; the
    /// null-conditional makes calls made before Awake silent.
    /// </summary>
    internal static void LogInfo(string message) => Log?.LogInfo($"[{DateTime.Now:HH:mm:ss.fff}] {message}");
    internal static void LogWarning(string message) => Log?.LogWarning($"[{DateTime.Now:HH:mm:ss.fff}] {message}");
    internal static void LogError(string message) => Log?.LogError($"[{DateTime.Now:HH:mm:ss.fff}] {message}");
    // 详细输出单独开关，默认关闭。
    internal static void VerboseInfo(string message) { if (Verbose) LogInfo(message); }
    internal static void VerboseWarning(string message) { if (Verbose) LogWarning(message); }

    internal static bool IsAmmBuildMode()
    {
        Player player = GameMain.mainPlayer;
        // An item id of zero or less means the hand is empty.
        if (player == null || player.controller == null || player.inhandItemId <= 0) return false;
        PrefabDesc desc = LDB.items.Select(player.inhandItemId)?.prefabDesc;
        // Both prefab flags must be set, so a held building with only one of them does not count.
        return desc != null && desc.veinMiner && desc.isVeinCollector;
    }
}

// 快捷键为 Q 且手持大型采矿机时，让相机左滚输入返回空值。
[HarmonyPatch(typeof(VFInput), nameof(VFInput._rollLeft), MethodType.Getter)]
internal static class CameraRollPatch
{
    /// <summary>
    /// Returning true lets the original getter run, and returning false skips it so the getter
    /// yields the default InputValue written into __result. Nothing is suppressed until both config
    /// entries exist, and only when the hotkey is exactly Q.
    /// </summary>
    private static bool Prefix(ref VFInput.InputValue __result)
    {
        if (AutoPlaceMinerPlugin.SuppressCameraRoll == null || !AutoPlaceMinerPlugin.SuppressCameraRoll.Value ||
            AutoPlaceMinerPlugin.Hotkey == null || AutoPlaceMinerPlugin.Hotkey.Value != KeyCode.Q ||
            !AutoPlaceMinerPlugin.IsAmmBuildMode())
        {
            return true;
        }
        __result = default;
        return false;
    }
}
