/*
 * Models for transport handoffs. A row holds the session, hashes, envelope and chain data prepared
 * for one fiscal job plus its current State, and derived flags and shortened labels are read from
 * that state and those fields. An event records a type and details for a store and job, and may
 * point to a handoff.
 */
using System;

namespace NorvaFen.Models;

public sealed class PrroTransportHandoffRow
{
    public long Id { get; set; }
    public long StoreId { get; set; }
    public long FiscalJobId { get; set; }
    public long FiscalProfileId { get; set; }
    public long SessionId { get; set; }
    public string SessionNonce { get; set; } = null!;
    public string EvidenceSha256 { get; set; } = null!;
    public string PlanSha256 { get; set; } = null!;
    public string ContractFingerprint { get; set; } = null!;
    public string PayloadSha256 { get; set; } = null!;
    public long EnvelopeId { get; set; }
    public int CheckLocalNumber { get; set; }
    public string PreviousXmlSha256 { get; set; } = null!;
    public string State { get; set; } = null!;
    public long PreparedByUserId { get; set; }
    public DateTime PreparedAt { get; set; }
    public DateTime? TransportStartedAt { get; set; }
    public DateTime? CancelledAt { get; set; }
    public string? RequestSha256 { get; set; }
    public string? Reason { get; set; }

    public bool IsPrepared => string.Equals(State, "Prepared", StringComparison.Ordinal);
    /// <summary>
    /// True by state name or by a recorded TransportStartedAt. A row in another state, such as
    /// NeedsReview, that has a start time still counts as started.
    /// </summary>
    public bool TransportStarted => string.Equals(State, "TransportStarted", StringComparison.Ordinal) || TransportStartedAt.HasValue;
    public bool NeedsReview => string.Equals(State, "NeedsReview", StringComparison.Ordinal);
    public string JobDisplay => $"#{FiscalJobId}";
    public string SessionDisplay => $"#{SessionId} · {Short(SessionNonce)}";
    public string EvidenceDisplay => Short(EvidenceSha256);
    public string PlanDisplay => Short(PlanSha256);
    public string ContractDisplay => Short(ContractFingerprint);
    public string PayloadDisplay => Short(PayloadSha256);
    public string ChainDisplay => Short(PreviousXmlSha256);
    public string RequestDisplay => Short(RequestSha256);
    /// <summary>
    /// Zero or negative numbers show a dash.
    /// </summary>
    public string LocalNumberDisplay => CheckLocalNumber > 0 ? CheckLocalNumber.ToString() : "—";
    /// <summary>
    /// Takes the first 12 characters and always appends an ellipsis. A null or blank value gives a
    /// dash.
    /// </summary>
    private static string Short(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value!.Substring(0, Math.Min(12, value!.Length)) + "…";
}

public sealed class PrroTransportHandoffEvent
{
    public long Id { get; set; }
    public long StoreId { get; set; }
    public long FiscalJobId { get; set; }
    public long FiscalProfileId { get; set; }
    /// <summary>
    /// Null when the event is not tied to a handoff.
    /// </summary>
    public long? HandoffId { get; set; }
    public string EventType { get; set; } = null!;
    public string Details { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
}
