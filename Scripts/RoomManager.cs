using System;
using System.Collections.Generic;
using System.Linq;
using Backend;
using UnityEngine;
using AILib;

/// <summary>
/// Singleton class for managing the current room
/// </summary>
public class RoomManager : Singleton<RoomManager>, ISubscriber
{
    public GameObject[] Rooms;
    public UnityRoom CurrentRoom;
    public LanriNia.PelnoRoObj Player; // Player object

    /// <summary>
    /// Only placed characters active in the hierarchy count; an empty sequence when no room is set.
    /// </summary>
    public IEnumerable<LanriNia.PelnoRoObj> ActiveCharacters =>
        CurrentRoom?.AllObjects.Where(obj =>
            obj.AIObjectType == LanriNia.AIObjectType.Character &&
            obj.Placed &&
            obj.gameObject.activeInHierarchy) ?? Enumerable.Empty<LanriNia.PelnoRoObj>();

    public IEnumerable<string> ActiveCharacterNames =>
        ActiveCharacters.Select(c => c.Name);

    // Room initialization tracks whether the RoomInitialize function of the current room has completed yet

    public static Initializer RoomInitialized = new Initializer();
    /// <summary>
    /// Waiters registered here run once per initialization; Reset on game exit lets a new game fire
    /// it again.
    /// </summary>
    public static Initializer RoomObjectsRegistered = new Initializer(); // Set after Room.RoomObjects populated (Awake + all Start methods. Not necessarily RoomInitialize)
    List<System.Action> ISubscriber.UnsubscribeActions { get; set; }

    protected override void Awake()
    {
        base.Awake();
        SubscriptionTracker.Subscribe(this, GameManager.GameExitEvent, OnGameExit);
        UnityUtils.GetOrAddComponent<CharacterDebugView>(gameObject);
    }

    void OnDestroy()
    {
        SubscriptionTracker.UnsubscribeAll(this);
    }

    void OnGameExit()
    {
        // Clean up room-scoped state so game restart builds fresh navmeshes
        LanriNia.DynamicNavMeshRegistry.Cleanup();

        if (CurrentRoom != null)
            Destroy(CurrentRoom.gameObject);
        CurrentRoom = null;
        Player = null;
        RoomInitialized.Reset();
        RoomObjectsRegistered.Reset();
    }

    /// <summary>
    /// Set the current room
    /// </summary>
    /// <param name="room"></param>
    public void SetRoom(UnityRoom room)
    {
        CurrentRoom = room;
        // Includes inactive children, so a disabled player is still found.
        LanriNia.PelnoRoObj[] characters = room.Characters.GetComponentsInChildren<LanriNia.PelnoRoObj>(true);
        Player = characters.FirstOrDefault(x => x.AIStory is AIStoryCharacterPlayer);
        // A missing player is only logged; Player stays null and initialization still completes.
        if (Player == null)
            Debug.LogError($"Player not found in room {room.name}");

        room.RoomCamera.enabled = true;

        // Fires RoomInitialized only after room, player and camera are set.
        RoomInitialized.Initialize();
    }

    /// <summary>
    /// Goto a specific room by name
    /// </summary>
    /// <param name="roomName"></param>
    public void GotoRoom(string roomName, System.Action onTransition = null)
    {
        if (Rooms.Any(r => r.name == roomName) == false)
        {
            Debug.LogError("Room " + roomName + " not found");
            return;
        }
    }
}
