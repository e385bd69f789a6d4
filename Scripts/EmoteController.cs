using System;
using System.Collections.Generic;
using System.ComponentModel;
using LanriNia;
using AILib;
using Gameplay.Animations.Playables;
using UnityEngine;

/// <summary>
/// Singleton controller that manages all emote animation playback for NPCs.
/// Provides the AI with a tool to trigger character emotes (greeting, laughing, thinking, etc.).
/// Uses CharacterAnimationPlayer's overlay playback system on top of existing gesture/idle animations.
/// </summary>
public class EmoteController : Singleton<EmoteController>, ISubscriber
{
    #region ISubscriber Implementation
    List<Action> ISubscriber.UnsubscribeActions { get; set; }
    #endregion
    
    /// <summary>
    /// Serialized so the Inspector can list emote-to-clip pairs; a Dictionary field would not
    /// serialize.
    /// </summary>
    [Serializable]
    private struct EmoteMapping
    {
        public Emote emote;
        public AnimationClip clip;
    }

    /// <summary>
    /// Later entries for the same emote overwrite earlier ones, and entries with no clip are
    /// skipped.
    /// </summary>
    [SerializeField] private List<EmoteMapping> emoteMappings;

    private Dictionary<Emote, AnimationClip> emoteToClipMap = new();
    private List<IDisposable> toolRegistrations = new();

    #region Unity Lifecycle
    private void OnEnable()
    {
        // Tool registration waits for the game-ready signal so the gameplay model exists before a
        // tool is added to it.
        SubscriptionTracker.Subscribe(this, AIManager.OnGameReady, InitAfterGameReady);
    }
    
    private void OnDisable()
    {
        SubscriptionTracker.UnsubscribeAll(this);
    }

    private void Start()
    {
        BuildEmoteDictionary();
    }

    private void InitAfterGameReady()
    {
        // The handle is kept so OnDestroy can withdraw the tool from the model; the two-argument
        // overload is the one exposed as the tool.
        toolRegistrations.Add(AIManager.Obj.GameplayLLM.RegisterTool(new Action<string, Emote>(PlayEmote)));
    }
    
    private void OnDestroy()
    {
        // Each registration is disposed before clearing, so the model stops offering the tool once
        // this controller is gone.
        foreach (IDisposable registration in toolRegistrations)
        {
            registration?.Dispose();
        }
        toolRegistrations.Clear();
        emoteToClipMap.Clear();
        emoteToClipMap = null;
    }
    #endregion

    #region Initialization

    private void BuildEmoteDictionary()
    {
        emoteToClipMap.Clear();

        foreach (EmoteMapping mapping in emoteMappings)
        {
            if (mapping.clip != null)
            {
                emoteToClipMap[mapping.emote] = mapping.clip;
            }
        }
    }

    #endregion

    #region Playback

    /// <summary>
    /// Play an emote animation on the specified animator.
    /// Plays as an overlay on top of existing gesture/idle animations.
    /// </summary>
    public AnimationClip PlayEmote(Animator animator, Emote emote)
    {
        // An emote with no mapped clip plays nothing and returns null, so callers must handle
        // null.
        if (!emoteToClipMap.TryGetValue(emote, out AnimationClip clip))
        {
            return null;
        }

        return PlayOn(animator, clip);
    }

    /// <summary>
    /// Play a custom animation clip on the specified animator (used by AnimationTool for tool animations).
    /// Plays as an overlay on top of existing gesture/idle animations.
    /// </summary>
    public AnimationClip PlayClip(Animator animator, AnimationClip clip)
    {
        if (clip == null)
        {
            return null;
        }

        return PlayOn(animator, clip);
    }
    
    /// <summary>
    /// Same as the two-argument overload but with a caller-chosen crossfade instead of the default
    /// half second.
    /// </summary>
    public AnimationClip PlayClip(Animator animator, AnimationClip clip, float fade)
    {
        if (clip == null)
        {
            return null;
        }

        return animator.GetComponentInParent<CharacterAnimationPlayer>().PlayClip(clip, false, fade);
    }

    private AnimationClip PlayOn(Animator animator, AnimationClip clip)
    {
        // Plays as a non-looping overlay with a 0.5 second fade on the CharacterAnimationPlayer
        // above the animator.
        return animator.GetComponentInParent<CharacterAnimationPlayer>().PlayClip(clip, false, 0.5f);
    }

    #endregion

    #region AI Tool

    /// <summary>
    /// The Description attributes are the text the model sees for this tool and its parameters.
    /// </summary>
    [Description("Makes a character play an emote animation.")]
    private void PlayEmote(
        [Description("The name of the character that should perform the emote.")]
        string characterName,
        [Description("The emote animation to be played.")]
        Emote emote)
    {
        // Unknown names, non-characters and the player are rejected with an error log instead of
        // an exception, so a bad model call costs only a log line.
        if (!GameManager.Obj.NameToObject.TryGetValue(characterName, out PelnoRoObj obj) || !obj.IsCharacter || obj.IsPlayer)
        {
            Debug.LogError($"Cannot play emotes for `{characterName}`. It is either not a character or is the player.");
            return;
        }

        Animator animator = obj.GetComponentInChildren<Animator>();
        
        // skip if already playing overlay clip.
        if (animator.GetComponentInParent<CharacterAnimationPlayer>().IsPlayingOverlay)
        {
            return;
        }
        
        // Resolves to the Animator overload because its arguments are an Animator and an Emote.
        PlayEmote(animator, emote);
    }

    #endregion
}
