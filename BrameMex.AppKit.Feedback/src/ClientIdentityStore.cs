namespace BrameMex.AppKit.Feedback;

using System.Text.Json;

/// <summary>This computer's key at one feedback server, as the server issued it at registration.</summary>
public sealed record ClientIdentity(string ClientId, string ClientSecret, DateTimeOffset IssuedAt);

/// <summary>
/// The client identities of this computer, one per server key, in one file shared by every program
/// that uses this package.
/// </summary>
public sealed class ClientIdentityStore
{
    public ClientIdentityStore(string? file = null) => FilePath = file ?? FeedbackPaths.ClientFile;

    public string FilePath { get; }

    public ClientIdentity? Load(string serverKey)
        => Read().TryGetValue(serverKey, out var identity) ? identity : null;

    /// <summary>Callers hold <see cref="Lock"/>, so an identity another program saved in between is kept.</summary>
    public void Save(string serverKey, ClientIdentity identity)
    {
        var all = Read();
        all[serverKey] = identity;
        Write(all);
    }

    public void Forget(string serverKey)
    {
        var all = Read();
        if (all.Remove(serverKey)) Write(all);
    }

    /// <summary>
    /// A lock across programs and runs, held while an identity is checked and replaced: a <c>.lock</c>
    /// file beside the store, opened with FileShare.None, as <see cref="FeedbackSentLog"/> does.
    /// </summary>
    public async Task<IDisposable> Lock(CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
        var giveUpAt = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            try { return new FileStream(FilePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < giveUpAt) { await Task.Delay(50, ct); }
        }
    }

    private Dictionary<string, ClientIdentity> Read()
    {
        try
        {
            if (!File.Exists(FilePath)) return new();
            using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<Dictionary<string, ClientIdentity>>(stream, FeedbackJson.Options) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable file holds no identity; the next registration writes over it.
            return new();
        }
    }

    private void Write(Dictionary<string, ClientIdentity> all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
        AtomicFile.Write(FilePath, JsonSerializer.SerializeToUtf8Bytes(all, FeedbackJson.Indented));
    }
}
