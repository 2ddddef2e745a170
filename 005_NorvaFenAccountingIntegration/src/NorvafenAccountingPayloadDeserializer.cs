/*
 * Turns an accounting event's exact payload JSON into a typed object with JavaScriptSerializer. It
 * rejects blank input, text over 4 MiB (4,194,304 characters) and a null result. Every failure,
 * including a parser exception, comes out as InvalidOperationException, so callers handle a single
 * exception type.
 */
using System;
using System.Web.Script.Serialization;

namespace NorvaFen.Accounting.Integration
{
    public static class NorvafenAccountingPayloadDeserializer
    {
        public static T Deserialize<T>(string exactPayloadJson)
        {
            if (string.IsNullOrWhiteSpace(exactPayloadJson))
            {
                throw new InvalidOperationException(
                    "NorvaFen accounting event payload is empty.");
            }

            // Length is counted in UTF-16 characters before parsing. The limit matches the
            // serializer's own MaxJsonLength, so oversize text fails here with this message.
            if (exactPayloadJson.Length >
                4 * 1024 * 1024)
            {
                throw new InvalidOperationException(
                    "NorvaFen accounting event payload exceeds 4 MiB.");
            }

            var serializer = new JavaScriptSerializer
            {
                MaxJsonLength =
                    4 * 1024 * 1024,
                RecursionLimit = 64
            };

            T value;

            try
            {
                value = serializer.Deserialize<T>(exactPayloadJson);
            }
            catch (Exception exception)
            {
                // The parser's exception is kept as the inner exception, and the message names the
                // target type.
                throw new InvalidOperationException(
                    "NorvaFen accounting event JSON cannot be deserialized as " +
                    typeof(T).Name + ".",
                    exception);
            }

            // A literal JSON null yields null for reference types, and it is rejected here rather
            // than returned.
            if (value == null)
            {
                throw new InvalidOperationException(
                    "NorvaFen accounting event deserialized to null.");
            }

            return value;
        }
    }
}
