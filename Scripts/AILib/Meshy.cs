/*
 * Defines the data types that carry results between stages of 3D model generation. The snake_case
 * classes in the region mirror JSON responses for starting and polling image-to-3D, rigging and
 * animation tasks, so each status response pairs a status string and progress with an optional
 * error object and result object. MeshyImageTo3DWaitResult wraps the outcome of waiting on an
 * image-to-3D task, either a model URL with its final status or an error message.
 * ModelGenerationResult, ObjectCleanResult and CleanedMeshGenerationResult hold a generated
 * object, its mesh bytes and the outcome of a cleaning check, with static factories building the
 * success and failure forms.
 */
using AILib;
using PelnoRo.Models;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

namespace AILib
{
    /// <summary>
    /// Being a struct, a default instance has Success false and every other property null, so it
    /// reads as a failure with no message.
    /// </summary>
    internal struct MeshyImageTo3DWaitResult
    {
        public bool Success { get; }
        public string ModelUrl { get; }
        public MeshyImageTo3DStatusResponse? StatusResponse { get; }
        public string? ErrorMessage { get; }

        public MeshyImageTo3DWaitResult(bool success, string? modelUrl = null, MeshyImageTo3DStatusResponse? statusResponse = null, string? errorMessage = null)
        {
            Success = success;
            ModelUrl = modelUrl;
            StatusResponse = statusResponse;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Returns the full status response along with the URL so callers can still read progress,
        /// timestamps or the other URL fields after success.
        /// </summary>
        public static MeshyImageTo3DWaitResult SuccessResult(string modelUrl, MeshyImageTo3DStatusResponse statusResponse)
        {
            return new MeshyImageTo3DWaitResult(true, modelUrl, statusResponse, null);
        }

        /// <summary>
        /// A failure carries only the message; ModelUrl and StatusResponse are null, so callers
        /// should check Success before reading them.
        /// </summary>
        public static MeshyImageTo3DWaitResult FailureResult(string errorMessage)
        {
            return new MeshyImageTo3DWaitResult(false, null, null, errorMessage);
        }
    }

    #region Meshy POCCO
    /// <summary>
    /// Field names in these classes have no JsonProperty attributes, so they must keep matching the
    /// JSON keys by name; renaming one leaves it at its default after deserialization.
    /// </summary>
    [System.Serializable]
    class MeshyRigStartResponse
    {
        public string result; // "DBM9f59bc3-2f28-45e2-89ce-34b710e751d1"
    }


    [System.Serializable]
    class MeshyAnimStartResponse
    {
        public string result; // "DBM9f59bc3-2f28-45e2-89ce-34b710e751d1"
    }


    [System.Serializable]
    class MeshyTaskError
    {
        public string message; // "API operation exceeded max retries"
    }

    [System.Serializable]
    class MeshyBasicAnimations
    {
        public string walking_glb_url;
        public string walking_fbx_url;
        public string walking_armature_glb_url;
        public string running_glb_url;
        public string running_fbx_url;
        public string running_armature_glb_url;
    }


    [System.Serializable]
    class MeshyRigResult
    {
        public string rigged_character_fbx_url;
        /// <summary>
        /// Holds the walking and running clip URLs in GLB, FBX and armature-only GLB forms.
        /// </summary>
        public MeshyBasicAnimations basic_animations;
    }


    [System.Serializable]
    class MeshyRigStatusResponse
    {
        public string id; // "DBM9f59bc3-2f28-45e2-89ce-34b710e751d1",
        public string status; // "SUCCEEDED" | "FAILED" | "CANCELED" | "IN_PROGRESS" | "PENDING",
        public float progress; // 0 - 100
        /// <summary>
        /// The timestamps are long because values of the size shown in the image-to-3D comments,
        /// such as 1741856485008, exceed the int range.
        /// </summary>
        public long created_at;
        public long started_at;
        public long finished_at;
        public long expires_at;
        /// <summary>
        /// Keys absent from a response stay null here, so task_error and result must be
        /// null-checked whatever the status says.
        /// </summary>
        public MeshyTaskError task_error;
        public MeshyRigResult result;
        public int preceding_tasks;
    }


    [System.Serializable]
    class MeshyAnimResult
    {
        public string animation_glb_url;
        public string animation_fbx_url;
        public string processed_usdz_url;
        public string processed_armature_fbx_url;
        public string processed_animation_fps_fbx_url;
    }
    [System.Serializable]
    class MeshyAnimStatusResponse
    {
        public string id; // "DBM9f59bc3-2f28-45e2-89ce-34b710e751d1",
        public string status; // "SUCCEEDED" | "FAILED" | "CANCELED" | "IN_PROGRESS" | "PENDING",
        /// <summary>
        /// Unlike the other two status responses, progress here is an int rather than a float.
        /// </summary>
        public int progress; // 0 - 100
        public long created_at;
        public long started_at;
        public long finished_at;
        public long expires_at;
        public MeshyTaskError task_error;
        public MeshyAnimResult result;
        public int preceding_tasks;
    }

    /// <summary>
    /// Represents the response from starting a Meshy Image-to-3D task.
    /// </summary>
    [System.Serializable]
    class MeshyImageTo3DStartResponse
    {
        public string result; // "018d417a-282a-7df0-8031-397dacfde20e"
    }

    [System.Serializable]
    class MeshyImageTo3DResult
    {
        public string model_url;
        public string glb_url;
        public string fbx_url;
        public string preview_image_url;
    }

    [System.Serializable]
    class MeshyModelUrls
    {
        public string glb;
        public string fbx;
        public string usdz;
        public string obj;
        public string mtl;
    }

    [System.Serializable]
    class MeshyImageTo3DStatusResponse
    {
        public string id;               // "018d2c92-af1b-703f-9d7f-4b54e1cc3cd0",
        public string status;           // "IN_PROGRESS" | "SUCCEEDED" | "FAILED" | "CANCELED",
        public float progress;          // 0 - 100
        public long created_at;         // 1741856485008,
        public long started_at;         // 1741856485008,
        public long finished_at;        // 0,
        public long expires_at;         // 1744448485008,
        public MeshyTaskError task_error;       // {"message": "API operation exceeded max retries"},
        /// <summary>
        /// A URL can arrive in result, in model_url or in model_urls; deserialization fills
        /// whichever the response contains and leaves the others null, so readers must check each.
        /// </summary>
        public MeshyImageTo3DResult result; // {"model_url": "","glb_url": "","fbx_url": "","preview_image_url": ""}
        // Legacy Image-to-3D API exposes a 'model_url'; newer Image-to-3D API returns a richer 'model_urls' object.
        public string model_url;
        public MeshyModelUrls model_urls;
        public string thumbnail_url;
        public int preceding_tasks;     // 0 | 1 | 2 | 3 | 4 | 5
    }

    #endregion

    /// <summary>
    /// Success starts true, so any instance built through the constructor counts as successful;
    /// only Failed or an explicit assignment turns it false.
    /// </summary>
    public class ModelGenerationResult
    {
        public object GeneratedObj { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// This is the data of the actual mesh that can be saved to a file.
        /// Having this loaded means we can rig the model and then avoid double downloading.
        /// </summary>
        public byte[] MeshBytes { get; set; }

        // Identity & provenance
        public string GenerationTaskId { get; set; }      // Provider task/run identifier if available
        public string SourceProvider { get; set; }       // e.g., "Meshy", "Tripo", "HuggingFace"
        public string ErrorMessage { get; set; }         // Populated on failure
        /// <summary>
        /// Nullable so that "not tracked" stays distinct from a real cost of zero.
        /// </summary>
        public float? CostUsd { get; set; }              // Optional: track approximate cost
        public bool FromAssetLibrary { get; set; }       // True when reused from Asset Library
        public AssetMetadata SourceMetadata { get; set; } // Populated for library-reused assets
        public bool AlreadyRigged { get; set; }          // True when MeshBytes are already post-rig
        public bool Success { get; set; } = true;

        public ModelGenerationResult(object gameObject, string filePath = null)
        {
            this.GeneratedObj = gameObject;
            this.FilePath = filePath;
        }

        /// <summary>
        /// Produces an instance with no object, no file path and Success false; the error text may
        /// itself be null when none is passed.
        /// </summary>
        public static ModelGenerationResult Failed(string error = null)
        {
            return new ModelGenerationResult(null) { Success = false, ErrorMessage = error };
        }
    }

    /// <summary>
    /// The properties with Description attributes carry text describing each value, and the others
    /// are tagged ExcludeFromSerialization with the JsonOnly type.
    /// </summary>
    public class ObjectCleanResult
    {
        /// <summary>
        /// Only RequiresRegeneration is set; the view indices stay 0, the sizes null, and the three
        /// string properties keep their "" defaults.
        /// </summary>
        public static ObjectCleanResult Completed()
        {
            return new ObjectCleanResult
            {
                RequiresRegeneration = false
            };
        }

        /// <summary>
        /// When failedImagePath is left out, the null argument replaces the "" default, so
        /// FailedImagePath is null rather than empty in that case.
        /// </summary>
        public static ObjectCleanResult NeedsRegeneration(string updatedPrompt, string reason, string failedImagePath = null)
        {
            return new ObjectCleanResult
            {
                RequiresRegeneration = true,
                UpdatedPrompt = updatedPrompt,
                Reason = reason,
                FailedImagePath = failedImagePath
            };
        }

        [ExcludeFromSerialization(SerializationType.JsonOnly)]
        public bool RequiresRegeneration { get; set; }

        /// <summary>
        /// An index outside 1 to 4 is not rejected here; the range is stated only in the
        /// description text.
        /// </summary>
        [Description("The view (1-4) showing the object's FRONT FACE — the large interactive face people look at, never an edge-on view. For a wall-mounted object this is the side facing out from the wall.")]
        public int frontViewIndex { get; set; }

        /// <summary>
        /// 0 is the value that marks the wall side as not mattering, so code reading this must
        /// treat 0 differently from views 1 to 4.
        /// </summary>
        [Description("The view (1-4) showing the object's WALL FACE — the plain side that sits against the wall. Leave 0 if it doesn't matter.")]
        public int wallViewIndex { get; set; }

        [Description("An estimate for the minimum size of the object in meters.")]
        public Vector3Data minimumSize { get; set; }

        [Description("An estimate for the maximum size of the object in meters.")]
        public Vector3Data maximumSize { get; set; }


        [ExcludeFromSerialization(SerializationType.JsonOnly)]
        public bool generationIsCorrect { get; set; }
        [ExcludeFromSerialization(SerializationType.JsonOnly)]
        public string generationProblems { get; set; }
        [ExcludeFromSerialization(SerializationType.JsonOnly)]
        public string objectDescription { get; set; }
        /// <summary>
        /// The "" defaults on this and the next two properties mean results from Completed never
        /// hold null in them.
        /// </summary>
        [ExcludeFromSerialization(SerializationType.JsonOnly)]
        public string UpdatedPrompt { get; set; } = "";
        [ExcludeFromSerialization(SerializationType.JsonOnly)]
        public string Reason { get; set; } = "";
        [ExcludeFromSerialization(SerializationType.JsonOnly)]
        public string FailedImagePath { get; set; } = "";
    }

    /// <summary>
    /// Returned when GenerateAndCleanAnObjectAsync produces a cleaned mesh.
    /// </summary>
    public class CleanedMeshGenerationResult
    {
        public object GeneratedObj { get; set; }
        public byte[] MeshBytes { get; set; }
        public ObjectCleanResult CleaningResult { get; set; }
        /// <summary>True when this mesh was reused from the Asset Library (GLB path returned directly).</summary>
        public bool FromAssetLibrary { get; set; }
    }
}
