/*
 * Defines the fixed vocabulary for physical validation evidence: three states and ten codes, split
 * into a global set and a per-profile set. It also provides an evidence record, a readiness
 * summary, and static normalizers that turn free-form input into canonical scope, code, state,
 * hash and summary values. The normalizers trim and upper-case text (the hash is lower-cased
 * instead) and throw on anything outside the vocabulary, so normalized values can be compared with
 * plain ordinal equality.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Infrastructure.Prro
{
	/// <summary>
	/// Явні стани evidence для admin/field validation. Нема мовчазного success.
	/// </summary>
	public static class PrroNativePhysicalEvidenceStates
	{
		public const string Pass = "PASS";
		public const string Fail = "FAIL";
		public const string NeedsReview = "NEEDS_REVIEW";

		public static bool IsKnown(string value)
		{
			// This is an exact ordinal match, so input must already be upper-cased; NormalizeState
			// does that, turning ' pass ' into PASS, which is accepted.
			return value == Pass || value == Fail || value == NeedsReview;
		}
	}

	public static class PrroNativePhysicalEvidenceCodes
	{
		public const string WindowsReleaseX86Build = "WINDOWS_RELEASE_X86_BUILD";
		public const string SelfTestThrough02BH = "SELFTEST_THROUGH_02BH";
		public const string SqliteRuntime = "SQLITE_RUNTIME";
		public const string OfficialXsdBundle = "OFFICIAL_XSD_BUNDLE";
		public const string IitDllProbeX86 = "IIT_DLL_PROBE_X86";
		public const string KepIdentityArm = "KEP_IDENTITY_ARM";
		public const string FiscalXmlSignVerify = "FISCAL_XML_SIGN_VERIFY";
		public const string CrashRecoveryMatrix = "CRASH_RECOVERY_MATRIX";
		public const string DpsDateTimeSemantics = "DPS_DATETIME_SEMANTICS";
		public const string DpsReadOnlyProbe = "DPS_READONLY_LASTCHK_STATUSRRO";

		/// <summary>
		/// Seven codes belong to the GLOBAL scope. Together with the three profile codes below,
		/// they are the complete list NormalizeCode accepts, so a code added to neither array is
		/// rejected.
		/// </summary>
		public static readonly string[] RequiredGlobalForFutureTestSend = new string[]
		{
			WindowsReleaseX86Build,
			SelfTestThrough02BH,
			SqliteRuntime,
			OfficialXsdBundle,
			IitDllProbeX86,
			CrashRecoveryMatrix,
			DpsDateTimeSemantics
		};

		public static readonly string[] RequiredProfileForFutureTestSend = new string[]
		{
			KepIdentityArm,
			FiscalXmlSignVerify,
			DpsReadOnlyProbe
		};
	}

	public sealed class PrroNativePhysicalEvidence
	{
		public long Id { get; set; }
		public string ScopeKey { get; set; }
		public string Code { get; set; }
		public string State { get; set; }
		public string EvidenceSha256 { get; set; }
		public string Summary { get; set; }
		public string EnvironmentFingerprint { get; set; }
		public long? RecordedByUserId { get; set; }
		public DateTime RecordedAtUtc { get; set; }
	}

	public sealed class PrroNativePhysicalEvidenceReadiness
	{
		public string ScopeKey { get; set; }
		public bool Ready { get; set; }
		public List<string> MissingCodes { get; set; }
		public List<string> FailedCodes { get; set; }
		public List<string> ReviewCodes { get; set; }
		public string Message { get; set; }
		/// <summary>
		/// All three code lists start empty, so consumers can add to or count them without null
		/// checks.
		/// </summary>
		public PrroNativePhysicalEvidenceReadiness()
		{
			MissingCodes = new List<string>();
			FailedCodes = new List<string>();
			ReviewCodes = new List<string>();
		}
	}

	/// <summary>
	/// Чиста policy: evidence не вказує людям натиснути «все ок» у software flag,
	/// а описує фізичний факт, його scope, строгий стан і безпечний fingerprint.
	/// </summary>
	public static class PrroNativePhysicalEvidencePolicy
	{
		public static string GlobalScope { get { return "GLOBAL"; } }

		public static string ProfileScope(long fiscalProfileId)
		{
			if (fiscalProfileId <= 0L) throw new ArgumentOutOfRangeException("fiscalProfileId");
			// Only positive ids are accepted; for example, 42 gives PROFILE:42, the same form
			// NormalizeScope produces.
			return "PROFILE:" + fiscalProfileId.ToString();
		}

		public static string NormalizeScope(string value)
		{
			string s = (value ?? string.Empty).Trim().ToUpperInvariant();
			if (s == GlobalScope) return s;
			long id;
			// The id is re-emitted through ToString, so 'profile:007' canonicalizes to PROFILE:7.
			// Zero, negative or non-numeric ids fall through to the throw.
			if (s.StartsWith("PROFILE:", StringComparison.Ordinal) && long.TryParse(s.Substring("PROFILE:".Length), out id) && id > 0L) return "PROFILE:" + id.ToString();
			throw new InvalidOperationException("Physical validation evidence scope is invalid.");
		}

		public static string NormalizeCode(string value)
		{
			string code = (value ?? string.Empty).Trim().ToUpperInvariant();
			// Linear scan over both code arrays; the input is trimmed and upper-cased first, so '
			// sqlite_runtime' matches SQLITE_RUNTIME.
			foreach (string c in AllCodes()) if (c == code) return code;
			throw new InvalidOperationException("Unknown Native PRRO physical evidence code.");
		}

		public static string NormalizeState(string value)
		{
			string state = (value ?? string.Empty).Trim().ToUpperInvariant();
			if (!PrroNativePhysicalEvidenceStates.IsKnown(state)) throw new InvalidOperationException("Physical validation evidence state is invalid.");
			return state;
		}

		public static string NormalizeOptionalSha(string value)
		{
			// A blank or whitespace value means no hash and yields null rather than an error.
			// Otherwise the text is lower-cased before the format check, so the check sees the
			// same text regardless of input case.
			if (string.IsNullOrWhiteSpace(value)) return null;
			string s = value.Trim().ToLowerInvariant();
			if (!PrroTransportHandoffPolicy.IsSha256(s)) throw new InvalidOperationException("Physical evidence SHA-256 is invalid.");
			return s;
		}

		public static string SanitizeSummary(string value)
		{
			// Line breaks become spaces so the summary stays on one line. Emptiness is judged
			// after trimming, and longer text is cut to its first 1000 characters rather than
			// rejected.
			string s = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
			if (s.Length == 0) throw new InvalidOperationException("Physical evidence summary is required.");
			if (s.Length > 1000) s = s.Substring(0, 1000);
			return s;
		}

		/// <summary>
		/// Lazily yields the global codes first, then the profile codes, each time it is
		/// enumerated.
		/// </summary>
		private static IEnumerable<string> AllCodes()
		{
			foreach (string c in PrroNativePhysicalEvidenceCodes.RequiredGlobalForFutureTestSend) yield return c;
			foreach (string c in PrroNativePhysicalEvidenceCodes.RequiredProfileForFutureTestSend) yield return c;
		}
	}
}
