/// <summary>
/// Seven animation states numbered 0 to 6; the three Sitting states come last.
/// </summary>
public enum AnimState
{
    Working = 0, Talking = 1, Relaxing = 2, StepBack = 3,
    SittingIdle = 4, SittingTalk = 5, SittingListen = 6
}
