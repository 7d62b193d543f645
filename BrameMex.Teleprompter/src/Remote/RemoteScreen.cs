/*
 * Serves phone and tablet clients over TLS, using a self-signed certificate kept on disk, and
 * checks that certificate with a six-digit code instead of a trust list. ScreenIdentity loads or
 * makes the certificate, and derives from it a fingerprint and a per-device code. ScreenServer
 * listens on the first free port and admits up to 16 connections. For each one it does the TLS
 * handshake, accepts a WebSocket upgrade for /screen, raises Connected with a new ScreenSession
 * and then runs that session. Each session has one reader that raises Message for every JSON text
 * message. It also has one writer that drains queued messages and then sends the latest position.
 * The session ends when either of those two loops stops.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using BrameMex.Teleprompter.Services;

namespace BrameMex.Teleprompter.Remote;

/// <summary>
/// TLS needs a certificate. Ours is made here and never leaves the computer. A phone cannot
/// check it against a trust list, so it checks it another way: the screen shows six digits
/// together with the computer's name, and the phone asks which six those really are. Someone
/// standing between the two sees a different pair of computers, or a different six digits.
/// </summary>
public sealed class ScreenIdentity : IDisposable
{
    private ScreenIdentity(X509Certificate2 certificate)
    {
        Certificate = certificate;
        // The fingerprint is the SHA-256 of the certificate's DER bytes, written as 64 lowercase
        // hex characters, and MatchCode hashes it again together with the device.
        Fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(certificate.RawData)).ToLowerInvariant();
    }

    public X509Certificate2 Certificate { get; }
    public string Fingerprint { get; }

    /// <summary>
    /// Reuses the stored certificate only while it stays valid for more than 30 more days.
    /// Otherwise it makes a 20-year one and overwrites the file. Read failures of the three caught
    /// kinds fall through to making a new certificate, and any other exception propagates to the
    /// caller.
    /// </summary>
    public static ScreenIdentity LoadOrCreate(string folder)
    {
        var path = Path.Combine(folder, "screen-identity.pfx");
        try
        {
            if (File.Exists(path))
            {
                var existing = Load(File.ReadAllBytes(path));
                if (existing != null && existing.NotAfter > DateTime.Now.AddDays(30))
                    return new ScreenIdentity(existing);
                existing?.Dispose();
            }
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException)
        {
            AppLog.Write($"phones and tablets: the certificate could not be read, making a new one: {ex.Message}");
        }

        using var key = System.Security.Cryptography.RSA.Create(2048);
        var request = new CertificateRequest("CN=BrameMex Teleprompter", key, System.Security.Cryptography.HashAlgorithmName.SHA256,
            System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        // NotBefore is a day in the past, so a clock up to a day behind still sees the certificate
        // as valid.
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(20));
        // The PFX carries the private key, which TLS needs to act as server. The returned identity
        // is loaded from these same bytes, so the certificate in use and the stored one are
        // identical.
        var pfx = cert.Export(X509ContentType.Pfx);

        Directory.CreateDirectory(folder);
        // No password: it would live next to the key in the same folder.
        var temp = path + ".part";
        File.WriteAllBytes(temp, pfx);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temp, path, overwrite: true);
        AppLog.Write("phones and tablets: made this computer's certificate");
        return new ScreenIdentity(Load(pfx)!);
    }

    /// <summary>
    /// On Windows the private key goes into the current user's key store.
    /// </summary>
    private static X509Certificate2 Load(byte[] pfx) =>
        OperatingSystem.IsWindows()
            ? X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.UserKeySet)
            : X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.DefaultKeySet);

    /// <summary>The six digits the phone and this computer must both read out, derived from the certificate and the device.</summary>
    public string MatchCode(string deviceId)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Fingerprint + "|" + deviceId));
        // The first four hash bytes are read as a big-endian unsigned number. For example, bytes
        // 00 01 86 A0 give 100000, shown as "100000", and bytes 00 00 00 07 give "000007".
        var n = (uint)(hash[0] << 24 | hash[1] << 16 | hash[2] << 8 | hash[3]);
        return (n % 1_000_000).ToString("000000", System.Globalization.CultureInfo.InvariantCulture);
    }

    public void Dispose() => Certificate.Dispose();
}

/// <summary>
/// Phone and tablet clients. Plain HTTP could not carry the 6-digit check, so this is TLS
/// with its own certificate and a WebSocket inside it.
/// </summary>
public sealed class ScreenServer : IDisposable
{
    /// <summary>
    /// When more than this many connections are open, each new client is closed as soon as it is
    /// accepted.
    /// </summary>
    private const int MaxConnections = 16;

    private readonly ScreenIdentity _identity;
    private readonly CancellationTokenSource _stop = new();
    private TcpListener? _listener;
    private int _connections;

    public ScreenServer(ScreenIdentity identity) => _identity = identity;

    public int Port { get; private set; }
    public event Action<ScreenSession>? Connected;

    /// <summary>From the requested port upwards, and says which one was used.</summary>
    public void Start(int port)
    {
        SocketException? last = null;
        // Tries at most ten ports, from port to port+9, never above 65535. For example, if 8443 is
        // taken and 8444 binds, Port becomes 8444. If every attempt fails, the last
        // SocketException is thrown.
        for (var p = port; p < port + 10 && p <= 65535; p++)
        {
            try
            {
                _listener = new TcpListener(System.Net.IPAddress.Any, p);
                _listener.Start();
                Port = p;
                _ = Task.Run(Accept);
                return;
            }
            catch (SocketException ex) { last = ex; }
        }
        throw last ?? new SocketException((int)SocketError.AddressAlreadyInUse);
    }

    private async Task Accept()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            // Dispose cancels the token and stops the listener, and either one ends this loop
            // quietly.
            try { client = await _listener!.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException) { return; }

            // Incrementing before the check keeps the count right under concurrent accepts. A
            // rejected client gives its slot back here, and an accepted one gives it back in
            // Serve's finally.
            if (Interlocked.Increment(ref _connections) > MaxConnections)
            {
                Interlocked.Decrement(ref _connections);
                client.Dispose();
                continue;
            }
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        var who = client.Client.RemoteEndPoint?.ToString() ?? "?";
        try
        {
            client.NoDelay = true;
            using var ssl = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            // The timeout covers the TLS handshake, the upgrade request and the 101 reply. The
            // session itself runs on _stop.Token, so it has no such limit.
            limit.CancelAfter(TimeSpan.FromSeconds(10)); // a client that never finishes being a client must not pile up.
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _identity.Certificate,
                EnabledSslProtocols = SslProtocols.None
            }, limit.Token);

            var key = await ReadUpgrade(ssl, limit.Token);
            // Null means the client hung up or was already answered with 404.
            if (key == null) return;

            // This is the WebSocket handshake proof: SHA-1 of the client's key plus the fixed
            // suffix from the standard, in Base64.
            var accept = Convert.ToBase64String(System.Security.Cryptography.SHA1.HashData(
                Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await ssl.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\n" +
                "Upgrade: websocket\r\nConnection: Upgrade\r\n" +
                "Sec-WebSocket-Accept: " + accept + "\r\n\r\n"), limit.Token);
            await ssl.FlushAsync(limit.Token);

            // After the 101 reply, the same TLS stream carries WebSocket frames, with a keep-alive
            // every 20 seconds.
            using var ws = WebSocket.CreateFromStream(ssl, new WebSocketCreationOptions
            {
                IsServer = true,
                KeepAliveInterval = TimeSpan.FromSeconds(20)
            });
            using var session = new ScreenSession(ws, who);
            // Connected is raised before Run, so handlers can attach to Message and Closed before
            // the first read.
            Connected?.Invoke(session);
            await session.Run(_stop.Token);
        }
        catch (Exception ex) when (ex is IOException or AuthenticationException or OperationCanceledException
            or WebSocketException or ObjectDisposedException or SocketException)
        {
            AppLog.Write($"phones and tablets: {who} went: {ex.GetType().Name}");
        }
        finally
        {
            // Runs on every exit, including exceptions that are not caught above, so the slot
            // taken in Accept is always released.
            Interlocked.Decrement(ref _connections);
            client.Dispose();
        }
    }

    /// <summary>
    /// Reads one byte at a time so that nothing past the blank line is taken from the stream,
    /// because those bytes belong to the WebSocket. After 8192 bytes it stops and parses what it
    /// has.
    /// </summary>
    private static async Task<string?> ReadUpgrade(Stream s, CancellationToken ct)
    {
        var buf = new List<byte>(1024);
        var one = new byte[1];
        while (buf.Count < 8192)
        {
            if (await s.ReadAsync(one, ct) == 0) return null;
            buf.Add(one[0]);
            if (buf.Count >= 4 && buf[^1] == '\n' && buf[^2] == '\r' && buf[^3] == '\n' && buf[^4] == '\r') break;
        }
        var lines = Encoding.ASCII.GetString(buf.ToArray()).Split("\r\n");
        string? key = null;
        var upgrade = false;
        // Skips the request line and any line without a name before a colon. Header names match in
        // any case, and a repeated Sec-WebSocket-Key keeps its last value.
        foreach (var line in lines.Skip(1))
        {
            var i = line.IndexOf(':');
            if (i <= 0) continue;
            var name = line[..i].Trim();
            var value = line[(i + 1)..].Trim();
            if (name.Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase)) key = value;
            else if (name.Equals("Upgrade", StringComparison.OrdinalIgnoreCase) && value.Equals("websocket", StringComparison.OrdinalIgnoreCase)) upgrade = true;
        }
        var request = lines[0].Split(' ');
        // The query is ignored, so "GET /screen?x=1" is accepted. Any other path or method, or a
        // request without an Upgrade or key header, gets a 404.
        if (request.Length < 2 || request[0] != "GET" || request[1].Split('?')[0] != "/screen" || !upgrade || key == null)
        {
            await s.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"), ct);
            return null;
        }
        return key;
    }

    public void Dispose()
    {
        // Cancelling ends Accept, every pending handshake and every running session, all through
        // linked tokens.
        _stop.Cancel();
        try { _listener?.Stop(); }
        catch (SocketException) { }
    }
}

/// <summary>
/// One phone or tablet. Two threads writing to one WebSocket at once corrupt it, so
/// messages queue and one sender sends.
/// </summary>
public sealed class ScreenSession : IDisposable
{
    public ScreenSession(WebSocket ws, string remote)
    {
        _ws = ws;
        Remote = remote;
    }

    private readonly WebSocket _ws;
    private readonly ConcurrentQueue<string> _queue = new();
    /// <summary>
    /// Starts at zero and is only released when at zero, so it works as a wake flag. Many calls to
    /// Send cause one wake-up, and the writer then drains everything waiting.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);
    private readonly CancellationTokenSource _end = new();
    private string? _position;
    private volatile bool _closeWhenSent;
    private const int MaxMessage = 65536;
    private const int MaxWaiting = 2000;

    public string Remote { get; }
    public event Action<JsonElement>? Message;
    public event Action? Closed;

    /// <summary>Something happened here and must be delivered.</summary>
    public void Send(string json)
    {
        // Once more than 2000 messages are waiting, the session is closed instead of queueing the
        // new one.
        if (_queue.Count > MaxWaiting)
        {
            AppLog.Write($"phones and tablets: {Remote} stopped reading; closing");
            Close();
            return;
        }
        _queue.Enqueue(json);
        Signal();
    }

    /// <summary>The position. Replaces the last one rather than queueing behind it.</summary>
    public void SendPosition(string json)
    {
        // Overwrites any position not yet sent. If three positions arrive before the writer wakes,
        // only the third goes out.
        Volatile.Write(ref _position, json);
        Signal();
    }

    private void Signal()
    {
        // After Dispose, a Send or SendPosition still stores its data but wakes nothing.
        try { if (_wake.CurrentCount == 0) _wake.Release(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Write what is queued, then close.</summary>
    public void CloseAfterSending()
    {
        _closeWhenSent = true;
        Signal();
    }

    public void Close()
    {
        try { _end.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    public async Task Run(CancellationToken stop)
    {
        using var both = CancellationTokenSource.CreateLinkedTokenSource(stop, _end.Token);
        var read = Read(both.Token);
        var write = Write(both.Token);
        // Whichever loop ends first, through a close from the client, an oversized message or
        // CloseAfterSending, cancels the other. Closed then fires once, after both loops have
        // finished.
        await Task.WhenAny(read, write);
        both.Cancel();
        try { await Task.WhenAll(read, write); }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or WebSocketException or ObjectDisposedException) { }
        finally { Closed?.Invoke(); }
    }

    private async Task Read(CancellationToken ct)
    {
        // Fragments collect in whole until EndOfMessage. Once they pass 64 KiB, Read returns and
        // so ends the session.
        var buf = new byte[16384];
        using var whole = new MemoryStream();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                if (r.MessageType == WebSocketMessageType.Close) return;

                whole.Write(buf, 0, r.Count);
                if (whole.Length > MaxMessage) return;
                if (r.EndOfMessage)
                {
                    if (r.MessageType == WebSocketMessageType.Text)
                    {
                        try
                        {
                            // GetBuffer avoids a copy and is read only up to Length. Clone lets
                            // the element outlive the disposed document. Handlers run on this
                            // reader task.
                            using var doc = JsonDocument.Parse(whole.GetBuffer().AsMemory(0, (int)whole.Length));
                            Message?.Invoke(doc.RootElement.Clone());
                        }
                        catch (JsonException)
                        {
                            AppLog.Write($"phones and tablets: {Remote} sent something that is not JSON");
                        }
                    }
                    // Binary messages are dropped, but they still count toward the size limit
                    // until they end.
                    whole.SetLength(0);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or WebSocketException or ObjectDisposedException) { }
    }

    private async Task Write(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await _wake.WaitAsync(ct);
                // Each round sends all queued events first and the latest position last.
                while (_queue.TryDequeue(out var msg))
                    await _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(msg)), WebSocketMessageType.Text, true, ct);
                if (_closeWhenSent)
                {
                    // Only sends the close frame. Returning ends Run, which then cancels the
                    // reader, and a pending position is not sent.
                    await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", ct);
                    return;
                }
                // Only the latest position is worth sending.
                var p = Interlocked.Exchange(ref _position, null);
                if (p != null) await _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(p)), WebSocketMessageType.Text, true, ct);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or WebSocketException or ObjectDisposedException) { }
    }

    public void Dispose()
    {
        // The WebSocket is not disposed here, because Serve owns it through its own using.
        _end.Dispose();
        _wake.Dispose();
    }
}
