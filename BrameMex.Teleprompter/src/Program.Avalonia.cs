using Avalonia;

namespace BrameMex.Teleprompter;

public static partial class Program
{
    /// <summary>
    /// Avalonia's set-up. Public and static because the designer calls it by this name; the App
    /// does the desktop set-up itself once the framework is up.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
