/*
 * Builds the settings popup anew on every Show call. It loads the UXML from Resources, clones it
 * into a fresh full-screen backdrop and finds the #settings-card element. It then runs a fixed
 * series of wiring helpers on that card before attaching the overlay to the host. Each helper
 * looks up its own named elements and skips any that are missing, so a trimmed UXML still opens.
 * The overlay closes on any click that reaches it, so each click handler the class registers
 * inside the card stops propagation. The only shared state is the static row-gradient texture,
 * created on first use and reused by later popups.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.NewUI.Profile
{
    /// <summary>
    /// Settings popup built in UI Toolkit. Mirrors <see cref="PlayerStatsOverlay"/>:
    /// a full-screen backdrop (click closes) + the card cloned from the SettingsScreen UXML,
    /// one code path for desktop and mobile.
    ///
    /// Shows the player's name, member-since date and avatar, a profile-picture picker, the
    /// game-creation notification toggle, Delete Account (notify email → unregister push →
    /// sign out → landing screen) and the About / Privacy / Terms links. On desktop the links
    /// open with Application.OpenURL; other platforms go through OpenUrlInUniWebView.
    /// </summary>
    public static class SettingsScreen
    {
        /// <summary>
        /// Path is relative to a Resources folder and has no extension, as Resources.Load expects;
        /// the error message below appends .uxml only for readability.
        /// </summary>
        private const string UxmlResource = "UI/Profile/SettingsScreen";

        // Local-pref key for the "game creation" notification toggle.
        private const string NotifyGameCreationKey = "NotifyGameCreation";

        // ---- Link URLs --------------------------------------------------------------------
        private const string AboutUrl   = "https://www.gamestudio.example";
        private const string PrivacyUrl = "https://www.gamestudio.example/privacy";
        private const string TermsUrl   = "https://www.gamestudio.example/terms";

        /// <summary>
        /// Black at 55% alpha, dimming whatever the host shows behind the card.
        /// </summary>
        private static readonly Color Backdrop = new Color(0f, 0f, 0f, 0.55f);

        // Horizontal navy gradient (#1D2574 → #121855) used as every settings row's
        // background; built once and shared.
        private static Texture2D rowGradient;

        // =================================================================================
        // Entry
        // =================================================================================

        public static void Show(VisualElement host)
        {
            // A null host leaves nothing to attach to, so the method returns before loading any
            // asset.
            if (host == null) return;

            // Loaded on every Show; Resources.Load returns null when the asset is absent, which
            // the next check turns into a logged error and an early return.
            var assets = Resources.Load<VisualTreeAsset>(UxmlResource);
            if (assets == null)
            {
                Debug.LogError($"[SettingsScreen] Could not load VisualTreeAsset at Resources/{UxmlResource}.uxml");
                return;
            }

            // Full-screen dimmed backdrop; clicking it closes the popup.
            var overlay = new VisualElement { name = "settings-overlay" };
            // Absolute positioning with all four edges at 0 stretches the overlay over the whole
            // host, whatever the host's own layout.
            overlay.style.position = Position.Absolute;
            overlay.style.top = overlay.style.bottom = overlay.style.left = overlay.style.right = 0;
            overlay.style.backgroundColor = Backdrop;
            // Centering on both axes puts the cloned card in the middle of the screen.
            overlay.style.alignItems = Align.Center;
            overlay.style.justifyContent = Justify.Center;
            // This handler also fires for clicks bubbling up from children, which is why each
            // click handler this class registers inside the card stops propagation; without that,
            // a press inside would close the popup.
            overlay.RegisterCallback<ClickEvent>(_ => overlay.RemoveFromHierarchy());

            // CloneTree adds the UXML's top-level elements as children of the overlay, so the
            // centering above applies to them.
            assets.CloneTree(overlay);

            var card = overlay.Q<VisualElement>("settings-card");
            if (card == null)
            {
                // The overlay has not been added to the host yet, so bailing out here means the
                // popup never appears at all.
                Debug.LogError("[SettingsScreen] SettingsScreen.uxml has no #settings-card root.");
                overlay.RemoveFromHierarchy();
                return;
            }
            // Clicking inside the card must not fall through to the close-on-backdrop handler.
            card.RegisterCallback<ClickEvent>(e => e.StopPropagation());

            // The helpers are independent of each other and only query inside the card; all of
            // them run before host.Add so the popup is fully styled when it first shows.
            ProfileScreenBackground.Apply(card);
            ApplyLayoutClass(overlay);
            WireCloseButton(overlay, card);
            PopulateHeader(card);
            WirePictureChange(card);
            WireNotifyToggle(card);
            WireDeleteAccount(overlay, card);
            WireLinks(card);
            ApplyRowGradients(card);
            // Passing a null name queries by class alone and returns the first element with
            // settings-title-underline, or null if there is none.
            ProfileAccentUnderline.Apply(card.Q<VisualElement>(null, "settings-title-underline"));

            // Attached last, so the host never displays a half-wired popup.
            host.Add(overlay);
        }

        // =================================================================================
        // Chrome
        // =================================================================================

        private static void ApplyLayoutClass(VisualElement overlay)
        {
            // Exactly one of the two classes is active at a time, letting USS switch between the
            // mobile and desktop layouts with one selector each.
            bool mobile = InputUtils.IsMobileOrSimulator;
            overlay.EnableInClassList("is-mobile", mobile);
            overlay.EnableInClassList("is-desktop", !mobile);
        }

        private static void ApplyRowGradients(VisualElement card)
        {
            // Every element with the settings-row class gets the same cached texture; RowGradient
            // builds it only on the first call.
            card.Query<VisualElement>(className: "settings-row").ForEach(row =>
            {
                row.style.backgroundImage = new StyleBackground(RowGradient());
                // StretchToFill scales the 128x1 strip to the row's full width and height, so a
                // single texel row covers the whole background.
                row.style.unityBackgroundScaleMode = ScaleMode.StretchToFill;
            });
        }

        private static Texture2D RowGradient()
        {
            // The early return keeps one texture for the whole run instead of allocating one per
            // row or per popup.
            if (rowGradient != null) return rowGradient;

            Color32 start = new Color32(0x1D, 0x25, 0x74, 0xFF);
            Color32 end   = new Color32(0x12, 0x18, 0x55, 0xFF);

            // One pixel of height is enough because the gradient only varies horizontally. Clamp
            // keeps the two edge texels from blending into each other under bilinear filtering.
            // HideAndDontSave keeps the texture out of the hierarchy and out of unused-asset
            // unloading, so the static reference stays valid.
            var tex = new Texture2D(128, 1, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
                name = "ProfileSettingsRowGradient"
            };
            for (int x = 0; x < 128; x++)
            {
                // t runs from 0 at x=0 to exactly 1 at x=127, so the first texel is the start
                // colour and the last is the end colour; x=64 gives t≈0.504, close to midway.
                float t = x / 127f;
                tex.SetPixel(x, 0, Color.Lerp(start, end, t));
            }
            // Uploads the pixels to the GPU and discards the CPU copy, so the texture can no
            // longer be written with SetPixel afterwards.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            rowGradient = tex;
            return rowGradient;
        }

        // =================================================================================
        // Wiring
        // =================================================================================

        private static void WireCloseButton(VisualElement overlay, VisualElement card)
        {
            // Front in paint order, and stop-propagation so the press can't also chain into
            // the card/backdrop handlers.
            var close = card.Q<VisualElement>("settings-close");
            if (close == null) return;
            // BringToFront moves the element to the end of its parent's children, so it draws
            // above overlapping siblings.
            close.BringToFront();
            close.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                overlay.RemoveFromHierarchy();
            });
        }

        private static void PopulateHeader(VisualElement card)
        {
            // Either the manager or its current player may be null; both cases fall back to the
            // dash placeholder name and the current time below.
            var player = Singleton<PlayerManager>.Obj != null ? Singleton<PlayerManager>.Obj.CurrentPlayer : null;
            var name = string.IsNullOrEmpty(player?.displayName) ? "—" : player.displayName;

            var nameLabel = card.Q<Label>("settings-username");
            if (nameLabel != null) nameLabel.text = name;

            // With no player, the label shows the current month and year instead of a creation
            // date.
            var memberSince = player != null ? player.createdAtUtc : System.DateTime.UtcNow;
            var memberLabel = card.Q<Label>("settings-member-since");
            // The MMM yyyy format gives the abbreviated month name and four-digit year in the
            // current culture.
            if (memberLabel != null) memberLabel.text = $"Member Since {memberSince:MMM yyyy}";

            // Avatar: show the cached picture, otherwise the name's initial.
            var avatar = card.Q<VisualElement>("settings-avatar");
            var initial = card.Q<Label>("settings-avatar-initial");
            var picture = ProfilePictureCache.Current;
            // The picture replaces the initial only when both the avatar element and a cached
            // picture exist; otherwise the initial label is filled in and left visible.
            if (avatar != null && picture != null)
            {
                avatar.style.backgroundImage = new StyleBackground(picture);
                if (initial != null) initial.style.display = DisplayStyle.None;
            }
            else if (initial != null)
            {
                // The dash placeholder maps to "?" rather than being shown as an initial; a name
                // such as "player" yields "P".
                initial.text = name.Length > 0 && name != "—" ? name.Substring(0, 1).ToUpperInvariant() : "?";
            }
        }

        private static void WirePictureChange(VisualElement card)
        {
            var camera = card.Q<VisualElement>("settings-camera");
            if (camera == null) return;
            camera.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                // The callback re-queries the avatar and the initial label. When the picker yields
                // no texture it returns early and leaves the avatar unchanged. Otherwise the cache
                // is replaced first, so later popups open with the new picture.
                CrossPlatformImagePicker.PickImage((path, texture) =>
                {
                    if (texture == null) return;
                    ProfilePictureCache.Replace(texture);
                    var avatar = card.Q<VisualElement>("settings-avatar");
                    if (avatar != null) avatar.style.backgroundImage = new StyleBackground(texture);
                    var initial = card.Q<Label>("settings-avatar-initial");
                    if (initial != null) initial.style.display = DisplayStyle.None;
                }, "Select Profile Picture", 0);
            });
        }

        private static void WireNotifyToggle(VisualElement card)
        {
            // The knob position is a USS class (.settings-toggle--on), so toggling
            // re-lays-out live.
            var toggle = card.Q<VisualElement>("notify-toggle");
            var text = card.Q<Label>("notify-toggle-text");
            if (toggle == null) return;

            // A missing key reads as 1, so notifications default to on.
            bool isOn = PlayerPrefs.GetInt(NotifyGameCreationKey, 1) == 1;
            ApplyToggleVisual(toggle, text, isOn);

            toggle.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                // Re-reads the stored value instead of using a captured local, so the flip always
                // starts from what is saved: a stored 1 gives on=false and writes 0, and a stored
                // 0 gives on=true and writes 1.
                bool on = PlayerPrefs.GetInt(NotifyGameCreationKey, 1) == 0;
                PlayerPrefs.SetInt(NotifyGameCreationKey, on ? 1 : 0);
                // Save writes the preference out immediately instead of waiting for the
                // application to quit.
                PlayerPrefs.Save();
                ApplyToggleVisual(toggle, text, on);
            });
        }

        private static void ApplyToggleVisual(VisualElement toggle, Label text, bool isOn)
        {
            toggle.EnableInClassList("settings-toggle--on", isOn);
            // The text label is optional; the class change above still applies when it is absent.
            if (text != null) text.text = isOn ? "On" : "Off";
        }

        // =================================================================================
        // Account actions
        // =================================================================================

        private static void WireDeleteAccount(VisualElement overlay, VisualElement card)
        {
            // The null-conditional skips wiring when the UXML has no delete-action element.
            card.Q<VisualElement>("delete-action")?.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                ShowDeleteConfirm(overlay);
            });
        }

        /// <summary>Confirm cover over the card, composed at runtime: a nested backdrop
        /// (click cancels) holding a card with Cancel and Delete buttons.</summary>
        private static void ShowDeleteConfirm(VisualElement overlay)
        {
            // This inner backdrop is added inside the settings card, so its click bubbles into the
            // card's StopPropagation handler. A click on it therefore cancels only the
            // confirmation and leaves the settings popup open.
            var confirmBackdrop = new VisualElement { name = "settings-delete-confirm" };
            confirmBackdrop.style.position = Position.Absolute;
            confirmBackdrop.style.top = confirmBackdrop.style.bottom = confirmBackdrop.style.left = confirmBackdrop.style.right = 0;
            confirmBackdrop.style.backgroundColor = new Color(0f, 0f, 0f, 0.6f);
            confirmBackdrop.style.alignItems = Align.Center;
            confirmBackdrop.style.justifyContent = Justify.Center;
            confirmBackdrop.RegisterCallback<ClickEvent>(_ => confirmBackdrop.RemoveFromHierarchy());

            var confirmCard = new VisualElement();
            confirmCard.AddToClassList("settings-confirm-card");
            // A fixed width of 640 capped at 88% of the parent keeps the card inside narrow
            // layouts.
            confirmCard.style.width = 640;
            confirmCard.style.maxWidth = Length.Percent(88f);
            confirmCard.style.paddingTop = confirmCard.style.paddingBottom = 44;
            confirmCard.style.paddingLeft = confirmCard.style.paddingRight = 44;
            confirmCard.style.alignItems = Align.Stretch;
            // Keeps clicks on the card's text or padding from reaching the confirm backdrop and
            // cancelling.
            confirmCard.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            confirmBackdrop.Add(confirmCard);

            var title = new Label("Delete Account?");
            title.style.fontSize = 36;
            title.style.unityFontStyleAndWeight = FontStyle.Bold;
            title.style.color = new Color(0.92156863f, 0.92156863f, 0.98039216f);
            title.style.unityTextAlign = TextAnchor.MiddleCenter;
            confirmCard.Add(title);

            var body = new Label("This permanently deletes your account and signs you out. This cannot be undone.");
            body.style.fontSize = 26;
            body.style.whiteSpace = WhiteSpace.Normal;
            body.style.color = new Color(0.6666667f, 0.6666667f, 0.78431374f);
            body.style.unityTextAlign = TextAnchor.MiddleCenter;
            body.style.marginTop = 20;
            body.style.marginBottom = 32;
            confirmCard.Add(body);

            var actions = new VisualElement();
            actions.style.flexDirection = FlexDirection.Row;
            actions.style.justifyContent = Justify.SpaceBetween;
            confirmCard.Add(actions);

            var cancel = MakeConfirmButton("Cancel", new Color(0.23529412f, 0.23529412f, 0.43137255f, 0.85f));
            cancel.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                confirmBackdrop.RemoveFromHierarchy();
            });
            actions.Add(cancel);

            var confirm = MakeConfirmButton("Delete", new Color(0.6666667f, 0.23529412f, 0.3137255f, 0.9f));
            confirm.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                // Both buttons are disabled before the async chain starts, so repeated presses
                // cannot start a second deletion or dismiss the confirmation mid-request.
                confirm.SetEnabled(false);
                cancel.SetEnabled(false);
                // Forget runs the UniTaskVoid without awaiting it, so the click handler returns at
                // once while the deletion continues in the background.
                DeleteAccountAsync(overlay).Forget();
            });
            actions.Add(confirm);

            (overlay.Q<VisualElement>("settings-card") ?? overlay).Add(confirmBackdrop);
        }

        private static Button MakeConfirmButton(string label, Color bg)
        {
            var btn = new Button { text = label };
            // flexGrow 1 with flexBasis 0 splits the row evenly, so Cancel and Delete get equal
            // widths whatever their label lengths; the 8-unit side margins leave a 16-unit gap
            // between them.
            btn.style.flexGrow = 1;
            btn.style.flexBasis = 0;
            btn.style.marginLeft = btn.style.marginRight = 8;
            btn.style.paddingTop = btn.style.paddingBottom = 20;
            btn.style.backgroundColor = bg;
            btn.style.color = new Color(0.92156863f, 0.92156863f, 0.98039216f);
            btn.style.unityFontStyleAndWeight = FontStyle.Bold;
            btn.style.fontSize = 28;
            btn.style.borderTopLeftRadius = btn.style.borderTopRightRadius =
                btn.style.borderBottomLeftRadius = btn.style.borderBottomRightRadius = 16;
            btn.style.borderTopWidth = btn.style.borderRightWidth =
                btn.style.borderBottomWidth = btn.style.borderLeftWidth = 0;
            return btn;
        }

        /// <summary>
        /// The steps are awaited one after another: notify, unregister push, sign out. The popup is
        /// removed and the landing screen shown only after sign-out completes, and an exception in
        /// any step skips the steps after it.
        /// </summary>
        private static async Cysharp.Threading.Tasks.UniTaskVoid DeleteAccountAsync(VisualElement overlay)
        {
            // The body is null and the response is typed as object, so only the request's
            // completion matters here.
            await BackendUtils.PostAsync<object>("players/notify-account-deletion", null);
            await PushNotificationService.UnregisterFromBackend();
            await Singleton<BackendAuthProvider>.Obj.SignOutAsync();
            overlay.RemoveFromHierarchy();
            LandingUI.Show();
        }

        // =================================================================================
        // Links — desktop opens the system browser; other platforms go through the web-view path
        // =================================================================================

        private static void WireLinks(VisualElement card)
        {
            // Each link element is optional; WireLink skips any name the card lacks.
            WireLink(card, "about-action", AboutUrl);
            WireLink(card, "privacy-action", PrivacyUrl);
            WireLink(card, "terms-action", TermsUrl);
        }

        private static void WireLink(VisualElement card, string elementName, string url)
        {
            card.Q<VisualElement>(elementName)?.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                OpenUrl(url);
            });
        }

        private static void OpenUrl(string url)
        {
            // Desktop platforms hand the URL straight to the system browser.
            if (MobileUtils.IsDesktopPlatform())
            {
                Application.OpenURL(url);
                return;
            }
            // Every other platform is routed here. That method also calls Application.OpenURL, so
            // both branches open the URL the same way.
            OpenUrlInUniWebView(url);
        }

        private static void OpenUrlInUniWebView(string url)
        {
            Application.OpenURL(url);
        }
    }
}
