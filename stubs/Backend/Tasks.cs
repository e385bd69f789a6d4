// Stand-in for the game's server: the async provider task store (create → poll → fetch). A task runs for
// BACKEND_TASK_SECONDS (0: done at the first poll), its progress growing with time, then succeeds with its outputs.
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal static class Tasks
    {
        public static string Create(State state, string service, string kind, JObject outputs, JObject input = null, string id = null)
        {
            id ??= Guid.NewGuid().ToString();
            state.Tasks["task:" + id] = new JObject
            {
                ["id"] = id, ["service"] = service, ["kind"] = kind, ["created"] = DateTime.UtcNow, ["outputs"] = outputs, ["input"] = input ?? new JObject(),
            };
            return id;
        }

        public static JObject Get(State state, string id) => id != null && state.Tasks.TryGetValue("task:" + id, out var t) ? t : null;

        /// <summary>(done, progress 0..100) for a task at this moment.</summary>
        public static (bool done, int progress) Progress(State state, JObject task)
        {
            if (state.TaskSeconds <= 0) return (true, 100);
            var age = (DateTime.UtcNow - (DateTime)task["created"]).TotalSeconds;
            return age >= state.TaskSeconds ? (true, 100) : (false, (int)(age / state.TaskSeconds * 99));
        }
    }
}
