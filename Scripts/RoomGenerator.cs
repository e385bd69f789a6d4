using System;
using System.Collections.Generic;
using System.Linq;
using AILib;
using LanriNia;
using LanriNia.Internal;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using LanriNia.Internal.RuleBased.TabletopPlacement;

public class RoomGenerator : Singleton<RoomGenerator>
{
    public UnityRoom RoomTemplate;
    public GameObject BaseObjectPrefab;

    /// <summary>
    /// Runs the generator and adds all of the objects to the room and arranges the room.
    /// </summary>
    /// <param name="game">Current AIGame.</param>
    /// <param name="objects">Game objects which carry a PelnoRoObj component.</param>
    /// <param name="onProgress">Optional progress callback (fraction, message).</param>
    public async UniTask<UnityRoom> GenerateRoom(AIGameDefinition game, List<GameObject> objects, Action<float, string> onProgress = null)
    {
        LanriNia.TimingHandle _timingRoom = LanriNia.GenerationTimingTracker.Track("Room Generation", "Room");
        try
        {
            // Only images that contain locations and have an image are passed to the sizer and
            // arranger.
            List<Texture2D> inspirationImages = game.Prompt.Inspiration.InspirationImages
                .Where(x => x.ContainsLocations && x.Image != null)
                .Select(x => x.Image.ToTexture2D())
                .ToList();

            // Instantiates the PelnoRo room mesh
            var room = Instantiate(RoomTemplate, new Vector3(0, 0, 0), Quaternion.identity);

            // Wall textures are started first so they generate while the objects are set up.
            onProgress?.Invoke(0.65f, "Generating wall textures...");
            // The task is awaited only after room.Setup, so texture generation overlaps with
            // object setup.
            var wallTextureTask = LanriNia.Internal.WallTextureBuilder.Generate(game);

            // Duplicates are appended before setup so every copy is set up, handed to the room,
            // sized and arranged like the originals.
            objects = objects.Concat(CreateDuplicates(objects)).ToList();

            foreach (var obj in objects)
            {
                var dreamObj = obj.GetComponentInParent<PelnoRoObj>();
                if (dreamObj != null)
                    dreamObj.Setup(game);
            }
            room.Setup(objects);

            // Apply wall texture results as soon as they're ready
            var wallTextureResult = await wallTextureTask.AsUniTask().Track("WallTextures");
            // Textures are applied only when at least one of the first three results is present;
            // the fourth is passed on but never checked.
            if (wallTextureResult.Item1 != null || wallTextureResult.Item2 != null || wallTextureResult.Item3 != null)
            {
                WallTextureApplier.ApplyWallTextures(room, wallTextureResult.Item1,
                    wallTextureResult.Item2, wallTextureResult.Item3, wallTextureResult.Item4);
            }

            onProgress?.Invoke(0.78f, "Calculating room dimensions...");
            await RoomSizer.CalculateAndApplyRoomDimensions(room, objects, inspirationImages, GameConfig.Obj.IsLoadingCachedGame, game).Track("RoomSizer");
            // The pending wall texture action runs only after sizing, then is cleared so it cannot
            // run twice.
            room.WallTexturePending?.Invoke();
            room.WallTexturePending = null;

            onProgress?.Invoke(0.9f, "Arranging room...");
            var arrangeResult = await RoomArranger.SetupRoom(room, room.Dimensions, inspirationImages, GameConfig.Obj.IsLoadingCachedGame, game).Track("RoomArranger");
            await ClueReconciler.Reconcile(game, arrangeResult);

            #region Save to hardisk

            // Counts are written back before placement is saved, so both describe the same final
            // room.
            SyncDuplicateCounts(room);
            SavePlacementData(room);

            #endregion

            onProgress?.Invoke(1f, "Ready!");

            var activeScene = SceneManager.GetActiveScene();
            var rootObjects = activeScene.GetRootGameObjects();
            foreach (var go in rootObjects)
            {
                if (go == room.gameObject) continue;
                // Only cloned roots with no PelnoRoObj anywhere beneath them and a GltfAsset or
                // GenerationInfo component are destroyed; the room and any object in use stay.
                if (go.name.Contains("(Clone)") &&
                    go.GetComponent<PelnoRoObj>() == null &&
                    go.GetComponentInChildren<PelnoRoObj>(true) == null)
                {
                    if (go.GetComponents<Component>().Any(c => 
                    {
                        string typeName = c.GetType().Name;
                        if (typeName == "GltfAsset" || typeName == "GenerationInfo")
                            return true; 

                        return false;
                    }))
                        Destroy(go);
                }
            }

            return room;
        }
        finally 
        {
            // The timing handle is disposed even when generation throws.
            _timingRoom.Dispose();
        }
    }

    /// <summary>
    /// Saves each object's resolved transform and placement state onto its visual.
    /// </summary>
    private static void SavePlacementData(UnityRoom room)
    {
        foreach (var obj in room.AllObjects)
        {
            if (obj == null || obj.AIVisual == null) continue;
            // The visual transform may be null when the object has no MeshRenderer.
            var vis = obj.GetComponentInChildren<MeshRenderer>();
            obj.AIVisual.SavePlacement(obj.Index, obj.transform, vis?.transform,
                obj.Placed, obj.PlacedOnWallIndex, obj.PlacedOnCeiling);
        }
    }

    /// <summary>
    /// Writes the number of instances in this room back onto each asset (AIVisualObject).
    /// </summary>
    private static void SyncDuplicateCounts(UnityRoom room)
    {
        // Counts are taken from what ended up in the room, so the stored CountInRoom can differ
        // from the value CreateDuplicates used.
        var aiObjs = room.AllObjects.Where(o => o.AIVisualObject != null);

        foreach (var group in aiObjs.GroupBy(o => o.AIVisualObject))
        {
            group.Key.CountInRoom = group.Count();
        }
    }

    /// <summary>
    /// Creates duplicate objects in the scene for every object whose count in the room is greater than one.
    /// </summary>
    private List<GameObject> CreateDuplicates(List<GameObject> dreamObjs)
    {
        var updatedList = new List<GameObject>();

        foreach (var dreamObj in dreamObjs.Where(x => x.GetComponent<PelnoRoObj>()?.AIVisualObject is { CountInRoom: > 1 }))
        {
            var original = dreamObj.GetComponent<PelnoRoObj>();

            // The loop runs CountInRoom - 1 times, so together with the original there are
            // CountInRoom instances; a count of 3 adds copies _1 and _2.
            for (int i = 1; i < original.AIVisualObject?.CountInRoom; i++)
            {
                var newObj = Instantiate(dreamObj, dreamObj.transform.parent);

                newObj.tag = original.gameObject.tag;
                newObj.layer = original.gameObject.layer;
                newObj.name = original.Name + $"_{i}";

                var newDreamObj = newObj.GetComponent<PelnoRoObj>();

                // A copy without a PelnoRoObj is left in the scene but kept out of the returned
                // list.
                if (newDreamObj == null) continue;

                newDreamObj.CopyFrom(original);
                // Copies are numbered from 1, so a copy's Index never matches that of its
                // original.
                newDreamObj.Index = i;
                // Placement is cleared so the arranger positions each copy itself rather than
                // stacking it on the original.
                newDreamObj.Placed = false;

                updatedList.Add(newObj);
            }
        }

        return updatedList;
    }
}
