/*
 * Checks the test-only endpoint policy, the response classifier and fixed request constants
 * without opening a network channel. Endpoint validation must accept the locked test settings and
 * reject both a production environment and a test environment pointing at another host. Classifier
 * results are compared through their ResultKind strings.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV03SelfTest
    {
        public static void Run()
        {
            PrroDpsEndpointPolicy.ValidateTestOnly(PrroDpsEndpointPolicy.CreateLockedTestSettings());

            ExpectThrows(delegate
            {
                PrroDpsEndpointPolicy.ValidateTestOnly(new PrroDpsSettings
                {
                    Environment = "PRODUCTION",
                    Host = "prro.tax.gov.ua",
                    Port = 443,
                    DeadlineSeconds = 20
                });
            }, "production endpoint must be blocked");

            ExpectThrows(delegate
            {
                PrroDpsEndpointPolicy.ValidateTestOnly(new PrroDpsSettings
                {
                    Environment = "TEST",
                    Host = "example.invalid",
                    Port = 9443,
                    DeadlineSeconds = 20
                });
            }, "non-DPS test host must be blocked");

            // Status -3 must stay Uncertain so it is not treated as a final rejection, while -13
            // below must be PermanentError so it is not retried.
            Require(
                PrroDpsResponseClassifier.ToProviderResult(
                    new PrroDpsCheckResponse { StatusCode = -3, ErrorMessage = "incorrect hash" }).ResultKind == "Uncertain",
                "ERROR_SAVE must remain uncertain because DPS documents it as hash error or duplicate.");

            Require(
                PrroDpsResponseClassifier.ToProviderResult(
                    new PrroDpsCheckResponse { StatusCode = -13, ErrorMessage = "not registered" }).ResultKind == "PermanentError",
                "unregistered RRO must not be blindly retried.");

            // Проверяем константы v0.3 без создания сетевого gRPC-канала.
            Require(PrroV03Constants.OpenShiftLocalNumber == 0, "open shift local number must be zero");
            // int.MaxValue is 2147483647, the largest signed 32-bit value.
            Require(PrroV03Constants.PingLocalNumber == int.MaxValue, "ping local number must be int32 max");
            Require(PrroV03Constants.SendChkV2ServiceType == 108, "sendChkV2 open-shift service T must be 108");
            Require(PrroV03Constants.SendChkV2ConnectivityCheckServiceType == 111, "sendChkV2 connectivity service T must be 111");
        }

        /// <summary>
        /// Unlike the ExpectFailure helpers in the other self-tests, this catches every exception
        /// type, so any throw counts as the expected block; only normal completion fails the check.
        /// </summary>
        private static void ExpectThrows(Action action, string message)
        {
            try
            {
                action();
            }
            catch
            {
                return;
            }

            throw new InvalidOperationException("PRRO v0.3 self-test failed: " + message);
        }

        /// <summary>
        /// Every failure message gets the same prefix, which sets it apart from exceptions raised
        /// by the code under test.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException("PRRO v0.3 self-test failed: " + message);
            }
        }
    }
}
