/*
 * Shapes the DiffRhythm submit request, with style and lyrics under inputs and generation settings
 * under parameters, both nested in input, plus the submit reply whose status_url drives polling.
 */
using Newtonsoft.Json;

namespace PelnoRo.Core.AILib
{
    internal class DiffRhythmRequest
    {
        public DiffRhythmInputWrapper input;
    }

    internal class DiffRhythmInputWrapper
    {
        public DiffRhythmInputs inputs;
        public DiffRhythmParameters parameters;
    }

    internal class DiffRhythmInputs
    {
        public string style_prompt;
        public string lyrics;
    }

    internal class DiffRhythmParameters
    {
        public int audio_length;       // in seconds
        /// <summary>
        /// SynthesizeMusic sets this to 1.
        /// </summary>
        public int batch_infer_num;
        public float cfg_strength;     // guidance scale
        public int steps;              // inference steps
        public bool chunked;
    }

    internal class DiffRhythmSubmitResponse
    {
        public string jobID;
        public string status;
        public string status_url;
    }
}
