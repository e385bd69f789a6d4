namespace PelnoRo.Models
{
    /// <summary>Tells the backend a switchboard query to a provider has started (switchboard/active/start).</summary>
    public class ActiveQueryStartRequest
    {
        public string QueryId;
        public string Category;
        public string Provider;
    }
}
