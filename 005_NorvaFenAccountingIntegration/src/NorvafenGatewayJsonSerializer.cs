/*
 * Reads and writes gateway JSON with a 32 MiB length limit and depth 96, larger than the 4 MiB and
 * depth 64 used for single event payloads. Both directions reject blank text and text over 32 MiB.
 */
using System;
using System.Web.Script.Serialization;

namespace NorvaFen.Accounting.Integration
{
    public static class NorvafenGatewayJsonSerializer
    {
        public static string Serialize<T>(T value)
        {
            if (value == null) throw new ArgumentNullException("value");
            string json = NewSerializer().Serialize(value);
            // The length is checked after serializing because the output size is only known then.
            if (string.IsNullOrWhiteSpace(json) || json.Length > 32 * 1024 * 1024)
            {
                throw new InvalidOperationException(
                    "Відповідь шлюзу порожня або перевищує дозволений розмір.");
            }
            return json;
        }

        public static T Deserialize<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json) || json.Length > 32 * 1024 * 1024)
            {
                throw new InvalidOperationException(
                    "Відповідь шлюзу порожня або перевищує дозволений розмір.");
            }

            try
            {
                // The null check sits inside the try, so its exception is also caught below and
                // ends up as the inner exception of the general parse error.
                T value = NewSerializer().Deserialize<T>(json);
                if (value == null) throw new InvalidOperationException("Шлюз повернув null.");
                return value;
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(
                    "Не вдалося розібрати JSON-відповідь шлюзу NorvaFen.",
                    exception);
            }
        }

        /// <summary>
        /// A new serializer is built for each call, so no serializer state is carried between
        /// calls.
        /// </summary>
        private static JavaScriptSerializer NewSerializer()
        {
            return new JavaScriptSerializer
            {
                MaxJsonLength = 32 * 1024 * 1024,
                RecursionLimit = 96
            };
        }
    }
}
