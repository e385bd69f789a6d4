/*
 * Drives the on-screen "generation" display. Events from one or more generation pipelines, or
 * calls for remote assets keyed by name, become pooled holographic cards that show progress and
 * then an image. Each card later turns into a floating model orb that drifts away and is recycled.
 * Cards, orbs and their data live in parallel dictionaries: one set keyed by visual for local work
 * and one keyed by asset name for remote work. Every spawn and card-to-orb step goes through one
 * queue that Update drains at a staggered rate, and a fixed-step physics loop keeps the cards from
 * overlapping. Cleanup empties all of this and detaches the pipeline handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanriNia;
using DG.Tweening;
using UnityEngine;
using AILib;

namespace DraveVex.Internal
{
    /// <summary>
    /// A scene singleton that takes pipeline callbacks and remote calls. It turns them into card
    /// and orb objects and then animates those objects over time. Every handler checks isCleanedUp
    /// first, so events that arrive after Cleanup do nothing until OnGenerationBegin starts a new
    /// run.
    /// </summary>
    public class GenerationSequenceController : Singleton<GenerationSequenceController>, ISubscriber
    {
        [Header("Settings")]
        public int MaxCards = 15;
        /// <summary>
        /// Checked only in OnMeshReady against generatedOrbs.Count. Mesh events that arrive while
        /// this many local orbs exist are ignored entirely, and the card for that visual stays in
        /// place.
        /// </summary>
        public int MaxOrbs = 10;
        /// <summary>
        /// Minimum time between two actions taken from spawnQueue. With 1.5, three queued spawns
        /// run at t, t+1.5 and t+3.
        /// </summary>
        public float SpawnStaggerDelay = 1.5f;

        [Header("Prefabs & Containers")]
        [SerializeField] private HolographicModelOrb modelOrbPrefab;
        [SerializeField] private Transform modelOrbContainer;
        [SerializeField] private HolographicLoadingCard textureCardPrefab;
        [SerializeField] private Transform textureCardContainer;
        [SerializeField] private HolographicScrollingTextPanel textPanel;

        [Header("Card Animation Settings")]
        [Tooltip("Duration in seconds for card spawn/despawn scale animations.")]
        [SerializeField] private float cardSpawnDuration = 0.3f;
        [Tooltip("Duration in seconds for card highlight/enlarge animations.")]
        [SerializeField] private float highlightDuration = 0.5f;
        /// <summary>
        /// Lerp bounds for GetWeightedRandomCardSize. cardSizeMax also sets the highlight size,
        /// which is 1.5 times it: 900 x 900 with the defaults.
        /// </summary>
        [SerializeField] private Vector2 cardSizeMin = new Vector2(100f, 100f);
        [SerializeField] private Vector2 cardSizeMax = new Vector2(600f, 600f);
        [Tooltip("Maximum attempts to find a non-overlapping spawn position for new cards.")]
        [SerializeField] private int maxSpawnAttempts = 30;

        [Header("Card Physics Settings")]
        [Tooltip("Minimum margin in pixels between cards to prevent overlap.")]
        [SerializeField] private float cardMargin = 10f;
        [Tooltip("Strength of the repulsion force pushing overlapping cards apart.")]
        [SerializeField] private float repulsionStrength = 500f;
        [Tooltip("Speed at which cards smoothly move toward their target positions.")]
        [SerializeField] private float positionSmoothSpeed = 8f;
        [Tooltip("Velocity threshold below which a card is considered at rest.")]
        [SerializeField] private float restVelocityThreshold = 0.5f;
        [Tooltip("Force threshold below which physics simulation stops for a card.")]
        [SerializeField] private float restForceThreshold = 0.1f;
        [Tooltip("Strength of the force pushing cards back within container bounds.")]
        [SerializeField] private float boundaryForceStrength = 200f;
        [Tooltip("Maximum velocity a card can reach during physics simulation.")]
        [SerializeField] private float maxCardVelocity = 200f;
        [Tooltip("Velocity damping factor (lower = faster settling, 0.5-0.8 recommended).")]
        [SerializeField] private float cardDamping = 0.5f;
        [Tooltip("Time in seconds a newly spawned card is immune to being pushed by others.")]
        [SerializeField] private float spawnImmunityDuration = 0.5f;
        [Tooltip("Gentle force pulling cards toward the center so they don't drift to the edges.")]
        [SerializeField] private float centerAttractionStrength = 3f;

        [Header("Orb Animation Settings")]
        [Tooltip("Duration in seconds for orb spawn/exit scale and move animations.")]
        [SerializeField] private float orbSpawnDuration = 0.5f;
        [Tooltip("Vertical distance in world units for the orb floating bob animation.")]
        [SerializeField] private float orbFloatAmount = 0.1f;
        [Tooltip("Duration in seconds for one complete float cycle (up and down).")]
        [SerializeField] private float orbFloatDuration = 1f;
        [Tooltip("Time in seconds an orb is displayed before automatically exiting.")]
        [SerializeField] private float orbDisplayDuration = 5f;
        [Tooltip("Radius around the companion model used to detect orb clipping. Orbs that would pass within this distance get a lateral offset.")]
        [SerializeField] private float orbClipRadius = 0.15f;

        [Header("Effects")]
        [SerializeField] private AudioClip highlightSfx;
        [SerializeField] private ParticleSystem highlightParticles;

        /// <summary>
        /// Local cards that are still waiting for a mesh. A card leaves this map as soon as it
        /// starts turning into an orb or fails, which frees its slot under MaxCards.
        /// </summary>
        private Dictionary<AIVisualBase, HolographicLoadingCard> generatedCards = new();
        private Dictionary<AIVisualBase, HolographicModelOrb> generatedOrbs = new();
        /// <summary>
        /// Physics state for each local card. It is added and removed together with generatedCards,
        /// and the physics loop only reads entries that are also present there.
        /// </summary>
        private Dictionary<AIVisualBase, CardData> cardData = new();
        /// <summary>
        /// Tracks which part of the pipeline progress a card shows. OnProgress maps the raw
        /// progress differently for each stage.
        /// </summary>
        private Dictionary<AIVisualBase, GenerationStage> cardStages = new();
        /// <summary>
        /// Inactive copies of meshes that arrived before their card was spawned. SpawnCard uses a
        /// copy when the card appears, and Cleanup destroys any copies left over.
        /// </summary>
        private Dictionary<AIVisualBase, GameObject> pendingOrbMeshes = new();
        /// <summary>
        /// Visuals whose failure arrived while no card existed for them, for example while their
        /// spawn action was still queued. SpawnCard removes the entry and skips the card, and
        /// OnGenerationStarted removes it again when that visual is retried.
        /// </summary>
        private HashSet<AIVisualBase> failedVisuals = new();
        /// <summary>
        /// The remote counterparts of the local maps, keyed by asset name instead of by visual.
        /// </summary>
        private Dictionary<string, HolographicLoadingCard> remoteCards = new();
        private Dictionary<string, CardData> remoteCardData = new();
        private Dictionary<string, HolographicModelOrb> remoteOrbs = new();
        /// <summary>
        /// Cards and orbs that were deactivated and kept for reuse, so repeated runs do not
        /// instantiate new prefabs.
        /// </summary>
        private Stack<HolographicLoadingCard> cardPool = new();
        private Stack<HolographicModelOrb> orbPool = new();

        /// <summary>
        /// The card currently shown enlarged, if any. Every path that removes a card clears this
        /// field when it matches, so HighlightCard never shrinks a card that has been recycled.
        /// </summary>
        private HolographicLoadingCard highlightedCard;
        /// <summary>
        /// The size the highlighted card had before it was enlarged. The next highlight restores
        /// the card to this size.
        /// </summary>
        private Vector2 highlightedCardTargetSize;
        private int testCardCounter;
        /// <summary>
        /// Time of the next automatic highlight. It is first set when the first card spawns and
        /// then advanced by 5 to 10 seconds on each check.
        /// </summary>
        private float nextHighlightTime;
        /// <summary>
        /// Earliest time the next queued spawn action may run.
        /// </summary>
        private float nextSpawnTime;
        /// <summary>
        /// Deferred spawn and transition actions, run one per stagger interval by
        /// ProcessSpawnQueue.
        /// </summary>
        private Queue<Action> spawnQueue = new();
        /// <summary>
        /// Local visuals that started while MaxCards was reached. TrySpawnPending moves one of them
        /// into spawnQueue each time a slot frees.
        /// </summary>
        private Queue<AIVisualBase> pendingVisuals = new();
        /// <summary>
        /// Reused every physics step so no new list is allocated per step. RecalculateCardPositions
        /// rebuilds it, and the boundary and position steps read it.
        /// </summary>
        private List<CardData> cachedCardList = new();

        /// <summary>
        /// With a 0.05 s cap on the accumulator, one frame runs at most three 1/60 s physics steps,
        /// however long the frame took.
        /// </summary>
        private const float FixedTimeStep = 1f / 60f;
        private const float MaxAccumulator = 0.05f;
        private float timeAccumulator;
        private List<GenerationPipeline> subscribedPipelines = new();
        /// <summary>
        /// Set by Cleanup and cleared by OnGenerationBegin. It makes late pipeline events and
        /// remote calls no-ops, and it makes sure handlers are detached only once per run.
        /// </summary>
        private bool isCleanedUp;

        List<Action> ISubscriber.UnsubscribeActions { get; set; }

        private void Start()
        {
            // A game mode change clears all cards, orbs and subscriptions, whatever stage
            // generation has reached.
            SubscriptionTracker.Subscribe<GameModeType>(this, GameFlow.ModeChangedEvent, _ => Cleanup());
        }

        private void OnDestroy()
        {
            SubscriptionTracker.UnsubscribeAll(this);
        }

        /// <summary>
        /// Reuses a pooled card when one is available, and otherwise instantiates one under the
        /// card container. A pooled card is reactivated before it is returned.
        /// </summary>
        private HolographicLoadingCard GetCardFromPool()
        {
            if (cardPool.Count > 0)
            {
                var card = cardPool.Pop();
                card.gameObject.SetActive(true);
                return card;
            }
            return Instantiate(textureCardPrefab, textureCardContainer);
        }

        /// <summary>
        /// Null-tolerant. Killing the tweens first stops an unfinished scale or move tween from
        /// running on the card after it is reused.
        /// </summary>
        private void ReturnCardToPool(HolographicLoadingCard card)
        {
            if (card == null)
                return;
            card.transform.DOKill();
            card.gameObject.SetActive(false);
            cardPool.Push(card);
        }

        private HolographicModelOrb GetOrbFromPool()
        {
            if (orbPool.Count > 0)
            {
                var orb = orbPool.Pop();
                orb.gameObject.SetActive(true);
                return orb;
            }
            return Instantiate(modelOrbPrefab, modelOrbContainer);
        }

        private void ReturnOrbToPool(HolographicModelOrb orb)
        {
            if (orb == null)
                return;
            orb.transform.DOKill();
            orb.gameObject.SetActive(false);
            orbPool.Push(orb);
        }

        /// <summary>
        /// Starts a new run. Cleanup always runs first, so no card, orb or handler from an earlier
        /// run remains.
        /// </summary>
        public void OnGenerationBegin(bool isRemote = false)
        {
            Cleanup();

            // Cleanup leaves isCleanedUp set to true, so this must come after it, or every event
            // in the new run would be ignored.
            isCleanedUp = false;

            // Remote runs get no pipeline events; their content arrives through SpawnRemoteCard,
            // TransitionRemoteCardToOrb and SpawnRemoteOrb instead.
            if (!isRemote)
            {
                SubscribeToGenerationPipeline(CharacterGenerator.Obj.Pipeline);
                SubscribeToGenerationPipeline(ObjectGenerator.Obj.Pipeline);
            }

            if (textPanel != null)
            {
                textPanel.gameObject.SetActive(true);
                textPanel.AddText(CompanionManager.Obj.CompanionData.GamePrompt?.GameDescription);
            }
        }

        /// <summary>
        /// Each call adds the pipeline to subscribedPipelines and attaches all five handlers.
        /// Cleanup later detaches them from every pipeline in that list.
        /// </summary>
        public void SubscribeToGenerationPipeline(GenerationPipeline pipeline)
        {
            subscribedPipelines.Add(pipeline);
            pipeline.OnGenerationStarted += OnGenerationStarted;
            pipeline.OnProgress += OnProgress;
            pipeline.OnImageReady += OnImageReady;
            pipeline.OnMeshReady += OnMeshReady;
            pipeline.OnFailed += OnFailed;
        }

        /// <summary>
        /// Spawns a card for a new request, or queues it as pending when the combined card cap is
        /// reached. The spawn itself is deferred through spawnQueue to keep the stagger between
        /// cards.
        /// </summary>
        private void OnGenerationStarted(GenerationStartedEvent e)
        {
            if (isCleanedUp)
                return;

            var visual = e.Request.Visual;
            // A retried visual must not be swallowed by a failure recorded for an earlier attempt.
            failedVisuals.Remove(visual);

            // A visual held here waits in pendingVisuals until TrySpawnPending runs after a card
            // leaves.
            if (TotalCardCount >= MaxCards)
            {
                pendingVisuals.Enqueue(visual);
                return;
            }

            QueueSpawn(() => SpawnCard(visual));
        }

        /// <summary>
        /// Converts raw pipeline progress into the card's bar for its current stage and forwards
        /// the raw value to any orb.
        /// </summary>
        private void OnProgress(GenerationProgressEvent e)
        {
            // Progress for a request that already carries an image is ignored.
            if (isCleanedUp || e.Request.Image != null)
                return;

            if (generatedCards.TryGetValue(e.Request.Visual, out var card))
            {
                // Progress dropping below 0.3 while the card waits for a mesh is treated as a
                // restart. The card goes back to image mode and shows the description again.
                var stage = cardStages.GetValueOrDefault(e.Request.Visual, GenerationStage.Image);
                if (stage == GenerationStage.Mesh && e.Progress < 0.3f)
                {
                    cardStages[e.Request.Visual] = GenerationStage.Image;
                    card.StartImageGeneration(e.Request.Visual.Description);
                    textPanel.AddText($"Retrying generation for: {e.Request.Visual.Name}");
                }
                // The image stage covers raw progress 0 to 0.3, and the mesh stage covers 0.3 to
                // 0.8. For example, 0.15 in the image stage shows 0.5, and 0.55 in the mesh stage
                // shows (0.55 - 0.3) / 0.5 = 0.5. Values outside those ranges clamp to 0 or 1.
                var progress = cardStages.GetValueOrDefault(e.Request.Visual, GenerationStage.Image) == GenerationStage.Image
                    ? Mathf.Clamp01(e.Progress / 0.3f)
                    : Mathf.Clamp01((e.Progress - 0.3f) / 0.5f);
                card.SetLoadingProgress(progress);
            }
            if (generatedOrbs.TryGetValue(e.Request.Visual, out var orb))
            {
                orb.SetLoadingProgress(e.Progress);
            }
        }

        /// <summary>
        /// Shows the generated image on the local card and switches its progress mapping to the
        /// mesh stage. Requests without a card are ignored.
        /// </summary>
        private void OnImageReady(GenerationImageReadyEvent e)
        {
            if (isCleanedUp)
                return;

            if (generatedCards.TryGetValue(e.Request.Visual, out var card))
            {
                card.OnImageReady(e.Image?.ToTexture2D());
                cardStages[e.Request.Visual] = GenerationStage.Mesh;
                textPanel.AddText($"Image ready for: {e.Request.Visual.Name}");
            }
        }

        /// <summary>
        /// Either turns an existing card into an orb, or stores an inactive mesh copy for a card
        /// that has not spawned yet.
        /// </summary>
        private void OnMeshReady(GenerationMeshReadyEvent e)
        {
            // When MaxOrbs local orbs exist, the event is dropped: no orb is made and no copy is
            // kept.
            if (isCleanedUp || generatedOrbs.Count >= MaxOrbs)
                return;

            var visual = e.Request.Visual;
            var meshObj = e.GeneratedObj as GameObject;

            // Removing the card from every map right away frees its slot before the queued
            // transition runs, so a pending visual can take it.
            if (generatedCards.Remove(visual, out var card))
            {
                cardData.Remove(visual);
                cardStages.Remove(visual);
                if (highlightedCard == card)
                    highlightedCard = null;

                TransitionCardToOrb(card, visual, meshObj);
                textPanel.AddText($"Model ready for: {visual.Name}");
                TrySpawnPending();
            }
            else if (meshObj != null)
            {
                // Card hasn't been spawned yet, store a copy for later
                var meshCopy = Instantiate(meshObj);
                meshCopy.SetActive(false);
                // A newer mesh for the same visual replaces the older stored copy, which is
                // destroyed so only one copy per visual is kept.
                if (pendingOrbMeshes.Remove(visual, out var oldCopy) && oldCopy != null)
                    Destroy(oldCopy);
                pendingOrbMeshes[visual] = meshCopy;
            }
        }

        /// <summary>
        /// Removes a failed local card with a glitch and a shrink, or records the failure when no
        /// card exists yet.
        /// </summary>
        private void OnFailed(GenerationFailedEvent e)
        {
            if (isCleanedUp)
                return;

            if (generatedCards.Remove(e.Request.Visual, out var card))
            {
                cardData.Remove(e.Request.Visual);
                cardStages.Remove(e.Request.Visual);
                if (highlightedCard == card)
                    highlightedCard = null;

                // The card leaves the maps before it shrinks, so the physics loop and highlighting
                // no longer see it while it animates out.
                card.TriggerGlitch(1f, 0.5f);

                var rect = card.GetComponent<RectTransform>();
                rect.DOKill();
                // The card goes back to the pool, and a pending visual is offered the freed slot,
                // only after the shrink finishes.
                rect.DOScale(0f, cardSpawnDuration).SetEase(Ease.InBack).OnComplete(() =>
                {
                    ReturnCardToPool(card);
                    TrySpawnPending();
                });

                textPanel.AddText($"Generation failed for: {e.Request.Visual.Name}");
            }
            else
            {
                // Lets a SpawnCard action that is still queued for this visual skip spawning.
                failedVisuals.Add(e.Request.Visual);
            }
        }

        /// <summary>
        /// Recycles every tracked card and orb and destroys stored mesh copies. It also clears all
        /// maps and queues, hides the text panel, and detaches pipeline handlers the first time it
        /// runs after OnGenerationBegin. unlockOrientation only adds a call to MobileUtils.
        /// </summary>
        public void Cleanup(bool unlockOrientation = false)
        {
            if (unlockOrientation)
            {
                MobileUtils.UnlockOrientation();
            }

            foreach (var card in generatedCards.Values)
            {
                ReturnCardToPool(card);
            }
            foreach (var card in remoteCards.Values)
            {
                ReturnCardToPool(card);
            }
            foreach (var orb in generatedOrbs.Values)
            {
                ReturnOrbToPool(orb);
            }
            foreach (var orb in remoteOrbs.Values)
            {
                ReturnOrbToPool(orb);
            }
            foreach (var meshCopy in pendingOrbMeshes.Values)
            {
                if (meshCopy != null)
                    Destroy(meshCopy);
            }
            generatedCards.Clear();
            generatedOrbs.Clear();
            cardData.Clear();
            cardStages.Clear();
            pendingOrbMeshes.Clear();
            failedVisuals.Clear();
            remoteCards.Clear();
            remoteCardData.Clear();
            remoteOrbs.Clear();
            highlightedCard = null;
            spawnQueue.Clear();
            // Deactivates every child of both containers. This includes cards and orbs that were
            // already removed from the maps and are still animating toward the pool.
            if (textureCardContainer != null)
            {
                foreach (Transform card in textureCardContainer)
                {
                    card.gameObject.SetActive(false);
                }
            }
            if (modelOrbContainer != null)
            {
                foreach (Transform orb in modelOrbContainer)
                {
                    orb.gameObject.SetActive(false);
                }
            }
            pendingVisuals.Clear();
            if (textPanel != null)
            {
                textPanel.gameObject.SetActive(false);
            }

            // Clearing state above is repeated on every call. Detaching handlers happens only once
            // per run, because subscribedPipelines is emptied at the end.
            if (isCleanedUp)
            {
                return;
            }

            isCleanedUp = true;

            foreach (var pipeline in subscribedPipelines)
            {
                pipeline.OnGenerationStarted -= OnGenerationStarted;
                pipeline.OnProgress -= OnProgress;
                pipeline.OnImageReady -= OnImageReady;
                pipeline.OnMeshReady -= OnMeshReady;
                pipeline.OnFailed -= OnFailed;
            }
            subscribedPipelines.Clear();
        }

        /// <summary>
        /// Queues at most one spawn per call, so pending cards still appear one stagger interval
        /// apart. Visuals that already have a card are dequeued and dropped without a spawn.
        /// </summary>
        private void TrySpawnPending()
        {
            while (pendingVisuals.Count > 0 && TotalCardCount < MaxCards)
            {
                var next = pendingVisuals.Dequeue();
                if (!generatedCards.ContainsKey(next))
                {
                    QueueSpawn(() => SpawnCard(next));
                    return; // one card per call to maintain stagger
                }
            }
        }

        private void QueueSpawn(Action spawnAction)
        {
            spawnQueue.Enqueue(spawnAction);
        }

        /// <summary>
        /// Called every frame. It runs at most one queued action, then blocks the queue for
        /// SpawnStaggerDelay seconds. Actions that stay queued run in the order they were queued.
        /// </summary>
        private void ProcessSpawnQueue()
        {
            if (spawnQueue.Count == 0 || Time.time < nextSpawnTime)
                return;

            var spawnAction = spawnQueue.Dequeue();
            spawnAction?.Invoke();

            // The delay is measured from when the action ran, not from when it was queued.
            nextSpawnTime = Time.time + SpawnStaggerDelay;
        }

        #region Card Logic

        /// <summary>
        /// Runs from spawnQueue, so time has passed since the request. Failure, capacity and
        /// duplicates are all checked again here.
        /// </summary>
        private void SpawnCard(AIVisualBase visual)
        {
            // A visual whose generation failed while this action waited spawns no card; the
            // slot goes to the next pending visual.
            if (failedVisuals.Remove(visual))
            {
                TrySpawnPending();
                return;
            }

            if (TotalCardCount >= MaxCards)
            {
                pendingVisuals.Enqueue(visual);
                return;
            }

            // A card for this visual may already exist, for example from a pending entry queued
            // twice.
            if (generatedCards.ContainsKey(visual))
                return;

            // SpawnCardCore only creates and animates the card. This method decides which maps the
            // card joins.
            var (card, data) = SpawnCardCore(visual is AIVisualCharacter);

            // If the mesh arrived first, the new card turns straight into an orb and never joins
            // generatedCards, so it takes no card slot.
            if (pendingOrbMeshes.Remove(visual, out var mesh))
            {
                TransitionCardToOrb(card, visual, mesh, meshAlreadyCopied: true);
                textPanel?.AddText($"Model ready for: {visual.Name}");
            }
            else
            {
                generatedCards.Add(visual, card);
                cardStages[visual] = GenerationStage.Image;
                card.StartImageGeneration(visual.Description);
                cardData[visual] = data;
                textPanel?.AddText($"Generation started for: {visual.Name}");
            }
        }

        /// <summary>
        /// Updates the image in place when a card for this asset already exists. Otherwise it
        /// queues a new card. Requests that arrive when the cap is reached are dropped, not held as
        /// pending.
        /// </summary>
        public void SpawnRemoteCard(string assetName, Texture2D texture, bool isCharacter)
        {
            if (isCleanedUp)
                return;

            if (remoteCards.TryGetValue(assetName, out var existingCard))
            {
                existingCard.OnImageReady(texture);
                return;
            }

            if (TotalCardCount >= MaxCards)
                return;

            QueueSpawn(() => DoSpawnRemoteCard(assetName, texture, isCharacter));
        }

        /// <summary>
        /// The queued half of SpawnRemoteCard. The remote card is given its texture right away,
        /// with no progress phase.
        /// </summary>
        private void DoSpawnRemoteCard(string assetName, Texture2D texture, bool isCharacter)
        {
            if (isCleanedUp)
                return;

            // Re-check guards since time may have passed since queuing
            if (remoteCards.TryGetValue(assetName, out var existingCard))
            {
                existingCard.OnImageReady(texture);
                return;
            }

            if (TotalCardCount >= MaxCards)
                return;

            var (card, data) = SpawnCardCore(isCharacter);
            remoteCards[assetName] = card;
            card.OnImageReady(texture);
            remoteCardData[assetName] = data;
        }

        /// <summary>
        /// Removes the remote card at once and queues its orb. If no card exists for the name, an
        /// orb is spawned on its own instead.
        /// </summary>
        public void TransitionRemoteCardToOrb(string assetName, GameObject mesh, bool isCharacter)
        {
            if (isCleanedUp)
                return;

            if (remoteCards.Remove(assetName, out var card))
            {
                remoteCardData.Remove(assetName);
                if (highlightedCard == card)
                    highlightedCard = null;

                var rect = card.GetComponent<RectTransform>();
                // Completing the card's tweens puts it at full scale before the shrink-to-orb
                // animation starts.
                rect.DOKill(complete: true);
                rect.localScale = Vector3.one;

                // Unlike the local path, the given mesh is used directly rather than copied, and
                // it is only deactivated until the orb shows it.
                var displayMesh = mesh;
                if (displayMesh != null)
                    displayMesh.SetActive(false);
                QueueSpawn(() => DoTransitionRemoteCardToOrb(assetName, card, displayMesh, isCharacter));
            }
            else
            {
                // Card hasn't appeared yet, spawn orb directly
                SpawnRemoteOrb(assetName, mesh, isCharacter);
            }
        }

        /// <summary>
        /// Replaces any orb already held under this asset name, then registers the new orb under
        /// that name. When the orb has drifted, it is sent upward off-screen only if it is still
        /// the one tracked for that name.
        /// </summary>
        private void DoTransitionRemoteCardToOrb(string assetName, HolographicLoadingCard card, GameObject displayCopy, bool isCharacter)
        {
            if (card == null)
            {
                return;
            }

            // Clean up any previous orb for this key so we don't leak it
            if (remoteOrbs.Remove(assetName, out var oldOrb))
            {
                ReturnOrbToPool(oldOrb);
            }

            HolographicModelOrb orb = null;
            // The callback refers to orb through the closure. It runs only after the orb's tweens
            // finish, which is after the assignment below has happened.
            orb = AnimateCardToOrb(card, displayCopy, isCharacter, () =>
            {
                if (orb != null && remoteOrbs.ContainsValue(orb))
                {
                    AnimateRemoteOrbOffScreen(assetName, Vector3.up);
                }
            });

            remoteOrbs[assetName] = orb;
        }

        /// <summary>
        /// Queues an orb that appears without a card, for remote meshes whose card never showed or
        /// was already gone.
        /// </summary>
        public void SpawnRemoteOrb(string meshKey, GameObject mesh, bool isCharacter)
        {
            if (isCleanedUp)
                return;

            var displayMesh = mesh;
            if (displayMesh != null)
                displayMesh.SetActive(false);
            QueueSpawn(() => DoSpawnRemoteOrbDirectly(meshKey, displayMesh, isCharacter));
        }

        /// <summary>
        /// Places the orb at a random spot in the card area, or near the avatar. It then scales the
        /// orb in, lets it drift forward and bob, and finally sends it off-screen. Any earlier orb
        /// under the same key is recycled.
        /// </summary>
        private void DoSpawnRemoteOrbDirectly(string meshKey, GameObject displayCopy, bool isCharacter)
        {
            if (isCleanedUp)
            {
                return;
            }

            var orb = GetOrbFromPool();
            var orbTransform = orb.transform;

            // Spawn at a random position in the card container area
            var spawnWorldPos = Vector3.zero;
            // GetRandomPosition returns container-local coordinates. TransformPoint turns them
            // into the world position the orb uses.
            if (textureCardContainer != null)
            {
                var containerRect = textureCardContainer.GetComponent<RectTransform>();
                if (containerRect != null)
                {
                    // Use a reasonable card size estimate for position calculation
                    var cardSizeEstimate = new Vector2(250f, 250f);
                    var localPos = GetRandomPosition(cardSizeEstimate);
                    // Convert local container position to world position
                    var localPos3D = new Vector3(localPos.x, localPos.y, 0f);
                    spawnWorldPos = containerRect.TransformPoint(localPos3D);
                }
            }

            // Fallback: spawn near avatar if no container
            if (spawnWorldPos == Vector3.zero)
            {
                // Reached when there is no container, and also whenever the computed point is
                // exactly the world origin. The orb is then placed 1.5 units in front of the
                // avatar, 1 unit up, and up to 0.5 units to either side.
                var avatar = CompanionManager.Obj.Avatar;
                if (avatar != null)
                {
                    spawnWorldPos = avatar.transform.position +
                                   avatar.transform.forward * 1.5f +
                                   avatar.transform.right * UnityEngine.Random.Range(-0.5f, 0.5f) +
                                   Vector3.up * 1f;
                }
            }

            orbTransform.position = spawnWorldPos;
            orbTransform.localScale = Vector3.zero;

            // Only one orb is kept per key. The earlier one goes back to the pool.
            if (remoteOrbs.Remove(meshKey, out var oldOrb))
            {
                ReturnOrbToPool(oldOrb);
            }
            remoteOrbs[meshKey] = orb;

            if (displayCopy != null)
                orb.DisplayModel(displayCopy, true, isCharacter);

            // Drift and bob start only once the scale-in ends. Drift moves the orb 0.3 to 1.3
            // units along world forward, plus any sideways push from GetOrbLateralOffset.
            orbTransform.DOScale(1f, orbSpawnDuration).SetEase(Ease.OutBack).OnComplete(() =>
            {
                var anchorPos = orbTransform.localPosition;
                var moveDistance = UnityEngine.Random.value + 0.3f;
                var moveOffset = Vector3.forward * moveDistance + GetOrbLateralOffset(orbTransform.position, moveDistance);
                orbTransform.DOMove(orbTransform.position + moveOffset, orbDisplayDuration)
                    .SetEase(Ease.OutBack)
                    .OnComplete(() =>
                    {
                        // Ensure orb hasn't been returned to pool before animating off-screen
                        if (orb != null && remoteOrbs.ContainsValue(orb))
                        {
                            AnimateRemoteOrbOffScreen(meshKey, Vector3.up);
                        }
                    });

                // An endless yoyo on local Y. Each leg lasts orbFloatDuration / 4, which is 0.25 s
                // with the default of 1.
                orbTransform.DOLocalMoveY(anchorPos.y + orbFloatAmount, orbFloatDuration / 4f)
                    .SetEase(Ease.InOutSine)
                    .SetLoops(-1, LoopType.Yoyo);
            });
        }

        /// <summary>
        /// Does nothing for unknown keys. Otherwise it untracks the orb first, so later calls and
        /// drift callbacks for the same key see nothing. It then finishes current tweens and flies
        /// the orb 10 units in the given direction before pooling it.
        /// </summary>
        private void AnimateRemoteOrbOffScreen(string meshKey, Vector3 direction)
        {
            if (!remoteOrbs.TryGetValue(meshKey, out var orb))
            {
                return;
            }
            remoteOrbs.Remove(meshKey);
            var orbTransform = orb.transform;
            orbTransform.DOKill(complete: true);
            var targetPos = orbTransform.position + direction * 10f;
            orbTransform.DOMove(targetPos, orbSpawnDuration)
                .SetEase(Ease.InQuad)
                .OnComplete(() =>
                {
                    ReturnOrbToPool(orb);
                });
        }

        /// <summary>
        /// Cards that have started turning into orbs, or are shrinking after a failure, are already
        /// out of both maps and do not count.
        /// </summary>
        private int TotalCardCount => generatedCards.Count + remoteCards.Count;

        /// <summary>
        /// Creates and animates a card of random size at a free spot, and returns it with its
        /// physics data. The caller must add both to the right maps.
        /// </summary>
        private (HolographicLoadingCard card, CardData data) SpawnCardCore(bool isCharacter)
        {
            // The first card of a batch hides the prompt text and schedules the first automatic
            // highlight 5 to 10 seconds later.
            if (TotalCardCount == 0)
            {
                if (textPanel != null)
                {
                    textPanel.gameObject.SetActive(false);
                }
                nextHighlightTime = Time.time + UnityEngine.Random.Range(5f, 10f);
            }

            var card = GetCardFromPool();
            var rect = card.GetComponent<RectTransform>();

            // Use weighted random size - more cards will be smaller
            var size = GetWeightedRandomCardSize();
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x);
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.y);

            // Starting at zero scale lets AnimateCardSpawn grow the card into place.
            rect.localScale = Vector3.zero;

            var position = GetRandomPosition(size);
            rect.anchoredPosition = position;

            var data = new CardData
            {
                rectTransform = rect,
                position = position,
                targetPosition = position,
                velocity = Vector2.zero,
                isCharacter = isCharacter,
                spawnTime = Time.time
            };

            // Starts the scale-in at once. Only the decision to spawn is staggered, not the
            // animation.
            AnimateCardSpawn(card, rect);

            return (card, data);
        }

        /// <summary>
        /// Gets a card size weighted toward smaller cards (about two thirds small),
        /// either wider than tall or taller than wide with equal chance.
        /// </summary>
        private Vector2 GetWeightedRandomCardSize()
        {
            // 66.7% chance small (0-0.5), otherwise large (0.5-1)
            var sizeFactor = UnityEngine.Random.value < 0.667f
                ? UnityEngine.Random.Range(0f, 0.5f)
                : UnityEngine.Random.Range(0.5f, 1f);

            // Example with the default bounds and sizeFactor 0.25: Lerp(100, 600, 0.25) = 225.
            // This branch gives 225 x 168.75, and the other branch gives 168.75 x 225.
            if (UnityEngine.Random.value < 0.5f)
            {
                var width = Mathf.Lerp(cardSizeMin.x, cardSizeMax.x, sizeFactor);
                var height = width * 0.75f; // 25% shorter
                return new Vector2(width, height);
            }

            // Taller than wide
            var size = Mathf.Lerp(cardSizeMin.y, cardSizeMax.y, sizeFactor);
            return new Vector2(size * 0.75f, size);
        }

        /// <summary>
        /// The spawn queue runs every frame. Physics and auto-highlight run only while at least one
        /// card exists.
        /// </summary>
        private void Update()
        {
            ProcessSpawnQueue();

            if (TotalCardCount > 0)
            {
                // Leftover time carries into the next frame, so the simulation steps at 60 Hz
                // whatever the frame rate, up to the cap.
                timeAccumulator = Mathf.Min(timeAccumulator + Time.deltaTime, MaxAccumulator);

                // RecalculateCardPositions must run first in each step because it rebuilds
                // cachedCardList, which the boundary and position steps then use.
                while (timeAccumulator >= FixedTimeStep)
                {
                    RecalculateCardPositions();
                    ApplyCardBoundaryForce();
                    UpdateCardPositions();
                    timeAccumulator -= FixedTimeStep;
                }

                CheckAutoHighlight();
            }
        }

        /// <summary>
        /// Every 5 to 10 seconds, enlarges one card. Local character cards are chosen first, then
        /// any local card, then a remote card. The next time is rescheduled even when nothing is
        /// highlighted.
        /// </summary>
        private void CheckAutoHighlight()
        {
            if (Time.time < nextHighlightTime || TotalCardCount == 0)
            {
                return;
            }

            // Prefer highlighting character cards
            var characterCards = cardData
                .Where(kvp => kvp.Value.isCharacter && generatedCards.ContainsKey(kvp.Key))
                .ToList();

            HolographicLoadingCard cardToHighlight = null;

            if (characterCards.Count > 0)
            {
                // Highlight a random character card
                var randomCharacter = characterCards[UnityEngine.Random.Range(0, characterCards.Count)];
                generatedCards.TryGetValue(randomCharacter.Key, out cardToHighlight);
            }
            else if (generatedCards.Count > 0)
            {
                // Fallback: highlight any generated card
                var cardsList = generatedCards.Values.ToList();
                cardToHighlight = cardsList[UnityEngine.Random.Range(0, cardsList.Count)];
            }
            else if (remoteCards.Count > 0)
            {
                var remoteCardsList = remoteCards.Values.ToList();
                cardToHighlight = remoteCardsList[UnityEngine.Random.Range(0, remoteCardsList.Count)];
            }

            if (cardToHighlight != null)
            {
                HighlightCard(cardToHighlight);
            }

            // Set next highlight time (5-10 seconds random delay)
            nextHighlightTime = Time.time + UnityEngine.Random.Range(5f, 10f);
        }

        /// <summary>
        /// Collects only data whose card is still tracked. Data left without a card never enters
        /// the physics step.
        /// </summary>
        private void BuildCachedCardList()
        {
            cachedCardList.Clear();
            foreach (var kvp in cardData)
            {
                if (generatedCards.ContainsKey(kvp.Key))
                    cachedCardList.Add(kvp.Value);
            }
            foreach (var kvp in remoteCardData)
            {
                if (remoteCards.ContainsKey(kvp.Key))
                    cachedCardList.Add(kvp.Value);
            }
        }

        /// <summary>
        /// Refreshes the shared card list and hands it to UIPhysicsSystem with this component's
        /// tuning values and the fixed step.
        /// </summary>
        private void RecalculateCardPositions()
        {
            if (TotalCardCount == 0)
            {
                return;
            }

            BuildCachedCardList();

            UIPhysicsSystem.RecalculatePositions(
                cachedCardList, FixedTimeStep, cardMargin, repulsionStrength,
                restForceThreshold, restVelocityThreshold, cardDamping,
                maxCardVelocity, spawnImmunityDuration: spawnImmunityDuration,
                centerAttractionStrength: centerAttractionStrength);
        }

        /// <summary>
        /// Moves cards using the list built by RecalculateCardPositions earlier in the same step.
        /// </summary>
        private void UpdateCardPositions()
        {
            UIPhysicsSystem.UpdatePositions(cachedCardList, FixedTimeStep, positionSmoothSpeed, restVelocityThreshold);
        }

        /// <summary>
        /// Skipped when there is no container RectTransform. The other physics steps still run.
        /// </summary>
        private void ApplyCardBoundaryForce()
        {
            if (textureCardContainer == null)
            {
                return;
            }

            var containerRect = textureCardContainer.GetComponent<RectTransform>();
            if (containerRect == null)
            {
                return;
            }

            UIPhysicsSystem.ApplyBoundaryForce(cachedCardList, FixedTimeStep, containerRect, boundaryForceStrength);
        }

        /// <summary>
        /// Returns a position in the container's local space that tries to avoid overlap, or
        /// Vector2.zero when there is no container RectTransform. Only local cards are passed as
        /// obstacles; remote cards are not.
        /// </summary>
        private Vector2 GetRandomPosition(Vector2 cardSize)
        {
            if (textureCardContainer == null)
            {
                return Vector2.zero;
            }

            var containerRect = textureCardContainer.GetComponent<RectTransform>();
            if (containerRect == null)
            {
                return Vector2.zero;
            }

            // Use existing cards, not pending ones
            var existingCardData = new List<CardData>();
            foreach (var kvp in cardData)
            {
                if (generatedCards.ContainsKey(kvp.Key))
                {
                    existingCardData.Add(kvp.Value);
                }
            }

            // maxSpawnAttempts limits how many positions UIPositionUtils may try.
            return UIPositionUtils.GetRandomNonOverlappingPosition(containerRect, cardSize, existingCardData, cardMargin, maxSpawnAttempts);
        }

        /// <summary>
        /// Resets scale to zero if needed, then grows the card to full size with an overshoot.
        /// </summary>
        private void AnimateCardSpawn(HolographicLoadingCard card, RectTransform rect)
        {
            if (rect.localScale != Vector3.zero)
            {
                rect.localScale = Vector3.zero;
            }

            // Scale up with OutBack easing for spawn
            rect.DOScale(Vector3.one, cardSpawnDuration).SetEase(Ease.OutBack);
        }

        /// <summary>
        /// Finishes the card's running tweens and prepares an inactive mesh object for the orb. The
        /// orb creation itself is queued. Pass meshAlreadyCopied only for objects this class
        /// already copied, such as entries from pendingOrbMeshes, so no second copy is made.
        /// </summary>
        private void TransitionCardToOrb(HolographicLoadingCard card, AIVisualBase visual, GameObject mesh, bool meshAlreadyCopied = false)
        {
            var rect = card.GetComponent<RectTransform>();
            rect.DOKill(complete: true);
            rect.localScale = Vector3.one;

            // Without the copy flag, the orb gets its own instance of the event's mesh. A null
            // mesh produces an orb with no model.
            var displayCopy = meshAlreadyCopied
                ? mesh
                : (mesh != null ? Instantiate(mesh) : null);
            if (displayCopy != null)
                displayCopy.SetActive(false);
            QueueSpawn(() => DoTransitionCardToOrb(card, visual, displayCopy));
        }

        /// <summary>
        /// The queued half of TransitionCardToOrb. It returns early if the card object has been
        /// destroyed, otherwise it creates the orb. Once the orb finishes drifting, it is sent
        /// upward off-screen, but only if it is still tracked.
        /// </summary>
        private void DoTransitionCardToOrb(HolographicLoadingCard card, AIVisualBase visual, GameObject displayCopy)
        {
            if (card == null)
            {
                return;
            }

            var isCharacter = visual is AIVisualCharacter;
            HolographicModelOrb orb = null;
            orb = AnimateCardToOrb(card, displayCopy, isCharacter, () =>
            {
                if (orb != null && generatedOrbs.ContainsValue(orb))
                {
                    AnimateOrbOffScreen(visual, Vector3.up);
                }
            });

            // The visual must not already be a key in generatedOrbs, because Dictionary.Add throws
            // on a duplicate key.
            generatedOrbs.Add(visual, orb);
        }

        /// <summary>
        /// Shared by the local and remote paths. It starts the orb at the card's world position and
        /// shrinks the card away while the orb scales in. The orb is returned before any tween
        /// finishes, so the caller can register it before onFinished runs.
        /// </summary>
        private HolographicModelOrb AnimateCardToOrb(HolographicLoadingCard card, GameObject displayCopy, bool isCharacter, Action onFinished)
        {
            var rect = card.GetComponent<RectTransform>();
            var orb = GetOrbFromPool();
            var orbTransform = orb.transform;
            orbTransform.position = card.transform.position;
            orbTransform.localScale = Vector3.zero;

            if (displayCopy != null)
                orb.DisplayModel(displayCopy, true, isCharacter);

            // onFinished fires when the forward drift completes, which is about orbSpawnDuration +
            // orbDisplayDuration after this call, unless the tweens are killed first.
            orbTransform.DOScale(1f, orbSpawnDuration).SetEase(Ease.OutBack).OnComplete(() =>
            {
                var anchorPos = orbTransform.localPosition;
                var moveDistance = UnityEngine.Random.value + 0.3f;
                var moveOffset = Vector3.forward * moveDistance + GetOrbLateralOffset(orbTransform.position, moveDistance);
                orbTransform.DOMove(orbTransform.position + moveOffset, orbDisplayDuration)
                    .SetEase(Ease.OutBack)
                    .OnComplete(() => onFinished?.Invoke());

                orbTransform.DOLocalMoveY(anchorPos.y + orbFloatAmount, orbFloatDuration / 4f)
                    .SetEase(Ease.InOutSine)
                    .SetLoops(-1, LoopType.Yoyo);
            });

            // The card shrinks at the same time and returns to the pool when the shrink ends.
            rect.DOScale(0f, cardSpawnDuration).SetEase(Ease.InQuad).OnComplete(() =>
            {
                ReturnCardToPool(card);
            });

            return orb;
        }

        /// <summary>
        /// Enlarges a card to 1.5 times the maximum card size, moves it toward the container
        /// centre, and makes the avatar look at it and reach for it. The card highlighted before is
        /// shrunk back and loses its isHighlighted flag.
        /// </summary>
        private void HighlightCard(HolographicLoadingCard card)
        {
            if (card == null || card == highlightedCard)
                return;

            // The size is read before any tween changes it, so the card can later be restored to
            // this value.
            var cardRect = card.GetComponent<RectTransform>();
            var cardSize = cardRect.sizeDelta;

            // Get AIVisualBase associated with this card
            var cardVisual = generatedCards.FirstOrDefault(kvp => kvp.Value == card).Key;
            CardData cardDataRef = null;
            if (cardVisual != null)
            {
                cardData.TryGetValue(cardVisual, out cardDataRef);
            }
            else
            {
                var remoteKey = remoteCards.FirstOrDefault(kvp => kvp.Value == card).Key;
                if (remoteKey != null)
                {
                    remoteCardData.TryGetValue(remoteKey, out cardDataRef);
                }
            }

            // If there's a previously highlighted card, shrink it back to normal size
            if (highlightedCard != null)
            {
                var previousVisual = generatedCards.FirstOrDefault(kvp => kvp.Value == highlightedCard).Key;
                CardData prevCardData = null;
                if (previousVisual != null)
                {
                    cardData.TryGetValue(previousVisual, out prevCardData);
                }
                else
                {
                    var remoteKey = remoteCards.FirstOrDefault(kvp => kvp.Value == highlightedCard).Key;
                    if (remoteKey != null)
                    {
                        remoteCardData.TryGetValue(remoteKey, out prevCardData);
                    }
                }

                if (prevCardData != null)
                {
                    prevCardData.isHighlighted = false;
                }

                // The shrink goes back to the size stored when that card was highlighted. A card
                // removed in the meantime was already cleared from highlightedCard and is skipped.
                var previousRect = highlightedCard.GetComponent<RectTransform>();
                previousRect.DOKill();
                // Shrink back to normal size
                DOTween.To(() => previousRect.sizeDelta, x => previousRect.sizeDelta = x, highlightedCardTargetSize, highlightDuration).SetEase(Ease.InOutQuad);
            }

            // Mark this card as highlighted (protected from being pushed)
            if (cardDataRef != null)
            {
                cardDataRef.isHighlighted = true;
            }

            // With the default cardSizeMax of 600 x 600, the target is 900 x 900.
            var targetSize = new Vector2(cardSizeMax.x * 1.5f, cardSizeMax.y * 1.5f);

            CompanionManager.Obj.Avatar.SetLookAtTarget(card.transform);

            var focusTime = 0.5f;
            var cardMoveDuration = highlightDuration;
            var buffer = 0.3f;
            var blendDuration = 0.5f;
            // The card's resize and move to local position zero start only in the callback passed
            // to ReachToTarget. The card grows only once the avatar calls it back.
            CompanionManager.Obj.Avatar.ReachToTarget(card.transform, focusTime, cardMoveDuration + buffer, blendDuration, () => {
                cardRect.DOKill();
                DOTween.To(() => cardRect.sizeDelta, x => cardRect.sizeDelta = x, targetSize, cardMoveDuration).SetEase(Ease.InOutQuad);
                cardRect.DOLocalMove(Vector2.zero, cardMoveDuration).SetEase(Ease.InOutQuad);
            });

            // Track this as the highlighted card
            highlightedCard = card;
            // Recorded now, before the callback runs, so the next highlight treats this card as
            // the current one.
            highlightedCardTargetSize = cardSize;
        }

        /// <summary>
        /// Returns a sideways push along world X that keeps an orb moving along world Z from
        /// passing within orbClipRadius of the avatar, or zero. For example: orb at (0,1,0), avatar
        /// at (0.05,0,0.5), distance 0.8, radius 0.15. Then projectedZ = 0.5, which lies within 0
        /// to 0.8, and the sideways distance is 0.05, so the push is 0.1 away from the avatar:
        /// (-0.1,0,0).
        /// </summary>
        private Vector3 GetOrbLateralOffset(Vector3 orbPosition, float moveDistance)
        {
            var avatarPos = CompanionManager.Obj.Avatar.transform.position;
            var toAvatar = avatarPos - orbPosition;
            toAvatar.y = 0f; // flatten to horizontal plane

            // Distance the bob animation will travel along forward (Z)
            var forwardTravel = moveDistance;

            // Project avatar position onto the Z travel axis
            var projectedZ = Vector3.Dot(toAvatar, Vector3.forward);

            // If avatar isn't along the travel path, no offset needed
            if (projectedZ < 0f || projectedZ > forwardTravel)
            {
                return Vector3.zero;
            }

            // Perpendicular (lateral) distance from the avatar to the Z travel line
            var perpendicularDistSq = toAvatar.sqrMagnitude - (projectedZ * projectedZ);
            // Clamping at zero keeps Sqrt off small negative values caused by floating-point
            // rounding.
            var perpendicularDist = Mathf.Sqrt(Mathf.Max(0f, perpendicularDistSq));

            if (perpendicularDist > orbClipRadius)
            {
                return Vector3.zero;
            }

            // How much we need to push the orb sideways to clear the avatar
            var pushAmount = orbClipRadius - perpendicularDist;

            // Push in whatever horizontal direction moves us away from the avatar
            var lateralSign = toAvatar.x > 0f ? -1f : 1f;
            return Vector3.right * (lateralSign * pushAmount);
        }

        /// <summary>
        /// The local counterpart of AnimateRemoteOrbOffScreen. It untracks the orb and flies it 10
        /// units in the given direction before pooling it.
        /// </summary>
        private void AnimateOrbOffScreen(AIVisualBase visual, Vector3 direction)
        {
            if (!generatedOrbs.TryGetValue(visual, out var orb))
            {
                return;
            }
            generatedOrbs.Remove(visual);
            // Tweens are killed without completing, so the fly-off starts from wherever the drift
            // and bob left the orb.
            orb.transform.DOKill();
            var targetPos = orb.transform.position + direction * 10f;
            orb.transform.DOMove(targetPos, orbSpawnDuration).SetEase(Ease.InQuad).OnComplete(() =>
            {
                ReturnOrbToPool(orb);
            });
        }

        #endregion

        /// <summary>
        /// Image while a card waits for its picture, and Mesh once OnImageReady has run. OnProgress
        /// uses it to choose the progress range to show.
        /// </summary>
        private enum GenerationStage
        {
            Image = 0,
            Mesh = 1,
        }
    }
}
