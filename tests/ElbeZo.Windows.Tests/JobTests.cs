/*
 * Tests each user-facing job end to end by calling ApiClient, the session and device stores,
 * VpnEngine, the payment helpers and UpdateService the way the windows do, against the shared
 * backend fixture. SignUpAsync registers a fresh random account for each test and can mark it paid
 * through the fixture, so tests never share account state. The VPN tests install a sing-box
 * executable into AppPaths first and then check the engine's flags, the pid file and the runtime
 * log. They also cover crash recovery and a failing executable.
 */
using System.Diagnostics;
using System.Text.Json;
using ElbeZo.Windows.Api;
using ElbeZo.Windows.Models;
using ElbeZo.Windows.Services;
using Xunit;

namespace ElbeZo.Windows.Tests;

/// <summary>
/// One test a job, calling the code as the windows do, against the stub backend.
/// </summary>
[Collection("backend")]
public sealed class JobTests(Backend backend)
{
    /// <summary>
    /// Shared by sign-up, sign-in and the reset test, which checks that this old password stops
    /// working.
    /// </summary>
    private const string Password = "correct horse";
    private readonly ApiClient _api = new();

    private static string NewEmail() => $"user-{Guid.NewGuid():N}@example.com";

    /// <summary>
    /// Registers first and only then upgrades through the fixture, because MakePaidAsync acts on an
    /// existing email.
    /// </summary>
    private async Task<(string Email, string Token)> SignUpAsync(bool paid = false)
    {
        var email = NewEmail();
        var response = await _api.RegisterAsync(email, Password);
        if (paid) await backend.MakePaidAsync(email);
        return (email, response.Token);
    }

    [Fact]
    public async Task SignUpThenSignIn_KeepsTheTokenInTheSessionStore()
    {
        var email = NewEmail();
        var registered = await _api.RegisterAsync(email, Password);
        var signedIn = await _api.LoginAsync(email, Password);

        Assert.Equal(email, registered.Account.Email);
        // A freshly registered account signs in with access status "expired".
        Assert.Equal("expired", signedIn.Account.AccessStatus);
        Assert.False(string.IsNullOrWhiteSpace(signedIn.Token));
        // Each step uses a new SessionStore, so the token must survive beyond a single instance.
        new SessionStore().SaveToken(signedIn.Token);
        Assert.Equal(signedIn.Token, new SessionStore().LoadToken());
        new SessionStore().Clear();
        Assert.Null(new SessionStore().LoadToken());
    }

    [Fact]
    public async Task WrongPasswordAndSecondSignUp_AreRefusedWithTheirCodes()
    {
        var (email, _) = await SignUpAsync();

        var wrong = await Assert.ThrowsAsync<ApiException>(() => _api.LoginAsync(email, "wrong password"));
        var twice = await Assert.ThrowsAsync<ApiException>(() => _api.RegisterAsync(email, Password));

        Assert.Equal(("invalid_credentials", 401), (wrong.ErrorCode, wrong.StatusCode));
        Assert.Equal("email_already_exists", twice.ErrorCode);
    }

    [Fact]
    public async Task UnpaidAccount_HasNoVpnProfileAndNoDevice()
    {
        var (email, token) = await SignUpAsync();

        var account = await _api.GetAccountStatusAsync(token);
        var profile = await Assert.ThrowsAsync<ApiException>(() => _api.GetVpnProfileAsync(token, "nl-ams-1", false));
        var device = await Assert.ThrowsAsync<ApiException>(() => _api.RegisterDeviceAsync(token, Guid.NewGuid().ToString(), "PC", "windows"));

        Assert.Equal(email, account.Email);
        Assert.False(account.Features.Vpn);
        Assert.Equal(0, account.Features.MaxDevices);
        Assert.Equal("subscription_required", profile.ErrorCode);
        Assert.Equal("subscription_required", device.ErrorCode);
    }

    [Fact]
    public async Task PaidAccount_RegistersItsDeviceAndConnectsThroughSingBox()
    {
        var (_, token) = await SignUpAsync(paid: true);
        var deviceId = new DeviceIdentityService().GetOrCreateDeviceId();
        // A second service instance returns the same id, which shows the id is persisted and not
        // regenerated.
        Assert.Equal(deviceId, new DeviceIdentityService().GetOrCreateDeviceId());

        await _api.RegisterDeviceAsync(token, deviceId, "PC", "windows");
        var devices = await _api.GetDevicesAsync(token);
        Assert.Equal(deviceId, Assert.Single(devices).EffectiveId);

        var profile = await _api.GetVpnProfileAsync(token, "nl-ams-1", false);
        TestEnvironment.InstallSingBoxStandIn();
        using var engine = new VpnEngine();
        // With (true, false) this yields a non-empty list, as RulesTests checks, so the config
        // carries route excludes.
        var excludes = RoutingPolicy.ResolveRussianRouteExcludes(true, false);
        await engine.ConnectAsync(profile, new BypassStore().LoadProcessPaths(), excludes, new Progress<string>());

        Assert.True(engine.IsConnected);
        Assert.True(engine.IsRunning);
        Assert.Equal("nl-ams-1", engine.ActiveServerId);
        Assert.Equal("127.0.0.1", engine.VerifiedPublicIp);
        Assert.Contains(profile.Uuid, File.ReadAllText(AppPaths.SingBoxConfigPath));
        Assert.Contains("sing-box stand-in: started", await WaitForLogAsync("started"));

        await engine.DisconnectAsync();
        Assert.False(engine.IsRunning);
        Assert.False(engine.IsConnected);
        // Disconnect must delete the pid file, or crash recovery would later act on a stale pid.
        Assert.False(File.Exists(AppPaths.SingBoxPidPath));
    }

    [Fact]
    public async Task SingBoxKilledFromOutside_RaisesUnexpectedExit()
    {
        var (_, token) = await SignUpAsync(paid: true);
        TestEnvironment.InstallSingBoxStandIn();
        using var engine = new VpnEngine();
        var exited = new TaskCompletionSource();
        // TrySetResult rather than SetResult, so a second raise of the event cannot throw.
        engine.UnexpectedExit += (_, _) => exited.TrySetResult();
        // Empty bypass and exclude lists and a null progress are accepted by ConnectAsync.
        await engine.ConnectAsync(await _api.GetVpnProfileAsync(token, "ru-msk-1", true), [], [], null);

        // Kills the process tree behind the engine's back, using the pid the engine wrote, so only
        // UnexpectedExit can report it.
        using (var process = Process.GetProcessById(int.Parse(File.ReadAllText(AppPaths.SingBoxPidPath))))
        {
            process.Kill(true);
        }

        // Throws TimeoutException if the event is not raised within 10 seconds.
        await exited.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(engine.IsConnected);
    }

    [Fact]
    public async Task LeftoverSingBox_IsEndedByCrashRecovery()
    {
        TestEnvironment.InstallSingBoxStandIn();
        // Recreates what a crashed run leaves behind: a config file, a running sing-box process
        // and a pid file naming it.
        Directory.CreateDirectory(AppPaths.VpnDirectory);
        File.WriteAllText(AppPaths.SingBoxConfigPath, "{}");
        var start = new ProcessStartInfo(AppPaths.SingBoxExePath) { RedirectStandardOutput = true };
        foreach (var argument in new[] { "run", "-c", AppPaths.SingBoxConfigPath }) start.ArgumentList.Add(argument);
        using var leftover = Process.Start(start)!;
        File.WriteAllText(AppPaths.SingBoxPidPath, leftover.Id.ToString());

        await new VpnEngine().RecoverFromPreviousCrashAsync();

        // Recovery must end the leftover process within 5 seconds and remove its pid file.
        Assert.True(leftover.WaitForExit(5000));
        Assert.False(File.Exists(AppPaths.SingBoxPidPath));
    }

    [Fact]
    public async Task FailingSingBox_FailsTheConnection()
    {
        var (_, token) = await SignUpAsync(paid: true);
        Directory.CreateDirectory(AppPaths.SingBoxDirectory);
        // A shell script that prints an error and exits with code 3; File.SetUnixFileMode on the
        // next line is not supported on Windows, so this test needs a Unix host.
        File.WriteAllText(AppPaths.SingBoxExePath, "#!/bin/sh\necho cannot create the TUN adapter\nexit 3\n");
        File.SetUnixFileMode(AppPaths.SingBoxExePath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var profile = await _api.GetVpnProfileAsync(token, "nl-ams-1", false);
        using var engine = new VpnEngine();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.ConnectAsync(profile, [], [], null));

        // The engine must put the process's exit code into the exception message.
        Assert.Contains("exit code 3", error.Message);
        Assert.False(engine.IsConnected);
        Assert.False(engine.IsRunning);
    }

    [Fact]
    public async Task ServerListsAndHomeMessage_AreLoaded()
    {
        var (_, token) = await SignUpAsync();

        var standard = await _api.GetServersAsync(token);
        var russian = await _api.GetRussianServersAsync(token);
        var ru = await _api.GetHomeMessageAsync("ru", "1.4.7");
        var en = await _api.GetHomeMessageAsync("en", "1.4.7");

        Assert.NotEmpty(standard);
        Assert.DoesNotContain(standard, server => server.CountryCode == "RU");
        // The Russian list holds exactly one server, and CountryDisplayName(true) gives its
        // Russian name.
        Assert.Equal("Россия", Assert.Single(russian).CountryDisplayName(true));
        Assert.True(ru.Enabled && en.Enabled);
        Assert.NotEqual(ru.Text, en.Text);
    }

    [Fact]
    public async Task PasswordReset_RefusesAWrongCodeAndTakesThePrintedOne()
    {
        var (email, _) = await SignUpAsync();
        await _api.RequestPasswordResetAsync(email);

        var wrong = await Assert.ThrowsAsync<ApiException>(() => _api.ConfirmPasswordResetAsync(email, "not-a-code", "new password 1"));
        // The real code comes from the fixture; the refused wrong code beforehand must not spoil
        // it.
        await _api.ConfirmPasswordResetAsync(email, await backend.ResetCodeForAsync(email), "new password 1");

        Assert.Equal("invalid_code", wrong.ErrorCode);
        Assert.Equal(email, (await _api.LoginAsync(email, "new password 1")).Account.Email);
        await Assert.ThrowsAsync<ApiException>(() => _api.LoginAsync(email, Password));
    }

    [Fact]
    public async Task SupportMessage_ComesBackInTheHistory()
    {
        var (_, token) = await SignUpAsync();

        await _api.SendSupportMessageAsync(token, "The connection drops at night.", "en");
        var history = await _api.GetSupportHistoryAsync(token);

        var message = Assert.Single(history.GetProperty("messages").EnumerateArray());
        Assert.Equal("The connection drops at night.", message.GetProperty("text").GetString());
    }

    [Fact]
    public async Task PromptPayOrder_HasAPngQrAndItsSlipStaysUnpaid()
    {
        var (_, token) = await SignUpAsync();

        var order = await _api.CreatePromptPayOrderAsync(token, "one-month");
        // Drops everything up to the first comma, such as a data-URI header; with no comma IndexOf
        // returns -1, so slicing from 0 keeps the whole string.
        var png = Convert.FromBase64String(order.ReceiverQrImageBase64[(order.ReceiverQrImageBase64.IndexOf(',') + 1)..]);
        var slip = Convert.ToBase64String("bank e-slip"u8.ToArray());
        var verification = await _api.VerifyPromptPayOrderAsync(token, order.OrderId, slip);

        Assert.Equal(35m, order.Amount);
        Assert.False(string.IsNullOrWhiteSpace(order.Plan.Title));
        // The first four bytes must be the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        Assert.NotEqual("paid", verification.Status);
    }

    [Fact]
    public async Task PayAnyWayOrder_BecomesAnHttpsPaymentLink()
    {
        var (email, token) = await SignUpAsync();

        var order = await _api.CreatePayAnyWayOrderAsync(token, "five-year", email);
        var link = PaymentLinks.Build(order);

        Assert.Equal("https", link.Scheme);
        Assert.Contains($"MNT_TRANSACTION_ID={order.TransactionId}", link.Query);
        // The five-year plan's amount appears with two decimals, 1800.00.
        Assert.Contains("MNT_AMOUNT=1800.00", link.Query);
        Assert.Contains($"MNT_SIGNATURE={order.Signature}", link.Query);
    }

    [Fact]
    public async Task UpdateCheck_DownloadsAndVerifiesTheInstaller()
    {
        // The backend offers 1.5.0, so checking from 1.4.7 finds an update and checking from 1.5.0
        // does not.
        var result = await new UpdateService().CheckAsync("1.4.7", "en");
        var percents = new List<int>();
        var installer = await UpdateInstaller.DownloadAsync(result, new SynchronousProgress(percents.Add));

        Assert.True(result.IsUpdateAvailable);
        Assert.Equal("1.5.0", result.LatestVersion);
        Assert.Equal(100, percents.Last());
        await UpdateInstaller.VerifyAsync(installer, result.Sha256);
        // A digest that does not match the downloaded installer must make VerifyAsync throw
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateInstaller.VerifyAsync(installer, new string('0', 64)));
        Assert.False((await new UpdateService().CheckAsync("1.5.0", "en")).IsUpdateAvailable);
    }

    /// <summary>
    /// Polls the runtime log up to 50 times, 100 ms apart (about 5 seconds), and returns an empty
    /// string on timeout so the caller's Assert.Contains fails.
    /// </summary>
    private static async Task<string> WaitForLogAsync(string text)
    {
        for (var attempt = 0; attempt < 50; attempt++)
        {
            var log = File.Exists(AppPaths.VpnRuntimeLogPath) ? File.ReadAllText(AppPaths.VpnRuntimeLogPath) : string.Empty;
            if (log.Contains(text)) return log;
            await Task.Delay(100);
        }
        return string.Empty;
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts reports to a captured context or the thread pool, this
    /// reports inline, so percents is complete when DownloadAsync returns.
    /// </summary>
    private sealed class SynchronousProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
