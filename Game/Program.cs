// The start: the Unity player's part. Sets up the engine stand-in, builds the main scene's root objects and runs the player loop;
// standard input is the host console (one command a line, between frames).
using System;
using UnityEngine;

/// <summary>
/// Main passes MainScene to PlayerHost.Run in the order listed here. The array is a static readonly
/// field, so each builder call in it runs once, when Program is first used, before Main hands it
/// on. Which canvas draws on top comes from sorting order, not from place in this list: intro cover
/// 60, store 50, title 30, speech bubbles 25, speech input 20, inspiration bar 15, hub 10.
/// </summary>
public static class Program
{
    // Root objects of the main scene, in the order a scene would hold them: one line per object,
    // e.g. SceneLoader.Root(typeof(GlobalControl)) or SceneLoader.Root("UI", typeof(UIDocument), typeof(MainMenuUI)).
    // Each part's helper adds the objects its part needs.
    public static readonly SceneRoot[] MainScene =
    {
        SceneLoader.Root("IngameDebugConsole", typeof(IngameDebugConsole.DebugLogManager)),
        SceneLoader.Root(typeof(SteamManager)),
        SceneLoader.Root("Store", typeof(StoreProductManager), typeof(SteamPurchaseProvider), typeof(PurchaseCallbacks)),
        SceneLoader.Root(typeof(BackendAuthProvider)),
        SceneLoader.Root(typeof(PlayerManager)),
        SceneLoader.Root(typeof(BasicBackendAuthConnection)),
        SceneLoader.Root(typeof(GameCreationLimitTracker)),
        UiScene.Document("ImagePreviewUI", typeof(ImagePreviewUI)),
        UiScene.Document("InsufficientCreditsUI", typeof(InsufficientCreditsUI)),
        UiScene.Store(),
        SceneLoader.Root(nameof(AIManager), typeof(AIManager), typeof(AzureSpeechClient)),
        SceneLoader.Root(typeof(UISpriteRestyler)),
        FlowScene.DevCanvas(),
        UtilsScene.TopCanvas(),
        UtilsScene.Fader(),
        UtilsScene.Manager(),
        CompanionScene.IntroCover(),
        CompanionScene.Title(),
        CompanionScene.SpeechBubbles(),
        CompanionScene.Hub(),
        CompanionScene.SpeechInput(),
        CompanionScene.InspirationBar(),
        CompanionScene.InspirationPanels(),
        CompanionScene.GenerationSequence(),
        SceneLoader.Root(typeof(GameProposalUI_Legacy)),
        UiScene.Document(nameof(GameProposalUI), typeof(GameProposalUI)),
        UiScene.Document(nameof(GenerationQualityInfoUI), typeof(GenerationQualityInfoUI)),
        UiScene.Document("ShowInspirationUI", typeof(InspirationBar.UIToolkit.ShowInspirationUI)),
        UiScene.Document("VoiceRecordUI", typeof(VoiceRecord.VoiceRecordUI)),
        UiScene.Document(nameof(UI.GameViewUI), typeof(UI.GameViewUI)),
        UiScene.Document(nameof(GameEditor.GameEditorUI), typeof(GameEditor.GameEditorUI)),
        UiScene.Document(nameof(Feedback.FeedbackUI), typeof(Feedback.FeedbackUI)),
        UiScene.Document(nameof(PasteGameIdPopupUI), typeof(PasteGameIdPopupUI)),
        UiScene.Document(nameof(ShareGameIdPopupUI), typeof(ShareGameIdPopupUI)),
        UiScene.BlurBackdrop(),
        UiScene.Navigation(),
        UiScene.GameCompleted(),
        UiScene.DialogPrefabs(nameof(UI.NewUI.Profile.ProfilePanelUI)),
        UiScene.Document(nameof(UI.NewUI.Notifications.NotificationBellHost), typeof(UI.NewUI.Notifications.NotificationBellHost)),
        SceneLoader.Root(typeof(GameManager)),
        SceneLoader.Root(typeof(RoomManager)),
        GameScene.Builders(),
        GameScene.Audio(),
        GameScene.Cameras(),
        SceneLoader.Root(typeof(GameTools)),
        SceneLoader.Root(typeof(SpeechController)),
        SceneLoader.Root(typeof(InteractionController)),
        SceneLoader.Root(typeof(SpeechDisplayUIController)),
        SceneLoader.Root(typeof(ItemController)),
        GameScene.Interaction(),
        GameScene.Inventory(),
        GameScene.Emotes(),
        GameScene.Companion(),
        SceneLoader.Root(typeof(UIPrefabs)),
        UiScene.Document(nameof(ChoiceBranch.ChoiceBranchUI), typeof(ChoiceBranch.ChoiceBranchUI)),
        FlowScene.GlobalControl(),
    };

    /// <summary>
    /// Run gets this assembly, the scene roots and Console.In as the command source. Its int result
    /// goes through PlayerHost.Exit, and whatever that returns becomes the process exit code.
    /// </summary>
    public static int Main(string[] args) => PlayerHost.Exit(PlayerHost.Run(typeof(Program).Assembly, MainScene, Console.In));
}
