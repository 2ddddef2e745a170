/*
 * Validates a mapping from a NorvaFen payment type to a pay form for one fiscal profile and
 * returns a trimmed copy. The reviewed-default check runs the same validation first. It then pins
 * the Cash and Card rows to fixed codes and names and rejects Debt outright.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
	public static class PrroNativePaymentMappingPolicy
	{
		/// <summary>
		/// Returns a new instance and leaves the input untouched. Text fields are trimmed before
		/// their length limits apply, so '  Cash ' passes as 'Cash' while an all-space name fails
		/// as empty.
		/// </summary>
		public static PrroNativePaymentMapping NormalizeAndValidate(PrroNativePaymentMapping value)
		{
			if (value == null) throw new ArgumentNullException("value");
			if (value.FiscalProfileId <= 0L) throw new InvalidOperationException("FiscalProfileId is invalid.");

			string norvafenType = (value.NorvafenPaymentType ?? string.Empty).Trim();
			string payFormName = (value.PayFormName ?? string.Empty).Trim();
			string source = (value.Source ?? string.Empty).Trim();

			if (norvafenType.Length == 0 || norvafenType.Length > 32) throw new InvalidOperationException("NorvaFen payment type is invalid.");
			if (payFormName.Length == 0 || payFormName.Length > 64) throw new InvalidOperationException("PAYFORMNM is invalid.");
			// The range is inclusive: 0 and 9999 pass, while -1 and 10000 throw.
			if (value.PayFormCode < 0 || value.PayFormCode > 9999) throw new InvalidOperationException("PAYFORMCD is outside safety range.");
			if (source.Length == 0 || source.Length > 128) throw new InvalidOperationException("Payment mapping source is invalid.");

			return new PrroNativePaymentMapping
			{
				FiscalProfileId = value.FiscalProfileId,
				NorvafenPaymentType = norvafenType,
				PayFormCode = value.PayFormCode,
				PayFormName = payFormName,
				IsEnabled = value.IsEnabled,
				Revision = value.Revision,
				Source = source,
				UpdatedAtUtc = value.UpdatedAtUtc
			};
		}

		public static void DemandReviewedDefault(PrroNativePaymentMapping value)
		{
			PrroNativePaymentMapping normalized = NormalizeAndValidate(value);
			// Comparisons are ordinal and case-sensitive after trimming, so only the exact type
			// strings Cash, Card and Debt trigger these rules. Any other type passes once
			// validation succeeds.
			if (normalized.NorvafenPaymentType == "Cash" && (normalized.PayFormCode != 0 || normalized.PayFormName != "ГОТІВКА")) throw new InvalidOperationException("Reviewed Cash mapping drifted.");
			if (normalized.NorvafenPaymentType == "Card" && (normalized.PayFormCode != 1 || normalized.PayFormName != "КАРТКА")) throw new InvalidOperationException("Reviewed Card mapping drifted.");
			if (normalized.NorvafenPaymentType == "Debt") throw new InvalidOperationException("Debt has no reviewed Native PRRO payment mapping in v0.50.");
		}
	}
}
