/*
 * Manages native fiscal routing for one store: legal entities, native fiscal profiles, and product
 * and category rules that point at those profiles. Read methods pass straight through to the
 * routing, admin and acquiring collaborators. Each write first checks its preconditions (native
 * provider type, operational state, no unfinished PRRO or acquiring jobs, no rule owned by another
 * provider) and only then delegates to a repository. The health report combines the static
 * EvaluateHealth checks with acquiring route and queue checks. The sale preview merges the routing
 * plan for a sale with the acquiring evaluation of its legs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Native ПРРО Control Center service.
    ///
    /// It only changes NorvaFenPRRO profiles and rules.
    /// Local config/health can help an operator avoid obvious mistakes; it does not
    /// certify that ДПС accepted anything.
    /// </summary>
    public sealed class PrroRoutingManagementService
    {
        /// <summary>
        /// The four collaborators are created with the service and are its only state. Profile and
        /// rule writes go through _routing, while assignment listing, admin updates, rule disabling
        /// and PRRO queue checks go through _admin.
        /// </summary>
        private readonly FiscalRoutingRepository _routing = new FiscalRoutingRepository();
        private readonly PrroRoutingAdminRepository _admin = new PrroRoutingAdminRepository();
        private readonly PrroAcquiringRoutingService _acquiring = new PrroAcquiringRoutingService();
        /// <summary>
        /// Used here only to check whether a legal entity or profile has unfinished acquiring jobs,
        /// and to read the acquiring queue summary for the health report.
        /// </summary>
        private readonly PrroAcquiringJobRepository _acquiringJobs = new PrroAcquiringJobRepository();

        public List<LegalEntityRecord> GetLegalEntities(long storeId)
        {
            return _routing.GetLegalEntities(storeId, false);
        }

        public List<FiscalProfile> GetProfiles(long storeId)
        {
            return _routing.GetFiscalProfiles(storeId, false);
        }

        public List<PrroRoutingAssignmentRow> GetAssignments(long storeId)
        {
            return _admin.GetAssignments(storeId);
        }

        public List<PrroRoutingLookupItem> FindProducts(long storeId, string query)
        {
            return _admin.FindProducts(storeId, query, 80);
        }

        public List<PrroRoutingLookupItem> FindCategories(long storeId, string query)
        {
            return _admin.FindCategories(storeId, query, 80);
        }

        public long? TryResolveSingleStoreId()
        {
            return _acquiring.TryResolveSingleStoreId();
        }

        /// <summary>
        /// Builds the picker list for a product or category editor. An "inherit" entry comes first,
        /// followed by every operational native profile, with default profiles before the others
        /// and then ordered by name.
        /// </summary>
        public List<PrroInlineProfileChoice> GetInlineProfileChoices(long storeId, string inheritedLabel)
        {
            var choices = new List<PrroInlineProfileChoice>
            {
                new PrroInlineProfileChoice
                {
                    // A null id is the inherit choice. Passing it back to SetProductAssignment or
                    // SetCategoryAssignment disables the native rule instead of creating one.
                    FiscalProfileId = null,
                    Name = inheritedLabel ?? "Успадковувати",
                    Display = inheritedLabel ?? "Успадковувати"
                }
            };

            // Profiles of other provider types and non-operational native profiles are left out,
            // so an inline editor can only offer profiles that DemandNativeOperationalProfile will
            // accept.
            choices.AddRange(_routing.GetFiscalProfiles(storeId, false)
                .Where(x => x.IsOperational && string.Equals(x.ProviderType, "NorvaFenPRRO", StringComparison.Ordinal))
                .OrderByDescending(x => x.IsDefault)
                .ThenBy(x => x.Name)
                .Select(x => new PrroInlineProfileChoice
                {
                    FiscalProfileId = x.Id,
                    Name = x.Name,
                    Display = x.Name + " · " + (x.LegalEntityName ?? "—") + (x.IsDefault ? " · default" : string.Empty)
                }));

            return choices;
        }

        /// <summary>
        /// The scope strings "Product" and "Category" must match the assignment ScopeType values;
        /// those are compared ignoring case.
        /// </summary>
        public PrroInlineRouteState GetProductRouteState(long storeId, long productId)
        {
            return GetInlineRouteState(storeId, "Product", productId);
        }

        public PrroInlineRouteState GetCategoryRouteState(long storeId, long categoryId)
        {
            return GetInlineRouteState(storeId, "Category", categoryId);
        }

        public void SetProductAssignment(long storeId, long productId, long? fiscalProfileId)
        {
            SetInlineAssignment(storeId, "Product", productId, fiscalProfileId);
        }

        public void SetCategoryAssignment(long storeId, long categoryId, long? fiscalProfileId)
        {
            SetInlineAssignment(storeId, "Category", categoryId, fiscalProfileId);
        }

        /// <summary>
        /// Name and tax id are trimmed and the entity starts active. entityType is stored as given;
        /// only UpdateLegalEntity passes it through NormalizeEntityType.
        /// </summary>
        public long CreateLegalEntity(long storeId, string name, string entityType, string taxId)
        {
            return _routing.CreateLegalEntity(new LegalEntityRecord
            {
                StoreId = storeId,
                Name = (name ?? string.Empty).Trim(),
                EntityType = entityType,
                TaxId = (taxId ?? string.Empty).Trim(),
                IsActive = true
            });
        }

        /// <summary>
        /// Creates an enabled native profile after checking that its fiscal number and config key
        /// are not already used by another native profile in the same store.
        /// </summary>
        public long CreateNativeProfile(long storeId, long legalEntityId, string name, string fiscalNumber, string providerConfigKey, bool isDefault)
        {
            var fn = (fiscalNumber ?? string.Empty).Trim();
            // A blank key is replaced by "prro-" followed by the 32 hex digits of a new Guid in
            // "N" format, so every profile gets a non-empty key.
            var key = string.IsNullOrWhiteSpace(providerConfigKey)
                ? "prro-" + Guid.NewGuid().ToString("N")
                : providerConfigKey.Trim();

            var existing = _routing.GetFiscalProfiles(storeId, false)
                .Where(x => string.Equals(x.ProviderType, "NorvaFenPRRO", StringComparison.Ordinal))
                .ToList();

            // An empty fiscal number skips this check, so several profiles may exist without one.
            // Both sides are trimmed and compared ignoring case, so " ab12 " collides with "AB12".
            if (fn.Length > 0 && existing.Any(x => string.Equals((x.FiscalNumber ?? string.Empty).Trim(), fn, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("Цей фіскальний номер уже використовується іншим native ПРРО профілем.");
            }

            // Unlike the fiscal number, the key is always checked, because it is never empty by
            // this point.
            if (existing.Any(x => string.Equals((x.ProviderConfigKey ?? string.Empty).Trim(), key, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("Цей provider_config_key уже використовується іншим native ПРРО профілем.");
            }

            return _routing.CreateFiscalProfile(new FiscalProfile
            {
                StoreId = storeId,
                LegalEntityId = legalEntityId,
                Name = (name ?? string.Empty).Trim(),
                ProviderType = "NorvaFenPRRO",
                ProviderConfigKey = key,
                FiscalNumber = fn,
                IsEnabled = true,
                IsDefault = isDefault
            });
        }

        /// <summary>
        /// The ownership and job checks run before input validation, so an entity shared with
        /// another provider, or one with queued work, is rejected whatever the new values are.
        /// </summary>
        public void UpdateLegalEntity(long storeId, long legalEntityId, string name, string entityType, string taxId)
        {
            if (_admin.LegalEntityHasNonNativeProfiles(storeId, legalEntityId))
            {
                throw new InvalidOperationException("Цей суб'єкт використовується профілем іншого fiscal provider. Native ПРРО Control Center не редагує його.");
            }

            // Both queues are checked. An entity is blocked if it has unfinished jobs in either
            // the PRRO queue or the acquiring queue.
            if (_admin.HasBlockingJobsForLegalEntity(legalEntityId))
            {
                throw new InvalidOperationException("Для цього суб'єкта є незавершені PRRO jobs. Редагування заблоковано до розбору черги.");
            }

            if (_acquiringJobs.HasUnfinishedJobsForLegalEntity(legalEntityId))
            {
                throw new InvalidOperationException("Для цього суб'єкта є незавершені acquiring jobs. Редагування заблоковано до розбору черги.");
            }

            var cleanName = (name ?? string.Empty).Trim();
            if (cleanName.Length == 0)
            {
                throw new InvalidOperationException("Назва суб'єкта не може бути порожньою.");
            }

            // NormalizeEntityType throws for any value other than FOP or LegalEntity, so an
            // invalid type stops the update before anything is written.
            var normalizedType = NormalizeEntityType(entityType);
            _admin.UpdateLegalEntity(storeId, legalEntityId, cleanName, normalizedType, (taxId ?? string.Empty).Trim());
        }

        /// <summary>
        /// Any update of a native profile is blocked while either queue holds unfinished jobs for
        /// it, even an update that only renames it.
        /// </summary>
        public void UpdateNativeProfile(long storeId, long profileId, long legalEntityId, string name, string fiscalNumber, string providerConfigKey)
        {
            // SingleOrDefault returns null when the id is not in this store's list, which lets the
            // next line reject profiles from other stores as not found.
            var current = _routing.GetFiscalProfiles(storeId, false).SingleOrDefault(x => x.Id == profileId);
            if (current == null || !string.Equals(current.ProviderType, "NorvaFenPRRO", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Native ПРРО профіль не знайдено.");
            }

            if (_admin.HasBlockingJobsForProfile(profileId))
            {
                throw new InvalidOperationException("Профіль має незавершені PRRO jobs. Зміна ФН/config/власника заблокована до розбору черги.");
            }

            if (_acquiringJobs.HasUnfinishedJobsForFiscalProfile(profileId))
            {
                throw new InvalidOperationException("Профіль має незавершені acquiring jobs. Зміна ФН/config/власника заблокована до розбору черги.");
            }

            var cleanName = (name ?? string.Empty).Trim();
            if (cleanName.Length == 0)
            {
                throw new InvalidOperationException("Назва ПРРО профілю не може бути порожньою.");
            }

            var cleanFn = (fiscalNumber ?? string.Empty).Trim();
            var cleanKey = (providerConfigKey ?? string.Empty).Trim();
            // Clearing the key does not leave it empty. A new generated key replaces it, as in
            // CreateNativeProfile.
            if (cleanKey.Length == 0)
            {
                cleanKey = "prro-" + Guid.NewGuid().ToString("N");
            }

            // The profile being edited is excluded here, so saving it with its own unchanged
            // fiscal number and key does not count as a duplicate.
            var existing = _routing.GetFiscalProfiles(storeId, false)
                .Where(x => x.Id != profileId && string.Equals(x.ProviderType, "NorvaFenPRRO", StringComparison.Ordinal))
                .ToList();

            if (cleanFn.Length > 0 && existing.Any(x => string.Equals((x.FiscalNumber ?? string.Empty).Trim(), cleanFn, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("Цей фіскальний номер уже використовується іншим native ПРРО профілем.");
            }

            if (existing.Any(x => string.Equals((x.ProviderConfigKey ?? string.Empty).Trim(), cleanKey, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("Цей provider_config_key уже використовується іншим native ПРРО профілем.");
            }

            _admin.UpdateNativeProfile(storeId, profileId, legalEntityId, cleanName, cleanFn, cleanKey);
        }

        /// <summary>
        /// Only an operational native profile can become the default. The health check reports
        /// NO_DEFAULT when no operational profile is the default.
        /// </summary>
        public void SetDefaultProfile(long storeId, long fiscalProfileId)
        {
            var profile = _routing.GetFiscalProfiles(storeId, false).SingleOrDefault(x => x.Id == fiscalProfileId);
            if (profile == null) throw new InvalidOperationException("Фіскальний профіль не знайдено.");
            if (!string.Equals(profile.ProviderType, "NorvaFenPRRO", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Native ПРРО Control Center не змінює профілі інших фіскальних провайдерів.");
            }

            if (!profile.IsOperational)
            {
                throw new InvalidOperationException("Не можна зробити профіль за замовчуванням, доки він вимкнений або його ФОП/юр. особа неактивні.");
            }

            _routing.SetDefaultProfile(storeId, fiscalProfileId);
        }

        /// <summary>
        /// The queue checks apply only when disabling. Enabling a native profile is always passed
        /// through.
        /// </summary>
        public void SetProfileEnabled(long storeId, long fiscalProfileId, bool enabled)
        {
            var profile = _routing.GetFiscalProfiles(storeId, false).SingleOrDefault(x => x.Id == fiscalProfileId);
            if (profile == null) throw new InvalidOperationException("Фіскальний профіль не знайдено.");
            if (!string.Equals(profile.ProviderType, "NorvaFenPRRO", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Native ПРРО Control Center не змінює профілі інших фіскальних провайдерів.");
            }

            if (!enabled && _admin.HasBlockingJobsForProfile(fiscalProfileId))
            {
                throw new InvalidOperationException("Профіль має незавершені PRRO jobs. Спочатку завершіть/звірте чергу, після цього профіль можна вимкнути.");
            }

            if (!enabled && _acquiringJobs.HasUnfinishedJobsForFiscalProfile(fiscalProfileId))
            {
                throw new InvalidOperationException("Профіль має незавершені acquiring jobs. Спочатку завершіть/скасуйте їх, після цього ПРРО можна вимкнути.");
            }

            _routing.SetProfileEnabled(fiscalProfileId, enabled);
        }

        /// <summary>
        /// Deactivation is blocked by unfinished jobs in either queue, while activation is checked
        /// only for non-native usage.
        /// </summary>
        public void SetLegalEntityActive(long storeId, long legalEntityId, bool active)
        {
            if (_admin.LegalEntityHasNonNativeProfiles(storeId, legalEntityId))
            {
                throw new InvalidOperationException("Цей суб'єкт використовується профілем іншого fiscal provider. Native ПРРО Control Center не змінює його активність.");
            }

            if (!active && _admin.HasBlockingJobsForLegalEntity(legalEntityId))
            {
                throw new InvalidOperationException("Для цього суб'єкта є незавершені PRRO jobs. Деактивація заблокована до розбору черги.");
            }

            if (!active && _acquiringJobs.HasUnfinishedJobsForLegalEntity(legalEntityId))
            {
                throw new InvalidOperationException("Для цього суб'єкта є незавершені acquiring jobs. Деактивація заблокована до розбору черги.");
            }

            _admin.SetLegalEntityActive(storeId, legalEntityId, active);
        }

        /// <summary>
        /// The profile is validated before ownership is checked, so a bad profile id is reported
        /// even when the product already has a rule owned by another provider.
        /// </summary>
        public void AssignProduct(long storeId, long productId, long fiscalProfileId)
        {
            DemandNativeOperationalProfile(storeId, fiscalProfileId);
            DemandRuleOwnership(storeId, "Product", productId);
            _routing.UpsertProductRule(storeId, productId, fiscalProfileId);
        }

        public void AssignCategory(long storeId, long categoryId, long fiscalProfileId)
        {
            DemandNativeOperationalProfile(storeId, fiscalProfileId);
            DemandRuleOwnership(storeId, "Category", categoryId);
            _routing.UpsertCategoryRule(storeId, categoryId, fiscalProfileId);
        }

        /// <summary>
        /// The rule is looked up only among this store's assignments, so a rule id from another
        /// store is reported as not found.
        /// </summary>
        public void DisableRule(long storeId, long ruleId)
        {
            var row = _admin.GetAssignments(storeId).SingleOrDefault(x => x.RuleId == ruleId);
            if (row == null) throw new InvalidOperationException("Правило маршрутизації не знайдено.");
            if (!string.Equals(row.ProviderType, "NorvaFenPRRO", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Native ПРРО Control Center не вимикає правила інших fiscal providers.");
            }

            _admin.DisableRule(storeId, ruleId);
        }

        /// <summary>
        /// EvaluateHealth runs first and decides READY. The acquiring issues are appended
        /// afterwards and do not take part in that decision.
        /// </summary>
        public PrroRoutingHealthReport GetHealthReport(long storeId)
        {
            var report = EvaluateHealth(storeId,
                _routing.GetLegalEntities(storeId, false),
                _routing.GetFiscalProfiles(storeId, false),
                _admin.GetAssignments(storeId),
                _admin.GetQueueSummary(storeId));

            AppendAcquiringHealth(report, storeId);
            return report;
        }

        /// <summary>
        /// Builds a read-only preview of how a sale would be split across fiscal profiles and which
        /// merchant routes its card payments would take.
        /// </summary>
        public PrroSaleRoutePreview PreviewSale(long storeId, long saleId)
        {
            // The plan is built from the sale id alone, and the store is checked afterwards; a
            // sale from another store throws instead of being previewed.
            var plan = new FiscalRoutingService().BuildSalePlan(saleId);
            if (plan.StoreId != storeId)
            {
                throw new InvalidOperationException("Продаж належить іншому магазину. Cross-store preview у цьому вікні заборонений.");
            }

            var errors = plan.Errors.ToList();
            // Plan warnings that mention merchant profiles are dropped, because the acquiring
            // evaluation below adds its own merchant findings. Blank warnings are kept.
            var warnings = plan.Warnings
                .Where(x => string.IsNullOrWhiteSpace(x) || x.IndexOf("merchant-профілів", StringComparison.OrdinalIgnoreCase) < 0)
                .ToList();

            var acquiringPreview = PrroAcquiringRoutingService.EvaluatePlan(storeId, saleId, plan.Legs, _acquiring.GetPaymentRoutes(storeId));
            errors.AddRange(acquiringPreview.Errors);
            warnings.AddRange(acquiringPreview.Warnings);

            // This notice is added only when the sale is split, has a card amount above zero, and
            // the acquiring evaluation reports it as ready.
            if (plan.IsSplit && acquiringPreview.CardTotal > 0m && acquiringPreview.IsReady)
            {
                warnings.Add("Merchant-route для карткових частин визначений по ФОП/ПРРО. v0.7 може підготувати durable acquiring jobs, але конкретний банк/термінал provider ще не підключений.");
            }

            foreach (var leg in plan.Legs)
            {
                // A leg without a fiscal number becomes an error, which also makes IsValid false
                // even when the plan itself is valid.
                if (string.IsNullOrWhiteSpace(leg.FiscalNumber))
                {
                    errors.Add("ПРРО профіль \"" + leg.FiscalProfileName + "\" не має фіскального номера.");
                }

                if (!string.Equals(leg.ProviderType, "NorvaFenPRRO", StringComparison.Ordinal))
                {
                    warnings.Add("Частина продажу маршрутизується на provider \"" + (leg.ProviderType ?? "—") + "\", а не на native NorvaFen ПРРО.");
                }
            }

            var result = new PrroSaleRoutePreview
            {
                StoreId = plan.StoreId,
                SaleId = saleId,
                IsValid = plan.IsValid && errors.Count == 0,
                IsSplit = plan.IsSplit,
                Total = plan.SaleTotal,
                Errors = errors,
                Warnings = warnings
            };

            // Legs are copied in Ordinal order, and each leg's ordinal is also the key
            // BuildAcquiringSummary uses to pick its allocations.
            foreach (var leg in plan.Legs.OrderBy(x => x.Ordinal))
            {
                result.Legs.Add(new PrroSaleRoutePreviewLeg
                {
                    Ordinal = leg.Ordinal,
                    FiscalProfileId = leg.FiscalProfileId,
                    FiscalProfileName = leg.FiscalProfileName,
                    LegalEntityName = leg.LegalEntityName,
                    FiscalNumber = leg.FiscalNumber,
                    ProviderType = leg.ProviderType,
                    Amount = leg.TotalAmount,
                    ItemCount = leg.Items.Count,
                    PaymentSummary = string.Join(" + ", leg.Payments.Select(x => (x.PaymentType ?? "—") + " " + x.Amount.ToString("N2"))),
                    AcquiringSummary = BuildAcquiringSummary(leg.Ordinal, acquiringPreview)
                });
            }

            return result;
        }

        /// <summary>
        /// Static and working only on its arguments, so it can be run on prepared lists. Null
        /// inputs count as empty and a null queue as an empty summary.
        /// </summary>
        internal static PrroRoutingHealthReport EvaluateHealth(long storeId,
            IEnumerable<LegalEntityRecord> entities,
            IEnumerable<FiscalProfile> profiles,
            IEnumerable<PrroRoutingAssignmentRow> assignments,
            PrroRoutingQueueSummary queue)
        {
            var entityList = (entities ?? Enumerable.Empty<LegalEntityRecord>()).ToList();
            var profileList = (profiles ?? Enumerable.Empty<FiscalProfile>()).ToList();
            // Inactive assignments are dropped here, so rule counts and every rule check below see
            // active rules only.
            var assignmentList = (assignments ?? Enumerable.Empty<PrroRoutingAssignmentRow>())
                .Where(x => x.IsActive)
                .ToList();

            var nativeProfiles = profileList
                .Where(x => string.Equals(x.ProviderType, "NorvaFenPRRO", StringComparison.Ordinal))
                .ToList();

            var operational = nativeProfiles.Where(x => x.IsOperational).ToList();

            var report = new PrroRoutingHealthReport
            {
                StoreId = storeId,
                ActiveLegalEntities = entityList.Count(x => x.IsActive),
                NativeProfiles = nativeProfiles.Count,
                OperationalNativeProfiles = operational.Count,
                ProductRules = assignmentList.Count(x => string.Equals(x.ScopeType, "Product", StringComparison.OrdinalIgnoreCase)),
                CategoryRules = assignmentList.Count(x => string.Equals(x.ScopeType, "Category", StringComparison.OrdinalIgnoreCase)),
                Queue = queue ?? new PrroRoutingQueueSummary()
            };

            if (report.ActiveLegalEntities == 0)
            {
                Add(report, "Error", "NO_ENTITY", "Немає активного ФОП/юридичної особи для native ПРРО.");
            }

            // The else-if keeps the two errors exclusive: NO_OPERATIONAL_PROFILE is reported only
            // when native profiles exist but none of them is operational.
            if (nativeProfiles.Count == 0)
            {
                Add(report, "Error", "NO_PROFILE", "Не створено жодного native NorvaFen ПРРО профілю.");
            }
            else if (operational.Count == 0)
            {
                Add(report, "Error", "NO_OPERATIONAL_PROFILE", "Усі native ПРРО профілі вимкнені або належать неактивним суб'єктам.");
            }

            // Only operational profiles count as defaults. With no operational profiles neither
            // branch fires; with 0 defaults NO_DEFAULT is added; with 2 or more MULTIPLE_DEFAULTS
            // is added.
            var defaults = operational.Where(x => x.IsDefault).ToList();
            if (operational.Count > 0 && defaults.Count == 0)
            {
                Add(report, "Error", "NO_DEFAULT", "Немає активного ПРРО за замовчуванням. Нерозмічений товар не матиме безпечного маршруту.");
            }
            else if (defaults.Count > 1)
            {
                Add(report, "Error", "MULTIPLE_DEFAULTS", "Знайдено більше одного активного ПРРО за замовчуванням.");
            }

            // Disabled profiles and profiles of inactive entities are not checked for a missing
            // fiscal number or config key.
            foreach (var profile in operational)
            {
                if (string.IsNullOrWhiteSpace(profile.FiscalNumber))
                {
                    Add(report, "Error", "MISSING_FN", "Профіль \"" + profile.Name + "\" не має фіскального номера ПРРО.");
                }

                if (string.IsNullOrWhiteSpace(profile.ProviderConfigKey))
                {
                    Add(report, "Warning", "MISSING_CONFIG_KEY", "Профіль \"" + profile.Name + "\" не має локального provider_config_key для майбутньої прив'язки КЕП/налаштувань.");
                }
            }

            // Fiscal numbers are trimmed and grouped ignoring case, so "AB12" and " ab12" on two
            // operational profiles produce one DUPLICATE_FN issue with key "AB12" or "ab12",
            // whichever comes first.
            var duplicateFns = operational
                .Where(x => !string.IsNullOrWhiteSpace(x.FiscalNumber))
                .GroupBy(x => x.FiscalNumber.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(x => x.Count() > 1)
                .ToList();

            foreach (var dup in duplicateFns)
            {
                Add(report, "Error", "DUPLICATE_FN", "Фіскальний номер \"" + dup.Key + "\" використовується кількома активними профілями.");
            }

            var duplicateConfigKeys = operational
                .Where(x => !string.IsNullOrWhiteSpace(x.ProviderConfigKey))
                .GroupBy(x => x.ProviderConfigKey.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(x => x.Count() > 1)
                .ToList();

            foreach (var dup in duplicateConfigKeys)
            {
                Add(report, "Error", "DUPLICATE_CONFIG_KEY", "provider_config_key \"" + dup.Key + "\" використовується кількома активними профілями.");
            }

            // A rule that targets a non-native, non-operational profile is reported both here and
            // as NON_NATIVE_RULE below.
            foreach (var rule in assignmentList.Where(x => !x.IsOperational))
            {
                Add(report, "Error", "RULE_TO_DISABLED", rule.ScopeDisplay + " \"" + rule.TargetName + "\" маршрутизується на вимкнений профіль \"" + rule.FiscalProfileName + "\".");
            }

            foreach (var rule in assignmentList.Where(x => !string.Equals(x.ProviderType, "NorvaFenPRRO", StringComparison.Ordinal)))
            {
                Add(report, "Warning", "NON_NATIVE_RULE", rule.ScopeDisplay + " \"" + rule.TargetName + "\" має правило на інший provider. Native Control Center його не змінює.");
            }

            if (report.Queue.Sending > 0)
            {
                Add(report, "Error", "SENDING", "Є PRRO jobs у стані Sending. Автоматичний повтор заборонений до звірки.");
            }

            if (report.Queue.NeedsReview > 0)
            {
                Add(report, "Error", "NEEDS_REVIEW", "Є PRRO jobs у NeedsReview. Потрібна ручна/серверна звірка.");
            }

            if (report.Queue.Error > 0)
            {
                Add(report, "Error", "QUEUE_ERRORS", "У native ПРРО черзі є помилки: " + report.Queue.Error.ToString() + ".");
            }

            // Pending and Preparing are summed into one Info issue. For example, 2 pending plus 1
            // preparing reports 3.
            if (report.Queue.Pending + report.Queue.Preparing > 0)
            {
                Add(report, "Info", "QUEUE_PENDING", "У native ПРРО черзі очікують документи: " + (report.Queue.Pending + report.Queue.Preparing).ToString() + ".");
            }

            // READY is added only when there are no issues at all, Info ones included, so any
            // pending document in the queue suppresses it.
            if (report.IsReady && report.Issues.Count == 0)
            {
                Add(report, "Info", "READY", "Локальна multi-ПРРО конфігурація пройшла preflight. Це НЕ підтверджує зв'язок із ДПС.");
            }

            return report;
        }

        /// <summary>
        /// When several active rules match the scope and target, the one with the highest RuleId is
        /// taken as the current rule.
        /// </summary>
        private PrroInlineRouteState GetInlineRouteState(long storeId, string scopeType, long targetId)
        {
            var row = _admin.GetAssignments(storeId)
                .Where(x => x.IsActive
                    && string.Equals(x.ScopeType, scopeType, StringComparison.OrdinalIgnoreCase)
                    && x.TargetId == targetId)
                .OrderByDescending(x => x.RuleId)
                .FirstOrDefault();

            if (row == null)
            {
                return new PrroInlineRouteState { Description = "Явного правила немає." };
            }

            // A rule owned by another provider is reported with no profile id, so the editor does
            // not show it as one of the native choices.
            if (!string.Equals(row.ProviderType, "NorvaFenPRRO", StringComparison.Ordinal))
            {
                return new PrroInlineRouteState
                {
                    ManagedByOtherProvider = true,
                    Description = "Правило належить іншому fiscal provider: " + row.ProviderType + "."
                };
            }

            return new PrroInlineRouteState
            {
                FiscalProfileId = row.FiscalProfileId,
                Description = row.ProfileDisplay
            };
        }

        /// <summary>
        /// A profile id creates or replaces a native rule for the target, while null disables the
        /// current native rule. Both paths first refuse targets whose rule is owned by another
        /// provider.
        /// </summary>
        private void SetInlineAssignment(long storeId, string scopeType, long targetId, long? fiscalProfileId)
        {
            if (targetId <= 0) throw new ArgumentOutOfRangeException("targetId");
            // The ownership check also runs when clearing, so selecting inherit on a target whose
            // rule belongs to another provider throws instead of silently doing nothing.
            DemandRuleOwnership(storeId, scopeType, targetId);

            if (fiscalProfileId.HasValue)
            {
                DemandNativeOperationalProfile(storeId, fiscalProfileId.Value);
                // Any scope other than Product, compared ignoring case, is written as a category
                // rule.
                if (string.Equals(scopeType, "Product", StringComparison.OrdinalIgnoreCase))
                {
                    _routing.UpsertProductRule(storeId, targetId, fiscalProfileId.Value);
                }
                else
                {
                    _routing.UpsertCategoryRule(storeId, targetId, fiscalProfileId.Value);
                }
                return;
            }

            // Only the active native rule with the highest RuleId is disabled. When there is none,
            // clearing does nothing.
            var existing = _admin.GetAssignments(storeId)
                .Where(x => x.IsActive
                    && string.Equals(x.ScopeType, scopeType, StringComparison.OrdinalIgnoreCase)
                    && x.TargetId == targetId
                    && string.Equals(x.ProviderType, "NorvaFenPRRO", StringComparison.Ordinal))
                .OrderByDescending(x => x.RuleId)
                .FirstOrDefault();

            if (existing != null)
            {
                _admin.DisableRule(storeId, existing.RuleId);
            }
        }

        /// <summary>
        /// Any active rule for the same scope and target held by a non-native provider blocks the
        /// write, whichever profile it points to.
        /// </summary>
        private void DemandRuleOwnership(long storeId, string scopeType, long targetId)
        {
            var existing = _admin.GetAssignments(storeId)
                .Where(x => x.IsActive
                    && string.Equals(x.ScopeType, scopeType, StringComparison.OrdinalIgnoreCase)
                    && x.TargetId == targetId
                    && !string.Equals(x.ProviderType, "NorvaFenPRRO", StringComparison.Ordinal))
                .FirstOrDefault();

            if (existing != null)
            {
                throw new InvalidOperationException("Це правило вже належить fiscal provider \"" + existing.ProviderType + "\". Native ПРРО не буде його перезаписувати.");
            }
        }

        private void AppendAcquiringHealth(PrroRoutingHealthReport report, long storeId)
        {
            var profiles = _routing.GetFiscalProfiles(storeId, false)
                .Where(x => x.IsOperational && string.Equals(x.ProviderType, "NorvaFenPRRO", StringComparison.Ordinal))
                .ToList();

            // Inactive payment routes are ignored by both the route checks and the card-coverage
            // check below.
            var activeRoutes = _acquiring.GetPaymentRoutes(storeId).Where(x => x.IsActive).ToList();

            foreach (var route in activeRoutes)
            {
                if (!route.MerchantEnabled)
                {
                    Add(report, "Error", "MERCHANT_DISABLED", "Маршрут картки для ПРРО \"" + route.FiscalProfileName + "\" веде на вимкнений merchant-профіль.");
                }

                // A route whose fiscal profile's legal entity differs from the merchant's legal
                // entity is an error, because card money would go to another owner.
                if (route.LegalEntityId != route.MerchantLegalEntityId)
                {
                    Add(report, "Error", "MERCHANT_ENTITY_MISMATCH", "Маршрут картки ПРРО \"" + route.FiscalProfileName + "\" веде на merchant іншого ФОП/юр. особи.");
                }
            }

            // Every operational native profile needs an active Card route to an enabled merchant.
            // When there is none, only a warning is added, because cash sales still work.
            foreach (var profile in profiles)
            {
                if (!activeRoutes.Any(x => x.FiscalProfileId == profile.Id
                    && string.Equals(x.PaymentType, "Card", StringComparison.OrdinalIgnoreCase)
                    && x.MerchantEnabled))
                {
                    Add(report, "Warning", "NO_CARD_ROUTE", "ПРРО \"" + profile.Name + "\" не має merchant-route для картки. Готівкові продажі не блокуються.");
                }
            }

            // The severities differ from the PRRO queue checks: acquiring Error jobs are a
            // Warning, Declined jobs are Info, and only Sending and NeedsReview are errors.
            var acquiringSummary = _acquiringJobs.GetQueueSummary(storeId);
            if (acquiringSummary.Sending > 0)
            {
                Add(report, "Error", "ACQ_SENDING", "Є acquiring jobs у Sending. Після збою їх не можна повторювати без звірки.");
            }
            if (acquiringSummary.NeedsReview > 0)
            {
                Add(report, "Error", "ACQ_NEEDS_REVIEW", "Є acquiring jobs у NeedsReview: " + acquiringSummary.NeedsReview.ToString() + ". Потрібна звірка з банком/терміналом.");
            }
            if (acquiringSummary.Error > 0)
            {
                Add(report, "Warning", "ACQ_ERROR", "Acquiring jobs з підтвердженою помилкою: " + acquiringSummary.Error.ToString() + ". Їх можна виправити й повторити вручну.");
            }
            if (acquiringSummary.Declined > 0)
            {
                Add(report, "Info", "ACQ_DECLINED", "Acquiring jobs з підтвердженим no-effect/decline: " + acquiringSummary.Declined.ToString() + ". Ручний повтор безпечний.");
            }
            if (acquiringSummary.Pending + acquiringSummary.Preparing > 0)
            {
                Add(report, "Info", "ACQ_PENDING", "Durable acquiring jobs очікують виконання: " + (acquiringSummary.Pending + acquiringSummary.Preparing).ToString() + ".");
            }
        }

        /// <summary>
        /// Lists the payments of one leg that need a merchant, or returns "Не потрібен" when there
        /// are none. For example, a resolved card allocation of 50 to merchant "M1" reads "Card
        /// 50.00 → M1".
        /// </summary>
        private static string BuildAcquiringSummary(int ordinal, PrroAcquiringPreview preview)
        {
            var rows = preview.Allocations
                .Where(x => x.LegOrdinal == ordinal && PrroAcquiringRoutingService.RequiresMerchant(x.PaymentType))
                .ToList();

            if (rows.Count == 0) return "Не потрібен";

            return string.Join(" + ", rows.Select(x =>
                x.IsResolved
                    ? (x.PaymentType ?? "—") + " " + x.Amount.ToString("N2") + " → " + (x.MerchantProfileName ?? "—")
                    : (x.PaymentType ?? "—") + " " + x.Amount.ToString("N2") + " → НЕ НАЛАШТОВАНО"));
        }

        /// <summary>
        /// Checks, in order, that the profile exists in this store, is native, and is operational,
        /// and throws with a distinct message at the first failed check.
        /// </summary>
        private void DemandNativeOperationalProfile(long storeId, long fiscalProfileId)
        {
            var profile = _routing.GetFiscalProfiles(storeId, false).SingleOrDefault(x => x.Id == fiscalProfileId);
            if (profile == null) throw new InvalidOperationException("Фіскальний профіль не знайдено.");
            if (!string.Equals(profile.ProviderType, "NorvaFenPRRO", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Нове правило можна створити тут тільки для native NorvaFen ПРРО.");
            }
            if (!profile.IsOperational)
            {
                throw new InvalidOperationException("Нове правило не можна направити на вимкнений/неактивний ПРРО.");
            }
        }

        /// <summary>
        /// Returns the canonical spelling of the entity type, so "fop" becomes "FOP". Null or any
        /// other value throws.
        /// </summary>
        private static string NormalizeEntityType(string value)
        {
            if (string.Equals(value, "FOP", StringComparison.OrdinalIgnoreCase)) return "FOP";
            if (string.Equals(value, "LegalEntity", StringComparison.OrdinalIgnoreCase)) return "LegalEntity";
            throw new InvalidOperationException("Невідомий тип суб'єкта господарювання.");
        }

        /// <summary>
        /// Severity is a free string; this class only ever passes "Error", "Warning" or "Info".
        /// </summary>
        private static void Add(PrroRoutingHealthReport report, string severity, string code, string message)
        {
            report.Issues.Add(new PrroRoutingHealthIssue
            {
                Severity = severity,
                Code = code,
                Message = message
            });
        }
    }
}
