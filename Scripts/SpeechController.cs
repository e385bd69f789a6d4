/*
 * Runs conversations between the player and in-world characters through the gameplay LLM. Once the
 * AI manager is initialized, the controller registers its tool methods with the LLM, and the model
 * calls them to act: Say, Narrate and DescribeAction queue lines on the speech display, and
 * ConversationSucceeded reports success. StartDialog runs its checks and sets the interaction
 * target and camera, then does one of three things: sends a given-item reaction, plays the
 * character's greeting, or opens the player's input box. SendPlayerSpeech builds a prompt from the
 * player's text, any pending gift and the character's profile, then asks the LLM for tool calls
 * only. Each model turn should end in YieldConversation, which reopens the input box, or
 * EndConversation, which closes the display once queued lines finish.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LanriNia;
using Backend;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Gameplay.Animations.Playables;
using Gameplay.Controllers.Internal;
using Gameplay.GameFramework;
using Managers.Internal;
using Steps.Internal;
using AILib;
using UnityEngine;
using UnityEngine.Scripting;
using Utils;

/// <summary>
/// One shared instance; the ISubscriber list backs the UnsubscribeAll calls made on disable and
/// destroy.
/// </summary>
public class SpeechController : Singleton<SpeechController>, ISubscriber
{
    /// <summary>
    /// Non-null only after TryFocusOnSpeaker took the interaction target for a speaking NPC;
    /// ClearSpeakerFocus uses it to undo facing, target and NPC pause, then nulls it.
    /// </summary>
    private GameObject speakerFocusTarget;
    /// <summary>
    /// Set when the dialog opens with a given item; the next SendPlayerSpeech that reaches a
    /// character target turns it into a sentence at the front of the prompt and clears it.
    /// </summary>
    private string pendingGivenItem;

    // Lets other code append extra instructions to the per-turn conversation prompt.
    public static Func<AIStoryCharacterNPC, string> GetAdditionalContext;

    List<Action> ISubscriber.UnsubscribeActions { get; set; }

    void OnEnable()
    {
        // Tool registration needs the gameplay LLM, so it runs when the AI manager is initialized,
        // either right away or once it becomes ready.
        AIManager.Init.RunIfOrWhenInitialized(this, InitAfterGameReady);
    }

    void OnDisable()
    {
        this.UnsubscribeAll();
    }

    void InitAfterGameReady()
    {
        // Each registration returns a disposable that is kept so OnDestroy can remove the tool
        // again; the methods registered here are the only ones the model can call.
        toolRegistrations.Add(AIManager.Obj.GameplayLLM.RegisterTool(new Action<string, string, string, TalkingStyle>(Say)));
        toolRegistrations.Add(AIManager.Obj.GameplayLLM.RegisterTool(new Action<string>(ConversationSucceeded)));
        toolRegistrations.Add(AIManager.Obj.GameplayLLM.RegisterTool(new Action<string>(Narrate)));
        toolRegistrations.Add(AIManager.Obj.GameplayLLM.RegisterTool(new Action<string, string>(DescribeAction)));
        toolRegistrations.Add(AIManager.Obj.GameplayLLM.RegisterTool(new Action<string>(PlaySoundEffect)));
        toolRegistrations.Add(AIManager.Obj.GameplayLLM.RegisterTool(new Action(YieldConversation)));
        toolRegistrations.Add(AIManager.Obj.GameplayLLM.RegisterTool(new Action(EndConversation)));
        toolRegistrations.Add(AIManager.Obj.GameplayLLM.RegisterTool(new Action(YieldToPlayer)));
    }

    void OnDestroy()
    {
        this.UnsubscribeAll();
        // Entries are disposed one by one, skipping nulls, and the list is then emptied.
        foreach (var registration in toolRegistrations)
        {
            registration?.Dispose();
        }

        toolRegistrations.Clear();
    }

    public void Exit()
    {
        UIInterface.SpeechDisplay?.Exit();
    }

    /// <summary>
    /// The player's line goes to the display and closes it when it ends; the target is cleared with
    /// a drifting camera, so no conversation prompt is ever sent.
    /// </summary>
    public void StartSoliloquy(string text)
    {
        UIInterface.SpeechDisplay?.Enqueue(Singleton<RoomManager>.Obj.Player.name, text, false, null,
            b => { UIInterface.SpeechDisplay.Exit(); });
        GameState.SetInteractTarget(null, new InteractionCameraState { Drifting = true });
    }

    /// <summary>
    /// Blocks re-entry: a second StartDialog call made while the first is still awaiting is
    /// dropped, not queued.
    /// </summary>
    bool startingDialog;
    public async void StartDialog(GameObject target, string givenItem = null)
    {
        if (startingDialog)
        {
            return;
        }
        startingDialog = true;
        try
        {
            await StartDialogInner(target, givenItem);
        }
        finally
        {
            // Reset in finally, so an exception inside the inner flow does not leave dialog starts
            // blocked for good.
            startingDialog = false;
        }
    }

    async UniTask StartDialogInner(GameObject target, string givenItem)
    {
        // Any non-blocking line still playing is skipped so the new conversation does not overlap
        // it.
        UIInterface.SpeechDisplay?.SkipNonBlockingSpeech();
        // Found on the target or one of its parents; its object type decides whether the
        // character-only steps below run.
        var focusTarget = target.GetComponentInParent<PelnoRoObj>();
        var player = Singleton<RoomManager>.Obj?.Player;
        // Facing is set before the lockout checks, so the pair also turn to each other when the
        // talk is refused.
        if (player != null && focusTarget.AIObjectType == AIObjectType.Character)
        {
            // Step back if changing conversation
            await ConversationStepBackHandler.HandleStepBackIfNeeded(player.transform, focusTarget.transform);
            player.gameObject.GetOrAddComponent<FacingController>().Face(focusTarget.transform);
            focusTarget.gameObject.GetOrAddComponent<FacingController>().Face(player.transform);
        }

        // Check if character is in conversation lockout
        if (focusTarget.AIObjectType == AIObjectType.Character &&
            ConversationPreventionController.IsCharacterConversationLocked(focusTarget.Name))
        {
            // The refusal reply plays out fully before the NPC's own behaviour resumes.
            await ConversationPreventionController.TriggerPreventionResponse(focusTarget);
            // Resume NPC behaviour since we didn't actually start a conversation
            focusTarget.GetComponentInParent<NPCBehaviour>()?.Resume();
            return;
        }

        // Check if player is trying to speak to a locked object
        if (focusTarget.AIObjectType == AIObjectType.Character)
        {
            bool wasLocked = await LockedStepPreventionController.PreventIfLocked(new TalkToVerb {Character = focusTarget.Name}, focusTarget);
            if (wasLocked)
            {
                // Resume NPC behaviour since we didn't actually start a conversation
                focusTarget.GetComponentInParent<NPCBehaviour>()?.Resume();
                return;
            }
        }

        // Notify the step tracker that we're starting a conversation
        if (!StepCompletionDetector.StartConversation(focusTarget.Name))
        {
            return;
        }

        // Stand up if the player is sitting
        var sittingController = target.GetComponentInParent<SittingController>();
        if (sittingController != null)
        {
            await sittingController.StandUpAndWait();
        }

        // Points from the target to the player; it becomes the camera's desired direction for the
        // over-shoulder view.
        var relativeVector = Singleton<RoomManager>.Obj.Player.transform.position - focusTarget.transform.position;

        GameState.SetInteractTarget(focusTarget.gameObject, new InteractionCameraState
            { RelevantObjects = Singleton<RoomManager>.Obj.Player.gameObject.SingleItemAsEnumerable().ToList(), DesiredDirection = relativeVector, InConversation = true, OverShoulderView = true});

        // Facing is applied again after the possible stand-up, which may have moved the
        // characters.
        bool isCharacter = focusTarget.AIObjectType == AIObjectType.Character;
        player?.gameObject.GetOrAddComponent<FacingController>().Face(focusTarget.transform);
        if (isCharacter)
        {
            focusTarget.gameObject.GetOrAddComponent<FacingController>().Face(player?.transform);
        }

        // Read back from the target just set, so it is null for objects and non-character stories.
        var aiCharacter = GameState.InteractTargetObj?.AIStory as AIStoryCharacter;

        // Gift path: the greeting is dropped so it never plays later, and a prompt is sent with no
        // speech, marked as first speech. The input box is not opened here; the model's
        // YieldConversation call opens it.
        if (TextUtils.IsSet(givenItem))
        {
            // Player gave an item to this NPC — play the give reaction directly (no input prompts)
            if (aiCharacter != null)
            {
                aiCharacter.IntroductoryGreeting = null;
            }

            pendingGivenItem = givenItem;
            SendPlayerSpeech(null, true, false);
            return;
        }

        // Characters say their intro through the speech bubble system before the player's input
        if (aiCharacter != null && TextUtils.IsSet(aiCharacter.IntroductoryGreeting))
        {
            // The greeting plays once with the default Neutral style and is then cleared; WhenDone
            // opens the input box only after the display has finished.
            Say(aiCharacter.Name, Singleton<RoomManager>.Obj.Player.Name, aiCharacter.IntroductoryGreeting);
            aiCharacter.IntroductoryGreeting = null;
            UIInterface.SpeechDisplay?.WhenDone(PopupPlayerSpeechBox);
        }
        else
        {
            PopupPlayerSpeechBox();
        }
    }

    void PopupPlayerSpeechBox()
    {
        // The conversation may have ended while lines were playing; the box then stays closed.
        if (GameState.InteractTargetObj == null)
        {
            return;
        }
        // Both talking animations stop while the player composes a reply.
        SetTalking(false, false);
        // Local to this call, so it is true only for the first submission from each opened box;
        // later submissions from the same box pass false. Cancelling the box exits the display.
        bool firstSpeechFromPlayer = true;
        UIInterface.SpeechDisplay.OpenPlayerSpeechOptions(GameState.InteractTargetObj?.Name, "Say or type your response.", (speech, fromMicrophone) =>
        {
            SendPlayerSpeech(speech, firstSpeechFromPlayer, fromMicrophone);
            firstSpeechFromPlayer = false;
        }, UIInterface.SpeechDisplay.Exit);
    }

    public void SubmitSyntheticPlayerSpeech(string speech)
    {
        // Counts as a typed first turn, so the first-turn context is added and the text is echoed
        // on the display.
        SendPlayerSpeech(speech, true, false);
    }

    void SendPlayerSpeech(string speech, bool firstSpeechFromPlayer, bool fromMicrophone)
    {
        if (GameState.InteractTargetObj == null)
        {
            return;
        }

        // Intercept dev cheat codes before sending to LLM
        if (StepCompletionDetector.TryHandleDevCheatCode(speech, GameState.InteractTargetObj?.Name))
        {
            return;
        }

        string prefix = "";
        // Only character targets get a prompt; for other targets nothing is sent and any pending
        // gift stays stored.
        if (GameState.InteractTargetObj is {AIObjectType: AIObjectType.Character})
        {
            if (TextUtils.IsSet(speech))
            {
                StepCompletionDetector.LogSpeech(Singleton<RoomManager>.Obj?.Player?.name ?? "Player", GameState.InteractTargetObj?.Name, speech);
            }
            if (TextUtils.IsSet(speech)) {
                prefix =
                $"The player speaks to '{GameState.InteractTargetObj?.Name}' and says '{speech.Trim()}'. ";
            }
            // The gift sentence goes before the speech sentence. Example: giving 'apple' to
            // 'Guard' while saying 'hi' yields "The player gives 'apple' to 'Guard'. The player
            // speaks to 'Guard' and says 'hi'. ".
            if (TextUtils.IsSet(pendingGivenItem))
            {
                prefix =
                $"The player gives '{pendingGivenItem}' to '{GameState.InteractTargetObj?.Name}'. " + prefix;
                pendingGivenItem = null;
            }
            AIStoryCharacterNPC aiStoryCharacter = GameState.InteractTargetObj?.AIStory as AIStoryCharacterNPC;
            if (firstSpeechFromPlayer)
            {
                if (aiStoryCharacter != null)
                {
                    // The profile header is added only when at least one of the three fields is
                    // set. If a relationship is missing but another field is set, the stranger
                    // sentence is added in its place.
                    if (TextUtils.IsSet(aiStoryCharacter.RelationshipToPlayer) || TextUtils.IsSet(aiStoryCharacter.FeelingsTowardPlayer) || TextUtils.IsSet(aiStoryCharacter.MannerOfSpeech))
                    {
                        prefix += "\n\nInformation on the interaction:";
                        if (TextUtils.IsSet(aiStoryCharacter.RelationshipToPlayer))
                        {
                            prefix +=
                                $"\nRelationship with the player: {aiStoryCharacter.RelationshipToPlayer}. ";
                        }
                        else
                        {
                            prefix +="The player is a stranger to the character.";
                        }
                        if (TextUtils.IsSet(aiStoryCharacter.FeelingsTowardPlayer))
                        {
                        prefix +=
                                $"Feelings towards the player: {aiStoryCharacter.FeelingsTowardPlayer}. ";
                        }
                        if (TextUtils.IsSet(aiStoryCharacter.MannerOfSpeech))
                        {
                        prefix +=
                             $"\nIf {aiStoryCharacter.Name} speaks, use their manner of speech: {aiStoryCharacter.MannerOfSpeech}. Do NOT prefix speech with the style in parentheses.";
                        }
                    }
                }
                // Verb context is appended on every first turn, even when the target's story is
                // not an NPC story.
                prefix = VerbManager.AppendConversationContext(prefix, GameState.InteractTargetObj?.Name);
            }
            // The external hook runs on every turn, not only the first, and only for NPC stories.
            if (aiStoryCharacter != null && GetAdditionalContext != null)
            {
                prefix += GetAdditionalContext(aiStoryCharacter);
            }
            // This closing instruction tells the model to finish with YieldConversation or
            // EndConversation, which are the tool calls that move the conversation on.
            prefix +=
                $"Calls tools for {GameState.InteractTargetObj?.Name}'s response. IMPORTANT: Say should only be called for {GameState.InteractTargetObj?.Name}. Do NOT speak for the player or put words in their mouth — the player's text is already sent. When done, call either YieldConversation (to continue the conversation and allow the player to speak again) or EndConversation (to end the conversation, if a natural end point is reached).";
            // The model's reply is taken as tool calls into the registered methods. The request is
            // not awaited, so the echo below is queued right after it is issued.
            AIManager.Obj.GameplayLLM.GetToolCallsOnly(ContextMode.Minimal, prefix,
                $"Player speaks to {GameState.InteractTargetObj?.Name}", AILogType.PlayerSpokenMessage);
            if (TextUtils.IsSet(speech))
            {
                // Set for any non-empty player speech, whether typed or spoken.
                UIInterface.SpeechDisplay.PlayerGeneratedSpeech = true;
                // Typed input is echoed so it's visible in chat.
                if (!fromMicrophone)
                {
                    // Only typed text is echoed and animated; microphone input is not put on the
                    // display.
                    SetTalking(true, false);
                    UIInterface.SpeechDisplay?.Enqueue(
                        Singleton<RoomManager>.Obj.Player.name, speech, false, null);
                }
            }
        }
    }

    /// <summary>
    /// A null argument leaves that side unchanged: SetTalking(true, null) animates only the player.
    /// The style is passed to whichever side is set.
    /// </summary>
    public void SetTalking(bool? playerTalking, bool? targetTalking, string talkingStyle = null)
    {
        if (playerTalking.HasValue && Singleton<RoomManager>.Obj != null)
        {
            Singleton<RoomManager>.Obj?.Player?.SetTalking(playerTalking.Value, talkingStyle);
        }

        if (targetTalking.HasValue)
        {
            GameState.InteractTarget.SetTalking(targetTalking.Value, talkingStyle);
        }
    }

    #region LLMTools

    [Description(
        @"Call when the conversation reaches a natural end point. Call this instead of yield conversation when the character has told the player to go off and do something, or has said goodbye (dont worry about cutting it off too soon, they can always restart a conversation).")]
    [DoesntNeedResponseFromAI]
    void EndConversation()
    {
        // The exit is deferred until queued lines finish, so the model's last Say calls still
        // play.
        UIInterface.SpeechDisplay?.WhenDone(UIInterface.SpeechDisplay.Exit);
    }

    [Description("Call when done acting and you want to allow the player to continue the conversation.")]
    [DoesntNeedResponseFromAI]
    void YieldConversation()
    {
        // With no character story on the target, yielding acts as ending the conversation.
        if (!(GameState.InteractTargetObj?.AIStory is AIStoryCharacter aiStoryCharacter))
        {
            YieldToPlayer();
            return;
        }
        // Clears the greeting so restarting the conversation will not replay it.
        aiStoryCharacter.IntroductoryGreeting = null;
        // Reopens the input box once queued lines finish; the box sends its first submission as a
        // first turn.
        UIInterface.SpeechDisplay?.WhenDone(PopupPlayerSpeechBox);
        UIInterface.SpeechDisplay.CharacterGeneratedSpeech = true;
    }
    
    [Description("Call when done acting and have no more follow ups and can yield control to the player.")]
    [DoesntNeedResponseFromAI]
    void YieldToPlayer()
    {
        // Behaves exactly like EndConversation.
        EndConversation();
    }

    [Description(
        "Makes a character say or do something. Be sure to use the character's manner of speech if they have one defined. Do not prefix speech with the style.")]
    void Say([Description("The name of the character that is speaking. Must be a character in the scene.")] string speakerName,
        [Description("The name of the character that is being spoken to. Must be a character in the scene.")] string targetName,
        [Description("The speech to say. Use the character's manner of speech (accent, speech pattern, etc.) if defined. Must contain ONLY the spoken words - do NOT include stage directions, action descriptions, or non-verbal cues, neither in angle brackets like <smiles> nor asterisks like *waves*. Use the performance parameter for delivery cues. Do not include parenthetical style labels.")] string speech,
        [Description("Animation style. Pick the closest match to the character's emotion. Vary between lines!")] TalkingStyle talkingStyle = TalkingStyle.Neutral)
    {
        // Empty lines are ignored and nothing is logged.
        if (!TextUtils.IsSet(speech))
        {
            return;
        }

        // Drop verbatim repeats in a row from the same speaker so the player only hears each line once.
        if (StepCompletionDetector.IsRepeatOfLastLine(speakerName, speech))
        {
            Debug.Log($"<color=orange>[Say] Skipped duplicate line from '{speakerName}' (verbatim repeat of the previous line).</color>");
            return;
        }

        // Logged before display, so the repeat check above sees this line next time.
        StepCompletionDetector.LogSpeech(speakerName, targetName, speech);

        // The player is identified by comparing names.
        bool isPlayerSpeaking = speakerName == Singleton<RoomManager>.Obj?.Player?.name;
        // Trace: an NPC speaking gives true; the player speaking to a character target gives
        // false; the player speaking with no target or a non-character target gives null, which
        // leaves the target's animation untouched.
        bool? targetTalking = GameState.InteractTargetObj is {AIObjectType: AIObjectType.Character} || !isPlayerSpeaking
                                  ? !isPlayerSpeaking
                                  : null;

        // If there is no interaction target, focus the camera on the speaker.
        bool hasInteractTarget = GameState.InteractTargetObj != null;
        GameObject speakerObj = null;
        // Say takes focus itself only when nothing is targeted, the speaker is not the player, and
        // the named object is active in the scene.
        if (!hasInteractTarget && !isPlayerSpeaking
                               && Singleton<GameManager>.Obj.NameToObject.TryGetValue(speakerName, out var speakerDf)
                               && speakerDf.gameObject.activeInHierarchy)
        {
            speakerObj = speakerDf.gameObject;
            GameState.SetInteractTarget(speakerObj, default);
            var player = Singleton<RoomManager>.Obj?.Player;
            if (player != null)
            {
                player.gameObject.GetOrAddComponent<FacingController>().Face(speakerObj.transform);
            }

            speakerObj.GetOrAddComponent<FacingController>().Face(player?.transform);
        }

        // Runs when the display starts the line. It sets the talking animations and fires the
        // conversation-started event only when this Say took the focus.
        System.Action onStart = () =>
        {
            SetTalking(isPlayerSpeaking, targetTalking, talkingStyle.ToString());
            if (speakerObj != null)
            {
                GameFlow.TriggerConversationStarted(speakerObj);
            }
        };
        // Releases focus only when the target is still this speaker, so a conversation that began
        // meanwhile keeps its target.
        System.Action<bool> onEnd = _ =>
        {
            if (speakerObj != null)
            {
                GameFlow.TriggerConversationEnded(speakerObj);
                // Restore camera to the original interaction if it still points at this speaker.
                if (GameState.InteractTarget == speakerObj)
                {
                    Singleton<RoomManager>.Obj?.Player?.gameObject.GetComponent<FacingController>()?.Face(null);
                    speakerObj.GetComponent<FacingController>()?.Face(null);
                    GameState.SetInteractTarget(null, default);
                }
            }
        };
        // On cancel, the speaker and both conversation sides stop their talking animations.
        System.Action onCancel = () =>
        {
            speakerObj.SetTalking(false);
            SetTalking(false, false);
        };
        UIInterface.SpeechDisplay?.Enqueue(
            speakerName,
            speech, false, onStart, onEnd, onCancel);
    }

    [Description(
        @"Call ONCE, immediately after the Say line that just achieved the conversation's stated objective, to report success and fire the success popup. For single-result steps that means the required outcome was achieved; for branching-choice steps it means the player has clearly committed to one of the branches (any of them — the game decides which afterwards). This is a report, NOT speech: do NOT repeat or re-send the line you just said. Call it only once per conversation, and never before the objective is genuinely met. Afterwards still call YieldConversation (let the player keep talking) or EndConversation as fits.")]
    void ConversationSucceeded(
        [Description("A very short (5-10 word) reason shown to the player explaining what they just achieved (e.g. 'Convinced the guard to step aside', 'Learned the tomb's location').")] string reason)
    {
        // The reason goes straight to the step tracker; the tool itself shows nothing and queues
        // no line.
        StepCompletionDetector.DeclareObjectiveReached(reason);
    }

    [Description("Narrates text as a narrator, displayed at the bottom of the screen without a specific speaker. Use for setting the scene, describing events, or providing context.")]
    void Narrate([Description("The narration text to display and speak.")] string text)
    {
        // Narration has no speaker, and both its start and end callbacks stop the talking
        // animations.
        if (TextUtils.IsSet(text))
        {
            UIInterface.SpeechDisplay?.Enqueue(
                null,
                text, false, () => SetTalking(false, false), _ => SetTalking(false, false));
        }
    }

    [Description("Description of an action.")]
    void DescribeAction([Description(
        "A brief description of the action, only words that describe the action no other description, less than 10 words. Dont specify the speaker or target names, only the action, very short.")]
    string actionDescription,
        [Description("The name of the object or character that is performing the action. Must be a object or character in the scene.")]
        string objectOrCharacterName)
    {
        if (TextUtils.IsSet(actionDescription))
        {
            // An actor is resolved only with no interaction target and a non-player actor. Unlike
            // Say, it is not checked for being active, and it never takes the interaction target.
            bool hasInteractTarget = GameState.InteractTargetObj != null;
            bool isPlayerActor = objectOrCharacterName == Singleton<RoomManager>.Obj?.Player?.name;
            GameObject actorObj = !hasInteractTarget && !isPlayerActor
                                  && Singleton<GameManager>.Obj.NameToObject.TryGetValue(objectOrCharacterName, out var actorDf)
                                ? actorDf.gameObject
                                : null;
            // The action is shown in angle brackets. Its NPC's behaviour pauses when the entry
            // starts and resumes when it ends.
            UIInterface.SpeechDisplay?.Enqueue(objectOrCharacterName,
                $"<{actionDescription}>", true, () =>
                {
                    SetTalking(false, false);
                    actorObj?.GetComponentInParent<NPCBehaviour>()?.Pause();
                },
                (b) =>
                {
                    SetTalking(false, false);
                    actorObj?.GetComponentInParent<NPCBehaviour>()?.Resume();
                });
        }
    }

    [Description(
        "Generates and plays a sound effect based on the provided description. Use this to create ambient sounds, action sounds, or any audio effects that enhance the scene.")]
    void PlaySoundEffect([Description(
        "A detailed description of the sound effect to generate, e.g., 'door creaking open', 'footsteps on gravel', 'wind howling through trees'.")]
    string soundDescription)
    {
        // The description is passed for both text arguments, and Forget lets the tool return
        // before the sound is made.
        Singleton<AudioManager>.Obj.MakeSoundEffect(soundDescription, soundDescription, null).Forget();
    }

    #endregion

    #region Speaker Focus

    /// <summary>
    /// When there is no interaction target, moves camera focus to the speaking NPC
    /// and pauses its behaviour for the duration of this line.
    /// </summary>
    public bool TryFocusOnSpeaker(string characterName, bool isStageAction)
    {
        // Each refused case returns false and changes nothing, so the caller knows no focus was
        // taken.
        if (isStageAction || !TextUtils.IsSet(characterName))
        {
            return false;
        }

        // The player's own lines don't move the focus.
        if (characterName == Singleton<RoomManager>.Obj?.Player?.name)
        {
            return false;
        }

        // Only take focus when nothing else is the interaction target.
        if (GameState.InteractTarget != null)
        {
            return false;
        }

        if (!Singleton<GameManager>.Obj.NameToObject.TryGetValue(characterName, out var deObj))
        {
            return false;
        }

        var newTarget = deObj.gameObject;
        if (!newTarget.activeInHierarchy)
        {
            return false;
        }

        // The target is recorded so ClearSpeakerFocus can undo it. The NPC's behaviour pauses
        // until that call resumes it.
        speakerFocusTarget = newTarget;
        GameState.SetInteractTarget(speakerFocusTarget);
        speakerFocusTarget.GetComponentInParent<NPCBehaviour>()?.Pause();
        var player = Singleton<RoomManager>.Obj?.Player;
        if (player != null)
        {
            player.gameObject.GetOrAddComponent<FacingController>().Face(speakerFocusTarget.transform);
        }
        speakerFocusTarget.GetOrAddComponent<FacingController>().Face(player?.transform);
        return true;
    }

    public void ClearSpeakerFocus()
    {
        // Nothing is done unless TryFocusOnSpeaker took focus and it has not been cleared since.
        if (speakerFocusTarget == null)
            return;

        // Restore player facing.
        Singleton<RoomManager>.Obj?.Player?.gameObject.GetComponent<FacingController>()?.Face(null);
        speakerFocusTarget.GetComponent<FacingController>()?.Face(null);

        // Release the interaction target if it is still the speaker.
        if (GameState.InteractTarget == speakerFocusTarget)
        {
            // Facing is reset in any case, but the target is released only if it is still the
            // speaker, so a conversation started in between keeps its target.
            GameState.SetInteractTarget(null, default);
        }

        speakerFocusTarget.GetComponentInParent<NPCBehaviour>()?.Resume();
        speakerFocusTarget = null;
    }

    #endregion

    /// <summary>
    /// Created with the instance, so OnDestroy can iterate it even if tools were never registered.
    /// </summary>
    List<IDisposable> toolRegistrations = new List<IDisposable>();
}
