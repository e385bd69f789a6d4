/*
 * Clones room objects, registers the clones in the room's AllObjectsDict, and removes them again.
 * CreateDuplicate uses the source's current CountInRoom as the clone's Index and name suffix, then
 * increments it. For example, a count of 2 gives a clone with Index 2, named Name_prefix_2, and
 * leaves the count at 3. DestroyDuplicate finds the dictionary entry by value rather than key and
 * does not lower CountInRoom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LanriNia.Internal.RuleBased
{
    internal static class ObjectDuplicator
    {
        /// <summary>
        /// Non-unique objects always qualify; unique ones qualify only when their type always
        /// allows duplicates.
        /// </summary>
        public static bool CanDuplicate(AIVisualObject obj)
            => !obj.UniqueInRoom || obj.ObjectType.AlwaysAllowDuplicates();

        public static PelnoRoObj CreateDuplicate(PelnoRoObj source, UnityRoom room, string prefix)
        {
            if (source?.AIVisualObject == null) return null;

            int duplicateIndex = source.AIVisualObject.CountInRoom;
            source.AIVisualObject.CountInRoom++;

            var dup = GameObject.Instantiate(source.gameObject, source.transform.parent);
            dup.tag = source.gameObject.tag;
            dup.layer = source.gameObject.layer;
            dup.name = source.Name + $"_{prefix}_{duplicateIndex}";

            var comp = dup.GetComponent<PelnoRoObj>();
            comp.CopyFrom(source);
            comp.Index = duplicateIndex;
            comp.Placed = false;

            string newKey = comp.Name + $"_{comp.Index}";
            room.AllObjectsDict[newKey] = comp;
            comp.NotifyWatchers();

            return comp;
        }

        public static void DestroyDuplicate(PelnoRoObj dup, UnityRoom room)
        {
            string key = room.AllObjectsDict
                .FirstOrDefault(kvp => kvp.Value == dup).Key;
            // A clone that is not in the dictionary yields a null key, so removal is skipped, but
            // the GameObject is still destroyed.
            if (key != null)
                room.AllObjectsDict.Remove(key);
            GameObject.Destroy(dup.gameObject);
        }
    }
}
