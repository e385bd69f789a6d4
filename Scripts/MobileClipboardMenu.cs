/*
 * Adds a long-press clipboard popup to a TMP input field. Pointer down records the press time and
 * position. Update opens the menu once the press has lasted HoldDuration, the field is focused,
 * and the first touch is still near where it started. The popup is made of two runtime objects: a
 * transparent full-screen catcher on the root canvas that closes it, and a button bar parented to
 * the field and placed just above its top-left corner. Select All swaps the bar for a Copy/Paste
 * bar, while Copy and Paste act on the current selection and then close the popup.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Attach to any TMP_InputField to get a mobile-friendly clipboard context menu
/// on long-press. Shows Copy / Paste / Select All depending on context.
/// </summary>
[RequireComponent(typeof(TMP_InputField))]
public class MobileClipboardMenu : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    private TMP_InputField inputField;
    private Canvas rootCanvas;
    private GameObject menuRoot;
    private GameObject dismissBg;
    private float holdStartTime;
    private Vector2 holdStartPos;
    /// <summary>
    /// Cleared on pointer up and when the hold timer elapses, so one press opens the menu at most
    /// once.
    /// </summary>
    private bool isHolding;

    const float HoldDuration = 0.4f;
    const float MoveTolerance = 20f;
    const float MenuYGap = 10f;
    const float ButtonMinWidth = 218f;
    const float ButtonHeight = 103f;
    const float FontSize = 41f;
    /// <summary>
    /// Both menu canvases override sorting at this order, with the catcher one below the bar, so
    /// they draw above ordinary UI.
    /// </summary>
    const int SortOrder = 30000;

    private void Awake()
    {
        inputField = GetComponent<TMP_InputField>();
        rootCanvas = GetComponentInParent<Canvas>().rootCanvas;
    }

    // ---- pointer handling ----

    public void OnPointerDown(PointerEventData eventData)
    {
        holdStartTime = Time.unscaledTime;
        holdStartPos = eventData.position;
        isHolding = true;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        isHolding = false;
    }

    private void Update()
    {
        if (!isHolding || !inputField.isFocused)
            return;

        if (Time.unscaledTime - holdStartTime < HoldDuration)
            return;

        // Cleared before the touch checks, so a press that drifted away or has no touch does not
        // retry on later frames.
        isHolding = false;

        // An active touch is required, so a held mouse button never opens the menu. Only touch 0's
        // current position is compared with the press start.
        if (Input.touchCount == 0)
            return;

        Vector2 pos = Input.GetTouch(0).position;
        if (Vector2.Distance(pos, holdStartPos) > MoveTolerance)
            return;

        ShowMenu();
    }

    // ---- menu creation ----

    private void ShowMenu()
    {
        // Any open menu is removed first, so at most one catcher and one bar exist at a time.
        DismissMenu();

        bool hasText = !string.IsNullOrEmpty(inputField.text);
        bool hasClipboard = !string.IsNullOrEmpty(GUIUtility.systemCopyBuffer);

        // An empty field together with an empty clipboard shows nothing.
        if (!hasText && !hasClipboard)
            return;

        CreateDismissBackground();
        menuRoot = CreateButtonContainer();

        // Select All does not close the menu here, because SelectAll rebuilds the bar itself.
        if (hasText)
            AddButton(menuRoot.transform, "Select All", SelectAll, dismiss: false);
        if (hasText)
            AddButton(menuRoot.transform, "Copy", CopyText, dismiss: true);
        if (hasClipboard)
            AddButton(menuRoot.transform, "Paste", Paste, dismiss: true);
    }

    private void CreateDismissBackground()
    {
        dismissBg = new GameObject("ClipboardDismiss");
        // The catcher is parented to the root canvas with stretch anchors and zero size delta, so
        // it covers the whole canvas. Its clear Image catches taps that land outside the bar.
        dismissBg.transform.SetParent(rootCanvas.transform, false);

        Canvas dc = dismissBg.AddComponent<Canvas>();
        dc.overrideSorting = true;
        dc.sortingOrder = SortOrder - 1;
        dismissBg.AddComponent<GraphicRaycaster>();

        RectTransform rt = dismissBg.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;

        Image img = dismissBg.AddComponent<Image>();
        img.color = Color.clear;

        // Non-selectable clickable component so the InputField keeps its text.
        var click = dismissBg.AddComponent<NonSelectableClick>();
        click.onClick = DismissMenu;

        // Exclude from layout so it doesn't grow the panel.
        var le = dismissBg.AddComponent<LayoutElement>();
        le.ignoreLayout = true;
    }

    private GameObject CreateButtonContainer()
    {
        GameObject bg = new GameObject("ClipboardButtons");
        // The bar is a child of the field, so PositionAtTopLeft can work in the field's local
        // space. ignoreLayout keeps any layout group on the field from moving it.
        bg.transform.SetParent(transform, false);

        var le = bg.AddComponent<LayoutElement>();
        le.ignoreLayout = true;

        Canvas c = bg.AddComponent<Canvas>();
        c.overrideSorting = true;
        c.sortingOrder = SortOrder;
        bg.AddComponent<GraphicRaycaster>();

        RectTransform rt = bg.GetComponent<RectTransform>();
        PositionAtTopLeft(rt);

        Image img = bg.AddComponent<Image>();
        img.color = new Color(0.12f, 0.12f, 0.14f, 0.95f);

        HorizontalLayoutGroup hlg = bg.AddComponent<HorizontalLayoutGroup>();
        hlg.spacing = 2f;
        hlg.childAlignment = TextAnchor.MiddleCenter;
        hlg.childForceExpandWidth = hlg.childForceExpandHeight = false;
        hlg.padding = new RectOffset(8, 8, 6, 6);

        ContentSizeFitter csf = bg.AddComponent<ContentSizeFitter>();
        // Preferred-size fitting lets the bar grow to fit however many buttons are added.
        csf.horizontalFit = csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        return bg;
    }

    private void PositionAtTopLeft(RectTransform rect)
    {
        RectTransform fieldRt = inputField.GetComponent<RectTransform>();
        Vector3[] corners = new Vector3[4];
        fieldRt.GetWorldCorners(corners);

        var cam = rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : rootCanvas.worldCamera;
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right in that order, so
        // index 1 is the top-left corner. A Screen Space Overlay canvas needs a null camera for
        // this conversion.
        Vector2 screenTopLeft = RectTransformUtility.WorldToScreenPoint(cam, corners[1]);
        screenTopLeft.y += MenuYGap;

        RectTransformUtility.ScreenPointToLocalPointInRectangle(fieldRt, screenTopLeft, cam, out Vector2 localPos);

        // A bottom-left pivot puts the bar's lower-left corner at the computed point, so the bar
        // extends up and to the right above the field.
        rect.pivot = new Vector2(0f, 0f);
        rect.localPosition = localPos;
    }

    // ---- buttons ----

    private void AddButton(Transform container, string label, System.Action action, bool dismiss)
    {
        GameObject btn = new GameObject(label);
        btn.transform.SetParent(container, false);

        Image img = btn.AddComponent<Image>();
        img.color = Color.clear;

        // These minimum sizes are what size each button inside the horizontal layout.
        LayoutElement le = btn.AddComponent<LayoutElement>();
        le.minWidth = ButtonMinWidth;
        le.minHeight = ButtonHeight;

        // Non-selectable clickable component preserves InputField text.
        var click = btn.AddComponent<NonSelectableClick>();
        click.onClick = () =>
        {
            action();
            if (dismiss) DismissMenu();
        };

        GameObject txt = new GameObject("Label");
        txt.transform.SetParent(btn.transform, false);
        RectTransform trt = txt.AddComponent<RectTransform>();
        trt.anchorMin = Vector2.zero;
        trt.anchorMax = Vector2.one;
        trt.sizeDelta = Vector2.zero;

        TextMeshProUGUI tmp = txt.AddComponent<TextMeshProUGUI>();
        tmp.text = label;
        tmp.fontSize = FontSize;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.color = Color.white;
    }

    // ---- actions ----

    private void SelectAll()
    {
        inputField.selectionAnchorPosition = 0;
        inputField.selectionFocusPosition = inputField.text.Length;
        // Reactivating the field keeps it focused, so the new selection survives while the
        // Copy/Paste bar is built.
        inputField.ActivateInputField();
        ShowPostSelectMenu();
    }

    private void ShowPostSelectMenu()
    {
        DismissMenu();

        CreateDismissBackground();
        menuRoot = CreateButtonContainer();

        AddButton(menuRoot.transform, "Copy", CopyText, dismiss: true);

        if (!string.IsNullOrEmpty(GUIUtility.systemCopyBuffer))
            AddButton(menuRoot.transform, "Paste", Paste, dismiss: true);
    }

    private void CopyText()
    {
        int selStart = Mathf.Min(inputField.selectionAnchorPosition, inputField.selectionFocusPosition);
        int selEnd = Mathf.Max(inputField.selectionAnchorPosition, inputField.selectionFocusPosition);

        // Selection ends are ordered first because the anchor can sit after the focus. With no
        // selection, the whole text is copied.
        GUIUtility.systemCopyBuffer = selStart != selEnd
            ? inputField.text.Substring(selStart, selEnd - selStart)
            : inputField.text;
    }

    private void Paste()
    {
        string paste = GUIUtility.systemCopyBuffer;
        if (string.IsNullOrEmpty(paste)) return;

        string current = inputField.text ?? "";
        int selStart = Mathf.Min(inputField.selectionAnchorPosition, inputField.selectionFocusPosition);
        int selEnd = Mathf.Max(inputField.selectionAnchorPosition, inputField.selectionFocusPosition);

        // Example: for text "hello" with selection 1 to 3 and clipboard "XY", the result is "h" +
        // "XY" + "lo" = "hXYlo", with the caret at 3. With no selection, the clipboard is inserted
        // at the caret instead.
        if (selStart != selEnd)
        {
            inputField.text = current[..selStart] + paste + current[selEnd..];
            inputField.caretPosition = selStart + paste.Length;
        }
        else
        {
            int caret = inputField.caretPosition;
            inputField.text = current.Insert(caret, paste);
            inputField.caretPosition = caret + paste.Length;
        }
    }

    // ---- lifecycle ----

    private void DismissMenu()
    {
        if (menuRoot != null) { Destroy(menuRoot); menuRoot = null; }
        if (dismissBg != null) { Destroy(dismissBg); dismissBg = null; }
    }

    /// <summary>
    /// The catcher lives under the root canvas rather than under this object, so both menu objects
    /// are destroyed explicitly when the component is disabled.
    /// </summary>
    private void OnDisable() => DismissMenu();

    /// <summary>UI click target that does NOT modify/deselect TMP_InputField.</summary>
    class NonSelectableClick : MonoBehaviour, IPointerClickHandler, IPointerDownHandler
    {
        /// <summary>
        /// Assigned by the code that adds the component; if it is left null, a click does nothing.
        /// </summary>
        public System.Action onClick;
        // Handling the press here keeps it from reaching the parent input field.
        public void OnPointerDown(PointerEventData eventData) { }
        public void OnPointerClick(PointerEventData eventData) => onClick?.Invoke();
    }
}
