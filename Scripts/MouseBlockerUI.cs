/*
 * Puts a transparent, parent-sized button behind a parent's other children. A click that hits none
 * of those children runs the callback and removes the blocker. A static field keeps one blocker at
 * a time, which Show replaces and Hide removes.
 */
using UnityEngine;
using UnityEngine.UI;

public class MouseBlockerUI : MonoBehaviour
{
    private static MouseBlockerUI _instance;
    private System.Action _onClick;

    public static MouseBlockerUI Show(Transform parent, System.Action onClick)
    {
        if (_instance != null)
        {
            _instance.Destroy();
        }

        GameObject go = new GameObject("MouseBlocker");
        go.transform.SetParent(parent, false);
        // As the first sibling it renders beneath its siblings, so they still receive their own
        // clicks.
        go.transform.SetAsFirstSibling();

        RectTransform rt = go.AddComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;

        Image img = go.AddComponent<Image>();
        img.color = Color.clear;

        Button btn = go.AddComponent<Button>();

        _instance = go.AddComponent<MouseBlockerUI>();
        _instance._onClick = onClick;
        btn.onClick.AddListener(_instance.HandleClick);

        return _instance;
    }

    private void HandleClick()
    {
        // The callback runs before the blocker is destroyed.
        _onClick?.Invoke();
        Destroy();
    }

    public void Destroy()
    {
        // The static field is cleared only if it still refers to this blocker.
        if (_instance == this)
        {
            _instance = null;
        }
        Destroy(gameObject);
    }

    public static void Hide()
    {
        if (_instance != null)
        {
            _instance.Destroy();
        }
    }
}
