/*
 * Holds the relay's pairing API version and a fixed enabled flag.
 */
namespace NorvaFen.Infrastructure.Accounting
{
    internal static class AccountingInternetRelayFeature
    {
        public const int PairingApiVersion = 1;

        public static readonly bool CompiledEnabled = true;
    }
}
