/*
 * Writes a typed accounting payload as JSON with the same 4 MiB length and depth-64 limits that
 * the payload deserializer applies when reading it back.
 */
using System;
using System.Web.Script.Serialization;

namespace NorvaFen.Accounting.Integration
{
    public static class NorvafenAccountingPayloadSerializer
    {
        public static string Serialize<T>(T value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            var serializer = new JavaScriptSerializer
            {
                MaxJsonLength =
                    4 * 1024 * 1024,
                RecursionLimit = 64
            };

            string json = serializer.Serialize(value);

            // A blank result is rejected as well as one longer than the 4 MiB limit.
            if (string.IsNullOrWhiteSpace(json) ||
                json.Length > 4 * 1024 * 1024)
            {
                throw new InvalidOperationException(
                    "NorvaFen accounting event payload is empty or exceeds 4 MiB.");
            }

            return json;
        }
    }
}
