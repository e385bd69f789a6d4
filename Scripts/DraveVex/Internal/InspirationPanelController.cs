/*
 * Shows inspiration as floating panels of emoji and photo icons that drift under a small physics
 * simulation and are kept between sessions. Inspiration events reach UpdateInspirationProgress or
 * UpdateInspirationImage and then SpawnPanelInternal, which either creates a panel at a container
 * edge or adds the icon to a random existing panel. activePanels, spawnedEmoji, spawnedImages and
 * panelSizes are shared state that every add and remove path must keep in step. Update moves the
 * layout forward in fixed steps. Changes are written through SavePanelState to a prefs cache;
 * RestorePanelState reads that cache back, or rebuilds the panels from the current inspiration
 * when it is empty.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Newtonsoft.Json;
using UnityEngine.UI;
using AILib;

namespace DraveVex.Internal
{
    // Internal data structure used to track each panel's state and physics properties.
    [System.Serializable]
    class PanelData : IPhysicsElement
    {
        /// <summary>
        /// Scene references are left out of JSON, so a panel read from the cache has no
        /// RectTransform; RestorePanelState gives it a newly instantiated one.
        /// </summary>
        [JsonIgnore]
        public RectTransform rectTransform;
        [JsonIgnore]
        public RectTransform container;
        
        // Explicit interface implementation for IPhysicsElement
        [JsonIgnore]
        RectTransform IPhysicsElement.rectTransform => rectTransform;
        
        [JsonIgnore]
        public Vector2 velocity { get; set; }
        
        [JsonIgnore]
        public bool isHighlighted { get; set; }
        [JsonIgnore]
        public float spawnTime { get; set; }
        
        // Explicit public for serialization
        public Vector2 position { get; set; }
        /// <summary>
        /// targetPosition is serialized, but a restore sets both position and targetPosition from
        /// the saved position and never reads this value.
        /// </summary>
        public Vector2 targetPosition { get; set; }
        
        /// <summary>
        /// These two lists are the saved contents of the panel, and RestorePanelState rebuilds the
        /// visible icons from them.
        /// </summary>
        public List<EmojiData> emojis = new List<EmojiData>();
        public List<ImageData> images = new List<ImageData>();
    }

    /// <summary>
    /// Saved form of one emoji icon together with the tooltip text it showed.
    /// </summary>
    [System.Serializable]
    class EmojiData
    {
        public string emoji;
        public string tooltip;
        
        public EmojiData() { } // Required for JSON deserialization
        public EmojiData(string emoji, string tooltip)
        {
            this.emoji = emoji;
            this.tooltip = tooltip;
        }
    }

    /// <summary>
    /// Saved form of one photo icon. name and imagePath are the keys FindInspirationImage uses on
    /// restore to find the live image again; description is stored but is not read back in this
    /// class.
    /// </summary>
    [System.Serializable]
    class ImageData
    {
        public string name;
        public string description;
        public string imagePath;
        
        public ImageData() { } // Required for JSON deserialization
        public ImageData(string name, string description, string imagePath)
        {
            this.name = name;
            this.description = description;
            this.imagePath = imagePath;
        }
    }
    
    public class InspirationPanelController : Singleton<InspirationPanelController>, ISubscriber
    {
        /// <summary>
        /// Tuning values passed unchanged to UIPhysicsSystem on each fixed step. sizeChangeDamping
        /// is applied only in frames in which a panel changed size.
        /// </summary>
        [Header("Physics settings")]
        [SerializeField] float panelMargin;
        [SerializeField] float centerAttractionStrength;
        [SerializeField] float repulsionStrength;
        [SerializeField] float positionSmoothSpeed;
        [SerializeField] float restVelocityThreshold ;
        [SerializeField] float restForceThreshold;
        [SerializeField] float centerAttractionDistance;
        [SerializeField] float sizeChangeDamping;

        /// <summary>
        /// The _TriggerAmount shader property of BackgroundObject is animated over
        /// animationDuration along animationCurve each time an inspiration progress update is
        /// accepted.
        /// </summary>
        [Header("Shader Animation")]
        [SerializeField] private GameObject BackgroundObject;
        [SerializeField] float animationDuration;
        [SerializeField] AnimationCurve animationCurve;

        [Header("Prefabs")]
        [SerializeField] GameObject inspirationEmojiPrefab;
        [SerializeField] GameObject inspirationPhotoPrefab;
        [SerializeField] RectTransform panelPrefab;
        [Header("UI Element references")]
        [SerializeField] RectTransform panelContainer;
        [SerializeField] RectTransform panelBounds;

        /// <summary>
        /// Stored under the key InspirationPanelState, with an empty list as the default. After a
        /// save it holds the same PanelData objects that are in activePanels.
        /// </summary>
        PrefsCache<List<PanelData>> panelStateCache = new("InspirationPanelState", new List<PanelData>());
        private List<PanelData> activePanels = new();
        /// <summary>
        /// Holds every emoji text and photo Image made by CreateEmojiIcon and CreatePhotoIcon.
        /// These lists are used to reject duplicate icons and to find icons when panels are
        /// removed.
        /// </summary>
        private List<TextMeshProUGUI> spawnedEmoji = new();
        private List<Image> spawnedImages = new();
        
        // Track individual panel sizes to detect changes
        Dictionary<RectTransform, Vector2> panelSizes = new();
        /// <summary>
        /// Passed by ref to UIPositionUtils.GetRandomEdgePosition so the utility can carry its
        /// value from one spawn to the next.
        /// </summary>
        int currentEdgeIndex = 0;
        /// <summary>
        /// True while RestorePanelState runs. It pauses Update and stops ClearAllPanels and
        /// SpawnPanelInternal from saving a half-built state.
        /// </summary>
        bool isRestoringState = false;
        /// <summary>
        /// Set before the fixed steps and cleared at the end of Update, so it only affects the
        /// steps of the current frame.
        /// </summary>
        bool hasSizeChangeThisFrame = false;

        // Physics timing constants
        private const float FixedTimeStep = 1f / 60f;
        /// <summary>
        /// Caps the accumulated time so that a long frame runs only a few 1/60 s steps (at most
        /// about three) instead of a burst. For example, a 0.2 s hitch is clamped to this value.
        /// </summary>
        private const float MaxAccumulator = 0.050000004f;
        private float timeAccumulator = 0f;

        // INTERFACE PROPERTY IMPLEMENTATION
        System.Collections.Generic.List<System.Action> ISubscriber.UnsubscribeActions { get; set; }

        /// <summary>
        /// Unsubscribing first means repeated calls replace the handlers instead of stacking them.
        /// Resetting _suppressed clears any suppression left from an earlier generation.
        /// </summary>
        public void SubscribeToInspirationEvents()
        {
            SubscriptionTracker.UnsubscribeAll(this);
            _suppressed = false;
            SubscriptionTracker.Subscribe<InspirationEntry>(this, Inspiration.InspirationUpdatedEvent, UpdateInspirationProgress);
            SubscriptionTracker.Subscribe<InspirationImage>(this, Inspiration.InspirationImageUpdatedEvent, UpdateInspirationImage);
            // When inspiration is cleared, fully remove panels
            SubscriptionTracker.Subscribe(this, Inspiration.InspirationClearedEvent, OnInspirationCleared);
            // Suppress spawns while the AI is dreaming
            SubscriptionTracker.Subscribe<GamePrompt>(this, Singleton<CompanionManager>.Obj.GenerationStartedEvent,
                _ => { _suppressed = true; });
            // GenerationStarted sets _suppressed and ConjuringExited clears it, so progress
            // updates that arrive in between spawn nothing. Image updates are not gated by this
            // flag.
            SubscriptionTracker.Subscribe(this, Singleton<CompanionManager>.Obj.ConjuringExitedEvent,
                () => { _suppressed = false; });
        }

        private void OnInspirationCleared()
        {
            // Passing true writes the emptied state to the cache, unless a restore is in progress.
            ClearAllPanels(true);
        }

        void Update()
        {
            // Skips the physics while there is nothing to move, and while a restore is still
            // adding panels.
            if (activePanels.Count == 0 || isRestoringState) 
                return;

            // Size detection runs before the steps so that the damping multiplier applies to this
            // frame's steps.
            DetectPanelSizeChanges();

            timeAccumulator += Time.deltaTime;
            timeAccumulator = Mathf.Min(timeAccumulator, MaxAccumulator);
            
            // Each pass uses the fixed step, so the motion does not depend on frame rate. Any
            // remainder below one step carries over to the next frame.
            while (timeAccumulator >= FixedTimeStep)
            {
                RecalculatePanelPositions();
                UpdatePanelPositions();
                timeAccumulator -= FixedTimeStep;
            }

            // Bounds are enforced once per rendered frame, after all the fixed steps.
            EnsurePanelsWithinBounds();
            hasSizeChangeThisFrame = false;
        }

        void OnDestroy() 
        {
            // The state is saved before unsubscribing so the final on-screen positions reach the
            // cache.
            SavePanelState();
            SubscriptionTracker.UnsubscribeAll(this);
        }

        public async void SpawnPanel(string emoji, float progress, InspirationEntry payload)
        {
            // An emoji already shown anywhere is ignored, so each emoji text appears at most once
            // across all panels.
            if (spawnedEmoji.Exists(s => s.text == emoji))
                return;
            
            // Player-sourced entries get a " (YOU)" suffix on the tooltip. RebuildFromInspiration
            // does not add this suffix.
            string tooltip = payload.IsPlayer ? payload.InspirationSummary + " (YOU)" : payload.InspirationSummary;
            
            await SpawnPanelInternal((panel, panelData, createNewPanel) =>
            {
                var emojiObj = CreateEmojiIcon(panel, emoji, tooltip);
                panelData.emojis.Add(new EmojiData(emoji, tooltip));
                
                // Only a newly created panel fades in. The panel Image is disabled while the
                // _FadeAmount animation runs and enabled again when it completes. An icon added to
                // an existing panel returns a completed task.
                if (createNewPanel)
                {
                    Image textUI = panel.GetComponent<Image>();
                    return ShaderUtils.AnimateShaderTrigger(
                        "_FadeAmount", textUI,
                        1f,
                        AnimationCurve.EaseInOut(0, 0, 1, 1),
                        onStart: () => textUI.enabled = false,
                        onComplete: () => textUI.enabled = true
                    );
                }
                return UniTask.CompletedTask;
            });
        }

        public async void SpawnPanel(InspirationImage payload)
        {
            // Entries without an image are dropped before any panel is created.
            if (payload.Image == null)
                return;
            
            // Duplicates are detected by comparing sprites returned by GetSprite, not by name.
            if (spawnedImages.Exists(img => img.sprite == payload.GetSprite()))
                return;
            
            await SpawnPanelInternal((panel, panelData, createNewPanel) =>
            {
                CreatePhotoIcon(panel, payload);
                panelData.images.Add(new ImageData(payload.Name, payload.Describe(), payload.ImagePath));
                
                if (createNewPanel)
                {
                    Image imageUI = panel.GetComponent<Image>();
                    return ShaderUtils.AnimateShaderTrigger(
                        "_FadeAmount", imageUI,
                        1f,
                        AnimationCurve.EaseInOut(0, 0, 1, 1),
                        onStart: () => imageUI.enabled = false,
                        onComplete: () => imageUI.enabled = true
                    );
                }
                return UniTask.CompletedTask;
            });
        }

        // Shared logic to determine whether to create a new panel or add to an existing one
        private async UniTask SpawnPanelInternal(System.Func<RectTransform, PanelData, bool, UniTask> createContent)
        {
            // The chance of a new panel shrinks as panels accumulate. With 0 panels it is 1, with
            // 1 panel it is 1/1.3 ≈ 0.77, with 5 panels it is 1/2.5 = 0.4, and with 10 panels it
            // is 1/4 = 0.25. Otherwise the icon joins an existing panel.
            float spawnChance = activePanels.Count == 0 ? 1f : 1f / (1f + activePanels.Count * 0.3f);
            bool createNewPanel = Random.value < spawnChance;

            PanelData targetPanelData;
            RectTransform targetPanel;

            if (createNewPanel)
            {
                targetPanel = Instantiate(panelPrefab, panelContainer);
                // New panels start at a container edge with zero velocity. Physics then pulls them
                // toward the centre.
                var originPosition = GetRandomEdgePosition(panelContainer);
                targetPanel.anchoredPosition = originPosition;

                targetPanelData = new PanelData 
                { 
                    rectTransform = targetPanel,
                    container = panelContainer,
                    position = originPosition,
                    targetPosition = originPosition,
                    velocity = Vector2.zero
                };
                activePanels.Add(targetPanelData);
            }
            else
            {
                // An existing panel is chosen at random, and its data is shared with the icon
                // callback.
                targetPanelData = activePanels.Random();
                targetPanel = targetPanelData.rectTransform;
            }
            
            // The content is added, and for a new panel its fade is awaited, before saving, so the
            // saved lists include the new icon.
            await createContent(targetPanel, targetPanelData, createNewPanel);
            
            if (!isRestoringState)
            {
                SavePanelState();
            }
        }

        public void RemovePanel(RectTransform panel)
        {
            // A panel that is not tracked is ignored, so removing twice is harmless.
            PanelData panelData = activePanels.Find(p => p.rectTransform == panel);
            if (panelData == null) 
                return;
            
            activePanels.Remove(panelData);
            panelSizes.Remove(panel);
            // Icons that are children of the panel, and entries already destroyed, are removed so
            // the duplicate checks allow those emojis and images to appear again.
            spawnedEmoji.RemoveAll(t => t == null || t.transform.IsChildOf(panel));
            spawnedImages.RemoveAll(img => img == null || img.transform.IsChildOf(panel));
            Destroy(panel.gameObject);
            SavePanelState();
        }

        public void ClearAllPanels(bool saveState = true)
        {
            foreach (PanelData panelData in activePanels)
            {
                // Destroy is deferred to the end of the frame, but the tracking lists are cleared
                // immediately.
                Destroy(panelData.rectTransform.gameObject);
            }
            activePanels.Clear();
            spawnedEmoji.Clear();
            spawnedImages.Clear();
            panelSizes.Clear();
            // The image preview is closed as well, since the photos it may show are gone.
            ImagePreviewUI.Obj.Close();
            
            if (saveState && !isRestoringState)
            {
                SavePanelState();
            }
        }

        /// <summary>
        /// Removes the emojis of an entry that has left the player's inspiration. Panels whose
        /// lists become empty are destroyed, and the remaining matching icons are destroyed
        /// individually.
        /// </summary>
        private void RemoveOrphanedPanels(InspirationEntry removedEntry)
        {
            var removedEmojis = TextUtils.ParseEmojis(removedEntry.Emojis);
            if (removedEmojis.Count == 0) return;
            var removeSet = new HashSet<string>(removedEmojis);

            // The loop runs backwards so that RemoveAt does not skip the element after a removed
            // one.
            for (int i = activePanels.Count - 1; i >= 0; i--)
            {
                var panel = activePanels[i];
                panel.emojis.RemoveAll(e => removeSet.Contains(e.emoji));

                // A panel is destroyed only when it has neither emojis nor images. Panels that
                // still hold photos survive.
                if (panel.emojis.Count == 0 && panel.images.Count == 0)
                {
                    panelSizes.Remove(panel.rectTransform);
                    Destroy(panel.rectTransform.gameObject);
                    activePanels.RemoveAt(i);
                }
            }

            foreach (var t in spawnedEmoji)
            {
                if (t == null || !removeSet.Contains(t.text))
                    continue;
                Transform icon = t.transform;
                // The loop climbs from the text to the panel's direct child, which is the
                // instantiated emoji prefab root. For example, text → prefab root → panel →
                // panelContainer stops at the prefab root, so the whole icon is removed and the
                // panel is not.
                while (icon.parent != null && icon.parent.parent != panelContainer)
                    icon = icon.parent;
                Destroy(icon.gameObject);
            }

            // Entries are pruned only after the loop above, so the list is not changed while it is
            // being enumerated.
            spawnedEmoji.RemoveAll(t => t == null || removeSet.Contains(t.text));
            SavePanelState();
        }
        
        public async void UpdateInspirationProgress(InspirationEntry payload)
        {
            if (_suppressed)
                return;

            // An update for an entry no longer in the player's list is treated as a removal. If
            // there is no companion data, the entry is treated as current.
            Inspiration playerInspiration = Singleton<CompanionManager>.Obj?.CompanionData?.Inspiration;
            if (playerInspiration != null && !playerInspiration.InspirationEntries.Contains(payload))
            {
                RemoveOrphanedPanels(payload);
                return;
            }

            // The background pulse is started without being awaited, so spawning begins at once.
            ShaderUtils.AnimateShaderTrigger("_TriggerAmount", BackgroundObject, animationDuration, animationCurve).Forget();

            var emojisToSpawn = TextUtils.ParseEmojis(payload.Emojis);
            // Emojis are spawned 0.5 s apart, with no delay after the last one. SpawnPanel is not
            // awaited, so each spawn's fade overlaps with the next delay.
            for (int i = 0; i < emojisToSpawn.Count; i++)
            {
                SpawnPanel(emojisToSpawn[i], payload.Progress, payload);

                if (i < emojisToSpawn.Count - 1)
                {
                    await UniTask.Delay(System.TimeSpan.FromSeconds(0.5));
                }
            }
        }

        public void UpdateInspirationImage(InspirationImage payload)
        {
            SpawnPanel(payload);
        }

        private void DetectPanelSizeChanges()
        {
            hasSizeChangeThisFrame = UIPositionUtils.DetectSizeChanges(activePanels, panelSizes);
        }

        private void RecalculatePanelPositions()
        {
            // When a panel resized this frame, sizeChangeDamping scales the damping; otherwise the
            // multiplier is 1.
            float effectiveDampingMult = hasSizeChangeThisFrame ? sizeChangeDamping : 1f;
            
            // The fixed arguments give a base damping of 0.9, no random oscillation, and a
            // preferred position with zero strength, which leaves no pull toward it.
            UIPhysicsSystem.RecalculatePositions(
                activePanels,
                FixedTimeStep,
                panelMargin,
                repulsionStrength,
                restForceThreshold,
                restVelocityThreshold,
                0.9f, // baseDampingFactor
                0f,   // randomOscillation
                effectiveDampingMult,
                centerAttractionStrength,
                centerAttractionDistance,
                Vector2.zero, // preferredPosition
                0f    // preferredPositionStrength
            );
        }

        private void UpdatePanelPositions()
        {
            UIPhysicsSystem.UpdatePositions(
                activePanels,
                FixedTimeStep,
                positionSmoothSpeed,
                restVelocityThreshold
            );
        }

        private void EnsurePanelsWithinBounds()
        {
            if (activePanels.Count == 0) 
                return;
            
            UIPositionUtils.EnsureWithinBoundsByScaling(activePanels, panelContainer, panelBounds);
        }

        private Vector2 GetRandomEdgePosition(RectTransform container)
        {
            // Kept as a wrapper so the edge index stays in this instance between spawns.
            return UIPositionUtils.GetRandomEdgePosition(container, ref currentEdgeIndex);
        }

        private void SavePanelState()
        {
            // A new list is built, but it holds the same PanelData objects as activePanels.
            List<PanelData> panelSave = new();
            foreach (PanelData panelData in activePanels)
            {
                // Save actual visual position
                panelData.position = panelData.rectTransform.anchoredPosition;
                panelSave.Add(panelData);
            }
            panelStateCache.Set(panelSave);
        }

        public void RestorePanelState()
        {
            // With StartFresh set, the panels are cleared and an empty list is saved, which
            // replaces any earlier cache.
            if (GameConfig.Obj.StartFresh)
            {
                ClearAllPanels(saveState: true);
                return;
            }

            Inspiration inspiration = Singleton<CompanionManager>.Obj.CompanionData.Inspiration;
            // With no inspiration, nothing is cleared or restored, so panels already on screen
            // stay.
            if (!inspiration.Any())
                return;

            // Set before any panel work so that Update and the nested clears do not act on the
            // partial state.
            isRestoringState = true;
            
            List<PanelData> savedPanels = panelStateCache.Get();
            // With no cache, the panels are rebuilt from the live inspiration. That path saves on
            // its own at the end.
            if (savedPanels == null || savedPanels.Count == 0)
            {
                RebuildFromInspiration(inspiration);
                isRestoringState = false;
                return;
            }

            // Existing panels are removed without saving, so the cache being read is not
            // overwritten first.
            ClearAllPanels(saveState: false);

            foreach (PanelData panelData in savedPanels)
            {
                // Saved panels with no emojis and no images are skipped rather than recreated
                // empty.
                if ((panelData.emojis != null && panelData.emojis.Count > 0) || 
                    (panelData.images != null && panelData.images.Count > 0))
                {
                    RectTransform panel = Instantiate(panelPrefab, panelContainer);
                    panel.anchoredPosition = panelData.position;

                    // The lists are copied into a new PanelData. A null list becomes an empty one,
                    // so later Add and RemoveAll calls need no null checks.
                    PanelData restored = new()
                    {
                        rectTransform = panel,
                        container = panelContainer,
                        position = panelData.position,
                        targetPosition = panelData.position,
                        velocity = Vector2.zero,
                        emojis = panelData.emojis != null ? new List<EmojiData>(panelData.emojis) : new List<EmojiData>(),
                        images = panelData.images != null ? new List<ImageData>(panelData.images) : new List<ImageData>()
                    };
                    activePanels.Add(restored);

                    if (panelData.emojis != null)
                    {
                        foreach (var emojiData in panelData.emojis)
                        {
                            // A null tooltip becomes an empty string before it is passed to the
                            // tooltip.
                            CreateEmojiIcon(panel, emojiData.emoji, emojiData.tooltip ?? "");
                        }
                    }
                    
                    if (panelData.images != null)
                    {
                        foreach (var imageData in panelData.images)
                        {
                            // Images are matched by name, then by path. An image that can no
                            // longer be found gets no icon but stays in the panel's saved list.
                            var matchingImage = FindInspirationImage(imageData.name, imageData.imagePath);
                            if (matchingImage != null)
                            {
                                CreatePhotoIcon(panel, matchingImage);
                            }
                        }
                    }
                    
                    // The restored panel fades in without being awaited, so the loop creates all
                    // panels in the same frame.
                    ShaderUtils.AnimateShaderTrigger(
                        "_FadeAmount",
                        panel.GetComponent<Image>(),
                        1f,
                        AnimationCurve.EaseInOut(0, 0, 1, 1)
                    ).Forget();
                }
            }

            isRestoringState = false;
        }

        /// <summary>
        /// Creates one panel per distinct emoji across all entries, then one per image. Unlike
        /// SpawnPanelInternal it never merges icons into existing panels.
        /// </summary>
        private void RebuildFromInspiration(Inspiration inspiration)
        {
            ClearAllPanels(saveState: false);

            foreach (InspirationEntry entry in inspiration.InspirationEntries)
            {
                var emojis = TextUtils.ParseEmojis(entry.Emojis);
                foreach (string emoji in emojis)
                {
                    // spawnedEmoji is filled by CreateEmojiIcon within this loop, so an emoji that
                    // appears in two entries produces only the first panel.
                    if (!spawnedEmoji.Exists(s => s.text == emoji))
                    {
                        RectTransform panel = Instantiate(panelPrefab, panelContainer);
                        var originPosition = GetRandomEdgePosition(panelContainer);
                        panel.anchoredPosition = originPosition;

                        PanelData panelData = new()
                        {
                            rectTransform = panel,
                            container = panelContainer,
                            position = originPosition,
                            targetPosition = originPosition,
                            velocity = Vector2.zero
                        };
                        // The tooltip is the entry summary, without the " (YOU)" suffix that
                        // SpawnPanel adds.
                        panelData.emojis.Add(new EmojiData(emoji, entry.InspirationSummary));
                        
                        activePanels.Add(panelData);

                        CreateEmojiIcon(panel, emoji, entry.InspirationSummary);
                        
                        ShaderUtils.AnimateShaderTrigger(
                            "_FadeAmount",
                            panel.GetComponent<Image>(),
                            1f,
                            AnimationCurve.EaseInOut(0, 0, 1, 1)
                        ).Forget();
                    }
                }
            }

            foreach (var image in inspiration.InspirationImages)
            {
                // Images without data, or whose sprite is already shown, are skipped.
                if (image.Image != null && !spawnedImages.Exists(img => img.sprite == image.GetSprite()))
                {
                    RectTransform panel = Instantiate(panelPrefab, panelContainer);
                    var originPosition = GetRandomEdgePosition(panelContainer);
                    panel.anchoredPosition = originPosition;

                    PanelData panelData = new()
                    {
                        rectTransform = panel,
                        container = panelContainer,
                        position = originPosition,
                        targetPosition = originPosition,
                        velocity = Vector2.zero
                    };
                    panelData.images.Add(new ImageData(image.Name, image.Describe(), image.ImagePath));
                    
                    activePanels.Add(panelData);
                    
                    CreatePhotoIcon(panel, image);
                    
                    ShaderUtils.AnimateShaderTrigger(
                        "_FadeAmount",
                        panel.GetComponent<Image>(),
                        1f,
                        AnimationCurve.EaseInOut(0, 0, 1, 1)
                    ).Forget();
                }
            }

            // The save runs regardless of isRestoringState, so the rebuilt layout is written even
            // when called from a restore.
            SavePanelState();
        }

        /// <summary>
        /// Instantiates the emoji prefab under the panel and sets the text of its first
        /// TextMeshProUGUI in children. The text is registered in spawnedEmoji for duplicate checks
        /// and removal, and a TooltipOpener is reused or added.
        /// </summary>
        private TextMeshProUGUI CreateEmojiIcon(RectTransform panel, string emoji, string tooltip)
        {
            var emojiObj = GameObject.Instantiate(inspirationEmojiPrefab, panel.transform);
            TextMeshProUGUI textUI = emojiObj.GetComponentInChildren<TextMeshProUGUI>();
            textUI.text = emoji;
            textUI.enabled = true;
            spawnedEmoji.Add(textUI);

            var go = textUI.gameObject;
            TooltipOpener tooltipOpener = go.GetComponent<TooltipOpener>();
            if (tooltipOpener == null) tooltipOpener = go.AddComponent<TooltipOpener>();
            tooltipOpener.SetText(tooltip);
            return textUI;
        }

        /// <summary>
        /// Builds a photo icon the same way. The Image is registered in spawnedImages, and its
        /// tooltip is the payload's description.
        /// </summary>
        private Image CreatePhotoIcon(RectTransform panel, InspirationImage payload)
        {
            var emojiObj = GameObject.Instantiate(inspirationPhotoPrefab, panel.transform);
            InspirationPhotoUI photoUI = emojiObj.GetComponent<InspirationPhotoUI>();
            Image inspirationImage = photoUI.InspirationPhoto;
            inspirationImage.sprite = payload.GetSprite();
            inspirationImage.enabled = true;
            spawnedImages.Add(inspirationImage);

            var go = inspirationImage.gameObject;
            TooltipOpener tooltipOpener = go.GetComponent<TooltipOpener>();
            if (tooltipOpener == null) tooltipOpener = go.AddComponent<TooltipOpener>();
            tooltipOpener.SetText(payload.Describe());
            // The label shows VisualName when it is set, and otherwise falls back to Name.
            photoUI.InspirationText.text = !string.IsNullOrEmpty(payload.VisualName) ? payload.VisualName : payload.Name;
            return inspirationImage;
        }

        /// <summary>
        /// Returns null when there is no companion inspiration or neither key matches. A name match
        /// takes priority over a path match.
        /// </summary>
        private InspirationImage FindInspirationImage(string name, string imagePath)
        {
            if (Singleton<CompanionManager>.Obj?.CompanionData?.Inspiration == null)
                return null;

            var inspiration = Singleton<CompanionManager>.Obj.CompanionData.Inspiration;

            if (!string.IsNullOrEmpty(name))
            {
                var match = inspiration.InspirationImages.FirstOrDefault(x => x.Name == name);
                if (match != null) return match;
            }

            if (!string.IsNullOrEmpty(imagePath))
            {
                var match = inspiration.InspirationImages.FirstOrDefault(x => x.ImagePath == imagePath);
                if (match != null) return match;
            }

            return null;
        }

        /// <summary>
        /// True between a generation start and the exit from conjuring. While true,
        /// UpdateInspirationProgress returns at once.
        /// </summary>
        bool _suppressed = false;
    }
}
