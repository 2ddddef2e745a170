/*
 * Throws unless a submission is in the exact Prepared state, has no send attempts, has a valid XML
 * hash and has a complete identity.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
	public static class PrroNativeSigningPolicy
	{
		public static void DemandCanSign(PrroNativeSubmissionSnapshot submission)
		{
			if (submission == null) throw new ArgumentNullException("submission");
			if (!string.Equals(submission.State, "Prepared", StringComparison.Ordinal))
				throw new InvalidOperationException("Only durable Prepared Native PRRO submission can be signed.");
			if (submission.SendAttemptCount != 0) throw new InvalidOperationException("Prepared submission unexpectedly has a send attempt.");
			if (!PrroTransportHandoffPolicy.IsSha256(submission.XmlSha256)) throw new InvalidOperationException("Prepared submission XML SHA-256 is invalid.");
			// A LocalNumber of zero is accepted and only negative numbers fail, whereas both ids
			// must be positive.
			if (submission.FiscalProfileId <= 0L || submission.FiscalJobId <= 0L || submission.LocalNumber < 0)
				throw new InvalidOperationException("Prepared submission identity is incomplete.");
		}
	}
}
