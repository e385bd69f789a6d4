/*
 * Pairs a generation request with either its cleaned mesh result or a failure reason.
 */
using AILib;

namespace LanriNia;

public class GenerationCompletedEvent
{
    public GenerationRequest Request;
    public CleanedMeshGenerationResult Result;
}
public class GenerationFailedEvent
{
    public GenerationRequest Request;
    public string Reason;
}
