using Cysharp.Threading.Tasks;
using LanriNia;
using Backend;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static System.Net.Mime.MediaTypeNames;
using static UIInterface;
using Analytics;
using System;
using System.Threading.Tasks;
using GameEvents.Internal;
#if !UNITY_IOS || UNITY_EDITOR
using HighlightPlus;
#endif

public class GameManager : Singleton<GameManager>, ISubscriber
{
    public string Theme;
    public Dictionary<string, PelnoRoObj> NameToObject = new();
    public List<UnityRoom> Rooms;
    public bool SkipPlayer;
    public bool TestRoomGeneration;
    public static Initializer RoomSceneInit = new();
    public static Initializer OpeningComplete = new();
    public static DreamEvent GameExitEvent = new();
    public static DreamEvent<string> ReplayRequestedEvent = new();

    public Action<string> OnIntroductoryThoughtsSetup;

    private const string SCENE_PREFS_KEY = "LastSceneSetup";

    public bool IsGenerating { get; private set; }

    public static bool OpeningInProgress { get; private set; }

    public bool Exiting { get; private set; }

    public bool IsGameStarted => AIGameDefinition.CurrentGame != null;

    public HintManager HintManager { get; private set; }

    static bool gameFadedInStarted;

    System.Collections.Generic.List<System.Action> ISubscriber.UnsubscribeActions { get; set; }

    protected override void Awake()
    {
        base.Awake();

        // Wire up the play-through check to avoid AI Gen → AILib dependency
        Utils.AiPayloadBuilder.IsPlaythroughCallback = () => !IsGenerating;

        // Register as the escape handler early, before any scene is fully set up.
        // This ensures escape can open the pause menu even before game data is loaded.
        GameEvents.Internal.GameEventRunner.RegisterEscapeHandler();
    }

    private void OnDestroy()
    {
        SubscriptionTracker.UnsubscribeAll(this);
    }

    public async void Exit()
    {
        if (Exiting)
            return;

        if (IsGameStarted)
            AnalyticsService.LogGameplaySessionEnd("return_to_forge");

        Exiting = true;

        OpeningInProgress = false;

        GameFlow.EnableFastForward();

        GameEventRunner.Cleanup();

        await UniTask.WaitUntil(() => !GameFlow.ActionQueue.HasPendingActions && !GameFlow.ActionQueue.IsExecuting);

        HintManager?.Shutdown();
        HintManager = null;

        NameToObject.Clear();
        RuntimeDestroyedStoryObjects.Clear();
        Rooms.Clear();
        IsGenerating = true;
        OpeningComplete.Reset();

        gameFadedInStarted = false;

        GameExitEvent.Invoke();

        await UniTask.Yield();

        AIGameDefinition.DestroyCurrentGameTextures();

        AILib.MeshLoader.ClearCache();

        AIGameDefinition.ClearCurrentGame();

        Exiting = false;
    }

    public async Task StartGame(UnityRoom room, AIGameDefinition gameDefinition)
    {
        AIGameDefinition.FinalizeGenerationAndClone();

        IsGenerating = false;

        RuntimeDestroyedStoryObjects.Clear();

        foreach (var element in gameDefinition.AllElements)
        {
            if (element.Story is AIStoryObject storyObject)
                storyObject.InInventoryOfCharacterOrObject = storyObject.InitialOwner;
        }

        Steps.Internal.LockedStepPreventionController.ClearTracking();

        Singleton<RoomManager>.Obj.SetRoom(room);

        Rooms.Add(room);

        Splats.SplatBackground.Create(
            gameDefinition.BackgroundSplatFolder,
            room.Bounds,
            room.GetWorldFloorPolygonXZ(),
            room.WallThickness);

        foreach (var sceneObject in room.GetComponentsInChildren<PelnoRoObj>(true))
            RegisterObj(room, sceneObject);

        RoomManager.RoomObjectsRegistered.Initialize();

        Steps.Internal.LockedStepPreventionController.SeedTrackedItemsFromPlayerInventory();

        HintManager = new HintManager();
        HintManager.Initialize();

        Singleton<GameTools>.Obj.RegisterFunctions();

        await UpdateContext();
        gameDefinition.OnUpdated += (bool notifyAI) =>
            {
                if (notifyAI)
                    UpdateContextNextTick = true;
            };

        Singleton<AudioManager>.Obj?.StartBackgroundMusic();

        OpeningInProgress = true;
    }

    private void RefreshCharactersInScene()
    {
        var game = AIGameDefinition.CurrentGame;
        if (game == null) return;

        game.CharactersInScene = Singleton<RoomManager>.Obj.ActiveCharacterNames.ToList();
    }

    private async UniTask UpdateContext()
    {
        if (Exiting)
            return;

        RefreshCharactersInScene();
        string context = AIGameDefinition.CurrentGame.CreateContext();
        await Singleton<AIManager>.Obj.GameplayLLM.UpdateSession(context);
    }

    bool UpdateContextNextTick;
    void Update()
    {
        EscapeHandler.HandleUpdate();

        if (UpdateContextNextTick)
        {
            UpdateContextNextTick = false;

            UpdateContext().Forget();
        }
    }

    private void RegisterObj(UnityRoom room, PelnoRoObj sceneObject)
    {
        sceneObject.InRoom = room?.name; // room may be MainRoom or Closet
        NameToObject[sceneObject.Name] = sceneObject;
    }

    public Vector3 GetCharacterTopPosition(string sourceName)
    {
        if (!NameToObject.TryGetValue(sourceName, out var sceneObject))
            return Vector3.zero;

        // For characters with skeletal models, try to find the head bone
        if (sceneObject.IsCharacter)
        {
            var animator = sceneObject.GetComponentInChildren<Animator>();
            var headBone = animator != null ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
            if (headBone != null)
            {
                Vector3 pos2 = sceneObject.transform.position;
                return new Vector3(pos2.x, headBone.position.y + 0.3f, pos2.z);
            }
        }

        // For characters with a defined height, use collider position + height
        if (sceneObject.IsCharacter && sceneObject.AIVisual is AIVisualCharacter charVisual && charVisual.Height > 0)
        {
            Vector3 pos = sceneObject.transform.position;
            return new Vector3(pos.x, pos.y + charVisual.Height + 0.15f, pos.z);
        }

        // Fallback: render bounds top
        var renderer = sceneObject.GetComponentInChildren<Renderer>();
        if (renderer != null)
        {
            var bounds = renderer.bounds;
            return new Vector3(bounds.center.x, bounds.max.y + 0.15f, bounds.center.z);
        }

        // Last resort fallback
        return sceneObject.transform.position + Vector3.up * 2f;
    }

    public bool IsCharacterOnScreen(string sourceName)
    {
        if (!TextUtils.IsSet(sourceName) || !NameToObject.ContainsKey(sourceName))
            return false;

        Vector3 topPosition = GetCharacterTopPosition(sourceName);
        Vector3 screenPosition = Camera.main.WorldToScreenPoint(topPosition);

        // Check if behind camera
        if (screenPosition.z < 0)
            return false;

        // Check if within screen bounds
        return (screenPosition.x >= 0 && screenPosition.x <= Screen.width &&
                screenPosition.y >= 0 && screenPosition.y <= Screen.height);
    }

    public Vector2 GetCharacterPositionScreen(string sourceName)
    {
        // Default position if character not found
        Vector2 defaultPosition = new Vector2(Screen.width * 0.5f, Screen.height * 0.1f);

        if (!NameToObject.ContainsKey(sourceName))
            return defaultPosition;

        Vector3 topPosition = GetCharacterTopPosition(sourceName);
        Vector3 screenPosition = Camera.main.WorldToScreenPoint(topPosition);

        if (screenPosition.z < 0)
            return defaultPosition;

        // Add some offset above the character
        screenPosition.y += Screen.height * 0.06f;

        // Keep on screen
        if (screenPosition.x >= 0 && screenPosition.x <= Screen.width &&
            screenPosition.y >= 0 && screenPosition.y <= Screen.height)
        {
            return screenPosition;
        }

        return defaultPosition;
    }

    public void SwapItem(string itemName, string newItemName)
    {
        bool changed = false;
        if (TextUtils.IsSet(itemName))
        {
            Singleton<RoomManager>.Obj.Player.RemoveItem(itemName);
            changed = true;
        }
        if (TextUtils.IsSet(newItemName))
        {
            Singleton<RoomManager>.Obj.Player.AddItem(newItemName);
            Steps.Internal.LockedStepPreventionController.TrackItemReceived(newItemName);
            changed = true;
        }
        if (changed)
            AIGameDefinition.CurrentGame.MarkUpdated(true);

        if (TextUtils.IsSet(itemName))
            CreateFloatingTextObj.Invoke($"Used {GetVisualName(itemName)}", Singleton<RoomManager>.Obj.Player.gameObject, 0f, true);
        if (TextUtils.IsSet(newItemName))
            QueueInventoryFloatingText?.Invoke(newItemName, $"Received {GetVisualName(newItemName)}");
    }

    public void TransferItem(string itemName, string sourceName, string targetName)
    {
        if (!TextUtils.IsSet(itemName))
            return;

        if (sourceName?.ToLower() == "none")
            sourceName = null;
        if (targetName?.ToLower() == "none")
            targetName = null;
        var changed = false;

        if (sourceName != null && NameToObject.TryGetValue(sourceName, out var source))
        {
            if (source.Inventory?.Contains(itemName) == true)
            {
                source.RemoveItem(itemName);
                changed = true;
                AIGameDefinition.CurrentGame.MarkUpdated(true);
            }
        }

        if (changed && sourceName == Singleton<RoomManager>.Obj.Player.Name)
        {
            CreateFloatingTextObj.Invoke($"Gave {GetVisualName(itemName)}", Singleton<RoomManager>.Obj.Player.gameObject, 0f, true);
        }

        if (targetName == Singleton<RoomManager>.Obj.Player.Name)
        {
            if (GameFlow.FastForward)
                DoItemReceipt(itemName, targetName);
            else
                QueueItemReceipt(itemName, targetName);
        }
        else
            DoItemReceipt(itemName, targetName); // give charater inventory now, but show it after dialog/action/animation
    }

    private void QueueItemReceipt(string itemName, string targetName)
    {
        GameFlow.ActionQueue.Enqueue(async () =>
        {
            if (DoItemReceipt(itemName, targetName))
                QueueInventoryFloatingText?.Invoke(itemName, $"Received {GetVisualName(itemName)}");
            await UniTask.Delay(2000);
        }, $"ItemReceipt:{itemName}").Forget();
    }

    private bool DoItemReceipt(string itemName, string targetName)
    {
        if (targetName == null || !NameToObject.TryGetValue(targetName, out var target))
            return false;

        if (target.Inventory?.Contains(itemName) == true)
            return false;

        target.AddItem(itemName);
        AIGameDefinition.CurrentGame.MarkUpdated(true);

        if (target.IsPlayer)
            Steps.Internal.LockedStepPreventionController.TrackItemReceived(itemName);

        var item = NameToObject.GetOrDefault(itemName);
        if (item != null)
        {
            if (item.AIVisualObject?.CountInRoom > 1)
                item.AIVisualObject.CountInRoom--;
            item.Placed = false;
            item.gameObject.SetActive(false);
        }

        return true;
    }

    public async void GameFadedIn(UnityRoom room, AIGameDefinition game, bool skipFirstCutscene = false)
    {
        if (gameFadedInStarted)
        {
            Debug.LogError($"{nameof(GameFadedIn)} called twice - skipping");
            return;
        }
        gameFadedInStarted = true;

        if (game.StoryBrief?.Intro?.OpeningEvents != null)
        {
            var openingEvents = game.StoryBrief.Intro.OpeningEvents;

            if (skipFirstCutscene && openingEvents.Count > 0 && openingEvents[0].EventType == AIGameEventType.Cutscene)
                openingEvents = openingEvents.Skip(1).ToList();

            if (GameConfig.Obj.SkipRoomIntro)
            {
                foreach (var evt in openingEvents.Where(e => e.EventType == AIGameEventType.CharacterEntrance))
                    SpawnCharacterImmediate((string)evt.Target, room);
            }
            else if (openingEvents.Count > 0)
            {
                GameEventRunner.EnqueueEvents(openingEvents);
            }
        }

        // if there are no events to process, ActionQueue may not start
        await GameFlow.ActionQueue.Enqueue(() =>
        {
            OpeningInProgress = false;
            OpeningComplete.Initialize();
            return UniTask.CompletedTask;
        }, "OpeningComplete");
    }

    void SpawnCharacterImmediate(string characterName, UnityRoom room)
    {
        if (!TextUtils.IsSet(characterName))
            return;
        if (!room.AllObjectsDict.TryGetValue(characterName, out var character))
            return;
        if (character.Placed)
            return;

        character.transform.position = room.Bounds.center.WithY(0);
        character.gameObject.SetActive(true);
        character.Placed = true;
    }

    public async UniTask PlayImmediateCutscene(AIGameDefinition game)
    {
        // Play only the first cutscene from opening events
        var cutsceneEvent = game?.StoryBrief?.Intro?.OpeningEvents?.FirstOrDefault();

        if (cutsceneEvent == null || cutsceneEvent.EventType != AIGameEventType.Cutscene)
            return;

        GameEventRunner.EnqueueEvents(new[] { cutsceneEvent });

        // Wait for AT LEAST one frame to ensure the action queue has processed the cutscene
        await GameFlow.ActionQueue.Enqueue(() => UniTask.CompletedTask, "AwaitCutscene");
    }

    internal void UnregisterSceneObject(PelnoRoObj sceneObject)
    {
        NameToObject.Remove(sceneObject.Name);
    }

    internal PelnoRoObj GetByName(string targetName)
    {
        if (NameToObject.TryGetValue(targetName, out var pelnoRoObject))
            return pelnoRoObject;
        Debug.LogError($"Object {targetName} not found");
        return null;
    }

    public PelnoRoObj FindByLooseName(string name, bool fuzzyFallback = true)
    {
        if (!TextUtils.IsSet(name))
            return null;

        if (NameToObject.TryGetValue(name, out var exact))
            return exact;

        var normalized = NormalizeForLooseMatch(name);

        foreach (var kvp in NameToObject)
        {
            if (NormalizeForLooseMatch(kvp.Key) == normalized) return kvp.Value;
        }

        if (!fuzzyFallback) return null;

        PelnoRoObj best = null;
        var bestSim = 0.6f;
        foreach (var kvp in NameToObject)
        {
            var sim = StringUtils.StringSimilarity(normalized, NormalizeForLooseMatch(kvp.Key));
            if (sim > bestSim) { bestSim = sim; best = kvp.Value; }
        }
        return best;
    }

    private static string NormalizeForLooseMatch(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var c in s)
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    public string GetVisualName(string objectName)
    {
        if (string.IsNullOrEmpty(objectName))
            return objectName;

        var actualObject = NameToObject.GetOrDefault(objectName);
        return actualObject?.AIVisual?.VisualName ?? objectName;
    }
}
