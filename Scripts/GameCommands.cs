/*
 * Developer commands that change the running game: give the player an item, empty the inventory,
 * place a held item on a surface, and regenerate a character's voice. Each command is static and
 * works on the shared singletons RoomManager.Obj, GameManager.Obj and
 * AIGameDefinition.CurrentGame. The async commands chain popup dropdowns or inputs and return
 * early when a list is empty or a choice comes back null or empty. After changing inventory or
 * placement, the commands call MarkUpdated on the current game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanriNia;
using AILib;
using Backend;
using UnityEngine;
using Object = UnityEngine.Object;

[DevCommands]
public class GameCommands
{
	[DevCommand("Give Item", "Game/Gameplay")]
	public static async Task GiveItem()
	{
		// Candidate items are the names of story objects that may sit in inventories; elements
		// whose Story is not an AIStoryObject are skipped.
		var allItems = AIGameDefinition.CurrentGame.AllElements
			.SelectNonNull(x => x.Story as AIStoryObject)
			.Where(x => x.CanBeInInventories)
			.Select(x => x.Name)
			.ToList();

		// With no player, the inventory counts as empty, so every item is offered, but the
		// transfer below still requires a player.
		var playerItems = RoomManager.Obj.Player?.Inventory ?? new();
		var availableItems = allItems.Where(item => !playerItems.Contains(item)).ToList();

		if (!availableItems.Any())
		{
			Debug.Log("Player already has all available items!");
			return;
		}

		var selectedItem = await UIInterface.PopupDropdown("Select an item to give to the player:", "Give Item", availableItems);
		if (selectedItem != null && RoomManager.Obj.Player != null)
		{
			// The source argument is null and the player's name is the destination; the pick-up
			// verb event is raised only after this call.
			GameManager.Obj.TransferItem(selectedItem, null, RoomManager.Obj.Player.Name);
			GameFlow.TriggerVerbPerformedEvent(new PickUpVerb { Target = selectedItem });
		}
	}

	[DevCommand("Clear Inventory", "Game/Gameplay")]
	public static void ClearInventory()
	{
		var player = RoomManager.Obj.Player;
		if (player?.Inventory == null || !player.Inventory.Any())
		{
			Debug.Log("Player inventory is already empty!");
			return;
		}

		var itemCount = player.Inventory.Count;
		// Iterating a snapshot keeps the enumeration separate from any change RemoveItem makes to
		// Inventory.
		foreach (var item in player.Inventory.ToList()) player.RemoveItem(item);
		if (itemCount > 0) AIGameDefinition.CurrentGame.MarkUpdated();
		UIInterface.CreateFloatingTextObj($"Cleared {itemCount} items from inventory", player.gameObject);
		Debug.Log($"Cleared {itemCount} items from player inventory");
	}

	[DevCommand("Place Item On Surface", "Game/Gameplay")]
	public static async Task PlaceItemOnSurface()
	{
		var itemsInHand = RoomManager.Obj.Player?.Inventory?.ToList() ?? new List<PelnoRoObjRef>();
		
		if (!itemsInHand.Any())
		{
			Debug.Log("No items in player inventory!");
			return;
		}

		// Inventory entries are PelnoRoObjRef values, converted to their string names for the
		// dropdown.
		var itemOptions = itemsInHand.Select(x => (string)x).ToList();
		var selectedItem = await UIInterface.PopupDropdown("Select an item to place:", "Place Item", itemOptions);
		
		if (string.IsNullOrEmpty(selectedItem))
			return;

		// Surfaces are placed, non-item objects in the current room, listed by name.
		var availableSurfaces = RoomManager.Obj.CurrentRoom.AllObjects
			.Where(x => x.AIObjectType != AIObjectType.Item && x.Placed)
			.Select(x => x.Name)
			.ToList();

		if (!availableSurfaces.Any())
		{
			Debug.Log("No objects available to place on!");
			return;
		}

		var selectedTarget = await UIInterface.PopupDropdown(
			"Select surface to place on:",
			"Place On",
			availableSurfaces,
			"Surface:");

		if (string.IsNullOrEmpty(selectedTarget))
			return;

		// Both names are resolved before anything changes, so a failed lookup returns with the
		// item still in the inventory.
		if (!GameManager.Obj.NameToObject.TryGetValue(selectedItem, out var itemObj))
		{
			Debug.LogError($"Item '{selectedItem}' not found!");
			return;
		}

		if (!GameManager.Obj.NameToObject.TryGetValue(selectedTarget, out var targetObj))
		{
			Debug.LogError($"Surface '{selectedTarget}' not found!");
			return;
		}
		
		// The item leaves the inventory and is activated before placement; if
		// PlaceItemOnSurfaceFunc is null, it stays active where it is, yet the game is still
		// marked updated.
		RoomManager.Obj.Player.RemoveItem(selectedItem);
		itemObj.gameObject.SetActive(true);
		
		if (GameTools.PlaceItemOnSurfaceFunc != null)
		{
			await GameTools.PlaceItemOnSurfaceFunc(itemObj, targetObj, true);
		}
		AIGameDefinition.CurrentGame.MarkUpdated();
		
		Debug.Log($"Placed '{selectedItem}' on '{selectedTarget}'");
	}

	[DevCommand("Change Voice", "Audio/Voice")]
	public static async Task ChangeVoice()
	{
		var characters = AIGameDefinition.CurrentGame?.AllElements?
			.SelectNonNull(x => x.Visual as AIVisualCharacter)
			.ToList();

		if (characters == null || !characters.Any())
		{
			Debug.Log("No characters found in the current game!");
			return;
		}

		var characterNames = characters.Select(c => c.VisualName ?? c.Name).ToList();
		var selectedDisplayName = await UIInterface.PopupDropdown(
			"Select a character to change their voice:", 
			"Change Voice", 
			characterNames,
			"Character:");

		if (string.IsNullOrEmpty(selectedDisplayName))
			return;

		var selectedCharacter = characters.FirstOrDefault(c => (c.VisualName ?? c.Name) == selectedDisplayName);
		if (selectedCharacter == null)
		{
			Debug.LogError($"Character {selectedDisplayName} not found!");
			return;
		}

		// A character without a Voice is offered this default text to edit.
		var currentVoiceDescription = selectedCharacter.Voice?.Description ?? "A friendly voice";
		var (newVoiceDescription, confirmed) = await UIInterface.PopupInput(
			$"Edit the voice description for {selectedDisplayName}:",
			"Edit Voice Prompt",
			"",
			currentVoiceDescription);

		// Only a null or empty result cancels; the confirmed flag is not consulted.
		if (string.IsNullOrEmpty(newVoiceDescription))
			return;

		// A character with no Voice object gets a new one to hold the edited description.
		(selectedCharacter.Voice ??= new DreamVoice()).Description = newVoiceDescription;
		// The stored VoiceId is cleared and the session cache emptied before asking for an ID, so
		// the request is made for the edited description.
		selectedCharacter.Voice.VoiceId = null;
		Debug.Log($"Regenerating voice for {selectedDisplayName} with description: {newVoiceDescription}");
		
		DreamVoice.ClearSessionCache();
		var newVoiceId = await selectedCharacter.Voice.GetVoiceIdAsync(selectedCharacter.Name);
		if (newVoiceId.IsSet())
		{
			Debug.Log($"Successfully generated new voice ID for {selectedDisplayName}: {newVoiceId}");

			// On success, the pristine game's character with the same Name gets the new
			// description and ID, and the pristine game is persisted.
			if (AIGameDefinition.CurrentPristineGame?.GetElement(selectedCharacter.Name)?.Visual is AIVisualCharacter staticChar)
			{
				(staticChar.Voice ??= new DreamVoice()).Description = newVoiceDescription;
				staticChar.Voice.VoiceId = newVoiceId;
				GamePersistenceClient.PersistPristineGame();
			}

			// The confirmation text is anchored to the player and is shown only when a player
			// object exists.
			var playerGameObject = RoomManager.Obj.Player?.gameObject;
			if (playerGameObject != null)
			{
				UIInterface.CreateFloatingTextObj($"Voice updated for {selectedDisplayName}!", playerGameObject);
			}
		}
		else
		{
			Debug.LogError($"Failed to generate voice ID for {selectedDisplayName}");
			var playerGameObject = RoomManager.Obj.Player?.gameObject;
			if (playerGameObject != null)
			{
				UIInterface.CreateFloatingTextObj($"Failed to update voice for {selectedDisplayName}!", playerGameObject);
			}
		}
	}
}
