/*
 * Declares the serializable request and response shapes exchanged with the Tripo 3D API. Request
 * classes describe task kinds: a pre-rig check, a rig task on an earlier model task, and text,
 * single-image or multi-view model generation. Image inputs are passed as file tokens. Response
 * classes mirror a shared envelope of an integer code plus a data object, used for task creation,
 * task status, image upload, balance and model upload. Field names are lower-case with underscores
 * so JSON keys map onto them with no renaming.
 */
using System;
using System.Collections.Generic;

namespace AILib.Internal
{
    /// <summary>
    /// Request and response shapes for the Tripo 3D API.
    /// </summary>
    public static class TripoTypes
    {
        /// <summary>
        /// Refers back to an already generated model through original_model_task_id instead of
        /// carrying mesh data.
        /// </summary>
        [Serializable]
        public class PreRigCheckRequestData
        {
            public string type;
            public string original_model_task_id;
        }

        /// <summary>
        /// Uses the same task reference as the pre-rig check and adds the rig output options:
        /// topology, out_format and spec.
        /// </summary>
        [Serializable]
        public class AnimateRigRequestData
        {
            public string type;
            public string original_model_task_id;
            public string topology;
            public string out_format;
            public string spec;
        }

        /// <summary>
        /// The text, image and multi-view request classes share every option field. They differ
        /// only in the input: prompt, one file, or a list of files.
        /// </summary>
        [Serializable]
        public class ExtendedTextPromptsRequestData
        {
            public string type;
            public string model_version;
            public string prompt;
            public int face_limit;
            public bool texture;
            public bool pbr;
            public string texture_alignment;
            public string texture_quality;
            public bool auto_size;
            public string orientation;
            public bool quad;
            public string out_format;
        }

        [Serializable]
        public class ExtendedImagePromptsRequestData
        {
            public string type;
            public string model_version;
            public ImageFileData file;
            public int face_limit;
            public bool texture;
            public bool pbr;
            public string texture_alignment;
            public string texture_quality;
            public bool auto_size;
            public string orientation;
            public bool quad;
            public string out_format;
        }

        /// <summary>
        /// files holds one ImageFileData per view, each pointing at an uploaded image by its token.
        /// </summary>
        [Serializable]
        public class ExtendedMultiViewPromptsRequestData
        {
            public string type;
            public string model_version;
            public List<ImageFileData> files;
            public int face_limit;
            public bool texture;
            public bool pbr;
            public string texture_alignment;
            public string texture_quality;
            public bool auto_size;
            public string orientation;
            public bool quad;
            public string out_format;
        }

        /// <summary>
        /// file_token is the token an upload returns (ImageData.image_token), so an image must be
        /// uploaded before a request can refer to it.
        /// </summary>
        [Serializable]
        public class ImageFileData
        {
            public string type;
            public string file_token;
        }

        /// <summary>
        /// The code field comes with the data object; a caller reads data only after checking code.
        /// </summary>
        [Serializable]
        public class TaskSearchResponse
        {
            public int code;
            public TaskSearchData data;
        }

        /// <summary>
        /// Status and integer progress come back on each query, so a caller can poll until status
        /// shows the task has finished. create_time is a long, which keeps large timestamps from
        /// overflowing.
        /// </summary>
        [Serializable]
        public class TaskSearchData
        {
            public string task_id;
            public string type;
            public string status;
            public TaskSearchInput input;
            public TaskSearchOutputData output;
            public int progress;
            public long create_time;
        }

        [Serializable]
        public class TaskSearchInput
        {
            public string prompt;
            public string model_version;
            public bool pbr;
            public bool quad;
        }

        /// <summary>
        /// Holds the result model URLs; several are listed because base, PBR and rendered-image
        /// outputs can be returned separately.
        /// </summary>
        [Serializable]
        public class TaskSearchOutputData
        {
            public string model;
            public string base_model;
            public string pbr_model;
            public string rendered_image;
        }

        /// <summary>
        /// Returned when a task is created; task_id is the handle later passed to task search or as
        /// original_model_task_id.
        /// </summary>
        [Serializable]
        public class TaskResponse
        {
            public int code;
            public TaskResponseData data;
        }

        [Serializable]
        public class TaskResponseData
        {
            public string task_id;
        }

        /// <summary>
        /// Reply to an image upload; data.image_token feeds ImageFileData.file_token.
        /// </summary>
        [Serializable]
        public class ImageResponseData
        {
            public int code;
            public ImageData data;
        }

        [Serializable]
        public class ImageData
        {
            public string image_token;
        }

        /// <summary>
        /// balance and frozen are separate integers, so the amount held back is reported apart from
        /// the balance.
        /// </summary>
        [Serializable]
        public class BalanceResponse
        {
            public int code;
            public BalanceData data;
        }

        [Serializable]
        public class BalanceData
        {
            public int balance;
            public int frozen;
        }

        /// <summary>
        /// bucket and key together locate an uploaded model in storage.
        /// </summary>
        [Serializable]
        public class TripoUploadModelResponse
        {
            public string bucket;
            public string key;
        }
    }
}
