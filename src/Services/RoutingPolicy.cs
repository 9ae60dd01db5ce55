using System.IO;

namespace ElbeZo.Windows.Services;

public static class RoutingPolicy
{
    private static readonly Lazy<IReadOnlyList<string>> RussianNetworks = new(LoadRussianNetworks);

    /// <summary>
    /// The Russian networks go around the tunnel when the preference is on, unless the server is a
    /// Russian-access one, whose traffic to Russia already goes the right way.
    /// </summary>
    public static IReadOnlyList<string> ResolveRussianRouteExcludes(bool russianSitesDirect, bool isRussianAccess) =>
        russianSitesDirect && !isRussianAccess ? RussianNetworks.Value : Array.Empty<string>();

    private static IReadOnlyList<string> LoadRussianNetworks()
    {
        using var stream = typeof(RoutingPolicy).Assembly.GetManifestResourceStream("ElbeZo.Windows.Services.russian-networks.txt")
            ?? throw new InvalidOperationException("The list of Russian networks is missing from the build.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd()
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('#'))
            .ToList();
    }
}
