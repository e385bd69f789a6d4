using System;

namespace PelnoRo.Models
{
    /// <summary>One catalog row = one model offering (Provider + Model + Type + Hosted).</summary>
    public class PricingEntry
    {
        /// <summary>
        /// Provider plus Model forms Key, so the same model offered by two providers stays
        /// distinct.
        /// </summary>
        public string Provider;          // e.g. "Google Cloud", "RunPod"
        public string Model;             // display name
        public string ModelType;         // LLM, Image, Video, TTS, Mesh, Music, SFX, Rigging, Animation, Realtime LLM
        /// <summary>
        /// "Cloud" marks rows run on PelnoRo Cloud rather than at the vendor.
        /// </summary>
        public string Hosted = "Provider"; // "Provider" or "Cloud"
        public string InputUnit;         // e.g. "input_tokens" (LLM) or "img_jpeg" (image/video)
        public string OutputUnit;
        /// <summary>
        /// For LLM rows this is per single token, stored already divided by 1,000,000.
        /// </summary>
        public decimal InputCost;        // $ per input unit
        public decimal OutputCost;
        public string CachedUnit = "";
        public decimal CachedCost;
        public string FalEndpointId;     // fal endpoint id, or null
        /// <summary>
        /// A row with no slots is reachable only through Resolve via its aliases.
        /// </summary>
        public string[] Slots = Array.Empty<string>();   // UI model-slot option keys (empty = reverse lookup only)
        public string[] Aliases = Array.Empty<string>(); // incoming provider-name aliases
        /// <summary>
        /// Any value &gt;= 0, including 0, takes precedence over the unit-derived cost.
        /// </summary>
        public decimal DisplayCostOverride = -1m;        // -1 = derive from unit; >=0 = display value
        /// <summary>
        /// Non-null takes precedence over the derived label, even if empty.
        /// </summary>
        public string DisplayLabelOverride;              // typical-generation display label, or null for derived
        /// <summary>Stable key: Provider:Model.</summary>
        public string Key => Provider + ":" + Model;
    }
}
