/*
 * Shows an inventory screen with a rotatable closeup of one item. Enabling the object claims the
 * main screen, registers an Escape handler and subscribes to enqueued speech. It also rebuilds one
 * button per inventory name, each with a 256x256 thumbnail rendered from a hidden copy of the
 * item. Disabling it undoes each of these and destroys the copies and textures. Clicking a button
 * runs ExamineItem, which places a clone under ItemParent for ItemCamera and the Rotator, starts
 * the player's examine action and appends spoken lines to the description until the narration
 * ends. Update re-renders only thumbnails that are hovered or still turning back to neutral.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using LanriNia;
using TMPro;
using DG.Tweening;
using Cysharp.Threading.Tasks;
using Gameplay;
using Gameplay.Player;
using UnityEngine.UI;
using AILib;

using HighlightPlus;
using Utils;
using Cysharp.Threading.Tasks;
using LanriNia;
using UnityEngine;
using Random = UnityEngine.Random;


public class InventoryCloseup : Singleton<InventoryCloseup>
{
    /// <summary>
    /// Passed as the canvas of the UI claim laid in OnEnable.
    /// </summary>
    public Transform canvas;

    public GameObject ItemParent;
    public Button Cancel;
    public Rotator Rotator;
    public Camera ItemCamera;
    /// <summary>
    /// Callback handed to Show; OnDisable invokes it once and then clears it, so it fires at most
    /// once per opening.
    /// </summary>
    System.Action onClose;

    public Button CloseButton;

    public GameObject ItemButtonTemplate;

    // Render-to-texture preview stage (layer "Preview")
    public Camera ItemRenderCamera;
    public Transform ItemStageHolder;
    public RawImage ClosupView;
    public TMP_Text ClosupName;
    public TMP_Text ClosupDescription;
    public ScrollRect ClosupDescriptionScroll;
    /// <summary>
    /// 1024x1024 target shared by ItemCamera and ClosupView; created lazily in SetupClosupView and
    /// released on every close, so each opening allocates a new one.
    /// </summary>
    RenderTexture closupRt;
    /// <summary>
    /// -1 means the "Preview" layer index has not been looked up yet.
    /// </summary>
    int previewLayer = -1;
    /// <summary>
    /// One entry per built thumbnail, in button order; ClearThumbs destroys their models and
    /// textures and empties the list.
    /// </summary>
    readonly List<ThumbEntry> thumbs = new List<ThumbEntry>();

    /// <summary>
    /// Set true when RunExamine starts, and false when the current session's narration finishes or
    /// the object is disabled.
    /// </summary>
    bool examining;

    // The wrapper around the base tilt, so per-thumb spin adds no roll.
    static readonly Quaternion ThumbBaseTilt = Quaternion.Euler(22.5f, 180f, 0f) * Quaternion.Euler(0f, 40f, 0f);

    /// <summary>
    /// Per-thumbnail state read by Update and RenderThumb; the hover lambdas built in
    /// BuildInventoryList flip Hovered on it.
    /// </summary>
    class ThumbEntry
    {
        public RenderTexture Rt;
        public GameObject Model;
        /// <summary>
        /// Degrees on top of the base tilt; keeps growing while hovered, which Update tolerates
        /// because it compares angles with DeltaAngle.
        /// </summary>
        public float Yaw;
        public bool Hovered;
    }

    const float ThumbSpinSpeed = 60f;   // deg/sec while hovered
    const float ThumbReturnSpeed = 240f; // deg/sec back to neutral when unhovered

    // Spawn a lit copy of each inventory item, render them to per-button
    // thumbnails once, and clone the lit item into the closeup stage for the
    // clicked entry. Thumbnails settle to a neutral pose; hovering spins one.
    void BuildInventoryList()
    {
        // Without these the thumbnails cannot be built, so the old buttons are left as they are.
        if (ItemButtonTemplate == null || ItemRenderCamera == null || ItemStageHolder == null)
        {
            return;
        }
        // Looked up on the first build and cached; NameToLayer returns -1 for an unknown name, so
        // a missing layer is looked up again on the next build.
        if (previewLayer < 0)
        {
            previewLayer = LayerMask.NameToLayer("Preview");
        }
        // Old models and textures are freed first so reopening does not pile up copies.
        ClearThumbs();

        var parent = ItemButtonTemplate.transform.parent;
        // Walks backwards over every sibling of the template and destroys all but the template,
        // which stays as the source for Instantiate; Destroy takes effect at the end of the frame.
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            var child = parent.GetChild(i).gameObject;
            if (child != ItemButtonTemplate)
            {
                Destroy(child);
            }
        }

        // With no room manager, player or inventory the list stays empty after the clearing above.
        var player = Singleton<RoomManager>.Obj?.Player;
        if (player?.Inventory == null)
        {
            return;
        }

        // Each name yields at most one button; names missing from NameToObject or mapped to null
        // are skipped, and a name listed twice gets two buttons.
        foreach (string itemName in player.Inventory)
        {
            if (!Singleton<GameManager>.Obj.NameToObject.TryGetValue(itemName, out var item)) continue;
            if (item == null) continue;

            var btn = Instantiate(ItemButtonTemplate, parent);
            btn.SetActive(true);
            btn.name = item.Name;

            var rt = new RenderTexture(256, 256, 16, RenderTextureFormat.ARGB32) { name = "ItemThumb_" + item.Name };
            var icon = btn.transform.Find("Border/Icon")?.GetComponent<RawImage>();
            if (icon != null) icon.texture = rt;

            // Fill in this button's own title / blurb.
            var nameText = btn.transform.Find("Name")?.GetComponent<TMP_Text>();
            if (nameText != null)
            {
                // Falls back to the object's Name when there is no AIVisual or no VisualName.
                nameText.text = item.AIVisual?.VisualName ?? item.Name;
            }
            var descText = btn.transform.Find("Description")?.GetComponent<TMP_Text>();
            if (descText != null)
            {
                // Cut to 13 words; a missing description gives an empty label.
                descText.text = FirstWords(item.AIVisual?.Description, 13);
            }

            // Every thumbnail copy sits at the same stage origin; RenderThumb keeps them out of
            // each other's images by enabling only one at a time.
            var model = Instantiate(item.gameObject, ItemStageHolder);
            SetLayerRecursive(model, previewLayer);
            // Highlight effects are switched off on the copy so they do not show in the thumbnail.
            foreach (var h in model.GetComponentsInChildren<HighlightEffect>(true))
            {
                h.enabled = false;
            }
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = ThumbBaseTilt;
            ScaleToFitRenderCamera(model);
            model.SetActive(false); // rendered on demand in Update

            // Declared inside the loop, so each hover lambda below captures its own entry, just as
            // each click handler captures its own prefab.
            var entry = new ThumbEntry { Rt = rt, Model = model, Yaw = 0f, Hovered = false };
            thumbs.Add(entry);
            // Drawn once now at yaw 0; after this only Update redraws it.
            RenderThumb(entry);

            var hover = btn.GetComponent<InventoryItemHover>();
            if (hover == null) hover = btn.AddComponent<InventoryItemHover>();
            hover.OnEnter = () => { entry.Hovered = true; };
            hover.OnExit = () => { entry.Hovered = false; };

            var prefab = item.gameObject;
            var button = btn.GetComponentInChildren<Button>(true);
            if (button != null)
            {
                button.onClick.AddListener(() => ExamineItem(prefab));
            }
        }
    }

    // First N words of a blurb, so buttons stay a consistent size; the full
    // text lives on the item's AIVisual for the closeup description.
    static string FirstWords(string text, int maxWords)
    {
        // Null, empty or whitespace-only text gives an empty string.
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }
        // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the gaps
        // left by repeated spaces.
        var words = text.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length <= maxWords)
        {
            // Short text keeps its own inner spacing and is only trimmed at the ends.
            return text.Trim();
        }
        // Example: 20 words with maxWords 13 give the first 13 words joined by single spaces,
        // followed by an ellipsis.
        return string.Join(" ", words, 0, maxWords) + "…";
    }

    /// <summary>
    /// Uses unscaled time, so thumbnails still turn while game time is scaled or paused. Example at
    /// 60 fps: hovering adds 1 degree per frame; after unhover, a yaw of 90 returns at 4 degrees
    /// per frame, taking about 23 frames.
    /// </summary>
    void Update()
    {
        if (thumbs.Count == 0)
        {
            return;
        }
        foreach (var entry in thumbs)
        {
            if (entry.Model == null)
            {
                continue;
            }
            if (entry.Hovered)
            {
                entry.Yaw += ThumbSpinSpeed * Time.unscaledDeltaTime;
                RenderThumb(entry);
            }
            else if (Mathf.Abs(Mathf.DeltaAngle(entry.Yaw, 0f)) > 0.05f)
            {
                // MoveTowardsAngle takes the short way round, so a yaw of 350 moves forward 10
                // degrees rather than back 350; the 0.05 degree threshold above stops the redraws
                // once the thumbnail is at neutral.
                entry.Yaw = Mathf.MoveTowardsAngle(entry.Yaw, 0f, ThumbReturnSpeed * Time.unscaledDeltaTime);
                RenderThumb(entry);
            }
        }
    }

    // Draw one thumbnail: isolated model under the shared preview stage (lighting
    // included), pose = neutral tilt + current yaw, rendered into the entry's RT.
    void RenderThumb(ThumbEntry e)
    {
        if (e.Model == null || e.Rt == null || ItemRenderCamera == null)
        {
            return;
        }
        // Rebuilt from the base tilt every time, so the pose depends only on Yaw and no rotation
        // error accumulates.
        e.Model.transform.localRotation = ThumbBaseTilt * Quaternion.Euler(0f, e.Yaw, 0f);
        // The model is active only around this one Render call, so the other copies at the same
        // spot stay out of the image.
        e.Model.SetActive(true);
        // The camera's own target texture is restored afterwards.
        var prev = ItemRenderCamera.targetTexture;
        ItemRenderCamera.targetTexture = e.Rt;
        ItemRenderCamera.Render();
        ItemRenderCamera.targetTexture = prev;
        e.Model.SetActive(false);
    }

    void ClearThumbs()
    {
        // Runs on every rebuild and every close; Release frees the texture's GPU memory before the
        // texture object is destroyed.
        foreach (var entry in thumbs)
        {
            if (entry.Model != null)
            {
                Destroy(entry.Model);
            }
            if (entry.Rt != null)
            {
                entry.Rt.Release();
                Destroy(entry.Rt);
            }
        }
        thumbs.Clear();
    }

    static void SetLayerRecursive(GameObject go, int layer)
    {
        // Recurses into the children too, because setting a GameObject's layer does not pass down
        // to its children.
        go.layer = layer;
        foreach (Transform t in go.transform)
        {
            SetLayerRecursive(t.gameObject, layer);
        }
    }

    // Same dimensional fit as ScaleToFitCamera, but for the dedicated stage
    // camera.
    void ScaleToFitRenderCamera(GameObject item)
    {
        // Multiplies the prefab's existing scale, whereas ScaleToFitCamera sets the scale
        // outright.
        var renderers = item.GetComponentsInChildren<Renderer>();
        if (renderers.Length == 0)
        {
            return;
        }
        // Merges the world-space bounds of all renderers.
        var bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
        {
            bounds.Encapsulate(renderers[i].bounds);
        }
        // Example: orthographicSize 1 gives a target of 1.8; a largest bounds side of 0.6 then
        // scales the item by 3.
        float targetHeight = ItemRenderCamera.orthographicSize * 2f * 0.9f;
        float maxDim = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
        if (maxDim <= 0f)
        {
            return;
        }
        item.transform.localScale *= targetHeight / maxDim;
        // Bounds are measured again because scaling resized and moved them; the item is then
        // shifted so their centre lands on ItemStageHolder.
        renderers = item.GetComponentsInChildren<Renderer>();
        bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
        {
            bounds.Encapsulate(renderers[i].bounds);
        }
        item.transform.position += ItemStageHolder.position - bounds.center;
    }

    void Start()
    {
        // Both buttons close the screen the same way; deactivating the object triggers OnDisable,
        // which does the cleanup.
        Cancel.onClick.AddListener(() =>
        {
            gameObject.SetActive(false);
            UIInterface.SpeechDisplay?.Exit();
        });

        // Before the game has started the screen hides itself, which also runs OnDisable after
        // OnEnable has already run.
        if (!Singleton<GameManager>.Obj.IsGameStarted)
        {
            gameObject.SetActive(false);
        }

        CloseButton.onClick.AddListener(() =>
        {
            gameObject.SetActive(false);
            UIInterface.SpeechDisplay?.Exit();
        });
    }
    public bool IsOpen => gameObject.activeSelf;

    /// <summary>
    /// True only between ShowExamine and the next Show or close; OnExamineSpeech ignores speech
    /// while it is false.
    /// </summary>
    bool accumulatingExamineText;
    /// <summary>
    /// Incremented by each ShowExamine so that an older RunExamine can tell it has been superseded.
    /// </summary>
    int examineSession;

    public void OnDisable()
    {
        // Undoes everything OnEnable and Show set up, then frees the thumbnails and the closeup
        // texture.
        examining = false;
        accumulatingExamineText = false;
        SpeechBubbleManagerUI.SpeechTextEnqueued -= OnExamineSpeech;
        EscapeHandler.Unregister(this);
        onClose?.Invoke();
        onClose = null;
        Singleton<UIManager>.Obj.UIClaims.RemoveClaim(gameObject);
        UIInterface.ActiveUICamera = null;
        UIInterface.SetSpeechBubblesSuppressed(false);
        ClearThumbs();
        // The camera is detached before the texture it draws into is destroyed.
        if (ItemCamera != null)
        {
            ItemCamera.targetTexture = null;
        }
        if (closupRt != null)
        {
            closupRt.Release();
            Destroy(closupRt);
            closupRt = null;
        }
    }

    public void OnEnable()
    {
        // Runs in this order: claim and camera setup, Escape registration, speech subscription,
        // then the list rebuild and the closeup target.
        Singleton<UIManager>.Obj.UIClaims.LayClaim(UIClaims.ClaimPriority.Exclusive, UIClaims.ClaimRegion.MainScreen, gameObject, canvas: canvas);
        UIInterface.ActiveUICamera = ItemCamera;
        UIInterface.SetSpeechBubblesSuppressed(true);

        EscapeHandler.Register(EscapeHandler.Priority.High, () => IsOpen, () =>
        {
            gameObject.SetActive(false);
            UIInterface.SpeechDisplay?.Exit();
        }, this);

        // Removing first keeps the subscription single, even if OnEnable runs twice.
        SpeechBubbleManagerUI.SpeechTextEnqueued -= OnExamineSpeech;
        SpeechBubbleManagerUI.SpeechTextEnqueued += OnExamineSpeech;

        BuildInventoryList();
        SetupClosupView();
    }

    void OnExamineSpeech(string text)
    {
        if (!accumulatingExamineText || ClosupDescription == null || string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        // Each line is trimmed and appended after a single space; the first line replaces an empty
        // description.
        ClosupDescription.text = string.IsNullOrEmpty(ClosupDescription.text)
            ? text.Trim()
            : ClosupDescription.text + " " + text.Trim();
        if (ClosupDescriptionScroll != null)
        {
            // 1 is the top of the scroll range.
            ClosupDescriptionScroll.verticalNormalizedPosition = 1f;
        }
    }

    void SetupClosupView()
    {
        if (ClosupView == null || ItemCamera == null) return;
        if (closupRt == null)
        {
            closupRt = new RenderTexture(1024, 1024, 16, RenderTextureFormat.ARGB32)
            {
                name = "ItemCloseup"
            };
        }
        ItemCamera.targetTexture = closupRt;
        ClosupView.texture = closupRt;
    }

    public void ExamineItem(GameObject itemPrefab)
    {
        if (itemPrefab == null)
        {
            return;
        }
        // Passes on the current onClose, so the callback from the opening Show survives a button
        // click.
        ShowExamine(itemPrefab, Gameplay.Player.PlayerActions.Examine(itemPrefab), onClose);
    }

    // Shows the closeup and collects the spoken examine lines into the
    // description while it is open.
    public void ShowExamine(GameObject itemPrefab, UniTask examineTask, System.Action onClose)
    {
        // Queued bubbles are cleared before Show.
        Singleton<SpeechBubbleManagerUI>.Obj?.Clear();
        Show(itemPrefab, onClose);
        if (ClosupDescription != null)
        {
            ClosupDescription.text = "";
        }
        // Set after Show, because Show resets it to false and fills the description with the
        // stored text.
        accumulatingExamineText = true;
        // The pre-increment gives this call a new session number, so any earlier RunExamine stops
        // at its next check.
        RunExamine(examineTask, ++examineSession).Forget();
    }

    async UniTaskVoid RunExamine(UniTask examineTask, int session)
    {
        // If the screen closes or a newer session starts, this returns early and leaves examining
        // true; OnDisable resets it.
        examining = true;
        await examineTask;
        if (!IsOpen || session != examineSession)
        {
            return;
        }
        // One frame for the Examine dialogue to enqueue its lines.
        await UniTask.NextFrame();
        // Wait until the narration is over.
        await UniTask.WaitUntil(() => UIInterface.SpeechDisplay == null
                                      || !UIInterface.SpeechDisplay.IsOpen()
                                      || !IsOpen
                                      || session != examineSession);
        if (!IsOpen || session != examineSession)
        {
            return;
        }
        examining = false;
    }

    public void Show(GameObject itemPrefab, System.Action onClose)
    {
        // Activating an inactive object runs OnEnable first, which rebuilds the inventory list.
        gameObject.SetActive(true);
        this.onClose = onClose;

        var obj = itemPrefab != null ? itemPrefab.GetComponentInChildren<PelnoRoObj>(true) : null;
        if (ClosupName != null)
        {
            // Falls back from AIVisual.VisualName to the object's Name, then to the prefab's name,
            // then to an empty string.
            ClosupName.text = obj?.AIVisual?.VisualName ?? obj?.Name ?? itemPrefab?.name ?? "";
        }
        accumulatingExamineText = false;
        if (ClosupDescription != null)
        {
            ClosupDescription.text = obj?.AIVisual?.Description ?? "";
        }
        if (ClosupDescriptionScroll != null)
        {
            ClosupDescriptionScroll.verticalNormalizedPosition = 1f;
        }

        // Earlier clones are only destroyed at the end of the frame.
        foreach (Transform item in ItemParent.transform)
        {
            Destroy(item.gameObject);
        }

        // With worldPositionStays false, the clone takes its transform values relative to
        // ItemParent.
        var clone = Instantiate(itemPrefab, ItemParent.transform, false);
        clone.SetActive(true);
        clone.transform.localPosition = Vector3.zero;
        clone.transform.localScale = Vector3.one;

        foreach (var h in clone.GetComponentsInChildren<HighlightEffect>(true))
        {
            h.enabled = false;
        }

        var meshRenderer = clone.GetComponentInChildren<MeshRenderer>();
        // The Rotator turns the first MeshRenderer's object, which may be a child rather than the
        // clone root; if there is none, it gets null.
        Rotator.targetObject = meshRenderer?.gameObject;
        Rotator.dragAnywhere = true;
        Rotator.targetCamera = ItemCamera;
        Rotator.Reset();
        // The tilt is applied after Rotator.Reset.
        clone.transform.localRotation = ThumbBaseTilt;
        ScaleToFitCamera(clone);
    }

    void ScaleToFitCamera(GameObject item)
    {
        var renderers = item.GetComponentsInChildren<Renderer>();
        if (renderers.Length == 0) return;

        Bounds bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
            bounds.Encapsulate(renderers[i].bounds);

        // Fills 95% of the camera's vertical view. Example: orthographicSize 2 gives 3.8; a
        // largest side of 1.9 gives scale 2.
        float targetHeight = ItemCamera.orthographicSize * 2f * 0.95f;
        float maxDim = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
        if (maxDim <= 0f) return;

        float scale = targetHeight / maxDim;
        item.transform.localScale = Vector3.one * scale;

        // Re-center after scaling
        renderers = item.GetComponentsInChildren<Renderer>();
        bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
            bounds.Encapsulate(renderers[i].bounds);

        // Renderer bounds are in world space, so this shift puts their centre on ItemParent.
        Vector3 offset = ItemParent.transform.position - bounds.center;
        item.transform.position += offset;
    }
}
