/*
 * Static, process-wide flags and one callback that any code may read or assign.
 */
using System;

public static class BatchModeFlags
{
    public static bool IsActive;
    public static Action OnAttentionNeeded;
    public static string RegenerateCaptureGameId;
    public static bool AutoAcceptGames;
}
