using System;
using System.Globalization;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Local candidate codec for review:
    /// fiscal document time -> YYYYMMDDHHMMSS int64.
    /// </summary>
    public static class PrroDpsDateTimeCodec
    {
        /// <summary>
        /// The result has 14 digits and fits in a long, for example 2024-03-05 14:07:09 gives
        /// 20240305140709. The offset is dropped and the wall-clock time is kept as given.
        /// </summary>
        public static long Encode(DateTimeOffset localTime)
        {
            return long.Parse(Format(localTime), CultureInfo.InvariantCulture);
        }

        public static string Format(DateTimeOffset localTime)
        {
            return localTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }
    }
}
