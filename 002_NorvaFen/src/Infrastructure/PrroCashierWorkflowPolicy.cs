/*
 * Decides when the cashier flow may hand a document to the native PRRO saga, and how the outcome
 * is shown to the cashier. CanAttemptNative and ValidateSalePlan gate a sale, and the two
 * original-sale checks gate a return on the saga of its sale. PrroCashierStatusPolicy builds the
 * banner view from the saga when one exists, and otherwise from the recorded bridge result.
 * PrroCashierStatusRecorder saves a workflow result and swallows any error from doing so.
 */
using System;
using System.Linq;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>When the cashier bridge may hand a document to the native PRRO saga.</summary>
    public static class PrroCashierWorkflowPolicy
    {
        /// <summary>
        /// Legs are compared to this value ordinally, so a provider type that differs only in
        /// letter case counts as a foreign provider.
        /// </summary>
        public const string NativeProviderType = "NorvaFenPRRO";

        /// <summary>A legacy CheckBox or MINI-T400 owner always wins; otherwise a native profile is needed.</summary>
        public static bool CanAttemptNative(bool checkBoxOwned, bool externalDeviceOwned, bool hasOperationalNativeProfile)
        {
            // Example: with no legacy owner and an operational profile the result is true; if
            // either legacy owner is set, it is false whatever the profile.
            return !checkBoxOwned && !externalDeviceOwned && hasOperationalNativeProfile;
        }

        /// <summary>Null when every leg goes to a native profile with a fiscal number; else the reason.</summary>
        public static string ValidateSalePlan(FiscalRoutingPlan plan)
        {
            // The checks run in order and the first failing one supplies the message, so routing
            // errors are reported before an empty plan.
            if (plan == null) return "Фіскальний план продажу не побудовано.";
            // All routing errors are joined with single spaces into one message.
            if (plan.Errors.Count > 0) return string.Join(" ", plan.Errors);
            if (plan.Legs.Count == 0) return "Фіскальний план продажу не містить жодної частини.";
            // Even one non-native leg makes the whole plan count as mixed, and it is refused.
            if (plan.Legs.Any(x => !string.Equals(x.ProviderType, NativeProviderType, StringComparison.Ordinal)))
                return "Продаж розподіляється між native ПРРО та іншим фіскальним провайдером. Native auto-saga не запускається для змішаного плану.";
            if (plan.Legs.Any(x => string.IsNullOrWhiteSpace(x.FiscalNumber)))
                return "Для native ПРРО профілю не вказано фіскальний номер.";
            // Ids must be positive; zero or a negative id is treated as having no profile or legal
            // entity.
            if (plan.Legs.Any(x => x.FiscalProfileId <= 0 || x.LegalEntityId <= 0))
                return "Фіскальна частина продажу не має профілю або суб'єкта господарювання.";
            return null;
        }

        public static bool OriginalSaleCanOwnNativeReturn(PrroPaymentFiscalSagaRecord originalSaleSaga)
        {
            // Only a saga whose operation type is exactly "Sale" can own a native return; a null
            // saga gives false.
            return originalSaleSaga != null && string.Equals(originalSaleSaga.OperationType, "Sale", StringComparison.Ordinal);
        }

        public static bool OriginalSaleIsReadyForReturn(PrroPaymentFiscalSagaRecord originalSaleSaga)
        {
            // Being ready also needs the status to be exactly "Completed"; any other status, such
            // as NeedsReview, blocks the return.
            return OriginalSaleCanOwnNativeReturn(originalSaleSaga)
                && string.Equals(originalSaleSaga.Status, "Completed", StringComparison.Ordinal);
        }
    }

    /// <summary>The cashier's banner for one document: from its saga when there is one, else from the bridge result.</summary>
    public static class PrroCashierStatusPolicy
    {
        public static PrroCashierStatusView Build(string operationType, long sourceDocumentId, PrroCashierStatusRecord record, PrroPaymentFiscalSagaRecord saga)
        {
            // Store, saga id and status are taken from the saga first and fall back to the record;
            // when both are null, they stay null.
            var view = new PrroCashierStatusView
            {
                OperationType = operationType,
                SourceDocumentId = sourceDocumentId,
                StoreId = saga?.StoreId ?? record?.StoreId,
                SagaId = saga?.Id ?? record?.SagaId,
                SagaStatus = saga?.Status ?? record?.WorkflowStatus
            };
            // When a saga is present it decides the whole banner, and the record's result kind is
            // ignored.
            if (saga != null)
            {
                switch (saga.Status)
                {
                    case "Completed":
                        view.Severity = "Success";
                        view.Title = "Native ПРРО: документ фіскалізовано";
                        break;
                    case "NeedsReview":
                    case "AcquiringAttention":
                    case "FiscalAttention":
                    case "RefundAttention":
                    case "CompensationAttention":
                        view.Severity = "Error";
                        view.RequiresAttention = true;
                        view.Title = "Native ПРРО: потрібна перевірка";
                        break;
                    case "Cancelled":
                    case "Compensated":
                        view.Severity = "Warning";
                        view.Title = "Native ПРРО: документ скасовано";
                        break;
                    // Any other status, including in-progress ones, is shown as Info with the
                    // saga's own display text.
                    default:
                        view.Severity = "Info";
                        view.Title = "Native ПРРО: " + saga.StatusDisplay;
                        break;
                }
                // Details prefer the last error, then the last transition note, then the status
                // display.
                view.Details = saga.LastError ?? saga.LastTransitionNote ?? saga.StatusDisplay;
                return view;
            }
            // Without a saga or a record, the view carries only the operation type and the
            // document id, with no severity or title.
            if (record == null) return view;
            switch (record.ResultKind)
            {
                case "Attention":
                    view.Severity = "Error";
                    view.RequiresAttention = true;
                    view.Title = "Native ПРРО: документ потребує уваги";
                    break;
                case "Prepared":
                    view.Severity = "Info";
                    view.Title = "Native ПРРО: сагу підготовлено";
                    break;
                default:
                    // Legacy channels, documents without a native profile and a disabled bridge
                    // show no native banner.
                    return view;
            }
            // Details come from the bridge's message for both Attention and Prepared results.
            view.Details = record.Message;
            return view;
        }
    }

    public static class PrroCashierStatusRecorder
    {
        /// <summary>Saving the banner state never fails the cashier's document.</summary>
        public static void TrySave(PrroCashierWorkflowResult result)
        {
            if (result == null) return;
            // The empty catch hides every error, including one from building the repository, so a
            // failed save leaves no banner state and no log entry.
            try { new PrroCashierStatusRepository().Save(result); }
            catch { }
        }
    }
}
