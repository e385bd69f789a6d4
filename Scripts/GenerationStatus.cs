/// <summary>
/// Progress of a game's generation, saved with its prompt so an abandoned run can be resumed.
/// </summary>
public enum GenerationStatus
{
    NotStarted,
    InProgress,
    Completed
}
