// Stand-in for Steamworks.NET's CallResult<T> and Callback<T>. With Steam not running nothing is ever dispatched to them.
using System;

namespace Steamworks
{
    public sealed partial class CallResult<T> : IDisposable where T : struct
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private APIDispatchDelegate m_Func;
        private SteamAPICall_t m_hAPICall = SteamAPICall_t.Invalid;

        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T> { m_Func = func };

        public bool IsActive() => m_hAPICall.m_SteamAPICall != 0;

        /// <summary>
        /// Only the handle and delegate are stored. Steamworks.NET's Set also registers the call
        /// with its callback dispatcher, which this stub never does.
        /// </summary>
        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null) m_Func = func;
            if (m_Func == null) throw new Exception("CallResult function was null, you must either set it in the CallResult Constructor or via Set()");
            m_hAPICall = hAPICall;
        }

        public void Cancel() => m_hAPICall = SteamAPICall_t.Invalid;

        public void Dispose()
        {
            Cancel();
            m_Func = null;
        }
    }

    public sealed partial class Callback<T> : IDisposable where T : struct
    {
        public delegate void DispatchDelegate(T param);

        private DispatchDelegate m_Func;

        public static Callback<T> Create(DispatchDelegate func) => new Callback<T> { m_Func = func };

        public void Unregister() => m_Func = null;

        public void Dispose() => Unregister();
    }
}
