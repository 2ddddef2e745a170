/*
 * Models the per-profile local-number chain for native PRRO documents: reservation state strings,
 * the chain head, individual reservation slots, reserve requests, and static guards. The guards
 * throw InvalidOperationException to keep local numbers inside their allowed range. They also
 * enforce the Reserved to Prepared to Accepted progression, with acceptance also allowed from
 * NeedsReview, and require accepted bytes to hash exactly as prepared. CanReserve permits a new
 * slot only while no blocking reservation exists.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// States are compared with ==, so matching is exact and case-sensitive; null is neither
    /// blocking nor known.
    /// </summary>
    public static class PrroNativeChainReservationStates
    {
        public const string Reserved = "Reserved";
        public const string Prepared = "Prepared";
        public const string Accepted = "Accepted";
        public const string NotAccepted = "NotAccepted";
        public const string NeedsReview = "NeedsReview";

        /// <summary>
        /// Accepted and NotAccepted are terminal and release the chain; the other three hold it.
        /// </summary>
        public static bool IsBlocking(string value) { return value == Reserved || value == Prepared || value == NeedsReview; }
        public static bool IsKnown(string value) { return value == Reserved || value == Prepared || value == Accepted || value == NotAccepted || value == NeedsReview; }
    }

    public sealed class PrroNativeChainState
    {
        public long FiscalProfileId { get; set; }
        public long ShiftGeneration { get; set; }
        public int NextLocalNumber { get; set; }
        public string LastAcceptedXmlSha256 { get; set; }
        public int? LastAcceptedLocalNumber { get; set; }
        public long? LastAcceptedReservationId { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }

    public sealed class PrroNativeChainReservation
    {
        public long Id { get; set; }
        public long FiscalProfileId { get; set; }
        public long FiscalJobId { get; set; }
        public long ShiftGeneration { get; set; }
        public string Kind { get; set; }
        public int LocalNumber { get; set; }
        public string ExpectedPreviousXmlSha256 { get; set; }
        public string PreparedXmlSha256 { get; set; }
        public string State { get; set; }
        public string ResolutionMessage { get; set; }
        public DateTime ReservedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        /// <summary>
        /// Derived from State on each read; an unrecognised state is treated as non-blocking.
        /// </summary>
        public bool IsBlocking { get { return PrroNativeChainReservationStates.IsBlocking(State); } }
    }

    /// <summary>
    /// Drafts are deliberately invisible.  A document gets a number only when a
    /// retryable submission is reserved for sending.  Cancel/copy by themselves
    /// therefore cannot create a PRRO chain hole.
    /// </summary>
    public sealed class PrroNativeChainReserveRequest
    {
        public long FiscalProfileId { get; set; }
        public long FiscalJobId { get; set; }
        public string Kind { get; set; }
        public bool IsOpeningShift { get; set; }
    }

    public static class PrroNativeChainPolicy
    {
        /// <summary>
        /// Opening a shift uses 0, receipts start at 1, and int.MaxValue is never issued as an
        /// ordinary number.
        /// </summary>
        public const int FirstReceiptLocalNumber = 1;
        public const int OpeningLocalNumber = 0;
        public const int ReservedConnectivityLocalNumber = int.MaxValue;

        /// <summary>
        /// Accepts 1 through int.MaxValue - 1 and returns the value unchanged; it does not advance
        /// anything.
        /// </summary>
        public static int DemandAndGetNextNonOpeningLocal(int nextLocalNumber)
        {
            if (nextLocalNumber < FirstReceiptLocalNumber) throw new InvalidOperationException("Native PRRO next local number must start at 1 after opening.");
            if (nextLocalNumber >= ReservedConnectivityLocalNumber) throw new InvalidOperationException("Native PRRO local number reached the reserved connectivity value.");
            return nextLocalNumber;
        }

        /// <summary>
        /// Rejects int.MaxValue - 1 so the result never reaches the reserved value; e.g. 5 becomes
        /// 6, and int.MaxValue - 2 becomes int.MaxValue - 1, which can be used but not advanced.
        /// </summary>
        public static int AdvanceNonOpeningCounter(int current)
        {
            DemandAndGetNextNonOpeningLocal(current);
            if (current == ReservedConnectivityLocalNumber - 1) throw new InvalidOperationException("Native PRRO local-number range is exhausted for this shift.");
            return checked(current + 1);
        }

        /// <summary>
        /// Blank input means no anchor and yields null; otherwise the value is trimmed and
        /// lowercased before the SHA-256 format check.
        /// </summary>
        public static string NormalizeAnchor(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            string normalized = value.Trim().ToLowerInvariant();
            if (!PrroTransportHandoffPolicy.IsSha256(normalized)) throw new InvalidOperationException("Native PRRO chain anchor is not a valid SHA-256.");
            return normalized;
        }

        /// <summary>
        /// Only validates and changes nothing; unlike NormalizeAnchor it checks xmlSha256 without
        /// trimming or lowercasing it.
        /// </summary>
        public static void DemandPreparedXml(PrroNativeChainReservation reservation, string xmlSha256)
        {
            if (reservation == null) throw new ArgumentNullException(nameof(reservation));
            if (reservation.State != PrroNativeChainReservationStates.Reserved) throw new InvalidOperationException("Only Reserved chain slot can become Prepared.");
            if (!PrroTransportHandoffPolicy.IsSha256(xmlSha256)) throw new InvalidOperationException("Prepared XML SHA-256 is invalid.");
        }

        /// <summary>
        /// NeedsReview is allowed as a source so an uncertain send can still be confirmed, but only
        /// with a hash equal, ignoring case, to the stored prepared hash.
        /// </summary>
        public static void DemandAcceptedProof(PrroNativeChainReservation reservation, string acceptedXmlSha256)
        {
            if (reservation == null) throw new ArgumentNullException(nameof(reservation));
            if (reservation.State != PrroNativeChainReservationStates.Prepared && reservation.State != PrroNativeChainReservationStates.NeedsReview)
                throw new InvalidOperationException("Only Prepared/NeedsReview reservation can be confirmed Accepted.");
            if (!PrroTransportHandoffPolicy.IsSha256(reservation.PreparedXmlSha256) || !PrroTransportHandoffPolicy.IsSha256(acceptedXmlSha256) ||
                !string.Equals(reservation.PreparedXmlSha256, acceptedXmlSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Accepted proof XML SHA does not match the exact Prepared document.");
        }

        /// <summary>
        /// Null means the lookup found no reservation, so reserving is allowed.
        /// </summary>
        public static bool CanReserve(PrroNativeChainReservation blocking)
        {
            return blocking == null || !blocking.IsBlocking;
        }
    }
}
