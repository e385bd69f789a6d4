/*
 * Queues each on-step-available event of the current game when its step opens. After the room
 * initializes, BuildEventMap rebuilds the list of (step, event) pairs and subscribes once to step
 * unlocks. Once the opening completes, it queues events for all steps already open, and later
 * unlocks queue their own.
 */
using System.Collections.Generic;
using System.Linq;
using LanriNia;
using GameLogic;
using GameEvents.Internal;
using UnityEngine;
using AILib;

namespace GameEvents
{
	public static class GameEventManager
	{
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		public static void Init()
		{
			RoomManager.RoomInitialized.RunIfOrWhenInitialized(null, BuildEventMap);
		}

		private static List<(AIStep step, AIGameEvent evt)> stepAvailableEvents = new();
		/// <summary>
		/// Stops a later room initialization, which rebuilds the map, from adding a second unlock
		/// handler or a second open-steps callback.
		/// </summary>
		private static bool isSubscribed;

		private static void BuildEventMap()
		{
			stepAvailableEvents.Clear();

			var game = AIGameDefinition.CurrentGame;
			if (game?.Steps == null)
				return;

			foreach (var step in game.Steps)
			{
				if (step.Events == null) continue;
				foreach (var evt in step.Events.Where(e => e.Timing == AIEventTiming.OnStepAvailable))
					stepAvailableEvents.Add((step, evt));
			}

			if (!isSubscribed)
			{
				GameplayStepsManager.StepUnlockedEvent += OnStepUnlocked;
				GameManager.OpeningComplete.RunIfOrWhenInitialized(null, () =>
				{
					foreach (var openStep in GameplayStepsManager.OpenSteps)
						EnqueueStepEvents(openStep);
				});
				isSubscribed = true;
			}
		}

		private static void OnStepUnlocked(AIStep step)
		{
			// Unlocks during the opening are ignored here; steps still open when it completes are
			// queued by the OpeningComplete callback instead.
			if (!GameManager.OpeningComplete.Initialized)
				return;

			EnqueueStepEvents(step);
		}

		private static void EnqueueStepEvents(AIStep step)
		{
			var events = stepAvailableEvents
				.Where(e => e.step == step)
				.Select(e => e.evt)
				.ToList();

			if (events.Count > 0)
				GameEventRunner.EnqueueEvents(events, step, AIEventTiming.OnStepAvailable);
		}
	}
}
