namespace PelnoRo.Models
{
    /// <summary>Body of public/beta-request: who asks to join the beta.</summary>
    public class BetaRequestDTO
    {
        public string name { get; set; }
        public string email { get; set; }
    }
}
