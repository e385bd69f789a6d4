using LanriNia;
using Gameplay.Animations.Playables;
using UnityEngine;

namespace Behaviour.NPC
{
    public class NPCConversationController : MonoBehaviour
    {
        private PelnoRoObj pelnoRoObj;
        private FacingController facingController;

        private bool isConversing;
        private bool isTargetOfConversation;

        // After a conversation finishes, both participants are forced into WorkingController.Rest.
        // This cooldown stops either side from immediately picking up another chat, which was
        // re-engaging the sitting animation between back-to-back conversations.
        private float nextConversationAllowedTime;
        private const float CooldownMinSeconds = 30f;
        private const float CooldownMaxSeconds = 60f;

        public PelnoRoObj PelnoRoObj => pelnoRoObj;

        /// <summary>True while this NPC is the one who initiated the current conversation.</summary>
        public bool IsConversing => isConversing;

        /// <summary>True while another NPC's conversation has pulled this one into listening mode.</summary>
        public bool IsTargetOfConversation => isTargetOfConversation;

        /// <summary>True if this NPC is already either talking or being talked to. Nested conversations are rejected so
        /// that a falling-face-animation interrupt can't grab an NPC that's mid-conversation with them.</summary>
        public bool IsInConversation => isConversing || isTargetOfConversation;

        /// <summary>True if this NPC is free to start a conversation AND not currently in one AND not on conversation cooldown.
        /// Used by both the standing-chat initiator and the falling-face-animation Interrupter.</summary>
        public bool CanInitiateConversation => !IsInConversation && Time.time >= nextConversationAllowedTime;

        public void RecordConversationEnd()
        {
            // The cooldown is randomised per NPC between 30 and 60 seconds so participants do not
            // all become free together.
            nextConversationAllowedTime = Time.time + Random.Range(CooldownMinSeconds, CooldownMaxSeconds);
        }

        public void ClearConversationCooldown()
        {
            // Zero is always in the past, so the next check passes immediately.
            nextConversationAllowedTime = 0f;
        }

        public void Init(PelnoRoObj obj)
        {
            pelnoRoObj = obj;
            facingController = GetComponent<FacingController>();
        }

        /// <summary>Called by WorkingController.Rest — ends any conversation this NPC is leading.</summary>
        public void OnInitiatorPaused()
        {
            // Only the initiator's pause ends the conversation; a paused listener is ignored here.
            if (!isConversing)
            {
                return;
            }

            NPCConversationManager.EndConversation(this);
        }

        public void MarkAsInitiator(bool value) => isConversing = value;

        public void MarkAsTarget(bool value) => isTargetOfConversation = value;

        public void SetTalking(bool talking, string talkingStyle = null)
        {
            CharacterTalkAnimUtil.SetTalking(gameObject, talking, talkingStyle);
        }

        public void LookAt(Transform target) => facingController?.LookAt(target);
    }
}
