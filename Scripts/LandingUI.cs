using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The landing screen shown when no one is signed in: at start-up without a saved session, and
/// after signing out or deleting the account. "Sign In" runs the platform's interactive login and,
/// once the player is loaded, hands over to the rest of the game.
/// </summary>
public static class LandingUI
{
    private const int SortingOrder = 900;

    private static UIDocument document;
    private static VisualElement overlay;

    public static bool IsShowing => overlay != null && overlay.parent != null;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Bootstrap()
    {
        BasicBackendAuthConnection.LoginFailed += _ => Show();
    }

    public static void Show()
    {
        if (IsShowing) return;

        overlay = new VisualElement { name = "landing-overlay" };
        overlay.style.position = Position.Absolute;
        overlay.style.top = overlay.style.bottom = overlay.style.left = overlay.style.right = 0;
        overlay.style.backgroundColor = new Color(0.07f, 0.09f, 0.33f, 1f);
        overlay.style.alignItems = Align.Center;
        overlay.style.justifyContent = Justify.Center;

        overlay.Add(new Label("Welcome") { name = "landing-title" });
        var status = new Label(string.Empty) { name = "landing-status" };
        var signIn = new Button { name = "landing-sign-in", text = "Sign In" };
        signIn.clicked += () => SignInAsync(signIn, status).Forget();
        overlay.Add(signIn);
        overlay.Add(status);

        Root().Add(overlay);
    }

    public static void Hide()
    {
        overlay?.RemoveFromHierarchy();
        overlay = null;
    }

    private static async UniTaskVoid SignInAsync(Button signIn, Label status)
    {
        // Disabled while the login runs, so a second click cannot start a second flow.
        signIn.SetEnabled(false);
        status.text = "Signing in…";

        bool ok = await Singleton<BackendAuthProvider>.Obj.InteractiveLoginAsync();
        var player = ok ? await Singleton<PlayerManager>.Obj.FetchPlayerFromBackend() : null;
        if (player == null)
        {
            status.text = ok ? "Couldn't reach the server. Please try again." : "Sign-in was cancelled. Please try again.";
            signIn.SetEnabled(true);
            return;
        }

        Hide();
        PushNotificationService.RegisterWithBackend();
        BasicBackendAuthConnection.NotifyLoginSuccess();
    }

    private static VisualElement Root()
    {
        if (document == null)
        {
            var host = new GameObject(nameof(LandingUI));
            Object.DontDestroyOnLoad(host);
            document = host.AddComponent<UIDocument>();
            document.sortingOrder = SortingOrder;
        }
        return document.rootVisualElement;
    }
}
