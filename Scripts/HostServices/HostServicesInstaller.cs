using System.Threading;
using PelnoRo;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Installs the engine side of <see cref="CoreServices"/> before the first scene loads, so that nothing reads an
/// unset service (the image processor installs itself the same way).
/// </summary>
public static class HostServicesInstaller
{
    static CancellationTokenSource lifetime;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    public static void Install()
    {
        CoreServices.Logger = new UnityCoreLogger();
        CoreServices.Http = new UnityHttpClient();
        CoreServices.File = new UnityFileService();
        CoreServices.Clipboard = new UnityClipboard();
        CoreServices.MeshLoader = new UnityMeshLoader();
        CoreServices.Mesh = new UnityMeshProcessorBridge();
        CoreServices.UI = new UnityCoreUI();
        CoreServices.IsEditor = Application.isEditor;
        CoreServices.IsBatchMode = () => Application.isBatchMode;

        lifetime?.Dispose();
        lifetime = new CancellationTokenSource();
        CoreServices.AppLifetimeToken = lifetime.Token;
        Application.quitting += lifetime.Cancel;

        Browser.Install();
    }
}
