/*
 * Starts the feedback server script with python3 and learns its port from the first line the
 * script prints, so tests can talk to it over loopback. The same file defines the non-parallel
 * collection for tests that set process-wide environment variables. It also offers helpers for the
 * API base URL and a free loopback port. The script is found by walking up the parent folders of
 * the source file's folder, the working folder and the app base folder, in that order.
 */
using Xunit;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace BrameMex.Tests.AppKit;

/// <summary>Tests that set process-wide environment variables run on their own.</summary>
[CollectionDefinition("AppKit environment", DisableParallelization = true)]
public sealed class AppKitEnvironment { }

/// <summary>stubs/feedback_server.py, started with python3 on a 127.0.0.1 port, killed on Dispose.</summary>
public sealed class FeedbackStub : IDisposable
{
    private readonly Process _process;

    public FeedbackStub(int port = 0, int skew = 0)
    {
        _process = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Script(), port.ToString(), "--skew", skew.ToString() },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Stderr is drained and thrown away so the child never blocks on a full pipe. Stdout is
        // read only for the first line.
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        var line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("the feedback stub did not start");
        Port = int.Parse(line.TrimEnd('/')[(line.TrimEnd('/').LastIndexOf(':') + 1)..]);
    }

    public int Port { get; }

    public static string Url(int port) => $"http://127.0.0.1:{port}/api/feedback/v1/";

    /// <summary>
    /// Binding port 0 on loopback lets the system pick a free port. The listener is stopped before
    /// returning, so nothing holds the port for the caller.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string Script([CallerFilePath] string here = "")
    {
        // The source tree's copy; from the working folder upwards when the build maps source paths.
        var candidates = new[] { Path.GetDirectoryName(here)!, Environment.CurrentDirectory, AppContext.BaseDirectory };
        foreach (var start in candidates)
            for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "stubs", "feedback_server.py")))
                    return Path.Combine(dir.FullName, "stubs", "feedback_server.py");
        throw new FileNotFoundException("stubs/feedback_server.py");
    }

    public void Dispose()
    {
        // The whole process tree is killed, not only python3, and the call waits for the exit
        // before disposing.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
