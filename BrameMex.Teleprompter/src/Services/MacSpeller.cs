/*
 * Wraps the macOS NSSpellChecker by sending Objective-C messages through objc_msgSend. The
 * constructor loads AppKit, takes the shared checker and reserves one document tag. Check, Suggest
 * and Ignore all run their native work on the Avalonia UI thread. Each call builds a
 * CoreFoundation string from the .NET text, passes it as the NSString argument, and releases it
 * afterwards.
 */
using System.Runtime.InteropServices;
using Avalonia.Threading;

namespace BrameMex.Teleprompter.Services;

/// <summary>The Mac's built-in spell checker - the same one every native app uses, reached
/// through the Objective-C runtime.</summary>
internal sealed partial class MacSpeller : Speller
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    private const string CF = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    private readonly nint _checker;
    private readonly long _tag;

    public MacSpeller()
    {
        // Loading AppKit registers the NSSpellChecker class with the Objective-C runtime, so the
        // objc_getClass calls below can find it.
        NativeLibrary.Load("/System/Library/Frameworks/AppKit.framework/AppKit");
        _checker = Send(objc_getClass("NSSpellChecker"), Sel("sharedSpellChecker"));
        if (_checker == 0) throw new InvalidOperationException("NSSpellChecker is not available");
        // One tag is kept for the checker's lifetime, so words passed to Ignore also apply to
        // later Check and Suggest calls that send the same tag.
        _tag = SendLong(objc_getClass("NSSpellChecker"), Sel("uniqueSpellDocumentTag"));
        AppLog.Write("spell check: the Mac's spell checker");
    }

    public override string Name => "Mac";

    /// <summary>Word ranges, in the UTF-16 units .NET uses.</summary>
    public override unsafe Task<IReadOnlyList<(int Start, int Length)>> Check(string text) =>
        Dispatcher.UIThread.InvokeAsync<IReadOnlyList<(int, int)>>(() =>
        {
            var found = new List<(int, int)>();
            var ns = NsString(text);
            try
            {
                long at = 0;
                // The 5000-range cap bounds the work done on one very long text.
                while (at < text.Length && found.Count < 5000)
                {
                    long wordCount = 0;
                    // Language 0 passes nil, and wrap 0 stops the search at the end of the string
                    // instead of wrapping round to the start; wordCount receives a count that is
                    // not read here.
                    var r = SendRange(_checker, Sel("checkSpellingOfString:startingAt:language:wrap:inSpellDocumentWithTag:wordCount:"),
                                     ns, at, 0, 0, _tag, &wordCount);
                    // A zero-length range means no misspelling was found. A location before the
                    // start point would mean the search went backwards, so stopping here keeps the
                    // loop from repeating.
                    if (r.Length == 0 || r.Location < at) break;
                    if (r.Location >= text.Length) break;   // the trailing not-found range
                    // NSRange locations count UTF-16 units, as .NET string indices do, so they are
                    // cast without conversion.
                    found.Add(((int)r.Location, (int)r.Length));
                    // Resume just past the reported word; a word at 10 with length 4 makes the
                    // next search start at 14.
                    at = r.Location + r.Length;
                }
            }
            finally { CFRelease(ns); }
            return found;
        }).GetTask();

    public override Task<IReadOnlyList<string>> Suggest(string word) =>
        Dispatcher.UIThread.InvokeAsync<IReadOnlyList<string>>(() =>
        {
            var list = new List<string>();
            var ns = NsString(word);
            try
            {
                var guesses = SendGuesses(_checker, Sel("guessesForWordRange:inString:language:inSpellDocumentWithTag:"),
                                         new NSRange(0, word.Length), ns, 0, _tag);
                // A nil array is treated as having no guesses.
                long count = guesses == 0 ? 0 : SendLong(guesses, Sel("count"));
                for (long i = 0; i < count; i++) list.Add(ManagedString(SendIndex(guesses, Sel("objectAtIndex:"), i)));
            }
            finally { CFRelease(ns); }
            return list;
        }).GetTask();

    /// <summary>
    /// Post returns at once, so the word is ignored only after the queued work runs on the UI
    /// thread.
    /// </summary>
    public override void Ignore(string word) => Dispatcher.UIThread.Post(() =>
    {
        var ns = NsString(word);
        SendIgnore(_checker, Sel("ignoreWord:inSpellDocumentWithTag:"), ns, _tag);
        CFRelease(ns);
    });

    [DllImport(ObjC, EntryPoint = "objc_getClass")] private static extern nint objc_getClass(string name);
    [DllImport(ObjC, EntryPoint = "sel_registerName")] private static extern nint sel_registerName(string name);
    private static nint Sel(string name) => sel_registerName(name);

    /// <summary>
    /// The same objc_msgSend entry point is declared several times, each with the argument and
    /// return types of the selector it is used for.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint target, nint sel);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern long SendLong(nint target, nint sel);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint SendIndex(nint target, nint sel, long index);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern unsafe NSRange SendRange(nint target, nint sel, nint text, long start, nint language, byte wrap, long tag, long* wordCount);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint SendGuesses(nint target, nint sel, NSRange range, nint text, nint language, long tag);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void SendIgnore(nint target, nint sel, nint word, long tag);

    /// <summary>
    /// Mirrors Foundation's NSRange as two 64-bit fields, so it can be passed to and returned from
    /// objc_msgSend by value.
    /// </summary>
    private readonly struct NSRange { public readonly long Location, Length; public NSRange(long location, long length) { Location = location; Length = length; } }

    [DllImport(CF, EntryPoint = "CFStringGetLength")]
    private static extern long CFStringGetLength(nint s);
    [DllImport(CF, EntryPoint = "CFStringGetCharacters")]
    private static extern unsafe void CFStringGetCharacters(nint s, NSRange range, char* buffer);
    [DllImport(CF, EntryPoint = "CFStringCreateWithCharacters")]
    private static extern unsafe nint CFStringCreateWithCharacters(nint allocator, char* chars, long length);
    [DllImport(CF, EntryPoint = "CFRelease")]
    private static extern void CFRelease(nint cf);

    /// <summary>
    /// The fixed statement pins the string while CoreFoundation reads its characters. The returned
    /// object is owned by the caller, and each caller releases it with CFRelease.
    /// </summary>
    private static unsafe nint NsString(string s)
    { fixed (char* p = s) return CFStringCreateWithCharacters(0, p, s.Length); }
}
