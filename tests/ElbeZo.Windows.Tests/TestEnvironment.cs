using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using ElbeZo.Windows.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElbeZo.Windows.Tests;

/// <summary>
/// Every file the tests make lives in one temp folder (XDG_DATA_HOME, TMPDIR), and the client
/// talks to the stub backend on 127.0.0.1, set before any test code runs.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "dorleno-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string RepoRoot = FindRepoRoot();
    public static string BackendUrl { get; private set; } = string.Empty;

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Path.Combine(Root, "tmp"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Root, "tmp"));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        BackendUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        Environment.SetEnvironmentVariable("DORLENO_API_URL", BackendUrl);
    }

    /// <summary>
    /// Puts the sing-box stand-in where SingBoxInstaller finds it installed.
    /// </summary>
    public static void InstallSingBoxStandIn()
    {
        Directory.CreateDirectory(AppPaths.SingBoxDirectory);
        File.Copy(Path.Combine(RepoRoot, "stubs", "sing-box", "sing-box.exe"), AppPaths.SingBoxExePath, true);
        File.SetUnixFileMode(AppPaths.SingBoxExePath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static string FindRepoRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "DorleNo.slnx"))) directory = directory.Parent!;
        return directory.FullName;
    }
}

/// <summary>
/// The stub backend, started once for the tests that use it, with its test-only route mapped.
/// </summary>
public sealed class Backend : IDisposable
{
    private readonly Process _process;
    private readonly ConcurrentQueue<string> _output = new();

    public Backend()
    {
        // The test assembly sits in bin/<configuration>/net10.0, and the backend is built alike.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var dll = Path.Combine(TestEnvironment.RepoRoot, "stubs", "Backend", "bin", configuration, "net10.0", "Backend.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(dll)! };
        foreach (var argument in new[] { dll, "--urls", TestEnvironment.BackendUrl, "--TestRoutes=true" }) start.ArgumentList.Add(argument);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data is not null) _output.Enqueue(e.Data); };
        _process.BeginOutputReadLine();
        using var http = new HttpClient();
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                http.GetStringAsync(TestEnvironment.BackendUrl + "/ip").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException) when (attempt < 150 && !_process.HasExited)
            {
                Thread.Sleep(200);
            }
        }
    }

    public async Task MakePaidAsync(string email)
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(TestEnvironment.BackendUrl + "/test/accounts/paid", new { email })).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The last reset code that the backend printed for the address, in place of an e-mail.
    /// </summary>
    public async Task<string> ResetCodeForAsync(string email)
    {
        var prefix = $"Password reset code for {email}: ";
        for (var attempt = 0; attempt < 50; attempt++)
        {
            var line = _output.LastOrDefault(item => item.StartsWith(prefix, StringComparison.Ordinal));
            if (line is not null) return line[prefix.Length..].Trim();
            await Task.Delay(100);
        }
        throw new TimeoutException("The backend printed no reset code for " + email);
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
    }
}

[CollectionDefinition("backend")]
public sealed class BackendCollection : ICollectionFixture<Backend>;
