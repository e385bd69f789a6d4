/*
 * Tracks overlapping operations with a counter guarded by one lock. It reports loading while at
 * least one started operation has not yet completed.
 */
using System;

public class LoadingStateManager
{
    private int activeOperationsCount = 0;
    private readonly object lockObject = new object();

    public bool IsLoading { get; private set; } = false;

    public void StartOperation()
    {
        lock (lockObject)
        {
            activeOperationsCount++;
            IsLoading = true;
        }
    }

    public void CompleteOperation()
    {
        lock (lockObject)
        {
            // Extra completions clamp the count at zero instead of letting it go negative, so a
            // later start still sets loading as expected.
            activeOperationsCount = Math.Max(0, activeOperationsCount - 1);
            if (activeOperationsCount == 0)
            {
                IsLoading = false;
            }
        }
    }

    public void Reset()
    {
        lock (lockObject)
        {
            activeOperationsCount = 0;
            IsLoading = false;
        }
    }
}
