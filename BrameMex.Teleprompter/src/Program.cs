using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media;
using Microsoft.Win32;
using BrameMex.AppKit.Updates;
using BrameMex.AppKit.Avalonia;

namespace BrameMex.Teleprompter;

public static partial class Program
{
    // Velopack owns this entry point: it applies a staged update and reports setup events
    // on the way in (install / update / uninstall), then hands back to the app.
    [STAThread]
    public static void Main (string[] args)
    {
        // This must run before Avalonia starts, since setup events may end the process before any
        // window exists.
        Velopack.VelopackApp.Build().SetArgs (args).Run();
        // Reached only when Velopack hands control back.
        BuildAvaloniaApp().StartWithClassicDesktopLifetime (args);
    }
}
