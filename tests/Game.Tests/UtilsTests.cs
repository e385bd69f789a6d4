/*
 * Tests game utilities inside Unity: UI helpers, image cropping and scaling, mesh decimation,
 * progress estimation, preference caching, initializer callbacks, video setup, type sizes, polygon
 * geometry and sentence splitting. Tests needing frames run their async body through OnLoop, which
 * drives the player loop with a fixed step. ProgressWaiter.timingCache is static and shared, so
 * each progress test clears or seeds its own key before use.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.Harness;

namespace Game.Tests
{
    public class UtilsTests
    {
        /// <summary>
        /// Passes a fixed step of 1/30 s, so every test using this overload sees the same frame
        /// length and frame-counted timings stay repeatable.
        /// </summary>
        static T OnLoop<T>(Func<UniTask<T>> work, int seconds = 30) => Harness.OnLoop(work, seconds, 1f / 30f);

        /// <summary>
        /// Red is x*40 and green is y*40, so pixel (2,3) is (80,120,0,255); colours stay distinct
        /// up to 7 columns, which lets crop checks tell source positions apart.
        /// </summary>
        static Texture2D Gradient(int w, int h)
        {
            var t = new Texture2D(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    t.SetPixel(x, y, new Color32((byte)(x * 40), (byte)(y * 40), 0, 255));
            return t;
        }

        [Fact]
        public void TheStartsFaderTooltipFloatingTextAndScaleClampersRunInThePlayerLoopWithoutErrors()
        {
            // Errors and exceptions logged anywhere during the run are collected here and asserted
            // only after the finally block, so the handler is always detached even when an
            // assertion inside fails.
            var errors = new List<string>();
            Application.LogCallback onLog = (msg, trace, type) => { if (type == LogType.Error || type == LogType.Exception) errors.Add(msg); };
            Application.logMessageReceived += onLog;
            try
            {
                var (alpha, tip, shown, left, width, doc) = OnLoop(async () =>
                {
                    Time.timeScale = 1f;
                    // The order of roots matters: made[3] is read below as the UI document root.
                    var made = SceneLoader.CreateRoots(new[] { UtilsScene.TopCanvas(), UtilsScene.Fader(), UtilsScene.Manager(), UiScene.Document("ScaleProbe") });
                    // Waits one frame so the new roots run their first-frame setup before the
                    // fader and UI are used.
                    await UniTask.Yield();
                    await FullscreenFader.Obj.FadeToBlack();
                    // Snapshot of existing floating texts, so the lookup below finds only the one
                    // created next by its absence from this array.
                    var before = UIInterface.TopCanvas.GetComponentsInChildren<FloatingText>(true);
                    TooltipPopup.Open("Drag to rotate");
                    UIInterface.CreateFloatingText("\u2728 Saved", new Vector2(960, 540), 0f, true, 1f);
                    var text = UIInterface.TopCanvas.GetComponentsInChildren<FloatingText>(true).First(t => Array.IndexOf(before, t) < 0);
                    var shownTexts = string.Join("|", Array.ConvertAll(text.GetComponentsInChildren<TMPro.TextMeshProUGUI>(), t => t.text));
                    string tipText = TooltipPopup.CurrentTooltip.tooltipText.text;
                    TooltipPopup.Close();
                    // Waits up to 15 s of real time for the floating text to destroy itself;
                    // Unity's overloaded == makes a destroyed object compare equal to null, which
                    // ends the loop early.
                    for (var end = DateTime.UtcNow.AddSeconds(15); text != null && DateTime.UtcNow < end;)
                        await UniTask.Yield();
                    // Turns a destroyed Unity object into a real null reference, because
                    // Assert.Null checks the reference itself and would fail on the destroyed
                    // object.
                    return (FullscreenFader.Obj.Alpha, tipText, shownTexts, text == null ? null : text,
                        UIScaleClamper.ReferenceResolutionWidth, made[3].GetComponent<UnityEngine.UIElements.UIDocument>().rootVisualElement);
                });
                Assert.Equal(1f, alpha);
                Assert.Equal("Drag to rotate", tip);
                Assert.Equal("\u2728|Saved", shown);
                Assert.Null(left);
                // With a factor of 1.8 the expected width is 1080 * 1.8 = 1944, and the document's
                // scale is its inverse, about 0.556.
                Assert.Equal(1080f * 1.8f, width, 2);
                Assert.Equal(1f / 1.8f, doc.transform.scale.x, 3);
                Assert.Equal(180f, doc.style.width.value.value, 2);
            }
            finally { Application.logMessageReceived -= onLog; }
            Assert.True(errors.Count == 0, string.Join("\n", errors));
        }

        [Fact]
        public void CropReadsTheRegionFromTheBottomLeftAndScaleOnlyShrinks()
        {
            var src = Gradient(4, 4);
            // Crops a 2 x 2 region starting at x 1, y 2; Texture2D pixel coordinates start at the
            // bottom left, so crop (0,0) maps to source (1,2) and crop (1,1) to source (2,3).
            var crop = ImageProcessingUtils.CropToPixelRegion(src, 1, 2, 2, 2);
            Assert.Equal((2, 2), (crop.width, crop.height));
            Assert.Equal((Color32)src.GetPixel(1, 2), (Color32)crop.GetPixel(0, 0));
            Assert.Equal((Color32)src.GetPixel(2, 3), (Color32)crop.GetPixel(1, 1));

            // 8 x 4 with a maximum of 4 gives a factor of 0.5 and so 4 x 2, keeping the aspect
            // ratio.
            var wide = ImageProcessingUtils.ScaleToMaxDim(Gradient(8, 4), 4);
            Assert.Equal((4, 2), (wide.width, wide.height));
            var small = Gradient(3, 3);
            // A texture already within the bound comes back as the same instance, not a copy.
            Assert.Same(small, ImageProcessingUtils.ScaleToMaxDim(small, 10));
            Assert.Equal(3, small.width);
        }

        [Fact]
        public void DecimationBringsAMeshOverItsCapUnderIt()
        {
            // A 20 x 20 grid of quads: 800 triangles, the collider cap is 100.
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int z = 0; z <= 20; z++)
                for (int x = 0; x <= 20; x++)
                    vertices.Add(new Vector3(x * 0.1f, 0f, z * 0.1f));
            for (int z = 0; z < 20; z++)
                for (int x = 0; x < 20; x++)
                {
                    // Row-major index with 21 vertices per row; for z 1 and x 2, i is 23, and the
                    // quad uses vertices 23, 44, 24 and 45.
                    int i = z * 21 + x;
                    triangles.AddRange(new[] { i, i + 21, i + 1, i + 1, i + 21, i + 22 });
                }
            var grid = new Mesh { name = "grid", vertices = vertices.ToArray(), triangles = triangles.ToArray() };

            var decimated = OnLoop(async () => await AILib.Utils.MeshDecimationUtils.DecimateToCap(grid, 100, preserveSurface: false));

            // The source mesh still counts 800, so decimation leaves its input untouched and
            // returns a separate mesh.
            Assert.Equal(800, AILib.Utils.MeshDecimationUtils.TriangleCount(grid));
            Assert.InRange(AILib.Utils.MeshDecimationUtils.TriangleCount(decimated), 1, 100);
        }

        [Fact]
        public void ProgressEstimateFillsHalfLinearlyThenStoresElapsedPlusFifteenPercent()
        {
            // Removes any stored timing, so Begin falls back to the 1 s estimate passed to it.
            ProgressWaiter.timingCache.Remove("utils-test");
            var (half, stored) = OnLoop(async () =>
            {
                var go = new GameObject("Progress", typeof(Slider), typeof(ProgressEstimateUpdater));
                var updater = go.GetComponent<ProgressEstimateUpdater>();
                updater.Begin("utils-test", 1f);
                // 15 steps of 1/30 s advance 0.5 s, half the estimate, so the slider should read
                // about 0.5.
                PlayerLoopRunner.Step(15, 1f / 30f);
                float value = go.GetComponent<Slider>().value;
                updater.Complete();
                await UniTask.Yield();
                return (value, ProgressWaiter.timingCache["utils-test"]);
            });
            Assert.InRange(half, 0.45f, 0.55f);
            // Stored timings are in milliseconds: 500 ms elapsed times 1.15 is 575, accepted
            // within 10 percent, from 517.5 to 632.5.
            Assert.InRange(stored, 0.5f * 1000f * 1.15f * 0.9f, 0.5f * 1000f * 1.15f * 1.1f);
        }

        [Fact]
        public void WaitWithProgressEstimateUsesTheStoredDurationAndNeverReportsFullBeforeTheEnd()
        {
            // Seeds 200 ms while the work takes about 600 ms, so the estimate runs out early;
            // reports must then pass 0.9 yet stay below 1 until the task ends.
            ProgressWaiter.timingCache["utils-wait"] = 200f;
            var reports = new List<float>();
            var work = System.Threading.Tasks.Task.Delay(600).ContinueWith(_ => 7);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // The callback may fire off the test thread, so the list is locked on each add.
            Assert.Equal(7, work.WaitWithProgressEstimate(p => { lock (reports) reports.Add(p); }, "utils-wait").GetAwaiter().GetResult());
            float elapsedMs = (float)clock.Elapsed.TotalMilliseconds;
            Assert.Equal((0f, 1f), (reports[0], reports[^1]));
            var during = reports.GetRange(1, reports.Count - 2);
            Assert.Contains(during, p => p > 0.9f);
            Assert.All(during, p => Assert.True(p > 0f && p < 1f));
            // Afterwards the stored value is replaced by measured elapsed time times 1.15; the
            // extra 1 ms absorbs timing and rounding slack.
            Assert.InRange(ProgressWaiter.timingCache["utils-wait"], elapsedMs * 1.15f * 0.9f, elapsedMs * 1.15f + 1f);
        }

        [Fact]
        public void PrefsCacheWritesItsDefaultOnlyWhenNothingIsStored()
        {
            // A fresh key guarantees nothing is stored yet from earlier runs.
            var key = "utils-test-" + Guid.NewGuid().ToString("N");
            var first = new PrefsCache<List<int>>(key, new List<int> { 1 });
            Assert.Equal(new List<int> { 1 }, first.Get());
            // A second cache with a different default still reads 1, so the default is only
            // written when the key is absent.
            var second = new PrefsCache<List<int>>(key, new List<int> { 2 });
            Assert.Equal(new List<int> { 1 }, second.Get());
            second.Clear();
            Assert.Null(second.Get());
            Assert.False(PlayerPrefs.HasKey(key));
        }

        [Fact]
        public void InitializerRunsWaitersOnceAndLateCallersAtOnce()
        {
            var a = new Initializer();
            var b = new Initializer();
            int single = 0, all = 0;
            a.RunIfOrWhenInitialized(null, () => single++);
            Initializer.WhenAll(null, new[] { a, b }, () => all++);
            // Initializing a fires its single waiter, while WhenAll still waits for b.
            a.Initialize();
            Assert.Equal((1, 0), (single, all));
            b.Initialize();
            Assert.Equal(1, all);
            int late = 0;
            // Registered after b is initialized, so the action runs immediately.
            b.RunOnceWhenInitializedThenRemove(() => late++);
            Assert.Equal(1, late);
            a.Reset();
            // After Reset, a second Initialize runs the first waiter again, so
            // RunIfOrWhenInitialized keeps its action registered after it fires.
            a.Initialize();
            Assert.Equal(2, single);
        }

        /// <summary>
        /// Minimal subscriber that only carries the list of unsubscribe actions the initializer can
        /// add to.
        /// </summary>
        sealed class Watcher : ISubscriber { public List<Action> UnsubscribeActions { get; set; } }

        [Fact]
        public void OneSubscriberWaitingTwiceOnAnInitializerRunsBothActionsAndWhenAll()
        {
            var room = new Initializer();
            var other = new Initializer();
            var watcher = new Watcher();
            int highlighted = 0, all = 0;
            room.RunIfOrWhenInitialized(watcher, () => highlighted++);
            // The same subscriber registers twice; the expected 11 (1 + 10) proves the second
            // action does not replace the first.
            room.RunIfOrWhenInitialized(watcher, () => highlighted += 10);
            Initializer.WhenAll(watcher, new[] { room, other }, () => all++);
            other.Initialize();
            room.Initialize();
            Assert.Equal((11, 1), (highlighted, all));
        }

        [Fact]
        public void VideoSetupPausesOnTheFirstFrameWithoutWaitingOutTheTimeout()
        {
            string file = System.IO.Path.Combine(TempDir(), "cover.mp4");
            System.IO.File.WriteAllBytes(file, new byte[16]);
            var (prepared, waited) = OnLoop(async () =>
            {
                var video = new GameObject("cover").AddComponent<UnityEngine.Video.VideoPlayer>();
                float start = Time.time;
                bool ok = await Utils.VideoPlayerExtensions.SetupAndPrepareAsync(video, file, loop: true);
                float took = Time.time - start;
                UnityEngine.Object.Destroy(video.gameObject);
                return (ok, took);
            });
            Assert.True(prepared);
            // Measured in game time, so a setup that waits out a long timeout fails this bound.
            Assert.True(waited < 1f, $"setup took {waited} s");
        }

        [Fact]
        public void TypographySnapsToTheNearestTokenAndUnsetToBody()
        {
            // An unset size of 0 maps to Body, and other sizes snap to the nearest token.
            Assert.Equal(Typography.Body, Typography.Normalize(0f));
            Assert.Equal(Typography.Small, Typography.Normalize(15f));
            Assert.Equal(Typography.Body, Typography.Normalize(20f));
            Assert.Equal(Typography.Hero, Typography.Normalize(90f));
        }

        [Fact]
        public void RoomOutlineScaledToAreaKeepsItsCentreAndSplitsIntoConvexPieces()
        {
            // L shape: a 4 x 4 square minus a 2 x 2 corner, area 16 - 4 = 12; scaling to 24
            // multiplies lengths by about 1.414.
            var l = new[] { new Vector2(0, 0), new Vector2(4, 0), new Vector2(4, 2), new Vector2(2, 2), new Vector2(2, 4), new Vector2(0, 4) };
            var scaled = GeometryUtils.ScalePolygonToArea(l, 24f);
            Assert.Equal(24f, GeometryUtils.Area(scaled), 3);
            Assert.True(GeometryUtils.PointInPolygon(new Vector2(1, 1), scaled));
            // This point lies in the notch of the L and must stay outside after scaling.
            Assert.False(GeometryUtils.PointInPolygon(new Vector2(3.8f, 3.8f), scaled));

            float total = 0f;
            foreach (var piece in GeometryUtils.ConvexDecomposition(l))
            {
                total += GeometryUtils.Area(piece);
                foreach (var plane in GeometryUtils.ConvexHalfPlanes(piece))
                    foreach (var v in piece)
                        Assert.True(plane.x * v.x + plane.y * v.y <= plane.z + 1e-4f);
            }
            // The pieces' areas must add up to the original 12.
            Assert.Equal(12f, total, 3);
        }

        [Fact]
        public void SpokenTextSplitsIntoBubblesAtSentenceEndsNotInsideDottedAbbreviations()
        {
            // The dots in "p.m." and "e.g." must not end a bubble; only a full stop followed by a
            // new sentence does, and each bubble keeps its final period.
            var bubbles = SentenceSplitter.SplitIntoSentencesCombined("The ferry leaves at 9 p.m. from the old pier. Bring a lantern, e.g. the brass one from the shed.");
            Assert.Equal(new[] { "The ferry leaves at 9 p.m. from the old pier.", "Bring a lantern, e.g. the brass one from the shed." }, bubbles);
        }
    }
}
