/*
 * Reports whether the TEST DPS runtime is configured, with message, signer key id, endpoint text
 * and boundary check.
 */
namespace NorvaFen.Models
{
    public sealed class PrroDpsTestRuntimeAvailability
    {
        public bool IsConfigured { get; set; }

        public string Message { get; set; } = null!;

        public string? SignerPublicKeyId { get; set; }

        public bool TestOnlyBoundaryVerified { get; set; }

        public string? EndpointDisplay { get; set; }
    }
}
