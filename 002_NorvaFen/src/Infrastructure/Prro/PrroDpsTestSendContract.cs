/*
 * Defines the sendChkV2 contract constants and the request and result shapes for a TEST send.
 * TransportCompiledEnabled is constant false, so the shift service's OpenShiftAsync and PingAsync
 * throw with DisabledReason on every call. IsExactTestEndpoint trims its input and compares it
 * with EndpointAuthority ignoring case. Null is treated as empty and so never matches.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// v0.42.0 RC: explicit sendChkV2 contract for in-process Native ПРРО transport.
    /// This contract is intentionally non-enabled until reviewed IIT/GIFT schema artifacts,
    /// signed-body byte hash and date_time semantics are version-pinned.
    /// </summary>
    public static class PrroDpsTestSendContract
    {
        public const string EndpointAuthority = "cabinet.tax.gov.ua:9443";
        public const string ServiceName = "com.programika.rro.ws.chk.ChkIncomeService";
        public const string SendChkV2Method = "sendChkV2";
        public const int CheckTypeUnknown = 0;
        public const int CheckTypeReceipt = 1;
        public const int CheckTypeZReport = 2;
        /// <summary>
        /// Check type 3 is the value the shift service requires for both the open-shift and the
        /// ping document.
        /// </summary>
        public const int CheckTypeService = 3;
        public static bool TransportCompiledEnabled => false;
        public static string DisabledReason => "Native PRRO v0.42 sendChkV2 transport is hard-disabled in source. Verify Windows build, official/pinned XSD, IIT signing, date_time wire semantics and v0.41 crash-recovery state machine before any reviewed TEST enablement.";
        public static bool IsExactTestEndpoint(string value) => string.Equals((value ?? string.Empty).Trim(), EndpointAuthority, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Fields mirror the open-shift envelope and add the profile id and a hash of the signed
    /// container.
    /// </summary>
    public sealed class PrroDpsTestSendRequest
    {
        public long FiscalProfileId { get; set; }
        public string FiscalNumber { get; set; }
        public long DateTimeWireValue { get; set; }
        public byte[] SignedContainer { get; set; }
        public string SignedContainerSha256 { get; set; }
        public int LocalNumber { get; set; }
        public int CheckType { get; set; }
        public string OfflineId { get; set; }
        public string CancelId { get; set; }
    }
    /// <summary>
    /// Carries the outcome of one send call: completion, classification, DPS status and id, and
    /// hashes of the returned signed parts.
    /// </summary>
    public sealed class PrroDpsTestSendResult
    {
        public bool CallCompleted { get; set; }
        public string EndpointDisplay { get; set; }
        public string AdapterId { get; set; }
        public string Classification { get; set; }
        public int? StatusCode { get; set; }
        public string DpsId { get; set; }
        public string ErrorMessage { get; set; }
        public string IdSignSha256 { get; set; }
        public string DataSignSha256 { get; set; }
        public long ElapsedMs { get; set; }
        public string SafetyMessage { get; set; }
    }
}
