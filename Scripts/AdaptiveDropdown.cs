/*
 * Repositions and resizes a TMP_Dropdown's list so it opens toward whichever side of the screen
 * has more room. Start caches the components and stores a value-changed listener that clears the
 * hasAdapted flag. Update polls for the visible list under the template's parent and starts a
 * coroutine once per opening. After one frame, the coroutine briefly points templateRect at that
 * list, calls AdaptDropdownPosition, and then restores the template reference.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using TMPro;

public class AdaptiveDropdown : MonoBehaviour
{
    [Header("Settings")]
    [Tooltip("Maximum height for the dropdown template")]
    public float MaxHeight = 400f;

    [Tooltip("Minimum height for the dropdown template")]
    public float MinHeight = 100f;

    [Tooltip("Margin from screen edges")]
    public float ScreenMargin = 20f;

    private TMP_Dropdown dropdown;
    private RectTransform templateRect;
    private RectTransform dropdownRect;
    private Canvas parentCanvas;
    private bool hasAdapted;
    private UnityAction<int> valueChangedListener;

    private void Start()
    {
        dropdown = GetComponent<TMP_Dropdown>();
        if (dropdown == null)
        {
            Debug.LogError("AdaptiveDropdown on " + gameObject.name + ": No TMP_Dropdown found!", this);
            return;
        }

        dropdownRect = GetComponent<RectTransform>();
        parentCanvas = GetComponentInParent<Canvas>();

        if (dropdown.template != null)
        {
            templateRect = dropdown.template.GetComponent<RectTransform>();
        }

        // The lambda is kept in a field so the same delegate instance can be removed in OnDestroy.
        valueChangedListener = _ => OnDropdownValueChanged();
        dropdown.onValueChanged.AddListener(valueChangedListener);
    }

    private void OnDestroy()
    {
        if (dropdown != null && valueChangedListener != null)
        {
            dropdown.onValueChanged.RemoveListener(valueChangedListener);
        }
    }

    private void OnDropdownValueChanged()
    {
        hasAdapted = false;
    }

    private void Update()
    {
        // Adapt once each time the shown list (the clone of the template) becomes visible
        RectTransform shownList = FindShownList();
        if (shownList != null && shownList.gameObject.activeInHierarchy && !hasAdapted)
        {
            StartCoroutine(AdaptNextFrame());
            hasAdapted = true;
        }
        else if (templateRect != null && (shownList == null || !shownList.gameObject.activeInHierarchy))
        {
            hasAdapted = false;
        }
    }

    private IEnumerator AdaptNextFrame()
    {
        yield return null;
        // The lookup is repeated because the list may have closed during the yielded frame.
        RectTransform shownList = FindShownList();
        if (shownList == null) yield break;
        RectTransform template = templateRect;
        // AdaptDropdownPosition only works on templateRect, so the visible list is swapped in. The
        // template is restored afterwards because FindShownList searches from the template's
        // parent.
        templateRect = shownList;
        AdaptDropdownPosition();
        templateRect = template;
    }

    private RectTransform FindShownList()
    {
        if (templateRect == null || templateRect.parent == null) return null;
        // Only direct children of the template's parent with exactly this name are found.
        return templateRect.parent.Find("Dropdown List") as RectTransform;
    }

    public void AdaptDropdownPosition()
    {
        if (templateRect == null || dropdownRect == null || parentCanvas == null) return;

        Vector3[] dropdownCorners = new Vector3[4];
        dropdownRect.GetWorldCorners(dropdownCorners);

        // A null camera suits a Screen Space Overlay canvas, and a Screen Space Camera canvas
        // without a live worldCamera, which renders as overlay; a World Space canvas falls back
        // to Camera.main.
        Camera cam = parentCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : parentCanvas.worldCamera;
        if (cam == null) cam = parentCanvas.renderMode == RenderMode.WorldSpace ? Camera.main : null;
        Vector2 bottomScreen = RectTransformUtility.WorldToScreenPoint(cam, dropdownCorners[0]);
        float topScreenY = RectTransformUtility.WorldToScreenPoint(cam, dropdownCorners[1]).y;

        // Both spaces are in screen pixels. For example, with Screen.height 1080, a dropdown
        // bottom at 300, its top at 340 and margin 20, spaceBelow is 280 and spaceAbove is 720.
        float spaceBelow = bottomScreen.y - ScreenMargin;
        float spaceAbove = Screen.height - topScreenY - ScreenMargin;

        // Open upward only if there is more room above and it fits the minimum height
        bool openUpward = spaceAbove > spaceBelow && spaceAbove >= MinHeight;
        // Dividing by scaleFactor turns pixels into canvas units, so MinHeight and MaxHeight are
        // in canvas units. In the example, the list opens upward, and at scale 2 the height is 720
        // / 2 = 360, which lies within 100 to 400.
        float height = Mathf.Clamp((openUpward ? spaceAbove : spaceBelow) / parentCanvas.scaleFactor, MinHeight, MaxHeight);

        if (height < MinHeight)
        {
            openUpward = spaceAbove > spaceBelow;
            height = Mathf.Max(spaceAbove, spaceBelow) / parentCanvas.scaleFactor;
            height = Mathf.Max(height, 50f);
        }

        if (openUpward)
        {
            // The list is anchored to the dropdown's top edge with its pivot at the bottom, so it
            // grows upward. A zero width delta with a 0-to-1 anchor span matches the dropdown's
            // width.
            templateRect.anchorMin = new Vector2(0f, 1f);
            templateRect.anchorMax = new Vector2(1f, 1f);
            templateRect.pivot = new Vector2(0.5f, 0f);
            templateRect.anchoredPosition = new Vector2(0f, 0f);
            templateRect.sizeDelta = new Vector2(0f, height);

            // Forcing a canvas update makes the corners read next reflect the new anchors and
            // size.
            Canvas.ForceUpdateCanvases();

            // Push the list down if it goes past the top of the screen
            Vector3[] templateCorners = new Vector3[4];
            templateRect.GetWorldCorners(templateCorners);
            Vector2 topLeft = RectTransformUtility.WorldToScreenPoint(cam, templateCorners[1]);
            if (topLeft.y > Screen.height - ScreenMargin)
            {
                float overflow = topLeft.y - (Screen.height - ScreenMargin);
                // The pixel overflow is converted to canvas units. For example, a top edge at 1100
                // with a 1080 screen and margin 20 overflows by 40 pixels, which moves the list
                // down 20 units at scale 2.
                templateRect.anchoredPosition = new Vector2(0f, -overflow / parentCanvas.scaleFactor);
            }
        }
        else
        {
            // The list is anchored to the dropdown's bottom edge with its pivot at the top, so it
            // grows downward.
            templateRect.anchorMin = new Vector2(0f, 0f);
            templateRect.anchorMax = new Vector2(1f, 0f);
            templateRect.pivot = new Vector2(0.5f, 1f);
            templateRect.anchoredPosition = new Vector2(0f, 0f);
            templateRect.sizeDelta = new Vector2(0f, height);

            Canvas.ForceUpdateCanvases();

            // Push the list up if it goes past the bottom of the screen
            Vector3[] templateCorners = new Vector3[4];
            templateRect.GetWorldCorners(templateCorners);
            Vector2 bottomLeft = RectTransformUtility.WorldToScreenPoint(cam, templateCorners[0]);
            if (bottomLeft.y < ScreenMargin)
            {
                float overflow = ScreenMargin - bottomLeft.y;
                templateRect.anchoredPosition = new Vector2(0f, overflow / parentCanvas.scaleFactor);
            }
        }
    }

    public void OnDropdownShow()
    {
        AdaptDropdownPosition();
    }
}
