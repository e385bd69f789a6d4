/*
 * Builds modal dialogs in code on a dedicated UI Toolkit document that is created on first use.
 * Open adds a dimmed full-screen overlay holding a title, a message body and an empty button row,
 * and counts it as open. Each public method then adds its own controls and buttons, whose handlers
 * complete a completion source. Await waits on that source and always removes the overlay and
 * lowers the count afterward, so AnyOpen stays accurate even when the wait throws. A dialog opened
 * later is added last to the root and so draws over earlier ones.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The game's modal dialogs (message, yes/no, text input, dropdown), built in UI Toolkit on a
/// top-most document of their own. Each call shows one dialog above any already open and
/// completes when the player answers. Also serves the <see cref="UIInterface"/> popup hooks.
/// </summary>
public static class PopupUI
{
    /// <summary>
    /// Set on the popup document so it renders above UI documents with a lower sorting order.
    /// </summary>
    private const int SortingOrder = 1000;

    private static UIDocument document;
    /// <summary>
    /// Incremented in Open and decremented in Await's finally block, clamped so it never drops
    /// below zero.
    /// </summary>
    private static int openCount;

    /// <summary>True while any popup is waiting for an answer.</summary>
    public static bool AnyOpen => openCount > 0;

    /// <summary>
    /// Runs before the first scene loads, so the UIInterface hooks point here before any scene code
    /// can call them.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void InstallHooks()
    {
        UIInterface.Popup = YesNo;
        UIInterface.PopupOk = PopupOk;
        UIInterface.PopupDropdown = GetDropdownSelection;
        UIInterface.PopupInput = GetInputWithCheckbox;
    }

    /// <summary>Shows a message with a single OK button.</summary>
    public static async UniTask PopupOk(string message, string title = null)
    {
        var tcs = new UniTaskCompletionSource<bool>();
        var dialog = Open(title, message);
        AddButtons(dialog, ("OK", "popup-ok", () => tcs.TrySetResult(true)));
        await Await(dialog, tcs);
    }

    /// <summary>
    /// Asks a yes/no question; true for yes. The callbacks run before the answer is returned.
    /// Null button texts read "Yes" and "No".
    /// </summary>
    public static async UniTask<bool> YesNo(string message, string title = null, Action yesCallback = null, Action noCallback = null,
        string yesStr = null, string noStr = null)
    {
        var tcs = new UniTaskCompletionSource<bool>();
        var dialog = Open(title, message);
        // Buttons are laid out left to right in the order given, so No sits to the left of Yes.
        AddButtons(dialog,
            (noStr ?? "No", "popup-no", () => tcs.TrySetResult(false)),
            (yesStr ?? "Yes", "popup-yes", () => tcs.TrySetResult(true)));
        bool yes = await Await(dialog, tcs);
        (yes ? yesCallback : noCallback)?.Invoke();
        return yes;
    }

    /// <summary>Asks for a line of text; null when cancelled.</summary>
    public static async UniTask<string> GetInputText(string message, string title = null, string initialText = null)
    {
        // A null checkbox text means no checkbox is added, so the second value is always false
        // here and is dropped.
        var (text, _) = await GetInputWithCheckbox(message, title, null, initialText);
        return text;
    }

    /// <summary>Asks the player to pick one of <paramref name="options"/>; null when cancelled.</summary>
    public static async UniTask<string> GetDropdownSelection(string message, string title, List<string> options,
        string dropdownLabel = null, int defaultIndex = 0)
    {
        // Nothing is shown and openCount is left untouched when there is nothing to choose from.
        if (options == null || options.Count == 0) return null;
        var tcs = new UniTaskCompletionSource<string>();
        var dialog = Open(title, message);
        // Clamps the starting choice into range: defaultIndex 5 with three options selects index
        // 2, and -1 selects 0.
        var dropdown = new DropdownField(dropdownLabel, options, Mathf.Clamp(defaultIndex, 0, options.Count - 1)) { name = "popup-dropdown" };
        dialog.Q("popup-body").Add(dropdown);
        AddButtons(dialog,
            ("Cancel", "popup-no", () => tcs.TrySetResult(null)),
            ("OK", "popup-yes", () => tcs.TrySetResult(dropdown.value)));
        return await Await(dialog, tcs);
    }

    private static async UniTask<(string text, bool checkedState)> GetInputWithCheckbox(string message, string title,
        string checkboxText, string initialText = null)
    {
        var tcs = new UniTaskCompletionSource<(string, bool)>();
        var dialog = Open(title, message);
        var body = dialog.Q("popup-body");
        var field = new TextField { name = "popup-input", value = initialText ?? string.Empty };
        body.Add(field);
        Toggle checkbox = null;
        if (!string.IsNullOrEmpty(checkboxText))
        {
            checkbox = new Toggle(checkboxText) { name = "popup-checkbox" };
            body.Add(checkbox);
        }
        // TrySetResult ignores every call after the first, so pressing Enter and then OK resolves
        // the dialog only once.
        void Submit() => tcs.TrySetResult((field.value, checkbox?.value ?? false));
        // Enter in the field submits, like the OK button.
        field.RegisterCallback<KeyDownEvent>(e =>
        {
            if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) Submit();
        });
        AddButtons(dialog,
            ("Cancel", "popup-no", () => tcs.TrySetResult((null, false))),
            ("OK", "popup-yes", Submit));
        // Focus is deferred through the element's scheduler so it is applied after the field has
        // joined the panel.
        field.schedule.Execute(() => field.Focus());
        return await Await(dialog, tcs);
    }

    private static VisualElement Open(string title, string message)
    {
        var root = Root();
        var overlay = new VisualElement { name = "popup-overlay" };
        overlay.AddToClassList("popup-overlay");
        overlay.style.position = Position.Absolute;
        // Zero insets on an absolutely positioned element stretch it over the whole root, which
        // blocks clicks to the UI beneath it.
        overlay.style.top = overlay.style.bottom = overlay.style.left = overlay.style.right = 0;
        overlay.style.backgroundColor = new Color(0f, 0f, 0f, 0.55f);
        overlay.style.alignItems = Align.Center;
        overlay.style.justifyContent = Justify.Center;

        var card = new VisualElement { name = "popup-card" };
        card.AddToClassList("popup-card");
        overlay.Add(card);
        if (!string.IsNullOrEmpty(title))
        {
            var titleLabel = new Label(title) { name = "popup-title" };
            card.Add(titleLabel);
        }
        var body = new VisualElement { name = "popup-body" };
        body.Add(new Label(message ?? string.Empty) { name = "popup-message" });
        card.Add(body);
        var buttons = new VisualElement { name = "popup-buttons" };
        buttons.style.flexDirection = FlexDirection.Row;
        card.Add(buttons);

        root.Add(overlay);
        openCount++;
        return overlay;
    }

    private static void AddButtons(VisualElement dialog, params (string text, string name, Action onClick)[] buttons)
    {
        var row = dialog.Q("popup-buttons");
        foreach (var (text, name, onClick) in buttons)
            row.Add(new Button(onClick) { text = text, name = name });
    }

    private static async UniTask<T> Await<T>(VisualElement dialog, UniTaskCompletionSource<T> tcs)
    {
        try
        {
            // This is the only wait; the dialog's buttons and key handler are what complete it.
            return await tcs.Task;
        }
        finally
        {
            dialog.RemoveFromHierarchy();
            openCount = Mathf.Max(0, openCount - 1);
        }
    }

    private static VisualElement Root()
    {
        if (document == null)
        {
            // The host survives scene changes, so the document and any open dialogs outlive the
            // scene that opened them.
            var host = new GameObject(nameof(PopupUI));
            UnityEngine.Object.DontDestroyOnLoad(host);
            document = host.AddComponent<UIDocument>();
            var existing = UnityEngine.Object.FindFirstObjectByType<UIDocument>();
            // Reuses the panel settings of another UIDocument in the scene when one is found, so
            // the popups render with the same panel configuration.
            if (existing != null && existing != document) document.panelSettings = existing.panelSettings;
            document.sortingOrder = SortingOrder;
        }
        return document.rootVisualElement;
    }
}
