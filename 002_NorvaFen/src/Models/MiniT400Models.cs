/*
 * Data types for a device reached over a serial port. They cover its settings and passwords, a
 * status snapshot and product cards. They also carry the results of fiscalizing sales and returns,
 * reconciling receipts, syncing prices and purchase sessions, probing ports, repairing the driver
 * and inspecting Windows devices. A few read-only members are worked out on every read from other
 * properties: PriceUah, IsWeighted and TaxGroup on a product card, the two recovery totals, and
 * SerialProfile. Apart from those, each type only holds what its caller sets.
 * MiniT400WindowsInspection is the only type that holds a list of another type from this file, its
 * Devices.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Models
{
    /// <summary>
    /// A new object describes a link on COM3 at 115200 baud, no parity and one stop bit, with 3000
    /// ms read and write timeouts. Enabled, FiscalizeSales, both report prompts and
    /// AutoSyncPurchaseProducts start off, while ShowSalesFiscalStatus,
    /// DisableRroQuantityAccounting and VerifyProductWrites start on.
    /// </summary>
    public sealed class MiniT400Settings
    {
        public bool Enabled { get; set; }
        public bool FiscalizeSales { get; set; }
        public bool ShowSalesFiscalStatus { get; set; } = true;
        public string PortName { get; set; } = "COM3";
        public int BaudRate { get; set; } = 115200;
        public string Parity { get; set; } = "None";
        public int StopBits { get; set; } = 1;
        public int ReadTimeoutMs { get; set; } = 3000;
        public int WriteTimeoutMs { get; set; } = 3000;
        public int CashierNumber { get; set; } = 1;
        public int DebtPaymentType { get; set; } = 3;
        public int TaxGroup { get; set; } = 1;
        public int Department { get; set; } = 1;
        public bool DisableRroQuantityAccounting { get; set; } = true;
        public bool VerifyProductWrites { get; set; } = true;
        public bool AskXReportOnShiftOpen { get; set; }
        public bool AskZReportOnShiftClose { get; set; }
        public bool AutoSyncPurchaseProducts { get; set; }
    }

    public sealed class MiniT400Secrets
    {
        public uint CashierPassword { get; set; }
        public uint ReportPassword { get; set; }
    }

    /// <summary>
    /// LastClosedReceiptNumber is a uint here, while the receipt records below keep receipt numbers
    /// as long?, which is wide enough for every uint value.
    /// </summary>
    public sealed class MiniT400Status
    {
        public bool Connected { get; set; }
        public string Signature { get; set; }
        public bool ShiftOpen { get; set; }
        public bool ShiftOver24Hours { get; set; }
        public bool ReceiptOpen { get; set; }
        public uint LastClosedReceiptNumber { get; set; }
        public uint MonitorErrorMask { get; set; }
        public long ResponseTimeMs { get; set; }
        public string Message { get; set; }
    }

    public sealed class MiniT400Product
    {
        public uint Code { get; set; }
        public string Name { get; set; }
        public uint PriceKopecks { get; set; }
        /// <summary>
        /// Worked out on every read with decimal division, so it is exact: PriceKopecks 1250 gives
        /// 12.50. There is no setter, so a price is changed through PriceKopecks.
        /// </summary>
        public decimal PriceUah { get { return PriceKopecks / 100m; } }
        public ulong Barcode { get; set; }
        /// <summary>Bit 3 of the additional flags marks a weighted card.</summary>
        public byte AdditionalFlags { get; set; }
        /// <summary>
        /// AdditionalFlags 0x0B is binary 1011, so 0x0B &amp; 0x08 is 8 and IsWeighted is true, and
        /// TaxGroup below is 0x0B &amp; 0x07 = 3. Neither member has a setter, so both change only
        /// through AdditionalFlags, and TaxGroup always lies between 0 and 7.
        /// </summary>
        public bool IsWeighted { get { return (AdditionalFlags & 0x08) != 0; } }
        /// <summary>The low three bits of the additional flags carry the protocol tax group.</summary>
        public int TaxGroup { get { return AdditionalFlags & 0x07; } }
        public int Department { get; set; }
        public long Quantity1000 { get; set; }
    }

    /// <summary>
    /// None is the enum's value 0, so a new MiniT400FiscalizationResult reports FailureScope None
    /// until a caller sets another scope.
    /// </summary>
    public enum MiniT400FailureScope
    {
        None,
        Document,
        DeviceGlobal,
        Uncertain
    }

    /// <summary>
    /// Success, NeedsReview, Blocked and SafeAutoRetry are four separate flags that all start
    /// false. Nothing in the type keeps them consistent with each other or with FailureScope.
    /// </summary>
    public sealed class MiniT400FiscalizationResult
    {
        public bool Success { get; set; }
        public bool NeedsReview { get; set; }
        public bool Blocked { get; set; }
        public bool SafeAutoRetry { get; set; }
        public MiniT400FailureScope FailureScope { get; set; }
        public long SaleId { get; set; }
        public long ReturnId { get; set; }
        /// <summary>
        /// Both receipt numbers stay null until set, which keeps an unset number apart from a real
        /// receipt number 0.
        /// </summary>
        public uint? ReceiptNumberBefore { get; set; }
        public uint? ReceiptNumberAfter { get; set; }
        public int AttemptCount { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// The Norvafen fields are plain values, while ProductId and every Rro field are nullable, so a
    /// row can hold one side with the other left empty. Prices here are decimals, unlike
    /// MiniT400Product, which keeps kopecks in a uint. The local Barcode is text, while RroBarcode
    /// is a number.
    /// </summary>
    public sealed class MiniT400SyncRow
    {
        public bool IsSelected { get; set; }
        public long? ProductId { get; set; }
        public string ProductName { get; set; }
        public string InternalCode { get; set; }
        public string Barcode { get; set; }
        public decimal NorvafenPrice { get; set; }
        public int NorvafenTaxNumber { get; set; }
        public uint? RroCode { get; set; }
        public string RroName { get; set; }
        public decimal? RroPrice { get; set; }
        public int? RroTaxNumber { get; set; }
        public byte? RroAdditionalFlags { get; set; }
        public int? RroDepartment { get; set; }
        public ulong? RroBarcode { get; set; }
        public long? RroQuantity1000 { get; set; }
        public string Status { get; set; }
    }

    public sealed class MiniT400RecoverySummary
    {
        public int InterruptedSales { get; set; }
        public int InterruptedReturns { get; set; }
        public int RecoveredPreflightSales { get; set; }
        public int RecoveredPreflightReturns { get; set; }
        public int PendingSales { get; set; }
        public int PendingReturns { get; set; }
        public int NeedsReviewSales { get; set; }
        public int NeedsReviewReturns { get; set; }
        /// <summary>
        /// Both totals are summed on every read and never stored. PendingSales 2 and PendingReturns
        /// 1 give PendingTotal 3, and NeedsReviewTotal works the same way.
        /// </summary>
        public int PendingTotal { get { return PendingSales + PendingReturns; } }
        public int NeedsReviewTotal { get { return NeedsReviewSales + NeedsReviewReturns; } }
    }

    public sealed class MiniT400ReceiptRecord
    {
        public long Id { get; set; }
        public long SaleId { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Nullable, so a record can exist while either receipt number is still unset.
        /// </summary>
        public long? ReceiptBefore { get; set; }
        public long? ReceiptAfter { get; set; }
        public string Error { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public sealed class MiniT400ReturnReceiptRecord
    {
        public long Id { get; set; }
        public long ReturnId { get; set; }
        public long SaleId { get; set; }
        public string Status { get; set; }
        public long? ReceiptBefore { get; set; }
        public long? ReceiptAfter { get; set; }
        public string Error { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// The sale and return records carry SaleId or ReturnId, but this row carries one LocalId with
    /// a DocumentType string beside it, so a single list can hold rows of both kinds.
    /// </summary>
    public sealed class MiniT400DocumentHistoryRow
    {
        public string DocumentType { get; set; }
        public long LocalId { get; set; }
        public string LocalNumber { get; set; }
        public string Status { get; set; }
        public long? ReceiptBefore { get; set; }
        public long? ReceiptAfter { get; set; }
        public string LastError { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// CurrentReceiptNumber and ConfirmedReceiptNumber are uint? like MiniT400Status, while
    /// ReceiptBefore and ReceiptAfter are long? like the stored receipt records.
    /// </summary>
    public sealed class MiniT400ReconcileResult
    {
        public string DocumentType { get; set; }
        public long LocalId { get; set; }
        public long? ReceiptBefore { get; set; }
        public long? ReceiptAfter { get; set; }
        public uint? CurrentReceiptNumber { get; set; }
        public bool ReceiptOpen { get; set; }
        public bool ConfirmedDone { get; set; }
        public uint? ConfirmedReceiptNumber { get; set; }
        public bool SafeToRetry { get; set; }
        public string Message { get; set; }
    }

    public sealed class MiniT400PriceReconcileResult
    {
        public int Checked { get; set; }
        public int Updated { get; set; }
        public int MissingInRro { get; set; }
        public int PriceDifferences { get; set; }
        public int TaxDifferences { get; set; }
        public int WeightDifferences { get; set; }
    }

    public sealed class MiniT400PurchaseSessionPreviewResult
    {
        public string SessionNumber { get; set; }
        public int Total { get; set; }
        public int Changed { get; set; }
        public int Unchanged { get; set; }
        public int MissingInRro { get; set; }
        public int PriceDifferences { get; set; }
        public int TaxDifferences { get; set; }
        public int WeightDifferences { get; set; }
    }

    public sealed class MiniT400PurchaseSessionSyncResult
    {
        public string SessionNumber { get; set; }
        public int Total { get; set; }
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Unchanged { get; set; }
        public int Processed { get; set; }
    }

    public sealed class MiniT400PortProbeResult
    {
        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public string Parity { get; set; }
        public int StopBits { get; set; }
        public bool Success { get; set; }
        public string Signature { get; set; }
        public uint LastReceiptNumber { get; set; }
        public long ElapsedMs { get; set; }
        public int AttemptCount { get; set; }
        public string FailureKind { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Built on every read. BaudRate 115200, Parity "None" and StopBits 1 give "115200 8N1",
        /// and Parity "Even" with StopBits 2 gives "115200 8E2". Only the first letter of Parity is
        /// used, and a null or empty Parity shows as N. The 8 is written whatever the other values
        /// are.
        /// </summary>
        public string SerialProfile => BaudRate + " 8" + (string.IsNullOrEmpty(Parity) ? "N" : Parity.Substring(0, 1)) + StopBits;
    }

    public sealed class MiniT400CommandErrorState
    {
        public int ErrorNumber { get; set; }
        public uint MonitorErrorMask { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// ExitCode starts at 0 like any int, so a 0 says something only when Started is true.
    /// </summary>
    public sealed class MiniT400DriverRepairResult
    {
        public bool Started { get; set; }
        public bool Completed { get; set; }
        public bool CanceledByUser { get; set; }
        public int ExitCode { get; set; }
        public string Message { get; set; }
    }

    public sealed class MiniT400WindowsDeviceInfo
    {
        public string DeviceId { get; set; }
        public string FriendlyName { get; set; }
        public string PnpStatus { get; set; }
        public string ServiceName { get; set; }
        public string Manufacturer { get; set; }
        public uint ConfigManagerErrorCode { get; set; }
        public bool Present { get; set; }
        public string ComPort { get; set; }
        /// <summary>
        /// HardwareIds and CompatibleIds have no initializer, so they are null until set, unlike
        /// the Devices list of MiniT400WindowsInspection.
        /// </summary>
        public string[] HardwareIds { get; set; }
        public string[] CompatibleIds { get; set; }
        public bool DriverMetadataAvailable { get; set; }
        public bool IsDriverSigned { get; set; }
        public string DriverProvider { get; set; }
        public string DriverSigner { get; set; }
        public string DriverInfName { get; set; }
        public string DriverVersion { get; set; }
        public bool UsesInboxUsbser { get; set; }
        public bool DriverReady { get; set; }
        public string DriverState { get; set; }
    }

    public sealed class MiniT400WindowsInspection
    {
        public DateTime InspectedAt { get; set; }
        public bool IsSupportedWindows { get; set; }
        public string WindowsName { get; set; }
        public string WindowsVersion { get; set; }
        public string InboxUsbserInfPath { get; set; }
        public bool InboxUsbserInfExists { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new inspection can be looped over at once, though the
        /// setter can still store null.
        /// </summary>
        public List<MiniT400WindowsDeviceInfo> Devices { get; set; } = new List<MiniT400WindowsDeviceInfo>();
        public string Error { get; set; }
    }
}
