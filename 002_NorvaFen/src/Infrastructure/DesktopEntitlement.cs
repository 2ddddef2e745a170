/*
 * Decides whether business writes are allowed by combining the perpetual license status with a
 * trial engine, and turns the resulting decision into status text. Every read goes through
 * GetDecision, where a per-async-flow QA override wins over the engine; the engine is built lazily
 * once from the computer id and shared by all threads. Server activation feeds its reply into the
 * engine and then raises Changed through NotifyChanged so screens refresh. DemandBusinessWrite
 * throws with the state's message where CanBusinessWrite only reports.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    internal static class DesktopEntitlement
    {
        private const bool ReleaseTrialEnabled = true;
        internal static bool IsPolicyEnabled => true;
        internal static bool IsReleaseTrialEnabled => ReleaseTrialEnabled;
        internal static bool HasQaOverride => TestDecision.Value != null;
        /// <summary>
        /// AsyncLocal keeps an override set by UseQaDecision visible only to the current logical
        /// call flow and the tasks it starts, so parallel flows do not see each other's overrides.
        /// </summary>
        private static readonly AsyncLocal<Func<TrialAccessDecision>> TestDecision = new AsyncLocal<Func<TrialAccessDecision>>();
        /// <summary>
        /// The true argument makes creation thread-safe, so concurrent first calls build a single
        /// engine with one state store.
        /// </summary>
        private static readonly Lazy<TrialRuntimeEngine> Engine = new Lazy<TrialRuntimeEngine>(() =>
        {
            string computerId = new ComputerIdentityService().GetComputerId();
            return new TrialRuntimeEngine(computerId, LicenseService.ResolvePublicKey,
                new TrialProtectedStateStore(TrialProtectedStateStore.DefaultPath, computerId), new TrialSystemClock());
        }, true);

        internal static event EventHandler Changed;

        /// <summary>
        /// Signals the background queue first, then calls each subscriber on its own: an exception
        /// from one is logged and the rest still run.
        /// </summary>
        internal static void NotifyChanged()
        {
            MiniT400ProductBackgroundQueue.Shared.Signal();
            EventHandler handler = Changed;
            if (handler == null) return;
            foreach (EventHandler subscriber in handler.GetInvocationList())
            {
                try { subscriber(null, EventArgs.Empty); }
                catch (Exception exception) { DiagnosticsService.WriteOperationalLog("entitlement-status", exception); }
            }
        }

        internal static async Task<TrialAccessDecision> ActivateTrialAsync(CancellationToken cancellation)
        {
            // Activation is refused whenever a QA override, an overridden database path, a test
            // context or a QA data directory is in effect.
            if (HasQaOverride || Database.IsDatabasePathOverridden || Database.IsAutomatedTestContext || AppPaths.IsQaDataDirectoryOverridden)
                throw new InvalidOperationException(LocalizationService.T("Серверна активація недоступна в тестовій збірці."));
            NorvafenLicenseStatus paid = new LicenseService().GetPerpetualStatus();
            // An activated perpetual license needs no trial, so the current decision is returned
            // without contacting the server.
            if (paid.IsActivated) return GetDecision();
            using (var client = new TrialActivationClient())
            {
                TrialActivationReply reply = await client.ActivateAsync(paid.ComputerId, cancellation).ConfigureAwait(false);
                // Cancellation is checked again after the reply so a cancelled call does not hand
                // the reply to the engine.
                cancellation.ThrowIfCancellationRequested();
                TrialAccessDecision decision = Engine.Value.AcceptServerResponse(reply);
                NotifyChanged();
                return decision;
            }
        }

        internal static bool CanBusinessWrite()
        {
            if (!IsPolicyEnabled) return true;
            return GetDecision().CanWrite;
        }

        internal static TrialAccessDecision GetDecision()
        {
            if (TestDecision.Value != null) return TestDecision.Value();
            NorvafenLicenseStatus paid = new LicenseService().GetPerpetualStatus();
            // The paid flag is passed to the engine, which forms the final decision.
            return Engine.Value.GetDecision(paid.IsActivated);
        }

        internal static void DemandBusinessWrite()
        {
            if (!IsPolicyEnabled) return;
            TrialAccessDecision decision = GetDecision();
            if (decision.CanWrite) return;
            throw new InvalidOperationException(Message(decision));
        }

        internal static NorvafenLicenseStatus TrialStatus(NorvafenLicenseStatus paid)
        {
            // An activated license is returned unchanged unless a QA override is active; otherwise
            // the engine is asked as if unlicensed, and under QA a fixed computer id is shown.
            if (!HasQaOverride && paid.IsActivated) return paid;
            TrialAccessDecision decision = HasQaOverride ? TestDecision.Value() : Engine.Value.GetDecision(false);
            return new NorvafenLicenseStatus
            {
                ComputerId = HasQaOverride ? "OPC1-AAAA-AAAA-AAAA-AAAA-AAAA-AAAA" : paid.ComputerId,
                State = State(decision.State),
                Trial = decision,
                Message = Message(decision)
            };
        }

        private static NorvafenLicenseState State(TrialAccessState state)
        {
            switch (state)
            {
                case TrialAccessState.TrialActive: return NorvafenLicenseState.TrialActive;
                case TrialAccessState.TrialExpired: return NorvafenLicenseState.TrialExpired;
                case TrialAccessState.ClockReview: return NorvafenLicenseState.TrialClockReview;
                case TrialAccessState.Licensed: return NorvafenLicenseState.Activated;
                // Any other state maps to activation required.
                default: return NorvafenLicenseState.TrialActivationRequired;
            }
        }

        internal static string Message(TrialAccessDecision decision)
        {
            switch (decision.State)
            {
                case TrialAccessState.Licensed:
                    return LocalizationService.T("NorvaFen активовано безстроково.");
                case TrialAccessState.TrialActive:
                    // Remaining is shown as whole days plus hours and minutes, e.g. 2 days 5 h 7
                    // min gives "2 дн. 05:07"; a null expiry leaves the date slot empty.
                    return string.Format(LocalizationService.T("Пробний доступ: {0} дн. {1:00}:{2:00}. Завершення: {3}. Усі функції доступні відповідно до прав користувача."),
                        (int)decision.Remaining.TotalDays, decision.Remaining.Hours, decision.Remaining.Minutes,
                        decision.ExpiresAtUtc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss zzz"));
                case TrialAccessState.TrialExpired:
                    return LocalizationService.T("7-денний пробний доступ завершився. Нові бізнес-операції недоступні. Перегляд, історія, повторний друк, експорт і резервні копії доступні. Дані збережені. Активуйте ліцензію в «Налаштування → Ліцензія».");
                case TrialAccessState.ClockReview:
                    return LocalizationService.T("Потрібна звірка часу пробного доступу через інтернет. Нові операції тимчасово недоступні; дані, перегляд та резервні копії збережені.");
                default:
                    return LocalizationService.T("Підключіться до інтернету та активуйте 7-денний пробний доступ або введіть ліцензію. Перегляд наявних даних і резервні копії доступні.");
            }
        }

        internal static string Badge(TrialAccessDecision decision)
        {
            if (decision.State == TrialAccessState.TrialActive)
                return string.Format(LocalizationService.T("Пробний: {0} дн. {1:00}:{2:00}"), (int)decision.Remaining.TotalDays, decision.Remaining.Hours, decision.Remaining.Minutes);
            if (decision.State == TrialAccessState.TrialExpired)
                return LocalizationService.T("Пробний доступ завершено");
            if (decision.State == TrialAccessState.ClockReview)
                return LocalizationService.T("Звірити пробний доступ");
            return LocalizationService.T("Активувати NorvaFen");
        }

        internal static IDisposable UseQaDecision(Func<TrialAccessDecision> decision)
        {
            // Allowed only in an automated test context and with a non-null decision; disposing
            // the returned scope puts the previous override back, which lets scopes nest.
            if (!Database.IsAutomatedTestContext || decision == null) throw new InvalidOperationException("Entitlement QA requires a validated temporary database.");
            Func<TrialAccessDecision> previous = TestDecision.Value;
            TestDecision.Value = decision;
            return new QaScope(previous);
        }

        internal static IDisposable UseQaLicensed() { return UseQaDecision(() => new TrialAccessDecision { State = TrialAccessState.Licensed }); }

        private sealed class QaScope : IDisposable
        {
            private readonly Func<TrialAccessDecision> _previous;
            private bool _disposed;
            internal QaScope(Func<TrialAccessDecision> previous) { _previous = previous; }
            /// <summary>
            /// Restores only once, so a second Dispose cannot overwrite an override set after the
            /// first.
            /// </summary>
            public void Dispose() { if (!_disposed) { TestDecision.Value = _previous; _disposed = true; } }
        }
    }
}
