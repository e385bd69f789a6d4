/*
 * Gives UI Toolkit popups a shared lifecycle. Enabling marks a popup as open while remembering the
 * previous flag, refreshes navigation, takes the blur backdrop, raises the document's sorting
 * order and builds the UI through EnsureUI. EnsureUI loads markup and styles, finds the backdrop,
 * title, action and close elements by name, wires their click handlers, then lets subclasses bind
 * their own elements. Close deactivates the GameObject, so OnDisable unhooks the handlers,
 * releases the blur, restores the popup flag and clears markupReady, which makes the next enable
 * bind again against the tree already built.
 */
using UI.ButtonFX;
using UI.NewUI.Blur;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Dialogs.Internal
{
    /// <summary>
    /// Base for UI Toolkit popup dialogs. Each subclass owns its own UXML/USS:
    /// the base loads the shared popup USS, then layers subclass markup over it.
    /// </summary>
    public abstract class UIToolkitPopupBase<T> : BaseUI<T> where T : UIToolkitPopupBase<T>
    {
        private const string SharedUssPath = "UI/UIToolkitPopup";

        protected abstract string UxmlResourcePath { get; }
        protected abstract string UssResourcePath { get; }

        protected VisualElement backdrop;
        protected Label titleLabel;
        protected VisualElement actionBtn;
        protected Label actionBtnLabel;
        protected VisualElement closeBtn;

        private const int PopupSortingOrder = 200;
        private bool markupReady;
        /// <summary>
        /// Holds the flag as it was before this popup opened, so closing one popup opened over
        /// another leaves IsPopupOpen true.
        /// </summary>
        private bool previousPopupOpen;

        protected override bool IsExclusive => false;

        /// <summary>Whether a blur plate is attached to the popup dialog itself.</summary>
        protected virtual bool UseLocalBlurPlate => true;

        protected override void OnEnable()
        {
            base.OnEnable();

            previousPopupOpen = UIInterface.IsPopupOpen;
            UIInterface.IsPopupOpen = true;
            Singleton<NavigationUI>.Obj?.RefreshNavVisibility();
            Singleton<BlurBackdropController>.Obj?.Acquire(this);

            // Force the popup above the main UI document so backdrop/title/buttons are not buried.
            UIDocument document = GetComponent<UIDocument>();
            if (document != null)
            {
                document.sortingOrder = PopupSortingOrder;
            }

            EnsureUI();
        }

        protected override void OnDisable()
        {
            if (this.actionBtn != null) this.actionBtn.UnregisterCallback<ClickEvent>(HandleActionClicked);
            if (this.backdrop != null) this.backdrop.UnregisterCallback<ClickEvent>(HandleBackdropClicked);
            if (this.closeBtn != null) this.closeBtn.UnregisterCallback<ClickEvent>(HandleCloseClicked);
            // Cleared so the next OnEnable reruns EnsureUI and registers again the handlers just
            // removed.
            markupReady = false;

            Singleton<BlurBackdropController>.Obj?.Release(this);
            UIInterface.IsPopupOpen = previousPopupOpen;
            Singleton<NavigationUI>.Obj?.RefreshNavVisibility();

            base.OnDisable();
        }

        protected void EnsureUI()
        {
            if (markupReady) return;

            UIDocument document = GetComponent<UIDocument>();
            VisualElement root = document?.rootVisualElement;
            // With no UIDocument or no root yet, it returns without marking ready, so a later call
            // can try again.
            if (root == null) return;

            LoadMarkup(root);
            UI.ButtonFX.ButtonFXUtil.RegisterAll(root);
            this.backdrop = root.Q<VisualElement>("backdrop");
            this.titleLabel = root.Q<Label>("popup-title");
            this.actionBtn = root.Q<VisualElement>("action-btn");
            this.actionBtnLabel = root.Q<Label>("action-btn-label");
            // The close button is found or created inside popup-dialog; if that element is absent
            // the result is null and no close handler is wired.
            this.closeBtn = EnsureCloseButton(root.Q<VisualElement>("popup-dialog"));

            if (this.actionBtn != null) this.actionBtn.RegisterCallback<ClickEvent>(HandleActionClicked);
            if (this.backdrop != null) this.backdrop.RegisterCallback<ClickEvent>(HandleBackdropClicked);
            if (this.closeBtn != null) this.closeBtn.RegisterCallback<ClickEvent>(HandleCloseClicked);

            // Runs after the base lookups and handlers, so subclass code can use those fields.
            this.OnBindElements(root);

            if (this.UseLocalBlurPlate)
            {
                UIToolkitBlurPlate.AttachPopup(root.Q<VisualElement>("popup-dialog"));
            }

            this.markupReady = true;
        }

        protected virtual void OnBindElements(VisualElement root) { }

        protected virtual void OnActionClicked() { }

        protected virtual bool CanClose() => true;

        private void HandleActionClicked(ClickEvent _)
        {
            OnActionClicked();
        }

        private void HandleCloseClicked(ClickEvent evt)
        {
            // Stops the click from bubbling further, so handlers on ancestor elements don't also
            // receive it.
            evt.StopPropagation();
            if (!CanClose()) return;
            PlayCloseSound();
            Close();
        }

        private void HandleBackdropClicked(ClickEvent _)
        {
            // Uses the same CanClose gate as the close button but lets the click keep propagating.
            if (!CanClose()) return;
            PlayCloseSound();
            Close();
        }

        public void Close()
        {
            // Deactivation triggers OnDisable, which performs all the teardown.
            gameObject.SetActive(false);
        }

        private static VisualElement EnsureCloseButton(VisualElement panel)
        {
            if (panel == null) return null;

            var existing = panel.Q<VisualElement>("popup-close");
            // Reusing a button already in the markup, or one added on an earlier run, keeps a
            // second one from being created.
            if (existing != null) return existing;

            var btn = new VisualElement { name = "popup-close" };
            btn.AddToClassList("popup-close");
            var glyph = new Label("×") { name = "popup-close-glyph" };
            glyph.AddToClassList("popup-close-glyph");
            btn.Add(glyph);
            panel.Add(btn);
            // Moves the button to the end of the panel's children so it draws above its siblings.
            btn.BringToFront();
            return btn;
        }

        protected void SetTitle(string text)
        {
            if (this.titleLabel != null) this.titleLabel.text = text;
        }

        protected void SetActionLabel(string text)
        {
            if (this.actionBtnLabel != null) this.actionBtnLabel.text = text;
        }

        protected static void PlayCloseSound()
        {
            CloseButtonFXConfig cfg = CloseButtonFXConfig.Default;
            // Plays nothing when no close clip is configured.
            if (cfg.CloseSound != null)
            {
                Singleton<AudioManager>.Obj?.Sources?.PlayOneShotFaded(cfg.CloseSound, cfg.CloseVolume, 0f);
            }
        }

        private void LoadMarkup(VisualElement root)
        {
            // Markup is cloned only into an empty root, so later runs reuse the existing tree
            // instead of duplicating it.
            if (root.childCount == 0)
            {
                VisualTreeAsset markup = Resources.Load<VisualTreeAsset>(UxmlResourcePath);
                if (markup != null) markup.CloneTree(root);
            }

            var sharedSheet = Resources.Load<StyleSheet>(SharedUssPath);
            if (sharedSheet != null)
            {
                // The Contains checks keep repeated runs from stacking duplicate sheets; the
                // shared sheet is added before the subclass sheet.
                if (!root.styleSheets.Contains(sharedSheet)) root.styleSheets.Add(sharedSheet);
            }
            var subclassSheet = Resources.Load<StyleSheet>(UssResourcePath);
            if (subclassSheet != null)
            {
                if (!root.styleSheets.Contains(subclassSheet)) root.styleSheets.Add(subclassSheet);
            }
        }
    }
}
