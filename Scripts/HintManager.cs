/*
 * Owns the automatic, objective-highlight and manual hint components and builds each one with a
 * reference back to this manager. Initialize and Shutdown are forwarded to all three in the same
 * order. The static mode flags come from GameConfig.HintMode; when there is no config, both
 * automatic and manual hints count as enabled and manual-only as false.
 */
using System.Collections.Generic;
using LanriNia;

public class HintManager
{
    public HintController HintController { get; private set; }
    public ObjectiveHighlighter ObjectiveHighlighter { get; private set; }
    public ManualHintController ManualHintController { get; private set; }

    /// <summary>
    /// True for every mode except ManualOnly.
    /// </summary>
    public static bool AutomaticEnabled
    {
        get
        {
            var config = GameConfig.Obj;
            if (config == null)
                return true;
            return (config.HintMode != HintDeliveryMode.ManualOnly);
        }
    }

    /// <summary>
    /// True for every mode except AutomaticOnly, so any other mode enables both kinds.
    /// </summary>
    public static bool ManualEnabled
    {
        get
        {
            var config = GameConfig.Obj;
            if (config == null)
                return true;
            return (config.HintMode != HintDeliveryMode.AutomaticOnly);
        }
    }

    public static bool ManualOnly
    {
        get
        {
            var config = GameConfig.Obj;
            if (config == null)
                return false;
            return (config.HintMode == HintDeliveryMode.ManualOnly);
        }
    }

    /// <summary>
    /// True while either automatic or manual hint processing is in progress.
    /// </summary>
    public bool HintInProgress => HintController.IsRequestingHint || ManualHintController.HintInProgress;

    public HintManager()
    {
        HintController = new HintController(this);
        ObjectiveHighlighter = new ObjectiveHighlighter(this);
        ManualHintController = new ManualHintController(this);
    }

    public void Initialize()
    {
        HintController.Initialize();
        ObjectiveHighlighter.Initialize();
        ManualHintController.Initialize();
    }

    public void Shutdown()
    {
        HintController.Shutdown();
        ObjectiveHighlighter.Shutdown();
        ManualHintController.Shutdown();
    }

    /// <summary>
    /// Returns objects that are eligible to participate in hint generation: interactables
    /// referenced by open gameplay steps.
    /// </summary>
    public IEnumerable<PelnoRoObj> GetEligibleObjects()
    {
        // With no GameManager the sequence is simply empty.
        if (GameManager.Obj == null)
            yield break;

        // Open-step names with no registered scene object are skipped without error.
        foreach (var name in GameplayStepsManager.GetOpenStepObjectNames())
        {
            if (GameManager.Obj.NameToObject.TryGetValue(name, out var obj))
                yield return obj;
        }
    }
}
