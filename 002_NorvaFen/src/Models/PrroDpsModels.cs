/*
 * Data shapes for exchange with the DPS endpoint and for signing: connection settings, the check
 * envelope sent and the responses received, register and operator info, the KEP signature result,
 * a prepared document before signing, per-profile runtime state, and a log record for each
 * exchange attempt. Each response type treats StatusCode 1 as success and every other code as
 * failure. The prepared document holds its XML as raw bytes with a separate encoding name
 * defaulting to windows-1251, and RequireTimeStamp defaults to true.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Models;

public sealed class PrroDpsSettings
{
    public string Environment { get; set; }
    public string Host { get; set; }
    public int Port { get; set; }
    /// <summary>
    /// Twenty seconds applies when the setting is not assigned.
    /// </summary>
    public int DeadlineSeconds { get; set; } = 20;
    /// <summary>
    /// Joins host and port only, e.g. host "h" and port 3000 give "h:3000", with no scheme.
    /// </summary>
    public string EndpointDisplay => Host + ":" + Port;
}

public sealed class PrroDpsCheckEnvelope
{
    public string FiscalNumber { get; set; }

    public long DateTimeValue { get; set; }

    public byte[] SignedCheck { get; set; }
    public int LocalNumber { get; set; }

    public int CheckType { get; set; }

    public string? OfflineId { get; set; }
    public string? CancelId { get; set; }
}

public sealed class PrroDpsCheckResponse
{
    public string Id { get; set; }
    public int StatusCode { get; set; }
    public byte[]? IdSign { get; set; }
    public byte[]? DataSign { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Only code 1 is success, so an unfilled response with the default 0 reads as failed.
    /// </summary>
    public bool IsSuccess => StatusCode == 1;
}

public sealed class PrroDpsStatusResponse
{
    public bool OpenShift { get; set; }
    public bool Online { get; set; }
    public string LastSigner { get; set; }
    public int StatusCode { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// The same single-code success rule as the check response; a default StatusCode reads as
    /// failed.
    /// </summary>
    public bool IsSuccess => StatusCode == 1;
}

public sealed class PrroDpsOperatorInfo
{
    public string Serial { get; set; }
    public int Status { get; set; }
    public bool Senior { get; set; }
    public string Name { get; set; }
}

public sealed class PrroDpsRroInfoResponse
{
    public int StatusCode { get; set; }
    public int RroStatus { get; set; }
    public bool OpenShift { get; set; }
    public bool Online { get; set; }
    public string LastSigner { get; set; }
    public string Name { get; set; }
    public string TradeObjectName { get; set; }
    public string Address { get; set; }
    public bool SingleTax { get; set; }
    public bool OfflineAllowed { get; set; }
    public int AdditionalOfflineNumbers { get; set; }
    public string VatNumber { get; set; }
    public string TaxNumber { get; set; }
    public int LocalCashRegisterNumber { get; set; }
    public string TaxpayerName { get; set; }
    public List<PrroDpsOperatorInfo> Operators { get; set; } = new();
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Success again means StatusCode 1 only; the descriptive fields and Operators list are read by
    /// this property no further.
    /// </summary>
    public bool IsSuccess => StatusCode == 1;
}

public sealed class PrroKepSignatureResult
{
    public byte[] SignedData { get; set; }
    public string PublicKeyId { get; set; }
    public string CertificateSerial { get; set; }
    public bool TimeStampApplied { get; set; }
}

public sealed class PrroPreparedFiscalDocument
{
    public byte[] XmlBytes { get; set; }

    [Obsolete("Use XmlBytes. Electronic Cabinet XML is not UTF-8.")]
    public byte[] XmlUtf8 { get => XmlBytes; set => XmlBytes = value; }

    /// <summary>
    /// Bytes in XmlBytes must be decoded with this encoding name; the default is windows-1251.
    /// </summary>
    public string XmlEncodingName { get; set; } = "windows-1251";

    /// <summary>
    /// Defaults to true, so a prepared document asks for a time stamp unless this is cleared.
    /// </summary>
    public bool RequireTimeStamp { get; set; } = true;

    public int LocalNumber { get; set; }

    public long DateTimeValue { get; set; }

    public int CheckType { get; set; }

    public int? ServiceDocumentType { get; set; }

    public string? PreviousCheckHash { get; set; }
    public string? ChainHashForNextDocument { get; set; }
    public string? OfflineId { get; set; }
    public string? CancelId { get; set; }
}

public sealed class PrroDpsProfileRuntimeState
{
    public long FiscalProfileId { get; set; }
    public string Environment { get; set; }
    public string EndpointHost { get; set; }
    public int EndpointPort { get; set; }
    public bool ShiftOpen { get; set; }
    public int NextLocalNumber { get; set; }
    public string? SignerPublicKeyId { get; set; }
    public string? LastDpsDocumentId { get; set; }
    public string? LastCheckHash { get; set; }
    public DateTime? LastStatusSyncAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class PrroDpsExchangeRecord
{
    public long Id { get; set; }
    public long? JobId { get; set; }
    public long FiscalProfileId { get; set; }
    public int AttemptNumber { get; set; }
    public string OperationName { get; set; }
    public int? LocalNumber { get; set; }
    public string? RequestSha256 { get; set; }
    public string? SignedSha256 { get; set; }
    public string? DpsId { get; set; }
    public int? DpsStatusCode { get; set; }
    public string? DpsError { get; set; }
    public string DeliveryState { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? ResponseAt { get; set; }
}
