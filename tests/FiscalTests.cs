/*
 * Runs each PRRO self-test found by reflection in the shop assembly as a theory case. Drives the
 * MiniT400 protocol client against a device object over that object's port, and checks the
 * tax-service gRPC client against a DpsServerStandIn server whose address goes through
 * NORVAFEN_DPS_TEST_ENDPOINT. Also rates one payment-fiscal saga case. Device, client and server
 * are released by using blocks, and the endpoint variable is cleared in finally so it cannot reach
 * other tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Prro;
using NorvaFen.Models;
using NorvaFen.Stubs;
using Xunit;

namespace NorvaFen.Tests
{
    public class FiscalTests
    {
        public static IEnumerable<object[]> PrroSelfTests()
        {
            Type[] types;
            // Under Mono the WPF types of the shop assembly do not load; the self-tests do.
            try { types = typeof(MiniT400ProtocolClient).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types; }
            // ex.Types holds null for each type that failed to load, so those are skipped. A type
            // qualifies when it is named PrroV<digits>SelfTest and has a Run method. Cases are
            // passed by full name and sorted by name, so they come in a stable order.
            return types
                .Where(t => t != null && System.Text.RegularExpressions.Regex.IsMatch(t.Name, @"^PrroV\d+SelfTest$") && t.GetMethod("Run") != null)
                // v0.54 checks its schema bundle under a Windows drive path, which is rooted only on Windows.
                .Where(t => t.Name != "PrroV054SelfTest" || System.IO.Path.DirectorySeparatorChar == '\\')
                .OrderBy(t => t.Name)
                .Select(t => new object[] { t.FullName });
        }

        [Theory]
        [MemberData(nameof(PrroSelfTests))]
        public void PrroSelfTestPasses(string typeName)
        {
            var run = typeof(MiniT400ProtocolClient).Assembly.GetType(typeName).GetMethod("Run", BindingFlags.Public | BindingFlags.Static);
            object failures;
            // Rethrowing the inner exception shows the self-test's own error rather than the
            // reflection wrapper.
            try { failures = run.Invoke(null, null); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
            // A result that is null, or not a sequence of strings, counts as no failures.
            Assert.Empty(failures as IEnumerable<string> ?? new string[0]);
        }

        /// <summary>
        /// Enables the device with sale fiscalization, on the device's port, with 2000 ms read and
        /// write timeouts.
        /// </summary>
        private static MiniT400Settings Settings(MiniT400DeviceStandIn device) => new MiniT400Settings
        {
            Enabled = true, FiscalizeSales = true, PortName = device.PortName, ReadTimeoutMs = 2000, WriteTimeoutMs = 2000
        };

        [Fact]
        public void MiniT400ReceiptClosesOnlyWhenPaymentsReachTheTotal()
        {
            using (var device = new MiniT400DeviceStandIn())
            using (var client = new MiniT400ProtocolClient(Settings(device)))
            {
                // Card 101 costs 2550 per unit, so two units give 51.00. Pay returns the unpaid
                // balance as a negative: after 40 it is -10.00, so the adjusted total is 50.00,
                // which is 1.00 below 51.00. The receipt stays open until a second payment of 10
                // brings the balance to 0; it then closes as number 1.
                device.AddCard(101, "Хліб", 2550, 1);
                client.RegisterCashier(1, 0);
                client.OpenSaleReceipt(false);
                Assert.Equal(51.00m, client.AddSaleItem(101, 2m, false));
                client.ApplyPositionAdjustment(1.00m, true);
                Assert.Equal(-10.00m, client.Pay(0, 40m));
                Assert.True(client.GetStatus().ReceiptOpen);
                Assert.Equal(0m, client.Pay(1, 10m));
                var status = client.GetStatus();
                Assert.False(status.ReceiptOpen);
                Assert.Equal(1u, status.LastClosedReceiptNumber);
            }
        }

        [Fact]
        public void MiniT400RefusedCommandIsAProtocolErrorAndLeavesTheCounter()
        {
            using (var device = new MiniT400DeviceStandIn())
            using (var client = new MiniT400ProtocolClient(Settings(device)))
            {
                // The device refuses OB, and the client raises a protocol error that is not
                // retryable. The error state reads 17 with true and 0 with false, and no receipt
                // number is used up.
                device.RefuseCommand = "OB";
                var ex = Assert.Throws<MiniT400ProtocolException>(() => client.OpenSaleReceipt(false));
                Assert.False(ex.Retryable);
                Assert.Equal(17, client.GetCommandErrorState(true).ErrorNumber);
                Assert.Equal(0, client.GetCommandErrorState(false).ErrorNumber);
                Assert.Equal(0u, client.GetStatus().LastClosedReceiptNumber);
            }
        }

        [Fact]
        public void MiniT400CardUpdateKeepsTheDeviceFieldsItDoesNotOwn()
        {
            using (var device = new MiniT400DeviceStandIn())
            using (var client = new MiniT400ProtocolClient(Settings(device)))
            {
                // Card 7 starts with flags 0x41. The update must store 123.45 as 12345, set
                // weighing, and give tax group 2 for the argument 3. It must keep the upper flag
                // bits at 0x40 and keep the name. It must also leave a single card in the range 1
                // to 100, so no card is added.
                device.AddCard(7, "Сир", 10000, 0x41);
                var card = client.ReadProducts(7, 7).Single();
                client.UpdateExistingProductForNorvafen(card, 123.45m, true, 3);
                var updated = client.ReadProducts(1, 100).Single();
                Assert.Equal(12345u, updated.PriceKopecks);
                Assert.True(updated.IsWeighted);
                Assert.Equal(2, updated.TaxGroup);
                Assert.Equal(0x40, updated.AdditionalFlags & 0xF0);
                Assert.Equal("Сир", updated.Name);
                // The card read back must match the write data that the update builds from the
                // original card.
                Assert.True(MiniT400ProtocolClient.ProductMatchesWriteData(updated,
                    MiniT400ProtocolClient.BuildExistingProductUpdateData(card, 123.45m, true, 3)));
            }
        }
    
        [Fact]
        public void NativePrroSendStaysDisabledInSourceWhileReadsReachTheTaxService()
        {
            using (var dps = new DpsServerStandIn())
            {
                // Registers one fiscal number with an online register and a senior operator. The
                // endpoint variable is then set before the client is created.
                dps.AddRegister("4000002411", new Com.Programika.Rro.Ws.Chk.InfoRroResponse { StatusRro = 1, Online = true, Name = "Каса 1", Tins = "1234567890", NamePay = "ФОП Тест", Operators = { new Com.Programika.Rro.Ws.Chk.Operator { Serial = "KEY-1", Status = 1, Senior = true, Isname = "Касир" } } });
                Environment.SetEnvironmentVariable("NORVAFEN_DPS_TEST_ENDPOINT", dps.Endpoint);
                try
                {
                    using (var transport = new PrroDpsGrpcClient(PrroDpsEndpointPolicy.CreateLockedTestSettings()))
                    {
                        var sale = new PrroDpsCheckEnvelope { FiscalNumber = "4000002411", DateTimeValue = 20261214101500, SignedCheck = new byte[] { 0x30, 1 }, LocalNumber = 1, CheckType = PrroDpsCheckType.Sale };
                        // Sending a sale check fails with the disabled reason, and the server
                        // accepts nothing. Status and info reads still succeed and return the
                        // registered tax number and operator name.
                        var refused = Assert.Throws<AggregateException>(() => transport.SendCheckV2Async(sale, CancellationToken.None).Wait());
                        Assert.Equal(PrroDpsTestSendContract.DisabledReason, refused.InnerException.Message);
                        Assert.Equal(0, dps.Accepted);
                        var status = transport.StatusRroAsync(SignedFiscalNumber.Of("4000002411"), CancellationToken.None).Result;
                        Assert.True(status.IsSuccess && status.Online && !status.OpenShift);
                        var info = transport.InfoRroAsync(SignedFiscalNumber.Of("4000002411"), CancellationToken.None).Result;
                        Assert.Equal("1234567890", info.TaxNumber);
                        Assert.Equal("Касир", info.Operators.Single().Name);
                        // A fiscal number the tax service does not hold is refused.
                        Assert.False(transport.StatusRroAsync(SignedFiscalNumber.Of("4000009999"), CancellationToken.None).Result.IsSuccess);
                        Assert.False(transport.InfoRroAsync(SignedFiscalNumber.Of("4000009999"), CancellationToken.None).Result.IsSuccess);
                    }
                }
                finally { Environment.SetEnvironmentVariable("NORVAFEN_DPS_TEST_ENDPOINT", null); }
            }
        }

        [Fact]
        public void SaleSagaWithADeclinedFiscalJobNeedsAttention()
        {
            // A sale whose fiscal side has one done job and one declined job is rated
            // FiscalAttention.
            var snapshot = new PrroPaymentFiscalSagaSnapshot { Saga = new PrroPaymentFiscalSagaRecord { OperationType = "Sale" } };
            snapshot.Fiscal.Done = 1; snapshot.Fiscal.Declined = 1;
            Assert.Equal("FiscalAttention", PrroPaymentFiscalSagaPolicy.EvaluateSale(snapshot).Status);
        }
    }
}
