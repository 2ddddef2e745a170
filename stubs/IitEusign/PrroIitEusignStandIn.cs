// STAND-IN (stubs/IitEusign): the qualified-signature (KEP) native library behind the PRRO signer
// cannot be had here. This plain stand-in is compiled into 002_NorvaFen through its csproj. It
// reports the native boundary as absent, is never armed, and refuses every signature, so the
// project's fail-closed signing paths run as they would on a machine without the library.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorvaFen.Infrastructure.Prro
{
    public sealed class PrroIitEusignNativeProbe
    {
        public bool ProcessIsX86 { get; set; }
        public bool LibraryLoadable { get; set; }
        public bool RequiredExportsPresent { get; set; }
        public bool LibraryPathKnown { get; set; }
        public bool AppLocalLibraryRejected { get; set; }
        public string LoadedLibraryPath { get; set; }
        public string FileVersion { get; set; }
        public string FileSha256 { get; set; }
        public string MissingExports { get; set; }
        public bool IsUsableBoundary { get; set; }
        public string Message { get; set; }
    }

    public sealed class PrroIitEusignCertificateIdentity
    {
        public bool Filled { get; set; }
        public string Serial { get; set; }
        public string DrfoCode { get; set; }
        public string EdrpouCode { get; set; }
    }

    public static class PrroIitEusignRuntime
    {
        private const string Absent = "IIT EUSign native library is not present in this build (stand-in).";
        private static readonly object Sync = new object();

        public static PrroIitEusignNativeProbe ProbeNativeBoundary()
        {
            return new PrroIitEusignNativeProbe
            {
                ProcessIsX86 = IntPtr.Size == 4,
                MissingExports = "all",
                Message = Absent
            };
        }

        public static PrroIitEusignArmSnapshot GetSnapshot()
        {
            lock (Sync)
                return new PrroIitEusignArmSnapshot { IsArmed = false, BackendId = "IIT-STAND-IN", Message = Absent };
        }

        public static PrroIitEusignArmSnapshot ArmProfileInteractive(long fiscalProfileId, TimeSpan ttl)
        {
            throw new InvalidOperationException(Absent);
        }

        public static void Disarm()
        {
        }

        public static IPrroFiscalDocumentKepSigner CreateFiscalDocumentSigner()
        {
            return new UnarmedSigner();
        }

        private sealed class UnarmedSigner : IPrroFiscalDocumentKepSigner
        {
            public bool IsConfigured { get { return GetSnapshot().IsArmed; } }
            public string SignerId { get { return "IIT-STAND-IN"; } }

            public Task<PrroFiscalDocumentSignedBlob> SignVerifiedDocumentAsync(long profileId, byte[] exactXmlBytes, string expectedXmlSha256, CancellationToken cancellationToken)
            {
                throw new InvalidOperationException(Absent);
            }
        }
    }
}
