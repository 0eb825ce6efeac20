/*
 * Finds the first pkg-info tag that carries a version attribute, matching case-insensitively, and
 * returns that attribute's value, or null when no such tag appears.
 */
using System.Text.RegularExpressions;

namespace GatedTunnel.MacOS;

/// <summary>Reads the version a package's <c>pkg-info</c> element declares.</summary>
public static class PkgInfo
{
    private static readonly Regex VersionAttr =
        new("<pkg-info\\b[^>]*\\sversion=\"(?<v>[^\"]+)\"", RegexOptions.IgnoreCase);

    public static string? VersionOf(string packageInfo)
    {
        var m = VersionAttr.Match(packageInfo);
        return m.Success ? m.Groups["v"].Value : null;
    }
}
