/*
 * Checks the pure rules without a network: how SingBoxConfigBuilder turns a VpnProfile into JSON,
 * route excludes, UI wording, version comparison, and fallbacks between backend field names.
 * ApiExceptionTests is the exception: it calls the backend to see how ApiException derives its
 * error code. It shares the "backend" collection because it briefly changes an environment
 * variable.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using ElbeZo.Windows.Api;
using ElbeZo.Windows.Models;
using ElbeZo.Windows.Services;
using Xunit;

namespace ElbeZo.Windows.Tests;

public sealed class SingBoxConfigBuilderTests
{
    /// <summary>
    /// Defaults to plain TCP without TLS or a public key; tests override only the field they
    /// exercise.
    /// </summary>
    private static VpnProfile Profile(string transport = "tcp", bool tls = false, string serverName = "", string publicKey = "") => new()
    {
        ServerId = "nl-ams-1", Protocol = "vless", Server = "nl.example.net", Port = 443, Uuid = "uuid-1",
        Transport = transport, TlsEnabled = tls, ServerName = serverName, PublicKey = publicKey, ShortId = "ab12", Fingerprint = "chrome"
    };

    /// <summary>
    /// Parses the builder's string output so tests can index into the JSON nodes.
    /// </summary>
    private static JsonNode Build(VpnProfile profile, IReadOnlyList<string>? bypass = null, IReadOnlyList<string>? excludes = null) =>
        JsonNode.Parse(SingBoxConfigBuilder.Build(profile, bypass, excludes))!;

    [Fact]
    public void RefusesWhatItCannotBuild()
    {
        var trojan = Profile();
        trojan.Protocol = "trojan";

        Assert.Throws<NotSupportedException>(() => SingBoxConfigBuilder.Build(trojan));
        Assert.Throws<NotSupportedException>(() => SingBoxConfigBuilder.Build(Profile(transport: "grpc")));
        // TLS turned on with an empty server name is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => SingBoxConfigBuilder.Build(Profile(tls: true)));
    }

    [Fact]
    public void WebSocketWithTls_SendsTheServerNameAsHost()
    {
        var outbound = Build(Profile(transport: "ws", tls: true, serverName: "cdn.example.net"))["outbounds"]![0]!;

        // With ws transport the builder supplies "/game" as the path, sends the TLS server name as
        // the Host header and sets ALPN to http/1.1.
        Assert.Equal("/game", (string?)outbound["transport"]!["path"]);
        Assert.Equal("cdn.example.net", (string?)outbound["transport"]!["headers"]!["Host"]);
        Assert.Equal("http/1.1", (string?)outbound["tls"]!["alpn"]![0]);
        Assert.Null(outbound["tls"]!["reality"]);
    }

    [Fact]
    public void Reality_TurnsOnTlsWithUtls()
    {
        // The profile leaves tls false, yet a non-empty public key alone yields a tls block with
        // reality and utls and no ALPN.
        var tls = Build(Profile(serverName: "cdn.example.net", publicKey: "pk"))["outbounds"]![0]!["tls"]!;

        Assert.Equal("pk", (string?)tls["reality"]!["public_key"]);
        Assert.Equal("ab12", (string?)tls["reality"]!["short_id"]);
        Assert.Equal("chrome", (string?)tls["utls"]!["fingerprint"]);
        Assert.Null(tls["alpn"]);
    }

    [Fact]
    public void BypassedAppsGoDirectAndTheServerIpIsExcludedFromTheTunnel()
    {
        var profile = Profile();
        profile.Server = "198.51.100.7";

        var config = Build(profile, [@"C:\a.exe", @"C:\A.EXE", ""], ["5.45.192.0/18", "5.45.192.0/18"]);

        var rule = config["route"]!["rules"]![0]!;
        Assert.Equal([@"C:\a.exe"], rule["process_path"]!.AsArray().Select(node => (string?)node));
        Assert.Equal("direct", (string?)rule["outbound"]);
        Assert.Equal(["198.51.100.7/32", "5.45.192.0/18"], config["inbounds"]![0]!["route_exclude_address"]!.AsArray().Select(node => (string?)node));
        // A hostname server with no excludes gets no route_exclude_address at all.
        Assert.Null(Build(Profile())["inbounds"]![0]!["route_exclude_address"]);
    }
}

public sealed class RulesTests
{
    [Fact]
    public void RussianNetworks_AreExcludedOnlyWhenWantedAndTheServerIsNotRussian()
    {
        var excludes = RoutingPolicy.ResolveRussianRouteExcludes(true, false);

        Assert.NotEmpty(excludes);
        // Every entry must parse as an IPv4 CIDR network.
        Assert.All(excludes, cidr => Assert.True(IPNetwork.TryParse(cidr, out var network) && network.BaseAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork, cidr));
        Assert.Empty(RoutingPolicy.ResolveRussianRouteExcludes(false, false));
        Assert.Empty(RoutingPolicy.ResolveRussianRouteExcludes(true, true));
    }

    [Fact]
    public void UiText_NamesPlansStatusesAndPeriods()
    {
        // Access type is trimmed and matched case-insensitively, and it wins over Plan; an unknown
        // access type falls back to the raw plan, and an empty account gives a dash.
        Assert.Equal("Семья и друзья", UiText.PlanName(new Account { AccessType = " Family ", Plan = "basic" }, true));
        Assert.Equal("Pro", UiText.PlanName(new Account { Plan = "premium_yearly" }, false));
        Assert.Equal("custom", UiText.PlanName(new Account { AccessType = "unknown", Plan = "custom" }, false));
        Assert.Equal("—", UiText.PlanName(new Account(), false));
        Assert.Equal("Истёк", UiText.AccessStatus(" EXPIRED", true));
        Assert.Equal("—", UiText.AccessStatus(" ", true));
        // IsLifetime overrides the stored billing period.
        Assert.Equal("Lifetime", UiText.BillingPeriod(new Account { BillingPeriod = "monthly", IsLifetime = true }, false));
        Assert.Equal("Ежегодно", UiText.BillingPeriod(new Account { BillingPeriod = "annual" }, true));
        Assert.Equal("Not set", UiText.AccessUntil(new Account(), false));
    }

    [Fact]
    public void UpdateVersions_CompareAsNumbers()
    {
        // Parts compare as numbers (10 beats 9), a leading "v" is ignored, equal is not newer, and
        // a non-numeric version is never newer.
        Assert.True(UpdateService.IsNewer("1.4.10", "1.4.9"));
        Assert.True(UpdateService.IsNewer("v2.0", "1.4.7"));
        Assert.False(UpdateService.IsNewer("1.4.7", "1.4.7"));
        Assert.False(UpdateService.IsNewer("1.3.0", "1.4.7"));
        Assert.False(UpdateService.IsNewer("latest", "1.4.7"));
    }

    [Fact]
    public void BackendFields_FallBackToTheirOtherNames()
    {
        var devices = JsonSerializer.Deserialize<List<RegisteredDevice>>(
            """[{"id":"a","deviceName":"Laptop"},{"deviceId":"b","id":"c","name":"PC","deviceName":"x"}]""",
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

        // EffectiveId prefers deviceId over id, and EffectiveName prefers name over deviceName.
        Assert.Equal(("a", "Laptop"), (devices[0].EffectiveId, devices[0].EffectiveName));
        Assert.Equal(("b", "PC"), (devices[1].EffectiveId, devices[1].EffectiveName));
        Assert.Equal("Germany", new VpnServer { CountryCode = "DE", CountryName = "Germany" }.CountryDisplayName(true));
        Assert.Equal("DE", new VpnServer { CountryCode = "DE" }.CountryDisplayName(false));
    }
}

/// <summary>
/// Sharing the collection keeps xUnit from running these tests in parallel with JobTests while the
/// API URL variable is altered.
/// </summary>
[Collection("backend")]
public sealed class ApiExceptionTests
{
    [Fact]
    public async Task ErrorCode_IsTheBodysErrorElseTheHttpStatus()
    {
        // Captured before the URL changes; the backend answers this with a body carrying the
        // "unauthorized" code.
        var coded = await Assert.ThrowsAsync<ApiException>(() => new ApiClient().GetAccountStatusAsync("not-a-token"));
        var previous = Environment.GetEnvironmentVariable("DORLENO_API_URL");
        // A new ApiClient is created after this change, so its requests go under a path that
        // returns 404 without an error body and the code falls back to "http_404".
        Environment.SetEnvironmentVariable("DORLENO_API_URL", previous + "/no-such-prefix");
        try
        {
            var bare = await Assert.ThrowsAsync<ApiException>(() => new ApiClient().GetHomeMessageAsync("en", "1.4.7"));
            Assert.Equal((404, "http_404"), (bare.StatusCode, bare.ErrorCode));
        }
        finally
        {
            // Restored in finally so a failed assertion cannot leave later tests pointing at the
            // wrong URL.
            Environment.SetEnvironmentVariable("DORLENO_API_URL", previous);
        }

        Assert.Equal((401, "unauthorized"), (coded.StatusCode, coded.ErrorCode));
    }
}
