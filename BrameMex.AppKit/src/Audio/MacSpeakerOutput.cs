/*
 * Plays 16-bit stereo PCM on macOS through an AudioToolbox output queue that owns a fixed ring of
 * sixteen native buffers. Write opens the queue, or reopens it on a rate change, then copies each
 * piece into the next ring slot and enqueues it. The Played callback clears that slot's byte count
 * when the queue hands the buffer back. _bytes is shared between the writer and that callback, so
 * every access uses Volatile.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace BrameMex.AppKit.Audio;

/// <summary>SpeakerMonitor's output on macOS: a ring of buffers played through an AudioToolbox audio queue.</summary>
internal sealed class MacSpeakerOutput
{
    /// <summary>
    /// Keeping the delegate in a field keeps it alive for as long as the native queue may call it.
    /// </summary>
    public MacSpeakerOutput(int maxPieceBytes) { _maxPieceBytes = maxPieceBytes; _callback = Played; }
    public bool IsOpen => _queue != 0;
    /// <summary>
    /// Returns null when the queue can't be opened or the buffer can't be enqueued, false when the
    /// piece is dropped, and true when it is queued.
    /// </summary>
    public bool? Write(byte[] pcm, int count, int rate, int maxQueuedMs, int startAfterMs)
    {
        if (_queue == 0 || rate != _rate) { Close(); if (!Open(rate)) return null; }
        var queued = 0; for (var i = 0; i < Buffers; i++) queued += Volatile.Read(ref _bytes[i]);
        // Four bytes per frame, for two 16-bit channels. At 48000 Hz this is 192 bytes per ms, so
        // a maxQueuedMs of 250 caps the queue at 48000 bytes.
        var bytesPerMs = _rate * 4 / 1000;
        // A piece is also dropped when the next slot in the ring is still held by the queue, even
        // if the total is under the cap.
        if (queued >= maxQueuedMs * bytesPerMs || Volatile.Read(ref _bytes[_next]) != 0) return false;
        // Once everything has played, the queue is paused so it refills to the start threshold
        // before it sounds again.
        if (queued == 0 && !_paused) { AudioQueuePause(_queue); _paused = true; }
        var slot = _next; _next = (_next + 1) % Buffers;
        // The handle points at the queue's buffer record: the data pointer is read at DataOffset
        // and the byte count is written at SizeOffset.
        var data = Marshal.ReadIntPtr(_buffers[slot], DataOffset);
        Marshal.Copy(pcm, 0, data, count);
        Marshal.WriteInt32(_buffers[slot], SizeOffset, count);
        // The count is set before enqueueing, so the callback's clear cannot be overwritten
        // afterwards.
        Volatile.Write(ref _bytes[slot], count);
        if (AudioQueueEnqueueBuffer(_queue, _buffers[slot], 0, 0) != 0) { Volatile.Write(ref _bytes[slot], 0); return null; }
        // Playback resumes only once queued audio reaches startAfterMs. For example, 90 ms at
        // 48000 Hz is 17280 bytes.
        if (_paused && queued + count >= startAfterMs * bytesPerMs && AudioQueueStart(_queue, 0) == 0) _paused = false;
        return true;
    }
    private bool Open(int rate)
    {
        var format = new AudioStreamBasicDescription { SampleRate = rate, FormatId = LinearPcm, FormatFlags = SignedPacked, BytesPerPacket = 4, FramesPerPacket = 1, BytesPerFrame = 4, ChannelsPerFrame = 2, BitsPerChannel = 16 };
        if (AudioQueueNewOutput(ref format, _callback, 0, 0, 0, 0, out _queue) != 0) { _queue = 0; return false; }
        // If any buffer allocation fails, the whole queue is disposed and Open reports failure.
        for (var i = 0; i < Buffers; i++) { if (AudioQueueAllocateBuffer(_queue, (uint)_maxPieceBytes, out _buffers[i]) != 0) { Close(); return false; } _bytes[i] = 0; }
        _rate = rate; _next = 0; _paused = true; return true;
    }
    public void Close()
    {
        if (_queue == 0) return;
        _ = AudioQueueStop(_queue, true);
        _ = AudioQueueDispose(_queue, true);
        _queue = 0; Array.Clear(_buffers); Array.Clear(_bytes); _rate = 0;
    }
    private void Played(nint user, nint queue, nint buffer)
    {
        // The returned buffer handle is matched against the ring to find which slot has become
        // free.
        for (var i = 0; i < Buffers; i++) if (_buffers[i] == buffer) { Volatile.Write(ref _bytes[i], 0); return; }
    }
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void OutputCallback(nint user, nint queue, nint buffer);
    [StructLayout(LayoutKind.Sequential)] private struct AudioStreamBasicDescription
    { public double SampleRate; public uint FormatId, FormatFlags, BytesPerPacket, FramesPerPacket, BytesPerFrame, ChannelsPerFrame, BitsPerChannel, Reserved; }
    [DllImport(AudioToolbox)] private static extern int AudioQueueNewOutput(ref AudioStreamBasicDescription format, OutputCallback callback, nint user, nint runLoop, nint runLoopMode, uint flags, out nint queue);
    [DllImport(AudioToolbox)] private static extern int AudioQueueAllocateBuffer(nint queue, uint bytes, out nint buffer);
    [DllImport(AudioToolbox)] private static extern int AudioQueueEnqueueBuffer(nint queue, nint buffer, uint packets, nint descriptions);
    [DllImport(AudioToolbox)] private static extern int AudioQueueStart(nint queue, nint startTime);
    [DllImport(AudioToolbox)] private static extern int AudioQueuePause(nint queue);
    [DllImport(AudioToolbox)] private static extern int AudioQueueStop(nint queue, [MarshalAs(UnmanagedType.U1)] bool immediate);
    [DllImport(AudioToolbox)] private static extern int AudioQueueDispose(nint queue, [MarshalAs(UnmanagedType.U1)] bool immediate);
    private const string AudioToolbox = "/System/Library/Frameworks/AudioToolbox.framework/AudioToolbox";
    private const int Buffers = 16, DataOffset = 8, SizeOffset = 16;
    private const uint LinearPcm = 0x6C70636D, SignedPacked = 12;
    private readonly int _maxPieceBytes; private readonly OutputCallback _callback;
    private readonly nint[] _buffers = new nint[Buffers]; private readonly int[] _bytes = new int[Buffers];
    private nint _queue; private int _rate, _next; private bool _paused;
}
