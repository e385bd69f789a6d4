using System;
using Backend;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace UI.NewUI.LevelUp
{
    /// <summary>
    /// Once the companion has initialised, refreshes the player from the
    /// backend while the companion's forge intro gate is engaged. The gate is
    /// always released in the finally, whether or not the fetch succeeded.
    /// </summary>
    public sealed class LevelUpQueueDrainer : MonoBehaviour
    {
        /// <summary>
        /// Guards against subscribing to the companion's init callback twice.
        /// </summary>
        bool subscribed;

        /// <summary>
        /// Runs without any scene setup, so the drainer exists in every session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void Bootstrap()
        {
            var go = new GameObject("LevelUpQueueDrainer");
            DontDestroyOnLoad(go);
            // Hidden from the hierarchy and kept across scene loads, so it is never torn down by a
            // scene change.
            go.hideFlags = HideFlags.HideInHierarchy;
            go.AddComponent<LevelUpQueueDrainer>();
        }

        async UniTaskVoid Start()
        {
            // Waits until both the manager and its init object exist; calling
            // RunIfOrWhenInitialized before then would dereference null.
            await UniTask.WaitUntil(() =>
                Singleton<CompanionManager>.Obj != null &&
                Singleton<CompanionManager>.Obj.CompanionInit != null);

            if (subscribed) return;
            subscribed = true;
            Singleton<CompanionManager>.Obj.CompanionInit
                .RunIfOrWhenInitialized(null, OnCompanionReady);
        }

        void OnCompanionReady()
        {
            DrainAsync().Forget();
        }

        async UniTaskVoid DrainAsync()
        {
            var companion = Singleton<CompanionManager>.Obj;
            // Engaged before the fetch, so the intro waits for the refreshed player.
            companion?.NotifyForgeIntroGateEngaged();
            try
            {
                // Returning here still runs the finally, so the gate is released even without a
                // PlayerManager.
                if (Singleton<PlayerManager>.Obj == null) return;
                try
                {
                    await Singleton<PlayerManager>.Obj.FetchPlayerFromBackend();
                }
                catch (System.Exception)
                {
                    // A failed fetch must not hold the intro back.
                }
            }
            finally
            {
                // TrySetResult tolerates a gate that is already completed, so a second release
                // does not throw.
                companion?.ForgeIntroGate?.TrySetResult();
            }
        }
    }
}
