using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using BrameMex.Teleprompter.Services;

namespace BrameMex.Teleprompter.Remote;

/// <summary>
/// Announces this display on the network as a <c>_siggyprompter._tcp</c> service, so a phone or tablet on the same
/// network learns the address without anyone typing one. The announcement carries nothing that is not public.
/// Registration goes through the Mac's DNS service discovery or Windows' DNS API; elsewhere nothing is announced.
/// </summary>
public sealed class ScreenAdvert : IDisposable
{
    /// <summary>The network service type.</summary>
    public const string ServiceType = "_siggyprompter._tcp";

    private nint _macRef;

    // On Windows registration completes asynchronously, so the request, the instance and the delegate are kept
    // referenced for the object's lifetime.
    private nint _winRequest;
    private nint _winInstance;
    private nint _winIp;
    private WinComplete? _winDone;

    // DNS_REQUEST_PENDING, which is what an accepted announcement returns.
    private const uint RequestPending = 9506;

    [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "DNSServiceRegister")]
    private static extern int DNSServiceRegister(out nint sdRef, uint flags, uint interfaceIndex,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string regtype,
        nint domain, nint host, ushort port, ushort txtLen, byte[] txtRecord, nint callBack, nint context);

    [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "DNSServiceRefDeallocate")]
    private static extern void DNSServiceRefDeallocate(nint sdRef);

    [DllImport("dnsapi.dll", EntryPoint = "DnsServiceConstructInstance", CharSet = CharSet.Unicode)]
    private static extern nint DnsServiceConstructInstance(string serviceName, string hostName,
        nint ip4, nint ip6, ushort port, ushort priority, ushort weight, uint propertiesCount,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] keys,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] values);

    [DllImport("dnsapi.dll", EntryPoint = "DnsServiceRegister")]
    private static extern uint DnsServiceRegister(nint request, nint cancel);

    [DllImport("dnsapi.dll", EntryPoint = "DnsServiceDeRegister")]
    private static extern uint DnsServiceDeRegister(nint request, nint cancel);

    [DllImport("dnsapi.dll", EntryPoint = "DnsServiceFreeInstance")]
    private static extern void DnsServiceFreeInstance(nint instance);

    public bool Running { get; private set; }

    /// <summary>Starts announcing on the Mac or on Windows; elsewhere it does nothing.</summary>
    public void Start(string name, int port, IReadOnlyDictionary<string, string> txt)
    {
        // A full stop would split the instance name into separate labels.
        name = name.Replace('.', '-');
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                StartMac(name, port, txt);
            }
            else if (OperatingSystem.IsWindows())
            {
                StartWindows(name, port, txt);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or ExternalException)
        {
            // Losing the announcement costs discovery, not the remote.
            AppLog.Write("phones and tablets: the network announcement is not available here: " + ex.Message);
        }
    }

    /// <summary>Every IPv4 address this computer has, skipping link-local ones, with those on adapters that have a gateway first.</summary>
    public static List<string> Addresses()
    {
        // When set, this comma-separated list replaces detection entirely, in the order given.
        string? fixed_ = Environment.GetEnvironmentVariable("BRAMEMEX_SCREEN_ADDRESSES");
        if (!string.IsNullOrEmpty(fixed_))
        {
            return fixed_.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        List<string> withGateway = new();
        List<string> rest = new();
        try
        {
            foreach (NetworkInterface i in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (i.OperationalStatus != OperationalStatus.Up || i.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                IPInterfaceProperties props = i.GetIPProperties();
                foreach (UnicastIPAddressInformation a in props.UnicastAddresses)
                {
                    if (a.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        continue;
                    }

                    string address = a.Address.ToString();
                    if (address.StartsWith("169.254.", StringComparison.Ordinal))
                    {
                        continue; // link-local
                    }

                    (props.GatewayAddresses.Count > 0 ? withGateway : rest).Add(address);
                }
            }
        }
        catch (NetworkInformationException)
        {
            // an empty list is not an error.
        }

        // Gateway addresses first, then the rest; StartWindows announces only the first entry.
        withGateway.AddRange(rest);
        return withGateway;
    }

    private void StartMac(string name, int port, IReadOnlyDictionary<string, string> txt)
    {
        // Each key=value pair sits behind a single-byte length, the shape a TXT record takes.
        List<byte> records = new();
        foreach ((string key, string value) in txt)
        {
            byte[] one = Encoding.UTF8.GetBytes(key + "=" + value);
            // A TXT string's length is a single byte, so a pair over 255 bytes is dropped rather
            // than truncated.
            if (one.Length > 255)
            {
                continue;
            }

            records.Add((byte)one.Length);
            records.AddRange(one);
        }

        // The port goes in network byte order.
        ushort wirePort = (ushort)(((port & 0xFF) << 8) | ((port >> 8) & 0xFF));
        int rc = DNSServiceRegister(out _macRef, 0, 0, name, ServiceType, nint.Zero, nint.Zero,
            wirePort, (ushort)records.Count, records.ToArray(), nint.Zero, nint.Zero);
        // Zero means success; the reference stays in _macRef and must live for the announcement to
        // continue.
        Running = rc == 0;
        AppLog.Write(Running ? "phones and tablets: announced as " + name : $"phones and tablets: the Mac would not announce this ({rc})");
    }

    private void StartWindows(string name, int port, IReadOnlyDictionary<string, string> txt)
    {
        // Windows wants a full instance name and a host name, both ending in .local.
        string[] keys = txt.Keys.ToArray();
        string[] values = txt.Values.ToArray();
        string instance = name + "." + ServiceType + ".local";
        string host = Environment.MachineName + ".local";
        string? ip = Addresses().FirstOrDefault();
        if (ip != null && IPAddress.TryParse(ip, out IPAddress? parsed))
        {
            // Without a usable address _winIp stays zero and the instance is built with no IPv4
            // address.
            _winIp = Marshal.AllocHGlobal(4);
            Marshal.Copy(parsed.GetAddressBytes(), 0, _winIp, 4);
        }

        _winInstance = DnsServiceConstructInstance(instance, host, _winIp, nint.Zero, (ushort)port, 0, 0, (uint)keys.Length, keys, values);
        if (_winInstance == nint.Zero)
        {
            AppLog.Write("phones and tablets: Windows would not build the announcement");
            return;
        }

        // Kept in a field so the garbage collector does not reclaim the delegate before Windows
        // calls it back.
        _winDone = (status, _, inst) =>
        {
            if (status != 0)
            {
                AppLog.Write($"phones and tablets: Windows refused the announcement ({status})");
            }

            if (inst != nint.Zero)
            {
                DnsServiceFreeInstance(inst);
            }
        };
        // Stays allocated until the process ends, because a pending registration still points into
        // it.
        _winRequest = Marshal.AllocHGlobal(Marshal.SizeOf<RegisterRequest>());
        Marshal.StructureToPtr(new RegisterRequest
        {
            Version = 1,
            ServiceInstance = _winInstance,
            CompletionCallback = Marshal.GetFunctionPointerForDelegate(_winDone),
        }, _winRequest, false);
        uint rc = DnsServiceRegister(_winRequest, nint.Zero);
        // An accepted registration answers pending rather than zero; the outcome comes later
        // through the callback.
        Running = rc == RequestPending;
        AppLog.Write(Running ? "phones and tablets: announced as " + name : $"phones and tablets: Windows would not announce this ({rc})");
    }

    public void Dispose()
    {
        try
        {
            if (_macRef != nint.Zero)
            {
                DNSServiceRefDeallocate(_macRef);
            }

            // Deregistration needs the same request block that registered the service.
            if (_winRequest != nint.Zero && Running)
            {
                DnsServiceDeRegister(_winRequest, nint.Zero);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // nothing to take back on a machine that never had the API
        }

        _macRef = nint.Zero;
        Running = false;
    }

    // Mirrors the native DNS_SERVICE_REGISTER_REQUEST.
    private struct RegisterRequest
    {
        public uint Version;
        public uint InterfaceIndex;
        public nint ServiceInstance;
        public nint CompletionCallback;
        public nint QueryContext;
        public nint Credentials;
        public int UnicastEnabled;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void WinComplete(uint status, nint context, nint instance);
}
