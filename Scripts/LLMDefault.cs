/// <summary>
/// Exposes a default ILLM, read and written through a DualLocal holder.
/// </summary>
public static class LLMDefault
{
    private static readonly PelnoRo.DualLocal<ILLM> _instance = new PelnoRo.DualLocal<ILLM>();

    public static ILLM Instance { get => _instance.Value; set => _instance.Value = value; }
}
