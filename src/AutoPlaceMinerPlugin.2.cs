/*
 * Adds a hotkey to the game that calls MinerPlacer.TryPlace. Exceptions from that call are logged
 * and shown as a short on-screen tip. Awake binds three config entries and applies a Harmony patch
 * to VFInput's roll-left getter. If patching fails, it only logs a warning. While suppression is
 * on, Q is the hotkey and the held item is both a vein miner and a vein collector, the patch
 * blanks the roll-left input.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace AutoPlaceMiner.V1
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("DSPGAME.exe")]
    public sealed class AutoPlaceMinerPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "Talbeza.dsp.AutoPlaceMiner";
        public const string PluginName = "AutoPlaceMiner";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// These are static so the patch class and static helpers can read the logger and settings.
        /// They stay null until Awake runs.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<KeyCode> Hotkey;
        internal static ConfigEntry<bool> SuppressCameraRoll;
        internal static ConfigEntry<bool> ShowResult;

        private HarmonyLib.Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            Hotkey = Config.Bind("General", "Hotkey", KeyCode.Q, "按下此键时，自动搜索大型采矿机覆盖矿脉最多的位置和角度并放置。");
            SuppressCameraRoll = Config.Bind("General", "SuppressCameraRoll", true, "手持大型采矿机时，拦截 Q 的相机横滚功能，避免自动摆放时相机同时滚动。");
            ShowResult = Config.Bind("General", "ShowResult", true, "在屏幕上显示自动摆放结果提示。");
            _harmony = new HarmonyLib.Harmony(PluginGuid);
            try
            {
                _harmony.PatchAll(typeof(CameraRollPatch));
            }
            catch (System.Exception exception)
            {
                Logger.LogWarning("无法拦截相机横滚键，Q 可能同时滚动相机：" + exception.Message);
            }
            Logger.LogInfo($"{PluginName} v{PluginVersion} 已加载，快捷键：{Hotkey.Value}");
        }

        private void OnDestroy()
        {
            // Removes the patches applied under this plugin's Harmony id.
            _harmony?.UnpatchSelf();
        }

        private void Update()
        {
            // KeyCode.None turns the hotkey off. GetKeyDown is true only on the frame the key goes
            // down, so holding it does not repeat.
            if (Hotkey.Value == KeyCode.None || !Input.GetKeyDown(Hotkey.Value))
            {
                return;
            }
            // Skips the call while the window is unfocused or GUI or text input is active.
            if (!Application.isFocused || VFInput.onGUI || VFInput.inputing)
            {
                return;
            }

            try
            {
                MinerPlacer.TryPlace();
            }
            catch (System.Exception exception)
            {
                Logger.LogError($"自动摆放大型采矿机失败：{exception}");
                Tip("自动摆放失败，请查看 BepInEx 日志");
            }
        }

        internal static void Tip(string message)
        {
            // The null check on ShowResult covers calls made before Awake binds the config.
            if (message != null && ShowResult != null && ShowResult.Value)
            {
                UIRealtimeTip.Popup(message, true, 0);
            }
        }

        internal static bool IsAmmBuildMode()
        {
            Player player = GameMain.mainPlayer;
            if (player == null || player.controller == null || player.inhandItemId <= 0)
            {
                return false;
            }
            PrefabDesc desc = LDB.items.Select(player.inhandItemId)?.prefabDesc;
            // Both flags must be set, so an item whose prefab lacks either one returns false.
            return desc != null && desc.veinMiner && desc.isVeinCollector;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(VFInput), "_rollLeft", HarmonyLib.MethodType.Getter)]
    internal static class CameraRollPatch
    {
        private static bool Prefix(ref VFInput.InputValue __result)
        {
            if (AutoPlaceMinerPlugin.SuppressCameraRoll != null &&
                AutoPlaceMinerPlugin.SuppressCameraRoll.Value &&
                AutoPlaceMinerPlugin.Hotkey != null &&
                AutoPlaceMinerPlugin.Hotkey.Value == KeyCode.Q &&
                AutoPlaceMinerPlugin.IsAmmBuildMode())
            {
                // The default value reads as no roll input. Returning false skips the original
                // getter.
                __result = default;
                return false;
            }
            return true;
        }
    }
}
