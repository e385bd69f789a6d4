using System.Threading;
using Cysharp.Threading.Tasks;
using UI.ButtonFX;
using UnityEngine;
using UnityEngine.UIElements;
using UniTask = Cysharp.Threading.Tasks.UniTask;

namespace ChoiceBranch.Internal
{
	/// <summary>
	/// Narration + idle-pulse + mouse-hover tint sequencer. Owns the three
	/// CancellationTokenSources that bound narration-line playback, idle pulse,
	/// and click cancellation, plus the click-to-skip wiring on the content
	/// container.
	///
	/// Thread safety: every entry point (click callback, mouse-enter
	/// callback, idle pulse loop) runs on Unity's main thread. No locking is
	/// needed because the same `this` is not accessed from any background task.
	/// </summary>
	internal class ChoiceNarrationSequencer
	{
		CancellationTokenSource narrationSkipCts;
		CancellationTokenSource lineSkipCts;
		CancellationTokenSource pulseCts;
		int pulseIndex;
		bool mouseOverrideActive;

		internal bool IsSelectable { get; private set; }

		/// <summary>
		/// Turns selectability off.
		/// </summary>
		internal void LockSelection()
		{
			IsSelectable = false;
		}

		/// <summary>
		/// Walks the narration sequence: title VO, then each option's VO with
		/// its zone lit and the earlier zones dark. A click anywhere on the
		/// content container stops the current line and cancels the remaining
		/// sequence. Afterwards selection is enabled and the idle pulse starts.
		/// </summary>
		internal async UniTask RunNarration(
			ChoiceBranchAudio audio,
			System.Collections.Generic.List<VisualElement> zones,
			VisualElement contentContainer)
		{
			// Without an AudioManager narration is skipped entirely and selection opens at once;
			// IsNarrating stays false on this path.
			if (Singleton<AudioManager>.Obj == null)
			{
				StartIdlePulse(zones);
				IsSelectable = true;
				return;
			}

			narrationSkipCts = new CancellationTokenSource();
			// Registered only for the narration; it is unregistered below once the sequence ends,
			// cancelled or not.
			contentContainer.RegisterCallback<ClickEvent>(
				OnNarrationClick,
				TrickleDown.NoTrickleDown);

			var skipToken = narrationSkipCts.Token;

			// Every zone goes dark up front; each one is lit while its option
			// is narrated.
			SetAllZones(zones, ChoiceBranchConstants.DarkTint);

			if (audio.TitleVoiceClip != null && !skipToken.IsCancellationRequested)
			{
				await PlayNarrationLine(audio.TitleVoiceClip, skipToken);
			}

			// The loop indexes zones by option index, so zones must have at least as many entries
			// as OptionVoiceClips.
			for (int i = 0; i < audio.OptionVoiceClips.Count
				 && !skipToken.IsCancellationRequested; i++)
			{
				try
				{
					// A 500ms gap precedes each option; a click during it ends the whole sequence.
					await UniTask.Delay(500, cancellationToken: skipToken);
				}
				catch (System.OperationCanceledException)
				{
					break;
				}

				// Earlier zones are darkened again so only the option being narrated stays lit.
				for (int previous = 0; previous < i; previous++)
				{
					ChoiceBranchConstants.SetZoneTint(zones[previous], ChoiceBranchConstants.DarkTint);
				}
				ChoiceBranchConstants.SetZoneTint(zones[i], ChoiceBranchConstants.ClearTint);

				var clip = audio.OptionVoiceClips[i];
				if (clip != null)
				{
					await PlayNarrationLine(clip, skipToken);
				}
				else
				{
					// No clip for this option: hold its highlight briefly instead.
					try
					{
						await UniTask.Delay(800, cancellationToken: skipToken);
					}
					catch (System.OperationCanceledException)
					{
						break;
					}
				}
			}

			SetAllZones(zones, ChoiceBranchConstants.DarkTint);

			contentContainer.UnregisterCallback<ClickEvent>(
				OnNarrationClick,
				TrickleDown.NoTrickleDown);

			// Cleanup ran during the sequence: selection and the idle pulse stay off.
			if (narrationSkipCts == null || narrationSkipCts.Token != skipToken)
			{
				return;
			}

			// Stops any line still awaiting so its playback does not outlive the sequence.
			lineSkipCts?.Cancel();
			lineSkipCts = null;
			narrationSkipCts = null;
			IsSelectable = true;

			StartIdlePulse(zones);
		}

		/// <summary>
		/// Plays a voice line nested under the master narration cancel:
		/// clicking anywhere cancels this line too. Awaits the playback so the
		/// next line only fires after this one ends.
		/// </summary>
		async UniTask PlayNarrationLine(AudioClip clip, System.Threading.CancellationToken skipAllToken)
		{
			// Cancels the previous line's source before replacing it, so a click only ever reaches
			// the current line.
			lineSkipCts?.Cancel();
			lineSkipCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(skipAllToken);
			var skipToken = lineSkipCts.Token;
			try
			{
				// The await is detached on cancel; stopping the sound itself is done by
				// OnNarrationClick.
				await Singleton<AudioManager>.Obj.Sources
					.Play(AudioSourceType.PLAYER, clip)
					.AttachExternalCancellation(skipToken);
			}
			catch (System.OperationCanceledException)
			{
				// Click cancelled this line -- intentional skip.
			}
		}

		/// <summary>
		/// Narration click handler bound to the content container's ClickEvent
		/// in <see cref="RunNarration"/>. Cancels the current line and stops the
		/// player audio source so the clip cuts mid-sequence.
		/// </summary>
		void OnNarrationClick(ClickEvent a)
		{
			// Ignores clicks once the sequence is over or already cancelled.
			if (narrationSkipCts == null || narrationSkipCts.IsCancellationRequested)
			{
				return;
			}
			// Only the current line is cancelled here; the master token is not, so the remaining
			// lines continue.
			lineSkipCts?.Cancel();
			Singleton<AudioManager>.Obj?.Sources
				.Stop(AudioSourceType.PLAYER);
		}

		/// <summary>
		/// True while the (skippable) narration sequence is in progress.
		/// <see cref="RunNarration"/> sets <see cref="narrationSkipCts"/> only
		/// when audio is available, so this does not cover a missing
		/// AudioManager. The flag clears when the sequence finishes and on
		/// <see cref="Cleanup"/>.
		/// </summary>
		internal bool IsNarrating => narrationSkipCts != null;

		/// <summary>
		/// Stops the narration immediately: cancels the skippable narration
		/// sequence and stops all choice audio.
		/// </summary>
		internal void SkipNarration(ChoiceBranchAudio audio)
		{
			narrationSkipCts?.Cancel();
			audio.StopAll();
		}

		void StartIdlePulse(System.Collections.Generic.List<VisualElement> zones)
		{
			// Cancels any earlier loop so two pulse loops never rotate the tint at once.
			pulseCts?.Cancel();
			pulseCts = new CancellationTokenSource();
			pulseIndex = 0;
			mouseOverrideActive = false;
			RunPulseLoop(zones, pulseCts.Token).Forget();
		}

		/// <summary>
		/// Cancels the idle pulse without touching selectability.
		/// </summary>
		internal void StopIdlePulse()
		{
			pulseCts?.Cancel();
		}

		async UniTaskVoid RunPulseLoop(
			System.Collections.Generic.List<VisualElement> zones,
			System.Threading.CancellationToken ct)
		{
			while (!ct.IsCancellationRequested)
			{
				// While the mouse hovers a zone, the loop yields each frame and leaves the hover
				// tint alone.
				if (mouseOverrideActive)
				{
					await UniTask.Yield(ct);
					continue;
				}

				for (int i = 0; i < zones.Count; i++)
				{
					ChoiceBranchConstants.SetZoneTint(
						zones[i],
						i == pulseIndex ? ChoiceBranchConstants.ClearTint : ChoiceBranchConstants.DarkTint);
				}

				// Hold ~2.1s, then rotate to the next zone.
				await UniTask.Delay(2100, cancellationToken: ct);
				// Throws DivideByZeroException if zones is empty.
				pulseIndex = (pulseIndex + 1) % zones.Count;
			}
		}

		internal void OnZoneMouseEnter(int zoneIndex, System.Collections.Generic.List<VisualElement> zones)
		{
			// Hover is ignored during narration so it cannot override the narrated highlight.
			if (!IsSelectable) return;

			mouseOverrideActive = true;
			for (int i = 0; i < zones.Count; i++)
			{
				ChoiceBranchConstants.SetZoneTint(
					zones[i],
					i == zoneIndex ? ChoiceBranchConstants.ClearTint : ChoiceBranchConstants.DarkTint);
			}

			ButtonFXCore.PlayHoverSound(ButtonFXConfig.Default);
		}

		internal void OnZoneMouseLeave()
		{
			// Leaving resumes the pulse from its current pulseIndex, not from the hovered zone.
			mouseOverrideActive = false;
		}

		internal void Cleanup()
		{
			narrationSkipCts?.Cancel();
			narrationSkipCts = null;
			lineSkipCts?.Cancel();
			lineSkipCts = null;
			pulseCts?.Cancel();
			pulseCts = null;
			IsSelectable = false;
		}

		static void SetAllZones(
			System.Collections.Generic.List<VisualElement> zones,
			Color tint)
		{
			foreach (var zone in zones)
			{
				ChoiceBranchConstants.SetZoneTint(zone, tint);
			}
		}
	}
}
