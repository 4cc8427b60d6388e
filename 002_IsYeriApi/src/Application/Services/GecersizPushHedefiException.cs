/*
 * Sealed exception whose message is the given reason, optionally wrapping an inner exception.
 */
namespace IsYeriApi.Application.Services;

public sealed class GecersizPushHedefiException : Exception
{
    public GecersizPushHedefiException(string sebep, Exception? innerException = null) : base(sebep, innerException)
    {
    }
}
