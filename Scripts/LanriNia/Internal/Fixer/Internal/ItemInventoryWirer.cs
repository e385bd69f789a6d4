/*
 * Four independent passes over an AIGameDefinition that fill in which objects matter to the story
 * and who holds which item at the start. ComputeStoryRelevantObjects rebuilds the relevant-name
 * collection from step mentions, step event targets, characters and the parents of relevant
 * mounted objects. WireInsideOfReferences hides objects mounted inside a parent and puts them in
 * that parent's inventory. SyncInventoryCrossReferences works the other way, setting each listed
 * item's owner from the inventory lists. WirePlayerInitialItems forces a given set of items into
 * the player's possession.
 */
using System.Collections.Generic;
using System.Linq;
using AILib;

namespace LanriNia.Internal.Fixer.Internal {

  internal static class ItemInventoryWirer {

    public static void ComputeStoryRelevantObjects(AIGameDefinition gameDef) {
      // Clearing first means a rerun rebuilds the collection from scratch and drops names that are
      // no longer referenced.
      gameDef.StoryRelevantObjects.Clear();
      foreach (var step in gameDef.Steps) {
        foreach (var obj in step.AllObjectsMentioned()) {
          gameDef.StoryRelevantObjects.Add(obj);
        }
        foreach (var evt in step.AllStepEvents()) {
          // The target is tested through IValidatedReference before the string cast, so events
          // whose target is unset add nothing.
          if (((IValidatedReference)evt.Target).IsSet()) {
            gameDef.StoryRelevantObjects.Add((string)evt.Target);
          }
        }
      }

      foreach (var element in gameDef.AllElements) {
        if (element.IsCharacter) {
          gameDef.StoryRelevantObjects.Add(element.Name);
        }
      }

      // This runs after steps and characters have been added, so their surface or container
      // parents are pulled in too; elements without an AIVisualObject or a set parent are skipped.
      foreach (var element in gameDef.AllElements) {
        if (element.Visual is not AIVisualObject visual || !visual.ParentObject.IsSet()) {
          continue;
        }
        if (!gameDef.StoryRelevantObjects.Contains(element.Name)) {
          continue;
        }
        if (visual.ObjectMounting.IsOnSurface() || visual.ObjectMounting.IsInsideOf()) {
          gameDef.StoryRelevantObjects.Add((string)visual.ParentObject);
        }
      }
    }

    public static void WireInsideOfReferences(AIGameDefinition gameDef) {
      foreach (var elem in gameDef.AllElements) {
        if (elem.Visual is not AIVisualObject visual
            || !visual.ObjectMounting.IsInsideOf()
            || !visual.ParentObject.IsSet()) {
          continue;
        }
        var parent = gameDef.GetElement((string)visual.ParentObject);
        if (parent == null) {
          continue;
        }

        visual.ImmediatelyAvailable = false;

        if (elem.Story is AIStoryObject storyObj) {
          storyObj.CanBeInInventories = true;
          // An owner that is already set is kept, so only unowned contents get both ownership
          // fields pointed at the container.
          if (!storyObj.InitialOwner.IsSet()) {
            storyObj.InitialOwner = parent.Name;
            storyObj.InInventoryOfCharacterOrObject = parent.Name;
          }
        }

        // Matching by name stops a second run, or an inventory that already lists the item, from
        // adding a duplicate entry.
        if (parent.Story != null && !parent.Story.InventoryItems.Any(i => (string)i == elem.Name)) {
          parent.Story.InventoryItems.Add((PelnoRoObjRef)elem.Name);
        }

        FixupLog.Log($"Wired '{elem.Name}' as hidden inside '{parent.Name}' (AI-specified InsideOf + ParentObject)");
      }
    }

    public static void SyncInventoryCrossReferences(AIGameDefinition gameDef) {
      // ToDictionary throws if two elements that have a Story share a name.
      var storyByName = gameDef.AllElements
        .Where(x => x.Story != null)
        .ToDictionary(s => s.Name, s => s);

      foreach (var story in storyByName.Values.Select(x => x.Story).OfType<AIStoryObject>()) {
        foreach (var itemRef in story.InventoryItems) {
          var item = storyByName.GetOrDefault((string)itemRef);
          if (item == null) {
            FixupLog.LogError($"Item '{itemRef}' not found in story '{story.Name}'");
            continue;
          }
          if (item.Story is not AIStoryObject obj) {
            FixupLog.LogError($"Item '{itemRef}' is not an object");
            continue;
          }
          // The first owner wins: an item already owned by another holder is left alone with a
          // warning, while an owner equal to this holder is simply set again.
          if (obj.InitialOwner.IsSet() && obj.InitialOwner != story.Name) {
            FixupLog.LogWarning($"Item '{itemRef}' is already in inventory of '{obj.InitialOwner}'");
            continue;
          }
          obj.InitialOwner = story.Name;
          obj.InInventoryOfCharacterOrObject = story.Name;
          obj.CanBeInInventories = true;
        }
      }
    }

    public static void WirePlayerInitialItems(AIGameDefinition gameDef, HashSet<string> playerInitialItems) {
      var playerName = gameDef.Player?.Name;
      var playerStory = gameDef.Player?.Story;
      if (!playerName.IsSet() || playerStory == null) {
        return;
      }

      foreach (var itemName in playerInitialItems) {
        var item = gameDef.GetElement(itemName);
        // Unlike the other passes, this overwrites any existing owner; the name is still added to
        // the player's inventory below even when no element or story object is found for it.
        if (item?.Story is AIStoryObject obj) {
          obj.InitialOwner = playerName;
          obj.InInventoryOfCharacterOrObject = playerName;
        }
        if (!playerStory.InventoryItems.Contains((PelnoRoObjRef)itemName)) {
          playerStory.InventoryItems.Add((PelnoRoObjRef)itemName);
        }
      }
    }
  }
}
