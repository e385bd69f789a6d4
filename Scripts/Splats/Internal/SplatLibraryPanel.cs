/*
 * Shows the shared splat library as a scrollable, wrapping grid of thumbnail cells with a refresh
 * button and a status line. Build must run before SetBackendReady, because SetBackendReady writes
 * to the status label that Build creates. Logging in enables the button and triggers one automatic
 * load. Each refresh frees the old thumbnails, clears the grid, posts one asset search and adds
 * one cell per result. Each cell then downloads its own thumbnail in the background. The loading
 * and loadedOnce flags keep refreshes from overlapping and stop repeat automatic loads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UIElements;
using Utils;

namespace Splats.Internal
{
    // The asset library: every splat that has been published to the shared
    // asset library (via SplatLibraryUploader), shown with its source image
    // and name. Loading/refreshing lives here; clicking a thumbnail opens the
    // full-image overlay (SplatStyles.ShowFullImage).
    internal class SplatLibraryPanel
    {
        /// <summary>
        /// Checked only after the search response arrives, so a cancelled token throws away a
        /// finished result instead of aborting the request.
        /// </summary>
        private CancellationToken token;
        private VisualElement grid;
        private Button refreshButton;
        private Label statusLabel;
        private bool backendReady;
        private bool loading;
        /// <summary>
        /// Set only after a search returns without error or cancellation, so a failed first load is
        /// retried automatically on the next login.
        /// </summary>
        private bool loadedOnce;

        public void Configure(CancellationToken ct) => token = ct;

        public void SetBackendReady(bool ready)
        {
            backendReady = ready;
            UpdateInteractable();
            if (!ready)
            {
                statusLabel.text = "Log in to browse the splat library.";
                return;
            }
            // Only the login prompt is replaced, so an earlier count or error message stays
            // visible after logging back in.
            if (statusLabel.text.StartsWith("Log in")) statusLabel.text = "Ready.";
            if (!loadedOnce) Refresh(); // auto-load once when the user logs in
        }

        public void Build(VisualElement parent)
        {
            parent.Add(SplatStyles.SectionHeader("Splat asset library"));
            parent.Add(SplatStyles.Label(
                    "Every splat published to the shared library by the Batch tab, " +
                    "shown with its source image. Click a thumbnail to view it full-screen.",
                    11, fontStyle: FontStyle.Normal, color: SplatStyles.Muted)
                .Wrap());

            refreshButton = SplatStyles.Button("Refresh", () => Refresh(), SplatStyles.Accent,
                Color.white, 26f);
            refreshButton.style.marginTop = 6f;
            parent.Add(refreshButton);

            statusLabel = SplatStyles.Label("Ready.", 11, fontStyle: FontStyle.Italic,
                color: SplatStyles.Muted);
            statusLabel.style.marginTop = 6f;
            statusLabel.style.whiteSpace = WhiteSpace.Normal;
            parent.Add(statusLabel);

            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.style.flexGrow = 1f;
            scroll.style.marginTop = 6f;
            parent.Add(scroll);

            grid = new VisualElement();
            grid.style.flexDirection = FlexDirection.Row;
            grid.style.flexWrap = Wrap.Wrap;
            scroll.Add(grid);

            UpdateInteractable();
        }

        private void UpdateInteractable()
        {
            // The button is null until Build runs, and Build calls this again at its end so the
            // button picks up any earlier ready state.
            refreshButton?.SetEnabled(backendReady && !loading);
        }

        private void Refresh()
        {
            // Clicks or automatic loads that arrive while a load is running, or while logged out,
            // are dropped rather than queued.
            if (loading || !backendReady) return;
            loading = true;
            UpdateInteractable();
            // Runs without being awaited; the finally block in RefreshAsync clears loading and
            // re-enables the button.
            RefreshAsync().Forget();
        }

        // Fetch the library's splats via the backend's asset search, newest
        // first, then rebuild the grid from the result.
        private async UniTaskVoid RefreshAsync()
        {
            try
            {
                statusLabel.text = "Loading library…";
                // Clearing the grid does not free the textures that LoadThumbnail assigned, so
                // they are destroyed first; DestroyImmediate is used outside play mode, where
                // Destroy is not allowed.
                grid.Query<Image>().ForEach(img =>
                {
                    if (img.image == null) return;
                    if (Application.isPlaying) UnityEngine.Object.Destroy(img.image);
                    else UnityEngine.Object.DestroyImmediate(img.image);
                    img.image = null;
                });
                grid.Clear();

                // At most 200 splats are asked for, sorted by createdAt descending, so the newest
                // appear first.
                var search = new AssetLibrarySearch
                              {
                                  mediaCategory = "Splats",
                                  take = 200,
                                  sortBy = "createdAt",
                                  sortAsc = false
                              };
                var page = await BackendUtils.PostAsync<AssetLibraryPage>("assets/search", search);
                token.ThrowIfCancellationRequested();

                // A null page or a null asset list counts as an empty library.
                var items = page?.assets ?? new System.Collections.Generic.List<AssetLibraryItem>();
                loadedOnce = true;

                if (items.Count == 0)
                {
                    statusLabel.text = "No splats in the library yet — generate some on the Batch tab.";
                    return;
                }

                foreach (var item in items)
                    grid.Add(BuildCell(item));

                // For example, three results show "3 splat(s) in the library."
                statusLabel.text = $"{items.Count} splat(s) in the library.";
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                statusLabel.text = "Failed to load library: " + ex.Message;
                Debug.LogError($"[SplatLibrary] {ex}");
            }
            finally
            {
                loading = false;
                UpdateInteractable();
            }
        }

        private VisualElement BuildCell(AssetLibraryItem item)
        {
            var cell = SplatStyles.Cell(width: 220f);

            var image = new Image { scaleMode = ScaleMode.ScaleToFit };
            image.style.height = 110f;
            cell.Add(image);
            // Each cell appears straight away with an empty image, and its thumbnail fills in
            // later, independently of the other cells.
            LoadThumbnail(image, item.imageUrl).Forget();

            var caption = SplatStyles.Label(
                string.IsNullOrEmpty(item.assetName) ? "(unnamed)" : item.assetName,
                11, fontStyle: FontStyle.Bold, color: SplatStyles.Text).Wrap();
            caption.style.marginTop = 4f;
            cell.Add(caption);

            return cell;
        }

        // Downloads the thumbnail and, if the cell is still on screen, shows
        // it and makes it open the full-image overlay on click.
        private async UniTaskVoid LoadThumbnail(Image preview, string imageUrl)
        {
            if (string.IsNullOrEmpty(imageUrl)) return;
            var texture = await MemoryEfficientTextureLoader.LoadFromUrl(new Uri(imageUrl).AbsoluteUri, nonReadable: true);
            // A null panel means the image left the UI during the download, for example because
            // the grid was cleared by a later refresh, so the texture is not shown and no click
            // handler is added.
            if (texture == null || preview.panel == null) return;
            preview.image = texture;
            preview.RegisterCallback<ClickEvent>(_ => SplatStyles.ShowFullImage(preview, texture));
        }
    }

    /// <summary>
    /// The search body that PostAsync sends to the assets search endpoint.
    /// </summary>
    internal class AssetLibrarySearch
    {
        public string mediaCategory { get; set; }
        public string sortBy { get; set; }
        public bool sortAsc { get; set; }
        public int take { get; set; }
    }

    /// <summary>
    /// The search response; assets may be null, which RefreshAsync treats as empty.
    /// </summary>
    internal class AssetLibraryPage
    {
        public List<AssetLibraryItem> assets { get; set; }
    }

    /// <summary>
    /// The panel reads only assetName, which falls back to "(unnamed)", and imageUrl, which is
    /// skipped when empty.
    /// </summary>
    internal class AssetLibraryItem
    {
        public string id { get; set; }
        public string gameId { get; set; }
        public string assetName { get; set; }
        public string assetPath { get; set; }
        public string imageUrl { get; set; }
    }
}
