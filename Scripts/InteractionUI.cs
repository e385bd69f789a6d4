using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The verb menu shown when the player clicks something in the room: a title and one button per
/// action. Only one is open at a time (<see cref="Current"/>); choosing an action reports its id.
/// Serves <see cref="UIInterface.DoShowInteractions"/>.
/// </summary>
public class InteractionUI : MonoBehaviour
{
    /// <summary>The menu open now, or null.</summary>
    public static InteractionUI Current;

    public TMP_Text TitleText;
    public Transform ButtonContainer;
    /// <summary>Template cloned for each action; buttons are built in code when none is set.</summary>
    public Button ButtonTemplate;

    private readonly List<Button> buttons = new List<Button>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void InstallHook()
    {
        UIInterface.DoShowInteractions = Show;
    }

    /// <summary>
    /// Opens the menu for <paramref name="target"/>; <paramref name="clicked"/> gets the chosen
    /// action's id. Greyed-out actions are shown but cannot be chosen. Returns the menu's object,
    /// which the caller destroys to close it.
    /// </summary>
    public static GameObject Show(List<(string Verb, string Debug, bool ShowMoney, bool Gray)> options, GameObject target,
        Action<string> clicked, string title = null)
    {
        if (Current != null) Destroy(Current.gameObject);

        var prefab = Singleton<UIPrefabs>.Obj != null ? Singleton<UIPrefabs>.Obj.InteractionUI : null;
        Transform parent = UIInterface.TopCanvas != null ? UIInterface.TopCanvas.transform : null;
        InteractionUI menu = prefab != null
            ? Instantiate(prefab, parent)
            : new GameObject(nameof(InteractionUI), typeof(RectTransform)).AddComponent<InteractionUI>();
        if (prefab == null && parent != null) menu.transform.SetParent(parent, false);

        Current = menu;
        menu.Fill(options, clicked, title);
        return menu.gameObject;
    }

    private void Fill(List<(string Verb, string Debug, bool ShowMoney, bool Gray)> options, Action<string> clicked, string title)
    {
        if (TitleText == null) TitleText = NewText("Title", transform);
        TitleText.text = title ?? string.Empty;
        TitleText.gameObject.SetActive(!string.IsNullOrEmpty(title));
        if (ButtonContainer == null) ButtonContainer = transform;

        foreach (var b in buttons) Destroy(b.gameObject);
        buttons.Clear();

        foreach (var option in options ?? new List<(string, string, bool, bool)>())
        {
            var button = NewButton(option.Verb);
            var label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null) label.text = option.ShowMoney ? option.Debug + " $" : option.Debug;
            button.interactable = !option.Gray;
            string verb = option.Verb;
            button.onClick.AddListener(() => clicked?.Invoke(verb));
            buttons.Add(button);
        }
    }

    private Button NewButton(string verb)
    {
        if (ButtonTemplate != null)
        {
            var copy = Instantiate(ButtonTemplate, ButtonContainer);
            copy.name = verb;
            copy.gameObject.SetActive(true);
            return copy;
        }
        var go = new GameObject(verb, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(ButtonContainer, false);
        NewText("Label", go.transform);
        return go.GetComponent<Button>();
    }

    private static TMP_Text NewText(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<TextMeshProUGUI>();
    }

    // A press in the room, outside the menu, closes it (the scene takes no click while it is open).
    private void Update()
    {
        if (InputUtils.GetPointerDown() && !Utils.UIUtil.IsOverUI()) Destroy(gameObject);
    }

    private void OnDestroy()
    {
        if (Current == this) Current = null;
    }
}
