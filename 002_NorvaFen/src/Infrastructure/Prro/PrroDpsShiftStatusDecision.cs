/*
 * Names three shift status outcomes; Blocked is zero, so it is the default.
 */
namespace NorvaFen.Infrastructure.Prro
{
    internal enum PrroDpsShiftStatusDecision
    {
        Blocked = 0,
        ConfirmedClosed = 1,
        AlreadyOpenBySameSigner = 2
    }
}
