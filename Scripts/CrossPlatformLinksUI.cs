/*
 * Builds a row of store-link buttons under a caption and appends it to a given panel. Attach
 * chooses two of three store URLs from the running platform. Each button opens its URL through
 * Application.OpenURL, and button effects are then registered for the new section.
 */
using UI.ButtonFX;
using UnityEngine;
using UnityEngine.UIElements;

internal static class CrossPlatformLinksUI
{
    private const string STEAM_URL = "https://store.steampowered.com/app/4302810/PelnoRo/";
    private const string APP_STORE_URL = "https://apps.apple.com/us/app/pelnoro-platform/id6755198397";
    private const string PLAY_STORE_URL = "https://play.google.com/store/apps/details?id=com.PelnoRoGamesCorp.PelnoRo";

    public static void Attach(VisualElement panel)
    {
        var section = new VisualElement();
        section.AddToClassList("cross-platform-links");

        var row = new VisualElement();
        row.AddToClassList("cross-platform-row");
        section.Add(row);

        var caption = new Label("Play anywhere - cross-play") { pickingMode = PickingMode.Ignore };
        caption.AddToClassList("cross-platform-caption");
        row.Add(caption);

        // UnityEngine.Device.Application reports the simulated platform when running in the
        // Editor's device simulator, so the mobile branches can be previewed there. On Android the
        // Apple and Steam links are shown, on iPhone the Google Play and Steam links, and on every
        // other platform the Apple and Google Play links.
        switch (UnityEngine.Device.Application.platform)
        {
            case RuntimePlatform.Android:
                AddLinkButton(row, APP_STORE_URL, "cross-platform-icon--apple");
                AddLinkButton(row, STEAM_URL, "cross-platform-icon--steam");
                break;
            case RuntimePlatform.IPhonePlayer:
                AddLinkButton(row, PLAY_STORE_URL, "cross-platform-icon--google");
                AddLinkButton(row, STEAM_URL, "cross-platform-icon--steam");
                break;
            default:
                AddLinkButton(row, APP_STORE_URL, "cross-platform-icon--apple");
                AddLinkButton(row, PLAY_STORE_URL, "cross-platform-icon--google");
                break;
        }

        panel.Add(section);
        // This is called after the section is added to the panel, so the df-fx buttons built here
        // get their effects.
        ButtonFXUtil.RegisterAll(section);
    }

    private static void AddLinkButton(VisualElement parent, string url, string iconModifier)
    {
        // Each call captures its own url, so every button opens the store page it was built for.
        var button = new Button(() => Application.OpenURL(url));
        button.AddToClassList("escape-menu-button");
        button.AddToClassList("cross-platform-button");
        button.AddToClassList("df-fx");

        var icon = new VisualElement { pickingMode = PickingMode.Ignore };
        icon.AddToClassList("cross-platform-icon");
        // The shared cross-platform-icon class carries the common styling, and the modifier class
        // picks which store icon appears.
        icon.AddToClassList(iconModifier);
        button.Add(icon);

        parent.Add(button);
    }
}
