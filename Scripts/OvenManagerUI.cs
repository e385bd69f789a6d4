/*
 * Shows one oven panel for each generation request from the character and object generator
 * pipelines, and hides itself once every panel is done. Each pipeline event is routed to its panel
 * by request; events for a request with no panel are ignored. Awake subscribes and then hides the
 * object. The first started event clears old panels and shows it again, while Update reports
 * overall progress to the title status.
 */
using LanriNia;
using Cysharp.Threading.Tasks;
using PelnoRo;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class OvenManagerUI : Singleton<OvenManagerUI>
{
    public GameObject OvenPrefab;
    public GameObject OvenContainer;
    public GameObject RenderedPreviewContainer;

    private bool isSubscribed;

    /// <summary>
    /// Keyed by request object. Started, progress, image, mesh, completed and failed events find
    /// their panel through the same instance.
    /// </summary>
    private Dictionary<GenerationRequest, PromptOvenUI> ovensByRequest = new();

    /// <summary>
    /// Builds a new list from the dictionary values on each access, in dictionary enumeration
    /// order.
    /// </summary>
    private List<PromptOvenUI> Ovens => ovensByRequest.Values.ToList();

    protected override void Awake()
    {
        base.Awake();
        // Subscribed here, because Start does not run while the object is hidden.
        SubscribeToGenerators();
        // Hidden only after subscribing, so the handlers stay attached to the pipelines and can
        // show the object again when a generation starts.
        gameObject.SetActive(false);
    }

    private void Start()
    {
        // Returns at once when Awake has already set isSubscribed.
        SubscribeToGenerators();
    }

    private void SubscribeToGenerators()
    {
        if (isSubscribed) return;

        // A generator whose Obj or Pipeline is null at Awake is skipped and never subscribed
        // later, because isSubscribed is set anyway.
        SubscribeToPipeline(CharacterGenerator.Obj?.Pipeline);
        SubscribeToPipeline(ObjectGenerator.Obj?.Pipeline);

        isSubscribed = true;
        Debug.Log("[OvenManagerUI] Subscribed to generator pipelines.");
    }

    private void SubscribeToPipeline(GenerationPipeline pipeline)
    {
        if (pipeline == null) return;

        // Unsubscribe first to avoid double-subscription
        pipeline.OnGenerationStarted -= OnGenerationStarted;
        pipeline.OnProgress -= OnProgress;
        pipeline.OnImageReady -= OnImageReady;
        pipeline.OnMeshReady -= OnMeshReady;
        pipeline.OnCompleted -= OnCompleted;
        pipeline.OnFailed -= OnFailed;

        pipeline.OnGenerationStarted += OnGenerationStarted;
        pipeline.OnProgress += OnProgress;
        pipeline.OnImageReady += OnImageReady;
        pipeline.OnMeshReady += OnMeshReady;
        pipeline.OnCompleted += OnCompleted;
        pipeline.OnFailed += OnFailed;
    }

    private void OnGenerationStarted(GenerationStartedEvent e)
    {
        // Show container on first generation of the batch
        if (!gameObject.activeSelf)
        {
            // Old panels and entries are cleared only when the UI is hidden, so requests started
            // while it is visible join the current batch.
            UnityUtils.ClearChildren(OvenContainer.transform);
            ovensByRequest.Clear();
            gameObject.SetActive(true);
            Debug.Log("[OvenManagerUI] Generation started - showing UI.");
        }

        GameObject ovenObj = Instantiate(OvenPrefab, OvenContainer.transform);
        PromptOvenUI oven = ovenObj.GetComponent<PromptOvenUI>();
        // Indexer assignment means a repeated request replaces its entry. The earlier panel stays
        // in the container but no longer gets updates.
        ovensByRequest[e.Request] = oven;
        oven.DisplayStarted(e.Request);
    }

    private void OnProgress(GenerationProgressEvent e)
    {
        if (ovensByRequest.TryGetValue(e.Request, out var oven))
        {
            oven.DisplayProgress(e.Progress, e.Status);
        }
    }

    private void OnImageReady(GenerationImageReadyEvent e)
    {
        if (!ovensByRequest.TryGetValue(e.Request, out var oven)) return;

        // A missing image passes a null texture to the panel.
        oven.DisplayImage(e.Image?.ToTexture2D(), e.Request.TooltipText);
    }

    private void OnMeshReady(GenerationMeshReadyEvent e)
    {
        if (!ovensByRequest.TryGetValue(e.Request, out var oven)) return;

        oven.DisplayMesh(e.GeneratedObj as GameObject, e.Request.TooltipText, e.Image?.ToTexture2D());
    }

    private void OnCompleted(GenerationCompletedEvent e)
    {
        if (ovensByRequest.TryGetValue(e.Request, out var oven))
            oven.MarkCompleted();

        CheckIfAllComplete();
    }

    private void OnFailed(GenerationFailedEvent e)
    {
        if (ovensByRequest.TryGetValue(e.Request, out var oven))
            oven.DisplayFailed(e.Reason);

        CheckIfAllComplete();
    }

    private void CheckIfAllComplete()
    {
        // Without the count check, All on an empty list returns true. With 3 panels of which 2 are
        // done, nothing is scheduled.
        if (Ovens.Count > 0 && Ovens.All(o => o.Done))
        {
            Debug.Log($"[OvenManagerUI] All {Ovens.Count} generations complete. Hiding after delay.");
            // The hide is delayed two seconds and checked again, because a new request started in
            // that window adds a panel that is not done.
            Invoke(nameof(HideIfStillComplete), 2f);
        }
    }

    private void HideIfStillComplete()
    {
        if (Ovens.Count > 0 && Ovens.All(o => o.Done))
        {
            gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        // Show overall progress in title status
        if (Ovens.Count > 0 && Singleton<TitleUI>.Obj != null)
        {
            int completed = Ovens.Count(o => o.Done);
            // Uses the title of the first unfinished panel, or "..." if none is found or it has no
            // title. With 2 of 5 done this gives "Generating assets: 2/5 - " followed by that
            // title.
            string currentTask = Ovens.FirstOrDefault(o => !o.Done)?.Title?.text ?? "...";
            Singleton<TitleUI>.Obj.SetLoadingStatus($"Generating assets: {completed}/{Ovens.Count} - {currentTask}");
        }
    }

    private void OnDestroy()
    {
        // Detaches from each pipeline that still exists, so later events do not reach this
        // destroyed component.
        if (CharacterGenerator.Obj?.Pipeline != null)
        {
            CharacterGenerator.Obj.Pipeline.OnGenerationStarted -= OnGenerationStarted;
            CharacterGenerator.Obj.Pipeline.OnProgress -= OnProgress;
            CharacterGenerator.Obj.Pipeline.OnImageReady -= OnImageReady;
            CharacterGenerator.Obj.Pipeline.OnMeshReady -= OnMeshReady;
            CharacterGenerator.Obj.Pipeline.OnCompleted -= OnCompleted;
            CharacterGenerator.Obj.Pipeline.OnFailed -= OnFailed;
        }

        if (ObjectGenerator.Obj?.Pipeline != null)
        {
            ObjectGenerator.Obj.Pipeline.OnGenerationStarted -= OnGenerationStarted;
            ObjectGenerator.Obj.Pipeline.OnProgress -= OnProgress;
            ObjectGenerator.Obj.Pipeline.OnImageReady -= OnImageReady;
            ObjectGenerator.Obj.Pipeline.OnMeshReady -= OnMeshReady;
            ObjectGenerator.Obj.Pipeline.OnCompleted -= OnCompleted;
            ObjectGenerator.Obj.Pipeline.OnFailed -= OnFailed;
        }
    }
}
