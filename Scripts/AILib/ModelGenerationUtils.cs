using System;
using PelnoRo;

namespace AILib
{
    /// <summary>
    /// Helpers shared by the mesh and rig clients.
    /// </summary>
    public static class ModelGenerationUtils
    {
        /// <summary>
        /// Logs the failure, reports it on the progress callback and returns a failed result
        /// carrying the message.
        /// </summary>
        public static ModelGenerationResult Fail(string message, Action<float, string> progress = null)
        {
            CoreServices.Logger?.LogWarning(message);
            progress?.Invoke(1f, message);
            return ModelGenerationResult.Failed(message);
        }
    }
}
