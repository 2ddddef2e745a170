/*
 * Runs a self-check of the MINI-T400 shift report and receipt logic, throwing
 * InvalidOperationException at the first failed expectation. It first checks the pure decisions:
 * prompt toggles and rights, protocol timeouts, reply parsing and amount validation. It then
 * points the current context at a fresh SQLite file and drives MiniT400Service against the
 * in-memory Device class. Device counts every call, so each check asserts both the result flags
 * and how often the printer was touched. Later sales and returns depend on the shift, product and
 * stock rows created earlier in the same database, so the step order matters.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    internal static class MiniT400ShiftReportsSelfTest
    {
        internal static void Run()
        {
            // Two separate default instances are read, so each toggle is checked on an untouched
            // default and both prompts must start off.
            Check(!new MiniT400Settings().AskXReportOnShiftOpen
                && !new MiniT400Settings().AskZReportOnShiftClose,
                "Shift report prompts must be opt-in.");

            // The Admin user is the one who may be offered reports here. cashOnly below holds only
            // the cash.shift permission and must be refused.
            User cashier = new User { Id = 1, RoleCode = "Admin" };
            MiniT400Settings settings = new MiniT400Settings
            {
                Enabled = true,
                AskXReportOnShiftOpen = true
            };
            // With only the X toggle on, the open-shift case (false) is offered and the
            // close-shift case (true) is not. The third argument therefore selects Z.
            Check(Views.MiniT400ShiftReportPrompt.ShouldOffer(settings, cashier, false)
                && !Views.MiniT400ShiftReportPrompt.ShouldOffer(settings, cashier, true),
                "Independent X/Z toggles failed.");
            settings.AskZReportOnShiftClose = true;
            Check(Views.MiniT400ShiftReportPrompt.ShouldOffer(settings, cashier, true), "Z prompt not enabled.");
            // Only MessageBoxResult.Yes leads to printing. No on the Z prompt and Cancel on the X
            // prompt both decline.
            Check(!Views.MiniT400ShiftReportPrompt.ShouldPrintFromChoice(
                    settings, cashier, true, System.Windows.MessageBoxResult.No)
                && !Views.MiniT400ShiftReportPrompt.ShouldPrintFromChoice(
                    settings, cashier, false, System.Windows.MessageBoxResult.Cancel)
                && Views.MiniT400ShiftReportPrompt.ShouldPrintFromChoice(
                    settings, cashier, true, System.Windows.MessageBoxResult.Yes),
                "Yes/No report decision failed.");
            User cashOnly = new User
            {
                RoleCode = "Cashier",
                Permissions = new HashSet<string> { "cash.shift" }
            };
            Check(!Views.MiniT400ShiftReportPrompt.ShouldOffer(settings, cashOnly, true),
                "CashShift alone must not grant fiscal-report rights.");
            // Turning the device off must suppress the prompt even though the right and both
            // toggles remain set.
            settings.Enabled = false;
            Check(!Views.MiniT400ShiftReportPrompt.ShouldOffer(settings, cashier, false),
                "Disabled MINI offered a report.");

            // The daily report reply timeout has a floor of 120000 ms: a configured 3000 is raised
            // to 120000, while 150000 is kept as it is.
            Check(MiniT400ProtocolClient.GetDailyReportResponseTimeout(3000) == 120000
                && MiniT400ProtocolClient.GetDailyReportResponseTimeout(150000) == 150000,
                "Report timeout floor failed.");
            // A deadline of 120000 with 119999 elapsed leaves exactly 1 ms. A busy reply therefore
            // does not restart the deadline.
            Check(MiniT400ProtocolClient.RemainingFiscalResponseTime(120000, 119999) == 1,
                "Fiscal deadline was reset by a busy response.");
            // Reaching the deadline exactly must throw rather than return 0.
            Fail(delegate
            {
                MiniT400ProtocolClient.RemainingFiscalResponseTime(120000, 120000);
            });
            // O1 reply layout used here: byte 0 is status 0x01, followed by an 8-byte signed
            // little-endian count of hundredths. 10001 parses as 100.01.
            byte[] itemReply = new byte[9];
            itemReply[0] = 0x01;
            Buffer.BlockCopy(BitConverter.GetBytes(10001L), 0, itemReply, 1, 8);
            Check(MiniT400ProtocolClient.ParseSaleItemAmount(itemReply) == 100.01m,
                "O1 signed little-endian amount failed.");
            // The O2 balance is the 8-byte count alone: -1 means 0.01 still owed, and 200 means
            // 2.00 change.
            Check(MiniT400ProtocolClient.ParsePaymentBalance(BitConverter.GetBytes(-1L)) == -0.01m,
                "O2 underpayment sign failed.");
            Check(MiniT400ProtocolClient.ParsePaymentBalance(BitConverter.GetBytes(200L)) == 2m,
                "O2 change failed.");
            // Parses that must be refused: a reply too short to hold the status plus amount, a
            // status other than 0x01, a negative line amount and an empty balance reply.
            Fail(delegate
            {
                MiniT400ProtocolClient.ParseSaleItemAmount(new byte[8]);
            });
            itemReply[0] = 0x06;
            Fail(delegate
            {
                MiniT400ProtocolClient.ParseSaleItemAmount(itemReply);
            });
            // The status is restored, so only the negative amount -1 can cause the refusal.
            itemReply[0] = 0x01;
            Buffer.BlockCopy(BitConverter.GetBytes(-1L), 0, itemReply, 1, 8);
            Fail(delegate
            {
                MiniT400ProtocolClient.ParseSaleItemAmount(itemReply);
            });
            Fail(delegate
            {
                MiniT400ProtocolClient.ParsePaymentBalance(new byte[0]);
            });

            // The passing call has equal totals and tenders 40 + 60 = 100. Each failing call
            // breaks one of these: 99.99 falls short, 40.005 + 59.995 reaches 100 but with a third
            // decimal place, and 99.99 as the second total disagrees with the first.
            MiniT400Service.ValidateReceiptAmounts(100m, 100m, new[] { 40m, 60m });
            Fail(delegate
            {
                MiniT400Service.ValidateReceiptAmounts(100m, 100m, new[] { 99.99m });
            });
            Fail(delegate
            {
                MiniT400Service.ValidateReceiptAmounts(
                    100m, 100m, new[] { 40.005m, 59.995m });
            });
            Fail(delegate
            {
                MiniT400Service.ValidateReceiptAmounts(100m, 99.99m, new[] { 100m });
            });

            // A new GUID-named temp folder gives every run an empty database file. The using scope
            // routes this context's Database calls to it until disposal.
            string arm = Path.Combine(Path.GetTempPath(),
                "NorvaFen-MiniShiftReports-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(arm);
            using (Database.UseAutomatedTestDatabaseForCurrentContext(Path.Combine(arm, "test.db")))
            {
                Database.Initialize();

                Device xDevice = new Device();
                // An X report must succeed with exactly one print call.
                Check(Service(xDevice).PrintReport(false).Success
                    && xDevice.Reports == 1, "X report failed.");
                Device zDevice = new Device();
                MiniT400Service zService = Service(zDevice);
                // A Z closes the device shift. A second Z on the same device must report
                // AlreadyClosed without printing again, so Reports stays at 1.
                Check(zService.PrintReport(true).Success
                    && zDevice.Reports == 1 && !zDevice.ShiftOpen,
                    "Z report failed.");
                Check(zService.PrintReport(true).AlreadyClosed
                    && zDevice.Reports == 1, "Already-closed shift received a duplicate Z.");
                // DelayedZ keeps ShiftOpen true until the third GetStatus after the print. The
                // service must keep polling instead of treating the still-open shift as a failure.
                Device delayedDevice = new Device { Mode = "DelayedZ" };
                Check(Service(delayedDevice).PrintReport(true).Success
                    && delayedDevice.Reports == 1,
                    "Delayed Z status was treated as failure.");
                // In LostZ the print takes effect and the shift closes, but the reply times out.
                // Status shows the closed shift, and the result must be Success with no second
                // print.
                Device lostZ = new Device { Mode = "LostZ" };
                Check(Service(lostZ).PrintReport(true).Success
                    && lostZ.Reports == 1,
                    "Lost Z acknowledgement was resent or not reconciled.");
                // In LostX the reply timeout leaves nothing in status that confirms the X. The
                // result must be NeedsReview with no retry.
                Device lostX = new Device { Mode = "LostX" };
                Check(Service(lostX).PrintReport(false).NeedsReview
                    && lostX.Reports == 1,
                    "Unknown X must not be called successful or retried.");
                // In UnknownZ the shift stays open and every GetStatus after the print throws. The
                // Z can be neither confirmed nor denied, so it must be NeedsReview.
                Device unknownZ = new Device { Mode = "UnknownZ" };
                Check(Service(unknownZ).PrintReport(true).NeedsReview
                    && unknownZ.Reports == 1,
                    "Unknown Z was resent or treated as complete.");
                // In Rejected the device throws a protocol exception. The exception must reach the
                // caller, and the print must not be attempted again.
                Device rejected = new Device { Mode = "Rejected" };
                Fail(delegate
                {
                    Service(rejected).PrintReport(true);
                });
                Check(rejected.Reports == 1, "Rejected Z was repeated.");
                // An open receipt, or a non-zero monitor mask such as 8, must stop the report
                // before PrintDailyReport is reached, so Reports stays at 0.
                Device receiptOpen = new Device { ReceiptOpen = true };
                Fail(delegate
                {
                    Service(receiptOpen).PrintReport(true);
                });
                Check(receiptOpen.Reports == 0, "Z ran over an open receipt.");
                Device monitor = new Device { Monitor = 8 };
                Fail(delegate
                {
                    Service(monitor).PrintReport(false);
                });
                Check(monitor.Reports == 0, "Report ignored a monitor error.");
                // For each report outcome, the local cash shift must close while the background
                // print is still blocked, and no outcome may reopen it afterwards.
                foreach (string outcome in new[] { "Success", "Uncertain", "Failure" })
                {
                    CashRepository cashRepository = new CashRepository();
                    cashRepository.OpenShift(1, 10000m, 1);
                    // started signals that the print delegate is running. finish holds the
                    // delegate until the local close has been checked, with a 10 s cap so a failed
                    // check cannot hang the task.
                    using (System.Threading.ManualResetEventSlim started =
                           new System.Threading.ManualResetEventSlim())
                    using (System.Threading.ManualResetEventSlim finish =
                           new System.Threading.ManualResetEventSlim())
                    {
                        System.Threading.Tasks.Task<MiniT400ReportResult> printing =
                            Views.MiniT400ShiftReportPrompt.PrintInBackgroundAsync(delegate
                            {
                                started.Set();
                                if (!finish.Wait(TimeSpan.FromSeconds(10)))
                                {
                                    throw new TimeoutException(
                                        "Synthetic printer release timeout");
                                }
                                if (outcome == "Failure")
                                {
                                    throw new IOException(
                                        "Synthetic printer failure after local shift close");
                                }
                                return new MiniT400ReportResult
                                {
                                    Success = outcome == "Success",
                                    NeedsReview = outcome == "Uncertain"
                                };
                            });
                        try
                        {
                            Check(started.Wait(TimeSpan.FromSeconds(5)),
                                "Background printer did not start.");
                            // IsCompleted being false proves the close ran while the report was
                            // still pending.
                            Check(!printing.IsCompleted
                                && cashRepository.CloseShift(1, 10000m, 1).Status == "Closed"
                                && cashRepository.GetOpenShift(1) == null,
                                "Local cash shift waited for or depended on the MINI report.");
                        }
                        finally
                        {
                            // Set in finally, so the delegate is released even when a check
                            // throws.
                            finish.Set();
                        }
                        // A Failure outcome must reach the awaiter as an exception. The other
                        // outcomes must pass their Success flag through unchanged.
                        if (outcome == "Failure")
                        {
                            Fail(delegate
                            {
                                printing.GetAwaiter().GetResult();
                            });
                        }
                        else
                        {
                            Check(printing.GetAwaiter().GetResult().Success
                                == (outcome == "Success"),
                                "Background report result changed.");
                        }
                        Check(cashRepository.GetOpenShift(1) == null,
                            "Report outcome reopened the local shift.");
                    }
                }

                // Fixture product 98234 at 100.00. Device.ReadProducts reports 10000 for any code
                // other than 98235. The direct insert gives it 100 units of opening stock, and a
                // cash shift is then opened for the sale checks.
                long productId = new ProductRepository().Save(new Product
                {
                    InternalCode = "98234",
                    Name = "Synthetic MINI report/payment fixture",
                    UnitName = "шт",
                    RetailPrice = 100m,
                    PurchasePrice = 10m,
                    IsActive = true
                }, 1L, "SelfTest");
                Exec("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at) VALUES("
                    + productId + ",1,'Opening',100,10,1,'2026-10-08T00:00:00Z')");
                new CashRepository().OpenShift(1, 10000m, 1);
                Sale linePair = null;
                // LineDrift adds +0.01 or -0.01 to each O1 line, so the device shows 100.01 or
                // 99.99. One adjustment of the opposite sign must bring Total back to 100.00
                // before the original 40 and 60 tenders close a single receipt.
                foreach (decimal drift in new[] { 0.01m, -0.01m })
                {
                    Sale driftSale = Sale(productId, 40m, 60m);
                    Device device = new Device { LineDrift = drift };
                    // Cash and stock are read after Sale has posted. The check below then isolates
                    // any change made by fiscalizing alone.
                    decimal cashBefore = new CashRepository().GetExpectedBalance(1);
                    decimal stockBefore = new ProductRepository().GetById(productId).StockQuantity;
                    Check(Service(device).FiscalizeSale(driftSale.Id, true).Success
                        && device.Payments.SequenceEqual(new[] { 40m, 60m })
                        && device.Counter == 1 && device.Cancels == 0,
                        "Device rounding drift did not close one receipt with the original tenders.");
                    Check(device.Adjustments.Single() == -drift && device.Total == 100m,
                        "O1 acknowledged amount was not corrected to the local line total.");
                    Check(new CashRepository().GetExpectedBalance(1) == cashBefore
                        && new ProductRepository().GetById(productId).StockQuantity == stockBefore,
                        "Hardware correction changed local cash or stock.");
                    // The last drifted sale is kept for the return check below.
                    linePair = driftSale;
                }

                ReturnRepository returnRepository = new ReturnRepository();
                // One unit returned for 100 in cash, fiscalized on a device that again drifts by
                // 0.01, must still pay exactly 100.00 in one receipt.
                SaleReturnItem returnItem = returnRepository.GetReturnableItems(linePair.Id).Single();
                returnItem.Quantity = 1m;
                long driftedReturnId = returnRepository.PostReturn(new SaleReturn
                {
                    SaleId = linePair.Id,
                    Items = new List<SaleReturnItem> { returnItem },
                    Payments = new List<ReturnPayment>
                    {
                        new ReturnPayment { PaymentType = "Cash", Amount = 100m }
                    }
                }, 1, false, true);
                Device estimatedReturn = new Device { LineDrift = 0.01m };
                Check(Service(estimatedReturn).FiscalizeReturn(driftedReturnId).Success
                    && estimatedReturn.Counter == 1
                    && estimatedReturn.Payments.Single() == 100.00m,
                    "Return did not use acknowledged O1 totals.");

                // Weighted fixture 98235. For this code, Device.ReadProducts reports 41611 and
                // AddSaleItem prices it at 416.11.
                long weighedProductId = new ProductRepository().Save(new Product
                {
                    InternalCode = "98235",
                    Name = "Synthetic weighted rounding fixture",
                    UnitName = "кг",
                    RetailPrice = 416.11m,
                    PurchasePrice = 10m,
                    IsWeighted = true,
                    IsActive = true
                }, 1L, "SelfTest");
                Exec("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at) VALUES("
                    + weighedProductId + ",1,'Opening',10,10,1,'2026-10-08T00:00:00Z')");
                Sale weighed = new Sale
                {
                    WarehouseId = 1,
                    CashRegisterId = 1,
                    Items = new List<SaleItem>
                    {
                        new SaleItem
                        {
                            ProductId = weighedProductId,
                            InternalCode = "98235",
                            ProductName = "Synthetic weighted fixture",
                            UnitName = "кг",
                            Quantity = 0.27m,
                            UnitPrice = 416.11m
                        }
                    },
                    Payments = new List<Payment>
                    {
                        new Payment { PaymentType = "Cash", Amount = 112.35m }
                    }
                };
                new SaleRepository().PostSale(weighed, 1, false, true);
                // 0.27 × 416.11 = 112.3497, which rounds to 112.35. The drift then makes 112.36 on
                // the device, and the single -0.01 adjustment restores the 112.35 cash payment.
                Device weightedDevice = new Device { LineDrift = 0.01m };
                Check(Service(weightedDevice).FiscalizeSale(weighed.Id, true).Success
                    && weightedDevice.Counter == 1
                    && weightedDevice.WeightedItems == 1
                    && weightedDevice.Payments.Single() == 112.35m
                    && weightedDevice.Total == 112.35m
                    && weightedDevice.Adjustments.Single() == -0.01m,
                    "Fractional weighted receipt did not reconcile a one-kopeck device drift.");

                // EarlyClose closes the receipt on the first payment and returns a balance of 0,
                // although 60 is unpaid. The service must stop after that payment, not cancel, and
                // mark the sale NeedsReview.
                Sale earlyCloseSale = Sale(productId, 40m, 60m);
                Device earlyClose = new Device { Mode = "EarlyClose" };
                Check(Service(earlyClose).FiscalizeSale(earlyCloseSale.Id, true).NeedsReview
                    && earlyClose.Payments.Count == 1 && earlyClose.Cancels == 0
                    && earlyClose.Counter == 1,
                    "Unexpected early O2 closure sent another payment, cancelled, or silently marked Done.");
                Sale mismatch = Sale(productId, 100m, 0m);
                // After posting, the stored cash row is lowered to 99.99, so the payments no
                // longer match the 100 line. Review must be flagged before any receipt opens.
                Exec("UPDATE payments SET amount=99.99 WHERE sale_id=" + mismatch.Id);
                Device mismatchDevice = new Device();
                Check(Service(mismatchDevice).FiscalizeSale(mismatch.Id, true).NeedsReview
                    && mismatchDevice.Opens == 0 && mismatchDevice.Payments.Count == 0,
                    "Payment mismatch reached receipt opening.");
                // With sales left in NeedsReview above, a Z must be refused before anything is
                // printed.
                Device pendingGuard = new Device();
                Fail(delegate
                {
                    Service(pendingGuard).PrintReport(true);
                });
                Check(pendingGuard.Reports == 0, "Unresolved receipt did not block Z.");
                // Underpaid makes every payment return -0.01. The service must pay once, neither
                // retry nor cancel, and mark the sale for review.
                Sale underpaid = Sale(productId, 100m, 0m);
                Device underpaidDevice = new Device { Mode = "Underpaid" };
                Check(Service(underpaidDevice).FiscalizeSale(underpaid.Id, true).NeedsReview
                    && underpaidDevice.Payments.Count == 1 && underpaidDevice.Cancels == 0
                    && underpaidDevice.Opens == 1,
                    "A negative final O2 balance was silently retried, cancelled, or confirmed.");
            }
        }

        /// <summary>
        /// Builds a service with fiscalization on whose client factory always returns the given
        /// Device, so its counters record every call the service made.
        /// </summary>
        private static MiniT400Service Service(Device device)
        {
            return new MiniT400Service(new MiniT400Settings
            {
                Enabled = true,
                FiscalizeSales = true
            }, delegate
            {
                return device;
            }, delegate { });
        }

        /// <summary>
        /// Posts a one-unit sale at 100.00, adding a payment row only for a tender above zero.
        /// Callers read the returned sale's Id after posting.
        /// </summary>
        private static Sale Sale(long product, decimal cash, decimal card)
        {
            Sale sale = new Sale
            {
                WarehouseId = 1,
                CashRegisterId = 1,
                Items = new List<SaleItem>
                {
                    new SaleItem
                    {
                        ProductId = product,
                        InternalCode = "98234",
                        ProductName = "Synthetic MINI fixture",
                        UnitName = "шт",
                        Quantity = 1,
                        UnitPrice = 100m
                    }
                },
                Payments = new List<Payment>()
            };
            if (cash > 0)
            {
                sale.Payments.Add(new Payment { PaymentType = "Cash", Amount = cash });
            }
            if (card > 0)
            {
                sale.Payments.Add(new Payment { PaymentType = "Card", Amount = card });
            }
            new SaleRepository().PostSale(sale, 1, false, true);
            return sale;
        }

        /// <summary>
        /// Runs raw SQL on a new connection. It is used for fixture inserts and the payment edit,
        /// with the values concatenated into the text.
        /// </summary>
        private static void Exec(string sql)
        {
            using (Microsoft.Data.Sqlite.SqliteConnection connection = Database.OpenConnection())
            using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        private static void Check(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// Passes when the action throws any exception and throws when it completes normally. The
        /// exception type is not checked.
        /// </summary>
        private static void Fail(Action action)
        {
            try
            {
                action();
            }
            catch
            {
                return;
            }
            throw new InvalidOperationException("Unsafe operation was accepted.");
        }

        /// <summary>
        /// In-memory fiscal client: Mode selects a scripted device behaviour, and the fields count
        /// calls and hold receipt totals for the checks.
        /// </summary>
        private sealed class Device : IMiniT400FiscalClient, IDisposable
        {
            internal bool ReceiptOpen;
            internal bool ShiftOpen = true;
            internal int Reports;
            internal int Opens;
            internal int Cancels;
            internal int Polls;
            internal int WeightedItems;
            internal string Mode = "Normal";
            internal uint Monitor;
            internal uint Counter;
            internal decimal LineDrift;
            internal decimal Total;
            internal decimal Paid;
            internal readonly List<decimal> Adjustments = new List<decimal>();
            internal readonly List<decimal> Payments = new List<decimal>();

            public MiniT400Status GetStatus()
            {
                // Both mode branches act only after a print, so status reads made before the
                // report see the normal state.
                if (Reports > 0 && Mode == "UnknownZ")
                {
                    throw new TimeoutException("Synthetic report read timeout");
                }
                if (Reports > 0 && Mode == "DelayedZ")
                {
                    Polls++;
                    // In DelayedZ, only post-print status reads are counted, and the third one
                    // closes the shift.
                    if (Polls >= 3)
                    {
                        ShiftOpen = false;
                    }
                }
                return new MiniT400Status
                {
                    ShiftOpen = ShiftOpen,
                    ReceiptOpen = ReceiptOpen,
                    LastClosedReceiptNumber = Counter
                };
            }

            public uint GetMonitorErrorMask()
            {
                return Monitor;
            }

            public List<MiniT400Product> ReadProducts(uint fromCode, uint toCode)
            {
                return new List<MiniT400Product>
                {
                    new MiniT400Product
                    {
                        Code = fromCode,
                        PriceKopecks = fromCode == 98235 ? 41611u : 10000u,
                        AdditionalFlags = fromCode == 98235 ? (byte)9 : (byte)1
                    }
                };
            }

            public void RegisterCashier(int cashierNumber, uint password)
            {
            }

            public void OpenSaleReceipt(bool isReturn)
            {
                Opens++;
                ReceiptOpen = true;
                Total = Paid = 0;
            }

            public decimal AddSaleItem(uint code, decimal quantity, bool weighted)
            {
                if (weighted)
                {
                    WeightedItems++;
                }
                // Example: quantity 1 of code 98234 gives 100.00, and a LineDrift of 0.01 makes
                // 100.01, which is added to Total.
                decimal amount = decimal.Round(quantity * (code == 98235 ? 416.11m : 100m),
                    2, MidpointRounding.AwayFromZero) + LineDrift;
                Total += amount;
                return amount;
            }

            public void ApplyPositionAdjustment(decimal amountUah, bool discount)
            {
                decimal signed = discount ? -amountUah : amountUah;
                Total += signed;
                Adjustments.Add(signed);
            }

            public decimal Pay(int paymentType, decimal amountUah)
            {
                Payments.Add(amountUah);
                Paid += amountUah;
                if (Mode == "Underpaid")
                {
                    return -0.01m;
                }
                if (Mode == "EarlyClose")
                {
                    ReceiptOpen = false;
                    Counter++;
                    return 0;
                }
                // Example: with Total 100 after adjustment, paying 40 returns -60 and leaves the
                // receipt open. Paying 60 more returns 0, closes the receipt and increments
                // Counter.
                if (Paid == Total)
                {
                    ReceiptOpen = false;
                    Counter++;
                }
                return Paid - Total;
            }

            public void PrintDailyReport(bool zReport, uint reportPassword)
            {
                // The attempt is counted first, so rejected and lost prints still register as one
                // report.
                Reports++;
                if (Mode == "Rejected")
                {
                    throw new MiniT400ProtocolException("Synthetic rejected OC", false, true);
                }
                // DelayedZ is closed later by polling, and UnknownZ never closes.
                if (zReport && Mode != "DelayedZ" && Mode != "UnknownZ")
                {
                    ShiftOpen = false;
                }
                // These modes throw after the effect has already been applied, simulating a reply
                // lost after the device acted.
                if (Mode == "LostZ" || Mode == "LostX" || Mode == "UnknownZ")
                {
                    throw new MiniT400ResponseTimeoutException(
                        "Synthetic lost OC reply", "OC", 0, null);
                }
            }

            public void CancelReceipt()
            {
                Cancels++;
                ReceiptOpen = false;
            }

            public void Dispose()
            {
            }
        }
    }
}
