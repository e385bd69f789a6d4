using System.Collections.Generic;
using System.ComponentModel;

namespace Utils
{
    /// <summary>A plain list of strings as an LLM answer.</summary>
    public class StringList
    {
        [Description("The items of the list.")]
        public List<string> Items = new List<string>();
    }
}
