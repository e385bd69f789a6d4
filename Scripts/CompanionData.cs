/*
 * Keeps the companion's session state: the GamePrompt with its inspiration, player information,
 * conversation flags and a running script text. Initialize chooses, per debug flags or GameConfig
 * StartFresh, whether to wipe or load the prompt and player data, recalculates the inspiration
 * score, subscribes every inspiration change to a session save, and finally marks the static
 * Initializer done so callers waiting on RunIfOrWhenInitialized see loaded data. ClearPrompt
 * resets for a new prompt, and the script can be uploaded as UTF-8 text under the current game id.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AILib;
using Backend;
using Cysharp.Threading.Tasks;
using UnityEngine;

[Serializable]
public class CompanionData: ISubscriber
{
  [Header("Debug Options")]
  [SerializeField] private bool DoClearInspiration;
  [SerializeField] private bool DoClearPlayerInformation;
  public PlayerInformation      PlayerInformation;
  public GamePrompt             GamePrompt;
  /// <summary>
  /// Static, so waiters such as the camera can register before any instance exists.
  /// </summary>
  public static Initializer     Initializer = new();
  
  public                   bool InformedOfStartButton;
  public                   bool AskedForPersonalization;
  public                   bool AskedForMoreCharacters;
  public                   bool AskedForFictionOrCelebrity;
  public                   int  PlayerTurnCount;
  public                   string LastPictureRequest;
  string                   script;

  public Action<string> ScriptUpdatedEvent;

  public Inspiration Inspiration => GamePrompt?.Inspiration;

  List<Action> ISubscriber.UnsubscribeActions { get; set; }

  /// <summary>
  /// Wipes persisted player-scoped state: the persisted GamePrompt,
  /// companion-side gameplay state (first-session flag, inspiration
  /// panel placement), persisted inspiration images and player information.
  /// Called when StartFresh is requested so no prior-session state leaks through.
  /// </summary>
  public static void ApplyStartFreshToPersistedState()
  {
    GamePrompt.DeletePersisted();
    PlayerPrefs.DeleteKey("InspirationPanelState");
    PlayerPrefs.DeleteKey("CompletedFirstSession");
    Inspiration.CleanupPersistedImages();

    // Notify listeners that inspiration was cleared.
    Inspiration.InspirationClearedEvent?.Invoke();

    // A fresh instance is used only to clear the stored player information.
    new PlayerInformation().Clear();
  }

  public void Initialize()
  {
    // StartFresh forces both wipes regardless of the per-object debug flags.
    bool doClearInspiration = DoClearInspiration || GameConfig.Obj.StartFresh;
    bool doClearPlayerInfo = DoClearPlayerInformation || GameConfig.Obj.StartFresh;

    if (doClearInspiration || doClearPlayerInfo)
    {
      Debug.Log($"<color=cyan>[CompanionData] StartFresh={doClearInspiration} ClearPlayer={doClearPlayerInfo} | " +
                $"Pre-init entries={Inspiration?.InspirationEntries?.Count ?? -1} images={Inspiration?.InspirationImages?.Count ?? -1}</color>");
    }

    if (doClearInspiration)
    {
      ApplyStartFreshToPersistedState();
      // The persisted state is wiped before the empty prompt is created, so nothing old can be
      // reloaded.
      GamePrompt = new GamePrompt();
    }
    else
    {
      GamePrompt = LoadForgeState();
    }

    if (doClearPlayerInfo)
    {
      PlayerInformation = new PlayerInformation();
      PlayerInformation.Clear();
    }
    else
    {
      PlayerInformation = PlayerInformation.Load();
    }
    Inspiration.RecalculateScore();

    if (doClearInspiration || doClearPlayerInfo)
    {
      Debug.Log($"<color=cyan>[CompanionData] Post-init entries={Inspiration.InspirationEntries.Count} " +
                $"images={Inspiration.InspirationImages.Count} score={Inspiration.Score.TotalScore} " +
                $"playerName={PlayerInformation.Name ?? "null"}</color>");
    }

    // Each inspiration entry, image or voice change saves session state, which LoadForgeState
    // prefers on the next load when no incomplete generation exists.
    SubscriptionTracker.Subscribe(this, Inspiration.InspirationUpdatedEvent,
                                  _ => GamePrompt.SaveSessionState());
    SubscriptionTracker.Subscribe(this, Inspiration.InspirationImageUpdatedEvent,
                                  _ => GamePrompt.SaveSessionState());
    SubscriptionTracker.Subscribe(this, Inspiration.InspirationVoiceUpdatedEvent,
                                  _ => GamePrompt.SaveSessionState());

    // Signalled last so listeners run against the loaded prompt and player data.
    Initializer.Initialize();
  }

  /// <summary>
  /// Loads Forge state from disk with crash/restore handling:
  ///   1. Incomplete generation → keep the persisted GamePrompt
  ///   2. Session state
  ///   3. Persisted GamePrompt with inspiration but no generation
  ///   4. Blank state
  /// </summary>
  private static GamePrompt LoadForgeState()
  {
    GamePrompt canonical = GamePrompt.Load();

    // An unfinished generation beats session state so it can be resumed.
    if (canonical.HasIncompleteGeneration())
      return canonical;

    if (GamePrompt.HasSessionState())
      return GamePrompt.LoadSessionState();

    if (canonical.GenerationStatus == GenerationStatus.NotStarted
     && canonical.Inspiration != null
     && canonical.Inspiration.InspirationEntries.Count > 0)
    {
      // Only the inspiration carries over; the fresh prompt starts with default generation state.
      return new GamePrompt { Inspiration = canonical.Inspiration };
    }

    return new GamePrompt();
  }

  public void Dispose()
  {
    SubscriptionTracker.UnsubscribeAll(this);
  }

  /// <summary>
  /// Flags and turn count reset with the prompt, so the companion repeats its first-time prompts;
  /// the cleared event lets listeners such as the camera re-frame.
  /// </summary>
  public void ClearPrompt()
  {
    GamePrompt = new GamePrompt();
    GamePrompt.DeleteSessionState();
    GamePrompt.DeleteIfNotCompleted();
    Inspiration.InspirationClearedEvent?.Invoke();
    InformedOfStartButton   = false;
    AskedForPersonalization = false;
    AskedForMoreCharacters  = false;
    AskedForFictionOrCelebrity = false;
    PlayerTurnCount         = 0;
  }

  public void SavePlayerData()
  {
    PlayerInformation.Save();
  }

  public void AddToScript(string text)
  {
    // Each entry ends with a blank line; on a null script the first call "Hi" yields "Hi\n\n".
    script += text +"\n\n";
    ScriptUpdatedEvent?.Invoke(script);
  }

  public string GetScript()
  {
    return script;
  }

  public void Cleanup()
  {
    // Existing objects are kept, not replaced; only the script is reset.
    GamePrompt      ??= new GamePrompt();
    PlayerInformation ??= new PlayerInformation();

    script             = "";
  }

  public async UniTask UploadForgeConversationToBlob()
  {
    string path = AIGameDefinition.CurrentGameId + "/ForgeConversation.txt";

    byte[] data = Encoding.UTF8.GetBytes(script);

    await DreamFile.SaveDirectlyToBlob(data, path);
  }
}
