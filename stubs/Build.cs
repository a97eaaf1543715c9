/*
 * Stand-in for the host game's build tools (DSPGAME.exe), which can't be had here. The click
 * tool's build check applies, to each preview, the first rule that fails: the item must be held
 * (tmpInhandId/tmpInhandCount or tmpPackage), the spot within the mecha's build area, on ground
 * where the planet has a sea, and clear of veins, prebuilds and entities inside the building's
 * collider boxes. A preview that passes gets the ids of the live non-oil veins inside its mining
 * rectangle in parameters[2048 + k]: on the 200-unit sphere, centred 10 units behind the machine,
 * 7.75 along forward and 6.25 along right; a vein buried more than 40 below realRadius is out of
 * reach. CreatePrebuilds pays one item per Ok preview, hand first, then package.
 */
using System.Collections.Generic;
using UnityEngine;

public enum EBuildCondition
{
    Ok,
    NotEnoughItem,
    NotInConstructArea,
    NeedGround,
    NeedWater,
    Collide
}

public sealed class PlayerAction_Build
{
    public bool active;
    public BuildTool activeTool;
    public BuildTool_Click clickTool;
    public BuildModel model;
    public Vector3 buildTargetPositionWanted;
}

public sealed class BuildModel
{
    /// <summary>
    /// The models drawn for the live previews; nothing is drawn here.
    /// </summary>
    private readonly List<BuildPreviewModel> previewModels = new List<BuildPreviewModel>();
}

public sealed class BuildPreviewModel
{
    public GameObject gameObject;
}

public sealed class BuildPreview
{
    public ItemProto item;
    public PrefabDesc desc;
    public Vector3 lpos;
    public Vector3 lpos2;
    public Quaternion lrot;
    public Quaternion lrot2;
    public float tilt;
    public int previewIndex;
    public int inputOffset;
    public int outputOffset;
    public int recipeId;
    public int filterId;
    public int content;
    public EBuildCondition condition;
    public int coverObjId;
    /// <summary>
    /// Minus the id of the prebuild that CreatePrebuilds made from this preview.
    /// </summary>
    public int objId;
    public int[] parameters;
    public int paramCount;

    /// <summary>
    /// Clears what a build check and CreatePrebuilds wrote.
    /// </summary>
    public void ResetAll()
    {
        condition = EBuildCondition.Ok;
        coverObjId = 0;
        objId = 0;
        parameters = null;
        paramCount = 0;
    }
}

public class BuildTool
{
    public Player player;
    public PlayerController controller;
    public PlayerAction_Build actionBuild;
    public PlanetData planet;
    public PlanetFactory factory;
    public List<BuildPreview> buildPreviews = new List<BuildPreview>();
    // The tool's own copy of what the player holds; here only the plugin sets it, by reflection.
#pragma warning disable CS0649
    private StorageComponent tmpPackage;
    private int tmpInhandId;
    private int tmpInhandCount;
#pragma warning restore CS0649

    /// <summary>
    /// Takes the main player and its controller.
    /// </summary>
    public void _Init(GameData data)
    {
        player = data.mainPlayer;
        controller = player.controller;
        actionBuild = controller.actionBuild;
    }

    public void _Free()
    {
        buildPreviews.Clear();
    }

    protected bool HoldsItem(int itemId) =>
        (tmpInhandId == itemId && tmpInhandCount > 0) || (tmpPackage != null && tmpPackage.GetItemCount(itemId) > 0);
}

public sealed class BuildTool_Click : BuildTool
{
    private const int VeinParameterOffset = 2048;
    public ItemProto handItem;
    public PrefabDesc handPrefabDesc;
    public Vector3 castGroundPosSnapped;
    public bool cursorValid;
    public float yaw;

    public bool CheckBuildConditions()
    {
        bool ok = true;
        foreach (BuildPreview preview in buildPreviews)
        {
            preview.condition = Check(preview);
            ok &= preview.condition == EBuildCondition.Ok;
        }
        return ok;
    }

    private EBuildCondition Check(BuildPreview preview)
    {
        if (!HoldsItem(preview.item.ID)) return EBuildCondition.NotEnoughItem;
        if ((preview.lpos - player.position).magnitude > player.mecha.buildArea) return EBuildCondition.NotInConstructArea;
        if (planet.waterItemId != 0 &&
            planet.data.QueryModifiedHeight(preview.lpos) < planet.realRadius + Mathf.Max(0f, planet.waterHeight))
        {
            return EBuildCondition.NeedGround;
        }
        if (Collides(preview)) return EBuildCondition.Collide;

        Vector3 forward = preview.lrot * Vector3.forward;
        Vector3 right = preview.lrot * Vector3.right;
        Vector3 center = preview.lpos.normalized * 200f - forward * 10f;
        var covered = new List<int>();
        for (int i = 1; i < factory.veinCursor; i++)
        {
            VeinData vein = factory.veinPool[i];
            // A vein more than 40 below realRadius is buried: no machine reaches it.
            if (vein.id != i || vein.amount <= 0 || vein.type == EVeinType.Oil ||
                vein.pos.magnitude < planet.realRadius - 40f)
            {
                continue;
            }
            Vector3 offset = vein.pos.normalized * 200f - center;
            if (Mathf.Abs(Vector3.Dot(offset, forward)) <= 7.75f && Mathf.Abs(Vector3.Dot(offset, right)) <= 6.25f)
            {
                covered.Add(vein.id);
            }
        }
        preview.paramCount = VeinParameterOffset + covered.Count;
        preview.parameters = new int[preview.paramCount];
        covered.CopyTo(preview.parameters, VeinParameterOffset);
        return EBuildCondition.Ok;
    }

    /// <summary>
    /// True when a live vein, prebuild or entity lies inside one of the building's collider
    /// boxes, taken in the preview's frame.
    /// </summary>
    private bool Collides(BuildPreview preview)
    {
        var points = new List<Vector3>();
        for (int i = 1; i < factory.veinCursor; i++)
        {
            if (factory.veinPool[i].id == i && factory.veinPool[i].amount > 0) points.Add(factory.veinPool[i].pos);
        }
        for (int i = 1; i < factory.prebuildCursor; i++)
        {
            if (factory.prebuildPool[i].id == i) points.Add(factory.prebuildPool[i].pos);
        }
        for (int i = 1; i < factory.entityCursor; i++)
        {
            if (factory.entityPool[i].id == i) points.Add(factory.entityPool[i].pos);
        }
        foreach (ColliderData box in preview.desc.buildColliders)
        {
            Vector3 center = preview.lpos + preview.lrot * box.pos;
            Quaternion rotation = preview.lrot * box.q;
            foreach (Vector3 point in points)
            {
                Vector3 d = point - center;
                if (Mathf.Abs(Vector3.Dot(d, rotation * Vector3.right)) <= box.ext.x &&
                    Mathf.Abs(Vector3.Dot(d, rotation * Vector3.up)) <= box.ext.y &&
                    Mathf.Abs(Vector3.Dot(d, rotation * Vector3.forward)) <= box.ext.z)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Turns each Ok preview into a paid prebuild, taking one item from the hand, else from the
    /// package; with none, objId stays 0.
    /// </summary>
    public void CreatePrebuilds()
    {
        foreach (BuildPreview preview in buildPreviews)
        {
            if (preview.condition != EBuildCondition.Ok) continue;
            int itemId = preview.item.ID;
            int inc = 0;
            if (player.inhandItemId == itemId && player.inhandItemCount > 0)
            {
                player.UseHandItems(1, ref inc);
            }
            else
            {
                int count = 1;
                player.package.TakeTailItems(ref itemId, ref count, ref inc, false);
                if (count == 0) continue;
            }
            var prebuild = new PrebuildData
            {
                protoId = (short)preview.item.ID,
                modelIndex = (short)preview.desc.modelIndex,
                pos = preview.lpos,
                pos2 = preview.lpos2,
                rot = preview.lrot,
                rot2 = preview.lrot2,
                itemRequired = 0
            };
            prebuild.InitParametersArray(preview.paramCount);
            preview.parameters.CopyTo(prebuild.parameters, 0);
            preview.objId = -factory.AddPrebuildDataWithComponents(prebuild);
        }
    }
}
