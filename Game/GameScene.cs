// The game's part of the main scene (017/024): cameras, companion, audio and the room builder, laid out the way the scene
// holds them so that their serialized references resolve; prefabs come from Resources/Prefabs.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Audio;

public static class GameScene
{
    /// <summary>The main camera with its brain, the static, orbital and interaction virtual cameras, and the fade manager.</summary>
    public static SceneRoot Cameras() =>
        SceneLoader.Root("Main Camera", typeof(Camera), typeof(CinemachineBrain), typeof(AudioListener), typeof(CameraManager), typeof(FadeManager))
            .With(root =>
            {
                root.tag = "MainCamera";
                Child(root, "staticCamera", typeof(CinemachineCamera));
                Child(root, "orbitalCamera", typeof(CinemachineCamera), typeof(CinemachineOrbitalFollow), typeof(CinemachineRotationComposer),
                    typeof(CinemachineInputAxisController), typeof(OrbitalCameraController));
                var interactionRoot = Child(root, "interactionCameraRoot");
                var follow = Child(interactionRoot, "InteractionFollowTarget");
                var cam = Child(interactionRoot, "interactableCam", typeof(CinemachineCamera), typeof(CinemachineRotationComposer), typeof(CinemachineFollow));
                cam.GetComponent<CinemachineCamera>().Follow = follow.transform;
                cam.GetComponent<CinemachineCamera>().LookAt = Child(interactionRoot, "InteractionLookAtTarget").transform;
                cam.AddComponent<InteractionCameraController>();
                Child(root, "SpeechInteractionGo");
                Set(root.GetComponent<FadeManager>(), "targetCamera", root.GetComponent<Camera>());
            });

    /// <summary>The companion ("Forge"): its manager, the spot the avatar stands on and the companion camera with its five framings (the last for generation).</summary>
    public static SceneRoot Companion() =>
        SceneLoader.Root(nameof(CompanionManager), typeof(CompanionManager))
            .With(root =>
            {
                var manager = root.GetComponent<CompanionManager>();
                manager.AvatarParent = Child(root, "AvatarParent").transform;
                manager.AvatarPrefab = Prefab("CompanionAvatar").GetComponent<CompanionAvatar>();
                var cameraGo = Child(root, "CompanionCamera", typeof(Camera), typeof(CompanionCamera));
                var settings = new List<CameraSetting>();
                for (int i = 0; i < 5; i++)
                {
                    var t = Child(cameraGo, "Setting" + i).transform;
                    t.localPosition = new Vector3(0, 1.4f + 0.2f * i, -2.5f - 0.5f * i);
                    settings.Add(new CameraSetting { Transform = t, FieldOfView = 40f + 5f * i });
                }
                var companionCamera = cameraGo.GetComponent<CompanionCamera>();
                companionCamera.cameraSettings = settings;
                Set(companionCamera, "cam", cameraGo.GetComponent<Camera>());
                manager.Camera = companionCamera;
            });

    /// <summary>The audio manager with one source per channel and the settings mixer.</summary>
    public static SceneRoot Audio() =>
        SceneLoader.Root(nameof(AudioManager), typeof(AudioManager), typeof(AudioSources))
            .With(root =>
            {
                foreach (var name in new[] { "voiceSource", "themeSongSource", "backgroundMusicSource", "soundEffectSource" })
                    Child(root, name, typeof(AudioSource));
                Set(root.GetComponent<AudioSources>(), "mixer", new AudioMixer { name = "Settings" });
            });

    /// <summary>The room builder with the room template and the object prefab; the character builder with the player and NPC prefabs.</summary>
    public static SceneRoot Builders() =>
        SceneLoader.Root("Generators", typeof(RoomGenerator), typeof(LanriNia.CharacterGenerator))
            .With(root =>
            {
                var rooms = root.GetComponent<RoomGenerator>();
                rooms.RoomTemplate = Prefab("RoomTemplate").GetComponent<UnityRoom>();
                rooms.BaseObjectPrefab = Prefab("BaseObject");
                var characters = root.GetComponent<LanriNia.CharacterGenerator>();
                characters.PlayerPrefab = Prefab("Player");
                characters.NPCPrefab = Prefab("NPC");
            });

    /// <summary>The emote controller with a clip for every emote.</summary>
    public static SceneRoot Emotes() =>
        SceneLoader.Root(nameof(EmoteController), typeof(EmoteController))
            .With(root =>
            {
                var controller = root.GetComponent<EmoteController>();
                var field = typeof(EmoteController).GetField("emoteMappings", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                var list = (System.Collections.IList)Activator.CreateInstance(field.FieldType);
                var itemType = field.FieldType.GetGenericArguments()[0];
                foreach (Emote emote in Enum.GetValues(typeof(Emote)))
                {
                    object mapping = Activator.CreateInstance(itemType);
                    itemType.GetField("emote").SetValue(mapping, emote);
                    itemType.GetField("clip").SetValue(mapping, new AnimationClip { name = emote.ToString(), length = 2f });
                    list.Add(mapping);
                }
                field.SetValue(controller, list);
            });

    /// <summary>Clicks in the room (the pointer's raycast into the action menu); the host's mouse
    /// sees the room's objects by their names.</summary>
    public static SceneRoot Interaction() =>
        SceneLoader.Root("SceneInteraction", typeof(SceneInteractionUIController))
            .With(_ => HostPointer.Targets = () => UnityEngine.Object.FindObjectsByType<LanriNia.PelnoRoObj>(FindObjectsSortMode.None)
                .Select(o => (o.gameObject, o.AIVisual?.VisualName ?? o.Name)));

    /// <summary>The inventory bar along the bottom of the screen, on its own canvas.</summary>
    public static SceneRoot Inventory() =>
        SceneLoader.Root(nameof(InventoryUI), typeof(RectTransform), typeof(Canvas), typeof(UnityEngine.UI.GraphicRaycaster), typeof(InventoryUI))
            .With(root =>
            {
                var rect = (RectTransform)root.transform;
                (rect.anchorMin, rect.anchorMax, rect.sizeDelta) = (Vector2.zero, Vector2.one, Vector2.zero);
                root.GetComponent<Canvas>().sortingOrder = 30;
            });

    private static GameObject Prefab(string name) =>
        Resources.Load<GameObject>("Prefabs/" + name) ?? throw new InvalidOperationException($"Resources/Prefabs/{name}.json is missing");

    private static void Set(Component target, string field, object value) =>
        target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
            .SetValue(target, value);

    private static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        var go = new GameObject(name, components);
        go.transform.SetParent(parent.transform, false);
        return go;
    }
}
