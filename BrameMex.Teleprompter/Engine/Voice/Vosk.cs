/*
 * Runs speech recognition through the Vosk engine library that VoiceInstaller places on disk, and
 * reads 16 kHz mono 16-bit WAV files for it. The library and one model are loaded on the first
 * Open and then shared through static fields by every recognizer, which owns only its own native
 * handle. A caller opens a recognizer and feeds it audio with Accept. When Accept returns true the
 * caller reads Result; Partial gives the words heard so far, and Final gives the rest once the
 * audio ends. The engine's JSON answers become Said lists in Words.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace BrameMex.Teleprompter.Engine.Voice;

/// <summary>One heard word: its text, the engine's confidence and its time in seconds.</summary>
internal readonly record struct Said(string Word, double Conf, double Time);

/// <summary>
/// A Vosk recognizer on the engine library in VoiceInstaller.EngineFolder (the C API, called
/// through function pointers so nothing is loaded before voice follow is used), 16 kHz mono.
/// </summary>
internal sealed unsafe class VoskRecognizer : IDisposable
{
    /// <summary>
    /// Gate serialises the one-time loading; the library handle, the model handle and the function
    /// pointers are process-wide, not per recognizer.
    /// </summary>
    private static readonly object Gate = new();
    private static nint _library, _model;
    private static delegate* unmanaged[Cdecl]<int, void> _setLogLevel;
    private static delegate* unmanaged[Cdecl]<byte*, nint> _modelNew;
    private static delegate* unmanaged[Cdecl]<nint, float, nint> _new;
    private static delegate* unmanaged[Cdecl]<nint, float, byte*, nint> _newGrm;
    private static delegate* unmanaged[Cdecl]<nint, int, void> _setWords;
    private static delegate* unmanaged[Cdecl]<nint, byte*, int, int> _accept;
    private static delegate* unmanaged[Cdecl]<nint, nint> _result, _partial, _final;
    private static delegate* unmanaged[Cdecl]<nint, void> _free;

    public const int SampleRate = 16000;
    private nint _handle;

    private VoskRecognizer(nint handle) => _handle = handle;

    /// <summary>A recognizer limited to the grammar's words (null: any word), or why there is none.</summary>
    public static VoskRecognizer Open(IEnumerable<string>? grammar)
    {
        lock (Gate)
        {
            // A failed model load leaves _model at 0, so the next Open tries again. A missing
            // export throws before _library is set, so the library is looked up again too.
            if (_model == 0)
            {
                if (!VoiceInstaller.Installed) throw new InvalidOperationException("Voice follow is not installed (Help, Setup check installs it).");
                if (_library == 0)
                {
                    nint lib = NativeLibrary.Load(VoiceInstaller.LibraryPath);
                    nint F(string name) => NativeLibrary.GetExport(lib, name);
                    _setLogLevel = (delegate* unmanaged[Cdecl]<int, void>)F("vosk_set_log_level");
                    _modelNew = (delegate* unmanaged[Cdecl]<byte*, nint>)F("vosk_model_new");
                    _new = (delegate* unmanaged[Cdecl]<nint, float, nint>)F("vosk_recognizer_new");
                    _newGrm = (delegate* unmanaged[Cdecl]<nint, float, byte*, nint>)F("vosk_recognizer_new_grm");
                    _setWords = (delegate* unmanaged[Cdecl]<nint, int, void>)F("vosk_recognizer_set_words");
                    _accept = (delegate* unmanaged[Cdecl]<nint, byte*, int, int>)F("vosk_recognizer_accept_waveform");
                    _result = (delegate* unmanaged[Cdecl]<nint, nint>)F("vosk_recognizer_result");
                    _partial = (delegate* unmanaged[Cdecl]<nint, nint>)F("vosk_recognizer_partial_result");
                    _final = (delegate* unmanaged[Cdecl]<nint, nint>)F("vosk_recognizer_final_result");
                    _free = (delegate* unmanaged[Cdecl]<nint, void>)F("vosk_recognizer_free");
                    _library = lib;
                    // This runs once, only after every export has been found.
                    _setLogLevel(-1);
                }
                // Utf8 appends the terminating zero that the C string parameter needs; the array
                // stays pinned only for this call.
                fixed (byte* path = Utf8(VoiceInstaller.ModelFolder)) _model = _modelNew(path);
                if (_model == 0) throw new InvalidOperationException("The speech model in " + VoiceInstaller.ModelFolder + " could not be loaded.");
            }
            nint handle;
            // A grammar of "hello" and "world" is sent as the JSON array
            // ["hello","world","[unk]"], so speech outside the list still has an entry to match.
            if (grammar == null) handle = _new(_model, SampleRate);
            // Vosk's JSON reader keeps \u escapes as written, so apostrophes and accents go unescaped.
            else fixed (byte* json = Utf8(JsonSerializer.Serialize(grammar.Append("[unk]").ToArray(), Unescaped))) handle = _newGrm(_model, SampleRate, json);
            if (handle == 0) throw new InvalidOperationException("The speech engine could not start a recognizer.");
            // This turns on per-word entries, which Words reads from the "result" array with conf
            // and start. Without them, Words falls back to splitting "text".
            _setWords(handle, 1);
            return new VoskRecognizer(handle);
        }
    }

    private static readonly JsonSerializerOptions Unescaped = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static byte[] Utf8(string s) => System.Text.Encoding.UTF8.GetBytes(s + "\0");

    /// <summary>Takes 16-bit samples; true when an utterance has ended and <see cref="Result"/> holds it.</summary>
    public bool Accept(byte[] pcm, int count)
    {
        // The count is passed on as bytes, not samples. The array is pinned only while the engine
        // reads it.
        fixed (byte* data = pcm) return _accept(_handle, data, count) == 1;
    }

    /// <summary>The words of the utterance just ended, each with its confidence and start time.</summary>
    public List<Said> Result() => Words(_result(_handle));
    /// <summary>
    /// Final flushes whatever audio is still pending, for when the stream ends without an utterance
    /// closing.
    /// </summary>
    public List<Said> Final() => Words(_final(_handle));

    /// <summary>The words of the utterance so far (no times yet).</summary>
    public string Partial()
    {
        // A null pointer parses as "{}", which gives an empty string.
        using var doc = JsonDocument.Parse(Marshal.PtrToStringUTF8(_partial(_handle)) ?? "{}");
        return doc.RootElement.TryGetProperty("partial", out var p) ? p.GetString() ?? "" : "";
    }

    /// <summary>
    /// Missing values get defaults: conf becomes 1 and start becomes NaN, so callers can tell a
    /// missing time from a real zero.
    /// </summary>
    private static List<Said> Words(nint json)
    {
        using var doc = JsonDocument.Parse(Marshal.PtrToStringUTF8(json) ?? "{}");
        var list = new List<Said>();
        if (doc.RootElement.TryGetProperty("result", out var words))
            foreach (var w in words.EnumerateArray())
                list.Add(new Said(w.GetProperty("word").GetString() ?? "", w.TryGetProperty("conf", out var c) ? c.GetDouble() : 1,
                    w.TryGetProperty("start", out var s) ? s.GetDouble() : double.NaN));
        else if (doc.RootElement.TryGetProperty("text", out var text))
            list.AddRange((text.GetString() ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => new Said(w, 1, double.NaN)));
        return list;
    }

    /// <summary>
    /// The handle is cleared after freeing, so a second Dispose does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_handle != 0) _free(_handle);
        _handle = 0;
    }

    /// <summary>The samples of a 16-bit PCM WAV file recorded at 16 kHz mono.</summary>
    public static byte[] ReadWav(string path)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException(path + " is not a WAV file");
        r.ReadInt32();
        if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException(path + " is not a WAV file");
        bool checkedFormat = false;
        // Each chunk begins with an 8-byte id and size. A "data" chunk met before "fmt " is
        // skipped, because checkedFormat is still false.
        while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
        {
            string id = new(r.ReadChars(4));
            int size = r.ReadInt32();
            if (id == "fmt ")
            {
                // RIFF chunks are padded to an even length, so a size of 17 reads 18 bytes and
                // keeps the stream on the next header.
                var fmt = r.ReadBytes(size + (size & 1));
                // These are the fmt layout's format tag (offset 0), channels (2), sample rate (4)
                // and bits per sample (14); format 1 is plain PCM.
                int format = BitConverter.ToInt16(fmt, 0), channels = BitConverter.ToInt16(fmt, 2), rate = BitConverter.ToInt32(fmt, 4), bits = BitConverter.ToInt16(fmt, 14);
                if (format != 1 || channels != 1 || rate != SampleRate || bits != 16)
                    throw new InvalidDataException($"{Path.GetFileName(path)} is {rate} Hz, {channels} channel(s), {bits} bit; voice follow needs 16 kHz mono 16-bit PCM");
                checkedFormat = true;
            }
            else if (id == "data" && checkedFormat)
                return r.ReadBytes((int)Math.Min((uint)size, r.BaseStream.Length - r.BaseStream.Position));
            else r.BaseStream.Seek(size + (size & 1), SeekOrigin.Current);
        }
        // This is reached when the chunks run out before a data chunk that follows a checked fmt
        // chunk.
        throw new InvalidDataException(path + " has no 16 kHz mono sound in it");
    }
}
