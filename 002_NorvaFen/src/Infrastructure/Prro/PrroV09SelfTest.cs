/*
 * Runs fixed in-memory assertions against PrroCashierWorkflowPolicy: when native cashier
 * processing may be attempted, which sale routing plans pass, and when an original sale record may
 * own and allow a return. Each check goes through Require, so the first failure throws
 * InvalidOperationException with a prefixed message. Returning normally means every check passed.
 * Only literal objects are built; nothing is read or stored.
 */
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro;

/// <summary>
/// Автономний smoke двигуна ПРРО v0.9 без окремого тестового проєкту.
/// Не відкриває Express ключ, не виконує операцію, не реєструє касу і не торкається фіскальних записів.
/// </summary>
public static class PrroV09SelfTest
{
    public static void Run()
    {
        // Across these four cases, either of the first two flags blocks the attempt, and the third
        // flag must be true.
        Require(!PrroCashierWorkflowPolicy.CanAttemptNative(true, false, true),
            "CheckBox ownership must block native cashier auto-saga.");
        Require(!PrroCashierWorkflowPolicy.CanAttemptNative(false, true, true),
            "MINI-T400 ownership must block native cashier auto-saga.");
        Require(!PrroCashierWorkflowPolicy.CanAttemptNative(false, false, false),
            "No native profile must be NotApplicable.");
        Require(PrroCashierWorkflowPolicy.CanAttemptNative(false, false, true),
            "Operational native profile must allow local auto-saga attempt.");

        var nativePlan = new FiscalRoutingPlan
        {
            Legs = new System.Collections.Generic.List<FiscalLegPlan>
            {
                new()
                {
                    ProviderType = "NorvaFenPRRO",
                    FiscalNumber = "TEST-FN",
                    FiscalProfileId = 1,
                    LegalEntityId = 1
                }
            }
        };
        // ValidateSalePlan signals acceptance with null and rejection with a non-blank message.
        Require(PrroCashierWorkflowPolicy.ValidateSalePlan(nativePlan) == null,
            "Valid all-native plan was rejected.");

        var mixedPlan = new FiscalRoutingPlan
        {
            Legs = new System.Collections.Generic.List<FiscalLegPlan>
            {
                new() { ProviderType = "NorvaFenPRRO", FiscalNumber = "TEST-FN", FiscalProfileId = 1, LegalEntityId = 1 },
                new() { ProviderType = "Checkbox", FiscalNumber = "LEGACY", FiscalProfileId = 2, LegalEntityId = 2 }
            }
        };
        // One native leg next to a leg with another provider type must be rejected.
        Require(!string.IsNullOrWhiteSpace(PrroCashierWorkflowPolicy.ValidateSalePlan(mixedPlan)),
            "Mixed provider plan must be fail-closed.");

        var missingNumberPlan = new FiscalRoutingPlan
        {
            Legs = new System.Collections.Generic.List<FiscalLegPlan>
            {
                new() { ProviderType = "NorvaFenPRRO", FiscalNumber = "", FiscalProfileId = 1, LegalEntityId = 1 }
            }
        };
        // An empty fiscal number on a native leg must be rejected.
        Require(!string.IsNullOrWhiteSpace(PrroCashierWorkflowPolicy.ValidateSalePlan(missingNumberPlan)),
            "Missing fiscal number must block auto-saga.");

        // A null original record must never grant ownership.
        Require(!PrroCashierWorkflowPolicy.OriginalSaleCanOwnNativeReturn(null),
            "Return must not invent native ownership without original sale saga.");
        Require(PrroCashierWorkflowPolicy.OriginalSaleCanOwnNativeReturn(new PrroPaymentFiscalSagaRecord
        {
            OperationType = "Sale"
        }), "Original native sale saga must own the return route.");
        // Status decides readiness: "AwaitFiscal" is refused and "Completed" is accepted.
        Require(!PrroCashierWorkflowPolicy.OriginalSaleIsReadyForReturn(new PrroPaymentFiscalSagaRecord
        {
            OperationType = "Sale",
            Status = "AwaitFiscal"
        }), "Unfinished native sale saga must block a return before local accounting commit.");
        Require(PrroCashierWorkflowPolicy.OriginalSaleIsReadyForReturn(new PrroPaymentFiscalSagaRecord
        {
            OperationType = "Sale",
            Status = "Completed"
        }), "Only Completed native sale saga may allow a return.");
    }

    private static void Require(bool condition, string message)
    {
        // All failure messages share one prefix so they are easy to pick out in logs.
        if (!condition) throw new System.InvalidOperationException("PRRO v0.9 self-test failed: " + message);
    }
}
