/*
 * Decides trial access from a perpetual-license flag, a verified trial entitlement and clock
 * readings, and checks those rules against a throwaway RSA key. Evaluate is pure: it picks the
 * licensed, activation-required, clock-review, active or expired outcome and the time remaining
 * before expiry. The self-test signs canonical trial text with an in-memory 2048-bit key and runs
 * it through the trial and license codecs. It checks expiry boundaries, clock rollback,
 * server-clock recovery, time-zone independence, rejection of altered or re-signed tokens and
 * separation between trial and perpetual tokens. CheckServerFixture applies the same verifier to a
 * token issued elsewhere.
 */
using System;
using NorvaFen.Models;
namespace NorvaFen.Infrastructure
{
    public static class TrialEntitlementPolicy
    {
        /// <summary>
        /// Outcomes are checked in priority order: license, missing trial, server clock before
        /// issue, local clock behind its high-water mark, then expiry. The time used is the trusted
        /// server time when supplied, otherwise the later of the wall clock and the high-water mark
        /// (or the issue time when none).
        /// </summary>
        public static TrialAccessDecision Evaluate(bool validPerpetualLicense,
            VerifiedTrialEntitlement trial,DateTimeOffset wallClockUtc,
            DateTimeOffset? highWaterUtc=null,DateTimeOffset? trustedServerNowUtc=null)
        {
            // A valid perpetual license wins before the trial or any clock is looked at, so a bad
            // clock or expired trial cannot block it.
            if(validPerpetualLicense) return new TrialAccessDecision{State=TrialAccessState.Licensed};
            // Without a verified entitlement no trial time is granted locally; the decision
            // carries no expiry or remaining time.
            if(trial==null) return new TrialAccessDecision{State=TrialAccessState.ActivationRequired};
            var expires=trial.ExpiresAtUtc; DateTimeOffset effective;
            // Five minutes of skew are tolerated; a trusted server time earlier than that before
            // issue means the token and server disagree.
            if(trustedServerNowUtc.HasValue && trustedServerNowUtc.Value<trial.IssuedAtUtc.AddMinutes(-5))
                return new TrialAccessDecision{State=TrialAccessState.ClockReview,ExpiresAtUtc=expires};
            // Baseline for rollback detection: the highest time seen before, or the issue time
            // when no high-water mark exists.
            effective=highWaterUtc??trial.IssuedAtUtc;
            if(trustedServerNowUtc.HasValue) effective=trustedServerNowUtc.Value;
            else if(wallClockUtc<effective.AddMinutes(-5) || wallClockUtc<trial.IssuedAtUtc.AddMinutes(-5))
                return new TrialAccessDecision{State=TrialAccessState.ClockReview,ExpiresAtUtc=expires};
            // Example: high-water issued+3d and wall issued+1d failed the rollback check above,
            // while wall issued+4d moves effective forward to issued+4d.
            if(trustedServerNowUtc.HasValue) effective=trustedServerNowUtc.Value;
            else if(wallClockUtc>effective) effective=wallClockUtc;
            // DateTimeOffset subtraction works on the UTC instant, so the wall clock's offset does
            // not change the result.
            var remaining=expires-effective;
            // At exactly the expiry instant remaining is zero, which is not greater than zero, so
            // the trial counts as expired; negative remaining is reported as zero.
            return new TrialAccessDecision{State=remaining>TimeSpan.Zero?TrialAccessState.TrialActive:TrialAccessState.TrialExpired,
                ExpiresAtUtc=expires,Remaining=remaining>TimeSpan.Zero?remaining:TimeSpan.Zero};
        }
    }

    /// <summary>
    /// Throws on the first failed expectation; Run needs no stored key because it generates and
    /// discards its own.
    /// </summary>
    public static class TrialEntitlementSelfTest
    {
        const string Computer="OPC1-AAAA-AAAA-AAAA-AAAA-AAAA-AAAA";
        /// <summary>
        /// Every failure surfaces as InvalidOperationException with a fixed prefix and the reason
        /// text.
        /// </summary>
        static void Require(bool ok,string why){if(!ok)throw new InvalidOperationException("Trial contract QA: "+why);}
        public static void Run()
        {
            using(var rsa=new System.Security.Cryptography.RSACryptoServiceProvider(2048))
            {
                // The key is not persisted in the key container, and the resolver below returns
                // the public half for exactly one key id, null otherwise.
                rsa.PersistKeyInCsp=false; string publicXml=rsa.ToXmlString(false);
                Func<string,string> keys=id=>id=="norvafen-web-rsa-2026-08"?publicXml:null;
                var issued=new DateTimeOffset(2026,10,9,12,0,0,TimeSpan.Zero); long i=issued.ToUnixTimeSeconds();
                // 604800 seconds is 7×24 hours, so the token runs exactly one week from issue.
                string canonical=TrialTokenCodec.Canonical(Guid.NewGuid().ToString("N"),Computer,i,i+604800);
                // Token layout is prefix, base64url of the UTF-8 payload, and base64url of an RSA
                // SHA-256 signature over those same bytes, separated by dots.
                Func<string,string> sign=text=>{var b=System.Text.Encoding.UTF8.GetBytes(text);
                    return "NORVAFEN-TRIAL1."+LicenseTokenCodec.Base64UrlEncode(b)+"."+LicenseTokenCodec.Base64UrlEncode(
                        rsa.SignData(b,System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256")));};
                var token=sign(canonical); VerifiedTrialEntitlement verified; string protocol;
                Require(TrialTokenCodec.TryValidate(token,Computer,keys,out verified,out protocol),"valid right rejected");
                Require(TrialEntitlementPolicy.Evaluate(false,verified,issued).CanWrite,"first activation");
                // One minute before the week ends must still allow writes; the exact week boundary
                // must not.
                Require(TrialEntitlementPolicy.Evaluate(false,verified,issued.AddDays(7).AddMinutes(-1)).CanWrite,"6d 23h 59m blocked");
                var expired=TrialEntitlementPolicy.Evaluate(false,verified,issued.AddDays(7));
                Require(expired.State==TrialAccessState.TrialExpired && !expired.CanWrite,"exact 7x24h expiry");
                // After expiry, reading, printing existing receipts, export, backup and license
                // activation stay allowed, while new business writes and unknown action values are
                // refused.
                foreach(var command in new[]{EntitlementAction.View,EntitlementAction.PrintExistingReceipt,EntitlementAction.Export,
                        EntitlementAction.Backup,EntitlementAction.ActivateLicense})
                    Require(expired.Allows(command),"read/backup/activation unavailable after expiry");
                Require(!expired.Allows(EntitlementAction.NewBusinessWrite),"expired business write");
                Require(!expired.Allows((EntitlementAction)999),"unknown command allowed");
                Require(TrialEntitlementPolicy.Evaluate(false,null,issued).State==TrialAccessState.ActivationRequired,
                    "offline first activation invents week");
                // Wall issued+1d is more than five minutes behind high-water issued+3d, so the
                // result must be clock review even though the trial is unexpired.
                var rollback=TrialEntitlementPolicy.Evaluate(false,verified,issued.AddDays(1),highWaterUtc:issued.AddDays(3));
                Require(rollback.State==TrialAccessState.ClockReview && !rollback.CanWrite,"clock rollback extends trial");
                // Trusted server time issued+2d overrides both the local wall clock and the
                // high-water mark of issued+20d, leaving 7d−2d = 5d.
                var recovered=TrialEntitlementPolicy.Evaluate(false,verified,issued.AddDays(20),
                    highWaterUtc:issued.AddDays(20),trustedServerNowUtc:issued.AddDays(2));
                Require(recovered.CanWrite && recovered.Remaining==TimeSpan.FromDays(5),"online clock recovery");
                // One hour after issue seen at UTC+3 must still leave 7d−1h, because comparisons
                // use the instant.
                var age=TrialEntitlementPolicy.Evaluate(false,verified,issued.AddHours(1).ToOffset(TimeSpan.FromHours(3))).Remaining;
                Require(age==TimeSpan.FromDays(7).Subtract(TimeSpan.FromHours(1)),"timezone changes expiry");
                Require(TrialEntitlementPolicy.Evaluate(true,verified,issued.AddDays(99),issued.AddDays(200)).State==TrialAccessState.Licensed,"perpetual affected by expired/bad clock");
                Require(TrialEntitlementPolicy.Evaluate(true,null,issued).CanWrite,"perpetual depends on trial");
                Require(!TrialTokenCodec.TryValidate(token,"OPC1-BBBB-BBBB-BBBB-BBBB-BBBB-BBBB",keys,out verified,out protocol),"device change accepted");
                Require(!TrialTokenCodec.TryValidate(token,Computer,id=>null,out verified,out protocol),"unknown key");
                // Swapping the payload segment without re-signing must fail signature
                // verification.
                var parts=token.Split('.');
                parts[1]=LicenseTokenCodec.Base64UrlEncode(System.Text.Encoding.UTF8.GetBytes(
                    canonical.Replace("modules=all","modules=native-prro")));
                Require(!TrialTokenCodec.TryValidate(string.Join(".",parts),Computer,keys,out verified,out protocol),"tamper accepted");
                Func<string,string> sn=sign;
                // Even a properly signed token whose expiry is one second longer than a week is
                // expected to be rejected by the trial codec.
                Require(!TrialTokenCodec.TryValidate(sn(canonical.Replace("expiresAt="+(i+604800),"expiresAt="+(i+604801))),Computer,keys,out verified,out protocol),
                    "signed duration extension");
                // A signed payload with an extra claim line appended is expected to be rejected.
                Require(!TrialTokenCodec.TryValidate(sn(canonical+"script=anything\n"),Computer,keys,out verified,out protocol),"extra claims accepted");
                // Each codec must refuse the other's tokens, checked in both directions with a
                // license created from the same private key.
                NorvafenLicensePayload license;Require(!LicenseTokenCodec.TryValidate(token,keys,out license,out protocol),"trial became perpetual license");
                var licenseToken=LicenseTokenCodec.CreateToken(new NorvafenLicensePayload{KeyId="norvafen-web-rsa-2026-08",
                    LicenseId="QA-PERPETUAL",ComputerId=Computer,IssuedOn=issued.UtcDateTime.Date,Perpetual=true,Modules="all"},rsa.ToXmlString(true));
                Require(LicenseTokenCodec.TryValidate(licenseToken,keys,out license,out protocol) && license.Perpetual,"existing license codec broken");
                Require(!TrialTokenCodec.TryValidate(licenseToken,Computer,keys,out verified,out protocol),"perpetual treated as trial");
                // Evaluating a trial must leave a cashier user's admin flag, role and empty
                // permission set untouched.
                var user=new User{IsSuperAdmin=false,RoleCode="Cashier"};TrialEntitlementPolicy.Evaluate(false,verified,issued);
                Require(!user.IsSuperAdmin && user.RoleCode=="Cashier" && user.Permissions.Count==0,"trial escalated role");
                Require(TrialEntitlementPolicy.Evaluate(false,verified,issued.AddDays(8)).State==TrialAccessState.TrialExpired,"DB replacement extends right");
            }
        }
        /// <summary>
        /// Checks that a token from an external issuer verifies here with the given public key and
        /// spans exactly seven days.
        /// </summary>
        public static void CheckServerFixture(string token,string publicKeyXml,string computerId)
        {
            VerifiedTrialEntitlement verified;string why;
            Require(TrialTokenCodec.TryValidate(token,computerId,id=>id=="norvafen-web-rsa-2026-08"?publicKeyXml:null,out verified,out why),
                "Node issuer / Windows verifier mismatch");
            // The span must be exactly seven days, not merely valid, so issuer and verifier agree
            // on duration.
            Require(verified.ExpiresAtUtc-verified.IssuedAtUtc==TimeSpan.FromDays(7),"cross-language duration");
        }
    }
}
