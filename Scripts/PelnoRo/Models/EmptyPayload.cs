namespace PelnoRo.Models
{
    /// <summary>Payload of a proxied AI call that sends nothing but its call context (status polls).</summary>
    public class EmptyPayload
    {
    }
}
