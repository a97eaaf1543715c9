/*
 * Stand-in for the host game's save (DSPGAME.exe), which can't be had here: World.Load reads a
 * world file and sets up the planet, factory, physics, player, build tool and GameMain state that
 * the plugin reads. One line a fact, "#" starts a comment (see README.md):
 *   radius R | water HEIGHT ITEM | lake X Y Z RADIUS DEPTH | player X Y Z [BUILDAREA]
 *   cursor X Y Z | hand ITEM COUNT | package ITEM COUNT | sand COUNT
 *   vein TYPE GROUP X Y Z [buried] | entity ITEM X Y Z | language zh|en | typing | gui | unfocused
 * A point is moved along its direction onto the terrain; a buried vein lies at realRadius - 50.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// Builds a test planet and player from a text world description, setting GameMain, localization
/// and input state as static globals. Load drops "#" comments and blank lines, then reads the words
/// in two passes. The first pass sets radius, water and lakes, since QueryHeight depends on them.
/// The second pass places the player, cursor, items, veins and entities, and ignores unknown words.
/// Points are projected onto the terrain, and numbers are parsed with invariant culture. The vein
/// and entity pools start with a default entry at index 0, so ids begin at 1, and each vein and
/// entity also gets a collider.
/// </summary>
public static class World
{
    public static void Load(string text)
    {
        var lines = text.Split('\n')
            .Select(line => line.Split('#')[0].Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            .Where(words => words.Length > 0)
            .ToList();

        var planet = new PlanetData { factoryLoaded = true };
        planet.data = new PlanetRawData(planet);
        planet.aux = new PlanetAuxData(planet);
        planet.physics = new PlanetPhysics();
        // The sea and lakes come first, because they set the height of every other point.
        foreach (string[] w in lines)
        {
            if (w[0] == "radius") planet.realRadius = Number(w[1]);
            else if (w[0] == "water")
            {
                planet.waterHeight = Number(w[1]);
                planet.waterItemId = int.Parse(w[2]);
            }
        }
        foreach (string[] w in lines.Where(w => w[0] == "lake"))
        {
            planet.data.lakes.Add((Point(w, 1).normalized * planet.realRadius, Number(w[4]), Number(w[5])));
        }
        planet.factory = new PlanetFactory(planet);

        var player = new Player();
        var clickTool = new BuildTool_Click { planet = planet, factory = planet.factory };
        player.controller = new PlayerController
        {
            actionBuild = new PlayerAction_Build { clickTool = clickTool, model = new BuildModel() }
        };
        GameMain.data = new GameData { mainPlayer = player };
        GameMain.localPlanet = planet;
        GameMain.isRunning = true;
        GameMain.isPaused = false;
        DSPGame.IsMenuDemo = false;
        clickTool._Init(GameMain.data);
        Localization.Languages = new[] { new Localization.Language { lcId = 2052 }, new Localization.Language { lcId = 1033 } };
        Localization.CurrentLanguageIndex = 1;
        VFInput.inputing = false;
        VFInput.onGUI = false;
        Application.isFocused = true;
        Input.SetKeys();

        var veins = new List<VeinData> { default };
        var entities = new List<EntityData> { default };
        Vector3 OnGround(string[] w, int first)
        {
            Vector3 point = Point(w, first);
            return point.normalized * planet.data.QueryHeight(point);
        }
        foreach (string[] w in lines)
        {
            switch (w[0])
            {
                case "player":
                    player.position = OnGround(w, 1);
                    if (w.Length > 4) player.mecha.buildArea = Number(w[4]);
                    break;
                case "cursor":
                    clickTool.castGroundPosSnapped = OnGround(w, 1);
                    clickTool.cursorValid = true;
                    break;
                case "hand":
                    player.inhandItemId = int.Parse(w[1]);
                    player.inhandItemCount = int.Parse(w[2]);
                    clickTool.handItem = LDB.items.Select(player.inhandItemId);
                    clickTool.handPrefabDesc = clickTool.handItem?.prefabDesc;
                    player.controller.actionBuild.active = true;
                    player.controller.actionBuild.activeTool = clickTool;
                    break;
                case "package":
                    player.package.AddItem(int.Parse(w[1]), int.Parse(w[2]));
                    break;
                case "sand":
                    player.sandCount = long.Parse(w[1]);
                    break;
                case "vein":
                    Vector3 pos = w.Length > 6 && w[6] == "buried"
                        ? Point(w, 3).normalized * (planet.realRadius - 50f)
                        : OnGround(w, 3);
                    veins.Add(new VeinData
                    {
                        id = veins.Count,
                        type = (EVeinType)Enum.Parse(typeof(EVeinType), w[1], true),
                        groupIndex = int.Parse(w[2]),
                        amount = 1000,
                        pos = pos,
                        colliderId = planet.physics.AddColliderData(new ColliderData
                        {
                            shape = EColliderShape.Sphere, pos = pos + pos.normalized * 0.4f, radius = 0.5f,
                            q = Quaternion.identity, idType = 1, objId = veins.Count, objType = EObjectType.Vein
                        })
                    });
                    break;
                case "entity":
                    Vector3 at = OnGround(w, 2);
                    entities.Add(new EntityData { id = entities.Count, protoId = int.Parse(w[1]), pos = at });
                    planet.physics.AddColliderData(new ColliderData
                    {
                        shape = EColliderShape.Box, pos = at + at.normalized, ext = Vector3.one,
                        q = Maths.SphericalRotation(at, 0f), idType = 1, objId = entities.Count - 1,
                        objType = EObjectType.Entity, isForBuild = true
                    });
                    break;
                case "language":
                    Localization.CurrentLanguageIndex = w[1] == "zh" ? 0 : 1;
                    break;
                case "typing":
                    VFInput.inputing = true;
                    break;
                case "gui":
                    VFInput.onGUI = true;
                    break;
                case "unfocused":
                    Application.isFocused = false;
                    break;
            }
        }
        planet.factory.veinPool = veins.ToArray();
        planet.factory.veinCursor = veins.Count;
        planet.factory.entityPool = entities.ToArray();
        planet.factory.entityCursor = entities.Count;
    }

    private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

    private static Vector3 Point(string[] words, int first) =>
        new Vector3(Number(words[first]), Number(words[first + 1]), Number(words[first + 2]));
}
