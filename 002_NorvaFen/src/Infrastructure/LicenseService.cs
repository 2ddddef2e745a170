using System;
using System.IO;
using System.Text;

namespace NorvaFen.Infrastructure
{
    public enum NorvafenLicenseState
    {
        TrialActivationRequired = 0,
        TrialActive = 1,
        TrialExpired = 2,
        TrialClockReview = 3,
        Activated = 4
    }

    public sealed class NorvafenLicenseStatus
    {
        public string ComputerId { get; set; }
        public NorvafenLicenseState State { get; set; }
        public TrialAccessDecision Trial { get; set; }
        public string LicenseId { get; set; }
        public string Message { get; set; }
        public bool IsActivated => State == NorvafenLicenseState.Activated;
        public bool IsTrialActive => State == NorvafenLicenseState.TrialActive;
        public bool CanWritePurchases => IsActivated || (Trial != null && Trial.CanWrite);
    }

    /// <summary>
    /// The perpetual licence stored in AppPaths.LicenseFilePath. A key counts only when its
    /// signature checks against the issuer's public key and it names this computer; this build
    /// ships no issuer key, so every key is refused and the program runs under the trial rules.
    /// </summary>
    public sealed class LicenseService
    {
        public static string ResolvePublicKey(string keyId) => null;

        public NorvafenLicenseStatus GetPerpetualStatus()
        {
            string computerId = new ComputerIdentityService().GetComputerId();
            var status = new NorvafenLicenseStatus { ComputerId = computerId, State = NorvafenLicenseState.TrialActivationRequired, Message = "Ліцензію не активовано." };
            if (!File.Exists(AppPaths.LicenseFilePath)) return status;
            NorvafenLicensePayload payload;
            if (Validate(File.ReadAllText(AppPaths.LicenseFilePath, Encoding.UTF8), computerId, out payload, out string error))
            {
                status.State = NorvafenLicenseState.Activated;
                status.LicenseId = payload.LicenseId;
                status.Message = "NorvaFen активовано безстроково.";
            }
            else status.Message = error;
            return status;
        }

        public NorvafenLicenseStatus GetStatus() => DesktopEntitlement.TrialStatus(GetPerpetualStatus());

        public void DemandPurchaseWrite() => DesktopEntitlement.DemandBusinessWrite();

        /// <summary>
        /// Stores the key only when it validates for this computer; a refused key leaves the
        /// stored licence as it was.
        /// </summary>
        public NorvafenLicenseStatus Activate(string key)
        {
            string computerId = new ComputerIdentityService().GetComputerId();
            if (!Validate(key, computerId, out _, out string error)) throw new InvalidOperationException(error);
            File.WriteAllText(AppPaths.LicenseFilePath, key.Trim(), new UTF8Encoding(false));
            DesktopEntitlement.NotifyChanged();
            return GetStatus();
        }

        public void RemoveLicense()
        {
            if (File.Exists(AppPaths.LicenseFilePath)) File.Delete(AppPaths.LicenseFilePath);
            DesktopEntitlement.NotifyChanged();
        }

        private static bool Validate(string key, string computerId, out NorvafenLicensePayload payload, out string error)
        {
            if (!LicenseTokenCodec.TryValidate((key ?? string.Empty).Trim(), ResolvePublicKey, out payload, out error)) return false;
            if (payload.Perpetual && string.Equals(payload.ComputerId, computerId, StringComparison.Ordinal)) return true;
            error = "Ліцензійний ключ виданий для іншого комп’ютера або не є безстроковим.";
            payload = null;
            return false;
        }
    }

    /// <summary>
    /// The optional native PRRO module is open while business writes are: under a licence or an
    /// active trial.
    /// </summary>
    internal static class NativePrroLicensePolicy
    {
        internal static bool IsLicensed() => DesktopEntitlement.GetDecision().CanWrite;

        internal static string AvailabilityMessage() => IsLicensed() ? string.Empty : DesktopEntitlement.Message(DesktopEntitlement.GetDecision());
    }
}
