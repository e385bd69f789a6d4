using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AILib;
using Backend;
using Cysharp.Threading.Tasks;
using LanriNia;
using PelnoRo;
using UnityEngine;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;

/// <summary>
/// Turns the game's visuals into scene objects while the game definition is still being written. Each character
/// or object is picked up as soon as its description exists, generated anew (or loaded from its saved mesh for a
/// game that was already generated) and wrapped in a PelnoRoObj root, ready for the room.
/// </summary>
public class VisualJobProcessor
{
    /// <summary>
    /// Overall asset progress (0-1) across every visual started so far, with the latest status text.
    /// </summary>
    public static event Action<string, float> OnAssetGenerationProgress;

    public event Action<AIVisualBase> OnVisualStarted;
    /// <summary>
    /// Raised for every visual that finished, with null when it could not be made.
    /// </summary>
    public event Action<AIVisualBase, GameObject> OnVisualCompleted;

    /// <summary>
    /// The finished scene objects, in completion order.
    /// </summary>
    public List<GameObject> GeneratedObjects { get; } = new List<GameObject>();
    public int TotalVisualsStarted { get; private set; }
    public string LastStartedVisualName { get; private set; }

    private readonly AIGameDefinition game;
    private readonly GamePrompt prompt;
    private readonly List<ImageData> roomImages;
    private readonly TaskCompletionSource<bool> allVisualsAdded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource cancel = new CancellationTokenSource();
    private readonly Dictionary<AIVisualBase, float> progressByVisual = new Dictionary<AIVisualBase, float>();
    private Task loop;
    private bool subscribed;

    public VisualJobProcessor(AIGameDefinition game, GamePrompt prompt)
    {
        this.game = game;
        this.prompt = prompt;
        roomImages = prompt?.Inspiration?.InspirationImages?
            .Where(x => x.ContainsLocations && x.Image != null)
            .Select(x => x.Image)
            .ToList() ?? new List<ImageData>();
    }

    /// <summary>
    /// Starts watching the game for visuals that are ready to make. Runs until SignalAllVisualsAdded and every
    /// started visual is done, or until Stop.
    /// </summary>
    public void Start()
    {
        if (loop != null) return;
        Subscribe(true);
        loop = VisualOrchestrator.RunAsync(game, allVisualsAdded.Task, ProcessVisual, null, cancel.Token);
    }

    /// <summary>
    /// The game definition is complete: no further visuals will appear.
    /// </summary>
    public void SignalAllVisualsAdded() => allVisualsAdded.TrySetResult(true);

    public void Stop()
    {
        cancel.Cancel();
        allVisualsAdded.TrySetResult(true);
        Subscribe(false);
    }

    /// <summary>
    /// Waits until every visual is done and returns the scene objects that were made.
    /// </summary>
    public async UniTask<List<GameObject>> WaitForCompletion()
    {
        try
        {
            if (loop != null) await loop;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            Subscribe(false);
        }

        OnAssetGenerationProgress?.Invoke("All visuals ready", 1f);
        return GeneratedObjects.Where(o => o != null).ToList();
    }

    private async Task ProcessVisual(AIElement element)
    {
        AIVisualBase visual = element.Visual;
        TotalVisualsStarted++;
        LastStartedVisualName = visual.VisualName ?? visual.Name;
        progressByVisual[visual] = 0f;
        OnVisualStarted?.Invoke(visual);

        GameObject made = null;
        try
        {
            made = visual is AIVisualCharacter character
                ? await MakeCharacter(character)
                : await MakeObject((AIVisualObject)visual, element.Story);
        }
        catch (Exception ex)
        {
            visual.GenerationStatus = VisualGenerationStatus.Failed;
            Debug.LogError($"[VisualJobProcessor] '{visual.Name}' failed: {ex.Message}");
        }

        if (cancel.IsCancellationRequested)
        {
            if (made != null) Object.Destroy(made);
            return;
        }

        if (made != null)
        {
            visual.GeneratedObject = made;
            GeneratedObjects.Add(made);
        }
        Report(visual, 1f, made != null ? $"{LastStartedVisualName} ready" : $"{visual.Name} failed");
        OnVisualCompleted?.Invoke(visual, made);
    }

    private async UniTask<GameObject> MakeCharacter(AIVisualCharacter character)
    {
        // A saved mesh means the game was generated before: it is loaded instead of generated again.
        return character.MeshPath.IsSet()
            ? await CharacterGenerator.Obj.LoadCachedCharacter(prompt, character)
            : await CharacterGenerator.Obj.GenerateSingleCharacter(prompt, character);
    }

    private async UniTask<GameObject> MakeObject(AIVisualObject visual, AIStoryElementBase story)
    {
        GameObject mesh;
        if (visual.MeshPath.IsSet())
        {
            visual.GenerationStatus = VisualGenerationStatus.InProgress;
            await DreamFile.EnsureCached(visual.MeshPath);
            var localPath = DreamFile.GetLocalPath(visual.MeshPath);
            mesh = localPath == null ? null : await MeshLoader.Do(visual.Category, visual.Name, visual.Description, localPath, false, visual.AlphaMode);
            visual.GenerationStatus = mesh != null ? VisualGenerationStatus.Completed : VisualGenerationStatus.Failed;
        }
        else
        {
            var result = await ObjectGenerator.Obj.GenerateSingleObject(prompt, visual, story, roomImages);
            mesh = result?.GeneratedObj as GameObject;
        }

        if (mesh == null)
        {
            visual.GenerationStatus = VisualGenerationStatus.Failed;
            return null;
        }

        return WrapObject(mesh, visual, story);
    }

    /// <summary>
    /// Puts the mesh under a root carrying the PelnoRoObj, scaled to the object's height and centred on the root's
    /// origin (the placers put an object's position at its bounds' centre).
    /// </summary>
    private static GameObject WrapObject(GameObject mesh, AIVisualObject visual, AIStoryElementBase story)
    {
        var prefab = RoomGenerator.Obj != null ? RoomGenerator.Obj.BaseObjectPrefab : null;
        var root = prefab != null ? Object.Instantiate(prefab) : new GameObject();
        root.name = visual.Name;
        mesh.transform.SetParent(root.transform, false);
        mesh.SetActive(true);

        var pelnoRoObj = root.GetOrAddComponent<PelnoRoObj>();
        pelnoRoObj.AIVisual = visual;
        pelnoRoObj.AIStory = story;

        var bounds = mesh.Bounds();
        if (visual.SizeY > 0.01f && bounds.size.y > 0.01f)
        {
            mesh.transform.localScale *= visual.SizeY / bounds.size.y;
            bounds = mesh.Bounds();
        }
        mesh.transform.position += root.transform.position - bounds.center;

        root.SetActive(true);
        return root;
    }

    private void Subscribe(bool on)
    {
        if (on == subscribed) return;
        subscribed = on;
        var pipelines = new[] { CharacterGenerator.Obj?.Pipeline, ObjectGenerator.Obj?.Pipeline };
        foreach (var pipeline in pipelines.Where(p => p != null))
        {
            if (on) pipeline.OnProgress += OnPipelineProgress;
            else pipeline.OnProgress -= OnPipelineProgress;
        }
    }

    private void OnPipelineProgress(GenerationProgressEvent e)
    {
        // Pipelines are shared with other generation, so only visuals of this game are counted.
        if (e.Request?.Visual == null || !progressByVisual.ContainsKey(e.Request.Visual)) return;
        Report(e.Request.Visual, e.Progress, e.Status);
    }

    private void Report(AIVisualBase visual, float progress, string status)
    {
        progressByVisual[visual] = Mathf.Max(progressByVisual.GetValueOrDefault(visual), Mathf.Clamp01(progress));
        float overall = progressByVisual.Values.Average();
        OnAssetGenerationProgress?.Invoke(status ?? LastStartedVisualName, overall);
    }
}
