/*
 * Carries one ping outcome: success, the DPS status code, id and message.
 */
namespace NorvaFen.Models
{
    public sealed class PrroPingResult
    {
        public bool Success { get; set; }

        public int DpsStatusCode { get; set; }

        public string? DpsId { get; set; }

        public string? Message { get; set; }
    }
}
