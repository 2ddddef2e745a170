/*
 * Supplies a fixed document inspection built from an embedded JSON fixture. This lets the
 * self-tests exercise document parsing with no network request.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>The demo AED that the read, content and validation self-tests inspect.</summary>
    internal static class EExciseAedReadSelfTest
    {
        /// <summary>
        /// Parsed through the same EExciseAedJson.Object and Details calls that live document
        /// responses take in the sandbox client.
        /// </summary>
        internal const string DetailFixture = "{\"id\":\"88888888-8888-8888-8888-888888888888\",\"number\":\"AED-DEMO-1\",\"aedUserNumber\":\"DEMO-1\",\"documentTypeId\":1,\"documentTypeName\":\"Переміщення\",\"documentStatusId\":2,\"documentIndex\":1,\"createdAt\":\"2026-10-08T11:00:00Z\",\"senderEoId\":\"11111111-1111-1111-1111-111111111111\",\"senderEoName\":\"Демо відправник\",\"senderEoTaxId\":\"12345678\",\"recipientEoId\":\"22222222-2222-2222-2222-222222222222\",\"recipientEoName\":\"Демо отримувач\",\"recipientEoTaxId\":\"87654321\",\"exciseStampsCount\":2}";

        /// <summary>
        /// Parses the fixture on every call, so each caller gets objects of its own. History is an
        /// empty list rather than null.
        /// </summary>
        internal static EExciseDocumentInspection DemoInspection()
        {
            return new EExciseDocumentInspection
            {
                Document = EExciseAedJson.Details(EExciseAedJson.Object(new JavaScriptSerializer().DeserializeObject(DetailFixture))),
                History = new List<EExciseDocumentStatusChange>()
            };
        }
    }
}
