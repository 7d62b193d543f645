using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrameMex.Teleprompter.Services;
using BrameMex.Teleprompter.ViewModels;

namespace BrameMex.Teleprompter.Remote;

/// <summary>
/// The phone remote: a tiny web server inside the app, so a phone on the same
/// Wi-Fi can play, stop, change speed, move sections, and read what the
/// teleprompter is showing. It uses the same actions as the prompter's own
/// keys, so it can never do anything the app couldn't do anyway.
///
/// The phone has to prove who it is first, with a code shown on screen,
/// compared in fixed time. The check is rerun for each request, not
/// remembered, so changing the code ends every session.
/// </summary>
public sealed class WebRemote : IDisposable
{
    private readonly MainViewModel _vm;
    private readonly int _port;
    private readonly Func<string> _code;
    private readonly Func<bool> _localFree;
    private TcpListener? _listener;
    private readonly CancellationTokenSource _stop = new();

    /// <param name="localWithoutCode">Asked on every request: when it says yes,
    /// a request from this machine (loopback) is let in without a code.
    /// Everyone else still needs the code.</param>
    public WebRemote(MainViewModel vm, int port, Func<string> code, Func<bool> localWithoutCode)
    {
        _vm = vm;
        _port = port;
        _code = code;
        _localFree = localWithoutCode;
    }

    public void Start()
    {
        // Binds every IPv4 interface, so loopback and LAN clients both reach it. Addresses only
        // decides what is shown, not what is accepted.
        _listener = new TcpListener(IPAddress.Any, _port);
        _listener.Start();
        AppLog.Write($"phone remote: listening on port {_port} ({string.Join(", ", Addresses(_port))})");
        // Runs in the background so Start returns at once. Dispose ends the loop through _stop.
        _ = Task.Run(Accept);
    }

    /// <summary>The addresses the phone should open.
    /// LAN addresses only: this is a room-Wi-Fi remote, never the internet.</summary>
    public static List<string> Addresses(int port)
    {
        var found = new List<string>();
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up ||
                    nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var a = ua.Address.ToString();
                    // APIPA (169.254.x.x) is the computer talking to itself, not Wi-Fi.
                    if (a.StartsWith("169.254.", StringComparison.Ordinal)) continue;
                    found.Add($"http://{a}:{port}/");
                }
            }
        }
        catch (System.Net.NetworkInformation.NetworkInformationException) { }
        // The list is never empty, so the log line and any address shown always have something to
        // print.
        if (found.Count == 0) found.Add($"http://localhost:{port}/");
        return found;
    }

    private async Task Accept()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // Dispose cancels the token and stops the listener. Either one ends up in one of
                // the two break catches below.
                var client = await _listener!.AcceptTcpClientAsync(_stop.Token);
                // Not awaited: one slow phone must not hold up the next accept.
                _ = Task.Run(() => Serve(client));
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException e)
            {
                AppLog.Write("phone remote: " + e.Message);
                // Waits half a second so a socket error that keeps coming back doesn't spin the
                // loop.
                await Task.Delay(500);
            }
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                // Five seconds each way. Async reads and writes ignore the socket's own timeouts, so
                // a token ends them; it is tied to _stop, so Dispose ends this connection too.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                timeout.CancelAfter(5000);
                var stream = client.GetStream();
                var req = await ReadRequest(stream, timeout.Token);
                // A request that never finished its headers gets no reply at all; the connection
                // is just closed.
                if (req == null) return;

                // A code given in the query string is turned into a cookie,
                // and the cookie, once held, is what later requests carry.
                var local = client.Client.RemoteEndPoint is IPEndPoint ep && IPAddress.IsLoopback(ep.Address);
                var (status, contentType, body, setCookie) = Route(req.Value, local);

                var head = new StringBuilder();
                head.Append("HTTP/1.1 ").Append(status).Append("\r\n");
                head.Append("Content-Type: ").Append(contentType).Append("\r\n");
                // The body is already bytes, so this is its byte count, not a character count of
                // the UTF-8 text.
                head.Append("Content-Length: ").Append(body.Length.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
                // Connection: close matches the one-request-per-connection model: nothing after
                // the first request is read.
                head.Append("Cache-Control: no-store\r\nConnection: close\r\nX-Content-Type-Options: nosniff\r\n");
                if (setCookie != null)
                    head.Append("Set-Cookie: tpcode=").Append(setCookie).Append("; Path=/; Max-Age=31536000; SameSite=Strict; HttpOnly\r\n");
                head.Append("\r\n");
                var headBytes = Encoding.ASCII.GetBytes(head.ToString());
                timeout.CancelAfter(5000);
                await stream.WriteAsync(headBytes, timeout.Token);
                await stream.WriteAsync(body, timeout.Token);
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
            {
                // A phone that walks out of range mid-request is routine.
            }
        }
    }

    /// <summary>One HTTP request. No keep-alive and no body is needed: every
    /// endpoint is a GET with its arguments in the query string.</summary>
    private readonly record struct Request(
        string Method,
        string Path,
        Dictionary<string, string> Query,
        Dictionary<string, string> Headers);

    private static async Task<Request?> ReadRequest(NetworkStream stream, CancellationToken ct)
    {
        // The request line and headers; no body is read.
        var buf = new byte[8192];
        var total = 0;
        while (total < buf.Length)
        {
            var n = await stream.ReadAsync(buf.AsMemory(total, buf.Length - total), ct);
            if (n <= 0) break;
            total += n;
            // The buffer is searched again after each read, so headers split across packets are
            // still found. Stops at 8192 bytes; headers longer than that have no blank line and
            // come back null.
            if (Encoding.ASCII.GetString(buf, 0, total).Contains("\r\n\r\n")) break;
        }
        var text = Encoding.ASCII.GetString(buf, 0, total);
        var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (end < 0) return null;

        var lines = text[..end].Split("\r\n");
        var parts = lines[0].Split(' ');
        if (parts.Length < 2) return null;
        var target = parts[1];
        var path = target;
        var qs = "";
        var i = target.IndexOf('?');
        // Whatever follows the first '?' is the query string, and only the part before it is used
        // as the path.
        if (i >= 0) { path = target[..i]; qs = target[(i + 1)..]; }

        var q = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in qs.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.IndexOf('=');
            var k = Uri.UnescapeDataString(kv < 0 ? pair : pair[..kv]).Replace('+', ' ');
            var v = kv < 0 ? "" : Uri.UnescapeDataString(pair[(kv + 1)..].Replace('+', ' '));
            // A repeated key keeps its last value.
            q[k] = v;
        }
        var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var c = line.IndexOf(':');
            // c > 0 skips lines with no name before the colon.
            if (c > 0) h[line[..c].Trim()] = line[(c + 1)..].Trim();
        }
        return new Request(parts[0], path, q, h);
    }

    /// <summary>
    /// What a request produces: (status, content type, body, cookie to set).
    /// API calls are run on the UI thread: every one of them touches the view
    /// model.
    ///
    /// <paramref name="local"/> is whether the request came from this machine
    /// (loopback): when the local setting allows it, such a request is let in
    /// without a code. For anyone else the code is still needed.
    /// </summary>
    private (string Status, string Type, byte[] Body, string? SetCookie) Route(Request r, bool local)
    {
        // Read per request rather than cached, so a new code takes effect on the very next
        // request.
        var code = _code();
        var given = r.Query.GetValueOrDefault("code")
                    ?? r.Headers.GetValueOrDefault("X-Code")
                    ?? CookieCode(r.Headers.GetValueOrDefault("Cookie"));
        // The code is looked for in the query, then the X-Code header, then the cookie, and the
        // first one found is the only one checked. _localFree is only asked for loopback requests.
        var authorised = (local && _localFree()) || (given != null && FixedTimeEquals(given, code));
        // A correct code in the URL is remembered as a cookie, so the phone can
        // be given the address with the code in it once.
        var setCookie = r.Query.ContainsKey("code") && authorised ? code : null;

        // The page is always 200: the full remote when authorised, otherwise the login page.
        if (r.Path is "/" or "/index.html")
            return ("200 OK", "text/html; charset=utf-8",
                    Encoding.UTF8.GetBytes(authorised ? RemotePage.Html : RemotePage.Login), setCookie);

        // Paths outside /api/ get 404 before the code is checked.
        if (!r.Path.StartsWith("/api/", StringComparison.Ordinal))
            return ("404 Not Found", "text/plain", Encoding.UTF8.GetBytes("not found"), null);

        if (!authorised)
            return ("403 Forbidden", "application/json", Json(new { ok = false, error = "the code is needed" }), null);

        object? result = null;
        string? error = null;
        // Invoke blocks this connection's task until the UI thread has run the call. Only
        // ArgumentException becomes a 400.
        Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
        {
            try { result = Api(r); }
            catch (ArgumentException e) { error = e.Message; }
        });
        if (error != null)
            return ("400 Bad Request", "application/json", Json(new { ok = false, error }), null);
        return ("200 OK", "application/json", Json(new { ok = true, data = result }), setCookie);
    }

    /// <summary>
    /// The API the page is built on. Small on purpose: every endpoint is either
    /// "what is on screen" or "do one action", and the action is a prompter
    /// action by ID, so the phone can't invent behaviour of its own.
    /// </summary>
    private object? Api(Request r)
    {
        switch (r.Path)
        {
            case "/api/status":
                return _vm.RemoteStatus();

            case "/api/do":
            {
                // "a" wins over "action". A missing one becomes "", so Find is never given null.
                var a = r.Query.GetValueOrDefault("a") ?? r.Query.GetValueOrDefault("action") ?? "";
                var action = KeyMap.Find(a) ?? throw new ArgumentException("no such action: " + a);
                _vm.Do(action.Id);
                return _vm.RemoteStatus();
            }

            case "/api/speed":
                // Invariant culture, so "1.5" parses the same whatever the machine's locale. A
                // missing v fails to parse.
                if (!double.TryParse(r.Query.GetValueOrDefault("v"), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    throw new ArgumentException("speed needs v=NUMBER");
                _vm.SetSpeed(v);
                return _vm.RemoteStatus();

            case "/api/section":
                if (!int.TryParse(r.Query.GetValueOrDefault("i"), out var i))
                    throw new ArgumentException("section needs i=NUMBER");
                _vm.GoToSection(i);
                return _vm.RemoteStatus();

            case "/api/actions":
                return KeyMap.Actions.Select(a => new { id = a.Id, group = a.Group, name = a.Title }).ToArray();

            default:
                throw new ArgumentException("no such request: " + r.Path);
        }
    }

    // ---------- auth helpers ----------

    /// <summary>The tpcode cookie out of a Cookie header, which is what the page
    /// sends on every request once it has been shown the code.</summary>
    private static string? CookieCode(string? cookie)
    {
        if (cookie == null) return null;
        foreach (var c in cookie.Split(';'))
        {
            var t = c.Trim();
            // 7 is the length of "tpcode=". The first tpcode cookie wins.
            if (t.StartsWith("tpcode=", StringComparison.Ordinal)) return t[7..];
        }
        return null;
    }

    /// <summary>Constant time for any two strings, so the code can't be guessed
    /// digit by digit from how long a mismatch takes to refuse.</summary>
    private static bool FixedTimeEquals(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    private static byte[] Json(object o) => JsonSerializer.SerializeToUtf8Bytes(o);

    public void Dispose()
    {
        _stop.Cancel();
        try { _listener?.Stop(); } catch (SocketException) { }
        AppLog.Write("phone remote: stopped");
    }
}
