namespace BrameMex.AppKit.Setup;

// One row of Microsoft's release index: a .NET channel such as "10.0", its latest runtime, and when
// its support ends.
public sealed record DotNetChannel (string Channel, string LatestRuntime, bool Security,
    string SupportPhase, DateTime? EndOfSupport, string ReleaseType)
    {
    // Null for a missing runtime or a preview.
    public Version? LatestVersion => DotNetReleases.ParseVersion (LatestRuntime) ;
    }
