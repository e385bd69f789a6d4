namespace PelnoRo.Models
{
    /// <summary>Tells the backend a switchboard query has ended (switchboard/active/end).</summary>
    public class ActiveQueryEndRequest
    {
        public string QueryId;
    }
}
