/*
 * Describes excise documents: a search filter, a summary per list row, full details with
 * participants, signing times, content and receipts, a status history, and an inspection pairing
 * details with history. Timestamps are held as EExciseDocumentTime values whose UTC form exists
 * only when the source gave a time zone. Derived UTC and local properties are therefore null for
 * zone-less times, while display strings fall back to the unconverted wall time. Each level
 * exposes HasUnspecifiedTimeZone so a view can decide whether to show the unknown-zone notice; the
 * inspection combines the document's flag with its history.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Models
{
    public sealed class EExciseDocumentFilter
    {
        public string? Number { get; set; }

        public int? TypeId { get; set; }

        public int? StatusId { get; set; }

        public DateTimeOffset? CreatedFrom { get; set; }

        public DateTimeOffset? CreatedTo { get; set; }
    }

    public sealed class EExciseDocumentSummary
    {
        public string? Id { get; set; }

        public string? Number { get; set; }

        public string? UserNumber { get; set; }

        public int TypeId { get; set; }

        public string? TypeName { get; set; }

        public int StatusId { get; set; }

        public string? StatusName { get; set; }

        public EExciseDocumentTime? CreatedAtTime { get; set; }

        public EExciseDocumentTime? UpdatedAtTime { get; set; }

        public DateTime? CreatedAtUtc =>
            CreatedAtTime?.UtcValue;

        public DateTime? UpdatedAtUtc =>
            UpdatedAtTime?.UtcValue;

        public string? SenderName { get; set; }

        public string? RecipientName { get; set; }

        public string? CustodianName { get; set; }

        /// <summary>
        /// Null both when no creation time was given and when it lacked a time zone, since only
        /// UtcValue is converted.
        /// </summary>
        public DateTime? CreatedAtLocal =>
            CreatedAtUtc?.ToLocalTime();

        public string CreatedAtDisplay =>
            EExciseDocumentTime.Display(CreatedAtTime);

        /// <summary>
        /// A missing time is not counted: IsUnspecified is true only for a present value without a
        /// zone.
        /// </summary>
        public bool HasUnspecifiedTimeZone =>
            EExciseDocumentTime.IsUnspecified(CreatedAtTime) ||
            EExciseDocumentTime.IsUnspecified(UpdatedAtTime);

        /// <summary>
        /// Appends the numeric id to the name or placeholder, e.g. TypeId 3 with no name shows the
        /// placeholder followed by " (3)".
        /// </summary>
        public string TypeDisplay =>
            $"{TypeName ?? "Тип не надано"} ({TypeId})";

        public string StatusDisplay =>
            $"{StatusName ?? "Статус не надано"} ({StatusId})";
    }

    public sealed class EExciseDocumentDetails
    {
        public string? Id { get; set; }

        public int? DocumentIndex { get; set; }

        public string? Number { get; set; }

        public string? UserNumber { get; set; }

        public int TypeId { get; set; }

        public string? TypeName { get; set; }

        public int StatusId { get; set; }

        public EExciseDocumentTime? CreatedAtTime { get; set; }

        /// <summary>
        /// Null when the creation time is absent or zone-less; CreatedAtDisplay still shows a wall
        /// time in the second case.
        /// </summary>
        public DateTime? CreatedAtUtc =>
            CreatedAtTime?.UtcValue;

        public string CreatedAtDisplay =>
            EExciseDocumentTime.Display(CreatedAtTime);

        public string? SenderId { get; set; }

        public string? SenderName { get; set; }

        public string? SenderTaxId { get; set; }

        public string? RecipientId { get; set; }

        public string? RecipientName { get; set; }

        public string? RecipientTaxId { get; set; }

        public string? CustodianId { get; set; }

        public string? CustodianName { get; set; }

        public string? CustodianTaxId { get; set; }

        public string? SenderObject { get; set; }

        public string? RecipientObject { get; set; }

        public string? CustodianObject { get; set; }

        public EExciseDocumentTime? SenderSignedAtTime { get; set; }

        public EExciseDocumentTime? RecipientSignedAtTime { get; set; }

        public EExciseDocumentTime? CustodianSignedAtTime { get; set; }

        public EExciseDocumentTime? CustodianSignedDeclinedAtTime { get; set; }

        public DateTime? SenderSignedAtUtc =>
            SenderSignedAtTime?.UtcValue;

        public DateTime? RecipientSignedAtUtc =>
            RecipientSignedAtTime?.UtcValue;

        public DateTime? CustodianSignedAtUtc =>
            CustodianSignedAtTime?.UtcValue;

        public DateTime? CustodianSignedDeclinedAtUtc =>
            CustodianSignedDeclinedAtTime?.UtcValue;

        public string? DeclinedReason { get; set; }

        public string? AedDeclinedReason { get; set; }

        public int StampsCount { get; set; }

        public EExciseDocumentContent? Content { get; set; }

        public IReadOnlyList<EExciseDocumentReceipt>? Receipts { get; set; }

        /// <summary>
        /// True if any of the five document timestamps, or any receipt's creation time, is present
        /// without a zone; null timestamps and a null receipt list do not count.
        /// </summary>
        public bool HasUnspecifiedTimeZone =>
            new[]
            {
                CreatedAtTime,
                SenderSignedAtTime,
                RecipientSignedAtTime,
                CustodianSignedAtTime,
                CustodianSignedDeclinedAtTime
            }
                .Any(EExciseDocumentTime.IsUnspecified) ||
            (Receipts?.Any(x =>
                EExciseDocumentTime.IsUnspecified(x.CreatedAtTime)) ?? false);
    }

    public sealed class EExciseDocumentReceipt
    {
        public string? Participant { get; set; }

        public string? Name { get; set; }

        public string? Id { get; set; }

        public EExciseDocumentTime? CreatedAtTime { get; set; }

        public DateTime? CreatedAtUtc =>
            CreatedAtTime?.UtcValue;

        public bool? IsApproved { get; set; }

        public DateTime? CreatedAtLocal =>
            CreatedAtUtc?.ToLocalTime();

        public string CreatedAtDisplay =>
            EExciseDocumentTime.Display(CreatedAtTime);

        /// <summary>
        /// Three-way text: null reports that the source gave no approval state, otherwise approved
        /// or not approved.
        /// </summary>
        public string StateDisplay =>
            IsApproved is null
                ? "Не надано XTrace"
                : IsApproved.Value
                    ? "Схвалено за даними XTrace"
                    : "Не схвалено за даними XTrace";
    }

    public sealed class EExciseDocumentStatusChange
    {
        public int StatusId { get; set; }

        public string? StatusName { get; set; }

        public string? UserName { get; set; }

        public EExciseDocumentTime? ChangedAtTime { get; set; }

        public DateTime? ChangedAtUtc =>
            ChangedAtTime?.UtcValue;

        public DateTime? ChangedAtLocal =>
            ChangedAtUtc?.ToLocalTime();

        public string ChangedAtDisplay =>
            EExciseDocumentTime.Display(ChangedAtTime);

        public string StatusDisplay =>
            $"{StatusName ?? "Статус не надано"} ({StatusId})";
    }

    public sealed class EExciseDocumentInspection
    {
        public EExciseDocumentDetails? Document { get; set; }

        public IReadOnlyList<EExciseDocumentStatusChange>? History { get; set; }

        /// <summary>
        /// A null document or history contributes false, so an inspection with neither reports no
        /// unspecified zones.
        /// </summary>
        public bool HasUnspecifiedTimeZone =>
            (Document?.HasUnspecifiedTimeZone ?? false) ||
            (History?.Any(x =>
                EExciseDocumentTime.IsUnspecified(x.ChangedAtTime)) ?? false);
    }
}
