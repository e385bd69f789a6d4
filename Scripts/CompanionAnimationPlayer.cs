/*
 * Plays the companion's body animation through a PlayableGraph wired to the Animator, using named
 * sets of clips where each request picks one clip at random. A looping base state and one-shot
 * clips share one ClipCrossfader. While a one-shot plays, base requests and further one-shots are
 * stored as pending and applied from Update once the one-shot nears its end. Only rotation is
 * taken from the animation's root motion.
 */
using System.Collections.Generic;

using PelnoRo;

using Gameplay.Animations.Playables.Internal;

using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

[System.Serializable]
public class CompanionClipSet
{
	/// <summary>
	/// Lookup key for the set. If two sets share a name, the later one in clipSets replaces the
	/// earlier one.
	/// </summary>
	public string Name;
	public AnimationClip[] Clips;
	public bool Loop;
}

/// <summary>
/// Drives the Forge companion's body animation through a PlayableGraph.
/// </summary>
[RequireComponent(typeof(Animator))]
public class CompanionAnimationPlayer : MonoBehaviour
{
	[SerializeField]
	private CompanionClipSet[] clipSets;

	[Header("Debug (read-only at runtime)")]
	[SerializeField]
	private string debugCurrentClip;
	[SerializeField]
	private string debugMode;
	[SerializeField]
	private float debugBlendWeight;
	[SerializeField]
	private float debugClipTime;

	/// <summary>
	/// Starts as "Idle" to match the clip Awake picks first.
	/// </summary>
	private string currentBaseName = "Idle";
	private string pendingBaseName;
	private string pendingOneShotName;

	private Dictionary<string, CompanionClipSet> clipLookup;
	private Animator animator;

	private PlayableGraph graph;
	private AnimationMixerPlayable mixer;
	private ClipCrossfader crossfader;

	private bool isOneShot;

	/// <summary>
	/// Seconds before a one-shot's end at which it hands off to the next clip.
	/// </summary>
	private const float OneShotReturnCrossfade = 0.5f;

	public bool IsPlayingOneShot => isOneShot;

	private static bool debug => GameConfig.Obj?.DebugOpts?.Companion == true;

	private void Log(string msg)
	{
		if (debug) Debug.Log("[Forge:Anim] " + msg);
	}

	/// <summary>
	/// Clears the animator controller so the graph alone drives the pose. If there is no "Idle"
	/// set, a warning is logged, no clip is current, and Update returns early until a clip is set.
	/// </summary>
	private void Awake()
	{
		clipLookup = new Dictionary<string, CompanionClipSet>(clipSets.Length);
		foreach (CompanionClipSet set in clipSets)
		{
			clipLookup[set.Name] = set;
		}

		animator = GetComponent<Animator>();
		animator.runtimeAnimatorController = null;
		animator.applyRootMotion = true;

		graph = PlayableGraph.Create("CompanionAnimation");
		graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

		mixer = AnimationMixerPlayable.Create(graph, 2);
		AnimationPlayableOutput.Create(graph, "Output", animator).SetSourcePlayable(mixer);
		crossfader = new ClipCrossfader(graph, mixer);

		AnimationClip initialIdle = PickRandomClip("Idle");
		if (initialIdle != null)
		{
			crossfader.SetCurrent(initialIdle, loop: true);
		}

		graph.Play();
	}

	private void OnDestroy()
	{
		crossfader?.Kill();

		if (graph.IsValid())
		{
			graph.Destroy();
		}
	}

	/// <summary>
	/// Root motion is enabled, but only its rotation delta is applied here, so position changes
	/// from clips do not move the object.
	/// </summary>
	private void OnAnimatorMove()
	{
		transform.rotation *= animator.deltaRotation;
	}

	private void Update()
	{
		if (!graph.IsValid())
		{
			return;
		}

		AnimationClip current = crossfader.CurrentClip;
		if (current == null)
		{
			return;
		}

		// The hand-off fade lasts as long as the one-shot has left, with a floor of 0.01 s. For
		// example, 0.3 s remaining gives a 0.3 s crossfade.
		if (isOneShot && !crossfader.IsBlending && crossfader.CurrentNearEnd(OneShotReturnCrossfade))
		{
			float transitionDuration = Mathf.Max(crossfader.CurrentRemaining, 0.01f);
			if (pendingOneShotName != null)
			{
				ChainPendingOneShot(transitionDuration);
			}
			else
			{
				CrossfadeToBase(transitionDuration);
			}
		}

		debugCurrentClip = current.name;
		debugMode = isOneShot ? "OneShot" : "Base";
		debugBlendWeight = (float)mixer.GetInputWeight(1);
		debugClipTime = current.length > 0 ? 1f - (crossfader.CurrentRemaining / current.length) : 0f;
	}

	/// <summary>
	/// During a one-shot this only stores the name, and the last call wins. Asking for the current
	/// base while no blend is running does nothing.
	/// </summary>
	public void SetBase(string name, float crossfade = 0.5f)
	{
		if (isOneShot)
		{
			pendingBaseName = name;
			return;
		}

		if (name == currentBaseName && !crossfader.IsBlending)
		{
			return;
		}

		currentBaseName = name;
		AnimationClip next = PickRandomClip(name);
		if (next == null)
		{
			return;
		}

		Log($"SetBase → {name} ({next.name})");

		crossfader.CrossfadeTo(next, crossfade, loop: true);
	}

	public void PlayOneShot(string name, float crossfade = 0.5f)
	{
		// Only one one-shot can be queued. A newer request replaces the waiting one.
		if (isOneShot)
		{
			if (pendingOneShotName != null)
			{
				Log($"PlayOneShot → replacing queued {pendingOneShotName} with {name}");
			}
			else
			{
				Log($"PlayOneShot → queued {name} behind active one-shot");
			}

			pendingOneShotName = name;
			return;
		}

		AnimationClip next = PickRandomClip(name);
		if (next == null)
		{
			return;
		}

		Log($"PlayOneShot → {name} ({next.name})");

		isOneShot = true;

		crossfader.CrossfadeTo(next, crossfade, loop: false);
	}

	private void ChainPendingOneShot(float duration)
	{
		string nextName = pendingOneShotName;
		pendingOneShotName = null;

		AnimationClip next = PickRandomClip(nextName);
		if (next == null)
		{
			CrossfadeToBase(duration);
			return;
		}

		Log($"OneShot chain → {nextName} ({next.name})");

		crossfader.CrossfadeTo(next, duration, loop: false);
	}

	private void CrossfadeToBase(float duration)
	{
		// A base requested during the one-shot takes priority over the one that was playing before
		// it.
		string targetName = pendingBaseName ?? currentBaseName;
		pendingBaseName = null;
		currentBaseName = targetName;

		AnimationClip next = PickRandomClip(targetName);
		if (next == null)
		{
			return;
		}

		isOneShot = false;

		crossfader.CrossfadeTo(next, duration, loop: true);
	}

	private AnimationClip PickRandomClip(string name)
	{
		if (!clipLookup.TryGetValue(name, out CompanionClipSet set) || set.Clips == null || set.Clips.Length == 0)
		{
			Debug.LogWarning($"[CompanionAnimationPlayer] No clip set found for '{name}'");
			return null;
		}

		// Random.Range with integers excludes the upper bound, so the index is always within the
		// array.
		return set.Clips[Random.Range(0, set.Clips.Length)];
	}
}
