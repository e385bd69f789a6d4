/*
 * Build creates a UI Toolkit window and keeps references to its fields. Button presses are raised
 * as events for the controller, and public setters let the controller push status, progress,
 * cached entries and world data back. The controller reads form input through BuildRequest,
 * ResumeOperationId and SelectedCachedPath. Build must run before any setter, since the setters
 * use elements it creates. Batch jobs are the one flow handled here directly: the Batch tab starts
 * them on SplatBatchJobRunner with the token from ConfigureBackend and lists their progress.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using AILib.Splats;
using UnityEngine;
using UnityEngine.UIElements;

namespace Splats.Internal
{
    /// <summary>
    /// The splat tool's window: the prompt form, operation controls, cache and sync on the left;
    /// the world output, batch jobs, library and prompt research as tabs on the right; a toolbar
    /// while placing the person marker in fly mode; and a confirm dialog.
    /// The controller reacts to the events; this class only shows what it is told.
    /// </summary>
    internal class SplatTestView
    {
        /// <summary>
        /// Raised by the matching buttons; each is null-checked, so a button without a subscriber
        /// does nothing.
        /// </summary>
        public event Action OnGenerate;
        public event Action OnResume;
        public event Action OnLoadCached;
        /// <summary>
        /// Carries the trimmed SPZ path from the file field, which may be empty or null.
        /// </summary>
        public event Action<string> OnBrowseLoad;
        /// <summary>
        /// Forwarded from the output panel's variant selection, with its key.
        /// </summary>
        public event Action<string> OnLoadVariant;
        public event Action OnRefreshCache;
        public event Action OnSyncAccount;
        public event Action OnCancel;
        public event Action OnCalibrate;
        public event Action OnBuildMissing;
        /// <summary>
        /// Raised from SetGizmoMode after the fly bar buttons are highlighted.
        /// </summary>
        public event Action<SplatMarkerGizmo.Mode> OnGizmoMode;
        public event Action OnCalibrateNext;
        public event Action OnCalibrateDelete;
        public event Action OnCalibrateDone;

        readonly SplatOutputPanel outputPanel = new SplatOutputPanel();
        readonly SplatLibraryPanel libraryPanel = new SplatLibraryPanel();
        readonly SplatResearchPanel researchPanel = new SplatResearchPanel();
        readonly SplatBatchJobRunner batchRunner = new SplatBatchJobRunner();
        /// <summary>
        /// Tab buttons and bodies in the order AddTab was called; the list index is the number
        /// SelectTab takes.
        /// </summary>
        readonly List<(Button tab, VisualElement body)> tabs = new List<(Button, VisualElement)>();
        /// <summary>
        /// Elements turned off by SetInteractable(false); only those registered as lockable are
        /// added here.
        /// </summary>
        readonly List<VisualElement> lockWhileBusy = new List<VisualElement>();
        readonly Dictionary<SplatMarkerGizmo.Mode, Button> gizmoButtons = new Dictionary<SplatMarkerGizmo.Mode, Button>();
        /// <summary>
        /// Name and path pairs behind the Cached dropdown, matching its choices index for index.
        /// </summary>
        List<(string Name, string Path)> cached = new List<(string, string)>();

        VisualElement root, flyBar, confirmOverlay, batchList;
        TextField modelField, promptField, sourceField, maskField, displayNameField, tagsField, seedField;
        TextField operationField, browseField, batchPromptField, batchImageField, batchKeywordsField;
        Toggle panoToggle, publicToggle, recaptionToggle;
        DropdownField kindField, cachedField;
        Button syncButton, cancelButton, batchRunButton;
        Label statusLabel, progressLabel, backendLabel, calibrateProgressLabel, confirmLabel;
        ProgressBar progressBar;
        Button confirmYes;
        Action confirmAction;
        /// <summary>
        /// Token passed in by ConfigureBackend and given to every batch job started here.
        /// </summary>
        CancellationToken backendToken;
        bool backendReady;

        /// <summary>
        /// Trimmed text of the operation field; null only before Build has created the field.
        /// </summary>
        public string ResumeOperationId => operationField?.value?.Trim();

        public string SelectedCachedPath
        {
            get
            {
                // Returns null when nothing is selected (index -1) or when the index falls outside
                // the current list.
                int i = cachedField?.index ?? -1;
                return i >= 0 && i < cached.Count ? cached[i].Path : null;
            }
        }

        public void Build(VisualElement parent)
        {
            root = new VisualElement { name = "splat-tool" };
            root.style.flexGrow = 1;
            root.style.flexDirection = FlexDirection.Row;
            root.style.backgroundColor = SplatStyles.WindowBg;
            SplatStyles.SetPadding(root, 8);
            parent.Add(root);

            var left = new ScrollView(ScrollViewMode.Vertical) { name = "splat-left" };
            left.style.width = 380;
            left.style.marginRight = 8;
            root.Add(left);
            BuildPromptForm(left);
            BuildOperation(left);
            BuildCache(left);

            var right = new VisualElement { name = "splat-right" };
            right.style.flexGrow = 1;
            root.Add(right);
            var tabsRow = SplatStyles.Row(4);
            right.Add(tabsRow);
            var tabBodies = new VisualElement();
            tabBodies.style.flexGrow = 1;
            right.Add(tabBodies);
            // Each AddTab builds its body at once, so the Batch tab's controls exist after these
            // lines. World is index 0, Batch 1, Library 2 and Research 3.
            AddTab(tabsRow, tabBodies, "World", outputPanel.Build);
            AddTab(tabsRow, tabBodies, "Batch", BuildBatch);
            AddTab(tabsRow, tabBodies, "Library", libraryPanel.Build);
            AddTab(tabsRow, tabBodies, "Research", researchPanel.Build);
            SelectTab(0);
            outputPanel.OnLoadVariant += key => OnLoadVariant?.Invoke(key);

            // The fly bar and confirm dialog are added to parent, not root, and are absolutely
            // positioned, so they float over the two columns.
            BuildFlyBar(parent);
            BuildConfirm(parent);
            // Runs last because it uses the backend label and the batch button, both created
            // above.
            SetBackendReady(false);
        }

        void BuildPromptForm(VisualElement parent)
        {
            parent.Add(SplatStyles.SectionHeader("Generate a world"));
            // Prefilled with the model that a fresh request uses by default.
            modelField = Field(parent, "model", "Model", new SplatGenerationRequest().Model);
            // Choices are the enum names in declaration order, with the first one selected;
            // BuildRequest parses the chosen name back.
            kindField = new DropdownField("Prompt kind", Enum.GetNames(typeof(SplatPromptKind)).ToList(), 0) { name = "kind" };
            parent.Add(SplatStyles.StyleField(kindField, 110));
            promptField = Field(parent, "prompt", "Text prompt", "", multiline: true);
            sourceField = Field(parent, "source", "Image/video/pano", "");
            parent.Add(SplatStyles.Label("File path or URL; for multi-image one per line, optionally \"@azimuth\" after it.", 10, FontStyle.Italic, SplatStyles.Muted).Wrap());
            maskField = Field(parent, "mask", "Pano mask", "");
            displayNameField = Field(parent, "display-name", "Display name", "");
            tagsField = Field(parent, "tags", "Tags", "");
            seedField = Field(parent, "seed", "Seed", "");
            panoToggle = AddToggle(parent, "is-pano", "Image is a panorama");
            recaptionToggle = AddToggle(parent, "disable-recaption", "Disable recaption");
            publicToggle = AddToggle(parent, "public", "Public world");

            var generate = SplatStyles.Button("Generate", () => OnGenerate?.Invoke(), SplatStyles.Accent, Color.white, 28);
            generate.name = "generate";
            generate.style.marginTop = 6;
            parent.Add(generate);
            // Generate is disabled while busy, as are Resume and the lockable cache buttons.
            lockWhileBusy.Add(generate);
        }

        void BuildOperation(VisualElement parent)
        {
            parent.Add(SplatStyles.SectionHeader("Operation"));
            operationField = Field(parent, "operation-id", "Operation id", "");
            var row = SplatStyles.Row(4);
            var resume = SplatStyles.Button("Resume", () => OnResume?.Invoke(), SplatStyles.Neutral, SplatStyles.Text);
            resume.name = "resume";
            resume.style.flexGrow = 1;
            row.Add(resume);
            lockWhileBusy.Add(resume);
            cancelButton = SplatStyles.Button("Cancel", () => OnCancel?.Invoke(), SplatStyles.Danger, Color.white);
            cancelButton.name = "cancel";
            cancelButton.style.flexGrow = 1;
            // Starts disabled and is turned on only by SetBusy(true).
            cancelButton.SetEnabled(false);
            row.Add(cancelButton);
            parent.Add(row);

            progressBar = new ProgressBar { name = "progress", lowValue = 0, highValue = 1 };
            parent.Add(progressBar);
            progressLabel = SplatStyles.Label("", 11, color: SplatStyles.Muted).Wrap();
            progressLabel.name = "progress-text";
            parent.Add(progressLabel);
            statusLabel = SplatStyles.Label("", 12).Wrap();
            statusLabel.name = "status";
            parent.Add(statusLabel);
            backendLabel = SplatStyles.Label("", 10, FontStyle.Italic, SplatStyles.Muted);
            backendLabel.name = "backend";
            parent.Add(backendLabel);
        }

        void BuildCache(VisualElement parent)
        {
            parent.Add(SplatStyles.SectionHeader("Splat cache"));
            // Starts with no choices and no selection; SetCachedSplats fills it.
            cachedField = new DropdownField("Cached", new List<string>(), -1) { name = "cached" };
            parent.Add(SplatStyles.StyleField(cachedField, 110));
            var row = SplatStyles.Row(4);
            AddButton(row, "load-cached", "Load cached", () => OnLoadCached?.Invoke(), true);
            // Refresh is not lockable, so the cache list can be reloaded while an operation runs.
            AddButton(row, "refresh-cache", "Refresh", () => OnRefreshCache?.Invoke(), false);
            parent.Add(row);

            browseField = Field(parent, "spz-path", "SPZ file", "");
            var fileRow = SplatStyles.Row(4);
            // Reads the field when clicked, not when built.
            AddButton(fileRow, "load-file", "Load file", () => OnBrowseLoad?.Invoke(browseField.value?.Trim()), true);
            parent.Add(fileRow);

            var account = SplatStyles.Row(4);
            syncButton = AddButton(account, "sync-account", "Sync account", () => OnSyncAccount?.Invoke(), true);
            AddButton(account, "calibrate", "Calibrate", () => OnCalibrate?.Invoke(), true);
            AddButton(account, "build-missing", "Place missing", () => OnBuildMissing?.Invoke(), true);
            parent.Add(account);
        }

        void BuildBatch(VisualElement parent)
        {
            parent.Add(SplatStyles.SectionHeader("Batch: generate and publish to the library"));
            batchPromptField = Field(parent, "batch-prompt", "Prompt", "", multiline: true);
            batchImageField = Field(parent, "batch-image", "Reference image", "");
            batchKeywordsField = Field(parent, "batch-keywords", "Keywords", "");
            batchRunButton = SplatStyles.Button("Run batch job", StartBatchJob, SplatStyles.Accent, Color.white, 26);
            batchRunButton.name = "batch-run";
            batchRunButton.style.marginTop = 6;
            parent.Add(batchRunButton);
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.style.flexGrow = 1;
            scroll.style.marginTop = 6;
            parent.Add(scroll);
            batchList = new VisualElement { name = "batch-jobs" };
            scroll.Add(batchList);
        }

        void StartBatchJob()
        {
            // A click before sign-in or with a blank prompt is ignored.
            if (!backendReady || string.IsNullOrWhiteSpace(batchPromptField.value))
                return;
            // A blank image field becomes null, so the runner sends a text-only request. The model
            // comes untrimmed from the left form's Model field, and the runner ignores it when it
            // is blank.
            var job = new SplatBatchJob
            {
                Prompt = batchPromptField.value.Trim(),
                ImagePath = string.IsNullOrWhiteSpace(batchImageField.value) ? null : batchImageField.value.Trim(),
                Keywords = SplitList(batchKeywordsField.value),
                Model = modelField.value,
            };
            // The runner returns the same job it was given, already running.
            AddBatchRow(batchRunner.StartJob(job, backendToken));
        }

        /// <summary>
        /// Shows jobs the controller resumed from the pending store in the same list.
        /// </summary>
        public void AddResumedBatchJob(SplatBatchJob job) => AddBatchRow(job);

        void AddBatchRow(SplatBatchJob job)
        {
            var row = new VisualElement();
            row.style.backgroundColor = SplatStyles.PaneBg;
            SplatStyles.SetPadding(row, 6);
            SplatStyles.SetRadius(row, 4);
            row.style.marginBottom = 4;
            var title = SplatStyles.Label(job.Label, 11, FontStyle.Bold).Wrap();
            var detail = SplatStyles.Label("", 11, color: SplatStyles.Muted).Wrap();
            row.Add(title);
            row.Add(detail);
            // Subscribed to the job's Changed event so the row follows status updates, and called
            // once right away to fill the row.
            void Refresh()
            {
                title.text = job.Label;
                detail.text = $"{job.Status}: {job.Detail}";
            }
            job.Changed += Refresh;
            Refresh();
            // Inserted at index 0 so the newest job appears on top.
            batchList.Insert(0, row);
        }

        void BuildFlyBar(VisualElement parent)
        {
            flyBar = new VisualElement { name = "fly-bar" };
            flyBar.style.position = Position.Absolute;
            flyBar.style.left = 8;
            flyBar.style.top = 8;
            flyBar.style.flexDirection = FlexDirection.Row;
            flyBar.style.backgroundColor = SplatStyles.PaneBg;
            SplatStyles.SetPadding(flyBar, 6);
            SplatStyles.SetRadius(flyBar, 6);
            // One button per gizmo mode, named gizmo- plus the lowercased mode name; each button
            // selects its own mode.
            foreach (SplatMarkerGizmo.Mode mode in Enum.GetValues(typeof(SplatMarkerGizmo.Mode)))
            {
                var m = mode;
                var b = SplatStyles.Button(mode.ToString(), () => SetGizmoMode(m), SplatStyles.Neutral, SplatStyles.Text);
                b.name = "gizmo-" + mode.ToString().ToLowerInvariant();
                b.style.marginRight = 4;
                flyBar.Add(b);
                gizmoButtons[mode] = b;
            }
            calibrateProgressLabel = SplatStyles.Label("", 12, FontStyle.Bold);
            calibrateProgressLabel.name = "calibrate-progress";
            calibrateProgressLabel.style.marginLeft = 8;
            calibrateProgressLabel.style.marginRight = 8;
            flyBar.Add(calibrateProgressLabel);
            var next = SplatStyles.Button("Next", () => OnCalibrateNext?.Invoke(), SplatStyles.Accent, Color.white);
            next.name = "calibrate-next";
            // SetCalibrateProgress finds this button again by the name calibrate-next.
            flyBar.Add(next);
            var delete = SplatStyles.Button("Delete", () => OnCalibrateDelete?.Invoke(), SplatStyles.Danger, Color.white);
            delete.name = "calibrate-delete";
            flyBar.Add(delete);
            var done = SplatStyles.Button("Done", () => OnCalibrateDone?.Invoke(), SplatStyles.Neutral, SplatStyles.Text);
            done.name = "calibrate-done";
            flyBar.Add(done);
            // Hidden until SetFlyMode(true).
            flyBar.style.display = DisplayStyle.None;
            parent.Add(flyBar);
        }

        void BuildConfirm(VisualElement parent)
        {
            confirmOverlay = new VisualElement { name = "confirm" };
            confirmOverlay.style.position = Position.Absolute;
            confirmOverlay.style.left = 0;
            confirmOverlay.style.top = 0;
            confirmOverlay.style.right = 0;
            confirmOverlay.style.bottom = 0;
            confirmOverlay.style.backgroundColor = new Color(0, 0, 0, 0.6f);
            confirmOverlay.style.justifyContent = Justify.Center;
            confirmOverlay.style.alignItems = Align.Center;
            var box = new VisualElement();
            box.style.backgroundColor = SplatStyles.PaneBg;
            box.style.width = 360;
            SplatStyles.SetPadding(box, 12);
            SplatStyles.SetRadius(box, 6);
            confirmLabel = SplatStyles.Label("", 12).Wrap();
            confirmLabel.name = "confirm-message";
            box.Add(confirmLabel);
            var row = SplatStyles.Row(8);
            confirmYes = SplatStyles.Button("Yes", () => CloseConfirm(true), SplatStyles.Danger, Color.white);
            confirmYes.name = "confirm-yes";
            confirmYes.style.flexGrow = 1;
            row.Add(confirmYes);
            var no = SplatStyles.Button("No", () => CloseConfirm(false), SplatStyles.Neutral, SplatStyles.Text);
            no.name = "confirm-no";
            no.style.flexGrow = 1;
            row.Add(no);
            box.Add(row);
            confirmOverlay.Add(box);
            // Hidden until ShowConfirm; both buttons hide it again through CloseConfirm.
            confirmOverlay.style.display = DisplayStyle.None;
            parent.Add(confirmOverlay);
        }

        public void ConfigureBackend(CancellationToken ct)
        {
            backendToken = ct;
            libraryPanel.Configure(ct);
            researchPanel.Configure(ct);
        }

        public void SetBackendReady(bool ready)
        {
            backendReady = ready;
            backendLabel.text = ready ? "Backend: signed in." : "Backend: waiting for sign-in…";
            // The batch button needs both sign-in and SplatApiConfig.HasKey; StartBatchJob checks
            // sign-in again on click.
            batchRunButton.SetEnabled(ready && SplatApiConfig.HasKey);
            libraryPanel.SetBackendReady(ready);
            researchPanel.SetBackendReady(ready);
        }

        public void SetStatus(string text)
        {
            statusLabel.text = text;
            // Every status also goes to the Unity console with a [SplatTest] prefix.
            Debug.Log($"[SplatTest] {text}");
        }

        public void SetProgress(float progress, string message)
        {
            // Progress is clamped to 0–1 to match the bar's range set in BuildOperation.
            progressBar.value = Mathf.Clamp01(progress);
            progressLabel.text = message;
        }

        public void SetResumeOperationId(string operationId) => operationField.value = operationId ?? "";

        /// <summary>
        /// Shows the count only when it is above zero, e.g. "Sync account (3 missing)".
        /// </summary>
        public void SetSyncCount(int missing) =>
            syncButton.text = missing > 0 ? $"Sync account ({missing} missing)" : "Sync account";

        public void SetCachedSplats(List<(string, string)> entries)
        {
            // Read before the list is replaced so that the same entry can stay selected.
            string selected = SelectedCachedPath;
            cached = entries.Select(e => (Name: e.Item1, Path: e.Item2)).ToList();
            cachedField.choices = cached.Select(e => e.Name).ToList();
            int keep = cached.FindIndex(e => e.Path == selected);
            // If the old path is now at index 2, index 2 is selected. If it is gone, the first
            // entry is selected, and an empty list clears the selection with -1.
            cachedField.index = keep >= 0 ? keep : cached.Count > 0 ? 0 : -1;
        }

        public SplatGenerationRequest BuildRequest()
        {
            // An unparsable kind name falls back to Text; the tags field is split on commas.
            var request = new SplatGenerationRequest
            {
                Kind = Enum.TryParse(kindField.value, out SplatPromptKind kind) ? kind : SplatPromptKind.Text,
                TextPrompt = promptField.value?.Trim(),
                IsPano = panoToggle.value,
                DisableRecaption = recaptionToggle.value,
                DisplayName = NullIfBlank(displayNameField.value),
                Tags = SplitList(tagsField.value).ToArray(),
                Public = publicToggle.value,
            };
            // A blank model leaves the request's own default in place.
            if (!string.IsNullOrWhiteSpace(modelField.value))
                request.Model = modelField.value.Trim();
            // Seed is set only for a plain unsigned number: "42" is used, while "-1", "abc" or an
            // empty field leave it unset.
            if (uint.TryParse(seedField.value, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint seed))
                request.Seed = seed;

            // One source box feeds whichever input the chosen kind needs; the Text kind leaves it
            // unused.
            string source = NullIfBlank(sourceField.value);
            (string file, string url) = Split(source);
            switch (request.Kind)
            {
                case SplatPromptKind.Image:
                    (request.ImageFilePath, request.ImageUrl) = (file, url);
                    break;
                case SplatPromptKind.Video:
                    (request.VideoFilePath, request.VideoUrl) = (file, url);
                    break;
                case SplatPromptKind.DepthPano:
                    (request.DepthPanoFilePath, request.DepthPanoUrl) = (file, url);
                    break;
                // Inpaint uses the source as the panorama and the mask field as its mask, each
                // routed to a file path or a URL.
                case SplatPromptKind.InpaintPano:
                    (request.PanoImageFilePath, request.PanoImageUrl) = (file, url);
                    (request.PanoMaskFilePath, request.PanoMaskUrl) = Split(NullIfBlank(maskField.value));
                    break;
                case SplatPromptKind.MultiImage:
                    // One entry per non-empty line; Trim also strips the carriage return left by
                    // Windows line endings.
                    request.MultiImage = (source ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Select(MultiImageLine).ToList();
                    break;
            }
            return request;
        }

        static SplatMultiImageInput MultiImageLine(string line)
        {
            float? azimuth = null;
            // Uses the last @, so earlier ones in a URL stay in the path; requiring at > 0 means a
            // line that starts with @ is never split.
            int at = line.LastIndexOf('@');
            if (at > 0 && float.TryParse(line.Substring(at + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float a))
            {
                azimuth = a;
                line = line.Substring(0, at).Trim();
            }
            (string file, string url) = Split(line);
            return new SplatMultiImageInput { FilePath = file, Url = url, AzimuthDegrees = azimuth };
        }

        /// <summary>
        /// Anything starting with http, which includes https, is taken as a URL and everything else
        /// as a file path; null yields neither.
        /// </summary>
        static (string file, string url) Split(string source) =>
            source == null ? (null, null) : source.StartsWith("http") ? (null, source) : (source, null);

        public void ShowWorldInfo(SplatWorldInfo info)
        {
            outputPanel.Show(info);
            // Switches to the World tab so the new info is visible.
            SelectTab(0);
        }

        public void SetPanoTexture(Texture2D texture) => outputPanel.SetPanoTexture(texture);
        public void SetThumbnailTexture(Texture2D texture) => outputPanel.SetThumbnailTexture(texture);

        public void SetFlyMode(bool flying) => flyBar.style.display = flying ? DisplayStyle.Flex : DisplayStyle.None;

        /// <summary>Highlights the tool and tells the controller, which switches the gizmo.</summary>
        public void SetGizmoMode(SplatMarkerGizmo.Mode mode)
        {
            foreach (var pair in gizmoButtons)
                pair.Value.style.backgroundColor = pair.Key == mode ? SplatStyles.AccentDim : SplatStyles.Neutral;
            OnGizmoMode?.Invoke(mode);
        }

        /// <summary>"3 / 7" during the placement sweep; null hides the counter and the Next button.</summary>
        public void SetCalibrateProgress(string progress)
        {
            calibrateProgressLabel.text = progress ?? "";
            calibrateProgressLabel.style.display = progress != null ? DisplayStyle.Flex : DisplayStyle.None;
            // Looked up by the name given in BuildFlyBar.
            flyBar.Q<Button>("calibrate-next").style.display = progress != null ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public void ShowConfirm(string message, Action onConfirm)
        {
            confirmLabel.text = message;
            confirmAction = onConfirm;
            confirmOverlay.style.display = DisplayStyle.Flex;
        }

        void CloseConfirm(bool confirmed)
        {
            confirmOverlay.style.display = DisplayStyle.None;
            // Cleared before invoking, so an action that opens another confirm keeps its new
            // callback. Choosing No drops the callback without running it.
            var action = confirmAction;
            confirmAction = null;
            if (confirmed)
                action?.Invoke();
        }

        public void SetInteractable(bool interactable)
        {
            // Touches only the elements registered in lockWhileBusy; Cancel is handled by SetBusy
            // instead.
            foreach (var element in lockWhileBusy)
                element.SetEnabled(interactable);
        }

        public void SetBusy(bool busy)
        {
            cancelButton.SetEnabled(busy);
            if (!busy)
                progressBar.value = 0;
        }

        void AddTab(VisualElement tabsRow, VisualElement bodies, string label, Action<VisualElement> build)
        {
            var body = new VisualElement { name = "tab-" + label.ToLowerInvariant() };
            body.style.flexGrow = 1;
            body.style.display = DisplayStyle.None;
            bodies.Add(body);
            build(body);
            // Captures the position this tab will take, so its button always selects its own body.
            int index = tabs.Count;
            var button = SplatStyles.Button(label, () => SelectTab(index), SplatStyles.Neutral, SplatStyles.Text, 24);
            button.name = "tab-button-" + label.ToLowerInvariant();
            button.style.flexGrow = 1;
            tabsRow.Add(button);
            tabs.Add((button, body));
        }

        void SelectTab(int index)
        {
            // Shows only the chosen body and highlights its button; an index out of range hides
            // every tab.
            for (int i = 0; i < tabs.Count; i++)
            {
                bool selected = i == index;
                tabs[i].body.style.display = selected ? DisplayStyle.Flex : DisplayStyle.None;
                tabs[i].tab.style.backgroundColor = selected ? SplatStyles.AccentDim : SplatStyles.Neutral;
            }
        }

        Button AddButton(VisualElement row, string name, string text, Action onClick, bool lockable)
        {
            var button = SplatStyles.Button(text, onClick, SplatStyles.Neutral, SplatStyles.Text);
            button.name = name;
            button.style.flexGrow = 1;
            button.style.marginRight = 4;
            row.Add(button);
            if (lockable)
                lockWhileBusy.Add(button);
            return button;
        }

        static TextField Field(VisualElement parent, string name, string label, string value, bool multiline = false)
        {
            var field = new TextField(label) { name = name, value = value, multiline = multiline };
            parent.Add(SplatStyles.StyleField(field, 110));
            return field;
        }

        static Toggle AddToggle(VisualElement parent, string name, string label)
        {
            var toggle = new Toggle(label) { name = name };
            parent.Add(SplatStyles.StyleField(toggle, 110));
            return toggle;
        }

        /// <summary>
        /// "a, ,b" gives ["a","b"]; null or empty text gives an empty list.
        /// </summary>
        static List<string> SplitList(string text) =>
            (text ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        /// <summary>
        /// Trims any text it keeps, so callers get either null or a value without surrounding
        /// spaces.
        /// </summary>
        static string NullIfBlank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
}
