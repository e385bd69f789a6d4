/*
 * Base for singleton UI panels. On the very first frame outside testing mode, the panel
 * deactivates itself in Awake. Panels whose IsExclusive is true lay an exclusive main-screen claim
 * with UIManager while enabled and remove it when disabled. In testing mode, Start calls the
 * OnTesting hook.
 */
using Gameplay;

namespace UI
{
    /// <summary>
    /// Handles UI panel visibility: auto-hides on the first frame outside testing mode.
    /// Opt into exclusive UI management with <see cref="IsExclusive"/> and <see cref="AutoManageActive"/>.
    /// </summary>
    public abstract class BaseUI<T> : Singleton<T> where T : BaseUI<T>
    {
        protected virtual bool IsExclusive
        {
            get { return false; }
        }

        protected virtual bool AutoManageActive
        {
            get { return false; }
        }

        protected override void Awake()
        {
            base.Awake();
            // frameCount is 0 only while the initial scene loads, so panels created later stay
            // active.
            if (UnityEngine.Time.frameCount == 0 && GameConfig.Obj.Mode != StartupMode.Testing)
            {
                gameObject.SetActive(false);
            }
        }

        protected virtual void OnEnable()
        {
            if (IsExclusive)
            {
                // AutoManageActive is passed along with the claim. The null-conditionals skip
                // claiming when there is no UIManager or claims object.
                Singleton<UIManager>.Obj?.UIClaims?.LayClaim(
                    UIClaims.ClaimPriority.Exclusive,
                    UIClaims.ClaimRegion.MainScreen,
                    gameObject,
                    AutoManageActive);
            }
        }

        protected virtual void OnDisable()
        {
            if (IsExclusive)
            {
                // Mirrors the claim made in OnEnable, which is keyed by this GameObject.
                Singleton<UIManager>.Obj?.UIClaims?.RemoveClaim(gameObject);
            }
        }

        protected virtual void Start()
        {
            if (GameConfig.Obj.Mode == StartupMode.Testing) OnTesting();
        }

        protected virtual void OnTesting()
        {
        }
    }
}
