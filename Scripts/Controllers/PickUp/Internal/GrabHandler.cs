/*
 * Attaches an item to a humanoid character's right hand and later detaches it. Init must succeed
 * first so the hand bone is known. Grab records the item's parent, local pose and world scale,
 * disables its colliders and parents it to the hand. Release then drops the item where it is,
 * while Cancel returns it to its recorded pose; both re-enable the colliders Grab disabled.
 */
using UnityEngine;

namespace Controllers.PickUp.Internal
{
    internal class GrabHandler
    {
        Transform handBone;
        Transform heldItem;
        Transform originalParent;
        Vector3 originalLocalPos;
        Quaternion originalLocalRot;
        Vector3 originalLossyScale;
        Collider[] disabledColliders;

        static readonly Vector3 palmLocalOffset = new(0.03f, 0.06f, 0f);

        public bool IsInitiated => handBone != null;
        public bool IsHolding => heldItem != null;
        public Transform HeldItem => heldItem;

        /// <summary>
        /// Returns false for a character with no Animator in its children or with a non-humanoid
        /// one.
        /// </summary>
        public bool Init(GameObject character)
        {
            var animator = character.GetComponentInChildren<Animator>();
            if (animator == null || !animator.isHuman)
                return false;

            handBone = animator.GetBoneTransform(HumanBodyBones.RightHand);
            return handBone != null;
        }

        public void Grab(Transform item)
        {
            heldItem = item;
            originalParent = item.parent;
            originalLocalPos = item.localPosition;
            originalLocalRot = item.localRotation;
            originalLossyScale = item.lossyScale;

            disabledColliders = item.GetComponentsInChildren<Collider>();
            foreach (var col in disabledColliders)
                col.enabled = false;

            // worldPositionStays keeps the item's world rotation and size, and then only its
            // position is snapped to the palm offset in hand space.
            item.SetParent(handBone, worldPositionStays: true);
            item.localPosition = palmLocalOffset;
        }

        public void Release()
        {
            if (heldItem == null) return;
            // Keeps the item's current world pose, so it stays where the hand left it.
            heldItem.SetParent(originalParent, worldPositionStays: true);
            RestoreColliders();
            ClearState();
        }

        public void Cancel()
        {
            if (heldItem == null) return;
            heldItem.SetParent(originalParent);
            heldItem.localPosition = originalLocalPos;
            heldItem.localRotation = originalLocalRot;

            // Local scale is rebuilt from the stored world scale, e.g. lossy 2 under a parent with
            // lossy 0.5 gives local 4, which undoes the compensation made when the item was
            // parented to the hand; a missing parent counts as scale 1.
            var parentLossy = heldItem.parent != null ? heldItem.parent.lossyScale : Vector3.one;
            heldItem.localScale = new Vector3(
                originalLossyScale.x / parentLossy.x,
                originalLossyScale.y / parentLossy.y,
                originalLossyScale.z / parentLossy.z
            );
            RestoreColliders();
            ClearState();
        }

        void RestoreColliders()
        {
            if (disabledColliders == null) return;
            foreach (var col in disabledColliders)
                if (col != null)
                    col.enabled = true;
        }

        void ClearState()
        {
            heldItem = null;
            disabledColliders = null;
        }
    }
}
