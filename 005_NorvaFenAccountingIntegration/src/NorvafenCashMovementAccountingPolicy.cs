/*
 * Classifies cash-movement type strings by exact, case-sensitive match. Sale, Return and
 * DebtPayment are already covered by their own business events, while CashIn, CashOut and
 * Correction need a manual accounting choice. Any other value, including null, returns false from
 * both methods.
 */
namespace NorvaFen.Accounting.Integration
{
    public static class NorvafenCashMovementAccountingPolicy
    {
        public static bool IsAlreadyRepresentedByPrimaryBusinessEvent(
            string movementType)
        {
            return movementType=="Sale"||movementType=="Return"||
                movementType=="DebtPayment";
        }
        public static bool RequiresManualAccountingClassification(
            string movementType)
        {
            return movementType=="CashIn"||movementType=="CashOut"||
                movementType=="Correction";
        }
    }
}
