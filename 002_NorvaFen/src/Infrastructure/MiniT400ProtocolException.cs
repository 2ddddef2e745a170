/*
 * Reports a protocol failure as an IOException that also records whether the caller may retry the
 * operation.
 */
using System.IO;

namespace NorvaFen.Infrastructure
{
    public sealed class MiniT400ProtocolException : IOException
    {
        public MiniT400ProtocolException(string message, bool retryable)
            : base(message)
        {
            Retryable = retryable;
        }

        public bool Retryable { get; }
    }
}
