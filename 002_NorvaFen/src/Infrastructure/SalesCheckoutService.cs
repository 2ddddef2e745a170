using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>The fiscal channel a sale or a return goes to, as the settings and the routing decide.</summary>
    public sealed class SaleFiscalChoice
    {
        public bool EnqueueCheckBox { get; set; }
        public bool EnqueueMiniT400 { get; set; }
        public bool DeferMiniT400 { get; set; }
        /// <summary>The document goes to native PRRO; the cashier bridge takes it after the commit.</summary>
        public bool Native { get; set; }
        public PrroCashierFiscalPreflightResult Preflight { get; set; } = new PrroCashierFiscalPreflightResult();
    }

    /// <summary>A posted sale with what happened to its merchandise receipt.</summary>
    public sealed class SaleCheckoutResult
    {
        public Sale Sale { get; set; }
        public ReceiptDispatchResult? Receipt { get; set; }
        /// <summary>Why the receipt did not print; the sale itself is already posted.</summary>
        public string ReceiptError { get; set; } = string.Empty;
    }

    /// <summary>
    /// What the Sales section runs beneath its screen: pricing the cart (promotions, then the bonus
    /// spend the loyalty quote allows), the fiscal channel from the routing and fiscal settings,
    /// the negative-stock confirmation, posting with the receipt dispatch after it, and returns.
    /// One instance serves one section, so its receipt dispatcher handles each sale once.
    /// </summary>
    public sealed class SalesCheckoutService
    {
        private readonly AfterSaleReceiptDispatcher _dispatcher = new AfterSaleReceiptDispatcher();

        /// <summary>A cart line for a product at its retail price.</summary>
        public static SaleItem Line(Product product, decimal quantity)
        {
            if (product == null) throw new ArgumentNullException(nameof(product));
            return new SaleItem
            {
                ProductId = product.Id, ProductName = product.Name ?? string.Empty, InternalCode = product.InternalCode ?? string.Empty, Sku = product.Sku ?? string.Empty,
                Barcode = product.PrimaryBarcode, UnitName = string.IsNullOrWhiteSpace(product.UnitName) ? "шт" : product.UnitName, CategoryId = product.CategoryId,
                MinimumPrice = product.MinimumPrice, Quantity = quantity, UnitPrice = product.RetailPrice
            };
        }

        /// <summary>
        /// Prices the cart the way PostSale checks it: each line's manual percent or the best
        /// promotion (PromotionCalculator.Apply), then the requested bonus spend spread over the
        /// lines by the loyalty quote. With the promotions/loyalty module off only the manual
        /// discounts count and no bonuses are spent; the quote is then null.
        /// </summary>
        public LoyaltyCartQuote Price(Sale sale)
        {
            if (sale == null) throw new ArgumentNullException(nameof(sale));
            bool module = ModuleRuntime.IsEnabled("promotions-loyalty");
            List<Promotion> rules = new List<Promotion>();
            long? group = null;
            if (module)
                using (var connection = Database.OpenConnection())
                {
                    rules = PromotionManagementRepository.Load(connection);
                    group = PromotionManagementRepository.CustomerGroup(connection, null, sale.CustomerId);
                }
            foreach (SaleItem item in sale.Items) PromotionCalculator.Apply(item, rules, group, sale.PromotionCode, DateTime.Today);
            sale.PromotionQuoteRequired = module;
            if (!module)
            {
                sale.LoyaltySpendRequested = 0m;
                return null;
            }
            LoyaltyCartQuote quote = new LoyaltyProgramRepository().Quote(sale.Items, sale.CustomerId, sale.LoyaltySpendRequested);
            for (int i = 0; i < sale.Items.Count; i++)
            {
                sale.Items[i].LoyaltyDiscountAmount = quote.LineDiscounts[i];
                sale.Items[i].DiscountAmount += quote.LineDiscounts[i];
                sale.Items[i].LineTotal -= quote.LineDiscounts[i];
            }
            sale.LoyaltySettingsRevision = quote.Settings.Revision;
            return quote;
        }

        /// <summary>The quote for another promo code and spend on a copy of the cart (the benefits dialog's preview).</summary>
        public LoyaltyCartQuote Preview(Sale sale, string promotionCode, decimal spend)
        {
            var copy = new Sale
            {
                CustomerId = sale.CustomerId, PromotionCode = promotionCode ?? string.Empty, LoyaltySpendRequested = spend,
                Items = sale.Items.Select(x => new SaleItem { ProductId = x.ProductId, ProductName = x.ProductName, UnitName = x.UnitName, CategoryId = x.CategoryId, MinimumPrice = x.MinimumPrice, Quantity = x.Quantity, UnitPrice = x.UnitPrice, DiscountPercent = x.DiscountPercent }).ToList()
            };
            return Price(copy) ?? new LoyaltyCartQuote { Settings = new LoyaltyProgramSettings(), LineDiscounts = new decimal[copy.Items.Count] };
        }

        /// <summary>
        /// The payments of a total paid partly by card and on debt, the rest in cash from what the
        /// customer handed over; change is what cash exceeds its part. Only amounts above zero
        /// become payments, in the spellings PostSale keeps (Cash, Card, Debt).
        /// </summary>
        public static List<Payment> Payments(decimal total, decimal card, decimal debt, decimal cashGiven, out decimal change)
        {
            if (card < 0 || debt < 0 || cashGiven < 0) throw new InvalidOperationException(LocalizationService.T("Суми оплати не можуть бути від'ємними."));
            decimal cash = decimal.Round(total - card - debt, 2);
            if (cash < 0) throw new InvalidOperationException(LocalizationService.T("Оплата карткою та в борг перевищує суму чека."));
            if (cashGiven < cash) throw new InvalidOperationException(LocalizationService.T("Отримано менше готівки, ніж потрібно") + ": " + cash.ToString("N2"));
            change = cash > 0 ? decimal.Round(cashGiven - cash, 2) : 0m;
            var payments = new List<Payment>();
            if (cash > 0) payments.Add(new Payment { PaymentType = "Cash", Amount = cash });
            if (card > 0) payments.Add(new Payment { PaymentType = "Card", Amount = card });
            if (debt > 0) payments.Add(new Payment { PaymentType = "Debt", Amount = debt });
            return payments;
        }

        /// <summary>
        /// The channel of a sale. Where the store has an operational native PRRO profile, lines
        /// routed to native PRRO send the sale there (with the preflight of its routes); otherwise CheckBox takes it when its
        /// automatic fiscalisation is on, or MINI-T400ME when it fiscalises sales (a debt sale is
        /// deferred there until the debt is paid).
        /// </summary>
        public SaleFiscalChoice ChooseFiscalRoute(Sale sale)
        {
            if (sale == null) throw new ArgumentNullException(nameof(sale));
            var choice = new SaleFiscalChoice();
            if (ModuleRuntime.IsEnabled("native-prro") && NativePrroLicensePolicy.IsLicensed())
            {
                var routing = new FiscalRoutingRepository();
                long storeId = routing.GetStoreIdForCashRegister(sale.CashRegisterId);
                FiscalRoutingSnapshot snapshot = routing.GetSnapshot(storeId, sale.Items.Select(x => x.ProductId).Distinct().ToList());
                bool hasNative = snapshot.Profiles.Any(x => x.IsOperational && string.Equals(x.ProviderType, "NorvaFenPRRO", StringComparison.Ordinal));
                PrroCashierFiscalPreflightResult preflight = new PrroCashierFiscalPreflightResult { OperationType = "Sale", StoreId = storeId };
                foreach (SaleItem item in sale.Items)
                {
                    snapshot.ProductCategories.TryGetValue(item.ProductId, out long? category);
                    PrroCashierRouteResolution route = PrroCashierFiscalPreflightPolicy.ResolveRoute(item.ProductId, category, snapshot);
                    FiscalProfile profile = snapshot.Profiles.FirstOrDefault(x => x.Id == route.FiscalProfileId);
                    if (profile == null)
                    {
                        preflight.Issues.Add(new PrroCashierFiscalPreflightIssue { Code = "ROUTE_MISSING", Message = LocalizationService.T("Товар не має фіскального маршруту."), ProductId = item.ProductId, ProductName = item.ProductName, RouteSource = route.RuleSource, CanEditProduct = true });
                        continue;
                    }
                    if (!string.Equals(profile.ProviderType, "NorvaFenPRRO", StringComparison.Ordinal)) { preflight.ForeignLines++; continue; }
                    preflight.NativeLines++;
                    if (!profile.IsOperational)
                        preflight.Issues.Add(new PrroCashierFiscalPreflightIssue { Code = "PROFILE_DISABLED", Message = LocalizationService.T("Фіскальний профіль вимкнено."), ProductId = item.ProductId, ProductName = item.ProductName, FiscalProfileId = profile.Id, FiscalProfileName = profile.Name, RouteSource = route.RuleSource });
                }
                if (hasNative && (preflight.NativeLines > 0 || preflight.Issues.Count > 0))
                {
                    preflight.State = preflight.Issues.Count == 0 ? "Ready" : "Blocked";
                    choice.Native = true;
                    choice.Preflight = preflight;
                    return choice;
                }
            }
            bool debt = (sale.Payments ?? new List<Payment>()).Any(x => string.Equals(x.PaymentType, "Debt", StringComparison.OrdinalIgnoreCase) && x.Amount > 0);
            CheckBoxSettings checkBox = new CheckBoxSettingsService().Load();
            MiniT400Settings mini = new MiniT400SettingsService().Load();
            choice.EnqueueCheckBox = checkBox.Enabled && checkBox.AutoFiscalizeSales;
            bool miniFiscal = !choice.EnqueueCheckBox && mini.Enabled && mini.FiscalizeSales;
            choice.EnqueueMiniT400 = miniFiscal && !debt;
            choice.DeferMiniT400 = miniFiscal && debt;
            return choice;
        }

        /// <summary>
        /// What the cart would leave below zero in the sale's warehouse, and the seller's answer:
        /// null when nothing restricted goes negative; under Warn the seller's confirmation; under
        /// AdminOverride the seller's own approval when the seller may approve. Block is left to
        /// PostSale, which refuses it.
        /// </summary>
        public NegativeStockAuthorization AuthorizeNegativeStock(Sale sale, long userId, Func<string, bool> confirm)
        {
            NegativeStockEvaluation evaluation;
            bool approver;
            using (var connection = Database.OpenConnection())
            {
                evaluation = new NegativeStockControlRepository().Evaluate(connection, null, sale.Items, sale.WarehouseId);
                approver = NegativeStockControlRepository.IsAuthorizedApprover(connection, null, userId);
            }
            if (evaluation.RestrictedRows.Count == 0 || evaluation.Settings.Policy == NegativeStockPolicy.Block) return null;
            if (evaluation.Settings.Policy == NegativeStockPolicy.AdminOverride && !approver) return null;
            string text = LocalizationService.T("Продаж створить від’ємний залишок") + ": " + string.Join(", ", evaluation.RestrictedRows.Select(x => x.ProductName + " (" + x.CurrentStock.ToString("0.###") + " → " + x.ProjectedStock.ToString("0.###") + ")"));
            if (!confirm(text)) throw new OperationCanceledException();
            return evaluation.Settings.Policy == NegativeStockPolicy.Warn
                ? new NegativeStockAuthorization { SellerConfirmedWarning = true }
                : new NegativeStockAuthorization { ApprovedByUserId = userId };
        }

        /// <summary>
        /// Posts the priced sale to the chosen channel, then hands its merchandise receipt to the
        /// dispatcher with the receipt print settings. A receipt that fails to print leaves the
        /// posted sale as it is and comes back as ReceiptError.
        /// </summary>
        public SaleCheckoutResult Checkout(Sale sale, long userId, SaleFiscalChoice fiscal, NegativeStockAuthorization negativeStock, decimal? change,
            Func<bool> confirmReceipt, Func<MerchandiseReceipt, ReceiptPrintSettings, bool> print)
        {
            var sales = new SaleRepository();
            long id = sales.PostSale(sale, userId, fiscal.EnqueueCheckBox, fiscal.EnqueueMiniT400, negativeStock, fiscal.DeferMiniT400);
            var result = new SaleCheckoutResult { Sale = sales.GetById(id) ?? sale };
            try
            {
                result.Receipt = _dispatcher.Dispatch(MerchandiseReceipt.Capture(result.Sale, change), new ReceiptPrintSettingsService().Load(), confirmReceipt, print);
            }
            catch (Exception exception)
            {
                DiagnosticsService.WriteOperationalLog("sale-receipt-print", exception);
                result.ReceiptError = exception.Message;
            }
            return result;
        }

        /// <summary>
        /// The channel of a return follows its sale: the fiscal leg the sold lines were registered
        /// on (FiscalReturnRoutingRepository), or else the CheckBox or MINI-T400ME receipt the sale
        /// itself has.
        /// </summary>
        public SaleFiscalChoice ChooseReturnFiscalRoute(long saleId, IEnumerable<SaleReturnItem> items)
        {
            var choice = new SaleFiscalChoice();
            var legs = new FiscalReturnRoutingRepository();
            foreach (SaleReturnItem item in items)
            {
                OriginalFiscalLegLookup leg = legs.FindOriginalLegBySaleItem(item.SaleItemId);
                if (leg == null) continue;
                if (string.Equals(leg.ProviderType, "NorvaFenPRRO", StringComparison.Ordinal)) choice.Native = true;
                else if (leg.ProviderType.IndexOf("checkbox", StringComparison.OrdinalIgnoreCase) >= 0) choice.EnqueueCheckBox = true;
                else if (leg.ProviderType.IndexOf("mini", StringComparison.OrdinalIgnoreCase) >= 0) choice.EnqueueMiniT400 = true;
            }
            if (choice.Native || choice.EnqueueCheckBox || choice.EnqueueMiniT400) return choice;
            choice.EnqueueCheckBox = new FiscalRepository().GetForSale(saleId) != null;
            choice.EnqueueMiniT400 = !choice.EnqueueCheckBox && new MiniT400Repository().GetForSale(saleId) != null;
            return choice;
        }

        /// <summary>
        /// Posts a return of the chosen lines with its refund payments to the channel of its sale;
        /// a native sale must first be done there, and the bridge takes the return after it.
        /// </summary>
        public SaleReturn PostReturn(long saleId, List<SaleReturnItem> items, List<ReturnPayment> payments, long userId)
        {
            var document = new SaleReturn { SaleId = saleId, Items = items, Payments = payments ?? new List<ReturnPayment>() };
            SaleFiscalChoice fiscal = ChooseReturnFiscalRoute(saleId, items);
            PrroCashierWorkflowAutoBridge.DemandCanPostReturn(saleId, fiscal.EnqueueCheckBox, fiscal.EnqueueMiniT400);
            new ReturnRepository().PostReturn(document, userId, fiscal.EnqueueCheckBox, fiscal.EnqueueMiniT400);
            PrroCashierWorkflowAutoBridge.AfterReturnCommitted(document, fiscal.EnqueueCheckBox, fiscal.EnqueueMiniT400);
            return document;
        }
    }
}
