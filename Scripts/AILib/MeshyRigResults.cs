/*
 * Small immutable results for the Meshy rigging, animation, download and image-to-3D steps, each
 * pairing a Success flag with either a payload or an ErrorMessage. The static SuccessResult and
 * FailureResult factories fill in a consistent pair, while the public constructors allow any mix.
 * Since these are structs, default(...) gives Success false with every string null.
 */
namespace AILib
{
    /// <summary>
    /// Result of starting a Meshy rigging task.
    /// </summary>
    internal struct MeshyRigStartResult
    {
        public bool Success { get; }
        /// <summary>
        /// Set only by the success factory; a failure leaves it null.
        /// </summary>
        public string TaskId { get; }
        public string ErrorMessage { get; }

        public MeshyRigStartResult(bool success, string taskId = null, string errorMessage = null)
        {
            Success = success;
            TaskId = taskId;
            ErrorMessage = errorMessage;
        }

        public static MeshyRigStartResult SuccessResult(string taskId) => new MeshyRigStartResult(true, taskId);
        /// <summary>
        /// The failure factory leaves TaskId null, so callers should test Success before using it.
        /// </summary>
        public static MeshyRigStartResult FailureResult(string errorMessage) => new MeshyRigStartResult(false, null, errorMessage);
    }

    /// <summary>
    /// Result of waiting for a Meshy rigging task to complete.
    /// </summary>
    internal struct MeshyRigWaitResult
    {
        public bool Success { get; }
        /// <summary>
        /// The URL of the rigged FBX; it is null on failure.
        /// </summary>
        public string FbxUrl { get; }
        /// <summary>
        /// The full status payload that goes with the URL on success. It is null on failure, and
        /// also when the constructor is called directly without it.
        /// </summary>
        public MeshyRigStatusResponse StatusResponse { get; }
        public string ErrorMessage { get; }

        public MeshyRigWaitResult(bool success, string fbxUrl = null, MeshyRigStatusResponse statusResponse = null, string errorMessage = null)
        {
            Success = success;
            FbxUrl = fbxUrl;
            StatusResponse = statusResponse;
            ErrorMessage = errorMessage;
        }

        public static MeshyRigWaitResult SuccessResult(string fbxUrl, MeshyRigStatusResponse statusResponse)
            => new MeshyRigWaitResult(true, fbxUrl, statusResponse);
        /// <summary>
        /// Both the URL and StatusResponse are null here, so only ErrorMessage describes the
        /// outcome.
        /// </summary>
        public static MeshyRigWaitResult FailureResult(string errorMessage) => new MeshyRigWaitResult(false, null, null, errorMessage);
    }

    /// <summary>
    /// Result of starting a Meshy animation task.
    /// </summary>
    internal struct MeshyAnimStartResult
    {
        public bool Success { get; }
        public string TaskId { get; }
        public string ErrorMessage { get; }

        public MeshyAnimStartResult(bool success, string taskId = null, string errorMessage = null)
        {
            Success = success;
            TaskId = taskId;
            ErrorMessage = errorMessage;
        }

        public static MeshyAnimStartResult SuccessResult(string taskId) => new MeshyAnimStartResult(true, taskId);
        public static MeshyAnimStartResult FailureResult(string errorMessage) => new MeshyAnimStartResult(false, null, errorMessage);
    }

    /// <summary>
    /// Result of waiting for a Meshy animation task to complete.
    /// </summary>
    internal struct MeshyAnimWaitResult
    {
        public bool Success { get; }
        /// <summary>
        /// The address of the finished animation, present only on success.
        /// </summary>
        public string AnimationUrl { get; }
        public string ErrorMessage { get; }

        public MeshyAnimWaitResult(bool success, string animationUrl = null, string errorMessage = null)
        {
            Success = success;
            AnimationUrl = animationUrl;
            ErrorMessage = errorMessage;
        }

        public static MeshyAnimWaitResult SuccessResult(string animationUrl) => new MeshyAnimWaitResult(true, animationUrl);
        public static MeshyAnimWaitResult FailureResult(string errorMessage) => new MeshyAnimWaitResult(false, null, errorMessage);
    }

    /// <summary>
    /// Result of downloading a file from Meshy.
    /// </summary>
    internal struct MeshyDownloadResult
    {
        /// <summary>
        /// Has no payload field, so a successful download is signalled by the flag alone.
        /// </summary>
        public bool Success { get; }
        public string ErrorMessage { get; }

        public MeshyDownloadResult(bool success, string errorMessage = null)
        {
            Success = success;
            ErrorMessage = errorMessage;
        }

        public static MeshyDownloadResult SuccessResult() => new MeshyDownloadResult(true);
        /// <summary>
        /// On failure, ErrorMessage is the only detail that reaches the caller.
        /// </summary>
        public static MeshyDownloadResult FailureResult(string errorMessage) => new MeshyDownloadResult(false, errorMessage);
    }

    /// <summary>
    /// Result of starting a Meshy image-to-3D task (async, returns task ID).
    /// </summary>
    internal struct MeshyImageTo3DStartResult
    {
        public bool Success { get; }
        /// <summary>
        /// The ID of the asynchronous image-to-3D job; it is needed to follow that job later and is
        /// null on failure.
        /// </summary>
        public string TaskId { get; }
        public string ErrorMessage { get; }

        public MeshyImageTo3DStartResult(bool success, string taskId = null, string errorMessage = null)
        {
            Success = success;
            TaskId = taskId;
            ErrorMessage = errorMessage;
        }

        public static MeshyImageTo3DStartResult SuccessResult(string taskId) => new MeshyImageTo3DStartResult(true, taskId);
        public static MeshyImageTo3DStartResult FailureResult(string errorMessage) => new MeshyImageTo3DStartResult(false, null, errorMessage);
    }
}
