/*
 * Builds a modal referral popup in UI Toolkit and walks the user through a short sequence of steps
 * inside one content container. Show creates a dimmed full-screen overlay, loads markup and styles
 * from Resources, finds the card and content elements, wires the close handlers, adds the overlay
 * to the host, then fills the content with the main step. Each later step clears that same content
 * element and rebuilds it, so the overlay and card stay in place while steps swap: main, then
 * email entry, then success once the asynchronous invite call reports success. Clicking the
 * backdrop, the close control or Done removes the overlay from its parent.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Cysharp.Threading.Tasks;
using UI.NewUI.Blur;

namespace UI.NewUI.Profile
{
    /// <summary>
    /// Fullscreen referral overlay loaded from Resources/UI/Profile/ReferralScreen.uxml.
    /// </summary>
    public static class ReferralScreen
    {
        private const string UxmlResource = "UI/Profile/ReferralScreen";
        private const string UssResource  = "UI/Profile/ReferralScreen";
        private const string HiddenClass  = "df-hidden";

        /// <summary>
        /// Semi-transparent black at alpha 0.55 dims whatever sits beneath the overlay.
        /// </summary>
        private static readonly Color Backdrop = new Color(0f, 0f, 0f, 0.55f);

        public static void Show(VisualElement host)
        {
            // With no host there is nowhere to attach the overlay, so nothing is loaded or built.
            if (host == null) return;

            var vta = Resources.Load<VisualTreeAsset>(UxmlResource);
            if (vta == null)
            {
                Debug.LogError($"[ReferralScreen] Could not load VisualTreeAsset at Resources/{UxmlResource}.uxml");
                return;
            }

            var overlay = new VisualElement { name = "referral-overlay" };
            overlay.AddToClassList("referral-overlay");
            overlay.style.position   = Position.Absolute;
            // Zero insets on all four sides, combined with absolute positioning, stretch the
            // overlay over the whole host.
            overlay.style.top        = overlay.style.right = overlay.style.bottom = overlay.style.left = 0;
            overlay.style.backgroundColor = Backdrop;
            overlay.style.alignItems     = Align.Center;
            overlay.style.justifyContent = Justify.Center;

            // Any click that bubbles up to the overlay closes it; clicks inside the card are
            // stopped before they get here, so this handler only sees clicks outside the card.
            overlay.RegisterCallback<ClickEvent>(_ =>
            {
                overlay.RemoveFromHierarchy();
            });

            var uss = Resources.Load<StyleSheet>(UssResource);
            if (uss != null) overlay.styleSheets.Add(uss);
            else Debug.LogError($"[ReferralScreen] Could not load StyleSheet at Resources/{UssResource}.uss");
            // Tags the overlay with exactly one of is-mobile or is-desktop so the stylesheet can
            // switch between layouts.
            ApplyLayoutClass(overlay);

            // Cloning the markup into the overlay makes the template's elements its children,
            // which is what lets the Q lookups below find the card and content.
            vta.CloneTree(overlay);

            var card    = overlay.Q<VisualElement>("referral-card");
            var content = overlay.Q<VisualElement>("referral-content");
            if (card == null || content == null)
            {
                Debug.LogError("[ReferralScreen] ReferralScreen.uxml is missing #referral-card or #referral-content.");
                overlay.RemoveFromHierarchy();
                return;
            }

            // Stops card clicks from bubbling up to the overlay's dismiss handler.
            card.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            UIToolkitBlurPlate.Attach(card, -100);
            WireCloseButton(overlay, card);

            // The overlay joins the host only after every handler is wired, and the first step is
            // built into content after that.
            host.Add(overlay);
            BuildMainStep(overlay, content);
        }

        private static void ApplyLayoutClass(VisualElement overlay)
        {
            bool isMobile = InputUtils.IsMobileOrSimulator;
            overlay.EnableInClassList("is-mobile",  isMobile);
            overlay.EnableInClassList("is-desktop", !isMobile);
        }

        private static void WireCloseButton(VisualElement overlay, VisualElement card)
        {
            var closeButton = card.Q<VisualElement>("referral-close");
            if (closeButton == null) return;

            // Moves the close control to the end of its siblings so it draws above the other card
            // children and receives clicks first.
            closeButton.BringToFront();
            closeButton.RegisterCallback<ClickEvent>(e =>
            {
                // Stopping propagation keeps this click from also reaching the overlay handler,
                // which would remove the overlay a second time.
                e.StopPropagation();
                overlay.RemoveFromHierarchy();
            });
        }

        private static void BuildMainStep(VisualElement overlay, VisualElement content)
        {
            // Clearing first lets this method rebuild the main step over whatever step was shown
            // before.
            content.Clear();

            content.Add(MakeLabel("Share PelnoRo with a friend. Invite them by email.", "referral-body-text"));

            var sendButton = MakeButton("Send via Email", filled: true);
            sendButton.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                BuildEmailStep(overlay, content);
            });

            var copyPlaceholder = MakeButton("Copy Invite Link", filled: false);
            copyPlaceholder.SetEnabled(false);

            content.Add(MakeActionsRow(copyPlaceholder, sendButton));
        }

        private static void BuildEmailStep(VisualElement overlay, VisualElement content)
        {
            content.Clear();

            content.Add(MakeLabel("Enter your friend's email", "referral-field-label"));

            var field = new TextField { name = "referral-email" };
            field.AddToClassList("referral-input");
            content.Add(field);

            var error = new Label { name = "referral-error" };
            error.AddToClassList("referral-error");
            error.AddToClassList(HiddenClass);
            content.Add(error);

            var send = MakeButton("Send Invite", filled: true);
            send.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                SubmitEmailAsync(overlay, content, field, error, send).Forget();
            });

            content.Add(MakeActionsRow(send));

            // Focus is deferred through the scheduler so it runs after the new field is attached
            // and laid out, not while the step is still being built.
            field.schedule.Execute(() => field.Focus());
        }

        private static async UniTaskVoid SubmitEmailAsync(
            VisualElement overlay,
            VisualElement content,
            TextField field,
            Label error,
            VisualElement send)
        {
            string email = field.value?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(email)) { ShowError(error, "Please enter an email address."); return; }
            if (!IsValidEmail(email))             { ShowError(error, "Please enter a valid email address."); return; }

            // Disabling send before the await prevents a second click from starting another
            // request; it is re-enabled only on failure.
            send.SetEnabled(false);
            error.AddToClassList(HiddenClass);

            bool ok = await ReferralManager.Obj.CreateReferralAsync(email);
            // If the overlay was closed while the request was pending, it no longer has a panel,
            // so no step is rebuilt on detached elements.
            if (overlay.panel == null) return;

            if (ok) BuildSuccessStep(overlay, content, "Invitation sent!");
            else   { send.SetEnabled(true); ShowError(error, "Something went wrong. Please try again."); }
        }

        private static void BuildSuccessStep(VisualElement overlay, VisualElement content, string message)
        {
            content.Clear();

            var check = new Label("✓");
            check.AddToClassList("referral-success-check");
            content.Add(check);

            var msg = new Label(message);
            msg.AddToClassList("referral-success-message");
            content.Add(msg);

            var done = MakeButton("Done", filled: true);
            done.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                overlay.RemoveFromHierarchy();
            });

            content.Add(MakeActionsRow(done));
        }

        /// <summary>
        /// Sets the message and removes the hidden class; SubmitEmailAsync adds the class back when
        /// a new attempt passes validation.
        /// </summary>
        private static void ShowError(Label error, string message)
        {
            error.text = message;
            error.RemoveFromClassList(HiddenClass);
        }

        private static bool IsValidEmail(string email)
        {
            try   { return new System.Net.Mail.MailAddress(email).Address == email; }
            catch { return false; }
        }

        private static Label MakeLabel(string text, string className)
        {
            var label = new Label(text);
            label.AddToClassList(className);
            return label;
        }

        /// <summary>
        /// A row holding a single button gets an extra modifier class, so styles can lay out one
        /// button differently from a pair.
        /// </summary>
        private static VisualElement MakeActionsRow(params VisualElement[] buttons)
        {
            var row = new VisualElement();
            row.AddToClassList("referral-popup-actions");
            if (buttons.Length == 1) row.AddToClassList("referral-popup-actions--single");
            foreach (var b in buttons) row.Add(b);
            return row;
        }

        /// <summary>
        /// Buttons are plain VisualElements driven by click callbacks. The filled variant gets the
        /// primary class plus an extra main frame layer, while the outlined one gets only the
        /// points frame. Frames are added before the label so the text draws on top.
        /// </summary>
        private static VisualElement MakeButton(string label, bool filled)
        {
            var button = new VisualElement();
            button.AddToClassList(filled ? "insp-btn-primary" : "insp-btn-secondary");
            button.AddToClassList("referral-popup-btn");
            button.AddToClassList("df-fx");

            button.Add(MakeButtonFrame("referral-btn-frame--points"));
            if (filled) button.Add(MakeButtonFrame("referral-btn-frame--main"));

            button.Add(new Label(label));
            return button;
        }

        private static VisualElement MakeButtonFrame(string className)
        {
            var frame = new VisualElement();
            frame.AddToClassList("insp-btn-frame");
            frame.AddToClassList(className);
            return frame;
        }
    }
}
