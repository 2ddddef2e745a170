/*
 * Data shapes for CheckBox cloud-register fiscalisation. Settings and secrets are kept in separate
 * classes, alongside what the service reports about the cashier, the shift and receipts. The local
 * durable record of each fiscal request carries Ukrainian display text. There are also queue and
 * start-up recovery counters, and the result of one send attempt or one cash/fiscal shift action.
 * The classes hold only data plus derived display text and status flags.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class CheckBoxSettings
    {
        public bool Enabled { get; set; }
        /// <summary>"Test" or "Production".</summary>
        public string Environment { get; set; } = "Test";
        /// <summary>"PinCode" or "Password".</summary>
        public string AuthMode { get; set; } = "PinCode";
        public string CashierLogin { get; set; } = string.Empty;
        public int TimeoutSeconds { get; set; } = 30;
        public bool AutoFiscalizeSales { get; set; }
        /// <summary>
        /// RetryPendingSales starts true, while automatic fiscalisation and shift linking start
        /// false.
        /// </summary>
        public bool RetryPendingSales { get; set; } = true;
        public bool LinkCashAndFiscalShifts { get; set; }
    }

    /// <summary>
    /// Credentials sit apart from CheckBoxSettings, and each one starts as an empty string, not
    /// null.
    /// </summary>
    public sealed class CheckBoxSecrets
    {
        public string LicenseKey { get; set; } = string.Empty;
        public string AccessKey { get; set; } = string.Empty;
        public string CashierPinCode { get; set; } = string.Empty;
        public string CashierPassword { get; set; } = string.Empty;
    }

    /// <summary>What the cloud register reports about the cashier, the register and its shift.</summary>
    public sealed class CheckBoxConnectionStatus
    {
        public string CashierName { get; set; }
        public string CashRegisterFiscalNumber { get; set; }
        public string ShiftId { get; set; }
        /// <summary>"OPENED", "CLOSED" or empty when there is no shift.</summary>
        public string ShiftStatus { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// True only with a non-blank shift id and status OPENED in any letter case; an id with
        /// status CLOSED or empty counts as no open shift.
        /// </summary>
        public bool HasOpenShift => !string.IsNullOrWhiteSpace(ShiftId) && string.Equals(ShiftStatus, "OPENED", StringComparison.OrdinalIgnoreCase);
    }

    public sealed class CheckBoxReceiptStatus
    {
        public string Id { get; set; }
        /// <summary>"DONE" once the receipt is fiscalised; other values mean it is not (yet).</summary>
        public string Status { get; set; }
        public string FiscalCode { get; set; }
        public string ShiftId { get; set; }
    }

    /// <summary>One durable CheckBox fiscal request (fiscal_receipts row).</summary>
    public sealed class FiscalReceiptRecord
    {
        public long Id { get; set; }
        public string Provider { get; set; }
        /// <summary>"SELL" or "RETURN".</summary>
        public string DocumentType { get; set; }
        public long? SaleId { get; set; }
        public long? ReturnId { get; set; }
        public string LocalNumber { get; set; }
        /// <summary>The idempotency id sent with every attempt of this document.</summary>
        public string RequestId { get; set; }
        public string RequestJson { get; set; }
        /// <summary>Pending, Sending, Retry, Done or NeedsReview.</summary>
        public string Status { get; set; }
        public string ProviderReceiptId { get; set; }
        public string FiscalCode { get; set; }
        public int AttemptCount { get; set; }
        public string LastError { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Any document type other than RETURN in any letter case, null included, shows as a sale.
        /// </summary>
        public string DocumentTypeDisplay => string.Equals(DocumentType, "RETURN", StringComparison.OrdinalIgnoreCase) ? "Повернення" : "Продаж";
        /// <summary>
        /// Without a local number the return id is shown, else the sale id, e.g. "#42"; with
        /// neither id the text is just "#".
        /// </summary>
        public string LocalNumberDisplay => string.IsNullOrWhiteSpace(LocalNumber) ? "#" + (ReturnId ?? SaleId) : LocalNumber;
        public string StatusDisplay
        {
            get
            {
                switch (Status)
                {
                    case "Done": return "Фіскалізовано";
                    case "Sending": return "Надсилається";
                    case "Retry": return "Повтор";
                    case "NeedsReview": return "Потрібна увага";
                    case "Pending": return "Очікує";
                    // An unknown status shows as its raw text, and a null status shows as a dash.
                    default: return Status ?? "—";
                }
            }
        }
    }

    public sealed class FiscalQueueStats
    {
        public int Pending { get; set; }
        public int Done { get; set; }
        public int Errors { get; set; }
        public int NeedsReview { get; set; }
    }

    /// <summary>Local mirror of a provider shift and the local cash shift it belongs to.</summary>
    public sealed class FiscalShiftLinkRecord
    {
        public long Id { get; set; }
        public string Provider { get; set; }
        public string ProviderShiftId { get; set; }
        public long? LocalCashShiftId { get; set; }
        public string Status { get; set; }
        public string CashRegisterFiscalNumber { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// A link counts as closed when its status is CLOSED in any letter case.
        /// </summary>
        public bool IsClosed => string.Equals(Status, "CLOSED", StringComparison.OrdinalIgnoreCase);
    }

    public sealed class FiscalStartupRecoverySummary
    {
        public int InterruptedSendingReset { get; set; }
        public int ShiftMismatchesDetected { get; set; }
        /// <summary>
        /// TotalChanges counts only requeued sends; shift mismatches appear in Display but do not
        /// add to it.
        /// </summary>
        public int TotalChanges => InterruptedSendingReset;
        public string Display => "Перерваних надсилань повернуто в чергу: " + InterruptedSendingReset
            + "; розбіжностей змін: " + ShiftMismatchesDetected + ".";
    }

    /// <summary>The outcome of one attempt to fiscalise a document through CheckBox.</summary>
    public sealed class FiscalReceiptAttemptResult
    {
        public string Status { get; set; }
        public string FiscalCode { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Both flags compare Status exactly and case-sensitively, so "done" is neither fiscalised
        /// nor marked for review.
        /// </summary>
        public bool IsFiscalized => Status == "Done";
        public bool NeedsReview => Status == "NeedsReview";
    }

    public sealed class CashFiscalShiftResult
    {
        public bool LinkedMode { get; set; }
        public long? LocalCashShiftId { get; set; }
        public string Message { get; set; }
        public string Warning { get; set; }
    }
}
