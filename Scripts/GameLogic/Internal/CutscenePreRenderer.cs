#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using AILib;

namespace GameLogic.Internal
{
	/// <summary>
	/// Pre-renders cutscene assets (images, videos, voice overs) before they are needed during gameplay.
	/// 
	/// TWO-PHASE STRATEGY:
	/// Phase 1 (Essential): Renders the opening event cutscene + cutscenes on initially open steps
	///   (steps with no required dependencies). Sequential (one at a time, order preserved).
	///   The ready-to-start callback fires once this phase completes.
	/// Phase 2 (Background): Runs after the essential phase completes. Renders everything else
	///   within range, sequentially, while the player plays.
	///
	/// PRIORITY:
	/// - Essential: opening cutscene + initially open step cutscenes (steps with no requirements)
	/// - Background: everything else within range (dependent steps, branch option cutscenes)
	///
	/// KEY INSIGHT: "Pre-rendered" means all media for an element has been successfully generated
	/// and its cached asset paths are set (see CutsceneRenderState).
	/// Pre-rendering is an optimisation to enhance player experience by anticipating player actions,
	/// and so avoiding unnecessary waits.
	/// </summary>
	static class CutscenePreRenderer
	{
		/// <summary>
		/// Set only once there is work to do, and cleared when both phases finish or the session
		/// throws; the early-return paths never touch it.
		/// </summary>
		static bool isPreRendering = false;
		/// <summary>
		/// Names currently queued or rendering, shared across overlapping sessions. An entry is
		/// removed by RenderAsync's finally, or by PreRenderAllAsync's catch when its session
		/// throws before the ready signal.
		/// </summary>
		static HashSet<string> renderingInProgress = new HashSet<string>();

		/// <summary>Max number of steps from an open step to pre-render cutscenes for.</summary>
		const int MaxStepsFromOpen = 4;


		/// <summary>
		/// Read on every access, so toggling the debug option takes effect mid-session.
		/// </summary>
		static bool LogCutscenes => GameConfig.Obj.DebugOpts.Cutscenes;

		/// <summary>
		/// Debug log of which steps will (or won't) be pre-rendered and why, emitted once per
		/// pre-render. Gives the reasoning for pre-render decisions without adding
		/// noise throughout.
		/// </summary>
		class PreRenderDecisionLog
		{
			readonly List<(string name, string mediaType, string priority, string reason)> willRender
				= new List<(string, string, string, string)>();

			readonly List<(string name, string mediaType, string reason)> skipped
				= new List<(string, string, string)>();

			public void AddWillRender(string name, string mediaType, string priority, string reason)
				=> willRender.Add((name, mediaType, priority, reason));

			/// <summary>mediaType distinguishes multi-item steps, e.g. "cutscene + choice branch".</summary>
			public void AddSkipped(string name, string mediaType, string reason)
				=> skipped.Add((name, mediaType, reason));

			/// <summary>
			/// Emits the collected decisions as a single collapsible log block. No-op when
			/// nothing was considered (no cutscene/branch steps), so a quiet game looks unchanged.
			/// </summary>
			public void Emit()
			{
				// Nothing considered means nothing to print; the block is also built but discarded
				// when cutscene logging is off.
				if (willRender.Count == 0 && skipped.Count == 0) return;

				var sb = new System.Text.StringBuilder();
				sb.AppendLine("<b><color=#7ac4f0>[Pre-Render Decisions]</color></b>");

				if (willRender.Count > 0)
				{
					sb.AppendLine($"<color=#80e880>WILL RENDER ({willRender.Count}):</color>");
					foreach (var (name, mediaType, priority, reason) in willRender)
						sb.AppendLine($"  <color=#80e880>+</color> {name} <color=#888>[{mediaType}]</color> <color=#FFD700>[{priority}]</color> -- {reason}");
				}

				if (skipped.Count > 0)
				{
					sb.AppendLine($"<color=#999>SKIPPED ({skipped.Count}):</color>");
					foreach (var (name, mediaType, reason) in skipped)
						sb.AppendLine($"  <color=#999>-</color> {name} <color=#888>[{mediaType}]</color> -- {reason}");
				}

				if (CutscenePreRenderer.LogCutscenes)
				{
					AIDebugLogger.Log(sb.ToString().TrimEnd(), AILogType.Info);
				}
			}
		}

		// -----------------------------------------------------------------
		// PUBLIC API
		// -----------------------------------------------------------------

		public static bool IsPreRendering => isPreRendering;

		/// <summary>
		/// Pre-renders cutscene assets before they are needed. Renders in two phases:
		/// first essentials, then all reachable non-essentials in the background.
		/// </summary>
		public static async UniTask PreRenderAllAsync(Action? onReadyToStart = null)
		{
			// Held for the whole session, including the background phase, so tracking shows the
			// session as live until every item finishes.
			using var @lock = Utils.UniTaskMonitor.TrackDisposable("Cutscene PreRender Session");

			// Respect top-level setting: Generate button must be enabled
			if (GameConfig.Obj.CutsceneMode != CutsceneMode.Generate)
			{
				// The caller must still be released; every exit path that skips work invokes the
				// callback so start-up never waits forever.
				onReadyToStart?.Invoke();
				return;
			}

			// Skip while a cutscene is being shown
			if (CutsceneRenderState.IsShowingCutscene)
			{
				onReadyToStart?.Invoke();
				return;
			}

			// Names this session registers, and whether it has signalled ready.
			var claimed = new HashSet<string>();
			bool ready = false;
			try
			{
				await PreRenderAllAsyncInternal(() => { ready = true; onReadyToStart?.Invoke(); }, claimed);
			}
			catch (Exception ex)
			{
				Debug.LogError($"[CutscenePreRenderer] Pre-render failed: {ex.Message}\n{ex.StackTrace}");
				// Reset here because the inner method's own reset is skipped when it throws.
				isPreRendering = false;
				// Thrown before the essential phase completed: its names are released for later
				// sessions and the caller is released, so start-up never waits forever.
				if (!ready)
				{
					renderingInProgress.ExceptWith(claimed);
					onReadyToStart?.Invoke();
				}
			}
		}

		/// <summary>
		/// Core pre-render logic, wrapped by PreRenderAllAsync.
		/// </summary>
		static async UniTask PreRenderAllAsyncInternal(Action? onReadyToStart, HashSet<string> claimed)
		{
			var game = AIGameDefinition.CurrentGame;
			var pristineGame = AIGameDefinition.CurrentPristineGame;

			// Prefetch all cutscene asset paths from cloud in parallel
			if (game?.Steps != null)
			{
				// Fire-and-forget: rendering below does not wait for these downloads, and a failed
				// fetch is not observed here.
				var openingCutscenePaths = AIGameEventUtils.AllEvents(game)
					.Where(e => e.EventType == AIGameEventType.Cutscene && e.CutsceneData != null)
					.SelectMany(e => e.CutsceneData!.AllAssetPaths);
				var branchCutscenePaths = game.Steps
					.Where(s => s.Branches != null)
					.SelectMany(s => s.Branches!.AllAssetPaths);
				// Duplicate paths across events and branches are each passed to EnsureCached; no
				// de-duplication is done.
				UniTask.WhenAll(openingCutscenePaths.Concat(branchCutscenePaths).Select(p => Backend.DreamFile.EnsureCached(p).AsUniTask())).Forget();
			}

			var essentialItems = new List<IPreRenderable>();
			var backgroundItems = new List<IPreRenderable>();

			// Collect decisions (will render / skip + reason) so we can emit one debug log block.
			var log = new PreRenderDecisionLog();

			// Opening event is always essential
			var openingEvents = game?.StoryBrief?.Intro?.OpeningEvents;
			// Opening names are registered with Add immediately, unlike step items, which are only
			// checked with Contains and registered later in one pass.
			if (openingEvents != null)
			{
				for (int i = 0; i < openingEvents.Count; i++)
				{
					if (openingEvents[i].EventType == AIGameEventType.Cutscene)
					{
						// Null step name and null option index mark this as an opening cutscene
						// rather than one owned by a step. The first keeps the name the played opening
						// cutscene has, so playing it joins its render; the index keeps the later ones apart.
						var ctx = openingEvents[i].ToCutsceneContext(null, i, null, i == 0 ? "opening_cutscene" : $"opening_cutscene_{i}");
						if (CutsceneRenderState.IsRendered(ctx))
							log.AddSkipped(ctx.Name, "cutscene", "already rendered");
						else if (!renderingInProgress.Add(ctx.Name))
							log.AddSkipped(ctx.Name, "cutscene", "render already in progress");
						else
						{
							claimed.Add(ctx.Name);
							log.AddWillRender(ctx.Name, "cutscene", "essential", "opening event cutscene");
							essentialItems.Add(new CutscenePreRenderItem(ctx));
						}
					}
				}
			}

			// Get steps within MaxStepsFromOpen of open steps, and the set of step names reachable within that many steps.
			var (closeSteps, closeNames) = GetStepsInRenderRangeWithReachability();

			// Collect all items first, then partition by reachability.
			// Steps within MaxStepsFromOpen of open steps get pre-rendered.
			var allItems = new List<(IPreRenderable item, bool isEssential)>();

			// Debug: log every step that HAS a cutscene, option cutscene, or choice branch but
			// will not be pre-rendered (complete, in progress, or not within render range).
			if (game?.Steps != null)
			{
				// Only produces skip entries; step and option cutscene names reaching this point
				// may still appear later as will-render entries.
				foreach (var step in game.Steps)
				{
					if (step.HasCutscene || step.HasExplicitBranch || HasBranchOptionCutscene(step))
					{
						var contents = new List<string>();
						if (step.HasCutscene) contents.Add("cutscene");
						if (step.HasExplicitBranch) contents.Add("choice branch");
						if (HasBranchOptionCutscene(step)) contents.Add("branch cutscene");
						string contentDesc = string.Join(" + ", contents);
						// Checks run in this order so each skipped step gets exactly one reason,
						// the first that applies.
						if (step.Complete)
						{
							log.AddSkipped(step.Name, contentDesc, "step is complete");
						}
						else if (renderingInProgress.Contains(step.Name))
						{
							log.AddSkipped(step.Name, contentDesc, "render already in progress");
						}
						else if (!closeNames.Contains(step.Name))
						{
							log.AddSkipped(step.Name, contentDesc, $"out of BFS range (>{MaxStepsFromOpen} steps from open)");
						}
					}
				}
			}

			foreach (var step in closeSteps)
			{
				// A step with a null or empty RequiresSteps is open from the start, so its media
				// is needed before play can begin.
				bool isEssential = step.RequiresSteps == null || step.RequiresSteps.Count == 0;
				string priority = isEssential ? "essential" : "background";
				string reasonInitial = isEssential
					? "initially open step (no dependencies)"
					: $"within BFS range of open steps";

				// Step cutscene
				if (step.HasCutscene && step.Events != null)
				{
					for (int i = 0; i < step.Events.Count; i++)
					{
						if (step.Events[i].EventType == AIGameEventType.Cutscene)
						{
							AILib.AIGameEvent evt = step.Events[i];
							string stepName = step.Name;
							int index = i;
							// The name is both the in-progress key and the log name, so it must be
							// unique per step and event index, e.g. step "Cave" event 2 gives
							// "Cave_cutscene_2".
							var ctx = evt.ToCutsceneContext(stepName, index, null, $"{step.Name}_cutscene_{i}");
							if (CutsceneRenderState.IsRendered(ctx))
								log.AddSkipped(ctx.Name, "cutscene", "already rendered");
							else if (!renderingInProgress.Contains(ctx.Name))
							{
								log.AddWillRender(ctx.Name, "cutscene", priority, reasonInitial);
								allItems.Add((new CutscenePreRenderItem(ctx), isEssential));
							}
						}
					}
				}

				// Explicit branch choice prompt
				if (step.HasExplicitBranch)
				{
					// Must match ChoicePreRenderItem.PreRenderName, or the in-progress check here
					// never sees the registered item.
					var choiceKey = $"choice_{step.Name}";
					if (CutsceneRenderState.IsChoiceRendered(step.Branches!))
						log.AddSkipped(step.Name, "choice branch", "already rendered");
					else if (renderingInProgress.Contains(choiceKey))
						log.AddSkipped(step.Name, "choice branch", "render already in progress");
					else
					{
						log.AddWillRender(choiceKey, "choice branch", priority, reasonInitial);
						allItems.Add((new ChoicePreRenderItem(step), isEssential));
					}
				}

				// Branch option cutscenes
				if (step.Branches?.Options != null)
				{
					for (int oi = 0; oi < step.Branches.Options.Count; oi++)
					{
						var option = step.Branches.Options[oi];
						if (option.Events == null) continue;
						for (int i = 0; i < option.Events.Count; i++)
						{
							if (option.Events[i].EventType == AIGameEventType.Cutscene)
							{
								var ctx = option.Events[i].ToCutsceneContext(
									step.Name, i, oi, $"branch_{option.Name}_cutscene_{i}");
								if (CutsceneRenderState.IsRendered(ctx))
									log.AddSkipped(ctx.Name, "branch cutscene", "already rendered");
								else if (renderingInProgress.Contains(ctx.Name))
									log.AddSkipped(ctx.Name, "branch cutscene", "render already in progress");
								else
								{
									log.AddWillRender(ctx.Name, "branch cutscene", "background", $"branch '{option.Name}' in step '{step.Name}'");
									// Branch option cutscenes are always background, even on an
									// open step, since they play only after a choice.
									allItems.Add((new CutscenePreRenderItem(ctx), false));
								}
							}
						}
					}
				}
			}

			// Register all items as in-progress before partitioning (avoid races)
			foreach (var (item, isEssential) in allItems)
			{
				// Add fails when another session registered the same name meanwhile, so that item
				// is dropped rather than rendered twice.
				if (renderingInProgress.Add(item.PreRenderName))
				{
					claimed.Add(item.PreRenderName);
					if (isEssential)
						essentialItems.Add(item);
					else
						backgroundItems.Add(item);
				}
			}

			// Emit one collapsible block describing every cutscene/branch step we considered
			log.Emit();

			// Early exit if nothing to do
			int totalItems = essentialItems.Count + backgroundItems.Count;
			if (totalItems == 0)
			{
				// Nothing new to render, but the game may still start; isPreRendering is left as
				// it was.
				onReadyToStart?.Invoke();
				return;
			}

			isPreRendering = true;
			float startTime = Time.realtimeSinceStartup;

			string itemNames = string.Join(", ", essentialItems.Concat(backgroundItems).Select(i => i.PreRenderName));
			if (LogCutscenes) AIDebugLogger.LogRequest($"[Pre-render start ({totalItems} items) essentials:{essentialItems.Count} background:{backgroundItems.Count}]", itemNames, AILogType.Info);

			// ---------------------------------------------------------
			// PHASE 1: Essential items — render sequentially before signalling ready
			// ---------------------------------------------------------
			if (essentialItems.Count > 0)
			{
				// Awaited, so onReadyToStart below fires only after every essential item has
				// finished or failed.
				await RenderGroupSequential("essential", essentialItems, pristineGame);
			}

			// Signal that the game is ready to start
			onReadyToStart?.Invoke();
			// Failed essential items do not block start; RenderAsync logs and swallows their
			// errors.
			if (LogCutscenes) AIDebugLogger.Log($"[Pre-render] onReadyToStart invoked after essential phase ({essentialItems.Count} items).");

			// ---------------------------------------------------------
			// PHASE 2: Background items — render sequentially, while player plays
			// ---------------------------------------------------------
			if (backgroundItems.Count > 0)
			{
				await RenderGroupSequential("background", backgroundItems, pristineGame);
			}

			// If an earlier session is still running its background phase, it still reports true
			// until it also finishes.
			isPreRendering = false;
			if (LogCutscenes) AIDebugLogger.LogResponse($"[Pre-render end '{itemNames}' ({Time.realtimeSinceStartup - startTime:F2}s)]", "Complete");
		}

		/// <summary>
		/// Launches a background pre-render of steps within MaxStepsFromOpen of open steps.
		/// </summary>
		public static void OnCutsceneShown()
		{
			// Re-scans from the current progress; anything already rendered or in progress is
			// skipped, so repeated calls add only new work.
			PreRenderAllAsync().Forget(); // fires in background
		}

		/// <summary>
		/// Renders a single item, handling logging and error recovery.
		/// </summary>
		static async UniTask RenderAsync(IPreRenderable item, AIGameDefinition pristineGame)
		{
			float startTime = Time.realtimeSinceStartup;
			if (LogCutscenes) AIDebugLogger.Log($"[Pre-render item start] {item.PreRenderName}");

			try
			{
				// Exceptions are caught per item so one failure does not abort the rest of the
				// phase.
				await UniTaskBridge.Track(item.Render(pristineGame), $"Cutscene PreRender Item: {item.PreRenderName}");
				if (LogCutscenes) AIDebugLogger.Log($"[Pre-render item done] {item.PreRenderName} ({Time.realtimeSinceStartup - startTime:F2}s)");
			}
			catch (Exception ex)
			{
				Debug.LogError($"[CutscenePreRenderer] Failed to render '{item.PreRenderName}': {ex.Message}\n{ex.StackTrace}");
			}
			finally
			{
				// Runs on success and failure alike, so a failed item can be picked up by a later
				// session.
				renderingInProgress.Remove(item.PreRenderName);
			}
		}

		/// <summary>
		/// Renders a group of items sequentially — one at a time, in order.
		/// </summary>
		static async UniTask RenderGroupSequential(string phase, List<IPreRenderable> items, AIGameDefinition pristineGame)
		{
			float phaseStart = Time.realtimeSinceStartup;
			if (LogCutscenes) AIDebugLogger.Log($"[Pre-render {phase} phase start] {items.Count} item(s).");

			for (int i = 0; i < items.Count; i++)
			{
				var item = items[i];
				if (LogCutscenes) AIDebugLogger.Log($"[Pre-render {phase}] item {i + 1}/{items.Count}: {item.PreRenderName}");
				await RenderAsync(item, pristineGame);
			}

			if (LogCutscenes) AIDebugLogger.Log($"[Pre-render {phase} phase end] completed in {Time.realtimeSinceStartup - phaseStart:F2}s");
		}

		/// <summary>
		/// Returns steps within MaxStepsFromOpen of an open step (for cutscene pre-rendering),
		/// along with the set of reachable step names.
		/// Cutscene-containing steps outside the render range are skipped.
		/// </summary>
		static (List<AIStep> steps, HashSet<string> reachableNames) GetStepsInRenderRangeWithReachability()
		{
			var game = AIGameDefinition.CurrentGame;
			if (game?.Steps == null) return (new List<AIStep>(), new HashSet<string>());

			// Names within MaxStepsFromOpen (4) steps of an open step.
			var reachable = StepLookahead.GetReachableStepNames(MaxStepsFromOpen);

			// Complete steps and steps already in progress are excluded, so the caller only
			// receives work that is not yet claimed.
			var steps = game.Steps.Where(s =>
				!s.Complete && !renderingInProgress.Contains(s.Name) &&
				(s.HasCutscene || s.HasExplicitBranch || HasBranchOptionCutscene(s)) &&
				reachable.Contains(s.Name)
			).ToList();

			return (steps, reachable);
		}

		static bool HasBranchOptionCutscene(AIStep step)
		{
			// The comparisons with true turn a null at any level into false.
			return step.Branches?.Options?.Any(o => o.Events?.Any(e => e.EventType == AIGameEventType.Cutscene) == true) == true;
		}
	}

	// -----------------------------------------------------------------
	// PRE-RENDER ITEMS
	// Adapters that wrap each cutscene type for the pre-render framework.
	// -----------------------------------------------------------------

	/// <summary>Wraps a <see cref="CutsceneContext"/> for pre-render via <see cref="CutsceneMediaRenderer"/>.</summary>
	class CutscenePreRenderItem : IPreRenderable
	{
		readonly CutsceneContext ctx;

		public CutscenePreRenderItem(CutsceneContext ctx) => this.ctx = ctx;

		public string PreRenderName => ctx.Name;
		public bool IsPreRendered => CutsceneRenderState.IsRendered(ctx);
		public IEnumerable<string> AllAssetPaths => ctx.CutsceneDescription?.AllAssetPaths ?? Array.Empty<string>();

		public async UniTask Render(AIGameDefinition pristineGame)
		{
			await CutsceneMediaRenderer.Render(ctx, pristineGame);
		}
	}

	/// <summary>Wraps a <see cref="AIStep"/> choice node for pre-render via <see cref="ChoiceMediaRenderer"/>.</summary>
	class ChoicePreRenderItem : IPreRenderable
	{
		readonly AIStep step;

		public ChoicePreRenderItem(AIStep step) => this.step = step;

		public string PreRenderName => $"choice_{step.Name}";
		public bool IsPreRendered => CutsceneRenderState.IsChoiceRendered(step.Branches!);
		public IEnumerable<string> AllAssetPaths => step.Branches?.AllAssetPaths ?? Array.Empty<string>();

		public async UniTask Render(AIGameDefinition pristineGame)
		{
			await ChoiceMediaRenderer.Render(step, pristineGame);
		}
	}
}
