/*
 * Dev console commands turn a room effect on or off in the current room. Each command passes its
 * effect type to ToggleRoomEffect. ToggleRoomEffect checks the room's ActiveRoomEffectsTracker and
 * then calls either RemoveEffect or ApplyEffect. Both of those wrap the type in an AIGameEvent and
 * pass it to RoomEffectHandler without awaiting the returned task.
 */
using AILib;
using UnityEngine;
using Cysharp.Threading.Tasks;
using IngameDebugConsole;
using GameEvents.Internal;

/// <summary>
/// Dev console commands for triggering room effects
/// These commands use the AIGameEvent system to trigger effects locally
/// </summary>
[DevCommands]
public static class RoomEffectsCommands
{
    [DevCommand("Toggle Flood", "World/Effects")]
    private static void ToggleFlood()
    {
        ToggleRoomEffect(RoomEffectType.Flood);
    }

    [DevCommand("Toggle Blackout", "World/Effects")]
    private static void ToggleBlackout()
    {
        ToggleRoomEffect(RoomEffectType.PowerBlackout);
    }

    [DevCommand("Toggle Party Lights", "World/Effects")]
    private static void TogglePartyLights()
    {
        ToggleRoomEffect(RoomEffectType.PartyLights);
    }

    private static void ToggleRoomEffect(RoomEffectType effectType)
    {
        var room = Singleton<RoomManager>.Obj?.CurrentRoom;
        if (room == null)
        {
            Debug.LogWarning("[RoomEffectsCommands] No room loaded");
            return;
        }

        var activeEffects = room.GetComponent<GameEvents.Internal.ActiveRoomEffectsTracker>();
        // A room with no tracker is treated the same as an effect that is not active, so the first
        // toggle in such a room applies the effect.
        if (activeEffects != null && activeEffects.ActiveEffects.ContainsKey(effectType))
        {
            RemoveEffect(effectType);
        }
        else
        {
            ApplyEffect(effectType);
        }
    }

    private static void ApplyEffect(RoomEffectType effectType)
    {
        var gameEvent = new AIGameEvent
        {
            RoomEffectType = effectType
        };
        
        // The task is not awaited, so the Applied message is logged even if the handler has not
        // finished or later fails.
        RoomEffectHandler.HandleApplyEffect(gameEvent).Forget();
        Debug.Log($"[RoomEffectsCommands] Applied {effectType}");
    }

    private static void RemoveEffect(RoomEffectType effectType)
    {
        var gameEvent = new AIGameEvent
        {
            RoomEffectType = effectType
        };
        
        RoomEffectHandler.HandleRemoveEffect(gameEvent).Forget();
        Debug.Log($"[RoomEffectsCommands] Removed {effectType}");
    }
}
