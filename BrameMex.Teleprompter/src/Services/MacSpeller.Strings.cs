namespace BrameMex.Teleprompter.Services;

internal sealed partial class MacSpeller
{
    /// <summary>An NSString (the same object as a CFString) read into a .NET string.</summary>
    private static unsafe string ManagedString(nint s)
    {
        long length = CFStringGetLength(s);
        var chars = new char[length];
        fixed (char* p = chars) CFStringGetCharacters(s, new NSRange(0, length), p);
        return new string(chars);
    }
}
