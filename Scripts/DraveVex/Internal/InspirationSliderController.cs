/*
 * Keeps one slider per inspiration category in step with the companion's inspiration, and reveals
 * the inspiration panel the first time any inspiration exists. Start sets up the tooltips, fills
 * in the initial values and subscribes. Each inspiration event just re-reads all progress values
 * through UpdateSliders. When a generation starts, all subscriptions are dropped, so later changes
 * no longer reach the sliders.
 */
using AILib;
using System.Linq;
using UnityEngine;
using Utils;

namespace DraveVex.Internal
{
    public class InspirationSliderController : MonoBehaviour, ISubscriber
    {
        // INTERFACE PROPERTY IMPLEMENTATION
        System.Collections.Generic.List<System.Action> ISubscriber.UnsubscribeActions { get; set; }

        /// <summary>
        /// Looked up on every access, so it always reflects the inspiration the companion holds at
        /// that moment.
        /// </summary>
        private Inspiration Inspiration { get { return Singleton<CompanionManager>.Obj.CompanionData.Inspiration;} }
        
        [SerializeField] private GameObject InspirationPanel;
        [SerializeField] private UnityEngine.UI.Image InspirationPanelBackground;
        /// <summary>
        /// Indexed by InspirationCategory cast to int, so the array order must match the enum
        /// order.
        /// </summary>
        [SerializeField] private InspirationSliderUI[] InspirationSliders;

        public void Start()
        {
            SetupTooltips();
            UpdateSliders();
            SubscriptionTracker.Subscribe<InspirationEntry>(this, Inspiration.InspirationUpdatedEvent, OnInspirationUpdated);
            SubscriptionTracker.Subscribe<InspirationImage>(this, Inspiration.InspirationImageUpdatedEvent, OnInspirationImageUpdated);
            SubscriptionTracker.Subscribe(this, Inspiration.InspirationClearedEvent, OnInspirationCleared);
            // After a generation starts, this controller stops listening entirely, including to
            // the cleared event.
            SubscriptionTracker.Subscribe<GamePrompt>(
                this,
                Singleton<CompanionManager>.Obj.GenerationStartedEvent,
                _ => CleanupSubscriptions());
        }

        private InspirationSliderUI GetSlider(InspirationCategory cat) => InspirationSliders[(int)cat];

        private void SetupTooltips()
        {
            for (int i = 0; i < InspirationSliders.Length; i++)
            {
                InspirationSliderUI slider = InspirationSliders[i];
                TooltipOpener to = slider.InspirationSliderImage.gameObject.GetComponent<TooltipOpener>();
                if (to == null)
                    to = slider.InspirationSliderImage.gameObject.AddComponent<TooltipOpener>();
                InspirationCategory cat = (InspirationCategory)i;
                // cat is copied on each iteration so every closure keeps its own category. The
                // text is built when the tooltip asks for it, so it shows the current entries.
                to.SetTextFunction(() => GetInspirationText(cat));
            }
        }

        private string GetInspirationText(InspirationCategory category)
            => $"{category}:\n{Inspiration.InspirationEntries.Where(x => x.Category == category).Select(x => x.Inspiration).NewlineList()}";

        private void OnInspirationUpdated(InspirationEntry payload)
        {
            UpdateSliders();
        }
        
        private void OnInspirationCleared()
        {
            UpdateSliders();
        }
        
        private void OnInspirationImageUpdated(InspirationImage payload)
        {
            UpdateSliders();
        }

        public async void UpdateSliders()
        {
            for (int i = 0; i < InspirationSliders.Length; i++)
            {
                // Progress is divided by 100, so a value of 45 sets the slider to 0.45.
                InspirationSliders[i].SetValue(Inspiration.Progress((InspirationCategory)i)/100f);
            }

            // The reveal runs only while the panel is inactive, so it happens once. The sliders
            // are switched on only after the background fade has finished.
            if (Inspiration.Any() && !InspirationPanel.activeSelf)
            {
                InspirationPanel.SetActive(true);
                await ShaderUtils.AnimateShaderTrigger("_FadeAmount", InspirationPanelBackground, 1f, AnimationCurve.EaseInOut(0, 0, 1, 1));
                foreach (InspirationSliderUI slider in InspirationSliders)
                {
                    slider.gameObject.SetActive(true);
                }
            }
        }

        private void CleanupSubscriptions()
        {
            SubscriptionTracker.UnsubscribeAll(this);
        }

        private void OnDestroy()
        {
            CleanupSubscriptions();
        }
    }
}
