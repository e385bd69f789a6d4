/*
 * Turns one pricing row into a numeric display cost and a text label, and the two methods follow
 * the same rules. An explicit override is used first. Otherwise token models are scaled to per
 * million input tokens, character TTS to per thousand characters, and everything else uses
 * OutputCost per output unit.
 */
using System.Globalization;

namespace PelnoRo.Models
{
    /// <summary>DisplayCost/Label derived from one entry.</summary>
    public static class PricingFormat
    {
        /// <summary>Internal continuous magnitude for a catalog row (min-generation estimate for caller-controlled token/char spend).</summary>
        public static float DisplayCost(PricingEntry e)
        {
            // Any override of zero or more wins, including 0, so a row can show 0 while its
            // OutputCost is not zero.
            if (e.DisplayCostOverride >= 0m) return (float)e.DisplayCostOverride;
            // LLM example: a per-token input of 0.00000125 becomes 1.25. Only the input price
            // counts, and output and cached prices are ignored here.
            return e.ModelType switch
            {
                "LLM" or "Realtime LLM" => (float)(e.InputCost * 1_000_000m),
                "TTS" when e.OutputUnit == "characters" => (float)(e.OutputCost * 1_000m),
                _ => (float)e.OutputCost,
            };
        }

        /// <summary>Human-readable label: "$15/1M in" (LLM), "$0.05/1k ch" (character TTS) or "$0.003/img", "$0.1/mesh" per output unit.</summary>
        public static string Label(PricingEntry e)
        {
            // A non-null label override is returned unchanged, even if it disagrees with the
            // derived cost.
            if (e.DisplayLabelOverride is not null) return e.DisplayLabelOverride;
            switch (e.ModelType)
            {
                case "LLM":
                case "Realtime LLM":
                    return "$" + Num(e.InputCost * 1_000_000m) + "/1M in";
                case "TTS" when e.OutputUnit == "characters":
                    return "$" + Num(e.OutputCost * 1_000m) + "/1k ch";
                default:
                    return Per(e.OutputCost, e.OutputUnit);
            }
        }

        private static string Per(decimal cost, string outputUnit)
        {
            // A zero price is labelled "free" whatever its unit.
            if (cost == 0m) return "free";
            string per = outputUnit switch
            {
                "img_jpeg" => "/img",
                "mesh_glb" => "/mesh",
                "seconds" => "/s",
                "music" => "/clip",
                "SFX" => "/clip",
                "rig" => "/rig",
                "animation" => "/anim",
                _ => "/unit",
            };
            return "$" + Num(cost) + per;
        }

        /// <summary>
        /// Prints at most six decimals with trailing zeros dropped and always uses a period, so
        /// 1.250000 gives "1.25" and 0.00078 gives "0.00078".
        /// </summary>
        private static string Num(decimal v) => v.ToString("0.######", CultureInfo.InvariantCulture);
    }
}
