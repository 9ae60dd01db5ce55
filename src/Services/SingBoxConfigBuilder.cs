/*
 * Turns a VpnProfile into an indented sing-box JSON configuration string, and accepts only VLESS
 * over plain TCP or WebSocket. Build assembles one proxy outbound with optional TLS or Reality,
 * and one TUN inbound whose route exclusions combine the server's literal address with
 * caller-supplied CIDRs. It then adds route rules that send listed processes direct, sniff traffic
 * and hijack DNS. Unmatched traffic ends at the proxy outbound, and tunnelled DNS ends at a remote
 * resolver reached through that outbound. Each call builds a fresh JSON tree and shares no state.
 */
using System.Text.Json.Nodes;
using ElbeZo.Windows.Models;
using System.Linq;

namespace ElbeZo.Windows.Services;

public static class SingBoxConfigBuilder
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Throws NotSupportedException for an unsupported protocol or transport, and ArgumentException
    /// when TLS is needed but no server name is set. A blank interfaceName is written as a JSON
    /// null rather than omitted.
    /// </summary>
    public static string Build(
        VpnProfile profile,
        IReadOnlyList<string>? bypassProcessPaths = null,
        IReadOnlyList<string>? routeExcludeCidrs = null,
        string? interfaceName = null,
        string tunAddress = "172.19.0.1/30")
    {
        // The comparison is case-insensitive, so "VLESS" passes. A null Protocol compares unequal
        // and also throws.
        if (!string.Equals(profile.Protocol, "vless", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException($"VPN protocol '{profile.Protocol}' is not supported yet.");
        }

        var outbound = new JsonObject
        {
            ["type"] = "vless",
            ["tag"] = "vpn-out",
            ["server"] = profile.Server,
            ["server_port"] = profile.Port,
            ["uuid"] = profile.Uuid
        };

        if (!string.IsNullOrWhiteSpace(profile.PacketEncoding))
        {
            outbound["packet_encoding"] = profile.PacketEncoding;
        }

        if (!string.IsNullOrWhiteSpace(profile.Flow))
        {
            outbound["flow"] = profile.Flow;
        }

        // A blank or null Transport falls through both branches and means plain TCP, so no
        // transport object is written. A WebSocket path defaults to "/game" when WsPath is blank.
        if (string.Equals(profile.Transport, "ws", StringComparison.OrdinalIgnoreCase))
        {
            outbound["transport"] = new JsonObject
            {
                ["type"] = "ws",
                ["path"] = string.IsNullOrWhiteSpace(profile.WsPath) ? "/game" : profile.WsPath
            };
        }
        else if (!string.IsNullOrWhiteSpace(profile.Transport) && !string.Equals(profile.Transport, "tcp", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException($"VPN transport '{profile.Transport}' is not supported yet.");
        }
        // A Reality public key forces the TLS block even when TlsEnabled is false, because Reality
        // settings live inside the tls object.
        if (profile.TlsEnabled || !string.IsNullOrWhiteSpace(profile.PublicKey))
        {
            if (string.IsNullOrWhiteSpace(profile.ServerName))
            {
                throw new ArgumentException("TLS requires a server name.", nameof(profile));
            }
            var tls = new JsonObject
            {
                ["enabled"] = true,
                ["server_name"] = profile.ServerName,
                ["insecure"] = false
            };
            if (!string.IsNullOrWhiteSpace(profile.PublicKey))
            {
                // The uTLS fingerprint is added only when given. ShortId is written as-is, so a
                // null ShortId becomes a JSON null.
                if (!string.IsNullOrWhiteSpace(profile.Fingerprint))
                {
                    tls["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = profile.Fingerprint };
                }
                tls["reality"] = new JsonObject
                {
                    ["enabled"] = true,
                    ["public_key"] = profile.PublicKey,
                    ["short_id"] = profile.ShortId
                };
            }
            else if (string.Equals(profile.Transport, "ws", StringComparison.OrdinalIgnoreCase))
            {
                // ALPN is pinned to HTTP/1.1 only for WebSocket without Reality.
                tls["alpn"] = new JsonArray("http/1.1");
            }
            outbound["tls"] = tls;
            if (string.Equals(profile.Transport, "ws", StringComparison.OrdinalIgnoreCase))
            {
                // The null-forgiving access holds because the same "ws" check above already
                // created the transport object. The Host header repeats the TLS server name.
                outbound["transport"]!["headers"] = new JsonObject { ["Host"] = profile.ServerName };
            }
        }
        var routeExcludes = new JsonArray();
        if (System.Net.IPAddress.TryParse(profile.Server, out var vpnServerAddress))
        {
            routeExcludes.Add(vpnServerAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                ? $"{profile.Server}/32"
                : $"{profile.Server}/128");
        }

        // Blank entries are dropped and exact duplicates removed case-sensitively. Values are not
        // checked as CIDRs, and a value matching the server entry is added a second time.
        foreach (var cidr in (routeExcludeCidrs ?? Array.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.Ordinal))
        {
            routeExcludes.Add(cidr);
        }

        var inbound = new JsonObject
        {
            ["type"] = "tun",
            ["tag"] = "tun-in",
            ["interface_name"] = string.IsNullOrWhiteSpace(interfaceName) ? null : interfaceName,
            ["address"] = new JsonArray(tunAddress),
            ["mtu"] = 1280,
            ["auto_route"] = true,
            ["stack"] = "gvisor",
            ["strict_route"] = false
        };
        // The key is omitted entirely when there is nothing to exclude.
        if (routeExcludes.Count > 0)
        {
            inbound["route_exclude_address"] = routeExcludes;
        }

        var rules = new JsonArray();
        // Paths are deduplicated case-insensitively, so "C:\App.exe" and "c:\app.exe" collapse
        // into one entry.
        var bypassPaths = (bypassProcessPaths ?? Array.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (bypassPaths.Count > 0)
        {
            var processPaths = new JsonArray();
            foreach (var path in bypassPaths)
            {
                processPaths.Add(path);
            }

            // This rule is added first, so listed processes go to the direct outbound before
            // sniffing or DNS hijacking apply to them.
            rules.Add(new JsonObject
            {
                ["process_path"] = processPaths,
                ["action"] = "route",
                ["outbound"] = "direct"
            });
        }

        rules.Add(new JsonObject
        {
            ["action"] = "sniff"
        });
        rules.Add(new JsonObject
        {
            ["protocol"] = "dns",
            ["action"] = "hijack-dns"
        });

        // Route-level domain resolution uses the local resolver, while DNS taken from the tunnel
        // falls to remote-dns, which is sent through vpn-out. Logging is disabled.
        var config = new JsonObject
        {
            ["log"] = new JsonObject
            {
                ["disabled"] = true
            },
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray
                {
                    new JsonObject
                    {
                        ["type"] = "local",
                        ["tag"] = "local-dns"
                    },
                    new JsonObject
                    {
                        ["type"] = "udp",
                        ["tag"] = "remote-dns",
                        ["server"] = "1.1.1.1",
                        ["server_port"] = 53,
                        ["detour"] = "vpn-out"
                    }
                },
                ["final"] = "remote-dns"
            },
            ["inbounds"] = new JsonArray { inbound },
            ["outbounds"] = new JsonArray
            {
                outbound,
                new JsonObject
                {
                    ["type"] = "direct",
                    ["tag"] = "direct"
                }
            },
            ["route"] = new JsonObject
            {
                ["rules"] = rules,
                ["default_domain_resolver"] = "local-dns",
                ["auto_detect_interface"] = true,
                ["final"] = "vpn-out"
            }
        };
        return config.ToJsonString(JsonOptions);
    }
}
