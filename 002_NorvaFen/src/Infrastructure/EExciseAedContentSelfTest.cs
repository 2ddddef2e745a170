/*
 * Checks that the AED content parser keeps direct stamps, groups and barcodes apart and rejects
 * malformed or oversized input. Parsing goes through JavaScriptSerializer and
 * EExciseAedJson.ContentDetails. Run parses a fixed fixture and several small bodies and asserts
 * counts and values with Demand. It then feeds bad bodies through Reject, which passes only when
 * the parser throws InvalidOperationException whose message equals the expected code.
 * DemoInspection reuses the same fixture to fill the content of the demo inspection from
 * EExciseAedReadSelfTest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    internal static class EExciseAedContentSelfTest
    {
        /// <summary>
        /// The fixture holds two direct stamps, one with a two-entry serial map and one with null
        /// serials. It has three groups whose product lists are filled, null and empty, plus two
        /// barcodes. Several invalid cases below are built by replacing exact substrings of it, so
        /// those fragments must stay as written or the replacement produces a valid body and Reject
        /// fails.
        /// </summary>
        internal const string Fixture = @"{
          ""exciseStamps"": [
            {""formTypeId"":91,""amount"":2,""serialNumber"":{""FIRST"":""DEMO-UID-1"",""SECOND"":""DEMO-UID-2""},
             ""productDescription"":{""productName"":""Демо напій"",""barcode"":""2000000000015"",""uktzedCode"":""2203000100"",""batchSerial"":""B-DEMO"",""objectOrCountryCode"":""II-DEMO"",""taxRegime"":""DEMO"",""alcoholDetails"":{""volume"":0.5,""abv"":5}}},
            {""formTypeId"":92,""amount"":1,""serialNumber"":null,
             ""productDescription"":{""productName"":""Демо тютюн"",""tobaccoDetails"":{""itemBoxQuantity"":10,""productWeight"":0.02,""maxRetailPrice"":100}}}
          ],
          ""ugis"": [
            {""ugiCode"":""DEMO-GROUP-1"",""ugiId"":""77777777-7777-7777-7777-777777777777"",""productDescriptions"":[
              {""productName"":""Демо напій"",""barcode"":""2000000000015"",""uktzedCode"":""2203000100"",""amount"":2,""formTypeId"":91,""alcoholDetails"":{""volume"":0.5,""abv"":5}},
              {""productName"":""Демо рідина"",""amount"":3,""formTypeId"":93,""liquidDetails"":{""cartridgeVolume"":2,""nicotineContent"":0,""nicotineContentUnitId"":99,""maxRetailPrice"":50}}
            ]},
            {""ugiCode"":""DEMO-GROUP-UNKNOWN"",""ugiId"":null,""productDescriptions"":null},
            {""ugiCode"":""DEMO-GROUP-EMPTY"",""ugiId"":null,""productDescriptions"":[]}
          ],
          ""barcodes"": [{""barcode"":""2000000000015"",""amount"":2},{""barcode"":null,""amount"":0}]
        }";

        /// <summary>
        /// Follows the untyped JSON path: DeserializeObject, then EExciseAedJson.Object on the
        /// root, then ContentDetails.
        /// </summary>
        private static EExciseDocumentContent Parse(string json)
        {
            var serializer = new JavaScriptSerializer();
            return EExciseAedJson.ContentDetails(EExciseAedJson.Object(
                serializer.DeserializeObject(json)));
        }

        /// <summary>
        /// Takes the inspection built by EExciseAedReadSelfTest.DemoInspection and swaps its
        /// document content for the parsed fixture.
        /// </summary>
        internal static EExciseDocumentInspection DemoInspection()
        {
            var result = EExciseAedReadSelfTest.DemoInspection();
            result.Document.Content = Parse(Fixture);
            return result;
        }

        public static void Run()
        {
            var content = Parse(Fixture);
            Demand(content.DirectStamps.Count == 2 && content.Groups.Count == 3 &&
                content.Barcodes.Count == 2, "three separate representations are preserved");
            Demand(content.DirectStamps[0].Amount == 2 &&
                content.DirectStamps[0].Serials.Count == 2 &&
                content.DirectStamps[0].Serials[0].Key == "FIRST" &&
                content.DirectStamps[0].Serials[0].Value == "DEMO-UID-1" &&
                content.DirectStamps[1].Serials == null,
                "serial map is not a guessed range or extra quantities");
            // Group 0 reports 5 because its product amounts 2 and 3 are summed. A null product
            // list gives a null amount, while an empty list gives 0.
            Demand(content.Groups[0].ReportedAmount == 5 &&
                content.Groups[1].ReportedAmount == null &&
                content.Groups[1].Products == null && content.Groups[2].ReportedAmount == 0 &&
                content.Groups[2].Products.Count == 0,
                "unknown group contents are not an empty or zero group");
            // The liquid item carries unit id 99, and its display text is expected to still
            // contain that raw code.
            Demand(content.DirectStamps[0].Product.AlcoholVolume == 0.5 &&
                content.DirectStamps[1].Product.ItemBoxQuantity == 10 &&
                content.Groups[0].Products[1].Product.NicotineContent == 0 &&
                content.Groups[0].Products[1].Product.NicotineUnitId == 99 &&
                content.Groups[0].Products[1].Product.DetailsDisplay.Contains("Код 99"),
                "all physical families and unknown unit codes are independent");
            // Missing keys and explicit nulls are both expected to give null collections, while
            // empty arrays give empty, non-null collections.
            var empty = Parse("{}");
            var authoritativeEmpty = Parse(
                @"{""exciseStamps"":null,""ugis"":null,""barcodes"":null}");
            var zeroArrays = Parse(
                @"{""exciseStamps"":[],""ugis"":[],""barcodes"":[]}");
            Demand(empty.DirectStamps == null && authoritativeEmpty.Groups == null &&
                empty.Barcodes == null && zeroArrays.DirectStamps.Count == 0 &&
                zeroArrays.Groups.Count == 0 && zeroArrays.Barcodes.Count == 0,
                "missing or null sources differ from authoritative empty arrays");
            // A zero form code with an empty serial object must parse to an empty serial list, not
            // a null one.
            var zeroForm = Parse(@"{""exciseStamps"":[{""amount"":0,""formTypeId"":0,
""productDescription"":null,""serialNumber"":{}}]}").DirectStamps.Single();
            Demand(zeroForm.Serials.Count == 0,
                "zero and unknown numeric form code are not guessed");
            // The amounts 2147483647 + 1 give 2147483648, one past Int32.MaxValue, so the group
            // total must be held as a long.
            Demand(Parse(@"{""ugis"":[{""productDescriptions"":[{""amount"":2147483647,
""formTypeId"":1},{""amount"":1,""formTypeId"":1}]}]}").Groups.Single()
                .ReportedAmount == 2147483648L,
                "per-group reported amounts never overflow Int32");
            // Each entry breaks one type or range rule. These cover wrong container kinds, a
            // non-GUID or all-zero group id, a numeric barcode, and a negative, string or
            // over-Int32 amount. Others cover a missing form code, a fractional amount, an array
            // serial map, non-string serial values, and typed detail fields altered inside the
            // fixture.
            string[] invalid =
            {
                @"{""exciseStamps"":{}}", @"{""barcodes"":false}", @"{""ugis"":[5]}",
                @"{""ugis"":[{""productDescriptions"":{}}]}",
                @"{""ugis"":[{""ugiId"":""bad-id""}]}",
                @"{""ugis"":[{""ugiId"":""00000000-0000-0000-0000-000000000000""}]}",
                @"{""barcodes"":[{""barcode"":1,""amount"":2}]}",
                @"{""barcodes"":[{""amount"":-1}]}",
                @"{""barcodes"":[{""amount"":""1""}]}",
                @"{""barcodes"":[{""amount"":2147483648}]}",
                @"{""exciseStamps"":[{""amount"":1}]}",
                @"{""exciseStamps"":[{""amount"":1.5,""formTypeId"":1}]}",
                @"{""exciseStamps"":[{""amount"":1,""formTypeId"":1,""serialNumber"":[]}]}",
                @"{""exciseStamps"":[{""amount"":1,""formTypeId"":1,""serialNumber"":{""key"":false}}]}",
                @"{""exciseStamps"":[{""amount"":1,""formTypeId"":1,""serialNumber"":{""key"":null}}]}",
                Fixture.Replace("\"volume\":0.5", "\"volume\":\"0.5\""),
                Fixture.Replace("\"abv\":5", "\"abv\":false"),
                Fixture.Replace("\"productWeight\":0.02", "\"productWeight\":-1"),
                Fixture.Replace("\"nicotineContentUnitId\":99", "\"nicotineContentUnitId\":1.5"),
                Fixture.Replace("\"productName\":\"Демо напій\"", "\"productName\":false"),
                Fixture.Replace("\"alcoholDetails\":{\"volume\":0.5,\"abv\":5}", "\"alcoholDetails\":[]")
            };
            for (var index = 0; index < invalid.Length; index++)
            {
                var bad = invalid[index];
                Reject(() => Parse(bad), "XTRACE_AED_RESPONSE_INVALID");
            }
            // A 4097-character barcode must fail with the limit code rather than the
            // invalid-response code.
            Reject(() => Parse("{\"barcodes\":[{\"barcode\":\"" +
                new string('a', 4097) + "\",\"amount\":1}]}"),
                "XTRACE_AED_CONTENT_LIMIT");
            // JSON text cannot express these values, so they are injected through prebuilt
            // dictionaries that call ContentDetails directly.
            double[] nonFinite = { double.NaN, double.PositiveInfinity,
                double.NegativeInfinity };
            for (var index = 0; index < nonFinite.Length; index++)
            {
                var invalidNumber = nonFinite[index];
                Reject(() => EExciseAedJson.ContentDetails(new Dictionary<string, object>
                {
                    { "exciseStamps", new object[] { new Dictionary<string, object>
                    {
                        {"amount",1},{"formTypeId",1},{"productDescription",
                        new Dictionary<string,object>{{"alcoholDetails",
                        new Dictionary<string,object>{{"volume",invalidNumber}}}}}} } }
                }), "XTRACE_AED_RESPONSE_INVALID");
            }
            // 9000 serials plus 999 barcode entries are accepted, while 1000 barcode entries are
            // rejected. The test therefore expects one limit counted across both lists and pins
            // that exact boundary.
            var exactSerials = Enumerable.Range(0, 9000).ToDictionary(x => "s" + x, x => (object)("DEMO-" + x));
            var limitBody = new Dictionary<string, object>
            {
                { "exciseStamps", new object[] { new Dictionary<string, object>
                {
                    {"amount",9000},{"formTypeId",1},{"serialNumber",exactSerials}} } },
                { "barcodes", Enumerable.Range(0, 999).Select(x => (object)
                    new Dictionary<string,object>{{"amount",0}}).ToArray() }
            };
            Demand(EExciseAedJson.ContentDetails(limitBody).DirectStamps[0].Serials.Count ==
                9000, "exact combined content budget accepted");
            // Adding a single barcode entry pushes the same body one step past the combined limit.
            limitBody["barcodes"] = Enumerable.Range(0, 1000).Select(x => (object)
                new Dictionary<string, object> { { "amount", 0 } }).ToArray();
            Reject(() => EExciseAedJson.ContentDetails(limitBody), "XTRACE_AED_CONTENT_LIMIT");
        }

        /// <summary>
        /// Prefixes the message so a failing assertion identifies this self-test.
        /// </summary>
        private static void Demand(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("AED content self-test: " + message);
        }

        /// <summary>
        /// Requires the action to throw InvalidOperationException with exactly the given message.
        /// Other exception types propagate, a mismatched message fails through Demand, and a normal
        /// return is itself a failure.
        /// </summary>
        private static void Reject(Action action, string code)
        {
            try { action(); }
            catch (InvalidOperationException exception)
            {
                Demand(exception.Message == code, "expected " + code);
                return;
            }
            throw new InvalidOperationException("Expected AED content rejection: " + code);
        }
    }
}
