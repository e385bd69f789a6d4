using Cysharp.Threading.Tasks;
using System.Diagnostics;

using System;
using System.Reflection;
using UnityEngine;

namespace Utils
{
    public static class UniTaskUtils
    {
        /// <summary>
        /// Awaits until frame delta time is stable for a consecutive number of frames.
        /// </summary>
        /// <param name="stableFrameThreshold">Maximum deltaTime to consider frame stable (in seconds)</param>
        /// <param name="stableFrameCount">Number of consecutive stable frames required</param>
        /// <param name="maxWaitTime">Maximum time to wait in seconds before giving up</param>
        /// <param name="minWaitTime">Minimum time to wait regardless of frame stability</param>
        /// <returns></returns>
        public static async UniTask WaitForStableFrameRate(float stableFrameThreshold = 0.05f, int stableFrameCount = 3, float maxWaitTime = 3.0f, float minWaitTime = 0.0f)
        {
            int consecutiveStableFrames = 0;
            float waitedTime = 0f;

            while (waitedTime < maxWaitTime)
            {
                // Yield first, so every counted delta belongs to a frame rendered during the wait.
                await UniTask.Yield();
                waitedTime += Time.unscaledDeltaTime;
                
                // Any slow frame resets the streak. With the defaults, 3 frames in a row under 50
                // ms are needed.
                if (Time.unscaledDeltaTime < stableFrameThreshold)
                {
                    consecutiveStableFrames++;
                }
                else
                {
                    consecutiveStableFrames = 0;
                }
                
                // Exit once the minimum wait time has passed AND frames are stable
                if (waitedTime >= minWaitTime && consecutiveStableFrames >= stableFrameCount)
                {
                    return;
                }
            }
            
            // Only reached on timeout, because the success path returns early.
            if (waitedTime >= maxWaitTime)
            {
                UnityEngine.Debug.Log($"[UniTaskUtils] WaitForStableFrameRate reached max wait ({maxWaitTime}s) - frames may not be fully stable");
            }
        }

        /// <summary>
        /// Only a generic UniTask is awaited. Any other object, including a non-generic UniTask or
        /// a Task, is returned as is without awaiting.
        /// </summary>
        public static async UniTask<object> AwaitIfUniTask(object result)
        {
            if (result == null)
                return null;

            Type resultType = result.GetType();
                
            // Check if the result is any UniTask<T> instance
            if (resultType.IsGenericType && 
                resultType.GetGenericTypeDefinition() == typeof(UniTask<>))
            {
                // Use reflection to call GetAwaiter
                var getAwaiterMethod = resultType.GetMethod("GetAwaiter", 
                    BindingFlags.Public | BindingFlags.Instance);
                // Reflection is used because T is known only at run time, so the awaiter cannot be
                // named statically.
                object awaiter = getAwaiterMethod.Invoke(result, null);
                    
                Type awaiterType = awaiter.GetType();
                    
                // Create UniTaskCompletionSource for the result type
                var tcs = new UniTaskCompletionSource<object>();
                    
                PropertyInfo isCompletedProperty = awaiterType.GetProperty("IsCompleted", 
                    BindingFlags.Public | BindingFlags.Instance);
                    
                MethodInfo getResultMethod = awaiterType.GetMethod("GetResult", 
                    BindingFlags.Public | BindingFlags.Instance);

                // Check if already completed first
                bool isCompleted = (bool)isCompletedProperty.GetValue(awaiter);
                    
                // An already finished task returns at once. Exceptions from GetResult surface
                // wrapped by reflection's Invoke.
                if (isCompleted)
                {
                    // If already completed, get result synchronously
                    object taskResult = getResultMethod.Invoke(awaiter, null);
                        
                    return taskResult;
                }
                
                var onCompletedMethod = awaiterType.GetMethod("OnCompleted", 
                    BindingFlags.Public | BindingFlags.Instance);

                // If not completed, set up completion callback
                Action onCompletedAction = () =>
                {
                    try
                    {
                        // Exceptions from the task arrive wrapped in TargetInvocationException and
                        // are passed to the completion source.
                        object taskResult = getResultMethod.Invoke(awaiter, null);
                        tcs.TrySetResult(taskResult);
                    }
                    catch (Exception e)
                    {
                        tcs.TrySetException(e);
                    }
                };
                    
                // Register the completion callback
                onCompletedMethod.Invoke(awaiter, new object[] { onCompletedAction });
                    
                // Completes only when the awaiter calls back through OnCompleted. The result is
                // boxed as object.
                return await tcs.Task;
            }
            else
            {
                return result;
            }
        }
    }
}
