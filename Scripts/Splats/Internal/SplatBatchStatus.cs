/*
 * Names the states a splat batch can be in, including Done and Failed.
 */
using Newtonsoft.Json;

namespace Splats.Internal
{
    internal enum SplatBatchStatus
    {
        Queued,
        Generating,
        Downloading,
        Uploading,
        Done,
        Failed,
    }
}
