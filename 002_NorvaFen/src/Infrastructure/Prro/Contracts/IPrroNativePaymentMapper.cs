/*
 * Contract that turns a payment type string and amount, for a given profile and row number, into a
 * receipt payment.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroNativePaymentMapper
    {
        PrroFiscalReceiptPayment Map(long fiscalProfileId, int rowNumber, string norvafenPaymentType, decimal amount);
    }
}
