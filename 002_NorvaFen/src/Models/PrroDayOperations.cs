/*
 * Read models for the daily operations view of native ПРРО: a row per fiscal profile with shift
 * status, queue and saga counters and prepare permissions, a store snapshot that aggregates those
 * rows, and a bulk preparation tally. Rows receive their counters, CanPrepare flags and DayState
 * ready-made; the properties here combine them into booleans and labels. The snapshot's counts and
 * DayCloseClean are recomputed from Profiles on every read, so they follow the list's current
 * content.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Models;

public sealed class PrroDayProfileRow
{
    public long StoreId { get; set; }
    public long FiscalProfileId { get; set; }
    public string? FiscalProfileName { get; set; }
    public string? FiscalNumber { get; set; }
    public long LegalEntityId { get; set; }
    public string? LegalEntityName { get; set; }
    public string ShiftStatus { get; set; }
    public DateTime? OpenedAt { get; set; }
    public DateTime? LastXReportAt { get; set; }
    public int RunnableFiscalJobs { get; set; }
    public int UnfinishedFiscalJobs { get; set; }
    public int PendingWithoutFrozenPayload { get; set; }
    public int PendingWithoutReadyEnvelope { get; set; }
    public int SendingFiscalJobs { get; set; }
    public int ErrorFiscalJobs { get; set; }
    public int NeedsReviewFiscalJobs { get; set; }
    public int OpenSagas { get; set; }
    public int PreparationWaiting { get; set; }
    public int PreparationBlocked { get; set; }
    public int PreparationNeedsReview { get; set; }
    public int AcquiringAttention { get; set; }
    public long? ActiveServiceJobId { get; set; }
    public string? ActiveServiceOperation { get; set; }
    public string? ActiveServiceStatus { get; set; }
    public bool CanPrepareOpenShift { get; set; }
    public bool CanPrepareXReport { get; set; }
    public bool CanPrepareZReport { get; set; }
    public string DayState { get; set; }
    public string? BlockReason { get; set; }

    /// <summary>
    /// Both shift tests are exact ordinal matches, so transitional statuses such as "Opening",
    /// "Closing" or "NeedsReview" make a profile neither open nor closed.
    /// </summary>
    public bool IsShiftOpen => string.Equals(ShiftStatus, "Open", StringComparison.Ordinal);
    public bool IsShiftClosed => string.Equals(ShiftStatus, "Closed", StringComparison.Ordinal);
    public bool HasActiveService => ActiveServiceJobId.HasValue;
    /// <summary>
    /// Any one of these six counters above zero counts as unfinished work; the runnable, sending,
    /// error, needs-review and pending fiscal job counters are not checked here directly.
    /// </summary>
    public bool HasUnfinishedWork => UnfinishedFiscalJobs > 0 || OpenSagas > 0
        || PreparationWaiting > 0 || PreparationBlocked > 0 || PreparationNeedsReview > 0
        || AcquiringAttention > 0;
    public bool HasAttention => string.Equals(DayState, "Attention", StringComparison.Ordinal);
    /// <summary>
    /// For example, a closed shift with OpenSagas 1 and CanPrepareOpenShift true needs opening;
    /// without the permission flag it does not.
    /// </summary>
    public bool NeedsOpenToProcess => IsShiftClosed && HasUnfinishedWork && CanPrepareOpenShift;
    /// <summary>
    /// An unlisted or null status falls through to the closed label, as does "Closed" itself.
    /// </summary>
    public string ShiftDisplay => ShiftStatus switch
    {
        "Open" => "Відкрита",
        "Opening" => "Відкривається",
        "Closing" => "Закривається",
        "NeedsReview" => "Потрібна звірка",
        _ => "Закрита",
    };
    /// <summary>
    /// Runnable 2, unfinished 5, envelope 1, payload 0 give "ready 2 / unfinished 5 / envelope 1";
    /// zero pending counts are left out.
    /// </summary>
    public string FiscalQueueDisplay =>
        $"ready {RunnableFiscalJobs} / unfinished {UnfinishedFiscalJobs}"
        + (PendingWithoutReadyEnvelope > 0 ? $" / envelope {PendingWithoutReadyEnvelope}" : string.Empty)
        + (PendingWithoutFrozenPayload > 0 ? $" / payload {PendingWithoutFrozenPayload}" : string.Empty);
    public string SagaDisplay =>
        $"saga {OpenSagas}" + (AcquiringAttention > 0 ? $" / acquiring {AcquiringAttention}" : string.Empty);
    public string PreparationDisplay =>
        $"wait {PreparationWaiting} / blocked {PreparationBlocked} / review {PreparationNeedsReview}";
    public string ServiceDisplay => HasActiveService
        ? $"{ActiveServiceOperation ?? "Service"} / {ActiveServiceStatus ?? "?"}"
        : "—";
    /// <summary>
    /// Any DayState not listed, including null, shows the clean-closed label.
    /// </summary>
    public string DayStateDisplay => DayState switch
    {
        "Attention" => "Потрібна увага",
        "Transition" => "Перехід зміни",
        "ReadyForZ" => "Готово до Z",
        "OpenWorking" => "В роботі",
        "ClosedWithWork" => "Закрито · є робота",
        _ => "Закрито · чисто",
    };
}

public sealed class PrroDayOperationsSnapshot
{
    public long StoreId { get; set; }
    public List<PrroDayProfileRow> Profiles { get; set; } = new();

    public int OpenProfiles => Profiles.Count(x => x.IsShiftOpen);
    public int ClosedProfiles => Profiles.Count(x => x.IsShiftClosed);
    public int AttentionProfiles => Profiles.Count(x => x.HasAttention);
    /// <summary>
    /// Counts the CanPrepareZReport flag, not profiles whose DayState is "ReadyForZ".
    /// </summary>
    public int ProfilesReadyForZ => Profiles.Count(x => x.CanPrepareZReport);
    public int ProfilesNeedingOpen => Profiles.Count(x => x.NeedsOpenToProcess);
    public int UnfinishedFiscalJobs => Profiles.Sum(x => x.UnfinishedFiscalJobs);
    public int OpenSagas => Profiles.Sum(x => x.OpenSagas);
    /// <summary>
    /// An empty profile list is never clean; otherwise every profile must be closed, have no
    /// unfinished work, not be in Attention and have no active service job.
    /// </summary>
    public bool DayCloseClean => Profiles.Count > 0
        && Profiles.All(x => x.IsShiftClosed && !x.HasUnfinishedWork && !x.HasAttention && !x.HasActiveService);
    public string Summary =>
        $"ПРРО {Profiles.Count} · відкрито {OpenProfiles} · увага {AttentionProfiles} · fiscal unfinished {UnfinishedFiscalJobs} · saga {OpenSagas}";
    public string DayCloseSummary => DayCloseClean
        ? "Операційний день локально чистий: усі Native ПРРО закриті, незавершених документів немає."
        : "Закриття дня ще не завершене: Z можна готувати лише для повністю чистих відкритих профілів.";
}

public sealed class PrroDayBulkPreparationResult
{
    public int Considered { get; set; }
    public int Prepared { get; set; }
    public int Skipped { get; set; }
    public List<string> Messages { get; set; } = new();
    public string Summary => $"Підготовлено {Prepared} · пропущено {Skipped} · перевірено {Considered}";
}
