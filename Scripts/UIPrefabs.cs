/// <summary>
/// Singleton holding references to three UI prefabs as public fields.
/// </summary>
public class UIPrefabs : Singleton<UIPrefabs>
{
    public SpeechBubbleUI SpeechBubble;
    public InteractionUI InteractionUI;
    public ScrollableTextUI ScrollableTaskDialog;
}
