/*
 * Captures microphone sound as 16-bit mono PCM and hands it to a callback in pieces of about 100
 * ms. On Windows the constructor opens a winmm device, queues eight buffers and starts a
 * background thread. That thread walks the buffers in ring order, copying each finished one out,
 * queueing it again and passing the copy on. On a Mac an AudioQueue does the same through
 * Captured, which copies and re-enqueues each buffer. Dispose sets the shared stop flag first,
 * then either stops the queue or joins the poll thread before resetting and freeing the device's
 * buffers.
 */
using System.Runtime.InteropServices;

namespace BrameMex.Teleprompter.Engine.Voice;

/// <summary>
/// Microphone capture at 16 kHz mono 16-bit, the way the AppKit's SpeakerMonitor plays: winmm (waveIn) on
/// Windows, an AudioQueue on a Mac (its default input). Elsewhere there is none.
/// </summary>
internal sealed class Microphone : IDisposable
{
    /// <summary>
    /// BufferBytes is a tenth of a second of 2-byte samples: at 16000 Hz, 16000 / 10 * 2 = 3200
    /// bytes, so eight buffers hold about 800 ms of sound ahead of the consumer.
    /// </summary>
    private const int Rate = VoskRecognizer.SampleRate, Buffers = 8, BufferBytes = Rate / 10 * 2;
    private readonly Action<byte[]> _chunk;
    /// <summary>
    /// One unmanaged header and one unmanaged data block per buffer, used only on Windows; the same
    /// index pairs them.
    /// </summary>
    private readonly nint[] _headers = new nint[Buffers], _data = new nint[Buffers];
    private nint _device, _queue;
    private Thread? _poll;
    /// <summary>
    /// Volatile because the poll thread and the AudioQueue callback read it while Dispose sets it
    /// from another thread.
    /// </summary>
    private volatile bool _stop;
    /// <summary>
    /// Keeps the delegate handed to AudioQueueNewInput referenced for the object's lifetime, so the
    /// garbage collector cannot reclaim it while native code still calls it.
    /// </summary>
    private readonly InputCallback? _callback;

    /// <summary>
    /// On a Mac only the default input device is listed, and on other systems the list is empty. A
    /// missing library or entry point also gives an empty list rather than an exception.
    /// </summary>
    public static List<string> Names()
    {
        var names = new List<string>();
        try
        {
            if (OperatingSystem.IsWindows())
            {
                uint count = waveInGetNumDevs();
                for (uint i = 0; i < count; i++)
                {
                    var caps = new WaveInCaps();
                    if (waveInGetDevCapsW(i, ref caps, Marshal.SizeOf<WaveInCaps>()) == 0) names.Add(caps.szPname);
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                var address = new PropertyAddress { Selector = 0x64496E20 /* dIn */, Scope = 0x676C6F62 /* glob */ };
                uint size = 4;
                // Object 1 is the system object; asking it for the default input gives a device
                // id, and an error or an id of 0 means there is no input device.
                if (AudioObjectGetPropertyData(1, ref address, 0, 0, ref size, out uint device) != 0 || device == 0) return names;
                address.Selector = 0x6C6E616D; /* lnam */
                size = (uint)nint.Size;
                if (AudioObjectGetPropertyData(device, ref address, 0, 0, ref size, out nint name) != 0 || name == 0) return names;
                var buffer = new byte[256];
                // The name comes back as a CFString; it is written into a zero-terminated byte
                // buffer and decoded up to the first zero byte.
                if (CFStringGetCString(name, buffer, buffer.Length, 0x08000100)) names.Add(System.Text.Encoding.UTF8.GetString(buffer, 0, Array.IndexOf(buffer, (byte)0)));
                // Released after copying, since the property hands back a string the caller owns.
                CFRelease(name);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
        return names;
    }

    /// <summary>Starts capturing from microphone <paramref name="index"/> (-1: the default); each piece of about 100 ms goes to <paramref name="chunk"/>.</summary>
    public Microphone(int index, Action<byte[]> chunk)
    {
        _chunk = chunk;
        // On a Mac the index is not used: the queue captures from the default input.
        if (OperatingSystem.IsMacOS())
        {
            _callback = Captured;
            var format = new AudioStreamBasicDescription { SampleRate = Rate, FormatId = 0x6C70636D, FormatFlags = 12, BytesPerPacket = 2, FramesPerPacket = 1, BytesPerFrame = 2, ChannelsPerFrame = 1, BitsPerChannel = 16 };
            // Passing zero for the run loop lets the queue call Captured on one of its own
            // threads.
            Check(AudioQueueNewInput(ref format, _callback, 0, 0, 0, 0, out _queue), "AudioQueueNewInput");
            for (int i = 0; i < Buffers; i++)
            {
                Check(AudioQueueAllocateBuffer(_queue, BufferBytes, out nint buffer), "AudioQueueAllocateBuffer");
                Check(AudioQueueEnqueueBuffer(_queue, buffer, 0, 0), "AudioQueueEnqueueBuffer");
            }
            Check(AudioQueueStart(_queue, 0), "AudioQueueStart");
            return;
        }
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("no microphone capture on this system");
        var fmt = new WaveFormat { wFormatTag = 1, nChannels = 1, nSamplesPerSec = Rate, wBitsPerSample = 16, nBlockAlign = 2, nAvgBytesPerSec = Rate * 2 };
        // Opened with no callback; the thread below finds finished buffers by polling each
        // header's flags.
        Check(waveInOpen(out _device, index, ref fmt, 0, 0, 0), "waveInOpen");
        int headerSize = Marshal.SizeOf<WaveHeader>();
        for (int i = 0; i < Buffers; i++)
        {
            _data[i] = Marshal.AllocHGlobal(BufferBytes);
            _headers[i] = Marshal.AllocHGlobal(headerSize);
            // Every buffer is prepared and queued before waveInStart, so recording begins with all
            // eight in the device's hands.
            Queue(i);
        }
        Check(waveInStart(_device), "waveInStart");
        // winmm marks filled buffers done; a thread hands them on in order and queues them again.
        _poll = new Thread(() =>
        {
            // The device fills buffers in the order they were added, so waiting on index next and
            // then stepping round the ring delivers pieces in time order.
            for (int next = 0; !_stop;)
            {
                var header = Marshal.PtrToStructure<WaveHeader>(_headers[next]);
                // Bit 1 of dwFlags is the done flag; until it is set, the thread sleeps 20 ms,
                // well under the 100 ms one buffer takes to fill.
                if ((header.dwFlags & 1) == 0) { Thread.Sleep(20); continue; }
                var pcm = new byte[header.dwBytesRecorded];
                Marshal.Copy(_data[next], pcm, 0, pcm.Length);
                // The header must be unprepared before Queue rewrites it and prepares it again.
                waveInUnprepareHeader(_device, _headers[next], headerSize);
                // Once stopping has begun, the buffer is not queued again, so the reset in Dispose
                // finds no new work.
                if (_stop) break;
                // The buffer is requeued before the callback runs, so a slow consumer does not
                // starve the device; its bytes are already copied into pcm.
                Queue(next);
                if (pcm.Length > 0) _chunk(pcm);
                next = (next + 1) % Buffers;
            }
        }) { IsBackground = true, Name = "microphone" };
        _poll.Start();
    }

    /// <summary>
    /// Writes a fresh header with flags and the recorded count cleared, so a reused header no
    /// longer reads as done.
    /// </summary>
    private void Queue(int i)
    {
        int headerSize = Marshal.SizeOf<WaveHeader>();
        Marshal.StructureToPtr(new WaveHeader { lpData = _data[i], dwBufferLength = BufferBytes }, _headers[i], false);
        Check(waveInPrepareHeader(_device, _headers[i], headerSize), "waveInPrepareHeader");
        Check(waveInAddBuffer(_device, _headers[i], headerSize), "waveInAddBuffer");
    }

    /// <summary>
    /// Offsets 8 and 16 of the queue buffer hold its data pointer and the number of bytes recorded;
    /// the copy is made before the buffer goes back to the queue.
    /// </summary>
    private void Captured(nint user, nint queue, nint buffer, nint start, uint packets, nint descriptions)
    {
        if (_stop) return;
        var pcm = new byte[Marshal.ReadInt32(buffer, 16)];
        Marshal.Copy(Marshal.ReadIntPtr(buffer, 8), pcm, 0, pcm.Length);
        if (pcm.Length > 0) _chunk(pcm);
        // Enqueuing the same buffer again keeps eight in circulation; the result of this call is
        // not checked.
        AudioQueueEnqueueBuffer(queue, buffer, 0, 0);
    }

    /// <summary>
    /// The native calls checked here return 0 on success; any other code becomes an exception that
    /// names the call and the code.
    /// </summary>
    private static void Check(int result, string call)
    {
        if (result != 0) throw new InvalidOperationException($"{call} failed ({result})");
    }

    public void Dispose()
    {
        // Set before anything else, so the poll thread and Captured stop handing out sound.
        _stop = true;
        if (_queue != 0) { AudioQueueStop(_queue, true); AudioQueueDispose(_queue, true); _queue = 0; }
        if (_device == 0) return;
        // Joined before waveInReset and the frees, so the thread never reads a header that is
        // being released.
        _poll?.Join();
        // Reset hands back any buffers still queued, after which each one can be unprepared and
        // its memory freed.
        waveInReset(_device);
        int headerSize = Marshal.SizeOf<WaveHeader>();
        for (int i = 0; i < Buffers; i++)
        {
            if (_headers[i] != 0) waveInUnprepareHeader(_device, _headers[i], headerSize);
            Marshal.FreeHGlobal(_headers[i]); Marshal.FreeHGlobal(_data[i]);
        }
        waveInClose(_device); _device = 0;
    }

    [StructLayout(LayoutKind.Sequential)] private struct WaveFormat { public ushort wFormatTag, nChannels; public uint nSamplesPerSec, nAvgBytesPerSec; public ushort nBlockAlign, wBitsPerSample, cbSize; }
    /// <summary>
    /// Queue fills lpData and dwBufferLength; the poll thread reads dwBytesRecorded and dwFlags.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct WaveHeader { public nint lpData; public uint dwBufferLength, dwBytesRecorded; public nint dwUser; public uint dwFlags, dwLoops; public nint lpNext, reserved; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct WaveInCaps { public ushort wMid, wPid; public uint vDriverVersion; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname; public uint dwFormats; public ushort wChannels, wReserved1; }
    [DllImport("winmm.dll")] private static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern int waveInGetDevCapsW(nuint id, ref WaveInCaps caps, int size);
    [DllImport("winmm.dll")] private static extern int waveInOpen(out nint hwi, int deviceId, ref WaveFormat fmt, nint callback, nint instance, int flags);
    [DllImport("winmm.dll")] private static extern int waveInPrepareHeader(nint hwi, nint header, int size);
    [DllImport("winmm.dll")] private static extern int waveInUnprepareHeader(nint hwi, nint header, int size);
    [DllImport("winmm.dll")] private static extern int waveInAddBuffer(nint hwi, nint header, int size);
    [DllImport("winmm.dll")] private static extern int waveInStart(nint hwi);
    [DllImport("winmm.dll")] private static extern int waveInReset(nint hwi);
    [DllImport("winmm.dll")] private static extern int waveInClose(nint hwi);

    /// <summary>
    /// Cdecl matches the C calling convention the AudioQueue uses for its input callback.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void InputCallback(nint user, nint queue, nint buffer, nint start, uint packets, nint descriptions);
    [StructLayout(LayoutKind.Sequential)] private struct AudioStreamBasicDescription
    { public double SampleRate; public uint FormatId, FormatFlags, BytesPerPacket, FramesPerPacket, BytesPerFrame, ChannelsPerFrame, BitsPerChannel, Reserved; }
    [StructLayout(LayoutKind.Sequential)] private struct PropertyAddress { public uint Selector, Scope, Element; }
    private const string AudioToolbox = "/System/Library/Frameworks/AudioToolbox.framework/AudioToolbox";
    private const string CoreAudio = "/System/Library/Frameworks/CoreAudio.framework/CoreAudio";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    [DllImport(AudioToolbox)] private static extern int AudioQueueNewInput(ref AudioStreamBasicDescription format, InputCallback callback, nint user, nint runLoop, nint runLoopMode, uint flags, out nint queue);
    [DllImport(AudioToolbox)] private static extern int AudioQueueAllocateBuffer(nint queue, uint bytes, out nint buffer);
    [DllImport(AudioToolbox)] private static extern int AudioQueueEnqueueBuffer(nint queue, nint buffer, uint packets, nint descriptions);
    [DllImport(AudioToolbox)] private static extern int AudioQueueStart(nint queue, nint startTime);
    [DllImport(AudioToolbox)] private static extern int AudioQueueStop(nint queue, [MarshalAs(UnmanagedType.U1)] bool immediate);
    [DllImport(AudioToolbox)] private static extern int AudioQueueDispose(nint queue, [MarshalAs(UnmanagedType.U1)] bool immediate);
    [DllImport(CoreAudio)] private static extern int AudioObjectGetPropertyData(uint objectId, ref PropertyAddress address, uint qualifierSize, nint qualifier, ref uint dataSize, out uint data);
    [DllImport(CoreAudio)] private static extern int AudioObjectGetPropertyData(uint objectId, ref PropertyAddress address, uint qualifierSize, nint qualifier, ref uint dataSize, out nint data);
    [DllImport(CoreFoundation)] [return: MarshalAs(UnmanagedType.U1)] private static extern bool CFStringGetCString(nint text, byte[] buffer, nint size, uint encoding);
    [DllImport(CoreFoundation)] private static extern void CFRelease(nint value);
}
