/*
 * Binds a scene object to its visual and story records from the current game definition, and
 * tracks placement, inventory and cached bounds. Setup finds both records by the GameObject's name
 * and layers generated mesh and image paths on top. It then strips navigation and colliders from
 * walk-on objects and tags the object. Last, it notifies watcher components in the hierarchy and
 * runs the one-shot OnSetup callback. Inventory changes also write the owner's name onto the
 * item's story record. Extension helpers cache world bounds in object space and group visuals by
 * category for debugging.
 */
using AILib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static PelnoRo.FileUtils;


namespace LanriNia
{
    public class PelnoRoObj : MonoBehaviour
    {
        public System.Action OnSetup;
        public AIStoryElementBase AIStory;
        public AIVisualBase AIVisual;
        public int Index { get; set; }
        public bool Placed { get; set; }
        public bool InPlayerInventory = false;
        Animator animator;

        // Keeping track of what room object is or was in
        public string InRoom;

        public int PlacedOnWallIndex = -1;
        public bool PlacedOnCeiling = false;
        public Bounds? CachedLocalBounds = null;
        public List<PelnoRoObj> ObjectsOnSurface = new List<PelnoRoObj>();

        /// <summary>
        /// False when the visual has no name or no game is loaded; otherwise true only if that name
        /// is in the game's story-relevant list.
        /// </summary>
        public bool IsInStory => AIVisual?.Name == null ? false : AIGameDefinition.CurrentGame?.StoryRelevantObjects
            ?.Contains(AIVisual?.Name) == true;

        [ShowProperty] public string AIVisualDescription => AIVisual != null ? TextUtils.ToStringPretty(AIVisual) : null;

        [ShowProperty] public string AIStoryDescription => AIStory != null ? TextUtils.ToStringPretty(AIStory) : null;

        /// <summary>
        /// Needs a Renderer on this object or a child, or reading it throws.
        /// </summary>
        [ShowProperty] public string Bounds => TextUtils.ToStringPretty(GetComponentInChildren<Renderer>().bounds, 0, default, false);

        public string Name => gameObject.name;
        public AIVisualCharacter AIVisualCharacter => AIVisual as AIVisualCharacter;
        public AIVisualObject AIVisualObject => AIVisual as AIVisualObject;
        public AIStoryCharacter AIStoryCharacter => AIStory as AIStoryCharacter;
        public AIStoryObject StoryObject => AIStory as AIStoryObject;
        /// <summary>
        /// Null while AIStory is unset, so AddItem and RemoveItem need a story record first.
        /// </summary>
        public virtual List<PelnoRoObjRef> Inventory => AIStory?.InventoryItems;

        public AIObjectType AIObjectType => AIStory?.AIObjectType ?? AIObjectType.UnkownOrMisc;

        public bool IsPlayer => AIStory is AIStoryCharacterPlayer;
        public bool IsCharacter => AIStoryCharacter != null;

        public bool IsDead { get; set; }

        public List<GameObject> AlternateStateMeshes { get; set; } = new List<GameObject>();

        public GameObject CurrentStateMesh { get; set; } = null;

        public Vector3 Size => BoundsUtils.Bounds(gameObject).size;

        public ObjectMounting Mounting => AIVisualObject?.ObjectMounting ?? ObjectMounting.Floor;

        public event Action InventoryChanged;

        /// <summary>
        /// Only the tag and the two records are taken; index, placement, inventory flags and cached
        /// bounds keep their own values.
        /// </summary>
        public void CopyFrom(PelnoRoObj other)
        {
            gameObject.tag = other.gameObject.tag;
            AIVisual = other.AIVisual;
            AIStory = other.AIStory;
        }

        public Bounds GetOrientedLocalBounds()
        {
            var mesh = GetComponentInChildren<MeshFilter>();
            // No MeshFilter in the hierarchy gives zero-sized bounds below.
            if (mesh?.sharedMesh.bounds is Bounds localBounds)
            {
                var scale = mesh.transform.localScale;
                // The scaled size is projected through the absolute values of the mesh's local
                // rotation matrix, giving the extents of the rotated box. The
                // bounds are centered at zero, ignoring mesh offset.
                var scaledSize = Vector3.Scale(localBounds.size, scale);
                // Example: a 2x1x1 mesh turned 90° about Y has |m02| = |m20| = 1, giving size (1,
                // 1, 2); at 45° the x size becomes 0.707*2 + 0.707*1 ≈ 2.12.
                var r = Matrix4x4.Rotate(mesh.transform.localRotation);
                var oriented = new Vector3(
                    Mathf.Abs(r.m00) * scaledSize.x + Mathf.Abs(r.m01) * scaledSize.y + Mathf.Abs(r.m02) * scaledSize.z,
                    Mathf.Abs(r.m10) * scaledSize.x + Mathf.Abs(r.m11) * scaledSize.y + Mathf.Abs(r.m12) * scaledSize.z,
                    Mathf.Abs(r.m20) * scaledSize.x + Mathf.Abs(r.m21) * scaledSize.y + Mathf.Abs(r.m22) * scaledSize.z);
                // A negative scale makes components negative, so Abs keeps the size non-negative.
                return new Bounds(Vector3.zero, oriented.Abs());
            }

            return new Bounds(Vector3.zero, Vector3.zero);
        }

        /// <summary>
        /// If the name has no game element, the existing records stay; AIVisual must then already
        /// be set if GenerationInfo holds a path.
        /// </summary>
        public void Setup(AIGameDefinition game)
        {
            var pelnoRoObj = game.GetElement(name);
            if (pelnoRoObj != null)
            {
                AIVisual = pelnoRoObj.Visual;
                AIStory = pelnoRoObj.Story;
            }

            // Stored generation paths override the ones from the game definition.
            var info = gameObject.GetOrAddComponent<GenerationInfo>();
            if (info.MeshPath.IsSet())
                AIVisual.MeshPath = info.MeshPath.ToAssetPath();
            if (info.RenderedImagePath.IsSet())
                AIVisual.RenderedImagePath = info.RenderedImagePath.ToAssetPath();

            // Walk-on objects lose their NavMeshModifier effect and all colliders; Unity's Destroy
            // removes them at the end of the frame.
            if (AIVisualObject != null && AIVisualObject.ObjectType.CanWalkOn())
            {
                var nmm = gameObject.GetComponentInChildren<Unity.AI.Navigation.NavMeshModifier>();
                if (nmm != null) nmm.enabled = false;
                foreach (var collider in gameObject.GetComponentsInChildren<Collider>())
                    Destroy(collider);
            }

            // Objects with their own watcher keep their existing tag.
            if (gameObject.GetComponentsInChildren<IWatchPelnoRo>().Length == 0)
                gameObject.tag = "Interactable";

            // Watchers run before OnSetup. Clearing OnSetup makes each subscription fire once, so
            // a later Setup call only runs callbacks added since.
            NotifyWatchers();
            OnSetup?.Invoke();
            OnSetup = null;
        }

        public void NotifyWatchers()
        {
            // Without the includeInactive flag, watchers on inactive children are skipped.
            foreach (var watcher in gameObject.GetComponentsInChildren<IWatchPelnoRo>())
                watcher.OnPelnoRoObjSetup(this);
        }

        public interface IWatchPelnoRo
        {
            void OnPelnoRoObjSetup(PelnoRoObj obj);
        }

        void Start()
        {
            animator = GetComponentInChildren<Animator>();
        }

        /// <summary>
        /// Duplicates are not checked, so the same item can be added twice.
        /// </summary>
        public void AddItem(string item)
        {
            Inventory.Add(item);
            UpdateItemOwnership(item, Name);
            InventoryChanged?.Invoke();
        }

        public bool RemoveItem(string item)
        {
            // InventoryChanged fires even when nothing was removed; ownership is cleared only on
            // success.
            bool removed = Inventory.Remove(item);
            if (removed)
            {
                UpdateItemOwnership(item, null);
            }
            InventoryChanged?.Invoke();
            return removed;
        }

        /// <summary>
        /// Items whose game element is missing or not an AIStoryObject are left untouched.
        /// </summary>
        private void UpdateItemOwnership(string itemName, string ownerName)
        {
            var item = AIGameDefinition.CurrentGame?.GetElement(itemName)?.Story as AIStoryObject;
            if (item != null)
            {
                item.InInventoryOfCharacterOrObject = ownerName;
                // The player flag is set when the player gains an item and is never cleared here.
                if (IsPlayer && ownerName != null)
                {
                    item.WasInPlayerInventory = true;
                }
            }
        }

        public override string ToString()
        {
            return AIVisual?.ToString() ?? name;
        }
    }

    public static class PelnoRoObjExtensions
    {
        /// <summary>
        /// Relies on PelnoRoObj to cache bounds relative to model, then transforms them back when requested
        /// </summary>
        public static Bounds StaticBounds(this GameObject obj)
        {
            PelnoRoObj dfo = obj.GetComponent<PelnoRoObj>();
            if (dfo == null)
                return BoundsUtils.Bounds(obj);
            if (dfo.CachedLocalBounds == null)
                dfo.CachedLocalBounds = BoundsUtils.Bounds(obj).TransformToLocal(obj.transform);
            return dfo.CachedLocalBounds.Value.TransformToWorld(obj.transform);
        }

        static Bounds TransformToLocal(this Bounds worldBounds, Transform transform)
        {
            return TransformCorners(worldBounds, transform.InverseTransformPoint);
        }

        static Bounds TransformToWorld(this Bounds localBounds, Transform transform)
        {
            return TransformCorners(localBounds, transform.TransformPoint);
        }

        /// <summary>
        /// Bits 0, 1 and 2 of i pick max over min for x, y and z; i = 5 (binary 101) gives (max.x,
        /// min.y, max.z). Corner 0 is min, which seeds the result, and the other seven are
        /// encapsulated. After rotation the box can grow larger than the original.
        /// </summary>
        private static Bounds TransformCorners(Bounds bounds, Func<Vector3, Vector3> map)
        {
            var result = new Bounds(map(bounds.min), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                var corner = new Vector3(
                    (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                    (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                result.Encapsulate(map(corner));
            }
            return result;
        }
    }

    public static class PelnoRoObjUtils
    {
        public class ObjCat
        {
            public string Category;
            public AIVisualBase[] Visuals;

            public override string ToString()
            {
                return $"{Category} ({Visuals.Length})";
            }
        }


        public static ObjCat[] DebugView(this IEnumerable<PelnoRoObj> objects)
        {
            return objects.Select(x => x.AIVisual).DebugView();
        }
        /// <summary>
        /// Groups are ordered by their category key, and each one keeps the visuals in input order.
        /// </summary>
        public static ObjCat[] DebugView(this IEnumerable<AIVisualBase> objects)
        {
            return objects.GroupBy(x => x.DisplayCategory()).OrderBy(x => x.Key).Select(x => new ObjCat() { Category = x.Key, Visuals = x.ToArray() }).ToArray();
        }
    }
}
