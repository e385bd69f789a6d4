using LanriNia;
using Cysharp.Threading.Tasks;
using PelnoRo;
using Managers.Internal;
using Steps.Internal;
using Utils;
using AILib;

/// <summary>
/// Handles game-level actions, such as receiving input from player via command/query and converting that into actions based on results from an LLM
/// </summary>
public static class VerbManager {
	/// <summary>
	/// Returns false only when the lock check blocks the verb; otherwise the LLM call runs and true
	/// is returned. Pass skipLockCheck to bypass that check.
	/// </summary>
	public static async UniTask<bool> ExecuteVerb(AIVerb verb, string query, string command, PelnoRoObj targetObj = null, string instructions = null, ImageData[] images = null, bool withFacing = false, bool skipLockCheck = false) {
		if (!skipLockCheck) {
			bool shouldReturn = await LockedStepPreventionController.PreventIfLocked(verb, targetObj);

			if (shouldReturn) {
				return false;
			}
		}

		// when facing is requested, the player faces the target and a character target faces the player
		PelnoRoObj player = Singleton<RoomManager>.Obj?.Player;

		if (withFacing) {
			// A null target makes the player face nothing; a null player is skipped.
			player?.gameObject.GetOrAddComponent<FacingController>().Face(targetObj?.transform);

			if (targetObj != null && targetObj.IsCharacter) {
				targetObj.gameObject.GetOrAddComponent<FacingController>().Face(player?.transform);
			}
		}

		// Verb-specific context is appended before the tool-call instruction, so the YieldToPlayer
		// line always ends the query.
		query = StepCompletionDetector.AppendQueryForVerb(query, verb);
		query += "\nCall 'YieldToPlayer' tool when finished and no more commands need to be issued.";

		// Ask LLM to perform action
		await Singleton<AIManager>.Obj.GameplayLLM.GetToolCallsOnly(ContextMode.Default, query: query, logTitle: command, logType: AILogType.Low, images: images, instructions: instructions).Track("AI ToolCalls: " + command);

		// Handle any steps that ended due to the activity
		await StepCompletionDetector.CheckCompletedVerb(verb);
		// Step completion is awaited before the performed event fires, so listeners see story
		// progress already updated.
		GameFlow.TriggerVerbPerformedEvent(verb);

		// Unfaces
		if (withFacing) {
			// GetComponent rather than GetOrAddComponent: unfacing never adds a controller to an
			// object that lacks one.
			player?.gameObject.GetComponent<FacingController>()?.Face(null);

			if (targetObj != null && targetObj.IsCharacter) {
				targetObj.gameObject.GetComponent<FacingController>()?.Face(null);
			}
		}

		return true;
	}

	public static async UniTask CheckConversationCompletion(string targetName, bool playerGeneratedSpeech) {
		// Only player-generated speech to a named character counts toward step completion;
		// anything else is ignored.
		if (!targetName.IsSet() || !playerGeneratedSpeech) {
			return;
		}

		TalkToVerb verb = new TalkToVerb {
			Character = targetName
		};

		// Handle any steps that ended due to the activity
		await StepCompletionDetector.CheckCompletedVerb(verb);
		GameFlow.TriggerVerbPerformedEvent(verb);
	}

	public static string AppendConversationContext(string query, string characterName) {
		return StepCompletionDetector.AppendQueryForVerb(query, new TalkToVerb {
			Character = characterName
		});
	}
}
