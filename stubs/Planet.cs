/*
 * Stand-in for the host game's planet (DSPGAME.exe), which can't be had here: terrain heights,
 * lakes and flattened discs, foundation cells, the factory's vein, prebuild and entity pools, the
 * physics colliders, and the spherical frame. Terrain is realRadius + 0.2 on land and
 * realRadius - depth inside a lake; foundation cells are 1.3333 units on a latitude/longitude
 * grid; flattening costs sand at a fixed rate per unit of height; every collider lives in one
 * container whose pool index is its id. There is no terrain mesh or scene, so refreshing and
 * dirty-marking have nothing to update.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public enum EVeinType
{
    None,
    Iron,
    Copper,
    Oil
}

public enum EObjectType
{
    Entity,
    Vein
}

public enum EColliderShape
{
    Sphere,
    Capsule,
    Box
}

public struct ColliderData
{
    public Vector3 pos;
    public Vector3 ext;
    public Quaternion q;
    public float radius;
    public EColliderShape shape;
    /// <summary>
    /// Zero marks an empty pool slot.
    /// </summary>
    public int idType;
    public int objId;
    public EObjectType objType;
    public bool isForBuild;
}

public struct VeinData
{
    public int id;
    public EVeinType type;
    public int groupIndex;
    public int amount;
    public Vector3 pos;
    public int colliderId;
    public int minerCount;
    public int modelIndex;
    public int modelId;
    public int minerBaseModelId;
    public int minerCircleModelId0;
    public int minerCircleModelId1;
    public int minerCircleModelId2;
    public int minerCircleModelId3;
    public int minerId0;
    public int minerId1;
    public int minerId2;
    public int minerId3;
}

public struct PrebuildData
{
    public int id;
    public bool isDestroyed;
    public short protoId;
    public short modelIndex;
    public Vector3 pos;
    public Vector3 pos2;
    public Quaternion rot;
    public Quaternion rot2;
    public float tilt;
    public short pickOffset;
    public short insertOffset;
    public int recipeId;
    public int filterId;
    public int content;
    /// <summary>
    /// Items still to be brought: above zero the prebuild is a ghost.
    /// </summary>
    public int itemRequired;
    public int[] parameters;
    public int paramCount;

    public void InitParametersArray(int count)
    {
        parameters = new int[count];
        paramCount = count;
    }
}

public struct EntityData
{
    public int id;
    public int protoId;
    public Vector3 pos;
}

public sealed class PlanetData
{
    public float realRadius = 200f;
    public float waterHeight;
    /// <summary>
    /// The sea's item; 0 for a planet without a sea.
    /// </summary>
    public int waterItemId;
    public bool factoryLoaded;
    public PlanetFactory factory;
    public PlanetPhysics physics;
    public PlanetRawData data;
    public PlanetAuxData aux;
}

public sealed class PlanetRawData
{
    private readonly PlanetData _planet;
    /// <summary>
    /// Lakes: a centre on the surface, a radius and a depth below realRadius.
    /// </summary>
    public readonly List<(Vector3 center, float radius, float depth)> lakes = new List<(Vector3, float, float)>();
    /// <summary>
    /// Discs that FlattenTerrainReform levelled: a centre on the surface and a radius.
    /// </summary>
    public readonly List<(Vector3 center, float radius)> flattened = new List<(Vector3, float)>();

    public PlanetRawData(PlanetData planet)
    {
        _planet = planet;
    }

    /// <summary>
    /// The original terrain height along pos's direction.
    /// </summary>
    public float QueryHeight(Vector3 pos)
    {
        Vector3 surface = pos.normalized * _planet.realRadius;
        foreach (var lake in lakes)
        {
            if ((surface - lake.center).sqrMagnitude <= lake.radius * lake.radius)
            {
                return _planet.realRadius - lake.depth;
            }
        }
        return _planet.realRadius + 0.2f;
    }

    /// <summary>
    /// The terrain height once flattening is counted: level ground inside any flattened disc.
    /// </summary>
    public float QueryModifiedHeight(Vector3 pos)
    {
        Vector3 surface = pos.normalized * _planet.realRadius;
        foreach (var disc in flattened)
        {
            if ((surface - disc.center).sqrMagnitude <= disc.radius * disc.radius)
            {
                return _planet.realRadius + 0.2f;
            }
        }
        return QueryHeight(pos);
    }
}

public sealed class PlanetAuxData
{
    private readonly PlanetData _planet;

    public PlanetAuxData(PlanetData planet)
    {
        _planet = planet;
    }

    /// <summary>
    /// Snaps pos to the centre of its foundation cell and fills points and indexes with the
    /// size×size cells around it, laid out along the local east and north axes. reformCount,
    /// brushType and reformColor are not used here. Returns the number of cells.
    /// </summary>
    public int ReformSnap(Vector3 pos, int reformCount, int size, int brushType, int reformColor,
        Vector3[] points, int[] indexes, PlatformSystem platform, ref Vector3 center)
    {
        center = platform.GetReformCellCenter(platform.GetReformIndexForPosition(pos));
        Quaternion frame = Maths.SphericalRotation(center, 0f);
        Vector3 east = frame * Vector3.right;
        Vector3 north = frame * Vector3.forward;
        int half = size / 2;
        int count = 0;
        for (int row = -half; row < size - half; row++)
        {
            for (int column = -half; column < size - half; column++)
            {
                Vector3 point = center + east * (column * PlatformSystem.CellSize) + north * (row * PlatformSystem.CellSize);
                points[count] = point.normalized * _planet.realRadius;
                indexes[count] = platform.GetReformIndexForPosition(point);
                count++;
            }
        }
        return count;
    }
}

/// <summary>
/// Foundation cells: rows of latitude and columns of longitude, each CellSize long at the
/// equator. A cell's data is its reform type in the low byte and its colour above it.
/// </summary>
public sealed class PlatformSystem
{
    public const float CellSize = 1.3333333f;
    private readonly PlanetData _planet;
    private readonly int _rows;
    private readonly int _columns;
    public int[] reformData;
    /// <summary>
    /// The cell data on the GPU; there is no GPU here, so it stays null.
    /// </summary>
    public ComputeBuffer reformDataBuffer;

    public PlatformSystem(PlanetData planet)
    {
        _planet = planet;
        _rows = Mathf.CeilToInt((float)Math.PI * planet.realRadius / CellSize);
        _columns = Mathf.CeilToInt(2f * (float)Math.PI * planet.realRadius / CellSize);
    }

    public void EnsureReformData()
    {
        if (reformData == null) reformData = new int[_rows * _columns];
    }

    public int GetReformIndexForPosition(Vector3 pos)
    {
        Vector3 d = pos.normalized;
        double latitude = Math.Asin(Mathf.Clamp(d.y, -1f, 1f)) + Math.PI / 2;
        double longitude = Math.Atan2(d.z, d.x) + Math.PI;
        int row = Mathf.Clamp((int)(latitude * _planet.realRadius / CellSize), 0, _rows - 1);
        int column = (int)(longitude * _planet.realRadius / CellSize) % _columns;
        return row * _columns + column;
    }

    public Vector3 GetReformCellCenter(int index)
    {
        double latitude = (index / _columns + 0.5) * CellSize / _planet.realRadius - Math.PI / 2;
        double longitude = (index % _columns + 0.5) * CellSize / _planet.realRadius - Math.PI;
        return new Vector3((float)(Math.Cos(latitude) * Math.Cos(longitude)), (float)Math.Sin(latitude),
            (float)(Math.Cos(latitude) * Math.Sin(longitude))) * _planet.realRadius;
    }

    public int GetReformType(int index) => reformData[index] & 0xFF;
    public void SetReformType(int index, int type) => reformData[index] = (reformData[index] & ~0xFF) | type;
    public int GetReformColor(int index) => reformData[index] >> 8;
    public void SetReformColor(int index, int color) => reformData[index] = (reformData[index] & 0xFF) | (color << 8);
    public bool IsTerrainReformed(int type) => type > 0;
}

public sealed class PlanetFactory
{
    /// <summary>
    /// Sand for one unit of terrain height at one point.
    /// </summary>
    private const float SandPerHeight = 10f;
    private readonly PlanetData _planet;
    public VeinData[] veinPool = new VeinData[1];
    public int veinCursor = 1;
    public PrebuildData[] prebuildPool = new PrebuildData[1];
    public int prebuildCursor = 1;
    public EntityData[] entityPool = new EntityData[1];
    public int entityCursor = 1;
    public PlatformSystem platformSystem;

    public PlanetFactory(PlanetData planet)
    {
        _planet = planet;
        platformSystem = new PlatformSystem(planet);
    }

    /// <summary>
    /// Sand to raise the first count points to realRadius + 0.2 (totalSand) and sand freed by
    /// lowering those above it (preexisting), from the current terrain.
    /// </summary>
    public void ComputeFlattenTerrainReform(Vector3[] points, Vector3 center, float radius, int count,
        ref int totalSand, ref int preexisting, float fade0, float fade1)
    {
        float level = _planet.realRadius + 0.2f;
        for (int i = 0; i < count; i++)
        {
            float height = _planet.data.QueryModifiedHeight(points[i]);
            if (height < level) totalSand += Mathf.RoundToInt((level - height) * SandPerHeight);
            else preexisting += Mathf.RoundToInt((height - level) * SandPerHeight);
        }
    }

    /// <summary>
    /// Starts the terrain mesh update; there is no mesh here.
    /// </summary>
    public void BeginFlattenTerrain()
    {
    }

    public void FlattenTerrainReform(Vector3 center, float radius, int reformSize, bool veinBuried, float fade0)
    {
        _planet.data.flattened.Add((center.normalized * _planet.realRadius, radius));
    }

    public int AddPrebuildDataWithComponents(PrebuildData prebuild)
    {
        int id = prebuildCursor++;
        if (id >= prebuildPool.Length) Array.Resize(ref prebuildPool, id * 2);
        prebuild.id = id;
        prebuildPool[id] = prebuild;
        return id;
    }
}

public sealed class PlanetPhysics
{
    public NearColliderLogic nearColliderLogic = new NearColliderLogic();
    public ColliderContainer[] colChunks = { new ColliderContainer() };

    public int AddColliderData(ColliderData collider)
    {
        ColliderContainer container = colChunks[0];
        int id = container.cursor++;
        if (id >= container.colliderPool.Length) Array.Resize(ref container.colliderPool, id * 2);
        container.colliderPool[id] = collider;
        return id;
    }

    public ColliderData GetColliderData(int id) => colChunks[0].colliderPool[id];
    public ref ColliderData GetColliderDataRef(int id) => ref colChunks[0].colliderPool[id];

    public void RefreshColliders()
    {
    }

    public void SetPlanetPhysicsColliderDirty()
    {
    }
}

public sealed class NearColliderLogic
{
    public void ActiveCollidersInArea(Vector3 center, float radius)
    {
    }
}

public sealed class ColliderContainer
{
    public ColliderData[] colliderPool = new ColliderData[1];
    public int cursor = 1;
}

public static class Maths
{
    /// <summary>
    /// The frame at pos: up is the surface normal, forward is north (towards +y along the
    /// surface, +z at the poles) turned by yaw degrees about up.
    /// </summary>
    public static Quaternion SphericalRotation(Vector3 pos, float yaw)
    {
        Vector3 up = pos.normalized;
        Vector3 north = (Vector3.up - up * Vector3.Dot(Vector3.up, up)).normalized;
        if (north.sqrMagnitude < 0.5f) north = (Vector3.forward - up * Vector3.Dot(Vector3.forward, up)).normalized;
        return Quaternion.LookRotation(Quaternion.AngleAxis(yaw, up) * north, up);
    }
}
