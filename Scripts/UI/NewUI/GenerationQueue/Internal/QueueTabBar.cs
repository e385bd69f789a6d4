/*
 * Shows up to three generation tabs in fixed slots named tab-slot-0 to tab-slot-2, each built from
 * a progress ring, an icon bubble and a status label. Populate rebuilds all tabs from a list, Add
 * fills the next free slot, and the update methods refresh a tab found by job id in _tabs. Select
 * resolves the job through GenerationTracker, marks the matching tab and reports the choice
 * through OnTabSelected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.NewUI.GenerationQueue.Internal {
    internal class QueueTabBar {
        readonly VisualElement _container;
        readonly List<VisualElement> _slots = new();
        readonly Dictionary<string, TabData> _tabs = new();
        public string SelectedJobId { get; private set; }

        public event Action<string> OnTabSelected;

        public QueueTabBar(VisualElement container) {
            _container = container;

            // Slots missing from the container are skipped, so the tab limit is the number of
            // slots found, at most three.
            for (var i = 0; i < 3; i++) {
                var slot = _container.Q($"tab-slot-{i}");
                if (slot != null) _slots.Add(slot);
            }
        }

        /// <summary>
        /// Only the first slot-count generations get tabs: with five generations and three slots,
        /// items 0–2 are shown and the rest get no tab; SelectedJobId is not reset.
        /// </summary>
        public void Populate(List<TrackedGeneration> gens) {
            foreach (var slot in _slots) slot.Clear();
            _tabs.Clear();

            var count = Mathf.Min(gens.Count, _slots.Count);
            for (var i = 0; i < count; i++) Add(gens[i], i);
        }

        public void Add(TrackedGeneration gen) {
            // Once every slot holds a tab, the generation is not shown; otherwise the next free
            // slot index equals the number of tabs.
            if (_tabs.Count >= _slots.Count) return;
            Add(gen, _tabs.Count);
        }

        /// <summary>
        /// Replaces whatever the slot was displaying; out-of-range indexes are ignored.
        /// </summary>
        public void Add(TrackedGeneration gen, int slotIndex) {
            if (slotIndex < 0 || slotIndex >= _slots.Count) return;
            var slot = _slots[slotIndex];
            slot.Clear();

            // Position picking lets the entry itself receive the click that selects the tab.
            var entry = new VisualElement { pickingMode = PickingMode.Position };
            entry.AddToClassList("tab-entry");

            var bubbleWrapper = new VisualElement();
            bubbleWrapper.AddToClassList("tab-ring-wrapper");

            var ring = new ProgressRingElement {
                Progress = gen.Progress,
                IsComplete = gen.IsComplete,
                LineWidth = 4f,
            };
            ring.AddToClassList("tab-progress-ring");

            var bubble = new VisualElement();
            bubble.AddToClassList("tab-bubble-circle");

            var icon = new VisualElement();
            icon.AddToClassList("tab-bubble-icon");
            // Uses an icon the tracker has already decoded under the GoalIconComplete key; icons
            // that arrive later go through UpdateIcon.
            if (gen.Textures.TryGetValue("GoalIconComplete", out var initialTex)) {
                icon.style.backgroundImage = new StyleBackground(initialTex);
                icon.AddToClassList("full-fill");
            }

            bubble.Add(icon);
            bubbleWrapper.Add(ring);
            bubbleWrapper.Add(bubble);
            entry.Add(bubbleWrapper);

            var status = new Label();
            status.AddToClassList("tab-status-text");
            ApplyLabel(status, gen);
            entry.Add(status);

            var jobId = gen.JobId;
            // The job id is captured rather than the generation, so a click resolves whatever the
            // tracker holds at that time.
            entry.RegisterCallback<ClickEvent>(_ => Select(jobId));

            slot.Add(entry);
            _tabs[gen.JobId] = new TabData { Entry = entry, Ring = ring, Icon = icon, StatusText = status };
        }

        public void Select(string jobId) {
            // A null or unknown id falls back to the first active generation, and with none
            // tracked the selection stays and no event fires. The chosen job may have no tab, in
            // which case every tab loses the selected class.
            var target = jobId != null ? GenerationTracker.Get(jobId) : null;
            target ??= GenerationTracker.ActiveGenerations.FirstOrDefault();
            if (target == null) return;

            SelectedJobId = target.JobId;

            foreach (var (key, data) in _tabs) {
                if (key == SelectedJobId) data.Entry.AddToClassList("selected");
                else data.Entry.RemoveFromClassList("selected");
            }

            OnTabSelected?.Invoke(SelectedJobId);
        }

        /// <summary>
        /// Jobs without a tab, such as those past the slot limit, are ignored.
        /// </summary>
        public void UpdateProgress(TrackedGeneration gen) {
            if (!_tabs.TryGetValue(gen.JobId, out var data)) return;

            data.Ring.Progress = gen.Progress;
            data.Ring.IsComplete = gen.IsComplete;
            ApplyLabel(data.StatusText, gen);
        }

        public void UpdateIcon(string jobId, Texture2D tex) {
            if (!_tabs.TryGetValue(jobId, out var data)) return;
            data.Icon.style.backgroundImage = new StyleBackground(tex);
            data.Icon.AddToClassList("full-fill");
        }

        /// <summary>
        /// Switches the ring to the ready color, but the label reads READY! only if gen.IsComplete
        /// is already true.
        /// </summary>
        public void MarkReady(TrackedGeneration gen) {
            if (!_tabs.TryGetValue(gen.JobId, out var data)) return;
            data.Ring.IsComplete = true;
            ApplyLabel(data.StatusText, gen);
        }

        /// <summary>
        /// Progress is a 0–1 fraction, so 0.426 shows '43%'; completion overrides it with READY!.
        /// </summary>
        static void ApplyLabel(Label label, TrackedGeneration gen) {
            if (gen.IsComplete) {
                label.text = "READY!";
                label.AddToClassList("ready");
            } else {
                label.text = $"{Mathf.RoundToInt(gen.Progress * 100f)}%";
                label.RemoveFromClassList("ready");
            }
        }

        class TabData {
            public VisualElement Entry;
            public ProgressRingElement Ring;
            public VisualElement Icon;
            public Label StatusText;
        }
    }
}
