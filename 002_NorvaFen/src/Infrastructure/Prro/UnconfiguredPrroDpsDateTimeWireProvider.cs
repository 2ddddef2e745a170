using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroClock
    {
        DateTimeOffset Now { get; }
    }

    public sealed class SystemPrroClock : IPrroClock
    {
        /// <summary>
        /// DateTimeOffset.Now carries the machine's local offset. FixedPrroClock lets tests pin the
        /// time.
        /// </summary>
        public DateTimeOffset Now => DateTimeOffset.Now;
    }

    public sealed class FixedPrroClock : IPrroClock
    {
        public FixedPrroClock(DateTimeOffset value)
        {
            Now = value;
        }

        public DateTimeOffset Now { get; }
    }

    /// <summary>
    /// Unconfigured placeholder for the Check.date_time wire encoding.
    /// This provider deliberately reports not configured and throws if encoding is requested,
    /// so downstream code cannot submit a check with an unreviewed date/time encoding.
    /// </summary>
    public sealed class UnconfiguredPrroDpsDateTimeWireProvider : IPrroDpsDateTimeWireProvider
    {
        public bool IsConfigured => false;
        public string ProviderId => "UNCONFIGURED-DPS-DATETIME-v0.43";
        public string ConfigurationMessage => "Official Check.date_time int64 epoch/unit has not been reviewed against DPS TEST; fail closed.";

        /// <summary>
        /// Always throws, and IsConfigured is false, so no check can be sent with this date/time
        /// encoding.
        /// </summary>
        public long EncodeReviewedWireValue(DateTime documentLocalTime)
        {
            throw new InvalidOperationException(ConfigurationMessage);
        }
    }
}
