using System;

namespace NorvaFen.Infrastructure.Prro
{
	/// <summary>
	/// Консервативне відновлення до fiscal XSD transport work. Воно НЕ відкриває KEP/mTLS
	/// і не продовжує наступний номер після crash: Reserved без durable signed submission
	/// стає NotAccepted, бо encrypted data/signature/network ще могли не існувати.
	/// Після Prepared неможливо знати, чи сервер розглянув попередню спробу XML, тому номер
	/// залишається споженим і далі тільки NeedsReview/status-query, ніколи silent resend з тим самим номером.
	/// </summary>
	public sealed class PrroNativePreparationRecoveryService
	{
		private readonly NorvaFen.Data.PrroNativeChainRepository _chain;
		private readonly NorvaFen.Data.PrroNativeSubmissionRepository _submissions;

		public PrroNativePreparationRecoveryService(NorvaFen.Data.PrroNativeChainRepository chain, NorvaFen.Data.PrroNativeSubmissionRepository submissions)
		{
			_chain = chain ?? throw new ArgumentNullException("chain");
			_submissions = submissions ?? throw new ArgumentNullException("submissions");
		}

		public string RecoverFiscalJob(long fiscalJobId, DateTime utcNow)
		{
			PrroNativeChainReservation reservation = _chain.GetByJob(fiscalJobId);
			PrroNativeSubmissionSnapshot submission = _submissions.GetByJob(fiscalJobId);
			// Each branch only marks state or reports. None of them re-sends or reserves a new
			// number.
			if (reservation == null && submission == null) return "Nothing to recover.";
			if (reservation == null && submission != null) return "NeedsReview: durable submission exists without chain reservation.";
			if (reservation != null && submission == null)
			{
				if (reservation.State == "Reserved")
				{
					// A Reserved slot with no submission is closed as NotAccepted. Its number is
					// not reused, so the next job gets a new number.
					_chain.ConfirmNotAccepted(fiscalJobId, "Startup recovery: reservation existed but no durable submission/sign/network exists.", utcNow);
					return "Recovered safely: Reserved -> NotAccepted; local number remains consumed.";
				}
				return "NeedsReview: chain reservation state=" + reservation.State + " but durable submission is missing.";
			}
			// Previous-hash comparison treats null as empty and ignores case, so null vs "" or
			// upper vs lower hex do not count as a mismatch.
			if (submission.FiscalProfileId != reservation.FiscalProfileId || submission.LocalNumber != reservation.LocalNumber
				|| !string.Equals(submission.PreviousXmlSha256 ?? string.Empty, reservation.ExpectedPreviousXmlSha256 ?? string.Empty, StringComparison.OrdinalIgnoreCase))
				return "NeedsReview: submission/chain durable identity mismatch.";
			// Repairs only when the submission holds a valid hash. The chain then takes the
			// submission's hash, not a recomputed one.
			if (reservation.State == "Reserved" && submission.State == "Prepared" && PrroTransportHandoffPolicy.IsSha256(submission.XmlSha256))
			{
				// Durable submission уже є local artifact; помилка могла статись між MarkPrepared(submission)
				// і MarkPrepared(chain). Відновлюємо з того самого durable snapshot без зміни номера.
				_chain.MarkPrepared(fiscalJobId, submission.XmlSha256, utcNow);
				return "Recovered safely: durable Prepared submission repaired Reserved chain slot to Prepared.";
			}
			if (reservation.State == "Prepared" && submission.State == "Prepared" && string.Equals(reservation.PreparedXmlSha256, submission.XmlSha256, StringComparison.OrdinalIgnoreCase))
				return "Already consistent.";
			return "NeedsReview: no automatic local preparation recovery rule for chain=" + reservation.State + ", submission=" + submission.State + ".";
		}
	}
}
