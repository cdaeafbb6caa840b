namespace TellaVia.Core.Zatca;

/// <summary>One of ZATCA's e-invoicing environments and the gateway that serves it.</summary>
public sealed record ZatcaEnvironment(string Name, Uri Gateway)
{
    /// <summary>Points every environment at one gateway, such as a stand-in on this machine.</summary>
    private static readonly string? Override = Environment.GetEnvironmentVariable("TELLAVIA_ZATCA_URL");

    private const string Published = "https://gw-fatoora.zatca.gov.sa/e-invoicing/";

    /// <summary>
    /// The environment a binding names: "developer-portal", "simulation" or "production"
    /// (case and the separator do not matter).
    /// </summary>
    /// <exception cref="FormatException">A name ZATCA does not have.</exception>
    public static ZatcaEnvironment Parse(string name)
    {
        var (canonical, path) = name.Trim().ToLowerInvariant().Replace('_', '-').Replace(' ', '-') switch
        {
            "developer-portal" => ("developer-portal", "developer-portal"),
            "simulation" => ("simulation", "simulation"),
            "production" => ("production", "core"),
            _ => throw new FormatException($"Unknown ZATCA environment: {name}"),
        };
        return new ZatcaEnvironment(canonical,
            new Uri(Override is { Length: > 0 } gateway ? gateway.TrimEnd('/') + "/" : Published + path + "/"));
    }
}
