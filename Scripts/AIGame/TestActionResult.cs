using System.Collections.Generic;

namespace AIGame
{
    /// <summary>
    /// What one test tool recorded: the action name, the object IDs it received (after any
    /// correction), how many times it was called and whether a later call was a retry.
    /// </summary>
    public class TestActionResult
    {
        public string ActionType;
        public List<string> ObjectsInvolved;
        public int CallCount;
        public bool WasRetry;
    }
}
