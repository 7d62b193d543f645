namespace BrameMex.AppKit.Feedback;

/// <summary>
/// The feedback state a program keeps on a user's computer. The registration
/// lives in the roaming application data folder. The outbox and the send log
/// live in the local one. An environment variable can point all of them at
/// another folder.
/// </summary>
public static class FeedbackPaths
{
    /// <summary>
    /// The default address of the report API. Any other server is set through
    /// an address override.
    /// </summary>
    public const string DefaultServer = "https://feedback.example/api/feedback/v1/";

    /// <summary>
    /// The environment variable that points a program at another report server,
    /// meant for tests. It must be an https address; plain http is accepted only
    /// to 127.0.0.1. When it is empty, the default server is used.
    /// </summary>
    public const string UrlVariable = "BRAMEMEX_FEEDBACK_URL";

    /// <summary>The environment variable naming a folder that holds all feedback files instead of the default ones.</summary>
    public const string DataVariable = "BRAMEMEX_FEEDBACK_DATA";

    private static string? DataOverride
    {
        get
        {
            var value = Environment.GetEnvironmentVariable(DataVariable);
            // An empty variable counts as not set.
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }

    /// <summary>This computer's registration, one for all programs that share this code.</summary>
    public static string ClientFile => DataOverride is not null
        ? Path.Combine(DataOverride, "client.json")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrameMex", "Feedback", "client.json");

    /// <summary>This user's folder under the local data folder, holding the outbox and the send log.</summary>
    public static string LocalFolder => DataOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrameMex", "Feedback");

    /// <summary>Reports that could not be sent, kept until they are.</summary>
    public static string OutboxFolder => Path.Combine(LocalFolder, "outbox");

    /// <summary>Every report sent from this computer, with the ticket it got back.</summary>
    public static string SentFile => Path.Combine(LocalFolder, "sent.json");

    /// <summary>
    /// True whenever the override variable is set to anything at all, even text that Resolve would
    /// reject.
    /// </summary>
    public static bool IsTestServer
    {
        get
        {
            var overrideUrl = Environment.GetEnvironmentVariable(UrlVariable);
            return overrideUrl is not null && overrideUrl.Length > 0;
        }
    }

    /// <summary>
    /// Where requests are sent: the compiled-in default, or the override
    /// given in the environment.
    /// </summary>
    public static Uri Server => Resolve(Environment.GetEnvironmentVariable(UrlVariable));

    /// <summary>The server for an override address, or the default server when no override is given.</summary>
    public static Uri Resolve(string? overrideUrl)
        => string.IsNullOrWhiteSpace(overrideUrl) ? new Uri(DefaultServer) : Check(overrideUrl.Trim(), allowLoopbackHttp: true);

    /// <summary>
    /// A missing trailing slash is added so that paths resolved against the address land beneath
    /// it. For example, ".../v1" becomes ".../v1/".
    /// </summary>
    public static Uri Check(string url, bool allowLoopbackHttp)
    {
        if (!url.EndsWith('/')) url += "/";
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            throw new ArgumentException("not a web address: " + url);
        if (uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0)
            throw new ArgumentException("the feedback server address may not hold a user name, a query or a fragment: " + url);
        var https = uri.Scheme == Uri.UriSchemeHttps;
        var loopbackHttp = uri.Scheme == Uri.UriSchemeHttp && allowLoopbackHttp && uri.Host == "127.0.0.1";
        if (!https && !loopbackHttp)
            throw new ArgumentException("the feedback server must be an https address (plain http only to 127.0.0.1, for tests): " + url);
        return uri;
    }

    public static string Key(Uri server)
        => server.AbsoluteUri.TrimEnd('/').ToLowerInvariant() + "/";

    /// <summary>
    /// Addresses this code used to send to. Records saved under one of them
    /// count as belonging to the default server.
    /// </summary>
    public static readonly string[] RetiredServers =
    {
        "https://old-feedback.example/api/feedback/v1/",
    };

    /// <summary>Whether two addresses name the same server, where a retired address counts as the default one.</summary>
    public static bool SameServer(string? a, string? b) => a is not null && b is not null
        && string.Equals(Current(a).TrimEnd('/'), Current(b).TrimEnd('/'),
            StringComparison.OrdinalIgnoreCase);

    private static string Current(string address)
    {
        foreach (var old in RetiredServers)
            if (string.Equals(old.TrimEnd('/'), address.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                return DefaultServer;
        return address;
    }
}
