/*
 * Validates a book-versus-actual stock pair and flags large corrections as high risk. Evaluate
 * returns an assessment that carries the difference and a readable reason. GetProductKey gives
 * each product one string key, and the preview row derives the stock levels that follow the
 * correction and the purchase.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Result of Evaluate: invalid input sets IsValid false with a message, and otherwise the
    /// difference and risk fields are filled only when the two stocks differ.
    /// </summary>
    public sealed class PurchaseReconciliationAssessment
    {
        public bool IsValid { get; internal set; }
        public string ValidationError { get; internal set; }
        public bool HasReconciliation { get; internal set; }
        public decimal Difference { get; internal set; }
        public bool IsHighRisk { get; internal set; }
        public string RiskReason { get; internal set; }
    }

    /// <summary>Рядок локальної моделі без залежності від wizard-сторінки.</summary>
    public sealed class PurchaseReconciliationPreviewRow
    {
        public string ProductKey { get; set; }
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public string UnitName { get; set; }
        public decimal? BookStockQuantity { get; set; }
        public decimal? ActualStockQuantity { get; set; }
        public decimal Difference { get; set; }
        public decimal CurrentStockQuantity { get; set; }
        public decimal PurchaseQuantity { get; set; }
        public bool IsHighRisk { get; set; }
        public string RiskReason { get; set; }

        /// <summary>Чернетковий залишок після виправлення, але без зміни поточного стану.</summary>
        public decimal AfterReconciliationQuantity => CurrentStockQuantity + Difference;
        /// <summary>
        /// Correction first, then the purchased quantity on top: current 10, difference -3,
        /// purchase 5 gives 12.
        /// </summary>
        public decimal AfterPurchaseQuantity => AfterReconciliationQuantity + PurchaseQuantity;
        /// <summary>
        /// Rows that are not high risk show the milder "check" label.
        /// </summary>
        public string RiskDisplay => IsHighRisk ? "ДУЖЕ ВЕЛИКА" : "Перевірити";
    }

    /// <summary>
    /// Детерміноване правило оцінки коригування залишку: високий ризик має дати
    /// і абсолютний поріг, і відносний розрив одночасно.
    /// </summary>
    public static class PurchaseReconciliationSafetyPolicy
    {
        /// <summary>Абсолютний поріг у базових одиницях.</summary>
        public const decimal AbsoluteHighRiskThreshold = 50m;
        /// <summary>Облік у п’ять разів менший за фактичну зміну особливо підозрілий.</summary>
        public const decimal RelativeHighRiskMultiplier = 5m;

        /// <summary>
        /// The checks run in order: a negative actual stock is rejected, then an actual stock
        /// without a book stock. A missing actual stock, or one equal to book, is valid with no
        /// reconciliation.
        /// </summary>
        public static PurchaseReconciliationAssessment Evaluate(decimal? bookStockQuantity,
            decimal? actualStockQuantity, string unitName)
        {
            var result = new PurchaseReconciliationAssessment { IsValid = true };
            // A blank unit name falls back to "шт" in the risk message.
            string unit = string.IsNullOrWhiteSpace(unitName) ? "шт" : unitName.Trim();
            if (actualStockQuantity.HasValue && actualStockQuantity.Value < 0)
            {
                result.IsValid = false;
                result.ValidationError = "Фактичний залишок не може бути від’ємним.";
                return result;
            }
            if (actualStockQuantity.HasValue && !bookStockQuantity.HasValue)
            {
                result.IsValid = false;
                result.ValidationError = "Не можна застосувати фактичний залишок без облікового знімка.";
                return result;
            }
            if (!actualStockQuantity.HasValue || !bookStockQuantity.HasValue
                || actualStockQuantity.Value == bookStockQuantity.Value)
                return result;

            result.HasReconciliation = true;
            result.Difference = actualStockQuantity.Value - bookStockQuantity.Value;
            decimal delta = Math.Abs(result.Difference);
            // Book stock under 1 in magnitude counts as 1, so a near-zero book stock does not make
            // the relative test trivially true.
            decimal denominator = Math.Max(Math.Abs(bookStockQuantity.Value), 1m);
            // Both tests must pass. Book 2, actual 60 gives delta 58, which is at least 50 and at
            // least 5×2=10, so it is high risk. Book 20, actual 80 gives delta 60, which is under
            // 5×20=100, so it is not.
            result.IsHighRisk = delta >= AbsoluteHighRiskThreshold
                && delta >= RelativeHighRiskMultiplier * denominator;
            if (result.IsHighRisk)
                result.RiskReason = "Зміна " + FormatSigned(result.Difference) + " " + unit
                    + " одночасно перевищує " + AbsoluteHighRiskThreshold.ToString("0.###", CultureInfo.CurrentCulture)
                    + " " + unit + " і у " + RelativeHighRiskMultiplier.ToString("0.###", CultureInfo.CurrentCulture)
                    + " разів більша за обліковий залишок.";
            return result;
        }

        public static string GetProductKey(long productId, string internalCode)
        {
            // A positive id wins. Otherwise the trimmed, upper-cased code is used, so id 0 with "
            // ab1 " gives "code:AB1", and a null code gives "code:". The prefixes keep id keys and
            // code keys apart.
            if (productId > 0) return "product:" + productId.ToString(CultureInfo.InvariantCulture);
            return "code:" + (internalCode ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>Явний знак для аудиту та діалогів: +10, -3, 0.</summary>
        public static string FormatSigned(decimal value) =>
            value.ToString("+0.###;-0.###;0", CultureInfo.CurrentCulture);
    }
}
