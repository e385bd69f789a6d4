using System;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// The app's log handler: stamps every message with the time since start-up and the frame, then hands it on to
/// the handler it replaces, so earlier filtering and file logging keep working. Replacing another app log handler
/// hands on to what that one wrapped, so a message is stamped once.
/// </summary>
public class CustomLogHandler : ILogHandler
{
    private readonly ILogHandler inner;

    public CustomLogHandler()
    {
        inner = Debug.unityLogger.logHandler is CustomLogHandler app ? app.inner : Debug.unityLogger.logHandler;
    }

    public void LogFormat(LogType logType, Object context, string format, params object[] args)
    {
        inner.LogFormat(logType, context, $"[{Time.realtimeSinceStartup:F2}s f{Time.frameCount}] " + format, args);
    }

    public void LogException(Exception exception, Object context)
    {
        inner.LogException(exception, context);
    }
}
