using UnityEngine;
using System;
using System.IO;
using LanriNia.Internal;

namespace LanriNia.Internal
{
    public static class CompositeRenders
    {
        private class DirectionalSnapshot
        {
            public Vector3 Direction { get; set; }
            public string DirectionName { get; set; }
            public Texture2D Texture { get; set; }
        }

        // Direction markers: vivid distinct colors per cardinal direction, placed beyond the mesh bounds
        private static readonly Color[] DirectionMarkerColors = new Color[]
        {
            new Color(1.0f, 0.15f, 0.15f), // Red
            new Color(0.2f, 0.5f, 1.0f),   // Blue
            new Color(0.1f, 0.85f, 0.2f),  // Green
            new Color(1.0f, 0.9f, 0.1f),   // Yellow
        };

        private static readonly Vector3[] CardinalDirections = new Vector3[]
        {
            Vector3.back,
            Vector3.left,
            Vector3.forward,
            Vector3.right,
        };

        /// <summary>5x7 bitmap patterns for the digits 1 to 4, one byte per row.</summary>
        private static readonly byte[][] DigitPatterns = new byte[][]
        {
            new byte[] { 4, 6, 4, 4, 4, 4, 14 },  // 1
            new byte[] { 14, 17, 16, 8, 4, 2, 31 }, // 2
            new byte[] { 14, 17, 16, 12, 16, 17, 14 }, // 3
            new byte[] { 8, 12, 10, 9, 31, 8, 8 },  // 4
        };

        /// <summary>
        /// The preview camera culls everything except this layer and the UI layer (5), so other
        /// scene geometry does not show up in snapshots.
        /// </summary>
        private const int PREVIEW_LAYER = 31;

        /// <summary>Renders the asset from an isometric (top-down angled) view with colored, numbered axis bars around the base.</summary>
        public static Texture2D GetIsometricWithDirectionalMarkers(GameObject gameObject, float elevationAngle = 45f, float horizontalAngle = 45f)
        {
            var previewObject = UnityEngine.Object.Instantiate(gameObject);
            previewObject.SetActive(true);
            previewObject.SetLayerRecursively(PREVIEW_LAYER);
            var originalPosition = previewObject.transform.position;
            // This moves the copy away from the scene origin; GetIsometricRender and
            // GenerateSnapshots use 10000 instead of 500.
            previewObject.transform.position = new Vector3(500f, 500f, 500f);

            // Bounds are taken after the move, so all bar positions and camera positions are in
            // the new world position.
            var bounds = BoundsUtils.Bounds(previewObject);
            var tempLight = CreateTempDirectionalLight(bounds);

            var snapshotCamera = CreateSnapshotCamera(usePerspective: true);
            snapshotCamera.fieldOfView = 35f;

            // --- Create axis bars around the base ---
            float meshRadius = bounds.extents.magnitude;
            float barLength = meshRadius * 1f;
            float barThickness = meshRadius * 0.06f;
            float barHeight = meshRadius * 0.02f;
            float platformBase = bounds.min.y;

            var directionArrowPositions = new Vector3[4];
            var directionMarkers = new GameObject[4];
            var directionMaterials = new Material[4];

            // The index i pairs CardinalDirections[i], DirectionMarkerColors[i] and the digit i +
            // 1, so all three arrays must keep the same order and length 4.
            for (int i = 0; i < 4; i++)
            {
                directionMarkers[i] = GameObject.CreatePrimitive(PrimitiveType.Cube);
                directionMarkers[i].name = $"AxisBar_{i + 1}";
                directionMarkers[i].layer = PREVIEW_LAYER;

                Vector3 dir = CardinalDirections[i];
                // Bars along X are stretched in X and bars along Z are stretched in Z, so every
                // bar points away from the mesh.
                bool horizontalAxis = Mathf.Abs(dir.x) > 0.5f;
                directionMarkers[i].transform.localScale = horizontalAxis
                    ? new Vector3(barLength, barHeight, barThickness)
                    : new Vector3(barThickness, barHeight, barLength);

                // The bar center sits half a mesh radius plus half a bar length out, so the inner
                // end starts at meshRadius * 0.5 from the center and the outer end at meshRadius *
                // 1.5.
                float barOffset = meshRadius * 0.5f + barLength * 0.5f;
                var markerPos = new Vector3(bounds.center.x + dir.x * barOffset, platformBase + barHeight * 0.5f, bounds.center.z + dir.z * barOffset);
                directionMarkers[i].transform.position = markerPos;

                // This point is the outer tip of the bar along its direction, and the numbered
                // label is drawn there.
                directionArrowPositions[i] = markerPos + dir * (barLength * 0.5f);

                var renderer = directionMarkers[i].GetComponent<MeshRenderer>();
                // Unlit keeps the marker colors exact, whatever the preview lights do.
                var material = new Material(Shader.Find("Unlit/Color")) { color = DirectionMarkerColors[i] };
                renderer.sharedMaterial = material;
                directionMaterials[i] = material;

                var collider = directionMarkers[i].GetComponent<Collider>();
                // The collider is removed at once so the temporary bar does not take part in
                // physics for the rest of the frame.
                if (collider != null) UnityEngine.Object.DestroyImmediate(collider);
            }

            // --- Expand bounds to encompass the bars ---
            var effectiveBounds = bounds;
            // The bars reach past the mesh by up to meshRadius * 1.5 from the center, so framing
            // must use the enlarged bounds or the bar ends fall outside the image.
            foreach (var marker in directionMarkers)
                effectiveBounds.Encapsulate(marker.GetComponent<MeshRenderer>().bounds);

            // --- Position camera above and in front of the mesh ---
            float effectiveRadius = effectiveBounds.extents.magnitude;
            // Dividing the bounding-sphere radius by sin(half FOV) gives the distance at which the
            // sphere just touches the frustum; with FOV 35 and a radius of 2 this is about 6.65,
            // and the 1.3 factor moves the camera to about 8.6.
            float distance = (effectiveRadius / Mathf.Sin(snapshotCamera.fieldOfView * 0.5f * Mathf.Deg2Rad)) * 1.3f;

            float horizontalRad = horizontalAngle * Mathf.Deg2Rad;
            float elevationRad = elevationAngle * Mathf.Deg2Rad;

            var cameraDir = new Vector3(
                Mathf.Cos(elevationRad) * Mathf.Sin(horizontalRad),
                Mathf.Sin(elevationRad),
                Mathf.Cos(elevationRad) * Mathf.Cos(horizontalRad)
            );

            var cameraPosition = effectiveBounds.center + cameraDir * distance;
            PositionCameraLookingAtBounds(snapshotCamera, cameraPosition, effectiveBounds);

            // --- Render ---
            var rt = RenderTexture.GetTemporary(RENDER_RESOLUTION, RENDER_RESOLUTION, 24, RenderTextureFormat.ARGB32);
            snapshotCamera.targetTexture = rt;
            snapshotCamera.Render();

            var texture = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
            var previousActive = RenderTexture.active;
            RenderTexture.active = rt;
            texture.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            RenderTexture.active = previousActive;

            // --- Draw pixel number labels at each bar tip in viewport space ---
            for (int i = 0; i < 4; i++)
            {
                var sp = snapshotCamera.WorldToViewportPoint(directionArrowPositions[i]);
                // A negative z means the bar tip lies behind the camera, and its projected x/y
                // would land mirrored on the image, so no label is drawn for it.
                if (sp.z < 0f) continue;
                // WorldToViewportPoint gives 0..1 with the origin bottom-left, which matches the
                // Texture2D pixel origin, so no Y flip is needed; at 512 px, a viewport point of
                // 0.5 maps to pixel 256 (0.5 * 511 rounded).
                int centerX = Mathf.RoundToInt(sp.x * (RENDER_RESOLUTION - 1));
                int centerY = Mathf.RoundToInt(sp.y * (RENDER_RESOLUTION - 1));
                DrawDirectionLabel(texture, centerX, centerY, i + 1, DirectionMarkerColors[i]);
            }

            // Apply runs only after the labels are drawn, so one upload covers both the ReadPixels
            // result and every SetPixel call.
            texture.Apply();

            // --- Cleanup ---
            foreach (var marker in directionMarkers)
                UnityEngine.Object.DestroyImmediate(marker);
            foreach (var mat in directionMaterials)
                if (mat != null) UnityEngine.Object.DestroyImmediate(mat);

            // The target texture is cleared before the temporary render texture goes back to the
            // pool, so the camera never points at a released texture.
            snapshotCamera.targetTexture = null;
            RenderTexture.ReleaseTemporary(rt);
            UnityUtils.SmartDestroy(snapshotCamera.gameObject);
            UnityUtils.SmartDestroy(tempLight.gameObject);
            // The position is restored before destruction, which matters only if the object is
            // still reachable when SmartDestroy defers removal.
            previewObject.transform.position = originalPosition;
            UnityUtils.SmartDestroy(previewObject);

            return texture;
        }

        /// <summary>Draws a filled circle with the direction digit in it at the given texture position.</summary>
        private static void DrawDirectionLabel(Texture2D texture, int cx, int cy, int number, Color color)
        {
            int circleRadius = 28;
            int borderThickness = 3;

            // Draw filled background circle with white border around it
            for (int dy = -circleRadius - borderThickness; dy <= circleRadius + borderThickness; dy++)
            {
                for (int dx = -circleRadius - borderThickness; dx <= circleRadius + borderThickness; dx++)
                {
                    int px = cx + dx;
                    int py = cy + dy;
                    // Pixels outside the texture are skipped, so labels near an edge are clipped
                    // instead of throwing.
                    if (px < 0 || px >= texture.width || py < 0 || py >= texture.height) continue;

                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // The disc uses the marker color within radius 28 and a white ring up to 31,
                    // giving a label about 63 px wide.
                    if (dist <= circleRadius)
                        texture.SetPixel(px, py, color);
                    else if (dist <= circleRadius + borderThickness)
                        texture.SetPixel(px, py, Color.white);
                }
            }

            // Draw the digit centered inside
            DrawDigit(texture, cx, cy, number, Color.white);
        }

        /// <summary>Draws a 5x7 pixel-art digit centered at (cx, cy) in the given color.</summary>
        private static void DrawDigit(Texture2D texture, int cx, int cy, int digit, Color color)
        {
            // DigitPatterns holds only the digits 1 to 4, so any other number draws nothing
            // instead of indexing out of range.
            if (digit < 1 || digit > 4) return;

            var pattern = DigitPatterns[digit - 1];
            int pixelSize = 3; // each bitmap pixel = 3x3 real pixels

            for (int row = 0; row < 7; row++)
            {
                for (int col = 0; col < 5; col++)
                {
                    // Bit 0 of each row byte is the leftmost column, so the pattern is read
                    // least-significant bit first, left to right.
                    if ((pattern[row] & (1 << col)) != 0)
                    {
                        for (int py = 0; py < pixelSize; py++)
                        {
                            for (int px = 0; px < pixelSize; px++)
                            {
                                // col - 2 centers the 5 columns on cx; at 3 px per cell the glyph
                                // spans cx - 6 to cx + 8.
                                int x = cx + (col - 2) * pixelSize + px;
                                // Row 0 is the top of the bitmap but texture Y grows upward, so 3
                                // - row puts row 0 at cy + 9 and row 6 at cy - 9.
                                int y = cy + (3 - row) * pixelSize + py; // flip Y (bitmap is top-down)
                                if (x >= 0 && x < texture.width && y >= 0 && y < texture.height)
                                    texture.SetPixel(x, y, color);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Renders the asset orthographically from the four cardinal directions,
        /// composited into a grid and saved next to the specifier.
        /// </summary>
        public static Texture2D GetCompositeRenders(string specifier, GameObject gameObject, int verticalRotationDegrees = 0)
        {
            var texture = GetDirectionalComposite(gameObject, verticalRotationDegrees);
            SaveCachedComposite(texture, specifier);
            return texture;
        }

        /// <summary>
        /// Renders the asset with perspective from 4 horizontal angles, once from the side and once elevated,
        /// composited into a 4x2 grid with labeled rows.
        /// </summary>
        public static Texture2D GetPerspectiveCompositeRenders(string specifier, GameObject gameObject, float elevationAngle = 45f)
        {
            // The suffix is inserted before the extension, so "x.fbx" becomes
            // "x_perspective.fbx" and then "x_perspective_composite.jpg".
            string extension = Path.GetExtension(specifier);
            string perspectiveSpecifier = specifier.Substring(0, specifier.Length - extension.Length) + "_perspective" + extension;
            var texture = GetPerspectiveComposite(gameObject, elevationAngle);
            SaveCachedComposite(texture, perspectiveSpecifier);
            return texture;
        }

        /// <summary>
        /// Renders the asset from an isometric (top-down angled) view with an orthographic camera.
        /// </summary>
        public static Texture2D GetIsometricRender(GameObject gameObject, float elevationAngle = 45f, float horizontalAngle = 45f, int resolution = 512)
        {
            var previewObject = UnityEngine.Object.Instantiate(gameObject);
            previewObject.SetActive(true);
            previewObject.SetLayerRecursively(PREVIEW_LAYER);
            var originalPosition = previewObject.transform.position;
            // Move far away to avoid interfering with existing scene lighting/geometry
            previewObject.transform.position = new Vector3(10000f, 10000f, 10000f);

            var bounds = BoundsUtils.Bounds(previewObject);
            var tempLight = CreateTempDirectionalLight(bounds);

            var snapshotCamera = CreateSnapshotCamera(usePerspective: false);

            float horizontalRad = horizontalAngle * Mathf.Deg2Rad;
            float elevationRad = elevationAngle * Mathf.Deg2Rad;

            // Direction from asset center to camera position, at the specified elevation and horizontal angle
            var direction = new Vector3(
                Mathf.Cos(elevationRad) * Mathf.Sin(horizontalRad),
                Mathf.Sin(elevationRad),
                Mathf.Cos(elevationRad) * Mathf.Cos(horizontalRad)
            );

            // Position camera well outside the bounds
            float distance = bounds.extents.magnitude * 3f;
            PositionCameraLookingAtBounds(snapshotCamera, bounds.center + direction * distance, bounds);
            ComputeOrthographicSize(snapshotCamera, bounds);

            var texture = RenderSnapshot(snapshotCamera, -1, null, resolution);

            snapshotCamera.targetTexture = null;
            UnityUtils.SmartDestroy(snapshotCamera.gameObject);
            UnityUtils.SmartDestroy(tempLight.gameObject);
            previewObject.transform.position = originalPosition;
            UnityUtils.SmartDestroy(previewObject);

            return texture;
        }

        /// <summary>
        /// Creates a side-by-side comparison image with the original concept image on the left
        /// and the generated model render on the right, with a small separator column between them.
        /// Both images are scaled to the same height.
        /// </summary>
        public static Texture2D CreateSideBySideComparison(Texture2D originalConceptImage, Texture2D renderedImage)
        {
            if (originalConceptImage == null || renderedImage == null)
                return null;

            // Determine the target height (use the maximum of both, capped at reasonable resolution)
            int targetHeight = Mathf.Max(originalConceptImage.height, renderedImage.height);
            // The height is capped at 512; a 1024 px concept image is scaled down to 512 high,
            // keeping its aspect ratio.
            targetHeight = Mathf.Min(targetHeight, RENDER_RESOLUTION); // Cap at same resolution as composite renders

            // Calculate scaled widths maintaining aspect ratios
            float originalAspect = (float)originalConceptImage.width / originalConceptImage.height;
            float renderedAspect = (float)renderedImage.width / renderedImage.height;

            int scaledOriginalWidth = Mathf.RoundToInt(targetHeight * originalAspect);
            int scaledRenderedWidth = Mathf.RoundToInt(targetHeight * renderedAspect);

            // Total width = left image + separator (4px) + right image
            int totalWidth = scaledOriginalWidth + scaledRenderedWidth + 4;
            int totalHeight = targetHeight;

            var result = new Texture2D(totalWidth, totalHeight, TextureFormat.RGBA32, false);

            // Fill with a subtle background
            var bgColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            var bgPixels = new Color[totalWidth * totalHeight];
            for (int i = 0; i < bgPixels.Length; i++)
                bgPixels[i] = bgColor;
            result.SetPixels(bgPixels);

            // Scale and place original concept image
            var scaledOriginal = ScaleTexture(originalConceptImage, scaledOriginalWidth, targetHeight);
            // ScaleTexture returns exactly scaledOriginalWidth x targetHeight pixels, which is the
            // count SetPixels needs here.
            result.SetPixels(0, 0, scaledOriginalWidth, targetHeight, scaledOriginal.GetPixels());
            UnityUtils.SmartDestroy(scaledOriginal);

            // Draw white separator columns
            for (int y = 0; y < targetHeight; y++)
            {
                result.SetPixel(scaledOriginalWidth, y, Color.white);
                result.SetPixel(scaledOriginalWidth + 1, y, Color.white);
                result.SetPixel(scaledOriginalWidth + 2, y, Color.white);
                result.SetPixel(scaledOriginalWidth + 3, y, Color.white);
            }

            // Scale and place rendered image
            var scaledRendered = ScaleTexture(renderedImage, scaledRenderedWidth, targetHeight);
            result.SetPixels(scaledOriginalWidth + 4, 0, scaledRenderedWidth, targetHeight, scaledRendered.GetPixels());
            UnityUtils.SmartDestroy(scaledRendered);

            result.Apply();
            return result;
        }

        /// <summary>
        /// Scales a texture to the specified dimensions using bilinear filtering.
        /// </summary>
        private static Texture2D ScaleTexture(Texture2D source, int targetWidth, int targetHeight)
        {
            var rt = RenderTexture.GetTemporary(targetWidth, targetHeight, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            rt.filterMode = FilterMode.Bilinear;

            var previousActive = RenderTexture.active;
            RenderTexture.active = rt;

            // Blit sets the active render texture itself, and it stays active for the ReadPixels
            // call that follows.
            Graphics.Blit(source, rt);

            var result = new Texture2D(targetWidth, targetHeight, TextureFormat.RGBA32, false);
            result.ReadPixels(new Rect(0, 0, targetWidth, targetHeight), 0, 0);
            result.Apply();

            RenderTexture.active = previousActive;
            RenderTexture.ReleaseTemporary(rt);

            return result;
        }

        /// <summary>
        /// Generates directional composite snapshots of an asset, using an orthographic camera.
        /// </summary>
        public static Texture2D GetDirectionalComposite(GameObject assetObject, int verticalRotationDegrees = 45)
        {
            var snapshots = GenerateDirectionalSnapshots(assetObject, verticalRotationDegrees);
            return CreateCompositeFromSnapshots(snapshots);
        }

        /// <summary>
        /// Generates perspective composite snapshots of an asset: a row of side views above a row of elevated views.
        /// </summary>
        public static Texture2D GetPerspectiveComposite(GameObject assetObject, float elevationAngle = 45f)
        {
            var snapshots = GeneratePerspectiveSnapshots(assetObject, elevationAngle);
            return CreateCompositeFromSnapshots(snapshots);
        }

        public static Texture2D[] GetIndividualSideViews(GameObject gameObject, float elevationAngle = 15f)
        {
            // These are the same four angles as the perspective grid columns, so Side1 to Side4
            // line up with grid columns 1 to 4.
            float[] angles = new float[] { 180f, 270f, 0f, 90f };
            var snapshots = GenerateSnapshots(gameObject, usePerspective: true, 4, (previewObj, camera, bounds, i) =>
                CreatePerspectiveSnapshotFromAngle(previewObj, camera, bounds, angles[i], $"Side{i+1}", -1, elevationAngle));
            Texture2D[] result = new Texture2D[4];
            for (int i = 0; i < 4; i++) result[i] = snapshots[i].Texture;
            return result;
        }

        // --- Private helpers ---

        /// <summary>
        /// Creates a composite texture from snapshots by arranging them in a grid.
        /// </summary>
        private static Texture2D CreateCompositeFromSnapshots(DirectionalSnapshot[] snapshots)
        {
            if (snapshots == null || snapshots.Length == 0)
                return null;

            int numColumns = snapshots.Length;
            // This value is the column count of the grid, capped at 4: with 4 snapshots the grid
            // is 4x1, and with 8 snapshots it is 4x2.
            int numRows = numColumns > 4 ? 4 : numColumns;
            // This is a ceiling division; 8 tiles in 4 columns give 2 rows, and 5 tiles would give
            // 2 rows with the last row part-empty.
            int numGridRows = (numColumns + numRows - 1) / numRows;

            // All tiles are assumed to share the first tile's size, because SetPixels needs the
            // pixel count to match tileWidth * tileHeight.
            int tileWidth = snapshots[0].Texture.width;
            int tileHeight = snapshots[0].Texture.height;
            int gridWidth = tileWidth * numRows;
            int gridHeight = tileHeight * numGridRows;

            var composite = new Texture2D(gridWidth, gridHeight, TextureFormat.RGBA32, false);

            for (int i = 0; i < numColumns; i++)
            {
                int col = i % numRows;
                int row = i / numRows;
                // Texture rows start at the bottom, so snapshot index 0 is placed in the top row
                // of the image.
                int destY = (numGridRows - 1 - row) * tileHeight;
                var pixels = snapshots[i].Texture.GetPixels();
                composite.SetPixels(col * tileWidth, destY, tileWidth, tileHeight, pixels);
            }

            // Draw visible white grid lines between cells so the cell boundaries are distinguishable
            var gridColor = new Color(1f, 1f, 1f, 0.6f);
            for (int col = 1; col < numRows; col++)
            {
                // The grid line overwrites the first pixel column of each tile after the first,
                // instead of adding width.
                int x = col * tileWidth;
                for (int y = 0; y < gridHeight; y++)
                    composite.SetPixel(x, y, gridColor);
            }
            for (int row = 1; row < numGridRows; row++)
            {
                int y = row * tileHeight;
                for (int x = 0; x < gridWidth; x++)
                    composite.SetPixel(x, y, gridColor);
            }

            composite.Apply();

            // Cleanup snapshots
            for (int i = 0; i < numColumns; i++)
                UnityUtils.SmartDestroy(snapshots[i].Texture);

            return composite;
        }

        /// <summary>
        /// Generates directional snapshots from various angles around an asset.
        /// </summary>
        private static DirectionalSnapshot[] GenerateDirectionalSnapshots(GameObject assetObject, int verticalRotationDegrees = 0)
        {
            Vector3[] directions = new Vector3[]
            {
                Vector3.forward,   // Front
                Vector3.right,     // Right
                Vector3.back,      // Back
                Vector3.left,      // Left
            };
            string[] directionNames = new string[]
            {
                "Front", "Right", "Back", "Left",
            };

            return GenerateSnapshots(assetObject, usePerspective: false, directionNames.Length, (previewObj, camera, bounds, i) =>
                CreateSnapshotFromDirection(previewObj, camera, bounds, -directions[i], directionNames[i], verticalRotationDegrees, frameNumber: i + 1));
        }

        /// <summary>
        /// Generates perspective snapshots: 2 rows x 4 cols of the asset.
        /// The first row holds side views, the second row elevated views, both at the same four horizontal angles.
        /// Only the elevated views are numbered.
        /// </summary>
        private static DirectionalSnapshot[] GeneratePerspectiveSnapshots(GameObject assetObject, float elevationAngle = 45f)
        {
            float[] angles = new float[] { 180f, 270f, 0f, 90f };
            string[] rowLabels = new string[] { "Side", "Isometric" };
            float[] rowElevations = new float[] { 0f, elevationAngle };

            return GenerateSnapshots(assetObject, usePerspective: true, 8, (previewObj, camera, bounds, i) =>
            {
                int col = i % 4;
                int row = i / 4; // 0 = side, 1 = iso
                float elevation = rowElevations[row];
                // Only the elevated row gets frame numbers 1 to 4, and -1 suppresses the number
                // for side views.
                int frame = row == 1 ? col + 1 : -1;
                // The row label is only set for column 0, so each row shows its text once, in its
                // left tile.
                string rowLabel = col == 0 ? rowLabels[row] : null; // Only label the first column in each row
                return CreatePerspectiveSnapshotFromAngle(previewObj, camera, bounds, angles[col], $"View{i + 1}", frame, elevation, rowLabel);
            });
        }

        /// <summary>
        /// Common logic for generating snapshots from a GameObject.
        /// </summary>
        private static DirectionalSnapshot[] GenerateSnapshots(GameObject assetObject, bool usePerspective, int count, Func<GameObject, Camera, Bounds, int, DirectionalSnapshot> snapshotGenerator)
        {
            var snapshots = new DirectionalSnapshot[count];

            var previewObject = UnityEngine.Object.Instantiate(assetObject);
            previewObject.SetActive(true);
            previewObject.SetLayerRecursively(PREVIEW_LAYER);
            var originalPosition = previewObject.transform.position;
            // Move preview far away from the scene
            previewObject.transform.position = new Vector3(10000f, 10000f, 10000f);
            // The -5 degree yaw is applied before the bounds are measured, so every view is
            // slightly off-axis and the cached bounds already include the turn.
            previewObject.transform.Rotate(0f, -5f, 0f);

            var bounds = BoundsUtils.Bounds(previewObject);
            var tempLight = CreateTempDirectionalLight(bounds);
            var snapshotCamera = CreateSnapshotCamera(usePerspective);

            for (int i = 0; i < count; i++)
            {
                // All generators share one camera and one bounds value; each call sets its own
                // camera position and size before rendering.
                snapshots[i] = snapshotGenerator(previewObject, snapshotCamera, bounds, i);
            }

            snapshotCamera.targetTexture = null;
            UnityUtils.SmartDestroy(snapshotCamera.gameObject);
            UnityUtils.SmartDestroy(tempLight.gameObject);
            previewObject.transform.position = originalPosition;
            UnityUtils.SmartDestroy(previewObject);

            return snapshots;
        }

        /// <summary>
        /// Creates a camera for taking snapshots with appropriate settings.
        /// </summary>
        private static Camera CreateSnapshotCamera(bool usePerspective)
        {
            var cameraObject = new GameObject(usePerspective ? "PerspectiveSnapshotCamera" : "SnapshotCamera");
            var camera = cameraObject.AddComponent<Camera>();
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.gray;
            camera.nearClipPlane = 0.1f;
            // Objects beyond 100 units from the camera are clipped; the fit distances grow with
            // the bounds radius (up to about 3x in GetIsometricRender), so very large assets can
            // lose geometry here.
            camera.farClipPlane = 100f;
            // Layer 5 is included so the label Canvas from CreateLabelUI is drawn into the
            // snapshot.
            camera.cullingMask = (1 << PREVIEW_LAYER) | (1 << 5);

            if (usePerspective)
            {
                camera.orthographic = false;
                camera.fieldOfView = 40f;
            }
            else
            {
                camera.orthographic = true;
                camera.orthographicSize = 2f;
            }

            return camera;
        }

        /// <summary>
        /// Creates a snapshot of the asset from a given direction (orthographic).
        /// </summary>
        private static DirectionalSnapshot CreateSnapshotFromDirection(GameObject target, Camera camera, Bounds bounds, Vector3 direction, string directionName, int verticalRotationDegrees = 0, int frameNumber = -1)
        {
            // In an orthographic view the distance does not change the framing; it only has to
            // keep the whole bounds in front of the near plane.
            float bestDistance = bounds.extents.magnitude * 1.5f;
            var cameraPosition = bounds.center + direction * bestDistance;

            // Apply vertical rotation around the horizontal axis perpendicular to the direction
            if (verticalRotationDegrees != 0)
            {
                var directionToCamera = cameraPosition - bounds.center;
                // At a 90 degree vertical rotation the camera looks straight down, and LookAt's
                // default up vector makes the view direction degenerate.
                var horizontalAxis = Vector3.Cross(direction, Vector3.up).normalized;
                var verticalRotation = Quaternion.AngleAxis(verticalRotationDegrees, horizontalAxis);
                var rotatedDirection = verticalRotation * directionToCamera;
                cameraPosition = bounds.center + rotatedDirection;
            }

            PositionCameraLookingAtBounds(camera, cameraPosition, bounds);
            ComputeOrthographicSize(camera, bounds);

            var texture = RenderSnapshot(camera, frameNumber);

            return new DirectionalSnapshot
            {
                Direction = direction,
                DirectionName = directionName,
                Texture = texture
            };
        }

        /// <summary>
        /// Creates a perspective snapshot of the asset from a given horizontal angle.
        /// </summary>
        private static DirectionalSnapshot CreatePerspectiveSnapshotFromAngle(GameObject target, Camera camera, Bounds bounds, float horizontalAngle, string directionName, int frameNumber, float elevationAngle = 45f, string rowLabel = null)
        {
            // Compute distance to fit bounds in perspective
            float boundsRadius = bounds.extents.magnitude;
            float fov = camera.fieldOfView;
            // Add margin (15%) so the mesh does not touch the image edges, matching the orthographic isometric render
            float distance = (boundsRadius / Mathf.Sin(fov * 0.5f * Mathf.Deg2Rad)) * 1.15f;

            float rad = horizontalAngle * Mathf.Deg2Rad;
            float elevationRad = elevationAngle * Mathf.Deg2Rad;
            var direction = new Vector3(
                Mathf.Cos(elevationRad) * Mathf.Sin(rad),
                Mathf.Sin(elevationRad),
                Mathf.Cos(elevationRad) * Mathf.Cos(rad)
            );

            var cameraPosition = bounds.center + direction * distance;
            PositionCameraLookingAtBounds(camera, cameraPosition, bounds);

            var texture = RenderSnapshot(camera, frameNumber, rowLabel);

            return new DirectionalSnapshot
            {
                Direction = direction.normalized,
                DirectionName = directionName,
                Texture = texture
            };
        }

        /// <summary>
        /// Positions the camera to look at the center of the given bounds.
        /// </summary>
        private static void PositionCameraLookingAtBounds(Camera camera, Vector3 cameraPosition, Bounds bounds)
        {
            camera.transform.position = cameraPosition;
            camera.transform.LookAt(bounds.center);
        }

        /// <summary>
        /// Computes the orthographic size to fit the given bounds using camera-local extents.
        /// Accounts for the bounds' orientation relative to the camera.
        /// </summary>
        private static void ComputeOrthographicSize(Camera camera, Bounds bounds)
        {
            Vector3[] corners = bounds.GetBoundsCorners();
            float maxHalfWidth = 0f;
            float maxHalfHeight = 0f;
            Matrix4x4 worldToCamera = camera.worldToCameraMatrix;

            for (int i = 0; i < corners.Length; i++)
            {
                // Corners are taken into camera space, so the fit follows the current view
                // orientation rather than the axis-aligned extents; this must run after the camera
                // is placed.
                Vector3 localPos = worldToCamera.MultiplyPoint3x4(corners[i]);
                float halfWidth = Mathf.Abs(localPos.x);
                float halfHeight = Mathf.Abs(localPos.y);
                if (halfWidth > maxHalfWidth) maxHalfWidth = halfWidth;
                if (halfHeight > maxHalfHeight) maxHalfHeight = halfHeight;
            }

            float aspect = 1f; // Always square render texture
            float sizeMargin = 0.15f;
            // With a square target the half-width and half-height are compared directly; a 1.0 x
            // 0.6 projected half-extent gives a size of 1.0, which becomes 1.15 with the margin.
            float baseSize = Mathf.Max(maxHalfHeight, maxHalfWidth / Mathf.Max(aspect, 0.0001f));
            camera.orthographicSize = baseSize * (1f + sizeMargin);
        }

        /// <summary>
        /// Renders a snapshot from the camera.
        /// </summary>
        private static Texture2D RenderSnapshot(Camera camera, int frameNumber, string rowLabel = null, int resolution = RENDER_RESOLUTION)
        {
            // A Canvas is only built when there is something to draw, and it must exist before
            // Render so it is captured in this frame.
            GameObject labelCanvas = (frameNumber > 0 || rowLabel != null) ? CreateLabelUI(camera, frameNumber, rowLabel) : null;

            var renderTexture = RenderTexture.GetTemporary(resolution, resolution, 24, RenderTextureFormat.ARGB32);
            camera.targetTexture = renderTexture;
            camera.Render();

            var texture = new Texture2D(renderTexture.width, renderTexture.height, TextureFormat.RGBA32, false);
            var previousActive = RenderTexture.active;
            RenderTexture.active = renderTexture;
            texture.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);
            texture.Apply();
            RenderTexture.active = previousActive;

            // Cleanup
            camera.targetTexture = null;
            RenderTexture.ReleaseTemporary(renderTexture);
            // The (object) cast skips Unity's overloaded null check, so the destroy call depends
            // only on whether a canvas was ever created.
            if ((object)labelCanvas != null) UnityUtils.SmartDestroy(labelCanvas);

            return texture;
        }

        /// <summary>
        /// Creates a screen-space (camera) Canvas UI label for the snapshot using the Unity UI component chain.
        /// </summary>
        private static GameObject CreateLabelUI(Camera camera, int number, string rowLabel)
        {
            var canvasObj = new GameObject("LabelCanvas");
            canvasObj.layer = 5; // UI layer
            var canvas = canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = camera;
            // The plane sits 0.3 units from the camera, just past the 0.1 near plane, so the
            // labels sit in front of the mesh.
            canvas.planeDistance = 0.3f; // Close to camera so label renders on top of mesh
            canvas.sortingOrder = 1000;

            // Canvas Scaler: constant pixel size (scaleFactor=1), canvas is 1:1 with render texture
            var scaler = canvasObj.AddComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ConstantPixelSize;
            scaler.scaleFactor = 1f;
            var raycaster = canvasObj.AddComponent<UnityEngine.UI.GraphicRaycaster>();

            var canvasRect = canvasObj.GetComponent<RectTransform>();
            // The canvas size is fixed at RENDER_RESOLUTION, so label layout assumes 512 px
            // snapshots even when RenderSnapshot gets another resolution.
            canvasRect.sizeDelta = new Vector2(RENDER_RESOLUTION, RENDER_RESOLUTION);

            if (number > 0)
            {
                var numText = new GameObject("NumberText");
                numText.layer = 5;
                numText.transform.SetParent(canvasObj.transform, false);
                var text = numText.AddComponent<UnityEngine.UI.Text>();
                text.text = number.ToString();
                text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                text.fontSize = 32;
                text.color = Color.white;
                text.alignment = TextAnchor.MiddleCenter;
                text.fontStyle = FontStyle.Bold;
                // Black outline (effect distance 2,2)
                var outline = numText.AddComponent<UnityEngine.UI.Outline>();
                outline.effectColor = Color.black;
                outline.effectDistance = new Vector2(2, 2);

                var rt = numText.GetComponent<RectTransform>();
                rt.anchorMin = new Vector2(0.5f, 0f);
                rt.anchorMax = new Vector2(0.5f, 0f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = new Vector2(0f, 30f);
                rt.sizeDelta = new Vector2(60f, 40f);
            }

            if (rowLabel != null)
            {
                var labelText = new GameObject("RowLabel");
                labelText.layer = 5;
                labelText.transform.SetParent(canvasObj.transform, false);
                var lt = labelText.AddComponent<UnityEngine.UI.Text>();
                lt.text = rowLabel;
                lt.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                lt.fontSize = 24;
                lt.color = Color.white;
                lt.alignment = TextAnchor.MiddleLeft;
                lt.fontStyle = FontStyle.Bold;
                // Black outline
                var outline = labelText.AddComponent<UnityEngine.UI.Outline>();
                outline.effectColor = Color.black;
                outline.effectDistance = new Vector2(2, 2);

                var rt = labelText.GetComponent<RectTransform>();
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(10f, -10f);
                rt.sizeDelta = new Vector2(120f, 30f);
            }

            return canvasObj;
        }

        /// <summary>
        /// Creates a temporary directional light for rendering.
        /// </summary>
        private static Light CreateTempDirectionalLight(Bounds bounds)
        {
            var lightObject = new GameObject("PreviewDirectionalLight");
            var light = lightObject.AddComponent<Light>();
            light.type = LightType.Directional;
            light.color = new Color(1f, 1f, 1f);
            light.intensity = 1.8f;
            // int.MinValue has only bit 31 set, so both lights affect only PREVIEW_LAYER objects
            // and the normal scene lighting stays separate.
            light.cullingMask = int.MinValue;

            // Primary light
            var lightDir = new Vector3(1.2f, 2f, -1f).normalized;
            // A directional light only uses its rotation, so the position only sets where LookAt
            // aims from; the effective light direction is -lightDir.
            lightObject.transform.position = bounds.center - lightDir * (bounds.extents.magnitude + 5f);
            lightObject.transform.LookAt(bounds.center);

            // Second, weaker fill light, parented to the first so it is destroyed with it
            var topLightObject = new GameObject("PreviewTopLight");
            // The fill light is parented to the primary light, so destroying the returned light's
            // GameObject also removes the fill light.
            topLightObject.transform.SetParent(lightObject.transform);
            var topLight = topLightObject.AddComponent<Light>();
            topLight.type = LightType.Directional;
            topLight.color = new Color(1f, 1f, 0.95f);
            topLight.intensity = 1f;
            topLight.cullingMask = int.MinValue;

            var topLightDir = new Vector3(0.1f, 1f, 0.1f).normalized;
            topLightObject.transform.position = bounds.center - topLightDir * (bounds.extents.magnitude + 5f);
            topLightObject.transform.LookAt(bounds.center);

            return light;
        }

        /// <summary>
        /// Saves a cached composite texture with "_composite" suffix.
        /// </summary>
        private static void SaveCachedComposite(Texture2D texture, string specifier)
        {
            string directory = System.IO.Path.GetDirectoryName(specifier);
            string filename = System.IO.Path.GetFileNameWithoutExtension(specifier);
            // The output is named from the specifier's file name without its extension, plus
            // "_composite.jpg", in the same directory; for a.fbx it becomes a_composite.jpg.
            var cachedSpecifier = System.IO.Path.Combine(directory, $"{filename}_composite.jpg");
            ImageProcessingUtils.SaveToFile(texture, cachedSpecifier, 95);
        }

        private const int RENDER_RESOLUTION = 512;
    }
}
