using System.Collections.Generic;
using LanriNia;
using Cysharp.Threading.Tasks;
using PelnoRo;
using HighlightPlus;
using UnityEngine;
using Utils;
using Color = UnityEngine.Color;

public class UnityBaseObject : MonoBehaviour, PelnoRoObj.IWatchPelnoRo, ISubscriber {
	List<System.Action> ISubscriber.UnsubscribeActions { get; set; }

	void OnDestroy() {
		SubscriptionTracker.UnsubscribeAll(this);
	}

	public virtual async void OnPelnoRoObjSetup(PelnoRoObj obj) {
		// Waits one frame so setup runs after the rest of the object initialises; stops if the
		// object is destroyed meanwhile.
		if (await UniTask.Yield(cancellationToken: this.GetCancellationTokenOnDestroy()).SuppressCancellationThrow()) {
			return;
		}

		bool isInteractable = true;

		if (isInteractable) {
			// Always true here, so every set-up object is tagged Interactable.
			obj.gameObject.tag = "Interactable";
		} else {	// Only mark interactable whenever there's a max of 1 interaction chance at a time, else it will be highlighted even if you aren't able to do one of them right now
			UnityUtils.RemoveTagInHierarchy(obj.gameObject, "Interactable");
		}

		if (isInteractable) {
			// config onhover highlight
			RoomManager.RoomObjectsRegistered.RunIfOrWhenInitialized(this, () => {
				HighlightEffect highlight = obj.gameObject.GetComponent<HighlightEffect>();

				if (highlight == null) {
					return;
				}

				highlight.glow = 1.5f;
				highlight.glowWidth = 0.8f;
				highlight.innerGlow = 0.6f;
				highlight.innerGlowWidth = 1.4f;

				// Objects in the story keep their existing outline and glow colours.
				if (!obj.IsInStory) {
					highlight.outlineColor = Color.white;
					highlight.glowHQColor = Color.white;
				}

				SubscriptionTracker.Subscribe<GameObject>(this, TooltipPopup.TooltipOpenedForObject, go => {
					// The highlight null check covers the effect being destroyed while the
					// subscription is still live.
					if (IsThisObject(go, obj) && highlight != null) {
						highlight.highlighted = true;
					}
				});

				SubscriptionTracker.Subscribe<GameObject>(this, TooltipPopup.TooltipClosedForObject, go => {
					if (IsThisObject(go, obj) && highlight != null) {
						highlight.highlighted = false;
					}
				});
			});
		}
	}

	bool IsThisObject(GameObject tooltipTarget, PelnoRoObj obj) {
		// Matches the object itself or any child whose nearest PelnoRoObj parent is this
		// object.
		return tooltipTarget != null && (tooltipTarget == obj.gameObject || tooltipTarget.GetComponentInParent<PelnoRoObj>() == obj);
	}
}
