/*
 * Plays 16-bit stereo PCM pieces as a local monitor and counts which pieces were queued and which
 * were dropped. On macOS every piece goes to MacSpeakerOutput. Otherwise it drives a winmm
 * wave-out device using sixteen unmanaged header and data blocks allocated once in the
 * constructor. Write keeps at most MaxQueuedMs of audio queued, pauses the device when it drains
 * and restarts it once StartAfterMs has built up. One lock guards all device state, and muting,
 * Stop or a rate change close the device, discarding queued audio.
 */
using System;
using System.Runtime.InteropServices;

namespace BrameMex.AppKit.Audio;

/// <summary>Persistent Windows/macOS local monitor; no queued PCM is preserved across a full stop.</summary>
public sealed class SpeakerMonitor : IDisposable
{
    public long PiecesPlayed { get; private set; }
    public long PiecesDropped { get; private set; }

    private const int Buffers = 16;
    /// <summary>
    /// At 48000 Hz (192 bytes per ms) this is 200 ms, the most any single slot holds.
    /// </summary>
    private const int MaxPieceBytes = 38400;
    public const int MaxQueuedMs = 250;
    public const int StartAfterMs = 90;

    public SpeakerMonitor()
    {
        // The _mac field initializer has already run before this body, so on macOS no winmm blocks
        // are allocated.
        if (_mac is not null) return;
        for (var i = 0; i < Buffers; i++)
        {
            _headers[i] = Marshal.AllocHGlobal(Marshal.SizeOf<WaveHeader>());
            _data[i] = Marshal.AllocHGlobal(MaxPieceBytes);
            Marshal.StructureToPtr(default(WaveHeader), _headers[i], false);
        }
    }
    public bool IsOpen { get { lock (_gate) return _mac?.IsOpen ?? _device != 0; } }
    /// <summary>
    /// Muting closes the device at once, which discards queued audio; the next Write after unmuting
    /// reopens it.
    /// </summary>
    public bool Muted { get => _muted; set { lock (_gate) { _muted = value; if (value) CloseDevice(); } } }

    public void Write(byte[] pcm, int count, int sampleRate)
    {
        // Trims the piece to whole 4-byte frames and caps it to a slot's size: 1003 bytes becomes
        // 1000, and 50000 becomes 38400.
        count = Math.Min(count - count % 4, MaxPieceBytes); if (count <= 0 || sampleRate <= 0) return;
        lock (_gate)
        {
            if (_muted || _disposed) return;
            if (_mac is not null)
            {
                var queued = _mac.Write(pcm, count, sampleRate, MaxQueuedMs, StartAfterMs);
                // A null result means the queue couldn't open or enqueue, and it counts as neither
                // played nor dropped.
                if (queued is not null) { if (queued.Value) PiecesPlayed++; else PiecesDropped++; }
                return;
            }
            if (_device == 0 || sampleRate != _rate) { CloseDevice(); if (!OpenDevice(sampleRate)) return; }
            // Reclaim runs first so that finished slots are freed and the total counts only audio
            // still waiting.
            var queuedBytes = Reclaim();
            var bytesPerMs = _rate * 4 / 1000;
            if (queuedBytes >= MaxQueuedMs * bytesPerMs || _queued[_next]) { PiecesDropped++; return; }
            if (queuedBytes == 0 && !_paused) { waveOutPause(_device); _paused = true; }
            var slot = _next; _next = (_next + 1) % Buffers;
            Marshal.Copy(pcm, 0, _data[slot], count);
            // Writing a fresh header also clears the done flag left over from the slot's previous
            // use.
            Marshal.StructureToPtr(new WaveHeader { lpData = _data[slot], dwBufferLength = (uint)count }, _headers[slot], false);
            var headerSize = Marshal.SizeOf<WaveHeader>();
            // A failed prepare or write returns without counting the piece and leaves the slot
            // unmarked.
            if (waveOutPrepareHeader(_device, _headers[slot], headerSize) != 0) return;
            if (waveOutWrite(_device, _headers[slot], headerSize) != 0) { waveOutUnprepareHeader(_device, _headers[slot], headerSize); return; }
            _queued[slot] = true; _bytes[slot] = count; PiecesPlayed++;
            if (_paused && queuedBytes + count >= StartAfterMs * bytesPerMs) { waveOutRestart(_device); _paused = false; }
        }
    }
    /// <summary>
    /// No callback is given to waveOutOpen, so completion is found by polling each queued header's
    /// done flag. Finished headers are unprepared and their slots freed, and the bytes of the rest
    /// are summed.
    /// </summary>
    private int Reclaim()
    {
        var queued = 0; var headerSize = Marshal.SizeOf<WaveHeader>();
        for (var i = 0; i < Buffers; i++) if (_queued[i])
        {
            if ((Marshal.PtrToStructure<WaveHeader>(_headers[i]).dwFlags & WhdrDone) != 0) { waveOutUnprepareHeader(_device, _headers[i], headerSize); _queued[i] = false; } else queued += _bytes[i];
        }
        return queued;
    }
    private bool OpenDevice(int rate)
    {
        var fmt = new WaveFormat { wFormatTag = 1, nChannels = 2, nSamplesPerSec = (uint)rate, wBitsPerSample = 16, nBlockAlign = 4, nAvgBytesPerSec = (uint)(rate * 4) };
        if (waveOutOpen(out _device, WaveMapper, ref fmt, 0, 0, 0) != 0) { _device = 0; return false; }
        // The device opens paused, so nothing plays until StartAfterMs of audio is queued.
        _rate = rate; waveOutPause(_device); _paused = true; return true;
    }
    private void CloseDevice()
    {
        if (_mac is not null) { _mac.Close(); return; }
        if (_device == 0) return;
        // waveOutReset stops playback and returns pending buffers, so their headers can be
        // unprepared before waveOutClose.
        waveOutReset(_device);
        var headerSize = Marshal.SizeOf<WaveHeader>();
        for (var i = 0; i < Buffers; i++) { if (_queued[i]) waveOutUnprepareHeader(_device, _headers[i], headerSize); _queued[i] = false; }
        waveOutClose(_device); _device = 0; _rate = 0; _next = 0;
    }
    public void Stop() { lock (_gate) CloseDevice(); }
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            CloseDevice();
            // On macOS these blocks are zero, and FreeHGlobal of zero does nothing.
            for (var i = 0; i < Buffers; i++) { Marshal.FreeHGlobal(_headers[i]); Marshal.FreeHGlobal(_data[i]); _headers[i] = _data[i] = 0; }
            _disposed = true;
        }
    }

    [StructLayout(LayoutKind.Sequential)] private struct WaveFormat { public ushort wFormatTag, nChannels; public uint nSamplesPerSec, nAvgBytesPerSec; public ushort nBlockAlign, wBitsPerSample, cbSize; }
    [StructLayout(LayoutKind.Sequential)] private struct WaveHeader { public nint lpData; public uint dwBufferLength, dwBytesRecorded; public nint dwUser; public uint dwFlags, dwLoops; public nint lpNext, reserved; }
    [DllImport("winmm.dll")] private static extern int waveOutOpen(out nint hwo, int deviceId, ref WaveFormat fmt, nint callback, nint instance, int flags);
    [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(nint hwo, nint header, int size);
    [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(nint hwo, nint header, int size);
    [DllImport("winmm.dll")] private static extern int waveOutWrite(nint hwo, nint header, int size);
    [DllImport("winmm.dll")] private static extern int waveOutPause(nint hwo);
    [DllImport("winmm.dll")] private static extern int waveOutRestart(nint hwo);
    [DllImport("winmm.dll")] private static extern int waveOutReset(nint hwo);
    [DllImport("winmm.dll")] private static extern int waveOutClose(nint hwo);
    private const int WaveMapper = -1;
    private const uint WhdrDone = 1;
    private readonly object _gate = new();
    private readonly nint[] _headers = new nint[Buffers], _data = new nint[Buffers];
    private readonly int[] _bytes = new int[Buffers];
    private readonly bool[] _queued = new bool[Buffers];
    private readonly MacSpeakerOutput? _mac = OperatingSystem.IsMacOS() ? new MacSpeakerOutput(MaxPieceBytes) : null;
    private nint _device; private int _rate, _next; private bool _paused, _muted, _disposed;
}
