/*
 * Produces the per-document fiscal XML header by cloning a profile template. The clone is stamped
 * with the reserved chain slot's local number and previous-XML hash, plus the durable UID and
 * local time. The binder also exposes the shift-gate check for receipt preparation.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
	public static class PrroNativePreparationHeaderBinder
	{
		/// <summary>
		/// Every precondition is checked before cloning, so the template itself is never changed.
		/// The fiscal-number check runs on the clone and therefore reads the template's value.
		/// </summary>
		public static PrroFiscalXmlCoreHeader Bind(PrroFiscalXmlCoreHeader template, PrroNativeChainReservation reservation, Guid documentUid, DateTime documentLocalTime)
		{
			if (template == null) throw new ArgumentNullException("template");
			if (reservation == null) throw new ArgumentNullException("reservation");
			if (reservation.State != "Reserved") throw new InvalidOperationException("Header can be bound only to a Reserved Native PRRO chain slot.");
			if (documentUid == Guid.Empty) throw new InvalidOperationException("Durable document UID is required.");
			if (documentLocalTime == default(DateTime)) throw new InvalidOperationException("Durable document local time is required.");

			PrroFiscalXmlCoreHeader header = template.Clone();
			header.DocumentUid = documentUid;
			header.DocumentLocalTime = documentLocalTime;
			header.LocalNumber = reservation.LocalNumber;
			header.PreviousXmlSha256 = reservation.ExpectedPreviousXmlSha256;
			// Testing is forced to true and Offline to false, whatever the template holds.
			header.Testing = true;
			header.Offline = false;
			if (string.IsNullOrWhiteSpace(header.FiscalNumber)) throw new InvalidOperationException("Fiscal profile/header template has no fiscal number.");
			return header;
		}

		public static void DemandReceiptShift(PrroNativePreparationRequest request, DateTime utcNow)
		{
			if (request == null) throw new ArgumentNullException("request");
			PrroNativeShiftGate gate = PrroNativeShiftPolicy.CanPrepareFiscalReceipt(request.Shift, utcNow);
			// A blocked gate throws with its reason; an allowed gate returns silently.
			if (!gate.Allowed) throw new InvalidOperationException("Native PRRO receipt preparation blocked by shift gate: " + gate.Reason);
		}
	}
}
