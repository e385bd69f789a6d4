/*
 * Holds two independent checks. The first saves a game to disk through SaveGameManager and loads
 * it back with its step progress; the second checks that the framing distance from
 * InteractionCameraUtility keeps every corner of a box inside the camera's view. The first test
 * deletes its files in finally so that later runs start clean.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class RoomAndPlayTests
    {
        [Fact]
        public void SavedGameLoadsWithItsStepProgress()
        {
            // A random eight-character suffix keeps this save apart from earlier runs, and it lets
            // GetMostRecentGame be expected to return this very save.
            var id = "game-test-" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
            var game = new AIGameDefinition
            {
                GameId = id,
                Steps = new List<AIStep>
                {
                    new AIStep { Name = "Find the key", Open = true, Complete = true },
                    new AIStep { Name = "Open the door", Open = true, RequiresSteps = new List<string> { "Find the key" } },
                },
            };
            // SaveGame returns the path it wrote, and the finally block deletes that file along
            // with its sibling that has the .progress extension.
            var path = SaveGameManager.SaveGame(game);
            try
            {
                var loaded = SaveGameManager.LoadGame(id);
                Assert.Equal(id, loaded.GameId);
                Assert.True(loaded.Steps[0].Complete);
                Assert.True(loaded.Steps[1].Open);
                Assert.False(loaded.Steps[1].Complete);
                Assert.Equal(id, SaveGameManager.GetMostRecentGame().GameId);
                // An id with no save behind it must load as null rather than throw.
                Assert.Null(SaveGameManager.LoadGame(id + "-missing"));
            }
            finally { File.Delete(path); File.Delete(Path.ChangeExtension(path, ".progress")); }
        }

        [Fact]
        public void FramingDistanceKeepsTheWholeBoxInView()
        {
            // Bounds takes a centre and a full size, so this box spans x 1..3, y 0.5..1.5 and z
            // 2.75..3.25.
            var box = new Bounds(new Vector3(2, 1, 3), new Vector3(2f, 1f, 0.5f));
            var direction = new Vector3(0, 0.3f, -1f).normalized;
            float fov = 40f, aspect = 16f / 9f;
            float distance = InteractionCameraUtility.CalculateDistanceToFitBounds(box, direction, fov, aspect);

            // Puts the camera at the returned distance along the direction from the box centre and
            // turns it to look back at the centre.
            var camPos = box.center + direction * distance;
            var look = Quaternion.LookRotation(box.center - camPos);
            // Unity's field of view is vertical, so the horizontal half-angle tangent is the
            // vertical one times the aspect ratio. At 40° the vertical tangent is about 0.364 and
            // the horizontal about 0.647.
            float tanV = Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad), tanH = tanV * aspect;
            foreach (var corner in box.GetBoundsCorners())
            {
                // Rotates each corner into camera space. A positive z means the corner is in front
                // of the camera, and the x/z and y/z ratios must stay within the half-angle
                // tangents, with 1e-3 of slack for float rounding.
                var local = Quaternion.Inverse(look) * (corner - camPos);
                Assert.True(local.z > 0f);
                Assert.True(Mathf.Abs(local.x / local.z) <= tanH + 1e-3f);
                Assert.True(Mathf.Abs(local.y / local.z) <= tanV + 1e-3f);
            }
        }
    }
}
