/*
 * Plain data shapes link cashier sale and return documents to native ПРРО fiscalisation: an inline
 * profile choice, a route state, preflight issues and their result, a product route resolution,
 * stored status records, a status view and a workflow result. State and kind fields are strings
 * compared ordinally, so the derived flags depend on exact spelling and case. The read-only
 * properties derive visibility, permission and display text from those strings, ids and issue
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Models;

public sealed class PrroInlineProfileChoice
{
    public long? FiscalProfileId { get; set; }
    public string? Name { get; set; }
    public string Display { get; set; }
    /// <summary>
    /// A null FiscalProfileId alone marks the choice as inherited; Name and Display play no part in
    /// the test.
    /// </summary>
    public bool IsInherited => FiscalProfileId is null;
}

public sealed class PrroInlineRouteState
{
    public long? FiscalProfileId { get; set; }
    public bool ManagedByOtherProvider { get; set; }
    public string? Description { get; set; }
}

public sealed class PrroCashierFiscalPreflightIssue
{
    public string Code { get; set; }
    public string Message { get; set; }
    public long? ProductId { get; set; }
    public string? ProductName { get; set; }
    public long? FiscalProfileId { get; set; }
    public string? FiscalProfileName { get; set; }
    public string? RouteSource { get; set; }
    public bool CanEditProduct { get; set; }
    public bool CanCaptureMarks { get; set; }

    /// <summary>
    /// With a product name the line reads, for example, "Milk: &lt;message&gt;"; a null, empty or
    /// whitespace name leaves the bare message.
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(ProductName)
        ? Message
        : $"{ProductName}: {Message}";
}

public sealed class PrroCashierFiscalPreflightResult
{
    public string OperationType { get; set; }
    public long StoreId { get; set; }
    /// <summary>
    /// Starting as "NotApplicable" makes a fresh result report Applicable false, and therefore
    /// Allowed false, until State is assigned.
    /// </summary>
    public string State { get; set; } = "NotApplicable";
    public int NativeLines { get; set; }
    public int ForeignLines { get; set; }
    public List<PrroCashierFiscalPreflightIssue> Issues { get; set; } = new();

    public bool Applicable => !string.Equals(State, "NotApplicable", StringComparison.Ordinal);
    /// <summary>
    /// Both conditions are needed: State exactly "Ready" with one issue is blocked, and any other
    /// State string is blocked even with no issues.
    /// </summary>
    public bool Allowed => string.Equals(State, "Ready", StringComparison.Ordinal) && Issues.Count == 0;
    /// <summary>
    /// The branches are checked in order: not applicable first, then allowed, otherwise the blocked
    /// text with the issue count, e.g. "Ready" plus 2 issues gives the blocked message with 2.
    /// </summary>
    public string Summary => !Applicable
        ? "Native ПРРО preflight не застосовується до цього документа."
        : Allowed
            ? "Native ПРРО preflight: готово."
            : $"Native ПРРО preflight заблокував документ: {Issues.Count} зауваж.";

    /// <summary>
    /// An empty list shows a dash; otherwise each issue's Display is prefixed with a bullet and put
    /// on its own line using the platform newline.
    /// </summary>
    public string IssuesDisplay => Issues.Count == 0
        ? "—"
        : string.Join(Environment.NewLine, Issues.Select(x => "• " + x.Display));
}

public sealed class PrroCashierRouteResolution
{
    public long ProductId { get; set; }
    public long? CategoryId { get; set; }
    public long? FiscalProfileId { get; set; }
    public string? RuleSource { get; set; }
}

public sealed class PrroCashierStatusRecord
{
    public string OperationType { get; set; }
    public long SourceDocumentId { get; set; }
    public long? StoreId { get; set; }
    public long? SagaId { get; set; }
    public string ResultKind { get; set; }
    public string WorkflowStatus { get; set; }
    public string? Message { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class PrroCashierStatusView
{
    public string OperationType { get; set; }
    public long SourceDocumentId { get; set; }
    public long? StoreId { get; set; }
    public long? SagaId { get; set; }
    /// <summary>
    /// The "Hidden" default keeps a new view invisible, which also keeps CanOpenRecovery false.
    /// </summary>
    public string Severity { get; set; } = "Hidden";
    public string? Title { get; set; }
    public string? Details { get; set; }
    public string? SagaStatus { get; set; }
    public bool RequiresAttention { get; set; }

    public bool Visible => !string.Equals(Severity, "Hidden", StringComparison.Ordinal);
    /// <summary>
    /// Recovery needs a visible view and both SagaId and StoreId present and positive; a zero or
    /// null in either disables it.
    /// </summary>
    public bool CanOpenRecovery => Visible && SagaId.HasValue && SagaId.Value > 0 && StoreId.HasValue && StoreId.Value > 0;
    /// <summary>
    /// Only the exact string "Return" gives the return label; any other value, including null,
    /// shows the sale label.
    /// </summary>
    public string OperationDisplay => string.Equals(OperationType, "Return", StringComparison.Ordinal)
        ? "Повернення"
        : "Продаж";
}

public sealed class PrroCashierWorkflowResult
{
    public string ResultKind { get; set; } = "NotApplicable";
    public string OperationType { get; set; }
    public long SourceDocumentId { get; set; }
    public long? StoreId { get; set; }
    public long? SagaId { get; set; }
    public string? SagaStatus { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// Only "Prepared" counts as native-managed and only "Attention" as needing attention, so the
    /// default "NotApplicable" leaves both false.
    /// </summary>
    public bool NativeManaged => string.Equals(ResultKind, "Prepared", StringComparison.Ordinal);
    public bool RequiresAttention => string.Equals(ResultKind, "Attention", StringComparison.Ordinal);
}
