namespace BrameMex.AppKit.Feedback;

/// <summary>What went wrong, with what the server (or this computer's own checks) said to tell the person.</summary>
public sealed class FeedbackException : Exception
{
    public FeedbackException(string code, string message, bool local = false,
        int? httpStatus = null, TimeSpan? retryAfter = null, DateTimeOffset? serverTime = null,
        Exception? inner = null) : base(message, inner)
    {
        Code = code;
        Local = local;
        HttpStatus = httpStatus;
        RetryAfter = retryAfter;
        ServerTime = serverTime;
    }

    public string Code { get; }

    /// <summary>Raised by this computer's own checks, before or without the server.</summary>
    public bool Local { get; }

    public int? HttpStatus { get; }
    public TimeSpan? RetryAfter { get; }

    /// <summary>The server's clock when it answered.</summary>
    public DateTimeOffset? ServerTime { get; }

    /// <summary>
    /// Worth trying again later, automatically: the server is unreachable,
    /// busy, or its clock is out. Anything else needs a person to decide,
    /// such as an identity refused again after registering anew.
    /// </summary>
    public bool IsTransient => Code is "network" or "server_error" or "rate_limited"
        or "stale_timestamp" or "bad_reply";
}
