/*
 * Stand-in for the host game (DSPGAME.exe), which can't be had here: its global state, the player
 * with hand, package and sand, the item table, the language list, the tip popup and the input flags.
 * These are plain data holders for what the plugin reads and writes. The tip writes "[Tip] text"
 * to standard output. VFInput._rollLeft, the camera's roll-left input, is pressing while Q is held;
 * it is not inlined, so a Harmony patch on it holds. There is no renderer and no scenario, so
 * GameMain.gpuiManager and gameScenario stay null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class GameMain
{
    public static bool isRunning;
    public static bool isPaused;
    public static bool sandboxToolsEnabled;
    public static GameData data;
    public static PlanetData localPlanet;
    public static GPUInstancingManager gpuiManager;
    public static GameScenarioLogic gameScenario;

    public static Player mainPlayer => data?.mainPlayer;
    public static GameHistoryData history => data?.history;
}

public static class DSPGame
{
    public static bool IsMenuDemo;
}

public sealed class GameData
{
    public Player mainPlayer;
    public GameHistoryData history = new GameHistoryData();
}

public sealed class GameHistoryData
{
    /// <summary>
    /// Unlocked feature keys; the world file unlocks none.
    /// </summary>
    private readonly HashSet<int> _featureKeys = new HashSet<int>();

    public bool HasFeatureKey(int key) => _featureKeys.Contains(key);

    /// <summary>
    /// The game's build statistics; nothing here reads them, so none are kept.
    /// </summary>
    public void MarkItemBuilt(int itemId, int count)
    {
    }
}

public sealed class Player
{
    public Vector3 position;
    public Mecha mecha = new Mecha();
    public PlayerController controller;
    public StorageComponent package = new StorageComponent(20);
    public long sandCount;
    public int inhandItemId;
    public int inhandItemCount;
    /// <summary>
    /// Where the build tool aims when the cursor hits no ground; the world file leaves it at the
    /// planet centre.
    /// </summary>
    public BuildTarget buildTarget = new BuildTarget();

    public sealed class BuildTarget
    {
        public Vector3 position;
    }

    public void UseHandItems(int count, ref int inc)
    {
        inhandItemCount -= Math.Min(count, inhandItemCount);
        inc = 0;
    }

    public void SetSandCount(long count, int source)
    {
        sandCount = count;
    }
}

public sealed class Mecha
{
    public float buildArea = 80f;
}

public sealed class PlayerController
{
    public PlayerAction_Build actionBuild;
    public Command cmd;

    /// <summary>
    /// The controller's command state; test is the point the build tools test against.
    /// </summary>
    public struct Command
    {
        public Vector3 test;
    }
}

/// <summary>
/// A package of slots, each holding one item id and its count (no stack limit).
/// </summary>
public sealed class StorageComponent
{
    public readonly Slot[] grids;

    public StorageComponent(int size)
    {
        grids = new Slot[size];
    }

    public struct Slot
    {
        public int itemId;
        public int count;
    }

    /// <summary>
    /// Puts count items into the slot that holds the item, else into the first empty slot.
    /// </summary>
    public void AddItem(int itemId, int count)
    {
        int free = -1;
        for (int i = 0; i < grids.Length; i++)
        {
            if (grids[i].itemId == itemId)
            {
                grids[i].count += count;
                return;
            }
            if (free < 0 && grids[i].itemId == 0) free = i;
        }
        if (free >= 0) grids[free] = new Slot { itemId = itemId, count = count };
    }

    public int GetItemCount(int itemId)
    {
        int total = 0;
        foreach (Slot slot in grids)
        {
            if (slot.itemId == itemId) total += slot.count;
        }
        return total;
    }

    /// <summary>
    /// Takes up to count of the item from the last slots first and sets count to what it took.
    /// </summary>
    public void TakeTailItems(ref int itemId, ref int count, ref int inc, bool useBan)
    {
        int taken = 0;
        for (int i = grids.Length - 1; i >= 0 && taken < count; i--)
        {
            if (grids[i].itemId != itemId) continue;
            int take = Math.Min(count - taken, grids[i].count);
            grids[i].count -= take;
            taken += take;
            if (grids[i].count == 0) grids[i].itemId = 0;
        }
        count = taken;
        inc = 0;
    }
}

public class Proto
{
    public int ID;
}

public sealed class ItemProto : Proto
{
    /// <summary>
    /// The building this item places; null for items that are not buildings.
    /// </summary>
    public PrefabDesc prefabDesc;
}

public sealed class VeinProto : Proto
{
    public int MinerBaseModelIndex;
    public int MinerCircleModelIndex;
}

public sealed class PrefabDesc
{
    public bool veinMiner;
    public bool isVeinCollector;
    public bool hasBuildCollider;
    /// <summary>
    /// Colliders in the building's own frame: origin on the ground, y up, z forward.
    /// </summary>
    public ColliderData[] buildColliders;
    public Vector3[] landPoints;
    public int modelIndex;
}

public sealed class ProtoSet<T> where T : Proto
{
    private readonly Dictionary<int, T> _protos = new Dictionary<int, T>();

    public ProtoSet(params T[] protos)
    {
        foreach (T proto in protos) _protos[proto.ID] = proto;
    }

    public T Select(int id) => _protos.TryGetValue(id, out T proto) ? proto : null;
}

/// <summary>
/// The item table: 2316 the advanced mining machine, 2301 an ordinary mining machine, 1131
/// foundation. The vein table is empty: there are no vein models to move.
/// </summary>
public static class LDB
{
    public static readonly ProtoSet<ItemProto> items = new ProtoSet<ItemProto>(
        new ItemProto { ID = 2316, prefabDesc = MinerPrefab(true) },
        new ItemProto { ID = 2301, prefabDesc = MinerPrefab(false) },
        new ItemProto { ID = 1131 });

    public static readonly ProtoSet<VeinProto> veins = new ProtoSet<VeinProto>();

    /// <summary>
    /// One box build collider around the machine, in front of the mining area that lies behind
    /// it, and four land points under its corners.
    /// </summary>
    private static PrefabDesc MinerPrefab(bool veinCollector) => new PrefabDesc
    {
        veinMiner = true,
        isVeinCollector = veinCollector,
        hasBuildCollider = true,
        buildColliders = new[]
        {
            new ColliderData
            {
                shape = EColliderShape.Box, pos = new Vector3(0f, 0.8f, 0f), ext = new Vector3(1.2f, 1.2f, 1.2f),
                q = Quaternion.identity, idType = 1, isForBuild = true
            }
        },
        landPoints = new[]
        {
            new Vector3(-1.2f, 0f, -1.2f), new Vector3(1.2f, 0f, -1.2f),
            new Vector3(-1.2f, 0f, 1.2f), new Vector3(1.2f, 0f, 1.2f)
        }
    };
}

public static class Localization
{
    public sealed class Language
    {
        public int lcId;
    }

    public static Language[] Languages;
    public static int CurrentLanguageIndex;
}

public static class UIRealtimeTip
{
    public static void Popup(string text, bool sound, int delay)
    {
        Console.WriteLine("[Tip] " + text);
    }
}

public static class VFInput
{
    public static bool onGUI;
    public static bool inputing;

    public struct InputValue
    {
        public bool pressing;
    }

    public static InputValue _rollLeft
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => new InputValue { pressing = Input.GetKey(KeyCode.Q) };
    }
}

/// <summary>
/// The renderer's instancing manager; no renderer runs here, so nothing creates one.
/// </summary>
public sealed class GPUInstancingManager
{
    public void SyncAllGPUBuffer()
    {
    }

    public void AlterModel(int modelIndex, int modelId, int objId, Vector3 pos, bool setBuffer)
    {
    }
}

/// <summary>
/// The game's scenario logic; no scenario runs here, so nothing creates one.
/// </summary>
public sealed class GameScenarioLogic
{
    public void NotifyOnVeinReformed(int count)
    {
    }
}
