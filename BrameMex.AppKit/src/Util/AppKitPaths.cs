namespace BrameMex.AppKit.Util;

// The kit's per-user data folder (LocalApplicationData/BrameMex/AppKit); callers create it when they write.
public static class AppKitPaths
    {
    public static string Sub (string name) =>
        Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData), "BrameMex", "AppKit", name) ;
    }
