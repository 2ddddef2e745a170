/*
 * Holds the source-gateway protocol constants (version "1", a 5000 batch cap and a 32 MiB, i.e.
 * 33,554,432-byte, response cap) and the three source transport names.
 */
namespace NorvaFen.Accounting.Integration
{
    public static class NorvafenSourceGatewayProtocol
    {
        public const string Version = "1";
        public const int MaximumBatchSize = 5000;
        public const int MaximumResponseBytes = 32 * 1024 * 1024;
    }

    public static class NorvafenSourceTransports
    {
        public const string LocalFile = "LocalFile";
        public const string RemoteGateway = "RemoteGateway";
        public const string InternetRelay = "InternetRelay";
    }
}
