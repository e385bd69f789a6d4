namespace PelnoRo.Models
{
    /// <summary>The kind of work one AI call does, for cost attribution.</summary>
    public enum TaskType
    {
        Generate,
        Image,
        ImageGen,
        ImageEdit,
        ImageVariation,
        ImageTo3D,
        Mesh,
        Rig,
        Rigging,
        Animate,
        MotionGeneration,
        Tts,
        TTS,
        TTS3Flash,
        RunPod,
        Analysis,
    }
}
