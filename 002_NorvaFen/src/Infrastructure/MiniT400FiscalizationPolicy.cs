/*
 * Decides whether sales must go through the fiscal register, whether the tenders of a sale or a
 * return can be sent to it, and which protocol code each payment type gets. Only Cash, Card and
 * Debt have codes; ToProtocolPaymentType throws for any other name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public static class MiniT400FiscalizationPolicy
    {
        public static bool IsRequired(MiniT400Settings settings)
        {
            // Null settings mean fiscalization is off.
            return settings != null && settings.Enabled && settings.FiscalizeSales;
        }

        /// <summary>Cash and card are sent as they are; any other positive tender is unsupported.</summary>
        public static bool HasUnsupportedPayment(IEnumerable<Payment> payments)
        {
            return (payments ?? Enumerable.Empty<Payment>()).Any(x => IsUnsupported(x.PaymentType, x.Amount));
        }

        public static bool HasUnsupportedPayment(IEnumerable<ReturnPayment> payments)
        {
            return (payments ?? Enumerable.Empty<ReturnPayment>()).Any(x => IsUnsupported(x.PaymentType, x.Amount));
        }

        private static bool IsUnsupported(string paymentType, decimal amount)
        {
            // Amounts at or below 0.004 count as zero, so a 0.00 line of any type passes while
            // 0.005 of Debt does not; names compare case-sensitively, so "cash" counts as
            // unsupported.
            return amount > 0.004m && paymentType != "Cash" && paymentType != "Card";
        }

        public static int ToProtocolPaymentType(string paymentType, MiniT400Settings settings)
        {
            switch (paymentType)
            {
                case "Cash": return 0;
                case "Card": return 2;
                case "Debt": return settings.DebtPaymentType;
                default: throw new InvalidOperationException("Тип оплати «" + paymentType + "» не зіставлений з MINI-T400ME.");
            }
        }
    }
}
