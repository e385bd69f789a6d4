/*
 * Shows one quest objective row. QuestStarted sets its text and either fades the row in with a
 * highlight pulse or simply activates it. QuestCompleted fades in the finished marker, pulses the
 * highlight, then fades the whole row out.
 */
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

public class GoalQuestUI : MonoBehaviour
{
    /// <summary>
    /// Extra scale for the objective row on mobile / portrait. Applied once when the component wakes
    /// (before SimpleFade animates the child) so fades don't apply the multiplier repeatedly.
    /// </summary>
    private const float MobileFontScale = 1.2f;

    [FormerlySerializedAs("LeadText")]
    public TextMeshProUGUI QuestText;

    [FormerlySerializedAs("LeadFinished")]
    public GameObject QuestFinished;

    [FormerlySerializedAs("LeadHighlight")]
    public GameObject QuestHighlight;

    /// <summary>
    /// Guards QuestCompleted so completion is animated only once per component instance.
    /// </summary>
    private bool completed = false;

    public string QuestName { get; private set; }

    void Awake()
    {
        QuestHighlight.SetActive(false);

        if (InputUtils.IsMobileOrSimulator && QuestText != null)
        {
            // Multiplied in Awake, which the summary above ties to running before SimpleFade
            // animates the row, so the 1.2 factor is applied once.
            QuestText.fontSize *= MobileFontScale;
        }
    }

    public async UniTask QuestStarted(string name, string desc, bool doHighlight)
    {
        QuestName = name;
        QuestText.text = desc;
        QuestFinished.SetActive(false);

        if (doHighlight)
        {
            // Alpha is forced to 0 before FadeIn so the row always starts invisible, whatever was
            // left from a previous fade.
            gameObject.GetOrAddComponent<CanvasGroup>().alpha = 0;
            // The fade is not awaited, so it runs in parallel with the highlight, and the returned
            // task completes when the highlight does.
            gameObject.FadeIn(1f, true, true).Forget();
            await Highlight();
        }
        else
        {
            gameObject.SetActive(true);
        }
    }

    public async UniTask QuestCompleted()
    {
        if (completed)
        {
            return;
        }

        completed = true;
        QuestFinished.FadeIn(0.5f, false, true).Forget();
        await Highlight();

        // The row fades out only after the highlight pulse has finished.
        await gameObject.FadeOut(true, 1f, true);
    }

    public UniTask Highlight()
    {
        return QuestHighlight.GetOrAddComponent<FadeInOut>().Play(.5f);
    }
}
