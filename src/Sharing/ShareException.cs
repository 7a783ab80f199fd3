namespace D4BuildGenerator.Sharing;

/// <summary>
/// A publish that didn't. Carries the one thing the window can act on: whether
/// waiting and trying again might work, or whether the key itself has to change.
/// </summary>
public sealed class ShareException : Exception
{
    /// <summary>
    /// Only the factories below build these. Status 0 means no HTTP status was received.
    /// </summary>
    private ShareException(int status, string message, bool transient) : base(message)
    {
        Status = status;
        Transient = transient;
    }

    public int Status { get; }

    /// <summary>True where the site might answer after a pause; false where retrying the identical request can only repeat it.</summary>
    public bool Transient { get; }

    /// <summary>True when the site refused the publishing key.</summary>
    public bool KeyRefused => Status == 401;

    internal static ShareException Unreachable(string host)
        => new(0, $"Can't reach {host}. Check your connection.", true);

    internal static ShareException Stalled()
        => new(0, "The connection stalled.", true);

    /// <summary>
    /// Not transient, because resending the identical request can only bring back the same
    /// unreadable answer.
    /// </summary>
    internal static ShareException BadAnswer()
        => new(0, "The publishing server sent an answer this client does not understand.", false);

    /// <summary>
    /// When the server sends no message, 403 and 422 fall back to fixed text. Any status not listed
    /// is transient only when it is 500 or above, so an unknown 4xx is never retried.
    /// </summary>
    public static ShareException FromStatus(int status, string? serverMessage, string host)
        => status switch
        {
            401 => new(status, "Your publishing key was refused. Connect again under Publishing…", false),
            403 => new(status, serverMessage ?? "Someone else published that.", false),
            412 => new(
                status,
                "This page changed or was unpublished elsewhere. Automatic update stopped. Refresh its status before publishing again.",
                false),
            413 => new(status, "This build is larger than the publishing server accepts.", false),
            422 => new(status, $"The publishing server rejected this build: {serverMessage ?? "it is not a valid build file."}", false),
            429 => new(status, "Too many wrong keys were tried from this network. Try again in 10 minutes.", false),
            502 or 503 or 504 => new(status, "The publishing server isn't running right now.", true),
            507 => new(status, "The publishing space is full. Ask the site's owner to make room.", false),
            _ => new(status, $"{host} answered {status}{(serverMessage is null ? "." : $": {serverMessage}")}", status >= 500),
        };
}
