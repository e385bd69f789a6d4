using System.Threading;

namespace PelnoRo
{
    // ReSharper disable once InconsistentNaming
    public sealed class DualLocal<T> where T : class
    {
        /// <summary>
        /// Fallback slot shared by every flow; holds the last value written from any flow.
        /// </summary>
        private T _global;
        private readonly AsyncLocal<T> _async = new AsyncLocal<T>();

        public T Value
        {
            // A flow that never wrote sees the global slot, so a value set in one flow leaks to
            // readers in flows with no value of their own.
            get => _async.Value ?? _global;
            set
            {
                // Writing null clears both slots, so afterwards every flow without its own value
                // reads null.
                _async.Value = value;
                _global = value;
            }
        }
    }

    /// <summary>
    /// Value-type counterpart to <see cref="DualLocal{T}"/>. For <c>T?</c> value types.
    ///
    /// Reads fall through AsyncLocal -> global slot, so a reader whose async flow
    /// holds no value of its own sees the last value written anywhere. Writes set
    /// both levels.
    ///  - null clears both levels.
    /// </summary>
    public sealed class DualLocalValue<T> where T : struct
    {
        private T? _global;
        private readonly AsyncLocal<T?> _async = new AsyncLocal<T?>();

        public T? Value
        {
            get => _async.Value ?? _global;
            set
            {
                _async.Value = value;
                _global = value;
            }
        }
    }
}
