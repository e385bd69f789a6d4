/*
 * Holds one response's reply text and the function_call items collected before "response.done".
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace AILib.Internal
{
    public class RealTimeResponse
    {
        // accumulated fields
        public string Text { get; set; }
        public bool HasToolCalls => FunctionCalls.Count > 0;
        public List<JObject> FunctionCalls { get; } = new();
    }
}
