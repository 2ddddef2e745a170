/*
 * Runs the native cashier workflow for sales and returns, gated by the "native-prro" module
 * switch. Each After* call delegates to a fresh PrroCashierWorkflowService, logs results that need
 * attention, saves the outcome through PrroCashierStatusRecorder and returns it. Exceptions from
 * the service become an Attention result, so callers get a result object after their local commit
 * instead of an exception. DemandCanPostReturn is meant to run before a return is posted, and it
 * lets the service's exception reach the caller.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Один UI-adjacent канал для існуючих Sales/SalesReturns. Він запускає
    /// native saga лише після локального commit і не торкається
    /// CheckBox/MINI-T400ME ownership. Відмова bridge не відкочує фінансовий
    /// commit, а повертає результат Attention.
    /// </summary>
    public static class PrroCashierWorkflowAutoBridge
    {
        public static PrroCashierWorkflowResult AfterSaleCommitted(Sale sale, bool legacyCheckBoxQueued,
            bool miniT400Queued)
        {
            // When the module is off, a NotApplicable result is returned and no status is saved. A
            // null sale is reported with source id 0.
            if (!ModuleRuntime.IsEnabled("native-prro"))
                return Disabled("Sale", sale?.Id ?? 0);
            try
            {
                var result = new PrroCashierWorkflowService().AfterSaleCommitted(sale, legacyCheckBoxQueued, miniT400Queued);
                // The result is still returned normally. Its message is wrapped in an exception so
                // it can go through the same Log path as real failures.
                if (result != null && result.RequiresAttention)
                    Log("native-prro-cashier-sale", new InvalidOperationException(result.Message));
                PrroCashierStatusRecorder.TrySave(result);
                return result;
            }
            catch (Exception ex)
            {
                // The log is written before the status is saved, so the failure is recorded even
                // if saving the Attention result fails silently.
                Log("native-prro-cashier-sale", ex);
                var attention = Attention("Sale", sale?.Id ?? 0, ex);
                PrroCashierStatusRecorder.TrySave(attention);
                return attention;
            }
        }

        /// <summary>
        /// There is no try/catch here, unlike the After* methods, so an InvalidOperationException
        /// from the service reaches the caller and stops the return.
        /// </summary>
        public static void DemandCanPostReturn(long originalSaleId, bool legacyCheckBoxQueued, bool miniT400Queued)
        {
            if (!ModuleRuntime.IsEnabled("native-prro"))
                return;
            new PrroCashierWorkflowService().DemandCanPostReturn(originalSaleId, legacyCheckBoxQueued, miniT400Queued);
        }

        public static PrroCashierWorkflowResult AfterReturnCommitted(SaleReturn saleReturn, bool legacyCheckBoxQueued,
            bool miniT400Queued)
        {
            if (!ModuleRuntime.IsEnabled("native-prro"))
                return Disabled("Return", saleReturn?.Id ?? 0);
            try
            {
                var result = new PrroCashierWorkflowService().AfterReturnCommitted(saleReturn, legacyCheckBoxQueued, miniT400Queued);
                if (result != null && result.RequiresAttention)
                    Log("native-prro-cashier-return", new InvalidOperationException(result.Message));
                PrroCashierStatusRecorder.TrySave(result);
                return result;
            }
            catch (Exception ex)
            {
                Log("native-prro-cashier-return", ex);
                var attention = Attention("Return", saleReturn?.Id ?? 0, ex);
                PrroCashierStatusRecorder.TrySave(attention);
                return attention;
            }
        }

        private static PrroCashierWorkflowResult Attention(string operation, long sourceId, Exception ex)
        {
            // Falls back to a fixed text when ex is null. The final message states that the local
            // document is already saved, so the user knows nothing was rolled back.
            string detail = ex?.Message ?? "Невідома помилка native cashier bridge.";
            return new PrroCashierWorkflowResult
            {
                ResultKind = "Attention",
                OperationType = operation,
                SourceDocumentId = sourceId,
                Message = "Локальний документ уже збережено, але native saga потребує уваги: " + detail
            };
        }

        private static PrroCashierWorkflowResult Disabled(string operation, long sourceId) =>
            new PrroCashierWorkflowResult
            {
                ResultKind = "NotApplicable",
                OperationType = operation,
                SourceDocumentId = sourceId,
                Message = "Native ПРРО вимкнено або не дозволено ліцензією."
            };

        private static void Log(string area, Exception ex)
        {
            // Failures while logging are swallowed, so a broken diagnostics sink cannot turn an
            // already committed sale or return into an exception.
            try { DiagnosticsService.WriteOperationalLog(area, ex); }
            catch { }
        }
    }
}
