using System;
using Cysharp.Threading.Tasks;
using Gameplay.GameFramework;

public class SpeechDisplayUIController :
    Singleton<SpeechDisplayUIController>, ISpeechDisplay
{
    public bool CharacterGeneratedSpeech { get; set; }
    public bool PlayerGeneratedSpeech { get; set; }
    /// <summary>
    /// Passes the speech through to the bubble manager unchanged.
    /// </summary>
    public void Enqueue(string character, string text, bool stageAction, Action onStart = null, Action<bool> onComplete = null, Action onAudioComplete = null, bool skipFocus = false, string performance = null)
    {
        Singleton<SpeechBubbleManagerUI>.Obj.Enqueue(character, text, stageAction, onStart, onComplete, onAudioComplete, skipFocus, performance);
    }

    public void WhenDone(Action done)
    {
        Singleton<SpeechBubbleManagerUI>.Obj.WhenDone(done);
    }
    public void ShowTransientMessage(string text, float durationSeconds) =>
        SpeechBubbleUI.OpenTransient(text, durationSeconds);
    public bool IsOpen() => Singleton<SpeechBubbleManagerUI>.Obj.AnyActiveOrPendingBubbles() || Singleton<PlayerSpeechUI>.Obj.IsOpen();
    public void SkipNonBlockingSpeech() => Singleton<SpeechBubbleManagerUI>.Obj?.SkipNonBlockingSpeech();
    /// <summary>
    /// Escape and the click blocker close only when something is open, the game flow is ready, and
    /// the player UI has CloseOnEscape enabled.
    /// </summary>
    public bool CanClose() => IsOpen() && GameFlow.Ready && Singleton<PlayerSpeechUI>.Obj.Features.HasFlag(PlayerSpeechFeatures.CloseOnEscape);

    public bool IsDone() => !IsOpen();

    public void OpenPlayerSpeechOptions(
        string characterName,
        string headerText,
        Action<string, bool> textSelected,
        Action onBye)
    {
        Singleton<PlayerSpeechUI>.Obj.Open(textSelected, onBye,
            PlayerSpeechFeatures.Suggestions | PlayerSpeechFeatures.CloseOnEscape,
            headerText, characterName);
        MouseBlockerUI.Show(Singleton<PlayerSpeechUI>.Obj.transform.parent, () =>
        {
            if (CanClose())
                Exit();
        });
    }

    public void Exit()
    {
        // The target is captured before SetInteractTarget(null) clears it, so the end event and
        // completion check still get the character name.
        var npc = GameState.InteractTargetObj;
        var characterName = npc?.Name;
        Singleton<SpeechController>.Obj.SetTalking(false, false);
        Singleton<SpeechBubbleManagerUI>.Obj.Clear();
        Singleton<PlayerSpeechUI>.Obj.Hide();
        MouseBlockerUI.Hide();
        GameState.SetInteractTarget(null);
        if (npc != null)
            npc.GetComponentInParent<NPCBehaviour>()?.Resume();
        GameFlow.TriggerConversationEndedEvent(characterName, PlayerGeneratedSpeech);

        VerbManager.CheckConversationCompletion(characterName, PlayerGeneratedSpeech).Forget();

        // Reset after both consumers have read PlayerGeneratedSpeech.
        CharacterGeneratedSpeech = false;
        PlayerGeneratedSpeech = false;
    }

    protected override void Awake()
    {
        base.Awake();
        UIInterface.SpeechDisplay = this;
        EscapeHandler.Register(EscapeHandler.Priority.Dialog, CanClose, Exit, this, true);
    }

    private void OnDestroy()
    {
        EscapeHandler.Unregister(this);
    }
}
