// The start's log: a line for each step of the start that the game itself raises as an event (backend resolved or not,
// signed in or not, switchboard config received, AI ready), so a run's output shows how far the start got.
using AILib.Internal;
using UnityEngine;
using UnityEngine.Networking;

public static class StartLog
{
    static bool configSeen;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    public static void Hook()
    {
        BasicBackendAuthConnection.VersionMismatch += () =>
            Debug.LogWarning($"[Start] The backend serves no build for version {Application.version}: the start stops here");
        BasicBackendAuthConnection.BackendUnreachable += () =>
            Debug.LogWarning($"[Start] Backend unreachable ({OutsideHosts.BackendUrl}): the game keeps running signed out");
        BasicBackendAuthConnection.LoginFailed += reason =>
            Debug.Log($"[Start] Not signed in ({reason}): waiting for the sign-in screen");
        BasicBackendAuthConnection.LoginSuccessful += () =>
            Debug.Log($"[Start] Signed in as {PlayerManager.Obj?.CurrentPlayer?.playerId}: building the AI clients");
        SwitchboardSync.ConfigReceived += config =>
        {
            if (configSeen) return;
            configSeen = true;
            Debug.Log($"[Start] Switchboard hub connected, config received ({config.Routes?.Count ?? 0} routes)");
        };
        AIManager.AiReady.SubscribePermanent(() =>
            Debug.Log($"[Start] Realtime hub connected; AI ready (story LLM {AIManager.Obj.LLM?.Model}, gameplay LLM {AIManager.Obj.GameplayLLM?.Model})"));
    }
}
