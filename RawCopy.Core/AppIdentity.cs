/*
 * Holds the product name constants and builds display strings from them and from a version read
 * once from the assembly's attributes. The banner, help title and test menu title all use the same
 * name-plus-version text.
 */
using System.Reflection;

namespace RawCopy.Core;

public static class AppIdentity
{
    public const string ProductName = "HDD Raw Copy Tool";
    public const string ProductSettingsName = ProductName;
    public const string WebsiteUrl = "https://vendor-site.example";
    public const string WebsiteLabel = "vendor-site.example";

    /// <summary>
    /// The version is resolved on first access and then cached. It prefers the informational
    /// version, then the assembly version, and falls back to "unknown".
    /// </summary>
    private static readonly Lazy<string> ProductVersionLazy = new(() =>
    {
        var asm = typeof(AppIdentity).Assembly;

        var informationalVersion = asm
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (informationalVersion != null)
            return informationalVersion;

        return asm.GetName().Version?.ToString() ?? "unknown";
    });

    public static string ProductVersionShort => ProductVersionLazy.Value;

    /// <summary>
    /// For example, an informational version of 1.2.3 gives "HDD Raw Copy Tool v1.2.3".
    /// </summary>
    public static string ProductDisplayName => $"{ProductName} v{ProductVersionShort}";

    public static string ProductBannerText => $"{ProductDisplayName}; {WebsiteUrl}";

    public static string CommandLineHelpTitle => $"{ProductDisplayName} command line parameters";

    public static string TestMenuWindowTitle => $"{ProductDisplayName} - Test Menu";
}
